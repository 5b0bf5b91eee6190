// Stand-in for the box's file calls, kept in a real folder (ServerOptions.Root): listing (MetaData, FileCruiser
// metadata), folders, rename/move/copy/delete with the task polling the client does (GetFileOpRes), trash,
// uploads (whole, chunked with x-chunk-key/x-offset, FileCruiser files_put/chunked_upload/commit), downloads
// (whole, Range, FileCruiser X-Chunk-Download/Chunkid, a stored revision by rev), revisions, favourites, comments,
// thumbnails, streaming links, recent files, search, counts, photo/video categories and the change cursor (Delta).
// A folder shared to the caller is reached under its share path (/shared/<name>...).
using System.Text;
using System.Text.Json.Nodes;

namespace StandInServer
{
    internal sealed class TrashItem
    {
        public string Id, User, Dev, Stored;
        public bool IsDir;
        public long Size, Time;
    }

    internal sealed partial class Box
    {
        public const long Chunk = 4096000;
        // Three characters the client puts between paths in one form field.
        static readonly string Sep = "\u0004|\u0004";
        static readonly byte[] Png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==");
        readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        readonly Dictionary<int, string> byId = new Dictionary<int, string>();
        readonly Dictionary<string, HashSet<string>> favourites = new Dictionary<string, HashSet<string>>();
        readonly List<JsonObject> comments = new List<JsonObject>();
        readonly Dictionary<string, TrashItem> trash = new Dictionary<string, TrashItem>();
        readonly Dictionary<string, JsonObject> tasks = new Dictionary<string, JsonObject>();
        readonly List<JsonObject> changes = new List<JsonObject>();
        int seq;

        // ---- paths and entries ----

        /// <summary>
        /// Device path to local path; the FileCruiser team prefix is dropped, ".." refused, and a
        /// caller's share path leads into the owner's folder.
        /// </summary>
        public string Local(string dev)
        {
            dev = (dev ?? "").Replace("/team/zendafen_team", "");
            var share = dev.StartsWith("/shared/") ? shares.FirstOrDefault(x => x.To == caller && (dev + "/").StartsWith(x.SharePath + "/")) : null;
            if (share != null)
            {
                dev = share.Dev + dev.Substring(share.SharePath.Length);
            }
            string[] parts = dev.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Any(p => p == ".." || p == "." || p.Contains('\\')) || (parts.Length > 0 && parts[0] == ".standin"))
            {
                throw new ArgumentException("bad path " + dev);
            }
            return Path.Combine(new[] { Root }.Concat(parts).ToArray());
        }

        public string Dev(string local)
        {
            string rel = Path.GetRelativePath(Root, local).Replace('\\', '/');
            return rel == "." ? "/" : "/" + rel;
        }

        static bool Exists(string local)
        {
            return File.Exists(local) || Directory.Exists(local);
        }

        public int Id(string dev)
        {
            if (!ids.TryGetValue(dev, out int id))
            {
                id = ++seq;
                ids[dev] = id;
                byId[id] = dev;
            }
            return id;
        }

        public string PathOf(string id)
        {
            return int.TryParse(id, out int i) && byId.TryGetValue(i, out string dev) ? dev : null;
        }

        static long Unix(DateTime utc)
        {
            return new DateTimeOffset(utc, TimeSpan.Zero).ToUnixTimeSeconds();
        }

        static string Tf(bool b)
        {
            return b ? "True" : "False";
        }

        /// <summary>One file or folder as every list reply carries it (the keys the client's readers use).</summary>
        public JsonObject Entry(string local, string user)
        {
            bool dir = Directory.Exists(local);
            string dev = Dev(local);
            string kind = dir ? "folder" : Kind(local);
            bool media = kind == "photo" || kind == "video";
            string[] segs = dev.Split('/', StringSplitOptions.RemoveEmptyEntries);
            string owner = segs.Length > 0 && segs[0].StartsWith("home_") ? segs[0].Substring(5) : "";
            long mtime = Unix(dir ? Directory.GetLastWriteTimeUtc(local) : File.GetLastWriteTimeUtc(local));
            return new JsonObject
            {
                ["n"] = Path.GetFileName(local), ["path"] = dev, ["is_dir"] = dir, ["size"] = dir ? 0 : new FileInfo(local).Length,
                ["modified"] = mtime, ["file_id"] = Id(dev).ToString(), ["owner"] = owner,
                ["fv"] = Tf(user != null && favourites.TryGetValue(user, out var f) && f.Contains(dev)),
                ["cm"] = Tf(comments.Any(x => (string)x["owner_path"] == dev)), ["shared"] = Tf(shares.Any(x => x.Dev == dev)),
                ["tb"] = Tf(media), ["hi"] = Tf(media), ["qv"] = Tf(media), ["permission"] = "rw",
            };
        }

