using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommonClass;
using Newtonsoft.Json.Linq;
using SyvoTra.Model;
using SyvoTra.Model.baseModel;
using SyvoTra.Module.DownloadMgr;
using SyvoTra.Module.FileOpMgr;
using SyvoTra.Module.UploadMgr;
using SyvoTra.Module.httpAPI;
using SyvoTra.ViewModel;
using SyvoTra.ViewModel.dialog;
using SyvoTra.ViewModel.functionPage;
using Xunit;
using static SyvoTra.Tests.HttpApiTests;

namespace SyvoTra.Tests
{
    /// <summary>
    /// Favourites, shares (also as the member they are shared with sees them), links, trash, revisions
    /// and the folder picker below their WPF pages, against the stand-in box (model 2): the view models
    /// where they load here, else the calls the pages make.
    /// </summary>
    public class SharingTests : IClassFixture<HttpApiTests.StandIn>
    {
        // The box's entry is kept under a uid of these tests' own: the connection manager of other
        // test classes may still refresh the stand-ins' common uid in the background.
        const string Uid = "SHARINGTESTS00000001";
        readonly HttpApiTests.StandIn s;
        readonly FCInfo info;

        public SharingTests(HttpApiTests.StandIn standIn)
        {
            s = standIn;
            info = ActiveBox(s.Info, Uid);
        }

        /// <summary>Runs start and waits until memberSharedDataManager has taken the box's reply.</summary>
        static void SharesLoaded(Action start)
        {
            var updated = new TaskCompletionSource<bool>();
            memberSharedDataManager.DataUpdatedEvent handler = () => updated.TrySetResult(true);
            memberSharedDataManager.Instance.DataUpdatedEventHandler += handler;
            start();
            Assert.True(updated.Task.Wait(TimeSpan.FromSeconds(30)), "no update");
            memberSharedDataManager.Instance.DataUpdatedEventHandler -= handler;
        }

        /// <summary>Runs start and waits until publicSharedDataManager has taken the box's reply.</summary>
        static void LinksLoaded(Action start)
        {
            var updated = new TaskCompletionSource<bool>();
            publicSharedDataManager.DataUpdatedEvent handler = () => updated.TrySetResult(true);
            publicSharedDataManager.Instance.DataUpdatedEventHandler += handler;
            start();
            Assert.True(updated.Task.Wait(TimeSpan.FromSeconds(30)), "no update");
            publicSharedDataManager.Instance.DataUpdatedEventHandler -= handler;
        }

        /// <summary>
        /// The page's UI thread. View models made on it post their updates back to it, so each
        /// runs after the call that was running there, as on the program's dispatcher.
        /// </summary>
        sealed class UiThread : SynchronizationContext
        {
            readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();

            public UiThread()
            {
                new Thread(() =>
                {
                    SetSynchronizationContext(this);
                    foreach (Action action in queue.GetConsumingEnumerable())
                    {
                        action();
                    }
                }) { IsBackground = true }.Start();
            }

            public override void Post(SendOrPostCallback d, object state)
            {
                queue.Add(() => d(state));
            }

            /// <summary>Runs the call on the UI thread, after everything posted before it.</summary>
            public T Run<T>(Func<T> call)
            {
                var done = new TaskCompletionSource<T>();
                queue.Add(() =>
                {
                    try { done.SetResult(call()); }
                    catch (Exception e) { done.SetException(e); }
                });
                Assert.True(done.Task.Wait(TimeSpan.FromSeconds(60)), "UI thread busy");
                return done.Task.Result;
            }

            public void Run(Action call)
            {
                Run(() => { call(); return true; });
            }
        }

        /// <summary>
        /// The page's reload on its UI thread; returns once both managers have taken the box's
        /// replies and the rows they rebuilt are in place.
        /// </summary>
        static void Reloaded(UiThread ui, mySharePageViewModel page)
        {
            SharesLoaded(() => LinksLoaded(() => ui.Run(page.reloadData)));
            ui.Run(() => { });
        }

        string Box(string devicePath)
        {
            return Path.Combine(s.Root, devicePath.TrimStart('/'));
        }

        /// <summary>A folder of the owner with a.txt in it; returns the folder's path on the box.</summary>
        string Folder(string name)
        {
            string dev = "/home_owner/" + name;
            Directory.CreateDirectory(Box(dev));
            File.WriteAllText(Box(dev + "/a.txt"), "aa");
            return dev;
        }

