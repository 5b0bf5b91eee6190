using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using CommonClass;
using Newtonsoft.Json.Linq;
using SyvoTra.Model;
using SyvoTra.Model.baseModel;
using SyvoTra.Module.DownloadMgr;
using SyvoTra.Module.UploadMgr;
using SyvoTra.Module.httpAPI;
using SyvoTra.ViewModel;
using Xunit;

namespace SyvoTra.Tests
{
    /// <summary>
    /// Folders shared with a member, a refused favourite and the notification rows, read from the
    /// stand-in box (model 2) by the client's own classes where they load here.
    /// </summary>
    public class SharesAndNotificationsTests : IClassFixture<HttpApiTests.StandIn>, IDisposable
    {
        const string Uid = "SHARESNOTICES0000001";
        readonly HttpApiTests.StandIn s;
        readonly FCInfo owner;
        readonly string local;

        static SharesAndNotificationsTests()
        {
            if (Environment.GetEnvironmentVariable("SYVOTRA_DATA_FOLDER") == null)
            {
                Environment.SetEnvironmentVariable("SYVOTRA_DATA_FOLDER", Path.Combine(Path.GetTempPath(), "syvotra-tests-" + Guid.NewGuid().ToString("N")));
            }
        }

        public SharesAndNotificationsTests(HttpApiTests.StandIn standIn)
        {
            s = standIn;
            owner = s.Info.shallowCopy();
            owner.uuid = Uid;
            owner.deviceAlias = "Den";
            local = Path.Combine(Path.GetTempPath(), "syvotra-shares-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(local);
            SignIn(owner, HttpApiTests.OwnerEmail);
        }

        public void Dispose()
        {
            serverInfoManager.instance.removeAllServerInfo();
            Directory.Delete(local, true);
        }

        /// <summary>The box as the sign-in leaves it: the active one, named by its uid.</summary>
        static void SignIn(FCInfo info, string email)
        {
            serverInfoManager.instance.removeAllServerInfo();
            serverInfoManager.instance.updateServerInfo(new KeyValuePair<string, FCInfo>(Uid, info));
            serverInfoManager.instance.activeUID = Uid;
            serverInfoManager.instance.login_email = email;
        }

        static Tuple<JObject, HttpResponseHeaders> CallFull(Action<httpBaseRequest.requestHandler> start)
        {
            var done = new TaskCompletionSource<Tuple<JObject, HttpResponseHeaders>>();
            start((jObj, headers, wcHeaders) => done.TrySetResult(Tuple.Create(jObj, headers)));
            Assert.True(done.Task.Wait(TimeSpan.FromSeconds(60)), "no callback");
            return done.Task.Result;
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

        string Box(string devicePath)
        {
            return Path.Combine(s.Root, devicePath.TrimStart('/'));
        }

        /// <summary>A folder of the owner with a.txt in it; returns its name.</summary>
        string Folder(string prefix)
        {
            string name = prefix + "-" + Guid.NewGuid().ToString("N").Substring(0, 6);
            Directory.CreateDirectory(Box("/home_owner/" + name));
            File.WriteAllText(Box("/home_owner/" + name + "/a.txt"), "aa");
            return name;
        }

        [Fact]
        public void SharedWithMeShowsTheFolderByNameAndReachesItsFiles()
        {
            string name = Folder("trip"), dev = "/home_owner/" + name;
            Directory.CreateDirectory(Box(dev + "/sub"));
            File.WriteAllText(Box(dev + "/sub/b.txt"), "bbb");
            Assert.Equal(0, HttpApiTests.Call(cb => ZendafenAPI.shareFile(dev, "member", true, owner, cb)).GetValue("rtn", -1));

            FCInfo member = owner.shallowCopy();
            member.username = "member";
            member.password = "pw-m";
            member.zendafenToken = HttpApiTests.Call(cb => ZendafenAPI.getAccessToken(member, "tests", "tests", cb)).GetValue("token", "");
            SignIn(member, HttpApiTests.MemberEmail);

            // filesPageViewModel at the share root: the manager's folders, one row each.
            var loaded = new TaskCompletionSource<bool>();
            memberSharedDataManager.DataUpdatedEvent handler = () => loaded.TrySetResult(true);
            memberSharedDataManager.Instance.DataUpdatedEventHandler += handler;
            memberSharedDataManager.Instance.updateData(Uid);
            Assert.True(loaded.Task.Wait(TimeSpan.FromSeconds(30)), "no update");
            memberSharedDataManager.Instance.DataUpdatedEventHandler -= handler;
            FileItem row = FileItem.FileItemByShareFolderItem(memberSharedDataManager.Instance.shareToMeFolderList.Single(f => f.FullPath == dev));
            Assert.Equal(name, row.Name);
            Assert.True(row.canWrite);

            // Opened and downloaded (downloadCmdImpl), the row is listed and fetched under its own path.
            var download = new DownloaderGUIItem(Uid, row.FolderPath, row.Name, local, true, 0, "", "0", "");
            DownloadManager.Instance.addDownlodGUIItem(download);
            WaitFor(() => download.Status == DownloaderGUIItem.DownloadStatus.FINISHED || download.Status == DownloaderGUIItem.DownloadStatus.FAILED);
            Assert.Equal(DownloaderGUIItem.DownloadStatus.FINISHED, download.Status);
            Assert.Equal("aa", File.ReadAllText(Path.Combine(local, name, "a.txt")));
            Assert.Equal("bbb", File.ReadAllText(Path.Combine(local, name, "sub", "b.txt")));

            // A folder dropped into it (onDropItems) is made in the owner's folder.
            Directory.CreateDirectory(Path.Combine(local, "up"));
            var upload = new UploaderGUIItem(Uid, Path.Combine(local, "up"), "up", row.FullPath, true, 0);
            UploadManager.Instance.addUplodGUIItem(upload, true);
            WaitFor(() => Directory.Exists(Box(dev + "/up")));
        }

        [Fact]
        public void ARefusedFavouriteReadsAsFailed()
        {
            // filesPageViewModel.favoriteOperation judges the reply by X-Status-Code (the other
            // pages by rtn); a file gone from the box cannot become a favourite.
            var added = CallFull(cb => FileCruiserAPI.addFavorite("/home_owner/gone.txt", owner, cb));
            string code = string.Concat(added.Item2.GetValues("X-Status-Code"));
            Assert.NotEqual("OK", code);
            Assert.NotEqual("Created", code);
            Assert.NotEqual(0, added.Item1.GetValue("rtn", -1));

            // Nor can a file that is not a favourite stop being one.
            string name = Folder("plain");
            var removed = CallFull(cb => FileCruiserAPI.removeFavorite("/home_owner/" + name + "/a.txt", "", owner, cb));
            code = string.Concat(removed.Item2.GetValues("X-Status-Code"));
            Assert.NotEqual("OK", code);
            Assert.NotEqual("NoContent", code);
        }

        [Fact]
        public void NotificationRowsTellSharesAndCommentsAndDeleteComments()
        {
            string name = Folder("notes"), dev = "/home_owner/" + name;
            Assert.Equal(0, HttpApiTests.Call(cb => ZendafenAPI.shareFile(dev, "member", false, owner, cb)).GetValue("rtn", -1));
            Assert.Equal(0, HttpApiTests.Call(cb => FileCruiserAPI.addComment(dev + "/a.txt", "nice " + name, owner, cb)).GetValue("rtn", -1));
            string album = "Album " + name;
            string aid = HttpApiTests.Call(cb => ZendafenAPI.addAlbum(owner, "", "", "9", album, cb)).GetValue("album_id", "");
            Assert.Equal(0, HttpApiTests.Call(cb => ZendafenAPI.ShareAlbum(owner, aid, "member", false, cb)).GetValue("rtn", -1));
            Assert.Equal(0, HttpApiTests.Call(cb => ZendafenAPI.addAlbumComment(owner, aid, "lovely " + name, cb)).GetValue("rtn", -1));

            // The page's rows, as showNotification makes them from the box's events.
            var rows = HttpApiTests.Call(cb => ZendafenAPI.getEventListNotify(owner, cb))["event"]
                .Select(e => new notificationPageViewModel.EventItem((JObject)e, 2, Uid)).ToList();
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
            Assert.Equal(0, HttpApiTests.Call(cb => ZendafenAPI.delEventMsgByID(owner, "comment_uid", comment.MsgNum.ToString(), cb)).GetValue("rtn", -1));
            Assert.Equal(0, HttpApiTests.Call(cb => ZendafenAPI.delAlbumMsgByID(owner, albumComment.AlbumId.ToString(), albumComment.MsgNum.ToString(), cb)).GetValue("rtn", -1));
            Func<IEnumerable<string>> texts = () => HttpApiTests.Call(cb => ZendafenAPI.getEventListNotify(owner, cb))["event"].Select(e => e.GetValue("log_msg", ""));
            Assert.DoesNotContain(texts(), t => t.EndsWith("nice " + name) || t.EndsWith("lovely " + name));
            Assert.Contains(texts(), t => t.EndsWith(") " + name));
        }
    }
}
