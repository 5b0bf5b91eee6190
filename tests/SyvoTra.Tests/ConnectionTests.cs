using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using CommonClass;
using Newtonsoft.Json.Linq;
using StandInServer;
using SyvoTra.Model;
using SyvoTra.Module.ClaimDevice;
using SyvoTra.Module.ConnectionMgr;
using SyvoTra.Module.httpAPI;
using Xunit;

namespace SyvoTra.Tests
{
    /// <summary>
    /// ConnMgr as the pages use it, against a stand-in box and cloud of each test's own: the claim
    /// of a new box (registered twice as "unclaim", claimed, then signed in again as its owner), and
    /// the P2P tunnel when the box's LAN address does not answer, through a connection-table refresh
    /// of the active box, a failed and a restored box end.
    /// </summary>
    public class ConnectionTests : IClassFixture<AccountTests.TrustedCertificate>
    {
        const string Uid = "STANDINBOX0000000001";

        // The native TUTK stand-in reads TUTK_STANDIN_PORT_<remote port> from the process's own
        // environment, which Environment.SetEnvironmentVariable does not change on Linux.
        [DllImport("libc")]
        static extern int setenv(string name, string value, int overwrite);
        [DllImport("libc")]
        static extern int unsetenv(string name);

        readonly AccountTests.TrustedCertificate certificate;

        public ConnectionTests(AccountTests.TrustedCertificate certificate)
        {
            this.certificate = certificate;
        }

        [Fact]
        public void AClaimAsThePagesMakeItEndsSignedInAsTheNewOwner()
        {
            serverInfoManager m = serverInfoManager.instance;
            using (Server server = certificate.Start(0))
            {
                try
                {
                    string email = "new@example.com", pwd = "pw-new1";
                    // listApolloPage: the box at the typed address.
                    AccountTests.TypedBox(server);

                    // raidTypeSelectionPage, then createPasswordPage.navNext: the box as "unclaim", each
                    // time until connectionChecker (30 s) sees the entry serverDic holds accessible.
                    ClaimDeviceUtil.set_unclaim_device_p2p();
                    Assert.True(HttpApiTests.Until(() => m.serverDic[Uid].accessible, 30));
                    ClaimDeviceUtil.set_unclaim_device_p2p();
                    Assert.True(HttpApiTests.Until(() => m.serverDic[Uid].accessible, 30));

                    // set_email_binding, then claim_device at the entry's host and port.
                    AccountTests.Claim(server, email, pwd);

                    // CBclaim: the owner's credentials into the entry, new tokens, 2 s, the active box.
                    lock (m.serverDic)
                    {
                        m.serverDic[Uid].username = "owner";
                        m.serverDic[Uid].ownerId = email;
                        m.serverDic[Uid].password = pwd;
                    }
                    ClaimDeviceUtil.wait_claim_device_is_ready(Uid);
                    ConnMgr.instance.refresh_all_token(Uid);
                    Thread.Sleep(2000);
                    m.ActiveServer = m.serverDic[Uid];

                    // profilepage: the signed-in user's alias, a user the box has only once claimed.
                    Assert.Equal(0, HttpApiTests.Call(cb => ZendafenAPI.setUserAlias(m.ActiveServer.shallowCopy(), "", "Amy", cb)).GetValue("rtn", -1));
                }
                finally
                {
                    ConnMgr.instance.remove_all_fcinfo();
                    m.removeAllServerInfo();
                }
            }
        }

        static FCInfo TableEntry(string email, string pwd)
        {
            JObject table = HttpApiTests.Call(cb => PubAPI.getMapConnTableFromEmail(email, cb));
            return FCInfo.getInfoFromObject((JObject)table["euid_list"].Single(), pwd);
        }

