using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using CommonClass;
using Newtonsoft.Json.Linq;
using StandInServer;
using SyvoTra.Helpers;
using SyvoTra.Model;
using SyvoTra.Module.ClaimDevice;
using SyvoTra.Module.ConnectionMgr;
using SyvoTra.Module.LoginDevice;
using SyvoTra.Module.httpAPI;
using Xunit;
using static SyvoTra.Tests.HttpApiTests;

namespace SyvoTra.Tests
{
    /// <summary>
    /// The account jobs below their WPF pages, against a stand-in box and cloud of each test's own
    /// (started here, the settings pointed at it): the signed-in password change, the profile
    /// picture, the password check that sign-in rests on, and the input rules of LoginDeviceUtil;
    /// and the claim's steps that ConnectionTests takes.
    /// </summary>
    public class AccountTests : IClassFixture<AccountTests.TrustedCertificate>
    {
        const string Uid = "STANDINBOX0000000001";

        /// <summary>
        /// A certificate for 127.0.0.1 made for this run (its subject names the run, so no other
        /// certificate in the user's root store is taken for its issuer), trusted until Dispose and
        /// served by every stand-in started with it; the program's data folder is the run's own.
        /// </summary>
        public class TrustedCertificate : IDisposable
        {
            public string Path;
            readonly X509Certificate2 cert;
            /// <summary>The stand-ins' folders that Start made, removed with the certificate.</summary>
            readonly List<string> roots = new List<string>();

            public TrustedCertificate()
            {
                UseDataFolder();
                using (var rsa = RSA.Create(2048))
                {
                    var req = new CertificateRequest("CN=127.0.0.1, O=SyvoTra tests " + Guid.NewGuid().ToString("N"), rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                    var san = new SubjectAlternativeNameBuilder();
                    san.AddIpAddress(IPAddress.Loopback);
                    req.CertificateExtensions.Add(san.Build());
                    cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
                }
                Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "syvotra-cert-" + Guid.NewGuid().ToString("N") + ".pfx");
                File.WriteAllBytes(Path, cert.Export(X509ContentType.Pfx, "tests"));
                Server.TrustForCurrentUser(cert);
                // The user's root store is read again only every few seconds: wait until the chain
                // sees the certificate, as a store read earlier in this process may not hold it yet.
                DateTime end = DateTime.Now.AddSeconds(15);
                using (var chain = new X509Chain())
                {
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                    while (!chain.Build(cert) && DateTime.Now < end)
                    {
                        Thread.Sleep(500);
                    }
                }
            }

            /// <summary>
            /// A stand-in with the given accounts ("email:password") serving this certificate; the
            /// program's settings point at its cloud and give the box's ports on its LAN address
            /// (lanPort for its API and file ports where given); no box is known or connected yet.
            /// </summary>
            public Server Start(int lanPort, params string[] accounts)
            {
                string root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "syvotra-box-" + Guid.NewGuid().ToString("N"));
                roots.Add(root);
                var options = new ServerOptions { Root = root, Log = null, CertPath = Path, CertPassword = "tests" };
                foreach (string a in accounts)
                {
                    options.Accounts.Add(new KeyValuePair<string, string>(a.Split(':')[0], a.Split(':')[1]));
                }
                Server server = Server.Start(options);
                UseSettings("PubAPIBaseUrl", "https://127.0.0.1:" + server.CloudPort, "DirectZendafenPort", (lanPort > 0 ? lanPort : server.BoxPort).ToString(),
                    "DirectFileCruiserPort", (lanPort > 0 ? lanPort : server.WebPort).ToString(), "DirectHttpPort", server.HttpPort.ToString());
                serverInfoManager.instance.removeAllServerInfo();
                ConnMgr.instance.remove_all_fcinfo();
                return server;
            }

            public void Dispose()
            {
                using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
                {
                    store.Open(OpenFlags.ReadWrite);
                    store.Remove(cert);
                }
                File.Delete(Path);
                foreach (string root in roots)
                {
                    Directory.Delete(root, true);
                }
            }
        }

        readonly TrustedCertificate certificate;

        public AccountTests(TrustedCertificate certificate)
        {
            this.certificate = certificate;
        }

        static FCInfo SignedIn(Server server, string user, string pwd)
        {
            var info = new FCInfo { uuid = Uid, hostname = "127.0.0.1", zendafenPort = server.BoxPort, modelID = 2, username = user, password = pwd };
            info.zendafenToken = Call(cb => ZendafenAPI.getAccessToken(info, "tests", "tests", cb)).GetValue("token", "");
            return info;
        }

