using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using CommonClass;
using Newtonsoft.Json.Linq;
using StandInServer;
using SyvoTra.Module.httpAPI;
using Xunit;

namespace SyvoTra.Tests
{
    /// <summary>
    /// The HTTP layer against the stand-in box and cloud, started in this process on 127.0.0.1. The box
    /// is a model 2 box, so file calls go the way the program sends them for it (fbfileop).
    /// </summary>
    public class HttpApiTests : IClassFixture<HttpApiTests.StandIn>
    {
        public const string OwnerEmail = "owner@example.com";
        public const string MemberEmail = "member@example.com";

        public class StandIn : IDisposable
        {
            public Server Server;
            public string Root;
            public FCInfo Info;

            public StandIn()
            {
                Root = Path.Combine(Path.GetTempPath(), "syvotra-http-" + Guid.NewGuid().ToString("N"));
                // A certificate of this run's own (its subject names the run), trusted for this user
                // while the tests run.
                Directory.CreateDirectory(Root);
                var options = new ServerOptions { Root = Root, Log = null, CertPath = MakeCertificate(Root), CertPassword = "tests" };
                options.Accounts.Add(new KeyValuePair<string, string>(OwnerEmail, "pw-1"));
                options.Accounts.Add(new KeyValuePair<string, string>(MemberEmail, "pw-m"));
                Server = Server.Start(options);
                Server.TrustForCurrentUser(Server.Certificate);
                trusted = Server.Certificate;

                // The program's own setting points PubAPI at the stand-in cloud.
                var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                config.AppSettings.Settings.Remove("PubAPIBaseUrl");
                config.AppSettings.Settings.Add("PubAPIBaseUrl", "https://127.0.0.1:" + Server.CloudPort);
                config.Save(ConfigurationSaveMode.Modified);
                ConfigurationManager.RefreshSection("appSettings");

                // Host and port as the tunnel fills them in; the token as the connection manager gets it.
                Info = new FCInfo { hostname = "127.0.0.1", zendafenPort = Server.BoxPort, webport = Server.WebPort, modelID = 2,
                    username = "owner", password = "pw-1", deviceVer = "0.01.0004.84" };
                Info.zendafenToken = Call(cb => ZendafenAPI.getAccessToken(Info, "tests", "tests", cb)).GetValue("token", "");
            }

            X509Certificate2 trusted;

            static string MakeCertificate(string folder)
            {
                using (var rsa = RSA.Create(2048))
                {
                    var req = new CertificateRequest("CN=127.0.0.1, O=SyvoTra tests " + Guid.NewGuid().ToString("N"), rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                    var san = new SubjectAlternativeNameBuilder();
                    san.AddIpAddress(IPAddress.Loopback);
                    req.CertificateExtensions.Add(san.Build());
                    using (var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1)))
                    {
                        string path = Path.Combine(folder, "cert.pfx");
                        File.WriteAllBytes(path, cert.Export(X509ContentType.Pfx, "tests"));
                        return path;
                    }
                }
            }

            public void Dispose()
            {
                using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
                {
                    store.Open(OpenFlags.ReadWrite);
                    store.Remove(trusted);
                }
                Server.Dispose();
                Directory.Delete(Root, true);
            }
        }

        readonly StandIn s;

        public HttpApiTests(StandIn standIn)
        {
            s = standIn;
        }

        internal static JObject Call(Action<httpBaseRequest.requestHandler> start)
        {
            return CallFull(start).Item1;
        }

        static Tuple<JObject, WebHeaderCollection> CallFull(Action<httpBaseRequest.requestHandler> start)
        {
            var done = new TaskCompletionSource<Tuple<JObject, WebHeaderCollection>>();
            start((jObj, headers, wcHeaders) => done.TrySetResult(Tuple.Create(jObj, wcHeaders)));
            Assert.True(done.Task.Wait(TimeSpan.FromSeconds(60)), "no callback");
            return done.Task.Result;
        }

        string Local(string devicePath)
        {
            return Path.Combine(s.Root, devicePath.TrimStart('/'));
        }

        [Fact]
        public void ListsCreatesAndFailsOnAMissingFolder()
        {
            Directory.CreateDirectory(Local("/home_owner/list"));
            File.WriteAllText(Local("/home_owner/list/a.txt"), "a");

            JObject folder = Call(cb => FileCruiserAPI.createFolder("/home_owner/list/new", s.Info, cb));
            Assert.Equal(0, folder.GetValue("rtn", -1));
            Assert.True(Directory.Exists(Local("/home_owner/list/new")));

            JObject list = Call(cb => ZendafenAPI.zendafenLoadMetadata(s.Info, "/home_owner/list", true, 1, 1000, 0, true, false, cb));
            Assert.Equal("ok", list.GetValue("status", ""));
            Assert.Equal(new[] { "a.txt", "new" }, list["list"].Select(e => e.GetValue("n", "")).OrderBy(n => n));

            JObject missing = Call(cb => ZendafenAPI.zendafenLoadMetadata(s.Info, "/home_owner/nothing", true, 1, 1000, 0, true, false, cb));
            Assert.NotEqual(0, missing.GetValue("rtn", -1));
        }

