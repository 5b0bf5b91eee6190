// Stand-in for the box's other services, kept in memory: member shares (ShareOp, FileCruiser share_file), public
// share links (file_sharing), albums and their comments and shares (/album/v1), notifications (/event/v1), USB
// transfer and backup against a folder that stands in for the stick, mirror pairing, public cloud sync accounts
// (gdrivesync, dropbox_api), the service report, and IP cameras (/cam/*, recordings over plain HTTP at
// /ipcam99/<LinkID>).
using System.Text.Json.Nodes;

namespace StandInServer
{
    internal sealed class ShareRec
    {
        public int Id;
        public string Dev, From, To, Perm, Desc = "", SharePath;
    }

    internal sealed class Album
    {
        public int Id, Cover;
        public string Type, Name, Owner, Hide = "0", Union = "", Folder;
        public List<int> Files = new List<int>();
        public Dictionary<string, string> Shares = new Dictionary<string, string>();
        public long Update = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    }

    internal sealed partial class Box
    {
        readonly List<ShareRec> shares = new List<ShareRec>();
        readonly List<JsonObject> links = new List<JsonObject>();
        readonly Dictionary<int, Album> albums = new Dictionary<int, Album>();
        readonly List<JsonObject> albumComments = new List<JsonObject>();
        readonly List<JsonObject> events = new List<JsonObject>();
        int eventSeq;
        readonly List<JsonObject> cloudAccounts = new List<JsonObject>();
        readonly Dictionary<string, JsonObject> schedules = new Dictionary<string, JsonObject>();
        readonly Dictionary<string, JsonObject> cams = new Dictionary<string, JsonObject>();
        readonly List<string> reports = new List<string>();
        JsonObject usbJob;
        string mirror = "None";

        public string Usb
        {
            get { return string.IsNullOrEmpty(S.Options.UsbFolder) ? Path.Combine(Store, "usb") : S.Options.UsbFolder; }
        }

        /// <summary>
        /// Adds a notification as LISTNOTIFY lists it. Comments carry no msg_id: the client then keys
        /// them by comment_uid (and album_id), as it deletes them.
        /// </summary>
        void Event(string level, string msg, int pattern, JsonObject extra = null)
        {
            var e = new JsonObject { ["msg_id"] = (++eventSeq).ToString(), ["log_date"] = DateTime.UtcNow.ToString("yyyy-M-d H:m:s"),
                ["log_lvl"] = level, ["log_msg"] = msg, ["read"] = "0", ["comment_uid"] = "", ["album_id"] = "", ["device_id"] = Uid,
                ["pattern_id"] = pattern.ToString(), ["parameter"] = "(null)" };
            foreach (var kv in extra?.ToList() ?? new List<KeyValuePair<string, JsonNode>>())
            {
                e[kv.Key] = kv.Value?.DeepClone();
            }
            if (level.Contains("Comment"))
            {
                e.Remove("msg_id");
            }
            events.Add(e);
        }

        JsonObject ShareEntry(ShareRec s)
        {
            string local = Local(s.Dev);
            var e = Exists(local) ? Entry(local, s.To) : new JsonObject { ["n"] = Path.GetFileName(s.Dev), ["path"] = s.Dev };
            e["share_id"] = s.Id.ToString();
            e["from_user"] = s.From;
            e["to_user"] = s.To;
            e["permission"] = s.Perm;
            e["share_path"] = s.SharePath;
            return e;
        }

        JsonObject FcShare(ShareRec s)
        {
            return new JsonObject { ["id"] = s.Id.ToString(), ["file_path"] = s.Dev, ["name"] = Path.GetFileName(s.Dev), ["from_user"] = s.From, ["user"] = s.To,
                ["is_dir"] = Directory.Exists(Local(s.Dev)), ["permission"] = new JsonObject { ["write"] = s.Perm == "rw" ? 1 : 0 }, ["description"] = s.Desc, ["share_path"] = s.SharePath };
        }

        string Share(string from, string dev, string to, string perm, string desc)
        {
            if (!Exists(Local(dev))) return "target path not found";
            if (!Users.ContainsKey(to)) return "user not found";
            var s = shares.FirstOrDefault(x => x.Dev == dev && x.To == to);
            if (s == null)
            {
                // The recipient finds the folder as /shared/<name>, numbered when it has one of that name.
                string sp = "/shared/" + Path.GetFileName(dev);
                for (int n = 2; shares.Any(x => x.To == to && x.SharePath == sp); n++)
                {
                    sp = "/shared/" + Path.GetFileName(dev) + " (" + n + ")";
                }
                shares.Add(s = new ShareRec { Id = shares.Count == 0 ? 1 : shares.Max(x => x.Id) + 1, Dev = dev, From = from, To = to, SharePath = sp });
                // A folder's path ends in "/": the notification's Open button goes to its parent.
                Event("(Share) ", "(" + from + ") " + Path.GetFileName(dev), 200, new JsonObject { ["parameter"] = from + Sep + sp + "/" });
            }
            s.Perm = perm;
            s.Desc = desc ?? s.Desc;
            return null;
        }

