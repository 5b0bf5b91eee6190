using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Text;
using CommonClass;
using Newtonsoft.Json.Linq;
using SyvoTra.Model;
using SyvoTra.Module.ClaimDevice;
using SyvoTra.Module.DataBase;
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
    /// The shell's jobs below the WPF pages, against the stand-in box and cloud: the sign-in chain
    /// of the landing page (connection table, password check, cached table → ConnMgr → an
    /// accessible box → LoginDeviceDB), and an apollo:// link with the box it names, both with the
    /// keys the program ships (001_SyvoTra/App.config, the test host's settings).
    /// </summary>
    public class ShellTests : IClassFixture<HttpApiTests.StandIn>
    {
        readonly HttpApiTests.StandIn s;

        public ShellTests(HttpApiTests.StandIn standIn)
        {
            s = standIn;
            // The box's own ports on its LAN address, as the program's settings give them.
            HttpApiTests.UseSettings("DirectZendafenPort", s.Server.BoxPort.ToString(), "DirectFileCruiserPort", s.Server.WebPort.ToString(), "DirectHttpPort", s.Server.HttpPort.ToString());
        }

        [Fact]
        public void SignInChecksThePasswordAndConnectsFromTheCachedTable()
        {
            // landingPageViewModel.CBconntable with the account server's reply.
            string typed = "Owner@Example.com";
            JObject table = HttpApiTests.Call(cb => PubAPI.getMapConnTableFromEmail(typed, cb));
            Assert.Equal(0, table.GetValue("rtn", -1));
            string encstr = table.GetValue("encstr", "");
            Assert.NotEqual("", encstr);
            // A wrong password gives neither the box's uuid nor encstr's text. Its padding check fails
            // ("no device found") but for about 1 time in 256; AccountTests checks that refusal.
            JObject entry = (JObject)table["euid_list"].Single();
            Assert.NotEqual(FCInfo.getInfoFromObject(entry, "pw-1").uuid, FCInfo.getInfoFromObject(entry, "not-the-password").uuid);
            Assert.NotEqual(ClaimDeviceUtil.decrypt_conn(encstr, "pw-1"), ClaimDeviceUtil.decrypt_conn(encstr, "not-the-password"));
            List<FCInfo> boxes = table["euid_list"].Select(e => FCInfo.getInfoFromObject((JObject)e, "pw-1")).ToList();
            connectionTableHelper.instance.deleteConnectionItemsFromDB(typed);
            connectionTableHelper.instance.saveConnectionItemToDB(typed, boxes);
            connectionTableHelper.instance.saveEncStringToDB(typed, encstr);

            // The next sign-in while the account server cannot be reached (FC-Fault): the cached
            // table, its boxes given the typed password, and the cached encstr checked with it.
            List<FCInfo> cached = connectionTableHelper.instance.getConnectionItemsFromDB(typed);
            Assert.Equal(boxes.Select(b => b.uuid), cached.Select(b => b.uuid));
            foreach (FCInfo i in cached)
            {
                connectionTableHelper.instance.fillTutkInfo(i, "pw-1");
            }
            Assert.NotEqual("", ClaimDeviceUtil.decrypt_conn(connectionTableHelper.instance.getEncStringFromDB(typed), "pw-1"));

            ConnMgr.instance.remove_all_fcinfo();
            serverInfoManager.instance.removeAllServerInfo();
            FCInfo fc = cached.Single();
            serverInfoManager.instance.updateServerInfo(new KeyValuePair<string, FCInfo>(fc.uuid, fc));
            ConnMgr.instance.add_fcinfo(fc, false);

            // connectionChecker: waits for the box, then stores the sign-in.
            HttpApiTests.Until(() => serverInfoManager.instance.serverDic[fc.uuid].accessible, 60);
            FCInfo box = serverInfoManager.instance.serverDic[fc.uuid];
            Assert.True(box.accessible);
            Assert.NotEqual("", box.zendafenToken);

            LoginDeviceDB.set_login_email(typed);
            LoginDeviceDB.set_login_password("pw-1");
            LoginDeviceDB.set_active_uuid(fc.uuid);
            Assert.Equal(HttpApiTests.OwnerEmail, LoginDeviceDB.get_login_email());
            Assert.Equal("pw-1", LoginDeviceDB.get_login_password());
            Assert.NotEqual("pw-1", CommonDBHelper.get_value("password"));
            // The active box is kept by the first 8 characters of its uuid, as connectionChecker matches it.
            Assert.Equal(fc.uuid.Substring(0, 8), LoginDeviceDB.get_active_uuid());

            ConnMgr.instance.remove_all_fcinfo();
            serverInfoManager.instance.removeAllServerInfo();
        }

        [Fact]
        public void ApolloLinkMadeWithTheSettingsKeyNamesTheLinkedBox()
        {
            string key = Encoding.ASCII.GetString(AESCryptHelper.StringToByteArray(ConfigurationManager.AppSettings["EZLinkKey"]));
            Func<string, string> link = pass => "apollo://" + AESCryptHelper.zendafenEncoder(AESCryptHelper.encrypt(string.Join(".+.+.",
                "action", "join", "user", "owner", "pass", pass, "owner", HttpApiTests.OwnerEmail,
                "tkuid", "STANDINBOX0000000001", "tkuser", "tk", "tkpass", "tkpw", "end"), key)) + "/";
            serverInfoManager m = serverInfoManager.instance;

            // A browser adds a trailing slash; parse_uri drops it. mainwindow.CBezlink then looks
            // the box up with the link's fields.
            Assert.True(EZlinkUtil.parse_uri(link("pw-1")));
            Assert.Equal(("join", "owner", HttpApiTests.OwnerEmail, "tkpw"), (m.ezlink_action, m.ezlink_user, m.ezlink_owner, m.ezlink_tkpass));
            FCInfo box = ClaimDeviceUtil.get_device_info(m.ezlink_owner, m.ezlink_user, m.ezlink_pass, m.ezlink_tkuid);
            Assert.Equal(("127.0.0.1", 2), (box.lanIP, box.modelID));
            // The box's id does not decrypt with another password: no box.
            Assert.True(EZlinkUtil.parse_uri(link("pw-wrong")));
            Assert.Null(ClaimDeviceUtil.get_device_info(m.ezlink_owner, m.ezlink_user, m.ezlink_pass, m.ezlink_tkuid));

            // A text of other than fifteen fields is no link: the fields are cleared.
            Assert.False(EZlinkUtil.parse_uri("apollo://" + AESCryptHelper.zendafenEncoder(AESCryptHelper.encrypt("action.+.+.join", key))));
            Assert.Equal("", m.ezlink_tkuid);
            Assert.False(EZlinkUtil.parse_uri("https://example.com/"));
        }
    }
}
