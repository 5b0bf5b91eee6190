using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CommonClass;
using SyvoTra.Module.DataBase;
using SyvoTra.Module.LoginDevice;
using SyvoTra.Model.baseModel;
using SyvoTra.Module.SettingMgr;
using SyvoTra.Module.SyncAgent;
using Xunit;

namespace SyvoTra.Tests
{
    /// <summary>
    /// The local SQLite stores, on real files in a temporary folder (SYVOTRA_DATA_FOLDER). The
    /// tests of this class run one after another, as they share the common database file.
    /// </summary>
    public class DatabaseTests
    {
        static DatabaseTests()
        {
            if (Environment.GetEnvironmentVariable("SYVOTRA_DATA_FOLDER") == null)
            {
                Environment.SetEnvironmentVariable("SYVOTRA_DATA_FOLDER", Path.Combine(Path.GetTempPath(), "syvotra-tests-" + Guid.NewGuid().ToString("N")));
            }
        }

        [Fact]
        public void LoginIsSavedLowercasedWithTheUuidCutAndThePasswordEncrypted()
        {
            LoginDeviceDB.set_login_email("Ann@Example.COM");
            LoginDeviceDB.set_active_uuid("ABCDEFGH12345678");
            LoginDeviceDB.set_login_password("s3cret-pw");

            Assert.Equal("ann@example.com", LoginDeviceDB.get_login_email());
            Assert.Equal("ABCDEFGH", LoginDeviceDB.get_active_uuid());
            Assert.Equal("s3cret-pw", LoginDeviceDB.get_login_password());
            Assert.NotEqual("s3cret-pw", CommonDBHelper.get_value("password"));

            // logout stores "": no password
            LoginDeviceDB.set_login_password("");
            Assert.Null(LoginDeviceDB.get_login_password());
        }

        [Fact]
        public void SettingsAreKeptPerBoxAndCommonOnes()
        {
            SettingMgrDB.set_setting_toDB("BOX1", "ledmode", "darker");
            SettingMgrDB.set_setting_toDB("BOX2", "ledmode", "normal");
            SettingMgrDB.set_setting_toDB("BOX1", "ledmode", "bright");
            SettingMgrDB.set_common_setting_toDB("popupmessage", "0");

            Assert.Equal("bright", SettingMgrDB.get_setting_fromDB("BOX1", "ledmode"));
            Assert.Equal("normal", SettingMgrDB.get_setting_fromDB("BOX2", "ledmode"));
            Assert.Equal("", SettingMgrDB.get_setting_fromDB("BOX3", "ledmode"));
            Assert.Equal("0", SettingMgrDB.get_common_setting_fromDB("popupmessage"));
            Assert.Null(SettingMgrDB.get_common_setting_fromDB("never-set"));
        }

        [Fact]
        public void ConnectionTableIsCachedPerAccountWithoutThePassword()
        {
            FCInfo box = new FCInfo { uuid = "UID0000000000000001", username = "ann", password = "pw", deviceAlias = "Home", modelID = 2, lanIP = "127.0.0.1" };
            box.tutk.username = "ann";
            box.tutk.password = "pw";
            connectionTableHelper.instance.deleteConnectionItemsFromDB("ann@example.com");
            connectionTableHelper.instance.saveConnectionItemToDB("ann@example.com", new List<FCInfo> { box, new FCInfo { uuid = "UID2" } });
            connectionTableHelper.instance.saveEncStringToDB("ann@example.com", "enc");

            List<FCInfo> read = connectionTableHelper.instance.getConnectionItemsFromDB("ANN@example.com");
            Assert.Equal(new[] { "UID0000000000000001", "UID2" }, read.ConvertAll(i => i.uuid));
            Assert.Equal("Home", read[0].deviceAlias);
            Assert.Equal("127.0.0.1", read[0].lanIP);
            Assert.Null(read[0].password);
            Assert.Null(read[0].tutk.password);
            connectionTableHelper.instance.fillTutkInfo(read[0], "typed");
            Assert.Equal("typed", read[0].password);
            Assert.Equal("typed", read[0].tutk.password);
            Assert.Equal("enc", connectionTableHelper.instance.getEncStringFromDB("ann@example.com"));
            Assert.Empty(connectionTableHelper.instance.getConnectionItemsFromDB("bob@example.com"));

            connectionTableHelper.instance.deleteConnectionItemsFromDB("ann@example.com");
            Assert.Empty(connectionTableHelper.instance.getConnectionItemsFromDB("ann@example.com"));
        }

