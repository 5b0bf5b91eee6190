using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommonClass;
using Newtonsoft.Json.Linq;
using StandInServer;
using SyvoTra.Model;
using SyvoTra.Model.baseModel;
using SyvoTra.Module.ClaimDevice;
using SyvoTra.Module.DataBase;
using SyvoTra.Module.httpAPI;
using SyvoTra.Module.NotificationMgr;
using SyvoTra.Module.SettingMgr;
using SyvoTra.Module.SyncAgent;
using SyvoTra.Module.SysStatusMgr;
using SyvoTra.Module.Webdav;
using SyvoTra.ViewModel;
using SyvoTra.ViewModel.dialog;
using Xunit;

namespace SyvoTra.Tests
{
    /// <summary>
    /// The preferences jobs below their WPF pages, against a stand-in box and cloud of this class
    /// (a new firmware on offer, a folder for the USB drive): the page models and managers that load
    /// here (mirror pages 1 and 2, USB backup and restore, the mount dialog, NotificaitonMgr,
    /// SysStatusMgr, SyncAgent), else the calls as the pages make them.
    /// </summary>
    public class PreferencesTests : IClassFixture<PreferencesTests.Box>
    {
        const string Owner = "owner@example.com";

        public class Box : IDisposable
        {
            public Server Server;
            public string Root, Usb;
            public FCInfo Info;

            public Box()
            {
                Root = Path.Combine(Path.GetTempPath(), "syvotra-prefs-" + Guid.NewGuid().ToString("N"));
                Usb = Path.Combine(Root, "stick");
                var options = new ServerOptions { Root = Root, Log = null, UsbFolder = Usb, NewFirmware = "0.02.0009.00" };
                options.Accounts.Add(new KeyValuePair<string, string>(Owner, "pw-1"));
                options.Accounts.Add(new KeyValuePair<string, string>("member@example.com", "pw-m"));
                Server = Server.Start(options);
                Server.TrustForCurrentUser(Server.Certificate);
                Info = new FCInfo { uuid = "PREFSBOX00000001", hostname = "127.0.0.1", zendafenPort = Server.BoxPort, webport = Server.WebPort, modelID = 2,
                    username = "owner", password = "pw-1", ownerId = Owner, deviceAlias = "Den", deviceVer = "0.02.0001.11" };
                Info.zendafenToken = Call(cb => ZendafenAPI.getAccessToken(Info, "tests", "tests", cb)).GetValue("token", "");
            }

            public void Dispose()
            {
                Server.Dispose();
                Directory.Delete(Root, true);
            }
        }

        readonly Box b;

        static PreferencesTests()
        {
            if (Environment.GetEnvironmentVariable("SYVOTRA_DATA_FOLDER") == null)
            {
                Environment.SetEnvironmentVariable("SYVOTRA_DATA_FOLDER", Path.Combine(Path.GetTempPath(), "syvotra-tests-" + Guid.NewGuid().ToString("N")));
            }
        }

        public PreferencesTests(Box box)
        {
            b = box;
            // The cloud of this class, and its box as the signed-in account's active one.
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            config.AppSettings.Settings.Remove("PubAPIBaseUrl");
            config.AppSettings.Settings.Add("PubAPIBaseUrl", "https://127.0.0.1:" + b.Server.CloudPort);
            config.Save(ConfigurationSaveMode.Modified);
            ConfigurationManager.RefreshSection("appSettings");
            serverInfoManager.instance.removeAllServerInfo();
            serverInfoManager.instance.updateServerInfo(new KeyValuePair<string, FCInfo>(b.Info.uuid, b.Info));
            serverInfoManager.instance.activeUID = b.Info.uuid;
            serverInfoManager.instance.login_email = "Owner@Example.com";
        }

        static JObject Call(Action<httpBaseRequest.requestHandler> start)
        {
            var done = new TaskCompletionSource<JObject>();
            start((jObj, headers, wcHeaders) => done.TrySetResult(jObj));
            Assert.True(done.Task.Wait(TimeSpan.FromSeconds(60)), "no callback");
            return done.Task.Result;
        }

        static void Reached(Task task)
        {
            Assert.True(task.Wait(TimeSpan.FromSeconds(60)), "not reached in time");
        }

        static void Wait(Func<bool> done)
        {
            DateTime end = DateTime.Now.AddSeconds(30);
            while (!done() && DateTime.Now < end)
            {
                Thread.Sleep(50);
            }
            Assert.True(done(), "not reached in time");
        }

        [Fact]
        public void HubAsksTheBoxForItsState()
        {
            SysStatusMgr.instance.getSysStatus();
            Wait(() => SysStatusMgr.instance.sysStatus != null);
            Assert.Equal(SysStatusType.NORMAL, SysStatusMgr.instance.sysStatus.Type);
        }