        JsonObject LinkEntry(JsonObject l)
        {
            var o = (JsonObject)l.DeepClone();
            string dev = (string)l["object"];
            bool album = dev == "";
            string local = album ? null : Local(dev);
            o["type"] = album ? "album" : Directory.Exists(local) ? "folder" : "file";
            o["is_dir"] = !album && Directory.Exists(local);
            o["size"] = local != null && File.Exists(local) ? new FileInfo(local).Length : 0;
            return o;
        }

        JsonObject AlbumEntry(Album a)
        {
            string cover = byId.TryGetValue(a.Cover != 0 ? a.Cover : a.Files.FirstOrDefault(), out string dev) ? dev : "";
            // A place album (type 1) lies where its photos were taken, on average.
            var at = a.Type == "1" ? a.Files.Where(byId.ContainsKey).Select(f => Position(Local(byId[f]))).Where(g => g != null).ToList() : new List<MetadataExtractor.GeoLocation>();
            return new JsonObject { ["album_id"] = a.Id.ToString(), ["album_type"] = a.Type, ["album_owner"] = a.Owner, ["album_name"] = a.Name,
                ["shared"] = Tf(a.Shares.Count > 0), ["album_count"] = a.Files.Count.ToString(), ["album_union"] = a.Union, ["album_hide"] = a.Hide,
                ["file_path"] = cover, ["permission"] = "rw", ["file_date"] = a.Update.ToString(), ["album_update"] = a.Update.ToString(),
                ["comment"] = Tf(albumComments.Any(x => (int)x["album_id"] == a.Id)), ["country"] = "", ["city"] = "", ["district"] = "",
                ["latitude"] = Coordinate(at.Count > 0 ? at.Average(g => g.Latitude) : null), ["longitude"] = Coordinate(at.Count > 0 ? at.Average(g => g.Longitude) : null) };
        }

        IEnumerable<int> FileIds(string list)
        {
            foreach (string s in list.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                string dev = PathOf(s.Trim());
                if (dev != null && File.Exists(Local(dev))) yield return int.Parse(s.Trim());
            }
        }

        Album AlbumOf(Ctx c)
        {
            return int.TryParse(c.F("album_id"), out int id) && albums.TryGetValue(id, out Album a) ? a : null;
        }

        /// <summary>Copies files or folders; USB jobs finish before they answer, GetProgress then says so.</summary>
        Reply UsbJob(string job, Func<string> work)
        {
            if (!Directory.Exists(Usb)) return Reply.Fail("no usb device");
            string err;
            try
            {
                err = work();
            }
            catch (Exception e)
            {
                err = e.Message;
            }
            usbJob = new JsonObject { ["job"] = job, ["result"] = err == null ? "finish, ok" : "finish, fail." + err, ["progress"] = "100" };
            return Reply.Ok(new JsonObject { ["status"] = "job start after 0 seconds" });
        }

        string UsbLocal(string usbPath)
        {
            string[] parts = (usbPath ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Any(p => p == ".." || p == ".")) throw new ArgumentException("bad path");
            if (parts.Length > 0 && parts[0] == "USB") parts = parts.Skip(1).ToArray();
            // The client's folder picker lists the drive from its mount point (FCInfo.USBROOT).
            else if (parts.Length > 1 && parts[0] == "mnt" && parts[1] == "extUSB") parts = parts.Skip(2).ToArray();
            return Path.Combine(new[] { Usb }.Concat(parts).ToArray());
        }

        static string CopyInto(string src, string folder)
        {
            if (!File.Exists(src) && !Directory.Exists(src)) return "source not found";
            Directory.CreateDirectory(folder);
            string to = Path.Combine(folder, Path.GetFileName(src.TrimEnd('/', '\\')));
            if (File.Exists(to) || Directory.Exists(to)) return "target already exists";
            CopyTree(src, to);
            return null;
        }

        Reply MirrorClaim(Ctx c)
        {
            if (OwnerEmail == "" || c.F("id") != OwnerEmail || !Users.TryGetValue("owner", out BoxUser o) || o.Pwd != c.F("pwd"))
            {
                return Reply.Fail("Unauthorized");
            }
            mirror = "ok";
            return Reply.Ok();
        }

        JsonObject CloudAccount(string type, string code)
        {
            string email = code.Contains('@') ? code : code + "@" + type + ".example.com";
            var a = cloudAccounts.FirstOrDefault(x => (string)x["email"] == email && (string)x["cloud_type"] == type);
            if (a == null)
            {
                cloudAccounts.Add(a = new JsonObject { ["cloud_type"] = type, ["email"] = email, ["account_status"] = "ok", ["name"] = email.Split('@')[0],
                    ["photo_url"] = "", ["sync"] = "none" });
                Directory.CreateDirectory(Local("/home_owner/" + (type == "google" ? "Google Drive" : "Dropbox")));
            }
            return a;
        }

        Reply CloudList(string type)
        {
            var list = cloudAccounts.Where(a => type == null || (string)a["cloud_type"] == type).Select(a => (JsonObject)a.DeepClone()).ToList();
            return Reply.Ok(new JsonObject { ["account_num"] = list.Count, ["account"] = Arr(list), ["email"] = Arr(list.Select(a => new JsonObject { ["email"] = (string)a["email"] })) });
        }