        static bool SignsIn(string email, string pwd)
        {
            JObject table = Call(cb => PubAPI.getMapConnTableFromEmail(email, cb));
            return ClaimDeviceUtil.check_conn_passowrd(table, pwd);
        }

        /// <summary>
        /// listApolloPage: the box at the typed address, kept for its claim as the pages keep it;
        /// returns the status it answers without sign-in.
        /// </summary>
        internal static JObject TypedBox(Server server)
        {
            serverInfoManager m = serverInfoManager.instance;
            JObject status = Call(cb => ZendafenAPI.getDeviceStatusTKUIDSN(new FCInfo { hostname = "127.0.0.1", zendafenPort = server.BoxPort }, cb));
            m.claim_device_tkuid = status.GetValue("tkuid", "");
            m.claim_device_tkuser = status.GetValue("sn", "");
            m.claim_device_tkpass = "KEY1234";
            m.claim_device_lanip = "127.0.0.1";
            m.claim_device_modelID = status.GetValue("model_id", 1).ToString();
            return status;
        }

        /// <summary>
        /// The e-mail's code, the owner binding, then the claim at the host and port of the entry the
        /// unclaimed box has in serverDic; returns the box as claimed.
        /// </summary>
        internal static FCInfo Claim(Server server, string email, string pwd)
        {
            serverInfoManager m = serverInfoManager.instance;
            Assert.Equal(0, Call(cb => PubAPI.sendValidateEmail(email, cb)).GetValue("rtn", -1));
            string code = server.LastCode(email);
            Assert.Equal("auth ok", Call(cb => PubAPI.validatedEmail(email, code, cb)).GetValue("status", ""));
            Assert.Equal(0, Call(cb => PubAPI.validatedCodeMapping(new FCInfo { ownerId = email, username = "owner" }, email, code, true, cb)).GetValue("rtn", -1));
            var target = new FCInfo { hostname = m.serverDic[Uid].hostname, zendafenPort = m.serverDic[Uid].zendafenPort, username = email, password = pwd };
            Assert.Equal(0, Call(cb => ZendafenAPI.claim(target, ZendafenAPI.RAID_TYPE_LEVEL_1, cb)).GetValue("rtn", -1));
            return target;
        }

        [Fact]
        public void ChangingThePasswordSignedInSetsTheBoxTheAccountAndTheSession()
        {
            using (Server server = certificate.Start(0, "owner@example.com:pw-1"))
            {
                FCInfo info = SignedIn(server, "owner", "pw-1");
                serverInfoManager m = serverInfoManager.instance;
                m.removeAllServerInfo();
                m.updateServerInfo(new KeyValuePair<string, FCInfo>(Uid, info));
                m.activeUID = Uid;
                m.login_email = "owner@example.com";
                m.login_password = "pw-1";
                try
                {
                    // profilePage → changePasswordPage: a reset code; changePasswordPage2: box, then
                    // cloud, then LoginDeviceUtil.update_new_password.
                    Assert.Equal(0, Call(cb => PubAPI.sendResetPasswordEmail("owner@example.com", cb)).GetValue("rtn", -1));
                    string code = server.LastCode("owner@example.com");
                    Assert.Equal("auth ok", Call(cb => PubAPI.validatedRestPasswordEmail("owner@example.com", code, cb)).GetValue("status", ""));
                    Assert.Equal(0, Call(cb => ZendafenAPI.userChangePassword(info, info.username, "pw-2", cb)).GetValue("rtn", -1));
                    Assert.Equal(0, Call(cb => PubAPI.resetNewPassword("owner@example.com", "pw-2", code, cb)).GetValue("rtn", -1));
                    Assert.True(LoginDeviceUtil.update_new_password("pw-2"));

                    // The session, the stored sign-in and the box's entry hold the new password,
                    // and both the account and the box take it.
                    Assert.Equal("pw-2", m.login_password);
                    Assert.Equal("pw-2", LoginDeviceDB.get_login_password());
                    FCInfo active = m.serverDic[Uid];
                    Assert.NotEqual("", Call(cb => ZendafenAPI.getAccessToken(active, "tests", "tests", cb)).GetValue("token", ""));
                    Assert.True(SignsIn("owner@example.com", "pw-2"));
                }
                finally
                {
                    m.removeAllServerInfo();
                    m.login_password = "";
                }
            }
        }

