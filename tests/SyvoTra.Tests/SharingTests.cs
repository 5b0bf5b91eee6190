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
using SyvoTra.Module.FileOpMgr;
using SyvoTra.Module.httpAPI;
using SyvoTra.ViewModel;
using SyvoTra.ViewModel.dialog;
using SyvoTra.ViewModel.functionPage;
using Xunit;

namespace SyvoTra.Tests
{
    /// <summary>
    /// Favourites, shares, links, trash, revisions and the folder picker below their WPF pages, against
    /// the stand-in box (model 2): the view models where they load here, else the calls the pages make.
    /// </summary>
    public class SharingTests : IClassFixture<HttpApiTests.StandIn>
    {
        // The box's entry is kept under a uid of these tests' own: the connection manager of other
        // test classes may still refresh the stand-ins' common uid in the background.
        const string Uid = "SHARINGTESTS00000001";
        readonly HttpApiTests.StandIn s;
        readonly FCInfo info;

        static SharingTests()
        {
            if (Environment.GetEnvironmentVariable("SYVOTRA_DATA_FOLDER") == null)
            {
                Environment.SetEnvironmentVariable("SYVOTRA_DATA_FOLDER", Path.Combine(Path.GetTempPath(), "syvotra-tests-" + Guid.NewGuid().ToString("N")));
            }
        }

        public SharingTests(HttpApiTests.StandIn standIn)
        {
            s = standIn;
            // The box as the sign-in leaves it: the active one, named by its uid.
            info = s.Info.shallowCopy();
            info.uuid = Uid;
            serverInfoManager.instance.removeAllServerInfo();
            serverInfoManager.instance.updateServerInfo(new KeyValuePair<string, FCInfo>(Uid, info));
            serverInfoManager.instance.activeUID = Uid;
            serverInfoManager.instance.login_email = HttpApiTests.OwnerEmail;
        }

        static Tuple<JObject, HttpResponseHeaders> CallFull(Action<httpBaseRequest.requestHandler> start)
        {
            var done = new TaskCompletionSource<Tuple<JObject, HttpResponseHeaders>>();
            start((jObj, headers, wcHeaders) => done.TrySetResult(Tuple.Create(jObj, headers)));
            Assert.True(done.Task.Wait(TimeSpan.FromSeconds(60)), "no callback");
            return done.Task.Result;
        }

        static JObject Call(Action<httpBaseRequest.requestHandler> start)
        {
            return CallFull(start).Item1;
        }