        [Fact]
        public void TheTunnelTakesOverFromASilentLanAddressAndFollowsTheBoxEnd()
        {
            var closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            int lanPort = ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            serverInfoManager m = serverInfoManager.instance;
            using (Server server = certificate.Start(lanPort, "owner@example.com:pw-1"))
            {
                try
                {
                    setenv("TUTK_STANDIN_PORT_889", server.BoxPort.ToString(), 1);
                    setenv("TUTK_STANDIN_PORT_443", server.WebPort.ToString(), 1);
                    setenv("TUTK_STANDIN_PORT_80", server.HttpPort.ToString(), 1);
                    // landingPageViewModel.CBconntable: the box of the table, registered and connected.
                    FCInfo fc = TableEntry("owner@example.com", "pw-1");
                    m.updateServerInfo(new KeyValuePair<string, FCInfo>(fc.uuid, fc));
                    ConnMgr.instance.add_fcinfo(fc, false);
                    ConnTbl tbl = ConnMgr.instance.conn_dic[fc.uuid];
                    Assert.True(HttpApiTests.Until(() => m.serverDic[fc.uuid].accessible, 60));
                    Assert.False(tbl.is_lan_mode);
                    int tunnelPort = m.serverDic[fc.uuid].zendafenPort;
                    Assert.InRange(tunnelPort, 50000, 59980);
                    m.ActiveServer = m.serverDic[fc.uuid];
                    FCInfo connected = m.ActiveServer.shallowCopy();
                    string file = Path.GetTempFileName();
                    File.WriteAllText(file, "through the tunnel");
                    Assert.True(ZendafenMisc.isUploadSuccess(HttpApiTests.Call(cb => ZendafenAPI.uploadProfileImage(connected, file, cb))));

                    // mainwindow.CBConnTable: a bare entry from the table takes the box's place and
                    // is handed to ConnMgr; the box keeps its tunnel, and a download goes through it.
                    FCInfo again = TableEntry("owner@example.com", "pw-1");
                    m.updateServerInfo(new KeyValuePair<string, FCInfo>(again.uuid, again));
                    ConnMgr.instance.add_fcinfo(again, false);
                    // time for a new connection to show
                    Thread.Sleep(2000);
                    Assert.Equal((connected.hostname, connected.zendafenPort, connected.webport, connected.zendafenToken, connected.authToken, true),
                        (m.ActiveServer.hostname, m.ActiveServer.zendafenPort, m.ActiveServer.webport, m.ActiveServer.zendafenToken, m.ActiveServer.authToken, m.ActiveServer.accessible));
                    File.Delete(file);
                    HttpApiTests.Call(cb => ZendafenAPI.getProfileImageData(m.ActiveServer.shallowCopy(), "owner", file, cb));
                    Assert.Equal("through the tunnel", File.ReadAllText(file));
                    File.Delete(file);

                    // The box's end of its API port is down: a new tunnel is tried in place of the
                    // old, and without the box port mapped it is not up, nor any port it mapped.
                    setenv("TUTK_STANDIN_PORT_889", "0", 1);
                    int errors = tbl.error_cnt;
                    ConnMgr.instance.refresh_p2p_conn(fc.uuid, true);
                    Assert.True(HttpApiTests.Until(() => tbl.error_cnt > errors, 60));
                    Assert.False(tbl.is_p2p_ok);
                    Assert.False(m.serverDic[fc.uuid].accessible);
                    foreach (int port in new[] { tunnelPort, tbl.fc.webport, tbl.fc.httpPort, tbl.fc.webdavPort })
                    {
                        Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", port).Dispose());
                    }

                    // Back again: the next try reaches the box.
                    setenv("TUTK_STANDIN_PORT_889", server.BoxPort.ToString(), 1);
                    ConnMgr.instance.refresh_p2p_conn(fc.uuid, false);
                    Assert.True(HttpApiTests.Until(() => m.serverDic[fc.uuid].accessible, 60));
                    Assert.True(tbl.is_p2p_ok);
                }
                finally
                {
                    ConnMgr.instance.remove_all_fcinfo();
                    m.removeAllServerInfo();
                    m.ActiveServer = null;
                    foreach (string port in new[] { "889", "443", "80" })
                    {
                        unsetenv("TUTK_STANDIN_PORT_" + port);
                    }
                }
            }
        }
    }
}