        [Fact]
        public void ProfilePictureIsKeptOnTheBox()
        {
            using (Server server = certificate.Start(0, "owner@example.com:pw-1"))
            {
                FCInfo info = SignedIn(server, "owner", "pw-1");
                string picture = Path.Combine(Path.GetTempPath(), "syvotra-picture-" + Guid.NewGuid().ToString("N") + ".jpg");
                byte[] data = Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray();
                File.WriteAllBytes(picture, data);

                // profileImagePage: the upload, then the user's picture fetched into the image cache.
                Assert.True(ZendafenMisc.isUploadSuccess(Call(cb => ZendafenAPI.uploadProfileImage(info, picture, cb))));
                Call(cb => imageCacheHelper.instance.downloadProfileImage(info, info.username, cb));
                Assert.Equal(data, File.ReadAllBytes(imageCacheHelper.instance.getProfileImageCachePath(info)));
                File.Delete(picture);
            }
        }

        static string Secret(string text, string pwd)
        {
            return AESCryptHelper.zendafenEncoder(AESCryptHelper.encrypt(text, pwd));
        }

        // Secret(Uid, "pw-1") and Secret("account", "pw-2"), made once. A fresh salt lets the other
        // password pass the padding check about 1 time in 256; with these salts it never does.
        const string UidPw1 = "U2FsdGVkX19jCw97JyFaJOv9Mc=cmGvTixEYbTF1QpFS2ZxHjhlqb0HgQkSVotrsKh";
        const string AccountPw2 = "U2FsdGVkX199hqYszBfeeOV9R8xOYqD5I8WqNE9m1TU=";

        [Fact]
        public void PasswordCheckUsesEncstrElseTheFirstBox()
        {
            var list = new JArray(new JObject { ["euid"] = "" }, new JObject { ["euid"] = UidPw1 }, new JObject { ["euid"] = Secret(Uid, "pw-2") });
            Assert.True(ClaimDeviceUtil.check_conn_passowrd(new JObject { ["rtn"] = 0, ["euid_list"] = list }, "pw-1"));
            // Only the first box with an id counts.
            Assert.False(ClaimDeviceUtil.check_conn_passowrd(new JObject { ["rtn"] = 0, ["euid_list"] = list }, "pw-2"));
            // encstr, when there, decides alone.
            Assert.True(ClaimDeviceUtil.check_conn_passowrd(new JObject { ["rtn"] = 0, ["encstr"] = Secret("account", "pw-2"), ["euid_list"] = list }, "pw-2"));
            Assert.False(ClaimDeviceUtil.check_conn_passowrd(new JObject { ["rtn"] = 0, ["encstr"] = AccountPw2 }, "pw-1"));
            // An unknown account, or one without boxes, never passes.
            Assert.False(ClaimDeviceUtil.check_conn_passowrd(new JObject { ["rtn"] = 1, ["encstr"] = Secret("account", "pw-1") }, "pw-1"));
            Assert.False(ClaimDeviceUtil.check_conn_passowrd(new JObject { ["rtn"] = 0 }, "pw-1"));
        }

        [Fact]
        public void NewPasswordsTakeSymbolsOnlyWhenNoSignedInBoxRunsOldFirmware()
        {
            // The e-mail check gates sign-in and sign-up; changePasswordPage2 checks the new password.
            Assert.True(LoginDeviceUtil.check_valid_email("amy@example.com"));
            Assert.False(LoginDeviceUtil.check_valid_email("amy@b@example.com"));
            var m = serverInfoManager.instance;
            try
            {
                m.removeAllServerInfo();
                m.updateServerInfo(new KeyValuePair<string, FCInfo>(Uid, new FCInfo { uuid = Uid, modelID = 2, deviceVer = "0.02.0001.11" }));
                Assert.True(LoginDeviceUtil.check_valid_password("pass-12"));
                Assert.False(LoginDeviceUtil.check_valid_password("password"));
                m.updateServerInfo(new KeyValuePair<string, FCInfo>(Uid, new FCInfo { uuid = Uid, modelID = 2, deviceVer = "0.02.0001.10" }));
                Assert.False(LoginDeviceUtil.check_valid_password("pass-12"));
                Assert.True(LoginDeviceUtil.check_valid_password("pass12"));
            }
            finally
            {
                m.removeAllServerInfo();
            }
        }
    }
}