        [Fact]
        public void FavouritesListWholePathsThatUnfavouriteReaches()
        {
            string dev = Folder("fav");
            Assert.Equal(0, Call(cb => FileCruiserAPI.addFavorite(dev + "/a.txt", info, cb)).GetValue("rtn", -1));

            // favoritePageViewModel.getFavoriteItems: one FileItem per entry, its folder kept whole.
            JObject list = Call(cb => ZendafenAPI.zendafenLoadFavorite(info, false, 0, 0, cb));
            FileItem fi = list["list"].Select(j => new FileItem(info.getRootFolder(), (JObject)j, Uid, info.modelID)).Single(f => f.Name == "a.txt");
            Assert.Equal(dev, fi.FolderPath);
            Assert.True(fi.Favorite);

            // Unfavourite: the page sends FolderPath + "/" + Name and reads X-Status-Code.
            var removed = CallFull(cb => FileCruiserAPI.removeFavorite(fi.FolderPath + "/" + fi.Name, "", info, cb));
            Assert.Equal("OK", string.Concat(removed.Item2.GetValues("X-Status-Code")));
            Assert.DoesNotContain(Call(cb => ZendafenAPI.zendafenLoadFavorite(info, false, 0, 0, cb))["list"], j => j.GetValue("n", "") == "a.txt");
        }

        [Fact]
        public void MySharesShowTheSharedFoldersAndLinksAndTheDetailActsOnThem()
        {
            string dev = Folder("shared");
            Assert.Equal(0, Call(cb => ZendafenAPI.shareFile(dev, "member", true, info, cb)).GetValue("rtn", -1));
            Assert.Equal(0, Call(cb => ZendafenAPI.getAnonymousSharedLink(info, dev + "/a.txt", "", "0", cb)).GetValue("rtn", -1));
            Assert.Equal(0, Call(cb => FileCruiserAPI.addComment(dev, "hello", info, cb)).GetValue("rtn", -1));

            var ui = new UiThread();
            var page = ui.Run(() => new mySharePageViewModel());
            var detail = ui.Run(() => new memberShareDetailPageViewModel());
            page.DetailViewModel = detail;
            Reloaded(ui, page);
            memberShareGUIItem row = page.MemberShareItems.Single(r => r.FullPath == dev);
            Assert.Equal(1, row.memberCount);
            Assert.Equal(Properties.Resources.home_unlimited, page.PublicShareItems.Single(r => r.Data.objPath == dev + "/a.txt").expireTimeStr);

            // Choosing the row fills the detail panel: members (and the edit entry), comments.
            ui.Run(() => page.activeMemberShareItemChanged(row));
            Assert.Equal(dev, detail.ActiveItem.FullPath);
            Assert.Equal(new[] { "member", "" }, detail.PermissionList.Select(p => p.MemberId));
            WaitFor(() => detail.Comments.Any(c => c.mesg == "hello"));

            // Clearing member sharing ends the share on the box; the list follows.
            SharesLoaded(() => ui.Run(() => detail.IsMemberShared = false));
            ui.Run(() => { });
            Assert.DoesNotContain(page.MemberShareItems, r => r.FullPath == dev);
            Assert.DoesNotContain(Call(cb => ZendafenAPI.getSharedFromList(info, cb))["share_list"], j => j.GetValue("path", "") == dev);
        }

