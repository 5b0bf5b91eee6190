using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using CommonClass;
using Newtonsoft.Json.Linq;
using SyvoTra.Model;
using SyvoTra.Model.baseModel;
using SyvoTra.Module.httpAPI;
using SyvoTra.Module.MemoryMgr;
using SyvoTra.ViewModel;
using SyvoTra.ViewModel.dialog;
using SyvoTra.ViewModel.functionPage;
using Xunit;
using static SyvoTra.Tests.HttpApiTests;

namespace SyvoTra.Tests
{
    /// <summary>
    /// The memories jobs below their WPF pages, against the stand-in box started in this process:
    /// the view models that load here (sharing an album nobody shares yet from its edit row, and
    /// the media viewer's rename and share list) and the box-side delete
    /// (MemoryDelMgr with the operations MemoryMgrDB keeps). The album, people and smart-album
    /// pages make their calls in their WPF code, and the photo and video rows (PhotoItem, VideoItem)
    /// and the album cache name WPF types: those jobs have no test here.
    /// </summary>
    public class MemoriesTests : IClassFixture<HttpApiTests.StandIn>
    {
        readonly HttpApiTests.StandIn s;
        readonly FCInfo info;

        public MemoriesTests(HttpApiTests.StandIn standIn)
        {
            s = standIn;
            // The signed-in box, as the pages find it.
            info = ActiveBox(s.Info, "MEMORIESBOX00001");
        }

        string Put(string devicePath)
        {
            string local = Path.Combine(s.Root, devicePath.TrimStart('/'));
            Directory.CreateDirectory(Path.GetDirectoryName(local));
            File.WriteAllBytes(local, new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 });
            return local;
        }

        string NewAlbum(string type, string name)
        {
            return Call(cb => ZendafenAPI.addAlbum(info, "", "", type, name, cb)).GetValue("album_id", "");
        }

        [Fact]
        public void AnAlbumNobodySharesYetIsSharedFromItsEditRow()
        {
            string aid = NewAlbum("9", "Unshared");
            memberInfoManager.Instance.updateData();
            WaitFor(() => memberInfoManager.Instance.Members.Any(m => m.MemberID == "member" && m.ServerUID == info.uuid));

            // The album page reads the box's album shares when it loads.
            var vm = new memoryAlbumPageViewModel();
            var before = sharedAlbumManager.Instance.albumIdToSharedAlbumDic;
            vm.updatePermission();
            WaitFor(() => sharedAlbumManager.Instance.albumIdToSharedAlbumDic != before);
            vm.ActiveAlbumItem = new AlbumItem() { Aid = aid, Name = "Unshared" };
            albumPermissionItem edit = Assert.Single(vm.PermissionList);
            Assert.Equal(albumPermissionItem.ItemType.Modify, edit.Type);

            // memoryAlbumPage.editPermissionClick hands the row to the permission editor and, once it
            // has closed, calls updatePermission; the panel reads PermissionList when it is raised.
            bool shown = false;
            vm.PropertyChanged += (o, e) => shown |= e.PropertyName == "PermissionList" && vm.PermissionList.Any(p => p.MemberId == "member");
            var editor = new permissionEditorDialogViewModel() { AlbumPermissionItem = edit };
            editor.MemberList.Single(m => m.MemberId == "member").permission = Permission.ReadWrite;
            editor.applyPermission();
            vm.updatePermission();
            WaitFor(() => shown);
            Assert.Equal(new[] { "member", "" }, vm.PermissionList.Select(p => p.MemberId));
            Assert.True(vm.PermissionList.First().IsSharable);
            Assert.Equal(albumPermissionItem.ItemType.Modify, vm.PermissionList.Last().Type);
        }

        [Fact]
        public void PhotosRemovedFromMemoriesAreDeletedOnTheBoxOnce()
        {
            string local = Put("/home_owner/del/d.jpg");
            var ops = new ObservableCollection<OPItem>();
            ops.Add(new OPItem() { Path1 = "/home_owner/del/d.jpg", Path2 = "", Local = "", Type = "photo" });

            // The row's thumbnail binding reads ImagePath again whenever it is raised. A thumbnail
            // too small to show is fetched once and not raised, so it is not fetched over and over.
            int raised = 0;
            ops[0].PropertyChanged += (o, e) =>
            {
                if (e.PropertyName == "ImagePath")
                {
                    raised++;
                    _ = ops[0].ImagePath;
                }
            };
            Assert.NotNull(ops[0].ImagePath);
            WaitFor(() => File.Exists(SyvoTra.Helpers.imageCacheHelper.instance.getImageCachePath2(info.uuid, ops[0].Path1, ops[0].Cache, SyvoTra.Helpers.imageCacheHelper.ThumbnailType.Normal)));
            Assert.False(Until(() => raised > 0, 2));
            MemoryMgrDB.update_op_list(info.uuid, ops, "delete");

            MemoryDelMgr.instance.action = true;
            WaitFor(() => !File.Exists(local) && MemoryMgrDB.get_op_list(info.uuid, "delete").Count == 0);
        }

        [Fact]
        public void MediaViewerRenamesTheShownItemOnlyWhenTheBoxDid()
        {
            string local = Put("/home_owner/viewer/e.jpg");
            Put("/home_owner/viewer/taken.jpg");
            mediaItemManager.Instance.activeItem = new mediaItem() { FolderPath = "/home_owner/viewer", Name = "e.jpg" };
            var vm = new meidaViewerDetailPanelPageViewModel();
            vm.initUIBindingData();

            Assert.True(vm.changeItemName("f.jpg"));
            Assert.Equal("f.jpg", vm.ActiveItem.Name);
            Assert.False(File.Exists(local));
            Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(local), "f.jpg")));

            Assert.False(vm.changeItemName("taken.jpg"));
            Assert.Equal("f.jpg", vm.ActiveItem.Name);

            // The panel's permission editor shares the folder; once it has closed, updatePermission
            // raises PermissionList when the box has answered, and the list then holds the share.
            memberInfoManager.Instance.updateData();
            WaitFor(() => memberInfoManager.Instance.Members.Any(m => m.MemberID == "member" && m.ServerUID == info.uuid));
            var editor = new permissionEditorDialogViewModel() { PermissionItem = folderPermissionItem.getModifyItem(info.uuid, "/home_owner/viewer") };
            editor.MemberList.Single(m => m.MemberId == "member").permission = Permission.ReadWrite;
            editor.applyPermission();
            List<string> shown = null;
            vm.PropertyChanged += (o, e) =>
            {
                if (e.PropertyName == "PermissionList")
                    shown = (vm.PermissionList ?? new List<folderPermissionItem>()).Select(p => p.MemberId + ":" + p.permission).ToList();
            };
            vm.updatePermission();
            WaitFor(() => shown != null);
            Assert.Contains("member:ReadWrite", shown);
        }
    }
}