        Reply CloudSync(string email, string sync)
        {
            var a = cloudAccounts.FirstOrDefault(x => (string)x["email"] == email);
            if (a == null) return Reply.Fail("This email has no sync info");
            if (sync != null) a["sync"] = sync;
            return Reply.Ok();
        }

        Reply CloudProgress(string email)
        {
            var a = cloudAccounts.FirstOrDefault(x => (string)x["email"] == email);
            if (a == null) return Reply.Json(new JsonObject { ["rtn"] = 1, ["status"] = "This email has no sync info" });
            string folder = Local("/home_owner/" + ((string)a["cloud_type"] == "google" ? "Google Drive" : "Dropbox"));
            var files = FilesUnder(folder).ToList();
            long size = files.Sum(f => new FileInfo(f).Length);
            return Reply.Json(new JsonObject { ["rtn"] = 0, ["status"] = (string)a["sync"], ["total_items"] = (long)files.Count, ["synced_items"] = files.Count.ToString(),
                ["total_size"] = size, ["synced_size"] = size, ["percentage"] = 100.0, ["apollo_items"] = (long)files.Count, ["apollo_size"] = size });
        }

        JsonObject Cam(Ctx c)
        {
            return cams.TryGetValue(c.F("UID"), out JsonObject cam) ? cam : null;
        }

        /// <summary>Recordings of a camera: files under .standin/ipcam/UID (one is made when a camera is added).</summary>
        List<string> Recordings(string uid)
        {
            string dir = Path.Combine(Store, "ipcam", uid);
            return Directory.Exists(dir) ? Directory.GetFiles(dir).OrderBy(f => f, StringComparer.Ordinal).ToList() : new List<string>();
        }

        JsonObject Record(string uid, string file)
        {
            string stamp = Path.GetFileNameWithoutExtension(file);
            long st = DateTime.TryParseExact(stamp, "yyyyMMddHHmmss", null, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out DateTime t)
                ? Unix(t) : Unix(File.GetLastWriteTimeUtc(file));
            return new JsonObject { ["LinkID"] = uid + "/" + Path.GetFileName(file), ["STime"] = st.ToString(), ["Etime"] = (st + 60).ToString(),
                ["Date"] = DateTimeOffset.FromUnixTimeSeconds(st).UtcDateTime.ToString("yyyyMMdd"), ["Size"] = new FileInfo(file).Length };
        }

        JsonObject AddCam(string uid, string name, string ip, string account, string pwd, string xaddr)
        {
            var cam = new JsonObject { ["UID"] = uid, ["Name"] = name, ["IP"] = ip, ["XAddr"] = xaddr, ["Account"] = account, ["Status"] = CamStatus(account, pwd),
                ["BitRate"] = 1024, ["Quality"] = 2, ["Width"] = 1920, ["Height"] = 1080, ["Days"] = 7, ["UsedCapacity"] = 1, ["FPS"] = 15 };
            cams[uid] = cam;
            cam["_pwd"] = pwd;
            string dir = Path.Combine(Store, "ipcam", uid);
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(Path.Combine(dir, DateTime.UtcNow.ToString("yyyyMMddHHmmss") + ".mp4"), new byte[] { 0, 0, 0, 24, 102, 116, 121, 112, 109, 112, 52, 50, 0, 0, 0, 0, 109, 112, 52, 50, 105, 115, 111, 109 });
            return cam;
        }

        /// <summary>The made cameras let in account "admin" with password "pw"; with another they report "unauthorized".</summary>
        static string CamStatus(string account, string pwd)
        {
            return account == "admin" && pwd == "pw" ? "backup" : "unauthorized";
        }

        static JsonObject Public(JsonObject cam)
        {
            var o = (JsonObject)cam.DeepClone();
            o.Remove("_pwd");
            return o;
        }