        /// <summary>An entry listed under a share path keeps that path.</summary>
        static JsonObject Under(JsonObject e, string folder)
        {
            if (folder.StartsWith("/shared/"))
            {
                e["path"] = folder.TrimEnd('/') + "/" + (string)e["n"];
            }
            return e;
        }

        IEnumerable<string> Children(string local)
        {
            return Directory.EnumerateFileSystemEntries(local).Where(p => Dev(p) != "/.standin")
                .OrderBy(p => File.Exists(p)).ThenBy(p => Path.GetFileName(p), StringComparer.Ordinal);
        }

        IEnumerable<string> FilesUnder(string local)
        {
            return Directory.Exists(local) ? Directory.EnumerateFiles(local, "*", SearchOption.AllDirectories).Where(p => !Dev(p).StartsWith("/.standin/")) : new string[0];
        }

        /// <summary>from/to are 1-based and inclusive; -1 (or 0) means the whole list.</summary>
        static List<T> Page<T>(IEnumerable<T> all, string from, string to)
        {
            int f = int.TryParse(from, out int a) ? a : -1, t = int.TryParse(to, out int b) ? b : -1;
            return f < 1 || t < 1 ? all.ToList() : all.Skip(f - 1).Take(t - f + 1).ToList();
        }

        static JsonArray Arr(IEnumerable<JsonObject> items)
        {
            return new JsonArray(items.Cast<JsonNode>().ToArray());
        }