        [Fact]
        public void SyncSelectionsAreKeptPerAccountAndBox()
        {
            SyncAgentDB.delete_select_sync("ann@example.com", "BOXUUID1");
            SyncAgentDB.set_select_sync("Ann@Example.com", "BOXUUID1-full-uid", "\\docs");
            SyncAgentDB.set_select_sync("ann@example.com", "BOXUUID1", "\\docs");
            SyncAgentDB.set_multi_select_sync(new List<syncFolderItem> { new syncFolderItem { Email = "ANN@example.com", Uuid = "BOXUUID1-full-uid", Folder = "\\shared\\x" } });
            SyncAgentDB.set_select_sync("ann@example.com", "BOXUUID2", "\\other");

            Assert.Equal(new[] { "\\docs", "\\shared\\x" }, SyncAgentDB.get_select_sync("ann@example.com", "BOXUUID1").OrderBy(f => f));
            Assert.Equal(2, SyncAgentDB.get_multi_select_sync("ann@example.com", "BOXUUID1").Count);
            SyncAgentDB.delete_select_sync_folder("ann@example.com", "BOXUUID1", "\\docs");
            Assert.Equal(new[] { "\\shared\\x" }, SyncAgentDB.get_select_sync("ann@example.com", "BOXUUID1"));
            Assert.Equal(new[] { "\\other" }, SyncAgentDB.get_select_sync("ann@example.com", "BOXUUID2"));

            SyncAgentDB.set_local_syncfolder("/tmp/sync");
            Assert.Equal("/tmp/sync", SyncAgentDB.get_local_syncfolder());
            Assert.Equal("-1", SyncAgentDB.get_sync_cursor("ann@example.com", "BOXUUID1"));
            SyncAgentDB.set_sync_cursor("ANN@example.com", "BOXUUID1xyz", "c42");
            Assert.Equal("c42", SyncAgentDB.get_sync_cursor("ann@example.com", "BOXUUID1"));
        }

        [Fact]
        public void SelectionTableWithTheOldKeyIsRebuiltKeepingItsRows()
        {
            string db = DBHelper.Instance.getSyncAgentDBPath();
            DBHelper.Instance.createSqliteDB(db);
            DBHelper.Instance.createSqliteTable(db, "DROP TABLE IF EXISTS selectsync");
            DBHelper.Instance.createSqliteTable(db, "CREATE TABLE selectsync (Email TEXT, Uuid TEXT, Folder TEXT, primary key (Email , Uuid))");
            SyncAgentDB.set_select_sync("bob@example.com", "BOXUUID3", "\\a");

            Assert.True(SyncAgentDB.get_old_selectsync_schema());
            SyncAgentDB.set_select_sync("bob@example.com", "BOXUUID3", "\\b");
            Assert.Equal(new[] { "\\a", "\\b" }, SyncAgentDB.get_select_sync("bob@example.com", "BOXUUID3").OrderBy(f => f));
            Assert.False(SyncAgentDB.get_old_selectsync_schema());
        }

        [Theory]
        [InlineData("0.02.0001.11", "0.02.0001.11", 0)]
        [InlineData("0.02.0001.9", "0.02.0001.11", -1)]
        [InlineData("0.02.0000.91", "0.01.0004.84", 1)]
        [InlineData("0.02", "0.02.0000.00", 0)]
        [InlineData(null, "0.01.0004.84", -1)]
        [InlineData("0.01.0004.84", "", 1)]
        public void FirmwareVersionsCompareByNumberPerPart(string a, string b, int sign)
        {
            Assert.Equal(sign, Math.Sign(SettingMgrUtil.FWverComp(a, b)));
        }
    }
}
