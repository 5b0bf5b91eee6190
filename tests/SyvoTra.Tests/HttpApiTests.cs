using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net.Http.Headers;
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
            readonly AccountTests.TrustedCertificate cert = new AccountTests.TrustedCertificate();

            public StandIn()
            {
                Root = Path.Combine(Path.GetTempPath(), "syvotra-http-" + Guid.NewGuid().ToString("N"));
                var options = new ServerOptions { Root = Root, Log = null, CertPath = cert.Path, CertPassword = "tests" };
                options.Accounts.Add(new KeyValuePair<string, string>(OwnerEmail, "pw-1"));
                options.Accounts.Add(new KeyValuePair<string, string>(MemberEmail, "pw-m"));
                Server = Server.Start(options);
                // The program's own setting points PubAPI at the stand-in cloud.
                UseSettings("PubAPIBaseUrl", "https://127.0.0.1:" + Server.CloudPort);

                // Host and port as the tunnel fills them in; the token as the connection manager gets it.
                Info = new FCInfo { hostname = "127.0.0.1", zendafenPort = Server.BoxPort, webport = Server.WebPort, modelID = 2,
                    username = "owner", password = "pw-1", deviceVer = "0.01.0004.84" };
                Info.zendafenToken = Call(cb => ZendafenAPI.getAccessToken(Info, "tests", "tests", cb)).GetValue("token", "");
            }

            public void Dispose()
            {
                cert.Dispose();
                Server.Dispose();
                Directory.Delete(Root, true);
            }
        }

        static bool dataFolderSet;

        /// <summary>
        /// Sets the program's data folder (its DataFolder setting) to one of this run's own, once;
        /// it is removed when the test process ends.
        /// </summary>
        internal static void UseDataFolder()
        {
            if (!dataFolderSet)
            {
                string folder = Path.Combine(Path.GetTempPath(), "syvotra-tests-" + Guid.NewGuid().ToString("N"));
                UseSettings("DataFolder", folder);
                AppDomain.CurrentDomain.ProcessExit += (o, e) =>
                {
                    if (Directory.Exists(folder))
                        Directory.Delete(folder, true);
                };
                dataFolderSet = true;
            }
        }

        /// <summary>Writes the program's settings (key, value, key, value …) and has them read again.</summary>
        internal static void UseSettings(params string[] pairs)
        {
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            for (int i = 0; i < pairs.Length; i += 2)
            {
                config.AppSettings.Settings.Remove(pairs[i]);
                config.AppSettings.Settings.Add(pairs[i], pairs[i + 1]);
            }
            config.Save(ConfigurationSaveMode.Modified);
            ConfigurationManager.RefreshSection("appSettings");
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