        [Fact]
        public void UploadsAndDownloadsAFile()
        {
            Directory.CreateDirectory(Local("/home_owner/up"));
            byte[] data = Enumerable.Range(0, 300000).Select(i => (byte)(i * 7)).ToArray();
            if (OperatingSystem.IsWindows())
            {
                string source = Path.Combine(s.Root, "source.bin");
                File.WriteAllBytes(source, data);
                Assert.True(ZendafenMisc.isUploadSuccess(Call(cb => FileCruiserAPI.uploadFile("ü.bin", "/home_owner/up", "", source, s.Info, null, cb))));
            }
            else
            {
                // The upload reads the file with AlphaFS, which calls Windows itself: elsewhere the
                // file is put on the box directly and only the download runs.
                File.WriteAllBytes(Local("/home_owner/up/ü.bin"), data);
            }
            Assert.Equal(data, File.ReadAllBytes(Local("/home_owner/up/ü.bin")));

            string dest = Path.Combine(s.Root, "down", "ü.bin");
            var down = CallFull(cb => FileCruiserAPI.loadFile("/home_owner/up/ü.bin", "", dest, data.Length, s.Info, null, cb));
            Assert.True(ZendafenMisc.isDownloadSuccess(down.Item2));
            Assert.Equal(data, File.ReadAllBytes(dest));
        }

        [Fact]
        public void RenamesCopiesMovesAndDeletesThroughTheTaskPolling()
        {
            Directory.CreateDirectory(Local("/home_owner/ops/copies"));
            Directory.CreateDirectory(Local("/home_owner/ops/moved"));
            File.WriteAllText(Local("/home_owner/ops/a.txt"), "a");

            Assert.False(Call(cb => ZendafenAPI.rename(s.Info, "/home_owner/ops/a.txt", "/home_owner/ops/b.txt", cb)).ContainsKey("FC-Fault"));
            Assert.True(File.Exists(Local("/home_owner/ops/b.txt")));

            Assert.False(Call(cb => FileCruiserAPI.copyPath("/home_owner/ops/b.txt", "/home_owner/ops/copies/b.txt", s.Info, cb)).ContainsKey("FC-Fault"));
            Assert.True(File.Exists(Local("/home_owner/ops/copies/b.txt")));

            Assert.False(Call(cb => FileCruiserAPI.movePath("/home_owner/ops/b.txt", "/home_owner/ops/moved/b.txt", s.Info, cb)).ContainsKey("FC-Fault"));
            Assert.True(File.Exists(Local("/home_owner/ops/moved/b.txt")));
            Assert.False(File.Exists(Local("/home_owner/ops/b.txt")));

            Assert.False(Call(cb => FileCruiserAPI.deletePath("/home_owner/ops/copies/b.txt", s.Info, cb)).ContainsKey("FC-Fault"));
            Assert.False(File.Exists(Local("/home_owner/ops/copies/b.txt")));

            // A path that is not there: the task's error reaches the caller as FC-Fault.
            Assert.True(Call(cb => FileCruiserAPI.deletePath("/home_owner/ops/gone.txt", s.Info, cb)).ContainsKey("FC-Fault"));
        }

        [Fact]
        public void SignUpCodeIsSentAndVerified()
        {
            string email = "new@example.com";
            Assert.NotEqual(0, Call(cb => PubAPI.getMapConnTableFromEmail(email, cb)).GetValue("rtn", -1));
            Assert.Equal(0, Call(cb => PubAPI.sendValidateEmail(email, cb)).GetValue("rtn", -1));
            Assert.Equal("ignore request", Call(cb => PubAPI.sendValidateEmail(email, cb)).GetValue("debug", ""));

            Assert.NotEqual("auth ok", Call(cb => PubAPI.validatedEmail(email, "wrong", cb)).GetValue("status", ""));
            JObject ok = Call(cb => PubAPI.validatedEmail(email, s.Server.LastCode(email), cb));
            Assert.Equal(0, ok.GetValue("rtn", -1));
            Assert.Equal("auth ok", ok.GetValue("status", ""));
        }

        [Fact]
        public void PasswordResetTakesAVerifiedCode()
        {
            string email = MemberEmail;
            Assert.NotEqual(0, Call(cb => PubAPI.sendResetPasswordEmail("nobody@example.com", cb)).GetValue("rtn", -1));
            Assert.Equal(0, Call(cb => PubAPI.sendResetPasswordEmail(email, cb)).GetValue("rtn", -1));
            string code = s.Server.LastCode(email);

            Assert.Equal("auth ok", Call(cb => PubAPI.validatedRestPasswordEmail(email, code, cb)).GetValue("status", ""));
            Assert.Equal(0, Call(cb => PubAPI.resetNewPassword(email, "pw-new", code, cb)).GetValue("rtn", -1));

            // Signing in checks encstr with the typed password, as the sign-in page does.
            string encstr = Call(cb => PubAPI.getMapConnTableFromEmail(email, cb)).GetValue("encstr", "");
            Assert.Equal("account " + email, AESCryptHelper.decrypt(AESCryptHelper.zendafenDecoder(encstr), "pw-new"));
        }

        [Fact]
        public void ConnectionTableOfAnAccountNamesItsBox()
        {
            JObject table = Call(cb => PubAPI.getMapConnTableFromEmail(OwnerEmail, cb));
            Assert.Equal(0, table.GetValue("rtn", -1));
            FCInfo box = FCInfo.getInfoFromObject((JObject)table["euid_list"].Single(), "pw-1");
            Assert.Equal("STANDINBOX0000000001", box.uuid);
            Assert.Equal(2, box.modelID);
        }
    }
}
