using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommonClass;
using SyvoTra.Model;
using SyvoTra.Module.SyncAgent;
using SyvoTra.ViewModel;
using SyvoTra.ViewModel.dialog;
using Xunit;

namespace SyvoTra.Tests
{
    /// <summary>
    /// The sync agent's passes against the stand-in box, and the mount dialog's list of two boxes.
    /// </summary>
    public class SyncAndMountTests : IClassFixture<HttpApiTests.StandIn>
    {
        readonly HttpApiTests.StandIn s;
        readonly FCInfo box;
        static bool agentStarted;

        static SyncAndMountTests()
        {
            if (Environment.GetEnvironmentVariable("SYVOTRA_DATA_FOLDER") == null)
            {
                Environment.SetEnvironmentVariable("SYVOTRA_DATA_FOLDER", Path.Combine(Path.GetTempPath(), "syvotra-tests-" + Guid.NewGuid().ToString("N")));
            }
        }

        public SyncAndMountTests(HttpApiTests.StandIn standIn)
        {
            s = standIn;
            box = s.Info.shallowCopy();
            box.uuid = "SYNCBOX000000001";
            box.deviceAlias = "Attic";
            box.accessible = true;
            serverInfoManager.instance.removeAllServerInfo();
            serverInfoManager.instance.updateServerInfo(new KeyValuePair<string, FCInfo>(box.uuid, box));
            serverInfoManager.instance.activeUID = box.uuid;
            serverInfoManager.instance.login_email = HttpApiTests.OwnerEmail;
            serverInfoManager.instance.login_password = "pw-1";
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
        public void SyncPassCarriesNewFilesAndDeletionsBothWays()
        {
            string remote = Path.Combine(s.Root, "home_owner", "synced");
            string local = Path.Combine(s.Root, "syncfolder", "Attic", "synced");
            Directory.CreateDirectory(remote);
            foreach (string name in new[] { "kept.txt", "local.txt", "gone.txt" })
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

                // A file made here, one deleted here and one deleted on the box.
                File.WriteAllText(Path.Combine(local, "new.txt"), "new");
                File.Delete(Path.Combine(local, "local.txt"));
                File.Delete(Path.Combine(remote, "gone.txt"));
                Pass();
                Assert.False(File.Exists(Path.Combine(remote, "local.txt")));
                Assert.False(File.Exists(Path.Combine(local, "local.txt")));
                Assert.True(File.Exists(Path.Combine(local, "kept.txt")) && File.Exists(Path.Combine(remote, "kept.txt")));
                List<string> failed = SyncAgent.instance.SyncUtilComm.read_db_content(ref dblock, "failed", box);
                if (OperatingSystem.IsWindows())
                {
                    Assert.Equal("new", File.ReadAllText(Path.Combine(remote, "new.txt")));
                    Assert.False(File.Exists(Path.Combine(local, "gone.txt")));
                    Assert.Empty(failed);
                }
                else
                {
                    // The upload reads the file with AlphaFS and the Recycle Bin is the Windows
                    // shell's: both fail here and are kept for the next pass.
                    Assert.Contains(failed, l => l.StartsWith("up|\\synced\\new.txt|"));
                    Assert.Contains(failed, l => l.StartsWith("dell|\\synced\\gone.txt|"));
                    Assert.Single(SyncAgent.instance.SyncUtilComm.read_db_content(ref dblock, "up", box));
                    // The next pass tries the deletion again rather than taking the file for a new one.
                    Pass();
                    Assert.False(File.Exists(Path.Combine(remote, "gone.txt")));
                    Assert.Contains(SyncAgent.instance.SyncUtilComm.read_db_content(ref dblock, "failed", box), l => l.StartsWith("dell|\\synced\\gone.txt|"));
                }
            }
            finally
            {
                SyncAgent.instance.pause();
                SyncAgentDB.delete_select_sync(HttpApiTests.OwnerEmail, box.uuid);
            }
        }

        [Fact]
        public void RestoreListEnablesStartForAStickWithABackup()
        {
            // As the page asks it for a read-only stick, where only the list enables Start.
            Directory.CreateDirectory(Path.Combine(s.Root, ".standin", "usb", "backup", "20240101"));
            var page1 = new usbBkResPage1ViewModel();
            var enabled = new TaskCompletionSource<bool>();
            page1.PropertyChanged += (o, e) => { if (e.PropertyName == "StartEnable" && page1.StartEnable) enabled.TrySetResult(true); };
            page1.getUSBRestoreList();
            Assert.True(enabled.Task.Wait(TimeSpan.FromSeconds(60)), "Start not enabled");
            Assert.Equal(new[] { "20240101" }, page1.RestoreList);
        }

        [Fact]
        public void MountListGivesTwoNewBoxesTwoLetters()
        {
            var second = new FCInfo { uuid = "SYNCBOX000000002", deviceAlias = "Cellar", modelID = 2, webdavPort = 5006 };
            serverInfoManager.instance.updateServerInfo(new KeyValuePair<string, FCInfo>(second.uuid, second));
            List<MountItem> list = new mountStatusDialogViewModel().mountlist.ToList();
            Assert.Equal(2, list.Count);
            Assert.All(list, m => Assert.Matches("^[D-Z]:$", m.drive));
            Assert.NotEqual(list[0].drive, list[1].drive);
        }
    }
}
