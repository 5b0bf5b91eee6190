using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommonClass;
using SyvoTra.Model;
using SyvoTra.Model.baseModel;
using SyvoTra.Module.httpAPI;
using SyvoTra.ViewModel;
using SyvoTra.ViewModel.dialog;
using SyvoTra.ViewModel.functionPage;
using Xunit;

namespace SyvoTra.Tests
{
    /// <summary>
    /// Joins of the Memories and My Shares pages below WPF, against the stand-in box: sharing an
    /// album nobody shares yet from its edit row, and ending a folder's public link from the My
    /// Shares detail panel. (The main page's and the Files detail panel's view models hold WPF
    /// types and cannot load here.)
    /// </summary>
    public class PageJoinsTests : IClassFixture<HttpApiTests.StandIn>
    {
        const string Uid = "PAGEJOINSTESTS000001";
        readonly HttpApiTests.StandIn s;
        readonly FCInfo info;

        static PageJoinsTests()
        {
            if (Environment.GetEnvironmentVariable("SYVOTRA_DATA_FOLDER") == null)
            {
                Environment.SetEnvironmentVariable("SYVOTRA_DATA_FOLDER", Path.Combine(Path.GetTempPath(), "syvotra-tests-" + Guid.NewGuid().ToString("N")));
            }
        }

        public PageJoinsTests(HttpApiTests.StandIn standIn)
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

        static void WaitFor(Func<bool> done)
        {
            DateTime end = DateTime.Now.AddSeconds(30);
            while (!done() && DateTime.Now < end)
            {
                Thread.Sleep(50);
            }
            Assert.True(done(), "not reached in time");
        }

        [Fact]
        public void AnAlbumNobodySharesYetIsSharedFromItsEditRow()
        {
            string aid = HttpApiTests.Call(cb => ZendafenAPI.addAlbum(info, "", "", "9", "Unshared", cb)).GetValue("album_id", "");
            memberInfoManager.Instance.updateData();
            WaitFor(() => memberInfoManager.Instance.Members.Any(m => m.MemberID == "member"));

            // The album page reads the box's album shares when it loads.
            var vm = new memoryAlbumPageViewModel();
            var before = sharedAlbumManager.Instance.albumIdToSharedAlbumDic;
            vm.updatePermission();
            WaitFor(() => sharedAlbumManager.Instance.albumIdToSharedAlbumDic != before);
            vm.ActiveAlbumItem = new AlbumItem() { Aid = aid, Name = "Unshared" };
            albumPermissionItem edit = Assert.Single(vm.PermissionList);
            Assert.Equal(albumPermissionItem.ItemType.Modify, edit.Type);

            // memoryAlbumPage.editPermissionClick hands the row to the permission editor.
            var editor = new permissionEditorDialogViewModel() { AlbumPermissionItem = edit };
            editor.MemberList.Single(m => m.MemberId == "member").permission = Permission.Read;
            editor.applyPermission();
            WaitFor(() => sharedAlbumManager.Instance.albumIdToSharedAlbumDic.ContainsKey(aid));
            Assert.Equal(new[] { "member", "" }, vm.PermissionList.Select(p => p.MemberId));
            Assert.Equal(albumPermissionItem.ItemType.Modify, vm.PermissionList.Last().Type);
        }

        [Fact]
        public void UntickingLinkSharingEndsTheFolderLink()
        {
            string dev = "/home_owner/linked";
            Directory.CreateDirectory(Path.Combine(s.Root, "home_owner/linked"));
            Assert.Equal(0, HttpApiTests.Call(cb => ZendafenAPI.shareFile(dev, "member", false, info, cb)).GetValue("rtn", -1));
            Assert.Equal(0, HttpApiTests.Call(cb => ZendafenAPI.getAnonymousSharedLink(info, dev, "", "0", cb)).GetValue("rtn", -1));

            var page = new mySharePageViewModel();
            var detail = new memberShareDetailPageViewModel();
            page.DetailViewModel = detail;
            page.reloadData();
            WaitFor(() => page.MemberShareItems.Any(r => r.FullPath == dev) && page.PublicShareItems.Any(r => r.Data.objPath == dev));
            page.activeMemberShareItemChanged(page.MemberShareItems.Single(r => r.FullPath == dev));
            Assert.True(detail.HasPublicLink);

            var updated = new TaskCompletionSource<bool>();
            publicSharedDataManager.DataUpdatedEvent handler = () => updated.TrySetResult(true);
            publicSharedDataManager.Instance.DataUpdatedEventHandler += handler;
            detail.stopPublicSharing();
            Assert.True(updated.Task.Wait(TimeSpan.FromSeconds(30)), "no update");
            publicSharedDataManager.Instance.DataUpdatedEventHandler -= handler;
            Assert.False(detail.HasPublicLink);
            Assert.DoesNotContain(HttpApiTests.Call(cb => ZendafenAPI.getAllAnonymousSharedLink(info, cb))["share"], l => l.GetValue("object", "") == dev);
        }
    }
}
