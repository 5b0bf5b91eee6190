using System.Collections.Generic;
using CommonClass;
using SyvoTra.Model;
using Xunit;

namespace SyvoTra.Tests
{
    public class ModelTests
    {
        static KeyValuePair<string, FCInfo> Box(string uuid, string alias)
        {
            return new KeyValuePair<string, FCInfo>(uuid, new FCInfo { uuid = uuid, deviceAlias = alias });
        }

        [Fact]
        public void ActiveBoxIsTheEntryOfActiveUid()
        {
            serverInfoManager mgr = new serverInfoManager();
            mgr.updateServerInfo(Box("UIDAAAA1", "Den"));
            mgr.updateServerInfo(Box("UIDBBBB2", "Office"));
            Assert.Null(mgr.ActiveServer);

            mgr.activeUID = "UIDBBBB2";
            Assert.Equal("Office", mgr.ActiveServer.deviceAlias);
            // A refreshed entry of the active box is what ActiveServer gives from then on.
            mgr.updateServerInfo(Box("UIDBBBB2", "Office 2"));
            Assert.Equal("Office 2", mgr.ActiveServer.deviceAlias);
            Assert.Equal(2, mgr.serverDic.Count);

            mgr.ActiveServer = mgr.serverDic["UIDAAAA1"];
            Assert.Equal("UIDAAAA1", mgr.activeUID);
            // The 8-character form stored at sign-in names no box until it is matched.
            mgr.activeUID = "UIDAAAA";
            Assert.Null(mgr.ActiveServer);

            // Sign-out forgets the boxes but keeps the choice for the next sign-in.
            mgr.activeUID = "UIDAAAA1";
            mgr.removeAllServerInfo();
            Assert.Null(mgr.ActiveServer);
            Assert.Equal("UIDAAAA1", mgr.activeUID);
            mgr.updateServerInfo(Box("UIDAAAA1", "Den"));
            Assert.Equal("Den", mgr.ActiveServer.deviceAlias);
        }

        [Fact]
        public void SignedInWhileAPasswordIsHeld()
        {
            serverInfoManager mgr = new serverInfoManager();
            mgr.login_email = "amy@example.com";
            Assert.False(mgr.isLogin());
            mgr.login_password = "pw";
            Assert.True(mgr.isLogin());
            mgr.login_password = "";
            Assert.False(mgr.isLogin());
        }
    }
}