        [Fact]
        public void SharedWithMeShowsTheFolderByNameAndReachesItsFiles()
        {
            string name = "trip", dev = Folder(name);
            string local = Path.Combine(Path.GetTempPath(), "syvotra-shares-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(local);
            try
            {
                Directory.CreateDirectory(Box(dev + "/sub"));
                File.WriteAllText(Box(dev + "/sub/b.txt"), "bbb");
                Assert.Equal(0, Call(cb => ZendafenAPI.shareFile(dev, "member", true, info, cb)).GetValue("rtn", -1));

                FCInfo member = info.shallowCopy();
                member.username = "member";
                member.password = "pw-m";
                member.zendafenToken = Call(cb => ZendafenAPI.getAccessToken(member, "tests", "tests", cb)).GetValue("token", "");
                ActiveBox(member, Uid, MemberEmail);

                // filesPageViewModel at the share root: the manager's folders, one row each.
                SharesLoaded(() => memberSharedDataManager.Instance.updateData(Uid));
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
            finally
            {
                serverInfoManager.instance.removeAllServerInfo();
                Directory.Delete(local, true);
            }
        }

        [Fact]
        public void RecentShowsTheNewestLinksFirstAndAllShowsEveryLinkByName()
        {
            string dev = Folder("recent");
            foreach (string name in new[] { "c.txt", "b.txt", "a.txt" })
            {
                File.WriteAllText(Path.Combine(s.Root, "home_owner/recent", name), name);
                Assert.Equal(0, Call(cb => ZendafenAPI.getAnonymousSharedLink(info, dev + "/" + name, "", "0", cb)).GetValue("rtn", -1));
                Thread.Sleep(1100);
            }
            var ui = new UiThread();
            var page = ui.Run(() => new mySharePageViewModel());
            Reloaded(ui, page);
            Assert.Equal(new[] { "a.txt", "b.txt", "c.txt" }, page.PublicShareItems.Where(r => r.Data.objPath.StartsWith(dev)).Select(r => r.Name));
            page.ShowAll = true;
            Assert.Equal(new[] { "a.txt", "b.txt", "c.txt" }, page.PublicShareItems.Where(r => r.Data.objPath.StartsWith(dev)).Select(r => r.Name));
            page.ShowRecent = true;
            // Newest first: a.txt was linked last.
            Assert.Equal("a.txt", page.PublicShareItems.First().Name);
        }

        [Fact]
        public void LinksAreListedWithTheirExpiryAndUnlimitedOnesCounted()
        {
            string dev = Folder("links");
            long past = DateTimeOffset.UtcNow.AddDays(-1).ToUnixTimeSeconds();
            long soon = DateTimeOffset.UtcNow.AddDays(7).ToUnixTimeSeconds();
            // publicShareSettingDialog.publicShareOperation: Unix seconds, "0" for no end.
            Assert.Equal(0, Call(cb => ZendafenAPI.getAnonymousSharedLink(info, dev, "", "0", cb)).GetValue("rtn", -1));
            Assert.Equal(0, Call(cb => ZendafenAPI.getAnonymousSharedLink(info, dev + "/a.txt", "pw", soon.ToString(), cb)).GetValue("rtn", -1));
            Assert.Equal(0, Call(cb => ZendafenAPI.getAnonymousSharedLink(info, dev + "/a.txt", "", past.ToString(), cb)).GetValue("rtn", -1));

            LinksLoaded(() => publicSharedDataManager.Instance.updateList(Uid));

            var links = publicSharedDataManager.Instance.PublicSharedFolders;
            Assert.True(links.Single(l => l.objPath == dev).isDir);
            // The expired link is dropped; the other keeps its end, in milliseconds.
            Assert.Equal(soon * 1000, links.Single(l => l.objPath == dev + "/a.txt").expireDate);
            Assert.True(publicSharedDataManager.Instance.unlimitedFolderCount >= 1);
        }

        [Fact]
        public void UntickingLinkSharingEndsTheFolderLink()
        {
            string dev = "/home_owner/linked";
            Directory.CreateDirectory(Box(dev));
            Assert.Equal(0, Call(cb => ZendafenAPI.shareFile(dev, "member", false, info, cb)).GetValue("rtn", -1));
            Assert.Equal(0, Call(cb => ZendafenAPI.getAnonymousSharedLink(info, dev, "", "0", cb)).GetValue("rtn", -1));

            var ui = new UiThread();
            var page = ui.Run(() => new mySharePageViewModel());
            var detail = ui.Run(() => new memberShareDetailPageViewModel());
            page.DetailViewModel = detail;
            Reloaded(ui, page);
            ui.Run(() => page.activeMemberShareItemChanged(page.MemberShareItems.Single(r => r.FullPath == dev)));
            Assert.True(detail.HasPublicLink);

            LinksLoaded(() => ui.Run(detail.stopPublicSharing));
            Assert.False(detail.HasPublicLink);
            Assert.DoesNotContain(Call(cb => ZendafenAPI.getAllAnonymousSharedLink(info, cb))["share"], l => l.GetValue("object", "") == dev);
        }

        [Fact]
        public void TrashPageListsTheTrashAndEmptiesIt()
        {
            string dev = Folder("bin");
            File.WriteAllText(Path.Combine(s.Root, "home_owner/bin/b.txt"), "bb");
            FileOpMgr.instance.add_delete_task(dev + "/a.txt", "delfile", new FileItem { Name = "a.txt" }, null);
            FileOpMgr.instance.add_delete_task(dev + "/b.txt", "delfile", new FileItem { Name = "b.txt" }, null);
            WaitFor(() => !File.Exists(Path.Combine(s.Root, "home_owner/bin/b.txt")));

            // trashPage: the active box's trash, one row per entry with its size and deletion time.
            var vm = new trashPageViewModel();
            vm.showDeletedFiles();
            WaitFor(() => vm.Items != null && vm.Items.Count == 2);
            trashFileItem b = vm.Items.Single(i => i.Name == "b.txt");
            Assert.Equal(2, b.FileBytes);
            Assert.InRange(b.DeletedTime, DateTimeOffset.UtcNow.AddMinutes(-5).ToUnixTimeMilliseconds(), DateTimeOffset.UtcNow.AddMinutes(1).ToUnixTimeMilliseconds());

            // trashPage.clearTrashCan: each selected row a "del" task of the page; the page is
            // busy until the last ends, then lists the trash again.
            vm.oparating = true;
            foreach (trashFileItem item in vm.Items.ToList())
            {
                FileOpMgr.instance.add_trash_task(item.ID, "del", item, vm);
            }
            WaitFor(() => !vm.oparating && vm.isNoTrash && vm.Items.Count == 0);
            Assert.Empty(Call(cb => ZendafenAPI.getTrashCanList(info, cb))["list"]);
        }

        [Fact]
        public void PermissionEditorSendsTheChangedMembersOnlyAndTheSharesAreReloadedOnce()
        {
            string dev = Folder("perm");
            Call(cb => ZendafenAPI.userAddWithAlias(info, "dan", "pw-d", "Dan", cb));
            Assert.Equal(0, Call(cb => ZendafenAPI.shareFile(dev, "dan", true, info, cb)).GetValue("rtn", -1));
            memberSharedDataManager mgr = memberSharedDataManager.Instance;
            SharesLoaded(() => mgr.updateData(Uid));
            memberInfoManager.Instance.updateData();
            WaitFor(() => memberInfoManager.Instance.Members.Any(m => m.MemberID == "dan" && m.ServerUID == Uid));

            // The owner's own row is the owner entry; the member starts without permission, dan with his.
            var vm = new permissionEditorDialogViewModel();
            vm.PermissionItem = folderPermissionItem.getModifyItem(Uid, dev);
            Assert.Equal(memberPermissionGUIItem.PermissionGUIItemType.OWNER, vm.MemberList[0].ItemType);
            memberPermissionGUIItem member = vm.MemberList.Single(m => m.MemberId == "member");
            Assert.Equal(Permission.None, member.permission);
            Assert.Equal(Permission.ReadWrite, vm.MemberList.Single(m => m.MemberId == "dan").permission);
            Assert.DoesNotContain(vm.MemberList, m => m.MemberId == "owner" && m.ItemType == memberPermissionGUIItem.PermissionGUIItemType.MEMBER);

            // OK returns once the box has answered. The page's updatePermission after the dialog
            // (detailPanelPageViewModel's: updateData for the active box) is the one reload.
            member.permission = Permission.Read;
            int reloads = 0;
            memberSharedDataManager.DataUpdatedEvent counted = () => Interlocked.Increment(ref reloads);
            mgr.DataUpdatedEventHandler += counted;
            vm.applyPermission();
            SharesLoaded(() => mgr.updateData(Uid));
            Thread.Sleep(1000);
            mgr.DataUpdatedEventHandler -= counted;
            Assert.Equal(1, reloads);
            Assert.Equal(new[] { ("dan", Permission.ReadWrite), ("member", Permission.Read) },
                mgr.pathToPermissionList[dev].Select(p => (p.MemberId, p.permission)).OrderBy(p => p.MemberId));

            // A second editor starts from the box's permission; None ends the share.
            var again = new permissionEditorDialogViewModel();
            again.PermissionItem = folderPermissionItem.getModifyItem(Uid, dev);
            Assert.Equal(Permission.Read, again.MemberList.Single(m => m.MemberId == "member").permission);
            again.MemberList.Single(m => m.MemberId == "member").permission = Permission.None;
            again.applyPermission();
            SharesLoaded(() => mgr.updateData(Uid));
            Assert.Equal("dan", mgr.pathToPermissionList[dev].Single().MemberId);
        }

        [Fact]
        public void MemberShareCacheShowsAtOnceAndDropsRevokedShares()
        {
            string dev = Folder("cached");
            Assert.Equal(0, Call(cb => ZendafenAPI.shareFile(dev, "member", false, info, cb)).GetValue("rtn", -1));
            memberSharedDataManager mgr = memberSharedDataManager.Instance;
            SharesLoaded(() => mgr.updateData(Uid));
            Assert.False(mgr.pathToFolderItemDic[dev].Single().CanWrite);
            // Every shared folder's permissions end with the edit entry.
            Assert.Equal(folderPermissionItem.ItemType.Modify, mgr.pathToFolderItemDic[dev].Single().PermissionList.Last().Type);

            // The next load shows the cached rows before the box answers, then the box's list.
            Folder("other");
            Assert.Equal(0, Call(cb => ZendafenAPI.shareFile("/home_owner/other", "member", true, info, cb)).GetValue("rtn", -1));
            Assert.Equal(0, Call(cb => ZendafenAPI.shareBreak(dev, "member", false, info, cb)).GetValue("rtn", -1));
            bool cachedAtOnce = false;
            SharesLoaded(() => { mgr.updateData(Uid); cachedAtOnce = mgr.pathToFolderItemDic.ContainsKey(dev); });
            Assert.True(cachedAtOnce);
            Assert.False(mgr.pathToFolderItemDic.ContainsKey(dev));

            // And the cache no longer holds the revoked share either.
            SharesLoaded(() => { mgr.updateData(Uid); cachedAtOnce = mgr.pathToFolderItemDic.ContainsKey(dev); });
            Assert.False(cachedAtOnce);
        }

        [Fact]
        public void MemberListShowsTheQuotaSetAndDropsADeletedMember()
        {
            // membersPage.changeCapacity_Click and deleteMember_Click call the box from WPF code;
            // the list the page shows is memberInfoManager's.
            Call(cb => ZendafenAPI.userAddWithAlias(info, "temp", "pw-t", "Temp", cb));
            Call(cb => ZendafenAPI.setUserQuqta(info, "temp", 5000000, cb));
            memberInfoManager.Instance.updateData();
            WaitFor(() => memberInfoManager.Instance.MembersDic.ContainsKey("temp"));
            Assert.Equal(("Temp", 5000000L), (memberInfoManager.Instance.MembersDic["temp"].Name, memberInfoManager.Instance.MembersDic["temp"].UserQuota));

            Call(cb => ZendafenAPI.userDelete(info, "temp", cb));
            memberInfoManager.Instance.updateData();
            WaitFor(() => !memberInfoManager.Instance.MembersDic.ContainsKey("temp"));
        }

        [Fact]
        public void RevisionTimesAreReadInSeconds()
        {
            Folder("rev");
            DateTime written = File.GetLastWriteTimeUtc(Path.Combine(s.Root, "home_owner/rev/a.txt"));
            // revisionEditorDialogViewModel.getRevisionList on a model 2 box.
            JObject reply = Call(cb => FileCruiserAPI.getRevision(info, "/home_owner/rev/a.txt", cb));
            revisionItem current = reply["revision_list"].Select(j => revisionItem.createItemByGen2(Uid, (JObject)j)).Single();
            Assert.True(current.isCurrentRev);
            Assert.Equal(written.ToLocalTime().ToString("yyyy/MM/dd, HH:mm:ss"), current.modTimeString);
        }

        [Fact]
        public void FolderPickersListBoxFoldersAndWalkTheUsbDrive()
        {
            string dev = Folder("pick");
            Directory.CreateDirectory(Path.Combine(s.Root, "home_owner/pick/inner"));
            // apolloPathSelectorDialogViewModel.processFolderItem: folders only, entries as path items.
            JObject reply = Call(cb => ZendafenAPI.zendafenLoadMetadata(info, dev, false, 0, 0, 1, true, false, cb));
            pathItem inner = reply["list"].Select(j => new pathItem(pathItem.PathType.PATH, (JObject)j, dev, false)).Single();
            Assert.Equal(dev + "/inner", inner.FolderPath);
            Assert.True(inner.IsDir);

            // usbPathSelectorDialogViewModel lists the drive from its mount point, then a folder picked in it.
            string usb = Path.Combine(s.Root, ".standin", "usb");
            Directory.CreateDirectory(Path.Combine(usb, "trip", "day1"));
            File.WriteAllText(Path.Combine(usb, "notes.txt"), "n");
            JObject root = Call(cb => ZendafenAPI.getUSBFolderList(info, FCInfo.USBROOT, cb));
            List<usbPathItem> items = root["list"].Select(o => new usbPathItem(usbPathItem.PathType.PATH, (JObject)o, FCInfo.USBROOT)).ToList();
            usbPathItem trip = items.Single(i => i.DisplayName == "trip");
            Assert.True(trip.isDir);
            Assert.False(items.Single(i => i.DisplayName == "notes.txt").isDir);
            JObject day = Call(cb => ZendafenAPI.getUSBFolderList(info, trip.FolderPath, cb));
            Assert.Equal("day1", new usbPathItem(usbPathItem.PathType.PATH, (JObject)day["list"].Single(), trip.FolderPath).DisplayName);
        }
    }
}