        static void WaitFor(Func<bool> done)
        {
            DateTime end = DateTime.Now.AddSeconds(30);
            while (!done() && DateTime.Now < end)
            {
                Thread.Sleep(50);
            }
            Assert.True(done(), "not reached in time");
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

        /// <summary>A folder of the owner with one file; returns the folder's path on the box.</summary>
        string Folder(string name)
        {
            string dev = "/home_owner/" + name;
            Directory.CreateDirectory(Path.Combine(s.Root, dev.TrimStart('/')));
            File.WriteAllText(Path.Combine(s.Root, dev.TrimStart('/'), "a.txt"), "a");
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

            var page = new mySharePageViewModel();
            var detail = new memberShareDetailPageViewModel();
            page.DetailViewModel = detail;
            page.reloadData();
            WaitFor(() => page.MemberShareItems.Any(r => r.FullPath == dev) && page.PublicShareItems.Any(r => r.Data.objPath == dev + "/a.txt"));
            memberShareGUIItem row = page.MemberShareItems.Single(r => r.FullPath == dev);
            Assert.Equal(1, row.memberCount);
            Assert.Equal(Properties.Resources.home_unlimited, page.PublicShareItems.Single(r => r.Data.objPath == dev + "/a.txt").expireTimeStr);

            // Choosing the row fills the detail panel: members (and the edit entry), comments.
            page.activeMemberShareItemChanged(row);
            Assert.Equal(dev, detail.ActiveItem.FullPath);
            Assert.Equal(new[] { "member", "" }, detail.PermissionList.Select(p => p.MemberId));
            WaitFor(() => detail.Comments.Any(c => c.mesg == "hello"));

            // Clearing member sharing ends the share on the box; the list follows.
            SharesLoaded(() => detail.IsMemberShared = false);
            Assert.DoesNotContain(page.MemberShareItems, r => r.FullPath == dev);
            Assert.DoesNotContain(Call(cb => ZendafenAPI.getSharedFromList(info, cb))["share_list"], j => j.GetValue("path", "") == dev);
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
            var page = new mySharePageViewModel();
            page.reloadData();
            WaitFor(() => page.PublicShareItems.Count(r => r.Data.objPath.StartsWith(dev)) == 3);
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
            JObject album = Call(cb => ZendafenAPI.getAlbumAnonymousSharedLink(info, "999", "", "0", cb));
            Assert.Equal("The Resource item doesn't belong to this user.", album.GetValue("status", ""));

            var updated = new TaskCompletionSource<bool>();
            publicSharedDataManager.DataUpdatedEvent handler = () => updated.TrySetResult(true);
            publicSharedDataManager.Instance.DataUpdatedEventHandler += handler;
            publicSharedDataManager.Instance.updateList(Uid);
            Assert.True(updated.Task.Wait(TimeSpan.FromSeconds(30)));
            publicSharedDataManager.Instance.DataUpdatedEventHandler -= handler;

            var links = publicSharedDataManager.Instance.PublicSharedFolders;
            Assert.True(links.Single(l => l.objPath == dev).isDir);
            // The expired link is dropped; the other keeps its end, in milliseconds.
            Assert.Equal(soon * 1000, links.Single(l => l.objPath == dev + "/a.txt").expireDate);
            Assert.True(publicSharedDataManager.Instance.unlimitedFolderCount >= 1);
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
        public void PermissionEditorSendsTheChangedMembersOnly()
        {
            string dev = Folder("perm");
            memberInfoManager.Instance.updateData();
            WaitFor(() => memberInfoManager.Instance.Members.Any(m => m.MemberID == "member"));

            // The owner's own row is the owner entry; the member starts without permission.
            var vm = new permissionEditorDialogViewModel();
            vm.PermissionItem = folderPermissionItem.getModifyItem(Uid, dev);
            Assert.Equal(memberPermissionGUIItem.PermissionGUIItemType.OWNER, vm.MemberList[0].ItemType);
            memberPermissionGUIItem member = vm.MemberList.Single(m => m.MemberId == "member");
            Assert.Equal(Permission.None, member.permission);
            Assert.DoesNotContain(vm.MemberList, m => m.MemberId == "owner" && m.ItemType == memberPermissionGUIItem.PermissionGUIItemType.MEMBER);

            member.permission = Permission.Read;
            SharesLoaded(() => vm.applyPermission());
            Assert.Equal(Permission.Read, memberSharedDataManager.Instance.pathToPermissionList[dev].Single().permission);

            // A second editor starts from the box's permission; None ends the share.
            var again = new permissionEditorDialogViewModel();
            again.PermissionItem = folderPermissionItem.getModifyItem(Uid, dev);
            Assert.Equal(Permission.Read, again.MemberList.Single(m => m.MemberId == "member").permission);
            again.MemberList.Single(m => m.MemberId == "member").permission = Permission.None;
            SharesLoaded(() => again.applyPermission());
            Assert.False(memberSharedDataManager.Instance.pathToPermissionList.ContainsKey(dev));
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
        public void MembersPageSetsAQuotaAndDeletesAMember()
        {
            Assert.Equal(0, Call(cb => ZendafenAPI.userAddWithAlias(info, "temp", "pw-t", "Temp", cb)).GetValue("rtn", -1));
            // membersPage.changeCapacity_Click: the capacity dialog's quota in bytes.
            Assert.Equal(0, Call(cb => ZendafenAPI.setUserQuqta(info, "temp", 5000000, cb)).GetValue("rtn", -1));
            memberInfoManager.Instance.updateData();
            WaitFor(() => memberInfoManager.Instance.MembersDic.ContainsKey("temp") && memberInfoManager.Instance.MembersDic["temp"].UserQuota == 5000000);

            // membersPage.deleteMember_Click, once CONFIRM is typed.
            Assert.Equal(0, Call(cb => ZendafenAPI.userDelete(info, "temp", cb)).GetValue("rtn", -1));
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
