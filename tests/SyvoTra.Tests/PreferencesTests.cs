using System;
using System.Collections.Generic;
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
using static SyvoTra.Tests.HttpApiTests;

namespace SyvoTra.Tests
{
    /// <summary>
    /// The preferences jobs below their WPF pages, against a stand-in box and cloud of this class
    /// (a new firmware on offer, a folder for the USB drive): the page models and managers that load
    /// here (mirror pages 1 and 2, USB backup and restore, the mount dialog, NotificaitonMgr,
    /// SysStatusMgr, SyncAgent, the notification rows), else the calls as the pages make them. The
    /// sync agent's passes and the mount list of two new boxes run against the stand-in box of
    /// HttpApiTests under a box of their own.
    /// </summary>
    public class PreferencesTests : IClassFixture<PreferencesTests.Box>, IClassFixture<HttpApiTests.StandIn>
    {
        const string Owner = "owner@example.com";

        public class Box : IDisposable
        {
            public Server Server;
            public string Root, Usb;
            public FCInfo Info;
            readonly AccountTests.TrustedCertificate cert = new AccountTests.TrustedCertificate();

            public Box()
            {
                Root = Path.Combine(Path.GetTempPath(), "syvotra-prefs-" + Guid.NewGuid().ToString("N"));
                Usb = Path.Combine(Root, "stick");
                var options = new ServerOptions { Root = Root, Log = null, UsbFolder = Usb, NewFirmware = "0.02.0009.00", CertPath = cert.Path, CertPassword = "tests" };
                options.Accounts.Add(new KeyValuePair<string, string>(Owner, "pw-1"));
                options.Accounts.Add(new KeyValuePair<string, string>("member@example.com", "pw-m"));
                Server = Server.Start(options);
                Info = new FCInfo { uuid = "PREFSBOX00000001", hostname = "127.0.0.1", zendafenPort = Server.BoxPort, webport = Server.WebPort, modelID = 2,
                    username = "owner", password = "pw-1", ownerId = Owner, deviceAlias = "Den", deviceVer = "0.02.0001.11" };
                Info.zendafenToken = Call(cb => ZendafenAPI.getAccessToken(Info, "tests", "tests", cb)).GetValue("token", "");
            }

            public void Dispose()
            {
                cert.Dispose();
                Server.Dispose();
                Directory.Delete(Root, true);
            }
        }

        readonly Box b;
        readonly HttpApiTests.StandIn s;
        static bool agentStarted;

        public PreferencesTests(Box box, HttpApiTests.StandIn standIn)
        {
            b = box;
            s = standIn;
            // The cloud of this class, and its box as the signed-in account's active one.
            UseSettings("PubAPIBaseUrl", "https://127.0.0.1:" + b.Server.CloudPort);
            serverInfoManager.instance.removeAllServerInfo();
            serverInfoManager.instance.updateServerInfo(new KeyValuePair<string, FCInfo>(b.Info.uuid, b.Info));
            serverInfoManager.instance.activeUID = b.Info.uuid;
            serverInfoManager.instance.login_email = "Owner@Example.com";
        }

        static void Reached(Task task)
        {
            Assert.True(task.Wait(TimeSpan.FromSeconds(60)), "not reached in time");
        }

        /// <summary>The stand-in box of HttpApiTests as the signed-in account's active one, connected.</summary>
        FCInfo SyncBox()
        {
            FCInfo box = ActiveBox(s.Info, "SYNCBOX000000001");
            box.deviceAlias = "Attic";
            box.accessible = true;
            serverInfoManager.instance.login_password = "pw-1";
            return box;
        }

        void Pass()
        {
            var done = new TaskCompletionSource<bool>();
            SyncAgent.trayIconEvent synced = st => { if (st == SyncAgent.SyncStatus.synced) done.TrySetResult(true); };
            SyncAgent.instance.trayIconEventHanlder += synced;
            if (!agentStarted)
            {
                SyncAgent.instance.init();
                agentStarted = true;
            }
            SyncAgent.instance.sync();
            Assert.True(done.Task.Wait(TimeSpan.FromSeconds(60)), "no pass");
            SyncAgent.instance.trayIconEventHanlder -= synced;
        }

