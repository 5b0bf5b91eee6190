// Stand-in for the home storage box's own state and its device calls: sign-in tokens (/user/v1/AUTHORIZE and the
// FileCruiser /keystone/v3/auth/tokens), users and aliases, profile pictures, claim/unclaim, device name, serial,
// disks, LED, firmware, the routing of every box path to its handler, and the token check.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace StandInServer
{
    internal sealed class BoxUser
    {
        public string Id, Pwd, Alias = "", Email = "";
        public long Quota;
        public long ProfileTime;
    }

    internal sealed partial class Box
    {
        readonly Server S;
        public readonly string Root, Store;
        public string Uid = "STANDINBOX0000000001", Sn = "SN-STANDIN-0001", Mac = "02:00:00:00:00:01";
        public string TkUser = "standin", TkPass = "standin", Name = "StandInBox", FwVer = "0.02.0001.33";
        public string NewFw = "", Raid = "RAID1", Led = "normal", SmartAlbum = "on";
        public int AutoUpgrade = 1, UpgradePercent = -1;
        public long TotalSize = 2000000000000;
        public string OwnerEmail = "";
        public readonly Dictionary<string, BoxUser> Users = new Dictionary<string, BoxUser>();
        readonly Dictionary<string, string> tokens = new Dictionary<string, string>();
        // The signed-in user of the call being answered (Local reads the shares made to it).
        string caller;
        readonly Dictionary<string, Func<Ctx, Reply>> exact = new Dictionary<string, Func<Ctx, Reply>>();
        readonly List<KeyValuePair<string, Func<Ctx, Reply>>> prefixes = new List<KeyValuePair<string, Func<Ctx, Reply>>>();
        // Calls the client sends without a token (or before it has one).
        static readonly HashSet<string> open = new HashSet<string> {
            "/user/v1/AUTHORIZE", "/keystone/v3/auth/tokens", "/device_claim/v1/Claim", "/device_claim/v1/DeviceStatusTKUIDSN",
            "/device_name/v1/DEVNAME/GET", "/device_name/v1/SN/GET", "/device_info/v1/ActivityMonitor", "/mirror_node/v1/GetMirrorStatus",
            "/mirror_node/v1/GetPeerInfo", "/hd_manage/v1/HdInfo/Get", "/hd_manage/v1/LVM2/Check", "/profile/", "/stream/", "/ipcam99/", "/share/" };

        public Box(Server s)
        {
            S = s;
            Root = Path.GetFullPath(s.Options.Root);
            Store = Path.Combine(Root, ".standin");
            NewFw = s.Options.NewFirmware ?? "";
            Directory.CreateDirectory(Store);
            RegisterDevice();
            RegisterFiles();
            RegisterMisc();
            prefixes.Sort((a, b) => b.Key.Length - a.Key.Length);
        }

        void On(string key, Func<Ctx, Reply> h)
        {
            exact[key] = h;
        }

        void OnPrefix(string prefix, Func<Ctx, Reply> h)
        {
            prefixes.Add(new KeyValuePair<string, Func<Ctx, Reply>>(prefix, h));
        }

        /// <summary>
        /// /fcuser, /fbuser, /fbfileop and /fileop with a capitalised action are one family here ("fs/Action"):
        /// the client picks among them by model, the work is the same.
        /// </summary>
        static string Key(string path)
        {
            path = Regex.Replace(path, "/{2,}", "/");
            var m = Regex.Match(path, @"^/(fcuser|fbuser|fbfileop|fileop)/v1/([A-Z]\w*)$");
            return m.Success ? "fs/" + m.Groups[2].Value : path;
        }

        public Reply Route(Ctx c)
        {
            string key = Key(c.Path);
            Func<Ctx, Reply> h;
            if (!exact.TryGetValue(key, out h))
            {
                foreach (var p in prefixes)
                {
                    if (c.Path.StartsWith(p.Key, StringComparison.Ordinal))
                    {
                        h = p.Value;
                        c.Rest = Uri.UnescapeDataString(c.Path.Substring(p.Key.Length));
                        key = p.Key;
                        break;
                    }
                }
            }
            if (h == null)
            {
                return Reply.Json(new JsonObject { ["rtn"] = 1, ["status"] = "no such call" }, 404);
            }
            lock (this)
            {
                string token = c.Header("x-auth-token");
                if (token == "")
                {
                    token = c.F("token");
                }
                tokens.TryGetValue(token, out c.User);
                caller = c.User;
                if (c.User == null && !open.Contains(key))
                {
                    return Reply.Json(new JsonObject { ["rtn"] = 1, ["status"] = "Unauthorized" }, 401);
                }
                return h(c);
            }
        }

        string NewToken(string user)
        {
            string t = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            tokens[t] = user;
            return t;
        }

        public BoxUser AddUser(string id, string pwd, string alias, string email)
        {
            var u = new BoxUser { Id = id, Pwd = pwd, Alias = alias ?? "", Email = email ?? "" };
            Users[id] = u;
            Directory.CreateDirectory(Local("/home_" + id));
            return u;
        }

        /// <summary>Claims the box for an e-mail: its user "owner" gets the password.</summary>
        public void Claim(string email, string pwd)
        {
            OwnerEmail = email;
            AddUser("owner", pwd, email, email);
        }

        /// <summary>A user's password, or while the box is unclaimed its "unclaim" login.</summary>
        bool SignsIn(string id, string pwd)
        {
            return Users.TryGetValue(id, out BoxUser u) ? u.Pwd == pwd : (OwnerEmail == "" && id == "unclaim" && pwd == "unclaim");
        }

        void RegisterDevice()
        {
            On("/user/v1/AUTHORIZE", c =>
            {
                string id = c.F("id"), pwd = c.F("pwd");
                return SignsIn(id, pwd) ? Reply.Ok(new JsonObject { ["token"] = NewToken(id), ["id"] = id })
                    : Reply.Json(new JsonObject { ["rtn"] = 1, ["status"] = "Unauthorized" }, 401);
            });
            On("/keystone/v3/auth/tokens", c =>
            {
                var user = c.Json?["auth"]?["identity"]?["password"]?["user"];
                string id = (string)user?["name"] ?? "", pwd = (string)user?["password"] ?? "";
                if (!SignsIn(id, pwd))
                {
                    return Reply.Json(new JsonObject { ["error"] = new JsonObject { ["code"] = 401, ["title"] = "Unauthorized" } }, 401);
                }
                string t = NewToken(id);
                var r = Reply.Json(new JsonObject { ["token"] = new JsonObject { ["id"] = t, ["user"] = new JsonObject { ["name"] = id } } }, 201);
                r.Headers["X-Subject-Token"] = t;
                return r;
            });
            On("/user/v1/DELUSER", c =>
            {
                string id = c.F("id");
                if (id == "owner" || !Users.Remove(id))
                {
                    return Reply.Fail("user not found");
                }
                S.Cloud.Unmap(Uid, id);
                return Reply.Ok();
            });
            On("/user/v1/CHGPASSWD", c =>
            {
                if (!Users.TryGetValue(c.F("id"), out BoxUser u))
                {
                    return Reply.Fail("user not found");
                }
                u.Pwd = c.F("pwd");
                S.Cloud.DevicePasswordChanged(Uid, u.Id, u.Pwd);
                return Reply.Ok();
            });
            On("/user/v1/ADDUSER2", c =>
            {
                string id = c.F("id");
                if (id == "" || Users.ContainsKey(id))
                {
                    return Reply.Fail("user already exists");
                }
                AddUser(id, c.F("pwd"), c.F("alias"), "");
                return Reply.Ok();
            });
            On("/user/v1/GETALIASNAME", c =>
            {
                if (c.F("self") == "1")
                {
                    return Reply.Ok(new JsonObject { ["id"] = c.User, ["alias"] = Users.TryGetValue(c.User, out BoxUser me) ? me.Alias : "" });
                }
                return Reply.Ok(new JsonObject { ["list"] = new JsonArray(Users.Values.Select(u => (JsonNode)new JsonObject { ["id"] = u.Id, ["alias"] = u.Alias }).ToArray()) });
            });
            On("/user/v1/SETALIASNAME", c =>
            {
                string id = c.F("id") != "" ? c.F("id") : c.User;
                if (!Users.TryGetValue(id, out BoxUser u))
                {
                    return Reply.Fail("user not found");
                }
                u.Alias = c.F("alias");
                return Reply.Ok();
            });
            Func<Ctx, Reply> list = c => Reply.Ok(new JsonObject { ["list"] = new JsonArray(Users.Values.Select(u => (JsonNode)new JsonObject {
                ["id"] = u.Id, ["alias"] = u.Alias, ["email"] = u.Email, ["quota"] = u.Quota, ["used_size"] = UsedSize(u.Id) }).ToArray()) });
            On("/user/v1/LISTUSER2", list);
            On("/user/v1/LISTUSER3", list);
            On("/user/v1/CHGOWNEREMAIL3", c =>
            {
                if (c.User != "owner")
                {
                    return Reply.Fail("only the owner can change the e-mail");
                }
                string email = c.F("email"), code = c.F("code");
                if (email == "" || !S.Cloud.CheckCode(email, code))
                {
                    return Reply.Fail("code is not valid");
                }
                S.Cloud.ChangeOwnerEmail(OwnerEmail, email);
                OwnerEmail = email;
                Users["owner"].Email = email;
                return Reply.Ok();
            });
            On("fs/SetUserQuota", c =>
            {
                if (!Users.TryGetValue(c.F("uid"), out BoxUser u))
                {
                    return Reply.Fail("user not found");
                }
                u.Quota = long.TryParse(c.F("quota"), out long q) ? q : 0;
                return Reply.Ok();
            });
            On("fs/ListUserUsedSize", c => Reply.Ok(new JsonObject { ["size_list"] = new JsonArray(Users.Values.Select(u => (JsonNode)UsageOf(u)).ToArray()) }));
            On("/profile/v1/Upload2", c =>
            {
                File.WriteAllBytes(Path.Combine(Store, "profile_" + c.User + ".jpg"), c.Body);
                Users[c.User].ProfileTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                return Reply.Ok();
            });
            On("/profile/v1/Check", c =>
            {
                long since = long.TryParse(c.F("timestamp"), out long t) ? t : 0;
                long have = Users.TryGetValue(c.User, out BoxUser u) ? u.ProfileTime : 0;
                return Reply.Ok(new JsonObject { ["timestamp"] = have.ToString(), ["update"] = have > since ? "1" : "0" });
            });
            OnPrefix("/profile/", c =>
            {
                string file = Path.Combine(Store, "profile_" + Path.GetFileNameWithoutExtension(c.Rest) + ".jpg");
                return File.Exists(file) ? Reply.Data(File.ReadAllBytes(file), "image/jpeg") : Reply.Code(404);
            });
            On("/device_claim/v1/DeviceStatusTKUIDSN", c => Reply.Ok(new JsonObject { ["tkuid"] = Uid, ["sn"] = Sn, ["mac"] = Mac,
                ["claimed"] = OwnerEmail == "" ? "0" : "1", ["model_id"] = S.Options.ModelId, ["fwver"] = FwVer, ["devname"] = Name }));
            On("/device_claim/v1/Claim", c =>
            {
                string value = c.F("value");
                if (value == "enable")
                {
                    if (OwnerEmail != "")
                    {
                        return Reply.Fail("device is already claimed");
                    }
                    if (!S.Cloud.MayClaim(c.F("id")))
                    {
                        return Reply.Fail("email is not validated");
                    }
                    Claim(c.F("id"), c.F("pwd"));
                    Raid = c.F("raid_type") == "" ? "RAID1" : c.F("raid_type");
                    S.Cloud.BoxClaimed(this, c.F("id"), c.F("pwd"));
                    return Reply.Ok();
                }
                if (value == "disable")
                {
                    if (c.User != "owner")
                    {
                        return Reply.Fail("only the owner can unclaim");
                    }
                    S.Cloud.Unmap(Uid, null);
                    OwnerEmail = "";
                    Users.Clear();
                    tokens.Clear();
                    return Reply.Ok();
                }
                if (value == "mirror_v4")
                {
                    return MirrorClaim(c);
                }
                return Reply.Fail("unknown value");
            });
            On("/device_name/v1/DEVNAME/GET", c => Reply.Json(new JsonObject { ["rtn"] = 0, ["status"] = Name }));
            On("/device_name/v1/DEVNAME/SET", c =>
            {
                Name = c.F("devname");
                return Reply.Ok();
            });
            On("/device_name/v1/SN/GET", c => Reply.Json(new JsonObject { ["rtn"] = 0, ["status"] = Sn }));
            On("/device_info/v1/ActivityMonitor", c => Reply.Ok(new JsonObject { ["cpu"] = "3", ["memory"] = "25", ["users"] = Users.Count }));
            On("/hd_manage/v1/HdInfo/Get", c =>
            {
                string level = Raid == "RAID0" ? "stripe" : Raid == "LVM2" ? "linear" : "raid1";
                return Reply.Ok(new JsonObject { ["hd_num"] = 2, ["hd1_1"] = "md_level:" + level });
            });
            On("/hd_manage/v1/LVM2/Check", c => Reply.Ok(new JsonObject { ["msg"] = "Hard drive is idle" }));
            On("/hw_led/v1/LED/GET", c => Reply.Json(new JsonObject { ["rtn"] = 0, ["status"] = Led }));
            On("/hw_led/v1/LED/SET", c =>
            {
                Led = c.F("led");
                return Reply.Ok();
            });
            On("/hw_led/v1/SYS_STATUS/GET", c => Reply.Ok(new JsonObject { ["sys_status"] = OwnerEmail == "" ? "NO_CLIAMED" : UpgradePercent >= 0 && UpgradePercent < 100 ? "FW_UPGRADE" : "NORMAL" }));
            On("/fw/v1/FIRMWARE/CHKVER", c => Reply.Ok(new JsonObject { ["current_ver"] = FwVer }));
            On("/fw/v1/FIRMWARE/CHKNEW", c => Reply.Json(new JsonObject { ["rtn"] = 0,
                ["status"] = NewFw != "" ? "new firmware available = " + NewFw : "up-to-date firmware" }));
            On("/fw/v1/FIRMWARE/UPGRADE", c =>
            {
                if (NewFw == "")
                {
                    return Reply.Fail("up-to-date firmware");
                }
                UpgradePercent = 0;
                return Reply.Ok();
            });
            On("/fw/v1/FIRMWARE/UPGRADE_PROGRESS", c =>
            {
                if (UpgradePercent < 0)
                {
                    return Reply.Fail("no upgrade running");
                }
                // Each poll moves the upgrade on by a quarter; at 100% the new version is in place.
                UpgradePercent = Math.Min(100, UpgradePercent + 25);
                if (UpgradePercent == 100 && NewFw != "")
                {
                    FwVer = NewFw;
                    NewFw = "";
                }
                return Reply.Json(new JsonObject { ["rtn"] = 0, ["status"] = UpgradePercent + "%" });
            });
            On("/fw/v1/FIRMWARE/AUTOUPGRADE", c =>
            {
                if (c.F("func") == "set")
                {
                    AutoUpgrade = c.F("value") == "1" ? 1 : 0;
                    return Reply.Ok();
                }
                return Reply.Ok(new JsonObject { ["autoupgrade"] = AutoUpgrade });
            });
            On("/elink/v2/USER", c =>
            {
                if (!Users.TryGetValue(c.F("id"), out BoxUser u))
                {
                    return Reply.Fail("user not found");
                }
                string key = S.Options.EzlinkKeyHex ?? "";
                if (key == "")
                {
                    return Reply.Fail("no link key (start with --ezlink-key)");
                }
                // Fifteen fields joined by ".+.+.", as the client's link parser splits them.
                string text = string.Join(".+.+.", "action", "join", "user", u.Id, "pass", u.Pwd, "owner", OwnerEmail,
                    "tkuid", Uid, "tkuser", TkUser, "tkpass", TkPass, "end");
                string sslKey = Encoding.ASCII.GetString(Convert.FromHexString(key));
                return Reply.Ok(new JsonObject { ["link"] = "apollo://" + Cloud.Encode(Cloud.Encrypt(text, sslKey)) });
            });
        }

        JsonObject UsageOf(BoxUser u)
        {
            long video = 0, photo = 0, music = 0, other = 0;
            string home = Local("/home_" + u.Id);
            if (Directory.Exists(home))
            {
                foreach (var f in new DirectoryInfo(home).EnumerateFiles("*", SearchOption.AllDirectories))
                {
                    string k = Kind(f.Name);
                    if (k == "video") video += f.Length; else if (k == "photo") photo += f.Length; else if (k == "music") music += f.Length; else other += f.Length;
                }
            }
            return new JsonObject { ["user"] = u.Id, ["used_size"] = video + photo + music + other, ["quota"] = u.Quota,
                ["video"] = video, ["photo"] = photo, ["music"] = music, ["other"] = other };
        }

        public long UsedSize(string user)
        {
            string home = Local("/home_" + user);
            return Directory.Exists(home) ? new DirectoryInfo(home).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length) : 0;
        }

        static string Kind(string name)
        {
            string ext = Path.GetExtension(name).ToLowerInvariant();
            if (".jpg .jpeg .png .gif .bmp .heic .tif .tiff".Split(' ').Contains(ext)) return "photo";
            if (".mp4 .mov .avi .mkv .m4v .wmv .3gp".Split(' ').Contains(ext)) return "video";
            if (".mp3 .m4a .wav .flac .aac .wma".Split(' ').Contains(ext)) return "music";
            return "other";
        }
    }
}