        void RegisterMisc()
        {
            // Member shares.
            On("fs/ShareOp", c => Done(c.F("action") == "del"
                ? (shares.RemoveAll(s => s.Dev == c.F("path") && s.To == c.F("to_user")) > 0 ? null : "share not found")
                : Share(c.User, c.F("path"), c.F("to_user"), c.F("permission") == "rw" ? "rw" : "ro", null)));
            On("fs/GetShared", c => Reply.Ok(new JsonObject { ["share_list"] = Arr(shares.Where(s => c.User == "owner" || s.To == c.User || s.From == c.User).Select(ShareEntry)) }));
            OnPrefix("/fileop/v1/fileops/share_file", c =>
            {
                var s = int.TryParse(c.Rest.Trim('/'), out int id) ? shares.FirstOrDefault(x => x.Id == id) : null;
                if (c.Method == "GET")
                {
                    return Reply.Json(new JsonArray(shares.Where(x => c.User == "owner" || x.To == c.User || x.From == c.User).Select(x => (JsonNode)FcShare(x)).ToArray()));
                }
                if (c.Method == "POST")
                {
                    string err = Share(c.User, (string)c.Json?["file_path"] ?? "", (string)c.Json?["user"] ?? "",
                        (int?)c.Json?["permission"]?["write"] == 1 ? "rw" : "ro", (string)c.Json?["description"]);
                    return err == null ? Reply.Json(FcShare(shares.Last(x => x.Dev == (string)c.Json["file_path"])), 201) : Reply.Json(new JsonObject { ["error_code"] = 1, ["status"] = err }, 400);
                }
                if (s == null) return Reply.Code(404);
                if (c.Method == "DELETE")
                {
                    shares.Remove(s);
                    return Reply.Code(204);
                }
                s.Perm = (int?)c.Json?["permission"]?["write"] == 1 ? "rw" : "ro";
                s.Desc = (string)c.Json?["description"] ?? s.Desc;
                return Reply.Json(FcShare(s));
            });
            OnPrefix("/fileop/v1/domain", c => Reply.Json(new JsonObject { ["domain_id"] = "local", ["name"] = "local" }));

            // Public share links.
            On("/file_sharing/v1/GetShareLink", c =>
            {
                string dev = c.F("object"), aid = c.F("album_id");
                if (aid == "" && !Exists(Local(dev))) return Reply.Fail("target path not found");
                if (aid != "" && AlbumOf(c) == null) return Reply.Fail("The Resource item doesn't belong to this user.");
                string token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
                string url = string.Format("https://127.0.0.1:{0}/share/{1}", S.WebPort, token);
                links.Add(new JsonObject { ["token"] = token, ["object"] = aid == "" ? dev : "", ["album_id"] = aid, ["pwd"] = c.F("pwd"),
                    ["exp"] = c.F("exp") == "" ? "0" : c.F("exp"), ["date"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(), ["url"] = url, ["user"] = c.User });
                return Reply.Ok(new JsonObject { ["url"] = url, ["token"] = token });
            });
            On("/file_sharing/v1/AllShareLink", c => Reply.Ok(new JsonObject { ["share"] = Arr(links.Where(l => c.User == "owner" || (string)l["user"] == c.User).Select(LinkEntry)) }));
            On("/file_sharing/v1/DelShareLink", c => Done(links.RemoveAll(l => (string)l["token"] == c.F("token")) > 0 ? null : "share link not found"));
            OnPrefix("/share/", c =>
            {
                var l = links.FirstOrDefault(x => (string)x["token"] == c.Rest.Trim('/'));
                if (l == null) return Reply.Code(404);
                long exp = long.Parse((string)l["exp"]);
                if (exp > 0 && exp < DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return Reply.Code(410);
                if ((string)l["pwd"] != "" && c.F("pwd") != (string)l["pwd"]) return Reply.Code(403);
                string dev = (string)l["object"];
                if (l["cam"] != null)
                {
                    string[] rec = ((string)l["cam"]).Split('/');
                    return rec.Length == 2 && !rec.Contains("..") ? FileReply(c, Path.Combine(Store, "ipcam", rec[0], rec[1]), "video/mp4") : Reply.Code(404);
                }
                if (dev == "")
                {
                    var a = albums.TryGetValue(int.Parse((string)l["album_id"]), out Album al) ? al : null;
                    return a == null ? Reply.Code(404) : Reply.Json(new JsonObject { ["album_name"] = a.Name, ["list"] = Arr(a.Files.Where(byId.ContainsKey).Select(f => Media(Local(byId[f]), null))) });
                }
                string local = Local(dev);
                return Directory.Exists(local) ? Reply.Json(new JsonObject { ["path"] = dev, ["list"] = Arr(Children(local).Select(p => Entry(p, null))) }) : FileReply(c, local);
            });

            // Albums.
            On("/album/v1/List", c =>
            {
                var a = AlbumOf(c);
                if (c.F("album_id") != "")
                {
                    if (a == null) return Reply.Fail("album not found");
                    var files = a.Files.Where(f => byId.ContainsKey(f) && File.Exists(Local(byId[f]))).ToList();
                    return Reply.Ok(new JsonObject { ["total_count"] = files.Count, ["album_count"] = files.Count,
                        ["album_item"] = Arr(Page(files, c.F("from"), c.F("to")).Select(f => Media(Local(byId[f]), c.User))) });
                }
                string[] types = c.F("album_type").Split(',', StringSplitOptions.RemoveEmptyEntries);
                var list = albums.Values.Where(x => (types.Length == 0 || types.Contains(x.Type)) && (x.Owner == c.User || x.Shares.ContainsKey(c.User) || c.User == "owner"));
                return Reply.Ok(new JsonObject { ["album_item"] = Arr(Page(list, c.F("from"), c.F("to")).Select(AlbumEntry)) });
            });
            On("/album/v1/EditAlbum", c =>
            {
                string action = c.F("action");
                var a = AlbumOf(c);
                if (action == "add")
                {
                    var n = new Album { Id = albums.Count == 0 ? 1 : albums.Keys.Max() + 1, Type = c.F("album_type") == "" ? "9" : c.F("album_type"),
                        Name = c.F("album_name"), Owner = c.User, Union = c.F("union_id") };
                    if (c.F("folder_name") != "")
                    {
                        string folder = Local(c.F("folder_name"));
                        if (!Directory.Exists(folder)) return Reply.Fail("target path not found");
                        n.Folder = Dev(folder);
                        n.Name = n.Name == "" ? Path.GetFileName(folder) : n.Name;
                        n.Files = FilesUnder(folder).Where(f => Kind(f) == "photo" || Kind(f) == "video").Select(f => Id(Dev(f))).ToList();
                    }
                    n.Files.AddRange(FileIds(c.F("file_ids")).Except(n.Files));
                    foreach (string u in n.Union.Split(',', StringSplitOptions.RemoveEmptyEntries))
                    {
                        if (int.TryParse(u, out int uid) && albums.TryGetValue(uid, out Album merged))
                        {
                            n.Files.AddRange(merged.Files.Except(n.Files));
                            albums.Remove(uid);
                        }
                    }
                    albums[n.Id] = n;
                    return Reply.Ok(new JsonObject { ["album_id"] = n.Id.ToString() });
                }
                if (action == "switch")
                {
                    var all = c.F("album_id").Split(',').Select(s => int.TryParse(s, out int i) && albums.ContainsKey(i) ? albums[i] : null).ToList();
                    if (all.Any(x => x == null)) return Reply.Fail("album not found");
                    all.ForEach(x => x.Hide = c.F("album_hide"));
                    return Reply.Ok();
                }
                if (a == null) return Reply.Fail("album not found");
                if (action == "del") albums.Remove(a.Id);
                else if (action == "mod") a.Name = c.F("album_name");
                else return Reply.Fail("unknown action");
                a.Update = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                return Reply.Ok();
            });
            On("/album/v1/EditAlbumCover", c =>
            {
                var a = AlbumOf(c);
                if (a == null || !int.TryParse(c.F("file_id"), out int f) || !a.Files.Contains(f)) return Reply.Fail("album or file not found");
                a.Cover = f;
                return Reply.Ok();
            });
            On("/album/v1/Modify", c =>
            {
                var a = AlbumOf(c);
                if (a == null) return Reply.Fail("album not found");
                var files = c.F("action") == "del" ? c.F("file_ids").Split(',').Select(s => int.TryParse(s, out int i) ? i : 0).ToList() : FileIds(c.F("file_ids")).ToList();
                if (c.F("action") == "del") a.Files.RemoveAll(files.Contains); else a.Files.AddRange(files.Except(a.Files));
                a.Update = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                return Reply.Ok();
            });
            On("/album/v1/GetShared", c => Reply.Ok(new JsonObject { ["share_list"] = Arr(albums.Values.Where(a => c.F("album_id") == "" || a.Id.ToString() == c.F("album_id"))
                .SelectMany(a => a.Shares.Select(s => new JsonObject { ["album_id"] = a.Id.ToString(), ["album_name"] = a.Name, ["album_owner"] = a.Owner, ["to_user"] = s.Key, ["permission"] = s.Value }))) }));
            On("/album/v1/Share", c =>
            {
                var a = AlbumOf(c);
                string to = c.F("to_user");
                if (a == null || !Users.ContainsKey(to)) return Reply.Fail("album or user not found");
                if (c.F("action") == "del") return Done(a.Shares.Remove(to) ? null : "share not found");
                a.Shares[to] = c.F("permission") == "rw" ? "rw" : "ro";
                Event("(Share) ", "(" + c.User + ") " + a.Name, 203, new JsonObject { ["album_id"] = a.Id.ToString(), ["parameter"] = c.User + Sep + a.Name + Sep + a.Id });
                return Reply.Ok();
            });
            On("/album/v1/CommentOp", c =>
            {
                var a = AlbumOf(c);
                if (c.F("action") == "add")
                {
                    if (a == null) return Reply.Fail("album not found");
                    var o = new JsonObject { ["album_id"] = a.Id, ["album_name"] = a.Name, ["uid"] = (albumComments.Count + 1).ToString(), ["mesg"] = c.F("mesg"),
                        ["time"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(), ["user"] = c.User, ["file_path"] = AlbumEntry(a)["file_path"].GetValue<string>() };
                    albumComments.Add(o);
                    Event("(ALBUM_Comment)", "(" + c.User + ") " + c.F("mesg"), 0, new JsonObject { ["album_id"] = a.Id.ToString(), ["comment_uid"] = (string)o["uid"],
                        ["parameter"] = a.Name + Sep + c.User });
                    return Reply.Ok(new JsonObject { ["uid"] = (string)o["uid"] });
                }
                return Reply.Ok(new JsonObject { ["comments"] = Arr(albumComments.Where(x => a == null || (int)x["album_id"] == a.Id).Select(x => (JsonObject)x.DeepClone())) });
            });
            On("/album/v1/GetSmartAlbum", c => Reply.Ok(new JsonObject { ["config"] = SmartAlbum }));
            On("/album/v1/SetSmartAlbum", c =>
            {
                SmartAlbum = c.F("config") == "off" ? "off" : "on";
                return Reply.Ok();
            });
            On("/album/v1/GetSmartAlbumSlideStatus", c => AlbumOf(c) == null ? Reply.Fail("album not found") : Reply.Ok());
            On("/album/v1/ChangeSmartAlbumSlide", c => AlbumOf(c) == null ? Reply.Fail("album not found") : Reply.Ok());

            // Notifications.
            On("/event/v1/LISTNOTIFY", c => Reply.Ok(new JsonObject { ["event"] = Arr(events.Select(e => (JsonObject)e.DeepClone())) }));
            On("/event/v1/SETCURSOR", c =>
            {
                events.ForEach(e => e["read"] = "1");
                return Reply.Ok();
            });
            On("/event/v1/DEL_MSG", c =>
            {
                if (c.Form.Count == 0)
                {
                    events.Clear();
                    return Reply.Ok();
                }
                // A comment_uid without an album_id names a file's comment, not an album's.
                var want = new Dictionary<string, string>(c.Form);
                if (want.ContainsKey("comment_uid")) want.TryAdd("album_id", "");
                int n = events.RemoveAll(e => want.All(kv => (string)e[kv.Key] == kv.Value));
                return Done(n > 0 ? null : "message not found");
            });

            // USB.
            On("/usb/v1/CheckUSB", c => Directory.Exists(Usb) ? Reply.Json(new JsonObject { ["rtn"] = 0, ["status"] = "usb found", ["perm"] = "rw", ["usb name"] = "USB" })
                : Reply.Json(new JsonObject { ["rtn"] = 0, ["status"] = "usb not found" }));
            On("/usb/v1/GetUSBList", c =>
            {
                string local = UsbLocal(c.F("folder"));
                if (!Directory.Exists(local)) return Reply.Fail("folder not found");
                return Reply.Ok(new JsonObject { ["list"] = Arr(Directory.EnumerateFileSystemEntries(local).OrderBy(p => p, StringComparer.Ordinal).Select(p => new JsonObject {
                    ["name"] = "/USB/" + Path.GetRelativePath(Usb, p).Replace('\\', '/'), ["is_folder"] = Directory.Exists(p) ? "true" : "false",
                    ["size"] = File.Exists(p) ? new FileInfo(p).Length : 0 })) });
            });
            On("/usb/v1/GetProgress", c => usbJob == null ? Reply.Json(new JsonObject { ["rtn"] = 0, ["status"] = "ok", ["result"] = "finish, ok", ["job"] = "", ["progress"] = "999" })
                : Reply.Ok((JsonObject)usbJob.DeepClone()));
            On("/usb/v1/RunDownload", c => UsbJob("USB download", () => c.F("select").Split(Sep).Select(p => CopyInto(Local(p), UsbLocal(c.F("folder")))).FirstOrDefault(e => e != null)));
            On("/usb/v1/RunIngest2", c => UsbJob("USB ingest", () => c.F("select").Split(Sep).Select(p => CopyInto(UsbLocal(p), Local(c.F("folder") == "" ? "/home_" + c.User : c.F("folder")))).FirstOrDefault(e => e != null)));
            On("/usb/v1/RunIngest", c => UsbJob("USB ingest", () => CopyInto(Usb, Local("/home_" + c.User + "/USB_" + c.F("timestamp")))));
            On("/usb/v1/RunDownloadAlbum", c => UsbJob("USB download", () =>
            {
                foreach (string aid in c.F("album_id").Split(',', StringSplitOptions.RemoveEmptyEntries))
                {
                    if (!int.TryParse(aid, out int id) || !albums.TryGetValue(id, out Album a)) return "album not found";
                    foreach (int f in a.Files.Where(byId.ContainsKey))
                    {
                        CopyInto(Local(byId[f]), Path.Combine(UsbLocal(c.F("folder")), a.Name));
                    }
                }
                return null;
            }));
            On("/usb/v1/RunBackup", c => UsbJob("USB backup", () => CopyInto(Local("/home_" + c.User), Path.Combine(Usb, "backup", DateTime.UtcNow.ToString("yyyyMMddHHmmss")))));
            On("/usb/v1/GetBackupList", c =>
            {
                string dir = Path.Combine(Usb, "backup");
                var list = Directory.Exists(dir) ? Directory.GetDirectories(dir).OrderBy(p => p, StringComparer.Ordinal).Select(p => new JsonObject { ["folder"] = Path.GetFileName(p) }) : new JsonObject[0];
                return Reply.Ok(new JsonObject { ["list"] = Arr(list) });
            });
            On("/usb/v1/RunRestore", c => UsbJob("USB restore", () =>
            {
                string src = Path.Combine(Usb, "backup", Path.GetFileName(c.F("folder")), "home_" + c.User);
                if (!Directory.Exists(src)) return "backup not found";
                foreach (string e in Directory.EnumerateFileSystemEntries(src))
                {
                    string to = Path.Combine(Local("/home_" + c.User), Path.GetFileName(e));
                    if (!Exists(to)) CopyTree(e, to);
                }
                return null;
            }));
            On("/usb/v1/SetSchedule", c =>
            {
                schedules[c.F("action_type")] = new JsonObject { ["action_type"] = c.F("action_type"), ["period_type"] = c.F("period_type"),
                    ["period_value"] = c.F("period_value"), ["run_time"] = c.F("run_time"), ["tz"] = c.F("tz") };
                return Reply.Ok();
            });
            On("/usb/v1/GetSchedule", c => schedules.TryGetValue(c.F("action_type"), out JsonObject s) ? Reply.Ok((JsonObject)s.DeepClone())
                : Reply.Ok(new JsonObject { ["action_type"] = c.F("action_type"), ["period_type"] = "reset" }));

            // Mirror.
            On("/mirror_node/v1/GetMirrorStatus", c => Reply.Json(new JsonObject { ["rtn"] = 0, ["status"] = mirror, ["detail_status"] = "", ["progress"] = "1.000000000000" }));
            On("/mirror_node/v1/GetPeerInfo", c => mirror == "None" ? Reply.Fail("There is no mirror relationship.")
                : Reply.Ok(new JsonObject { ["list"] = new JsonArray(new JsonObject { ["id"] = "02:00:00:00:00:02", ["sn"] = "SN-STANDIN-0002" }) }));
            On("/mirror_node/v1/BreakMirrorRelation", c =>
            {
                if (mirror == "None") return Reply.Fail("There is no mirror relationship.");
                mirror = "None";
                return Reply.Ok();
            });
            On("/mirror_node/v1/SearchNearByDevice", c => Reply.Ok(new JsonObject { ["list"] = new JsonArray(new JsonObject {
                ["sn"] = "SN-STANDIN-0002", ["lanip"] = "127.0.0.1", ["capacity"] = "2000000000000", ["esn"] = "ESN-STANDIN-0002", ["random"] = "1234" }) }));

            // Public cloud accounts.
            On("/gdrivesync/v1/GetAuthURL", c => Reply.Ok(new JsonObject { ["auth_url"] = string.Format("https://127.0.0.1:{0}/oauth/google", S.WebPort) }));
            On("/dropbox_api/v1/GET_AUTHURL", c => Reply.Ok(new JsonObject { ["auth_url"] = string.Format("https://127.0.0.1:{0}/oauth/dropbox", S.WebPort) }));
            On("/gdrivesync/v1/BindAccount", c => c.F("code") == "" ? Reply.Fail("code is empty") : Reply.Ok(new JsonObject { ["email"] = (string)CloudAccount("google", c.F("code"))["email"] }));
            On("/dropbox_api/v1/BIND_ACCOUNT", c => c.F("code") == "" ? Reply.Fail("code is empty") : Reply.Ok(new JsonObject { ["email"] = (string)CloudAccount("dropbox", c.F("code"))["email"] }));
            On("/gdrivesync/v1/CheckBinding", c => CloudList("google"));
            On("/dropbox_api/v1/LIST_BIND_ACCOUNT", c => CloudList(null));
            On("/gdrivesync/v1/StartSync", c => CloudSync(c.F("email"), "finish"));
            On("/dropbox_api/v1/SYNC_ACCOUNT", c => CloudSync(c.F("email"), "finish"));
            On("/gdrivesync/v1/StopSync", c => CloudSync(c.F("email"), "canceled"));
            On("/dropbox_api/v1/ACCOUNT_PAUSE", c => CloudSync(c.F("email"), "pause"));
            On("/dropbox_api/v1/ACCOUNT_RESUME", c => CloudSync(c.F("email"), "finish"));
            On("/gdrivesync/v1/GetProgress", c => CloudProgress(c.F("email")));
            On("/dropbox_api/v1/SYNC_STATUS", c => CloudProgress(c.F("email")));
            Func<Ctx, Reply> unbind = c => Done(cloudAccounts.RemoveAll(a => (string)a["email"] == c.F("email")) > 0 ? null : "This email has no sync info");
            On("/gdrivesync/v1/StopConnect", unbind);
            On("/dropbox_api/v1/UNBIND_ACCOUNT", unbind);
            On("/factory/v1/SendServiceReport", c =>
            {
                reports.Add(c.F("comment"));
                S.Options.Log?.Invoke("service report: " + c.F("comment"));
                return Reply.Ok();
            });

            // IP cameras (JSON bodies).
            On("/cam/discovery", c => Reply.Ok(new JsonObject { ["Devices"] = Arr(new[] { 1, 2 }.Select(i => "CAM-STANDIN-000" + i).Where(u => !cams.ContainsKey(u))
                .Select(u => new JsonObject { ["UID"] = u, ["Name"] = "Camera " + u.Substring(u.Length - 1), ["IP"] = "127.0.0.1", ["XAddr"] = "http://127.0.0.1/onvif/" + u,
                    ["Brand"] = "StandIn", ["Model"] = "IPC-1" })) }));
            On("/cam/list", c => Reply.Ok(new JsonObject { ["time_offset"] = 0, ["cam_list"] = Arr(cams.Values.Select(Public)) }));
            On("/cam/supportlist", c => Reply.Ok(new JsonObject { ["list"] = new JsonArray(new JsonObject { ["Brand"] = "StandIn", ["Model"] = "IPC-1" }) }));
            On("/cam/addition", c =>
            {
                string uid = c.F("UID");
                if (uid == "" || cams.ContainsKey(uid)) return Reply.Fail("camera already added");
                AddCam(uid, "Camera " + uid, "127.0.0.1", c.F("Account"), c.F("password"), c.F("XAddr"));
                return Reply.Ok();
            });
            On("/cam/manualaddition", c =>
            {
                string uid = "CAM-" + c.F("IP") + "-" + c.F("Port");
                if (cams.ContainsKey(uid)) return Reply.Fail("camera already added");
                AddCam(uid, c.F("Brand") + " " + c.F("Model"), c.F("IP"), c.F("Account"), c.F("password"), "http://" + c.F("IP") + ":" + c.F("Port") + "/onvif");
                return Reply.Ok(new JsonObject { ["UID"] = uid });
            });
            On("/cam/setup", c =>
            {
                var cam = Cam(c);
                if (cam == null) return Reply.Fail("camera not found");
                foreach (string k in new[] { "Name", "Days", "Quality" })
                {
                    if (c.Json?[k] != null) cam[k] = c.Json[k].DeepClone();
                }
                return Reply.Ok();
            });
            On("/cam/change", c =>
            {
                var cam = Cam(c);
                if (cam == null) return Reply.Fail("camera not found");
                if (CamStatus(c.F("Account"), c.F("password")) != "backup") return Reply.Fail("the camera refused the account");
                cam["Account"] = c.F("Account");
                cam["_pwd"] = c.F("password");
                cam["Status"] = "backup";
                return Reply.Ok();
            });
            On("/cam/startbackup", c => Cam(c) == null ? Reply.Fail("camera not found") : Reply.Ok());
            On("/cam/deletion", c => Done(cams.Remove(c.F("UID")) ? null : "camera not found"));
            On("/cam/ptz", c => Cam(c) == null ? Reply.Fail("camera not found") : Reply.Ok());
            On("/cam/regulardate", c => Cam(c) == null ? Reply.Fail("camera not found") : Reply.Ok(new JsonObject { ["list"] = Arr(Recordings(c.F("UID"))
                .Select(f => Record(c.F("UID"), f)).GroupBy(r => (string)r["Date"]).Select(g => new JsonObject { ["DateTime"] = g.Key, ["Timestamp"] = (string)g.First()["STime"],
                    ["LinkID"] = (string)g.First()["LinkID"], ["FPS"] = 15 })) }));
            On("/cam/regularrecords", c => Cam(c) == null ? Reply.Fail("camera not found") : Reply.Ok(new JsonObject { ["list"] = Arr(Recordings(c.F("UID"))
                .Select(f => Record(c.F("UID"), f)).Where(r => c.F("DateTime") == "" || (string)r["Date"] == c.F("DateTime") || (string)r["STime"] == c.F("DateTime"))) }));
            // Day briefs: one a day, its first recording standing in for the brief's clip; with QVIndex,
            // that brief's mapping: each recording of the day, one second (15 frames) of the brief each.
            On("/cam/quickviewrecords", c => Cam(c) == null ? Reply.Fail("camera not found") : Reply.Ok(new JsonObject { ["list"] = Arr(Recordings(c.F("UID"))
                .Select(f => Record(c.F("UID"), f)).GroupBy(r => (string)r["Date"]).Select((g, i) => c.F("QVIndex") == ""
                    ? new[] { new JsonObject { ["QVIndex"] = i.ToString(), ["LinkID"] = (string)g.First()["LinkID"], ["StartTime"] = (string)g.First()["STime"],
                        ["EndTime"] = (string)g.Last()["Etime"], ["FPS"] = 15 } }
                    : c.F("QVIndex") != i.ToString() ? new JsonObject[0] : g.Select((r, k) => new JsonObject { ["LinkItemId"] = (string)r["LinkID"],
                        ["StartTime"] = (string)r["STime"], ["frameSum"] = 15 * k }).ToArray()).SelectMany(q => q)) }));
            On("/cam/saveto", c =>
            {
                if (Cam(c) == null) return Reply.Fail("camera not found");
                var ids = c.Json?["LinkID"]?.AsArray().Select(n => (string)n).ToList() ?? new List<string>();
                string folder = Local(c.F("DestPath"));
                return Done(Recordings(c.F("UID")).Where(f => ids.Contains(c.F("UID") + "/" + Path.GetFileName(f))).Select(f => CopyInto(f, folder)).FirstOrDefault(e => e != null));
            });
            On("/cam/saveshare", c =>
            {
                if (Cam(c) == null) return Reply.Fail("camera not found");
                string token = "cam" + (links.Count + 1);
                string url = string.Format("https://127.0.0.1:{0}/share/{1}", S.WebPort, token);
                links.Add(new JsonObject { ["token"] = token, ["object"] = "", ["album_id"] = "0", ["cam"] = (string)c.Json?["LinkID"]?.AsArray().FirstOrDefault() ?? "", ["pwd"] = c.F("Password"), ["exp"] = c.F("Exp") == "" ? "0" : c.F("Exp"),
                    ["date"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(), ["url"] = url, ["user"] = c.User });
                return Reply.Ok(new JsonObject { ["share_link"] = url });
            });
            OnPrefix("/ipcam99/", c =>
            {
                string[] parts = c.Rest.Split('/');
                if (parts.Length != 2 || parts.Any(p => p == ".." || p == "")) return Reply.Code(404);
                return FileReply(c, Path.Combine(Store, "ipcam", parts[0], parts[1]), "video/mp4");
            });
        }
    }
}