        [Fact]
        public void SettingsGoToTheBoxAndComeBack()
        {
            // As settingsPageViewModel sends and reads them (its constructor makes a Dialog, which
            // reads Application.Current: it cannot be made here).
            Assert.Equal(0, Call(cb => ZendafenAPI.setDeviceName(b.Info, "Attic", cb)).GetValue("rtn", -1));
            Assert.Equal("Attic", Call(cb => ZendafenAPI.getDeviceName(b.Info, cb)).GetValue("status", ""));
            Call(cb => ZendafenAPI.setLedStatus(b.Info, "darker", cb));
            Assert.Equal("darker", Call(cb => ZendafenAPI.getLedStatus(b.Info, cb)).GetValue("status", ""));
            Call(cb => ZendafenAPI.setSmartAlbum(b.Info, false, cb));
            Assert.Equal("off", Call(cb => ZendafenAPI.getSmartAlbum(b.Info, cb)).GetValue("config", ""));
            Call(cb => ZendafenAPI.fwSetAutoUpgrade(b.Info, "1", cb));
            Assert.Equal(1, Call(cb => ZendafenAPI.fwGetAutoUpgrade(b.Info, cb)).GetValue("autoupgrade", -1));
        }

        [Fact]
        public void NewFirmwareOnTheBoxIsAnnouncedInTheTray()
        {
            var tray = new List<string>();
            var found = new TaskCompletionSource<string>();
            NotificaitonMgr.trayMessageEvent onTray = msg => { lock (tray) tray.Add(msg); };
            SettingMgrUtil.newFirmwareEvent onFound = (uid, ver) => { if (uid == b.Info.uuid) found.TrySetResult(ver); };
            bool popup = NotificaitonMgr.instance.isEnablePopupMsg;
            NotificaitonMgr.instance.trayMessageEventHandler += onTray;
            SettingMgrUtil.newFirmwareEventHandler += onFound;
            NotificaitonMgr.instance.isEnablePopupMsg = true;
            // Signed in, the box connected.
            serverInfoManager.instance.login_password = "pw-1";
            b.Info.accessible = true;
            try
            {
                // NotificaitonMgr's periodic check, run now as after the notices were read.
                NotificaitonMgr.instance.updateList();
                Reached(found.Task);
                Assert.Equal("0.02.0009.00", found.Task.Result);
                lock (tray)
                {
                    Assert.Contains(string.Format(Properties.Resources.notify_newfwfound, "0.02.0009.00"), tray);
                }
                Assert.Equal(1, NotificaitonMgr.instance.eventReadCntFw);
            }
            finally
            {
                b.Info.accessible = false;
                NotificaitonMgr.instance.eventReadCntFw = 0;
                NotificaitonMgr.instance.isEnablePopupMsg = popup;
                NotificaitonMgr.instance.trayMessageEventHandler -= onTray;
                SettingMgrUtil.newFirmwareEventHandler -= onFound;
            }
        }

        [Fact]
        public void MirrorWizardClaimsTheSecondBoxAfterTheEmailedCodeThenBreaksIt()
        {
            // Page 1: the typed serial number goes out encrypted with the owner's password.
            var page1 = new mirrorPage1ViewModel();
            page1.initUnclaimFCInfo();
            Assert.Equal("SN0000000042", ClaimDeviceUtil.decrypt_conn(page1.encodeSN("SN0000000042"), "pw-1"));

            // Page 1 (search): the box reports the unclaimed device with its encoded serial and key.
            JObject near = (JObject)Call(cb => ZendafenAPI.searchNearByDevice(b.Info, cb))["list"][0];

            // Page 2 sends the owner the code, then opens page 3.
            var page2 = new mirrorPage2ViewModel { unclaimFCInfo = page1.unclaimFCInfo };
            var page3 = new TaskCompletionSource<bool>();
            page2.navMirrorPage3EventHandler += () => page3.TrySetResult(true);
            page2.cmdNextPage.Execute(null);
            Reached(page3.Task);

            // Page 3 checks the code, then claims.
            Assert.Equal("auth ok", Call(cb => PubAPI.validatedEmail(Owner, b.Server.LastCode(Owner), cb)).GetValue("status", ""));
            Assert.Equal(0, Call(cb => ZendafenAPI.claimMirror2(b.Info, near.GetValue("esn", ""), near.GetValue("random", ""), cb)).GetValue("rtn", -1));
            Assert.Equal("ok", Call(cb => ZendafenAPI.getMirrorStatus(b.Info, cb)).GetValue("status", ""));
            Assert.Equal(near.GetValue("sn", ""), Call(cb => ZendafenAPI.getMirrorPeerInfo(b.Info, cb))["list"][0].GetValue("sn", ""));

            // Page 5 breaks it; a second break is the failed page's accepted "no relation".
            Assert.Equal(0, Call(cb => ZendafenAPI.breakMirrorRelation(b.Info, cb)).GetValue("rtn", -1));
            Assert.Equal("None", Call(cb => ZendafenAPI.getMirrorStatus(b.Info, cb)).GetValue("status", ""));
            JObject again = Call(cb => ZendafenAPI.breakMirrorRelation(b.Info, cb));
            Assert.Equal(1, again.GetValue("rtn", -1));
            Assert.Equal("There is no mirror relationship.", again.GetValue("status", ""));
        }

