// Stand-in for the account cloud (the client's PubAPI, POST forms under /pubapi/v1/): accounts, sign-up and reset
// codes (mail cannot be sent, so each code is written to the log and kept for Server.LastCode), the mapping of
// e-mails to box users, and the connection table that points the client at this machine (127.0.0.1 and the box
// ports the stand-in listens on). Secrets in the table are made the way the client reads them: OpenSSL "Salted__"
// AES-256-CBC keyed with the password (MD5 key derivation), in base64 with the client's character wrapping.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace StandInServer
{
    internal sealed class Cloud
    {
        sealed class Code
        {
            public string Value, Kind;
            public DateTime Sent;
            public bool Checked;
        }

        sealed class Mapping
        {
            public string Uid, User, Email;
        }

        /// <summary>A second request for a code inside this time is answered with debug "ignore request".</summary>
        public static readonly TimeSpan Resend = TimeSpan.FromSeconds(60);
        readonly Server S;
        readonly Dictionary<string, string> accounts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, Code> codes = new Dictionary<string, Code>(StringComparer.OrdinalIgnoreCase);
        readonly List<Mapping> mappings = new List<Mapping>();
        readonly HashSet<string> pendingOwners = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public Cloud(Server s)
        {
            S = s;
        }

        Box Box
        {
            get { return S.Box; }
        }

        /// <summary>
        /// An account made at start. The first one owns the box (its user "owner" gets the password); each later
        /// one is a member, a box user named by the part of the e-mail before "@".
        /// </summary>
        public void AddAccount(string email, string pwd)
        {
            lock (Box)
            {
                accounts[email] = pwd;
                if (Box.OwnerEmail == "")
                {
                    Box.Claim(email, pwd);
                    Map(Box.Uid, "owner", email);
                    return;
                }
                string user = new string(email.Split('@')[0].Where(char.IsLetterOrDigit).ToArray());
                Box.AddUser(user, pwd, user, email);
                Map(Box.Uid, user, email);
            }
        }

        public string LastCode(string email)
        {
            lock (Box)
            {
                return codes.TryGetValue(email, out Code c) ? c.Value : "";
            }
        }

        public bool CheckCode(string email, string code)
        {
            return codes.TryGetValue(email, out Code c) && c.Value == code;
        }

        void Map(string uid, string user, string email)
        {
            mappings.RemoveAll(m => m.Uid == uid && m.User == user);
            mappings.Add(new Mapping { Uid = uid, User = user, Email = email });
        }

        /// <summary>A box may be claimed for an e-mail that ValidateCodeMapping bound as owner, or for an existing account.</summary>
        public bool MayClaim(string email)
        {
            return pendingOwners.Contains(email) || accounts.ContainsKey(email);
        }

        /// <summary>Called by the box: a claim with a validated e-mail makes the account and the owner mapping.</summary>
        public void BoxClaimed(Box box, string email, string pwd)
        {
            accounts[email] = pwd;
            pendingOwners.Remove(email);
            Map(box.Uid, "owner", email);
        }

        public void Unmap(string uid, string user)
        {
            mappings.RemoveAll(m => m.Uid == uid && (user == null || m.User == user));
        }

        public void ChangeOwnerEmail(string from, string to)
        {
            foreach (var m in mappings.Where(m => string.Equals(m.Email, from, StringComparison.OrdinalIgnoreCase) && m.User == "owner"))
            {
                m.Email = to;
            }
            if (accounts.TryGetValue(from, out string pwd))
            {
                accounts.Remove(from);
                accounts[to] = pwd;
            }
        }

        /// <summary>Called by the box when a user's password changes there: the mapped account follows it.</summary>
        public void DevicePasswordChanged(string uid, string user, string pwd)
        {
            foreach (var m in mappings.Where(m => m.Uid == uid && m.User == user))
            {
                accounts[m.Email] = pwd;
            }
        }

        Reply SendCode(string email, string kind)
        {
            if (codes.TryGetValue(email, out Code old) && old.Kind == kind && DateTime.UtcNow - old.Sent < Resend)
            {
                return Reply.Json(new JsonObject { ["rtn"] = 1, ["status"] = "ignore request", ["debug"] = "ignore request" });
            }
            var c = new Code { Value = RandomNumberGenerator.GetInt32(0, 1000000).ToString("D6"), Kind = kind, Sent = DateTime.UtcNow };
            codes[email] = c;
            S.Options.Log?.Invoke(string.Format("cloud: {0} code for {1}: {2}", kind, email, c.Value));
            return Reply.Ok();
        }

        bool Take(string email, string code, string kind, bool check)
        {
            if (!codes.TryGetValue(email, out Code c) || c.Kind != kind || c.Value != code || DateTime.UtcNow - c.Sent > TimeSpan.FromHours(1))
            {
                return false;
            }
            c.Checked |= check;
            return true;
        }

        /// <summary>
        /// One device of the connection table, with the keys FCInfo.getInfoFromObject reads. The client reaches the
        /// box at lanip (127.0.0.1) on the ports its settings name (the stand-in's box ports).
        /// </summary>
        JsonObject Item(Mapping m)
        {
            var u = Box.Users.TryGetValue(m.User, out BoxUser bu) ? bu : new BoxUser { Id = m.User, Pwd = "" };
            return new JsonObject
            {
                ["euid"] = Encode(Encrypt(Box.Uid, u.Pwd)), ["owner"] = Box.OwnerEmail, ["user"] = m.User, ["user_alias"] = u.Alias,
                ["devname"] = Box.Name, ["model_id"] = S.Options.ModelId, ["fwver"] = Box.FwVer, ["online"] = "online", ["lanip"] = "127.0.0.1",
                ["mac"] = Box.Mac, ["sn"] = Box.Sn, ["mirror_id"] = "", ["mirror_role"] = "Active",
                ["total_size"] = Box.TotalSize, ["used_size"] = Box.UsedSize(m.User),
            };
        }

        public Reply Route(Ctx c)
        {
            string email = c.F("email");
            lock (Box)
            {
                switch (c.Path)
                {
                    case "/pubapi/v1/GetMapConnTable":
                        if (!accounts.TryGetValue(email, out string pwd))
                        {
                            return Reply.Fail("account not found");
                        }
                        return Reply.Ok(new JsonObject { ["encstr"] = Encode(Encrypt("account " + email, pwd)),
                            ["euid_list"] = new JsonArray(mappings.Where(m => string.Equals(m.Email, email, StringComparison.OrdinalIgnoreCase)).Select(m => (JsonNode)Item(m)).ToArray()) });
                    case "/pubapi/v1/SendValidateEmail":
                        return email.Contains('@') ? SendCode(email, "validate") : Reply.Fail("email is not valid");
                    case "/pubapi/v1/ValidateEmail":
                        return Take(email, c.F("code"), "validate", true) ? Reply.Json(new JsonObject { ["rtn"] = 0, ["status"] = "auth ok" }) : Reply.Fail("auth fail");
                    case "/pubapi/v1/ValidateCodeMapping":
                        if (!Take(email, c.F("code"), "validate", false))
                        {
                            return Reply.Fail("auth fail");
                        }
                        if (c.F("is_owner") == "1")
                        {
                            // The account is made when the box is claimed with this e-mail and a password.
                            pendingOwners.Add(email);
                            return Reply.Ok();
                        }
                        if (!string.Equals(Box.OwnerEmail, c.F("owner_id"), StringComparison.OrdinalIgnoreCase) || !Box.Users.TryGetValue(c.F("username"), out BoxUser member))
                        {
                            return Reply.Fail("device user not found");
                        }
                        Map(Box.Uid, member.Id, email);
                        member.Email = email;
                        accounts[email] = member.Pwd;
                        return Reply.Ok();
                    case "/pubapi/v1/SendResetPasswordEmail":
                        return accounts.ContainsKey(email) ? SendCode(email, "reset") : Reply.Fail("account not found");
                    case "/pubapi/v1/ValidateResetPasswordEmail":
                        return Take(email, c.F("code"), "reset", true) ? Reply.Json(new JsonObject { ["rtn"] = 0, ["status"] = "auth ok" }) : Reply.Fail("auth fail");
                    case "/pubapi/v1/ResetPassword":
                        if (!accounts.ContainsKey(email) || !Take(email, c.F("code"), "reset", false) || !codes[email].Checked || c.F("password") == "")
                        {
                            return Reply.Fail("auth fail");
                        }
                        accounts[email] = c.F("password");
                        codes.Remove(email);
                        return Reply.Ok();
                    case "/pubapi/v1/GetMappingInfo":
                    {
                        var m = string.Equals(Box.OwnerEmail, c.F("owner_id"), StringComparison.OrdinalIgnoreCase)
                            ? mappings.FirstOrDefault(x => x.Uid == Box.Uid && x.User == c.F("username")) : null;
                        return Reply.Ok(new JsonObject { ["email"] = m?.Email ?? "" });
                    }
                    case "/pubapi/v1/GetConnTable":
                    {
                        bool known = string.Equals(Box.OwnerEmail, c.F("owner_id"), StringComparison.OrdinalIgnoreCase) && Box.Users.ContainsKey(c.F("username"));
                        var list = known ? new JsonArray(new JsonObject { ["euid"] = Encode(Encrypt(Box.Uid, Box.Users[c.F("username")].Pwd)),
                            ["lanip"] = "127.0.0.1", ["devname"] = Box.Name, ["model_id"] = S.Options.ModelId }) : new JsonArray();
                        return Reply.Ok(new JsonObject { ["euid"] = list });
                    }
                    case "/pubapi/v1/ResetDevicePassword":
                    {
                        // Only the account that owns the mapping, with its current password, may set the box user's password.
                        string user = c.F("username"), pw = c.F("password");
                        var m = mappings.FirstOrDefault(x => x.Uid == Box.Uid && x.User == user);
                        if (c.F("mac") != Box.Mac || m == null || !accounts.TryGetValue(m.Email, out string acct) || acct != pw || !Box.Users.ContainsKey(user))
                        {
                            return Reply.Fail("device not found");
                        }
                        Box.Users[user].Pwd = pw;
                        return Reply.Ok();
                    }
                    case "/pubapi/v1/SWVersion":
                    {
                        string name = "SyvoTraSetup_1.0.0.1.exe";
                        string md5 = Convert.ToHexString(MD5.HashData(Encoding.ASCII.GetBytes(name))).ToLowerInvariant();
                        return Reply.Data(Encoding.ASCII.GetBytes(md5 + " " + name + "\n"), "text/plain");
                    }
                }
            }
            return Reply.Json(new JsonObject { ["rtn"] = 1, ["status"] = "no such call" }, 404);
        }

        /// <summary>OpenSSL enc -aes-256-cbc -md md5 with a random salt, base64.</summary>
        public static string Encrypt(string text, string password)
        {
            byte[] salt = RandomNumberGenerator.GetBytes(8), pass = Encoding.ASCII.GetBytes(password ?? "");
            // EVP_BytesToKey with MD5: D1 = MD5(pass+salt), Di = MD5(Di-1+pass+salt), key = 32 bytes, iv = 16.
            var kiv = new List<byte>();
            byte[] d = new byte[0];
            while (kiv.Count < 48)
            {
                d = MD5.HashData(d.Concat(pass).Concat(salt).ToArray());
                kiv.AddRange(d);
            }
            using (var aes = Aes.Create())
            {
                aes.Key = kiv.Take(32).ToArray();
                byte[] cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(text), kiv.Skip(32).Take(16).ToArray());
                return Convert.ToBase64String(Encoding.ASCII.GetBytes("Salted__").Concat(salt).Concat(cipher).ToArray());
            }
        }

        /// <summary>The client's wrapping of base64 text ("/" as "x=x", "+" as "c=c", newline as "v=v").</summary>
        public static string Encode(string b64)
        {
            return b64.Replace("/", "x=x").Replace("+", "c=c").Replace("\n", "v=v");
        }
    }
}