        void Changed(string action, string dev, bool dir)
        {
            changes.Add(new JsonObject { ["cursor"] = changes.Count + 1, ["action"] = action, ["path"] = dev, ["is_dir"] = dir,
                ["time"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds() });
        }

        /// <summary>Keeps ids, favourites and comments with an item that moved.</summary>
        void Moved(string from, string to)
        {
            foreach (var kv in ids.Where(kv => kv.Key == from || kv.Key.StartsWith(from + "/")).ToList())
            {
                string now = to + kv.Key.Substring(from.Length);
                ids.Remove(kv.Key);
                ids[now] = kv.Value;
                byId[kv.Value] = now;
            }
            foreach (var set in favourites.Values)
            {
                foreach (string p in set.Where(p => p == from || p.StartsWith(from + "/")).ToList())
                {
                    set.Remove(p);
                    set.Add(to + p.Substring(from.Length));
                }
            }
            Changed("move", to, Directory.Exists(Local(to)));
        }

        static void CopyTree(string src, string dst)
        {
            if (File.Exists(src))
            {
                File.Copy(src, dst);
                return;
            }
            Directory.CreateDirectory(dst);
            foreach (string e in Directory.EnumerateFileSystemEntries(src))
            {
                CopyTree(e, Path.Combine(dst, Path.GetFileName(e)));
            }
        }

        static void MoveAny(string src, string dst)
        {
            if (Directory.Exists(src))
            {
                Directory.Move(src, dst);
            }
            else
            {
                File.Move(src, dst);
            }
        }

        /// <summary>Writes an uploaded file; an older copy is kept as a revision; a quota is checked.</summary>
        string WriteFile(string user, string dev, byte[] data, long mtime = 0, string tempFile = null)
        {
            string local = Local(dev);
            long size = tempFile != null ? new FileInfo(tempFile).Length : data.Length;
            if (Users.TryGetValue(user ?? "", out BoxUser u) && u.Quota > 0 && UsedSize(user) + size > u.Quota)
            {
                return "Exceed quota limit";
            }
            if (Directory.Exists(local))
            {
                return "a folder has this name";
            }
            Directory.CreateDirectory(Path.GetDirectoryName(local));
            if (File.Exists(local))
            {
                string revDir = Path.Combine(Store, "rev", Id(dev).ToString());
                Directory.CreateDirectory(revDir);
                File.Copy(local, Path.Combine(revDir, Unix(File.GetLastWriteTimeUtc(local)) + "_" + Directory.GetFiles(revDir).Length), true);
            }
            if (tempFile != null)
            {
                File.Move(tempFile, local, true);
            }
            else
            {
                File.WriteAllBytes(local, data);
            }
            if (mtime > 0)
            {
                File.SetLastWriteTimeUtc(local, DateTimeOffset.FromUnixTimeSeconds(mtime).UtcDateTime);
            }
            Changed("add", dev, false);
            return null;
        }

        /// <summary>Runs a file operation and answers with a task id; GetFileOpRes then reports it.</summary>
        Reply Task(Ctx c, Func<string> work)
        {
            string err;
            try
            {
                err = work();
            }
            catch (Exception e)
            {
                err = e.Message;
            }
            string id = (c.Path.Contains("fbfileop") ? "fbop_" : "op_") + (tasks.Count + 1);
            tasks[id] = err == null ? new JsonObject { ["rtn"] = 0, ["status"] = "ok", ["taskid"] = id }
                : new JsonObject { ["rtn"] = 1, ["status"] = err, ["error_code"] = 1, ["taskid"] = id };
            return Reply.Ok(new JsonObject { ["taskid"] = id });
        }

        string Trash(string user, string dev)
        {
            string local = Local(dev);
            if (!Exists(local))
            {
                return "target path not found";
            }
            var t = new TrashItem { Id = (trash.Count + 1) + "_" + Id(dev), User = user, Dev = dev, IsDir = Directory.Exists(local),
                Size = Directory.Exists(local) ? FilesUnder(local).Sum(f => new FileInfo(f).Length) : new FileInfo(local).Length,
                Time = DateTimeOffset.UtcNow.ToUnixTimeSeconds() };
            t.Stored = Path.Combine(Store, "trash", t.Id);
            Directory.CreateDirectory(Path.GetDirectoryName(t.Stored));
            MoveAny(local, t.Stored);
            trash[t.Id] = t;
            Changed("delete", dev, t.IsDir);
            return null;
        }

        string Restore(string id)
        {
            if (!trash.TryGetValue(id, out TrashItem t))
            {
                return "trash item not found";
            }
            string local = Local(t.Dev);
            if (Exists(local))
            {
                return "target already exists";
            }
            Directory.CreateDirectory(Path.GetDirectoryName(local));
            MoveAny(t.Stored, local);
            trash.Remove(id);
            Changed("add", t.Dev, t.IsDir);
            return null;
        }

        string Purge(string id)
        {
            if (!trash.TryGetValue(id, out TrashItem t))
            {
                return "trash item not found";
            }
            if (Directory.Exists(t.Stored)) Directory.Delete(t.Stored, true); else File.Delete(t.Stored);
            trash.Remove(id);
            return null;
        }

        /// <summary>A file's bytes from an offset, honouring a "Range: bytes=a-b" header.</summary>
        static Reply FileReply(Ctx c, string local, string contentType = "application/octet-stream")
        {
            if (!File.Exists(local))
            {
                return Reply.Code(404);
            }
            var r = new Reply { FilePath = local, ContentType = contentType };
            long size = new FileInfo(local).Length;
            string range = c.Header("Range");
            if (range.StartsWith("bytes=") && size > 0)
            {
                string[] ab = range.Substring(6).Split('-');
                long a = long.TryParse(ab[0], out long x) ? x : 0, b = ab.Length > 1 && long.TryParse(ab[1], out long y) ? Math.Min(y, size - 1) : size - 1;
                r.From = Math.Min(a, size);
                r.Length = Math.Max(0, b - r.From + 1);
                r.Status = 206;
                r.Headers["Content-Range"] = string.Format("bytes {0}-{1}/{2}", r.From, r.From + r.Length - 1, size);
            }
            return r;
        }

        JsonObject Revisions(string dev, out List<string> stored)
        {
            string revDir = Path.Combine(Store, "rev", Id(dev).ToString());
            stored = Directory.Exists(revDir) ? Directory.GetFiles(revDir).OrderBy(f => f, StringComparer.Ordinal).ToList() : new List<string>();
            var list = stored.Select(f => new JsonObject { ["revision"] = Path.GetFileName(f).Split('_')[0], ["size"] = new FileInfo(f).Length.ToString(), ["is_current"] = false }).ToList();
            string local = Local(dev);
            list.Add(new JsonObject { ["revision"] = Unix(File.GetLastWriteTimeUtc(local)).ToString(), ["size"] = new FileInfo(local).Length.ToString(), ["is_current"] = true });
            return new JsonObject { ["revision_list"] = Arr(list) };
        }

        /// <summary>The file a download names: the current one, or the stored revision rev names (null for none).</summary>
        string Served(string dev, string rev)
        {
            string local = Local(dev);
            if (rev == "" || !File.Exists(local) || rev == Unix(File.GetLastWriteTimeUtc(local)).ToString())
            {
                return local;
            }
            Revisions(dev, out List<string> stored);
            return stored.LastOrDefault(s => Path.GetFileName(s).Split('_')[0] == rev);
        }

        string SetRevision(string user, string dev, string rev)
        {
            Revisions(dev, out List<string> stored);
            string f = stored.LastOrDefault(s => Path.GetFileName(s).Split('_')[0] == rev);
            if (f == null)
            {
                return "revision not found";
            }
            byte[] data = File.ReadAllBytes(f);
            File.Delete(f);
            return WriteFile(user, dev, data, long.Parse(rev));
        }

        JsonObject Comment(string dev, string user, string mesg)
        {
            var o = new JsonObject { ["uid"] = comments.Count + 1, ["owner_path"] = dev, ["is_dir"] = Directory.Exists(Local(dev)),
                ["mesg"] = mesg, ["time"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ["user"] = user };
            comments.Add(o);
            Event("(Comment)", "(" + user + ") " + mesg, 0, new JsonObject { ["comment_uid"] = o["uid"].GetValue<int>().ToString(), ["parameter"] = dev + Sep + user });
            return o;
        }

        string Home(string user)
        {
            return user == null || user == "owner" ? Root : Local("/home_" + user);
        }

        void RegisterFiles()
        {
            On("fs/MetaData", c =>
            {
                string local = Local(c.F("path"));
                if (!Directory.Exists(local))
                {
                    return Reply.Fail("target path not found");
                }
                var all = Children(local).Where(p => c.F("folder_only") != "1" || Directory.Exists(p)).ToList();
                // The folder is echoed as asked (with a team prefix, if any): the client matches it.
                string asked = c.F("path").Length > 1 ? c.F("path").TrimEnd('/') : c.F("path");
                return Reply.Ok(new JsonObject { ["path"] = asked, ["total_count"] = all.Count,
                    ["list"] = Arr(Page(all, c.F("from"), c.F("to")).Select(p => Under(Entry(p, c.User), asked))) });
            });
            On("fs/CreateFolder", c => CreateFolder(c, c.F("det")));
            OnPrefix("/fileop/v1/fileops/create_folder", c => CreateFolder(c, c.F("path")));
            On("fs/Rename", c => Task(c, () =>
            {
                string src = Local(c.F("src")), det = Local(c.F("det"));
                if (!Exists(src)) return "target path not found";
                if (Exists(det)) return "target already exists";
                MoveAny(src, det);
                Moved(Dev(src), Dev(det));
                return null;
            }));
            On("fs/Delete", c => Task(c, () => c.F("src").Split(Sep).Select(p => Trash(c.User, p)).FirstOrDefault(e => e != null)));
            Func<bool, Func<Ctx, Reply>> moveCopy = copy => c => Task(c, () =>
            {
                string det = Local(c.F("det"));
                if (!Directory.Exists(det)) return "target path not found";
                foreach (string p in c.F("src").Split(Sep))
                {
                    string src = Local(p), to = Path.Combine(det, Path.GetFileName(src));
                    if (!Exists(src)) return "target path not found";
                    if (Exists(to)) return "target already exists";
                    if (copy)
                    {
                        CopyTree(src, to);
                        Changed("add", Dev(to), Directory.Exists(to));
                    }
                    else
                    {
                        MoveAny(src, to);
                        Moved(Dev(src), Dev(to));
                    }
                }
                return null;
            });
            On("fs/Move", moveCopy(false));
            On("fs/Copy", moveCopy(true));
            On("fs/GetFileOpRes", c => tasks.TryGetValue(c.F("taskid"), out JsonObject t) ? Reply.Json(t.DeepClone()) : Reply.Fail("task not found"));

            Func<Ctx, Reply> trashList = c => Reply.Ok(new JsonObject { ["list"] = Arr(trash.Values.Where(t => c.User == "owner" || t.User == c.User)
                .Select(t => new JsonObject { ["id"] = t.Id, ["n"] = Path.GetFileName(t.Dev), ["path"] = t.Dev, ["is_dir"] = t.IsDir,
                    ["size"] = t.Size, ["delete_time"] = t.Time, ["user"] = t.User })) });
            On("fs/Trashcan", trashList);
            On("fs/TrashList", trashList);
            On("fs/TrashRestore", c => Done(Restore(c.F("id"))));
            On("fs/TrashDelete", c => Done(Purge(c.F("id"))));
            OnPrefix("/fileop/v1/fileops/trash/", c => Done(c.Method == "DELETE" ? Purge(c.Rest) : Restore(c.Rest)));

            // Uploads.
            On("fs/UploadFile", c =>
            {
                long.TryParse(c.Header("X-Mtime"), out long mtime);
                return Done(WriteFile(c.User, Uri.UnescapeDataString(c.Header("X-Fullname")), c.Body, mtime), new JsonObject { ["store_bytes"] = c.Body.Length });
            });
            On("fs/ChunkUploadFile", c =>
            {
                string key = c.Header("x-chunk-key"), offset = c.Header("x-offset");
                if (key == "" || key.Any(ch => !char.IsLetterOrDigit(ch)))
                {
                    return Reply.Fail("chunk key is invalid");
                }
                string temp = Path.Combine(Store, "chunks", key);
                Directory.CreateDirectory(Path.GetDirectoryName(temp));
                long have = File.Exists(temp) ? new FileInfo(temp).Length : 0;
                if (offset == "commit")
                {
                    if (!File.Exists(temp)) return Reply.Fail("temp file is not existed");
                    long.TryParse(c.Header("X-Mtime"), out long mtime);
                    return Done(WriteFile(c.User, Uri.UnescapeDataString(c.Header("X-Fullname")), null, mtime, temp), new JsonObject { ["store_bytes"] = have });
                }
                if (!long.TryParse(offset, out long off) || off != have)
                {
                    return Reply.Fail(off > 0 && !File.Exists(temp) ? "temp file is not existed" : "offset is invalid");
                }
                using (var fs = new FileStream(temp, FileMode.Append))
                {
                    fs.Write(c.Body, 0, c.Body.Length);
                }
                return Reply.Ok(new JsonObject { ["offset"] = have + c.Body.Length });
            });
            OnPrefix("/fileop/v1/files_put", c =>
            {
                string err = WriteFile(c.User, c.Rest, c.Body, FcMtime(c));
                return err == null ? Reply.Json(Entry(Local(c.Rest), c.User)) : Reply.Json(new JsonObject { ["error_code"] = 1, ["status"] = err }, 403);
            });
            OnPrefix("/fileop/v1/chunked_upload", c =>
            {
                string id = c.F("upload_id");
                if (id == "")
                {
                    id = "up" + (++seq);
                }
                else if (id.Any(ch => !char.IsLetterOrDigit(ch)))
                {
                    return Reply.Json(new JsonObject { ["error_code"] = 1, ["status"] = "upload_id is invalid" }, 400);
                }
                string temp = Path.Combine(Store, "chunks", id);
                Directory.CreateDirectory(Path.GetDirectoryName(temp));
                long have = File.Exists(temp) ? new FileInfo(temp).Length : 0;
                if ((c.F("offset") == "" ? 0 : long.Parse(c.F("offset"))) != have)
                {
                    return Reply.Json(new JsonObject { ["error_code"] = 1, ["status"] = "offset is invalid" });
                }
                using (var fs = new FileStream(temp, FileMode.Append))
                {
                    fs.Write(c.Body, 0, c.Body.Length);
                }
                return Reply.Json(new JsonObject { ["upload_id"] = id, ["offset"] = have + c.Body.Length });
            });
            OnPrefix("/fileop/v1/commit_chunked_upload", c =>
            {
                string id = c.F("upload_id"), temp = Path.Combine(Store, "chunks", id);
                if (id == "" || id.Any(ch => !char.IsLetterOrDigit(ch)) || !File.Exists(temp))
                {
                    return Reply.Json(new JsonObject { ["error_code"] = 1, ["status"] = "upload_id is invalid" }, 400);
                }
                string err = WriteFile(c.User, c.Rest, null, FcMtime(c), temp);
                return err == null ? Reply.Json(Entry(Local(c.Rest), c.User)) : Reply.Json(new JsonObject { ["error_code"] = 1, ["status"] = err }, 403);
            });
            On("fs/UploadHiResThumbnail", c =>
            {
                string dev = Uri.UnescapeDataString(c.Header("X-Thumbnail-Fullname"));
                Directory.CreateDirectory(Path.Combine(Store, "thumbs"));
                File.WriteAllBytes(Path.Combine(Store, "thumbs", Id(dev).ToString()), c.Body);
                return Reply.Ok();
            });

            // Downloads.
            On("fs/ChunkDownload", c => FileReply(c, Served(c.F("src"), c.F("rev"))));
            On("fs/Download", c => FileReply(c, Served(c.F("src"), c.F("rev"))));
            OnPrefix("/fileop/v1/files", c =>
            {
                string local = Served(c.Rest, c.F("rev")), chunk = c.Header("X-Chunk-Download");
                if (chunk == "" || !File.Exists(local))
                {
                    return FileReply(c, local);
                }
                // The client echoes Chunkid back; here it is "<chunk number>/<next offset>".
                string[] parts = chunk.Split('/');
                long off = parts.Length > 1 && long.TryParse(parts[1], out long o) ? o : 0, size = new FileInfo(local).Length;
                int n = int.TryParse(parts[0], out int k) ? k : 1;
                var r = new Reply { FilePath = local, From = Math.Min(off, size), Length = Math.Max(0, Math.Min(Chunk, size - off)) };
                r.Headers["Chunkid"] = (n + 1) + "/" + (r.From + r.Length);
                return r;
            });
            Func<Ctx, Reply> thumb = c =>
            {
                string local = Local(c.F("path")), stored = Path.Combine(Store, "thumbs", Id(Dev(local)).ToString());
                if (File.Exists(stored)) return Reply.Data(File.ReadAllBytes(stored), "image/jpeg");
                if (!File.Exists(local)) return Reply.Code(404);
                return Kind(local) == "photo" ? FileReply(c, local, "image/jpeg") : Reply.Data(Png, "image/png");
            };
            On("fs/GetThumbnail", thumb);
            On("fs/GetHiResThumbnail", thumb);
            On("fs/GetQuickViewThumbnail", thumb);
            Func<Ctx, Reply> stream = c =>
            {
                string local = Local(c.F("path"));
                if (!File.Exists(local)) return Reply.Fail("target path not found");
                return Reply.Ok(new JsonObject { ["link"] = "/stream/" + Id(Dev(local)) + "/" + Uri.EscapeDataString(Path.GetFileName(local)) });
            };
            On("fs/GetStreamVideoLink", stream);
            On("fs/Stream", stream);
            OnPrefix("/stream/", c =>
            {
                string dev = PathOf(c.Rest.Split('/')[0]);
                return dev == null ? Reply.Code(404) : FileReply(c, Local(dev), Kind(dev) == "video" ? "video/mp4" : "application/octet-stream");
            });

            // Lists.
            OnPrefix("/fileop/v1/metadata", c =>
            {
                string local = Local(c.Rest);
                if (!Directory.Exists(local))
                {
                    return File.Exists(local) ? Reply.Json(Entry(local, c.User)) : Reply.Json(new JsonObject { ["error_code"] = 404, ["status"] = "target path not found" }, 404);
                }
                var all = Children(local).ToList();
                int page = int.TryParse(c.F("page"), out int p) ? p : -1;
                var items = page < 1 ? all : all.Skip((page - 1) * 100).Take(100).ToList();
                return Reply.Json(new JsonObject { ["path"] = c.Rest, ["is_dir"] = true, ["contents"] = Arr(items.Select(x => Under(Entry(x, c.User), c.Rest))) });
            });
            On("fs/Recent", c =>
            {
                int count = int.TryParse(c.F("count"), out int n) && n > 0 ? n : 50;
                long cursor = long.TryParse(c.F("cursor_time"), out long t) ? t : 0;
                var files = FilesUnder(Home(c.User)).Select(f => Entry(f, c.User)).Where(e => cursor <= 0 || e["modified"].GetValue<long>() < cursor)
                    .OrderByDescending(e => e["modified"].GetValue<long>()).Take(count).ToList();
                var groups = files.GroupBy(e => Path.GetDirectoryName(Local((string)e["path"]))).Select(g =>
                {
                    var folder = Entry(g.Key, c.User);
                    folder["file_items"] = Arr(g);
                    return folder;
                });
                return Reply.Ok(new JsonObject { ["recent_items"] = Arr(groups) });
            });
            Func<Ctx, Reply> search = c =>
            {
                string key = c.F("keyword");
                string local = Local(c.F("folder") == "" ? "/" : c.F("folder"));
                var hits = Directory.Exists(local) ? Directory.EnumerateFileSystemEntries(local, "*", SearchOption.AllDirectories)
                    .Where(p => !Dev(p).StartsWith("/.standin") && Path.GetFileName(p).Contains(key, StringComparison.OrdinalIgnoreCase)) : new string[0];
                string type = c.F("type");
                if (type == "photos" || type == "videos" || type == "music")
                {
                    hits = hits.Where(p => Kind(p) + "s" == type || Kind(p) == type);
                }
                return Reply.Ok(new JsonObject { ["list"] = Arr(Page(hits.OrderBy(p => p, StringComparer.Ordinal), c.F("from"), c.F("to")).Select(p => Entry(p, c.User))) });
            };
            On("fs/ListSearch", search);
            On("fs/ListSearch2", search);
            On("fs/ListCount", c =>
            {
                var files = FilesUnder(Local(c.F("path"))).ToList();
                return Reply.Ok(new JsonObject { ["file_count"] = files.Count, ["file_size"] = files.Sum(f => new FileInfo(f).Length) });
            });
            On("fs/ListCategory", c =>
            {
                string kind = c.F("type") == "videos" ? "video" : "photo";
                var all = FilesUnder(Home(c.User)).Where(f => Kind(f) == kind).OrderByDescending(f => File.GetLastWriteTimeUtc(f)).ToList();
                return Reply.Ok(new JsonObject { ["total_count"] = all.Count, ["list"] = Arr(Page(all, c.F("from"), c.F("to")).Select(f => Media(f, c.User))) });
            });
            On("fs/GetLastDeltaCursor", c => Reply.Ok(new JsonObject { ["cursor"] = changes.Count.ToString() }));
            On("fs/Delta", c => Delta(c));
            OnPrefix("/fileop/v1/cursor", c => Reply.Json(new JsonObject { ["cursor"] = changes.Count.ToString() }));
            OnPrefix("/fileop/v1/delta", c => Delta(c));

            // Revisions.
            On("fs/RevisionOp", c =>
            {
                string dev = c.F("path");
                if (!File.Exists(Local(dev))) return Reply.Fail("target path not found");
                return c.F("action") == "set" ? Done(SetRevision(c.User, dev, c.F("set_revision"))) : Reply.Ok(Revisions(dev, out _));
            });
            OnPrefix("/fileop/v1/revisions", c =>
            {
                if (!File.Exists(Local(c.Rest))) return Reply.Json(new JsonObject { ["error_code"] = 404, ["status"] = "target path not found" }, 404);
                var list = Revisions(c.Rest, out _)["revision_list"].AsArray().Select(r => (JsonNode)new JsonObject {
                    ["rev"] = (string)r["revision"], ["owner"] = c.User, ["bytes"] = long.Parse((string)r["size"]), ["is_dir"] = false,
                    ["mtime"] = (string)r["revision"], ["modified"] = long.Parse((string)r["revision"]), ["path"] = c.Rest, ["is_current"] = (bool)r["is_current"] });
                return Reply.Json(new JsonArray(list.ToArray()));
            });
            OnPrefix("/fileop/v1/restore", c => File.Exists(Local(c.Rest)) ? Done(SetRevision(c.User, c.Rest, c.F("rev"))) : Reply.Code(404));

            // Favourites.
            On("fs/Favorite", c => Reply.Ok(new JsonObject { ["list"] = Arr(Page(Favourites(c.User), c.F("from"), c.F("to"))) }));
            On("fs/FavoriteOp", c =>
            {
                string action = c.F("action");
                if (action == "list" || action == "list_mem")
                {
                    return Reply.Ok(new JsonObject { ["list"] = Arr(Favourites(c.User)) });
                }
                // The pages judge the call by its X-Status-Code header (the client adds its own value too).
                string err = Favourite(c.User, c.F("path"), action == "add");
                var r = Done(err);
                if (err != null) r.Headers["X-Status-Code"] = "NotFound";
                return r;
            });
            OnPrefix("/fileop/v1/favorite", c =>
            {
                if (c.Method == "DELETE")
                {
                    string dev = c.F("id") != "" ? PathOf(c.F("id")) : c.F("path");
                    return Favourite(c.User, dev, false) == null ? Reply.Code(204) : Reply.Code(404);
                }
                string err = Favourite(c.User, c.Rest, true);
                return err == null ? Reply.Json(new JsonObject { ["id"] = Id(c.Rest).ToString(), ["path"] = c.Rest }, 201) : Reply.Code(404);
            });

            // Comments.
            On("fs/CommentOp", c =>
            {
                string dev = c.F("path");
                if (c.F("action") == "add")
                {
                    if (!Exists(Local(dev))) return Reply.Fail("target path not found");
                    return Reply.Ok(new JsonObject { ["comment"] = Comment(dev, c.User, c.F("mesg")).DeepClone() });
                }
                return Reply.Ok(new JsonObject { ["comments"] = Arr(comments.Where(x => dev == "" || (string)x["owner_path"] == dev).Select(x => (JsonObject)x.DeepClone())) });
            });
            OnPrefix("/fileop/v1/fileops/comment", c =>
            {
                if (!Exists(Local(c.Rest))) return Reply.Code(404);
                if (c.Method == "POST")
                {
                    return Reply.Json(Comment(c.Rest, c.User, c.F("msg")).DeepClone(), 201);
                }
                return Reply.Json(new JsonArray(comments.Where(x => (string)x["owner_path"] == c.Rest).Select(x => x.DeepClone()).ToArray()));
            });
            OnPrefix("/fileop/v1/fileops/lock", c => Exists(Local(c.Rest)) ? Reply.Ok() : Reply.Code(404));
            OnPrefix("/fileop/v1/fileops/unlock", c => Exists(Local(c.Rest)) ? Reply.Ok() : Reply.Code(404));
        }

        /// <summary>rtn 0 / status ok when err is null, else rtn 1 with err as the status.</summary>
        static Reply Done(string err, JsonObject extra = null)
        {
            return err == null ? Reply.Ok(extra) : Reply.Fail(err);
        }

        static long FcMtime(Ctx c)
        {
            // X-Meta-FC-Mtime is "write#creation#access" in UTC milliseconds.
            return long.TryParse(c.Header("X-Meta-FC-Mtime").Split('#')[0], out long ms) ? ms / 1000 : 0;
        }

        Reply CreateFolder(Ctx c, string dev)
        {
            string local = Local(dev);
            if (Exists(local))
            {
                return Reply.Json(new JsonObject { ["rtn"] = "1", ["status"] = "Folder already exists.", ["debug"] = "File Exist" });
            }
            if (!Directory.Exists(Path.GetDirectoryName(local)))
            {
                return Reply.Fail("target path not found");
            }
            Directory.CreateDirectory(local);
            Changed("add", Dev(local), true);
            var e = Entry(local, c.User);
            e["rtn"] = 0;
            e["status"] = "ok";
            return Reply.Json(e);
        }

        Reply Delta(Ctx c)
        {
            int from = int.TryParse(c.F("cursor"), out int n) ? n : 0;
            return Reply.Ok(new JsonObject { ["cursor"] = changes.Count.ToString(), ["has_more"] = false,
                ["list"] = Arr(changes.Skip(Math.Max(0, from)).Select(x => (JsonObject)x.DeepClone())) });
        }

        IEnumerable<JsonObject> Favourites(string user)
        {
            return favourites.TryGetValue(user, out var set) ? set.Select(Local).Where(Exists).Select(p => Entry(p, user)).ToList() : new List<JsonObject>();
        }

        string Favourite(string user, string dev, bool add)
        {
            if (dev == null || !Exists(Local(dev)))
            {
                return "target path not found";
            }
            if (!favourites.TryGetValue(user, out var set))
            {
                favourites[user] = set = new HashSet<string>();
            }
            if (add) set.Add(dev); else if (!set.Remove(dev)) return "not a favourite";
            return null;
        }

        /// <summary>Where a photo was taken, from its EXIF GPS tags; null when it has none.</summary>
        static MetadataExtractor.GeoLocation Position(string local)
        {
            try
            {
                return MetadataExtractor.ImageMetadataReader.ReadMetadata(local).OfType<MetadataExtractor.Formats.Exif.GpsDirectory>().FirstOrDefault()?.GetGeoLocation();
            }
            catch (Exception)
            {
                return null;
            }
        }

        static string Coordinate(double? degrees)
        {
            return (degrees ?? 0).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>A photo or video in the category and album lists (extra keys the media readers take).</summary>
        JsonObject Media(string local, string user)
        {
            var e = Entry(local, user);
            e["exif_date_ok"] = 0;
            e["exif_date"] = e["modified"].GetValue<long>();
            e["album_id"] = "";
            e["binary_uuid"] = e["file_id"].GetValue<string>();
            var at = Kind(local) == "photo" ? Position(local) : null;
            e["latitude"] = Coordinate(at?.Latitude);
            e["longitude"] = Coordinate(at?.Longitude);
            e["duration"] = "0";
            e["file_path"] = e["path"].GetValue<string>();
            e["file_size"] = e["size"].GetValue<long>();
            e["file_date"] = e["modified"].GetValue<long>().ToString();
            return e;
        }
    }
}
