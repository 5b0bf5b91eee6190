using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using CommonClass;
using Newtonsoft.Json.Linq;
using StandInServer;
using SyvoTra.Model;
using SyvoTra.Module.httpAPI;
using Xunit;

namespace SyvoTra.Tests
{
    /// <summary>
    /// What the test classes share: the stand-in box and cloud, started in this process on
    /// 127.0.0.1 for each class that takes it as its fixture (a model 2 box, signed in as the
    /// owner), the accounts it knows, and the set-up, calls and waits the test classes share.
    /// </summary>
    public class HttpApiTests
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

        /// <summary>Sets the program's data folder to one of this run's own, before any class reads it.</summary>
        internal static void UseDataFolder()
        {
            if (Environment.GetEnvironmentVariable("SYVOTRA_DATA_FOLDER") == null)
            {
                Environment.SetEnvironmentVariable("SYVOTRA_DATA_FOLDER", Path.Combine(Path.GetTempPath(), "syvotra-tests-" + Guid.NewGuid().ToString("N")));
            }
        }

        /// <summary>
        /// The box as the sign-in leaves it: a copy of box named by uid, the only and active one,
        /// signed in with email.
        /// </summary>
        internal static FCInfo ActiveBox(FCInfo box, string uid, string email = OwnerEmail)
        {
            FCInfo info = box.shallowCopy();
            info.uuid = uid;
            serverInfoManager.instance.removeAllServerInfo();
            serverInfoManager.instance.updateServerInfo(new KeyValuePair<string, FCInfo>(uid, info));
            serverInfoManager.instance.activeUID = uid;
            serverInfoManager.instance.login_email = email;
            return info;
        }

        /// <summary>Starts a request and waits for its callback's reply and headers.</summary>
        internal static Tuple<JObject, HttpResponseHeaders> CallFull(Action<httpBaseRequest.requestHandler> start)
        {
            var done = new TaskCompletionSource<Tuple<JObject, HttpResponseHeaders>>();
            start((jObj, headers, wcHeaders) => done.TrySetResult(Tuple.Create(jObj, headers)));
            Assert.True(done.Task.Wait(TimeSpan.FromSeconds(60)), "no callback");
            return done.Task.Result;
        }

        /// <summary>Starts a request and waits for its callback's reply.</summary>
        internal static JObject Call(Action<httpBaseRequest.requestHandler> start)
        {
            return CallFull(start).Item1;
        }

        /// <summary>Whether done holds within the given seconds.</summary>
        internal static bool Until(Func<bool> done, int seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!done() && DateTime.Now < end)
            {
                Thread.Sleep(50);
            }
            return done();
        }

        internal static void WaitFor(Func<bool> done)
        {
            Assert.True(Until(done, 60), "not reached in time");
        }
    }
}