        [Fact]
        public void HubAsksTheBoxForItsState()
        {
            SysStatusMgr.instance.getSysStatus();
            WaitFor(() => SysStatusMgr.instance.sysStatus != null);
            Assert.Equal(SysStatusType.NORMAL, SysStatusMgr.instance.sysStatus.Type);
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
        public void MirrorWizardEncodesTheTypedSerialAndMailsTheOwnerTheCode()
        {
            // Page 1: the typed serial number goes out encrypted with the owner's password.
            var page1 = new mirrorPage1ViewModel();
            page1.initUnclaimFCInfo();
            Assert.Equal("SN0000000042", ClaimDeviceUtil.decrypt_conn(page1.encodeSN("SN0000000042"), "pw-1"));

            // Page 2 sends the owner the code, then opens page 3.
            var page2 = new mirrorPage2ViewModel { unclaimFCInfo = page1.unclaimFCInfo };
            var page3 = new TaskCompletionSource<bool>();
            page2.navMirrorPage3EventHandler += () => page3.TrySetResult(true);
            page2.cmdNextPage.Execute(null);
            Reached(page3.Task);
            Assert.NotEqual("", b.Server.LastCode(Owner));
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
            WaitFor(() =>
            {
                again.getUSBTaskSchedule(ZendafenAPI.USB_SCHEDULE_ACT_BACKUP);
                Thread.Sleep(200);
                return again.DailyBk && again.DailyTimeIndex == 3;
            });

            int progressPages = 0;
            page1.navUsbBkRes2ProgressEventHandler += () => progressPages++;
            page1.performUSBBackup();
            WaitFor(() => progressPages == 1);
            var progress = new usbBkResPage2ProgressViewModel();
            var done = new TaskCompletionSource<bool>();
            progress.navUsbBkRes3EventHandler += () => done.TrySetResult(true);
            progress.activateProgressTimer();
            Reached(done.Task);
            Assert.False(progress.isRestore);

            // A new visit for the restore: the drive's backups, the first picked, enable Start.
            File.Delete(Path.Combine(b.Root, "home_owner", "kept.txt"));
            var restore = new usbBkResPage1ViewModel();
            restore.navUsbBkRes2ProgressEventHandler += () => progressPages++;
            restore.getUSBRestoreList();
            WaitFor(() => restore.StartEnable);
            Assert.Equal(0, restore.SelectedRestoreIndex);
            restore.performUSBRestore();
            WaitFor(() => progressPages == 2);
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
            WaitFor(() => noUsb == 1 && failed == 1);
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
        public void NotificationRowsTellSharesAndCommentsAndDeleteComments()
        {
            string name = "notes", dev = "/home_owner/" + name;
            Directory.CreateDirectory(Path.Combine(b.Root, "home_owner", name));
            File.WriteAllText(Path.Combine(b.Root, "home_owner", name, "a.txt"), "aa");
            Assert.Equal(0, Call(cb => ZendafenAPI.shareFile(dev, "member", false, b.Info, cb)).GetValue("rtn", -1));
            Assert.Equal(0, Call(cb => FileCruiserAPI.addComment(dev + "/a.txt", "nice " + name, b.Info, cb)).GetValue("rtn", -1));
            string album = "Album " + name;
            string aid = Call(cb => ZendafenAPI.addAlbum(b.Info, "", "", "9", album, cb)).GetValue("album_id", "");
            Assert.Equal(0, Call(cb => ZendafenAPI.ShareAlbum(b.Info, aid, "member", false, cb)).GetValue("rtn", -1));
            Assert.Equal(0, Call(cb => ZendafenAPI.addAlbumComment(b.Info, aid, "lovely " + name, cb)).GetValue("rtn", -1));
            // The rows name albums as the active box's shared albums were last read (not another box's).
            var before = sharedAlbumManager.Instance.albumIdToSharedAlbumDic;
            sharedAlbumManager.Instance.updateData();
            WaitFor(() => sharedAlbumManager.Instance.albumIdToSharedAlbumDic != before);

            // The page's rows, as showNotification makes them from the box's events.
            var rows = Call(cb => ZendafenAPI.getEventListNotify(b.Info, cb))["event"]
                .Select(e => new notificationPageViewModel.EventItem((JObject)e, 2, b.Info.uuid)).ToList();
            var share = rows.Single(r => r.LogMsg.Contains("/shared/" + name));
            Assert.Equal("Visible", share.RightBtnAvailable);
            var comment = rows.Single(r => r.LogLvl == "(Comment)" && r.LogMsg.Contains("Den/" + name + "/a.txt"));
            var albumShare = rows.Single(r => r.LogLvl == "(Share) " && r.LogMsg.Contains(album));
            Assert.Equal("Visible", albumShare.RightBtnAvailable);
            var albumComment = rows.Single(r => r.LogLvl == "(ALBUM_Comment)" && r.LogMsg.Contains(album));

            // Open goes to the shared folder; a comment row opens its file.
            var vm = new notificationPageViewModel();
            var opened = new List<notificationPageViewModel.EventItem>();
            vm.navSharedEventHandler += e => opened.Add(e);
            vm.navFilesEventHandler += e => opened.Add(e);
            vm.checkBtnTriggered(share);
            vm.eventItemTriggered(comment);
            Assert.Equal(new[] { share, comment }, opened);

            // Both comments are deleted by the ids the rows hold, with the calls deleteEvent makes
            // (its answer goes on to the WPF dispatcher).
            Assert.Equal(0, Call(cb => ZendafenAPI.delEventMsgByID(b.Info, "comment_uid", comment.MsgNum.ToString(), cb)).GetValue("rtn", -1));
            Assert.Equal(0, Call(cb => ZendafenAPI.delAlbumMsgByID(b.Info, albumComment.AlbumId.ToString(), albumComment.MsgNum.ToString(), cb)).GetValue("rtn", -1));
            Func<IEnumerable<string>> texts = () => Call(cb => ZendafenAPI.getEventListNotify(b.Info, cb))["event"].Select(e => e.GetValue("log_msg", ""));
            Assert.DoesNotContain(texts(), t => t.EndsWith("nice " + name) || t.EndsWith("lovely " + name));
            Assert.Contains(texts(), t => t.EndsWith(") " + name));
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
        public void SyncPassCarriesChangesBothWaysThroughARenameAndAConflict()
        {
            FCInfo box = SyncBox();
            string remote = Path.Combine(s.Root, "home_owner", "synced");
            string local = Path.Combine(s.Root, "syncfolder", "Attic", "synced");
            Directory.CreateDirectory(remote);
            foreach (string name in new[] { "kept.txt", "local.txt", "gone.txt", "both.txt" })
            {
                File.WriteAllText(Path.Combine(remote, name), name);
            }
            SyncAgentDB.set_local_syncfolder(Path.Combine(s.Root, "syncfolder"));
            SyncAgentDB.delete_select_sync(HttpApiTests.OwnerEmail, box.uuid);
            SyncAgentDB.set_select_sync(HttpApiTests.OwnerEmail, box.uuid, "\\synced");
            object dblock = new object();
            try
            {
                Pass();
                Assert.Equal("gone.txt", File.ReadAllText(Path.Combine(local, "gone.txt")));

                // A file made here (its time between two seconds), one deleted here and one deleted on the box.
                DateTime made = new DateTime(2024, 1, 1, 0, 0, 0, 500, DateTimeKind.Utc);
                File.WriteAllText(Path.Combine(local, "new.txt"), "new");
                File.SetLastWriteTimeUtc(Path.Combine(local, "new.txt"), made);
                File.Delete(Path.Combine(local, "local.txt"));
                File.Delete(Path.Combine(remote, "gone.txt"));
                Pass();
                Assert.False(File.Exists(Path.Combine(remote, "local.txt")));
                Assert.False(File.Exists(Path.Combine(local, "local.txt")));
                Assert.True(File.Exists(Path.Combine(local, "kept.txt")) && File.Exists(Path.Combine(remote, "kept.txt")));
                List<string> failed = SyncAgent.instance.SyncUtilComm.read_db_content(ref dblock, "failed", box);
                if (!OperatingSystem.IsWindows())
                {
                    // The upload reads the file with AlphaFS and the Recycle Bin is the Windows
                    // shell's: both fail here and are kept for the next pass.
                    Assert.Contains(failed, l => l.StartsWith("up|\\synced\\new.txt|"));
                    Assert.Contains(failed, l => l.StartsWith("dell|\\synced\\gone.txt|"));
                    // The next pass tries the deletion again rather than taking the file for a new one.
                    Pass();
                    Assert.Contains(SyncAgent.instance.SyncUtilComm.read_db_content(ref dblock, "failed", box), l => l.StartsWith("dell|\\synced\\gone.txt|"));
                    // What the Recycle Bin and the upload do there (the box keeps the file's time).
                    File.Delete(Path.Combine(local, "gone.txt"));
                    File.Copy(Path.Combine(local, "new.txt"), Path.Combine(remote, "new.txt"));
                    File.SetLastWriteTimeUtc(Path.Combine(remote, "new.txt"), made);
                    Pass();
                }
                Assert.Equal("new", File.ReadAllText(Path.Combine(remote, "new.txt")));
                Assert.False(File.Exists(Path.Combine(local, "gone.txt")) || File.Exists(Path.Combine(remote, "gone.txt")));
                Assert.Empty(SyncAgent.instance.SyncUtilComm.read_db_content(ref dblock, "failed", box));

                // A pass with no change moves nothing: the uploaded file does not come down again.
                Pass();
                Assert.Equal(made, File.GetLastWriteTimeUtc(Path.Combine(local, "new.txt")));
                Assert.Empty(SyncAgent.instance.SyncUtilComm.read_db_content(ref dblock, "failed", box));

                // The box renamed elsewhere to the name of a folder of the user's: its old folder is
                // not taken over, and nothing is deleted on either side.
                box.deviceAlias = "Loft";
                Directory.CreateDirectory(Path.Combine(s.Root, "syncfolder", "Loft"));
                Pass();
                Assert.Equal(new[] { "both.txt", "kept.txt", "new.txt" }, Directory.GetFiles(remote).Select(Path.GetFileName).OrderBy(n => n));
                Assert.Equal(new[] { "both.txt", "kept.txt", "new.txt" }, Directory.GetFiles(local).Select(Path.GetFileName).OrderBy(n => n));
                Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(s.Root, "syncfolder", "Loft")));

                // That folder gone, the next pass takes the old one over; the uploaded file edited
                // here, a file changed on both sides.
                Directory.Delete(Path.Combine(s.Root, "syncfolder", "Loft"));
                File.WriteAllText(Path.Combine(local, "new.txt"), "edited");
                File.WriteAllText(Path.Combine(local, "both.txt"), "mine");
                File.WriteAllText(Path.Combine(remote, "both.txt"), "theirs");
                Pass();
                local = Path.Combine(s.Root, "syncfolder", "Loft", "synced");
                Assert.Equal("kept.txt", File.ReadAllText(Path.Combine(remote, "kept.txt")));
                Assert.Equal("kept.txt", File.ReadAllText(Path.Combine(local, "kept.txt")));
                Assert.False(Directory.Exists(Path.Combine(s.Root, "syncfolder", "Attic")));
                Assert.Equal("theirs", File.ReadAllText(Path.Combine(local, "both.txt")));
                Assert.Equal("theirs", File.ReadAllText(Path.Combine(remote, "both.txt")));
                Assert.Equal("mine", File.ReadAllText(Path.Combine(local, "both(conflict-1).txt")));
                Assert.Equal("edited", File.ReadAllText(Path.Combine(local, "new.txt")));
                if (OperatingSystem.IsWindows())
                {
                    Assert.Equal("edited", File.ReadAllText(Path.Combine(remote, "new.txt")));
                    Assert.Equal("mine", File.ReadAllText(Path.Combine(remote, "both(conflict-1).txt")));
                }
                else
                {
                    Assert.Equal("new", File.ReadAllText(Path.Combine(remote, "new.txt")));
                    failed = SyncAgent.instance.SyncUtilComm.read_db_content(ref dblock, "failed", box);
                    Assert.Equal(2, failed.Count);
                    Assert.Contains(failed, l => l.StartsWith("up|\\synced\\new.txt|"));
                    Assert.Contains(failed, l => l.StartsWith("up|\\synced\\both(conflict-1).txt|"));
                }
            }
            finally
            {
                SyncAgent.instance.pause();
                SyncAgentDB.delete_select_sync(HttpApiTests.OwnerEmail, box.uuid);
            }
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

        [Fact]
        public void MountListGivesTwoNewBoxesTwoLetters()
        {
            SyncBox();
            var second = new FCInfo { uuid = "SYNCBOX000000002", deviceAlias = "Cellar", modelID = 2, webdavPort = 5006 };
            serverInfoManager.instance.updateServerInfo(new KeyValuePair<string, FCInfo>(second.uuid, second));
            List<MountItem> list = new mountStatusDialogViewModel().mountlist.ToList();
            Assert.Equal(2, list.Count);
            Assert.All(list, m => Assert.Matches("^[D-Z]:$", m.drive));
            Assert.NotEqual(list[0].drive, list[1].drive);
        }
    }
}
