using System;
using System.IO;
using System.Threading;
using CommonClass;
using SyvoTra.Model;
using SyvoTra.Module.DataBase;
using SyvoTra.Module.DownloadMgr;
using Xunit;

namespace SyvoTra.Tests
{
    /// <summary>
    /// The files page's transfers below its WPF view model: the download queue (DownloaderGUIItem,
    /// DownloadManager), against the stand-in box of HttpApiTests.
    /// </summary>
    public class FilesTests : IClassFixture<HttpApiTests.StandIn>, IDisposable
    {
        readonly HttpApiTests.StandIn s;
        readonly FCInfo box;
        readonly string local;

        static FilesTests()
        {
            if (Environment.GetEnvironmentVariable("SYVOTRA_DATA_FOLDER") == null)
            {
                Environment.SetEnvironmentVariable("SYVOTRA_DATA_FOLDER", Path.Combine(Path.GetTempPath(), "syvotra-tests-" + Guid.NewGuid().ToString("N")));
            }
        }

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

        static void WaitFor(Func<bool> done)
        {
            DateTime end = DateTime.Now.AddSeconds(60);
            while (!done() && DateTime.Now < end)
            {
                Thread.Sleep(100);
            }
            Assert.True(done(), "timed out");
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
            DownloadManager.flushItemsToDB(null);
            string db = DBHelper.Instance.getDownloadDBPath(SyvoTra.Helpers.Utilities.getMd5tring(HttpApiTests.OwnerEmail));
            var rows = DBHelper.Instance.GetDataTable(db, "SELECT Status FROM DownloadGuiItem WHERE ItemUID='" + item.ItemUID + "'");
            Assert.Equal(5L, Convert.ToInt64(rows.Rows[0]["Status"]));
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
    }
}