        [Fact]
        public void UsbBackupAndRestoreRunFromThePageModels()
        {
            Directory.CreateDirectory(b.Usb);
            File.WriteAllText(Path.Combine(b.Root, "home_owner", "kept.txt"), "kept");
            var page1 = new usbBkResPage1ViewModel();
            page1.setDailyBk(true);
            page1.DailyTimeIndex = 3;
            // A new visit reads the daily schedule back (asked again until the change has landed).
            var again = new usbBkResPage1ViewModel();
            Wait(() =>
            {
                again.getUSBTaskSchedule(ZendafenAPI.USB_SCHEDULE_ACT_BACKUP);
                Thread.Sleep(200);
                return again.DailyBk && again.DailyTimeIndex == 3;
            });

            int progressPages = 0;
            page1.navUsbBkRes2ProgressEventHandler += () => progressPages++;
            page1.performUSBBackup();
            Wait(() => progressPages == 1);
            var progress = new usbBkResPage2ProgressViewModel();
            var done = new TaskCompletionSource<bool>();
            progress.navUsbBkRes3EventHandler += () => done.TrySetResult(true);
            progress.activateProgressTimer();
            Reached(done.Task);
            Assert.False(progress.isRestore);

            File.Delete(Path.Combine(b.Root, "home_owner", "kept.txt"));
            page1.getUSBRestoreList();
            Wait(() => page1.RestoreList != null && page1.SelectedRestoreIndex == 0);
            page1.performUSBRestore();
            Wait(() => progressPages == 2);
            Assert.True(File.Exists(Path.Combine(b.Root, "home_owner", "kept.txt")));
        }

        [Fact]
        public void UsbBackupPageGoesToTheNoUsbAndFailedPagesWithoutTheDrive()
        {
            if (Directory.Exists(b.Usb))
            {
                Directory.Delete(b.Usb, true);
            }
            var page1 = new usbBkResPage1ViewModel();
            int noUsb = 0, failed = 0;
            page1.navUsbBkRes0EventHandler += () => noUsb++;
            page1.navUsbBkRes2FailedEventHandler += () => failed++;
            page1.checkUsbProgress();
            page1.performUSBBackup();
            Wait(() => noUsb == 1 && failed == 1);
            // A restore with no backup picked sends nothing and gives the start button back.
            page1.performUSBRestore();
            Assert.True(page1.StartEnable);
        }

        [Fact]
        public void PublicCloudAccountIsBoundSyncedAndUnbound()
        {
            // Sign-in: the auth page, then the code its redirect carries (RequestHandler) is bound.
            Assert.StartsWith("https://", Call(cb => ZendafenAPI.authGoogleDrive(b.Info, cb)).GetValue("auth_url", ""));
            string email = Call(cb => ZendafenAPI.bindGoogleDriveAccount(b.Info, "alice", cb)).GetValue("email", "");
            Assert.Contains("@", email);
            Assert.Equal(0, Call(cb => ZendafenAPI.startGoogleDriveSync(b.Info, email, cb)).GetValue("rtn", -1));
            // The account page keeps the "google" entries of the list.
            Assert.Contains(Call(cb => ZendafenAPI.listDropBoxBindList(b.Info, cb))["account"], a => a.GetValue("cloud_type", "") == "google" && a.GetValue("email", "") == email);
            JObject progress = Call(cb => ZendafenAPI.getGoogleDriveProgress(b.Info, email, cb));
            Assert.Equal("finish", progress.GetValue("status", ""));
            Assert.Equal(100.0, progress.GetValue<double>("percentage", 0));

            Assert.Equal("ok", Call(cb => ZendafenAPI.stopGoogleDriveBind(b.Info, email, cb)).GetValue("status", ""));
            JObject gone = Call(cb => ZendafenAPI.getGoogleDriveProgress(b.Info, email, cb));
            Assert.NotEqual(0, gone.GetValue("rtn", -1));
            Assert.Equal("This email has no sync info", gone.GetValue("status", ""));
        }

