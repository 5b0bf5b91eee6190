using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using CommonClass;
using Newtonsoft.Json.Linq;
using SyvoTra.Model;
using SyvoTra.Model.baseModel;
using SyvoTra.Module.DataBase;
using SyvoTra.Module.DownloadMgr;
using SyvoTra.Module.FileOpMgr;
using SyvoTra.Module.NotificationMgr;
using SyvoTra.Module.UploadMgr;
using SyvoTra.Module.httpAPI;
using Xunit;
using static SyvoTra.Tests.HttpApiTests;

namespace SyvoTra.Tests
{
    /// <summary>
    /// The files page's jobs below its WPF view model, against the stand-in box of HttpApiTests: the
    /// download queue (DownloaderGUIItem, DownloadManager, also to the USB drive), the upload runner
    /// (UploaderGUIItem, UploadManager), the file-operation queue (FileOpMgr), and the calls the
    /// view model makes for recent and search.
    /// </summary>
    public class FilesTests : IClassFixture<HttpApiTests.StandIn>, IDisposable
    {
        readonly HttpApiTests.StandIn s;
        readonly FCInfo box;
        readonly string local;

        public FilesTests(HttpApiTests.StandIn standIn)
        {
            s = standIn;
            // The box as the sign-in leaves it: known by its uuid and active.
            box = s.Info.shallowCopy();
            box.uuid = "STANDINBOX0000000001";
            serverInfoManager.instance.ActiveServer = box;
            serverInfoManager.instance.login_email = HttpApiTests.OwnerEmail;
            local = Path.Combine(Path.GetTempPath(), "syvotra-files-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(local);
        }

        public void Dispose()
        {
            serverInfoManager.instance.ActiveServer = null;
            serverInfoManager.instance.removeAllServerInfo();
            Directory.Delete(local, true);
        }

        string Box(string devicePath)
        {
            return Path.Combine(s.Root, devicePath.TrimStart('/'));
        }

        string Usb
        {
            get { return Path.Combine(s.Root, ".standin", "usb"); }
        }

        [Fact]
        public void DownloadsAFolderWithItsSubfoldersAndStoresTheRow()
        {
            Directory.CreateDirectory(Box("/home_owner/dl/sub"));
            File.WriteAllText(Box("/home_owner/dl/a.txt"), "aa");
            File.WriteAllText(Box("/home_owner/dl/sub/b.txt"), "bbb");

            // filesPageViewModel.downloadCmdImpl: one row per selected item.
            var item = new DownloaderGUIItem(box.uuid, "/home_owner", "dl", local, true, 0, "", "0", "");
            DownloadManager.Instance.addDownlodGUIItem(item);
            WaitFor(() => item.Status == DownloaderGUIItem.DownloadStatus.FINISHED);

            Assert.Equal("aa", File.ReadAllText(Path.Combine(local, "dl", "a.txt")));
            Assert.Equal("bbb", File.ReadAllText(Path.Combine(local, "dl", "sub", "b.txt")));
            Assert.Equal(2, item.DownloadTaskList.Count);
            Assert.Equal(5, item.DownloadedSize);

            // The queue keeps its rows in the account's download table, finished ones with status 5.
            string db = DBHelper.Instance.getDownloadDBPath(SyvoTra.Helpers.Utilities.getMd5tring(HttpApiTests.OwnerEmail));
            WaitFor(() =>
            {
                DownloadManager.flushItemsToDB(null);
                using (var conn = DBHelper.Instance.openSqliteDB(db))
                using (var cmd = new SQLiteCommand("SELECT Status FROM DownloadGuiItem WHERE ItemUID=@ItemUID", conn))
                {
                    cmd.Parameters.AddWithValue("@ItemUID", item.ItemUID);
                    return Convert.ToInt64(cmd.ExecuteScalar() ?? -1L) == 5;
                }
            });
        }

        [Fact]
        public void ADownloadOfAMissingFolderFails()
        {
            var item = new DownloaderGUIItem(box.uuid, "/home_owner", "no-such-folder", local, true, 0, "", "0");
            DownloadManager.Instance.addDownlodGUIItem(item);
            WaitFor(() => item.Status == DownloaderGUIItem.DownloadStatus.FAILED);
            Assert.Empty(item.DownloadTaskList);
        }

        [Fact]
        public void DownloadToTheUsbDriveCopiesOnTheBox()
        {
            File.WriteAllText(Box("/home_owner/tousb.txt"), "usb");
            Directory.CreateDirectory(Usb);

            // downloadtoUSBCmdImpl: one job of all selected paths, run and polled by the box.
            var item = new DownloaderGUIItem(box.uuid, "/home_owner/tousb.txt", "/USB");
            DownloadManager.Instance.addDownlodGUIItem(item);
            WaitFor(() => item.Status == DownloaderGUIItem.DownloadStatus.FINISHED || item.Status == DownloaderGUIItem.DownloadStatus.FAILED);

            Assert.Equal(DownloaderGUIItem.DownloadStatus.FINISHED, item.Status);
            Assert.Equal("usb", File.ReadAllText(Path.Combine(Usb, "tousb.txt")));
        }

        [Fact]
        public void UploadsAFolderMakingItsFoldersOnTheBox()
        {
            string src = Path.Combine(local, "up");
            // The box's reply names the folder made; a name holding "fault" is no failure.
            Directory.CreateDirectory(Path.Combine(src, "default"));
            File.WriteAllText(Path.Combine(src, "a.txt"), "a");
            File.WriteAllText(Path.Combine(src, "default", "b.txt"), "bb");
            var made = new List<string>();
            UploadManager.folderCreateEvent onFolder = path => { lock (made) made.Add(path); };
            UploadManager.Instance.folderCreateEventHandler += onFolder;
            try
            {
                // filesPageViewModel.onDropItems: a dropped folder is one row, size 0.
                var item = new UploaderGUIItem(box.uuid, src, "up", "/home_owner", true, 0);
                UploadManager.Instance.addUplodGUIItem(item, true);
                WaitFor(() => item.Status == UploaderGUIItem.UploadStatus.FINISHED || item.Status == UploaderGUIItem.UploadStatus.FAILED);

                // The folders are made on the box first, and the files page hears of each.
                Assert.Equal(new[] { "/home_owner/up", "/home_owner/up/default" }, made);
                Assert.True(Directory.Exists(Box("/home_owner/up/default")));
                Assert.Equal(new[] { "/home_owner/up/a.txt", "/home_owner/up/default/b.txt" },
                    item.UploadTaskList.Select(t => t.DestinationPath + "/" + t.FileName).OrderBy(p => p));
                Assert.Equal(3, item.FileSize);
                if (OperatingSystem.IsWindows())
                {
                    // The upload reads its files with AlphaFS, which calls Windows itself.
                    Assert.Equal(UploaderGUIItem.UploadStatus.FINISHED, item.Status);
                    Assert.Equal("a", File.ReadAllText(Box("/home_owner/up/a.txt")));
                    Assert.Equal("bb", File.ReadAllText(Box("/home_owner/up/default/b.txt")));
                    Assert.Equal(3, item.UploadedSize);
                }
            }
            finally
            {
                UploadManager.Instance.folderCreateEventHandler -= onFolder;
            }
        }

        [Fact]
        public void FileOperationsRunInTurnAndReportFailures()
        {
            Directory.CreateDirectory(Box("/home_owner/ops/to"));
            File.WriteAllText(Box("/home_owner/ops/m.txt"), "m");
            File.WriteAllText(Box("/home_owner/ops/c.txt"), "c");
            File.WriteAllText(Box("/home_owner/ops/d.txt"), "d");
            var tray = new List<string>();
            NotificaitonMgr.trayMessageEvent onTray = msg => { lock (tray) tray.Add(msg); };
            NotificaitonMgr.instance.trayMessageEventHandler += onTray;
            // Tray messages show only while the popup setting is on.
            bool popup = NotificaitonMgr.instance.isEnablePopupMsg;
            NotificaitonMgr.instance.isEnablePopupMsg = true;
            try
            {
                // moveCmdImpl, copyCmdImpl, deleteCmdImpl: "source->target" keys, queued one by one.
                FileOpMgr.instance.add_move_task("/home_owner/ops/m.txt->/home_owner/ops/to/m.txt", "movefile", "/home_owner/ops/to", new FileItem { Name = "m.txt" }, null);
                FileOpMgr.instance.add_copy_task("/home_owner/ops/c.txt->/home_owner/ops/to/c.txt", "copyfile", "/home_owner/ops/to", new FileItem { Name = "c.txt" }, null);
                FileOpMgr.instance.add_move_task("/home_owner/ops/gone.txt->/home_owner/ops/to/gone.txt", "movefile", "/home_owner/ops/to", new FileItem { Name = "gone.txt" }, null);
                FileOpMgr.instance.add_delete_task("/home_owner/ops/d.txt", "delfile", new FileItem { Name = "d.txt" }, null);
                WaitFor(() => !File.Exists(Box("/home_owner/ops/d.txt")));

                Assert.True(File.Exists(Box("/home_owner/ops/to/m.txt")));
                Assert.False(File.Exists(Box("/home_owner/ops/m.txt")));
                Assert.Equal("c", File.ReadAllText(Box("/home_owner/ops/to/c.txt")));
                Assert.True(File.Exists(Box("/home_owner/ops/c.txt")));
                // Only the move of a missing file failed, and the tray says so (other parts of the
                // program may put their own messages there meanwhile).
                string[] names = { "m.txt", "c.txt", "gone.txt", "d.txt" };
                Assert.Equal(new[] { "gone.txt " + SyvoTra.Properties.Resources.files_movefail }, tray.Where(m => names.Any(n => m.StartsWith(n + " "))));
            }
            finally
            {
                NotificaitonMgr.instance.isEnablePopupMsg = popup;
                NotificaitonMgr.instance.trayMessageEventHandler -= onTray;
            }
        }

        // The job below runs in the files view model, which cannot be made here (its constructor
        // reaches WPF): it is followed to the calls and row factories the view model makes.

        [Fact]
        public void RecentAndSearchFindTheFilesThePageLists()
        {
            Directory.CreateDirectory(Box("/home_owner/rec"));
            File.WriteAllText(Box("/home_owner/rec/needle-new.txt"), "n");

            // browseRecent: folders of recent files, each with its files.
            JObject recent = HttpApiTests.Call(cb => ZendafenAPI.zendafenRecentFiles(box, 0, 0, cb));
            Assert.Equal("ok", recent.GetValue("status", ""));
            JObject folder = recent.GetValue("recent_items").Cast<JObject>().Single(j => FileItem.FileItemByRecentResponse(j, box.uuid).FullPath == "/home_owner/rec");
            Assert.Contains(folder.GetValue("file_items"), j => FileItem.FileItemByRecentFileResponse((JObject)j, box.uuid).Name == "needle-new.txt");

            // searchCmdImpl: hits below the shown folder.
            JObject found = HttpApiTests.Call(cb => ZendafenAPI.listSearchResult(box, "all", "needle", "/home_owner", cb));
            FileItem hit = FileItem.FileItemBySearchResponse((JObject)found.GetValue("list").Single(), box.rootFolder, box.uuid, true);
            Assert.Equal("/home_owner/rec", hit.FolderPath);
            Assert.Equal("needle-new.txt", hit.Name);
        }
    }
}
