using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CommonClass;
using Newtonsoft.Json.Linq;
using SyvoTra.Model;
using SyvoTra.Module.ConnectionMgr;
using SyvoTra.Module.EZLink;
using SyvoTra.Module.LoginDevice;
using SyvoTra.Module.httpAPI;
using Xunit;

// The tests share the program's singletons (serverInfoManager, ConnMgr) and its settings file,
// which the stand-in fixtures point at their own ports: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyvoTra.Tests
{
    /// <summary>
    /// The shell's jobs below the WPF pages: the sign-in chain of the landing page
    /// (PubAPI → connection table → ConnMgr → an accessible box → LoginDeviceDB) against the
    /// stand-in box and cloud, and the apollo:// link parsing with the key from the settings.
    /// </summary>
    public class ShellTests : IClassFixture<HttpApiTests.StandIn>
    {
        readonly HttpApiTests.StandIn s;

        static ShellTests()
        {
            if (Environment.GetEnvironmentVariable("SYVOTRA_DATA_FOLDER") == null)
            {
                Environment.SetEnvironmentVariable("SYVOTRA_DATA_FOLDER", Path.Combine(Path.GetTempPath(), "syvotra-tests-" + Guid.NewGuid().ToString("N")));
            }
        }

        public ShellTests(HttpApiTests.StandIn standIn)
        {
            s = standIn;
            // The box's own ports on its LAN address, as the program's settings give them.
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            foreach (var p in new Dictionary<string, int> { { "DirectZendafenPort", s.Server.BoxPort }, { "DirectFileCruiserPort", s.Server.WebPort }, { "DirectHttpPort", s.Server.HttpPort } })
            {
                config.AppSettings.Settings.Remove(p.Key);
                config.AppSettings.Settings.Add(p.Key, p.Value.ToString());
            }
            config.Save(ConfigurationSaveMode.Modified);
            ConfigurationManager.RefreshSection("appSettings");
        }

        static JObject ConnectionTable(string email)
        {
            var done = new TaskCompletionSource<JObject>();
            PubAPI.getMapConnTableFromEmail(email, (jObj, headers, wcHeaders) => done.TrySetResult(jObj));
            Assert.True(done.Task.Wait(TimeSpan.FromSeconds(60)), "no reply");
            Assert.Equal(0, done.Task.Result.GetValue("rtn", -1));
            return done.Task.Result;
        }

        [Fact]
        public void SignInReachesAnAccessibleBoxAndStoresTheCredentials()
        {
            // landingPageViewModel.CBconntable: one FCInfo per entry, registered and connected.
            JObject table = ConnectionTable(HttpApiTests.OwnerEmail);
            FCInfo fc = FCInfo.getInfoFromObject((JObject)table["euid_list"].Single(), "pw-1");
            Assert.NotEqual("", fc.uuid);
            serverInfoManager.instance.removeAllServerInfo();
            serverInfoManager.instance.updateServerInfo(new KeyValuePair<string, FCInfo>(fc.uuid, fc));
            ConnMgr.instance.add_fcinfo(fc, false);

            // connectionChecker: waits for the box, then stores the sign-in.
            DateTime end = DateTime.Now.AddSeconds(60);
            while (!serverInfoManager.instance.serverDic[fc.uuid].accessible && DateTime.Now < end)
            {
                Thread.Sleep(200);
            }
            FCInfo box = serverInfoManager.instance.serverDic[fc.uuid];
            Assert.True(box.accessible);
            Assert.Equal("127.0.0.1", box.hostname);
            Assert.NotEqual("", box.zendafenToken);

            LoginDeviceDB.set_login_email(HttpApiTests.OwnerEmail);
            LoginDeviceDB.set_login_password("pw-1");
            LoginDeviceDB.set_active_uuid(fc.uuid);
            Assert.Equal(HttpApiTests.OwnerEmail, LoginDeviceDB.get_login_email());
            Assert.Equal("pw-1", LoginDeviceDB.get_login_password());
            // The active box is kept by the first 8 characters of its uuid, as connectionChecker matches it.
            Assert.Equal(fc.uuid.Substring(0, 8), LoginDeviceDB.get_active_uuid());

            ConnMgr.instance.remove_all_fcinfo();
            serverInfoManager.instance.removeAllServerInfo();
        }

        [Fact]
        public void AWrongPasswordOpensNoBox()
        {
            // The box ids come encrypted with the account password: with a wrong one no entry has a
            // uuid, and CBconntable registers nothing ("no device found").
            JObject table = ConnectionTable(HttpApiTests.OwnerEmail);
            FCInfo fc = FCInfo.getInfoFromObject((JObject)table["euid_list"].Single(), "not-the-password");
            Assert.Equal("", fc.uuid);
        }

        [Fact]
        public void ApolloLinkMadeWithTheSettingsKeyFillsTheLinkFields()
        {
            string key = Encoding.ASCII.GetString(AESCryptHelper.StringToByteArray(ConfigurationManager.AppSettings["EZLinkKey"]));
            string text = string.Join(".+.+.", "action", "join", "user", "amy", "pass", "pw-a", "owner", "owner@example.com",
                "tkuid", "TKUID000000000000001", "tkuser", "tk", "tkpass", "tkpw", "end");
            // A browser adds a trailing slash; parse_uri drops it.
            string link = "apollo://" + AESCryptHelper.zendafenEncoder(AESCryptHelper.encrypt(text, key)) + "/";

            Assert.True(EZlinkUtil.parse_uri(link));
            Assert.Equal("join", serverInfoManager.instance.ezlink_action);
            Assert.Equal("amy", serverInfoManager.instance.ezlink_user);
            Assert.Equal("owner@example.com", serverInfoManager.instance.ezlink_owner);
            Assert.Equal("TKUID000000000000001", serverInfoManager.instance.ezlink_tkuid);
            Assert.Equal("tkpw", serverInfoManager.instance.ezlink_tkpass);

            // Another key, or a text of other than fifteen fields, is no link: the fields are cleared.
            Assert.False(EZlinkUtil.parse_uri("apollo://" + AESCryptHelper.zendafenEncoder(AESCryptHelper.encrypt(text, "other key")) + "/"));
            Assert.False(EZlinkUtil.parse_uri("apollo://" + AESCryptHelper.zendafenEncoder(AESCryptHelper.encrypt("action.+.+.join", key))));
            Assert.Equal("", serverInfoManager.instance.ezlink_tkuid);
            Assert.False(EZlinkUtil.parse_uri("https://example.com/"));
        }
    }
}