        [Fact]
        public void ReauthorisationNoticeNamesTheCloudAccountToSignInAgain()
        {
            // A public cloud sync that needs its account signed in again (pattern 49): the row's
            // button opens that cloud's account.
            var notice = JObject.Parse("{\"log_lvl\":\"(Public)\",\"log_msg\":\"reauth\",\"msg_id\":\"7\",\"pattern_id\":\"49\"}");
            notice["parameter"] = "Dropbox\u0004|\u0004ann@example.com";
            var row = new notificationPageViewModel.EventItem(notice, 2, b.Info.uuid);
            Assert.Equal("Visible", row.RightBtnAvailable);
            Assert.Equal("Dropbox", row.cloudType);
            Assert.Equal("ann@example.com", row.cloudAccount);
            Assert.Contains("ann@example.com", row.LogMsg);
        }

        [Fact]
        public void SyncFolderChoiceIsStoredForTheSignedInAccountOverTheOldSelectionTable()
        {
            Directory.CreateDirectory(Path.Combine(b.Root, "home_owner", "docs"));
            Directory.CreateDirectory(Path.Combine(b.Root, "home_owner", "music"));
            // The selection table of an earlier version, keyed by account and box (one folder
            // each), with a row of another account.
            string db = DBHelper.Instance.getSyncAgentDBPath();
            DBHelper.Instance.createSqliteDB(db);
            DBHelper.Instance.createSqliteTable(db, "DROP TABLE IF EXISTS selectsync");
            DBHelper.Instance.createSqliteTable(db, "CREATE TABLE selectsync (Email TEXT, Uuid TEXT, Folder TEXT, primary key (Email , Uuid))");
            SyncAgentDB.set_select_sync("bob@example.com", "BOXUUID3", "\\a");

            // As syncFolderPageViewModel.getRootFolders lists the root and makes its nodes, and
            // storeMultiSelectSyncPath stores the chosen ones.
            JObject root = Call(cb => ZendafenAPI.zendafenLoadMetadata(b.Info, b.Info.getRootFolder(), false, 0, 0, 1, false, false, cb));
            List<syncFolderItem> nodes = root["list"].Select(o => syncFolderItem.factoryViaMedata((JObject)o, b.Info.uuid, false)).Where(f => f != null && (f.Name == "docs" || f.Name == "music")).ToList();
            nodes.ForEach(f => f.IsSelected = true);
            SyncAgentDB.delete_select_sync(serverInfoManager.instance.login_email, b.Info.uuid);
            SyncAgentDB.get_old_selectsync_schema();
            SyncAgentDB.set_multi_select_sync(nodes.SelectMany(f => f.getSelectedList()).ToList());

            // The page and the agent read them back under the e-mail as signed in and the full
            // uuid; the other account's row is kept.
            Assert.Equal(new[] { "\\docs", "\\music" }, SyncAgentDB.get_multi_select_sync(serverInfoManager.instance.login_email, b.Info.uuid).Select(f => f.Folder).OrderBy(f => f));
            Assert.Equal(new[] { "\\a" }, SyncAgentDB.get_select_sync("bob@example.com", "BOXUUID3"));
        }

        [Fact]
        public void SyncAgentListsAChosenFolderAndDropsOneGoneFromTheBox()
        {
            Directory.CreateDirectory(Path.Combine(b.Root, "home_owner", "pics"));
            File.WriteAllText(Path.Combine(b.Root, "home_owner", "pics", "a.jpg"), "a");
            serverInfoManager.instance.login_password = "pw-1";
            SyncAgent.instance.remove_select_folder_list.Clear();

            List<JObject> pages = SyncAgent.instance.SyncUtilComm.zendafenLoadMetadata("\\pics", b.Info);
            Assert.Equal("a.jpg", pages.Single()["list"].Single().GetValue("n", ""));
            Assert.Empty(SyncAgent.instance.SyncUtilComm.zendafenLoadMetadata("\\gone", b.Info));
            Assert.Equal(new[] { "\\gone" }, SyncAgent.instance.remove_select_folder_list);
        }

        [Fact]
        public void MountDialogListsTheModel2BoxesAndKeepsTheMountChoice()
        {
            var gen1 = new FCInfo { uuid = "PREFSGEN1BOX0001", modelID = 1 };
            serverInfoManager.instance.updateServerInfo(new KeyValuePair<string, FCInfo>(gen1.uuid, gen1));
            var dialog = new mountStatusDialogViewModel();
            MountItem den = dialog.mountlist.Single();
            Assert.Equal(b.Info.uuid, den.uuid);
            Assert.False(den.Mount);
            Assert.NotEqual("", den.drive);

            dialog.mountIt(den.uuid);
            MountItem kept = new mountStatusDialogViewModel().mountlist.Single();
            Assert.True(kept.Mount);
            Assert.Equal(den.drive, kept.drive);
            dialog.unmountIt(den.uuid);
            Assert.False(new mountStatusDialogViewModel().mountlist.Single().Mount);
        }
    }
}
