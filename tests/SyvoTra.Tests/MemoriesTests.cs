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
    /// The memories jobs below their WPF pages, as the pages make them, against the stand-in box
    /// started in this process: the album calls read into AlbumItem, the view models that load
    /// here (also sharing an album nobody shares yet from its edit row), the box-side delete
    /// (MemoryDelMgr with the operations MemoryMgrDB keeps). Photo and video rows (PhotoItem,
    /// VideoItem) hold a Visibility field, the timeline's grouping (MemoryMgrUtil) works on them,
    /// and the album cache (MemoryMgrDB) serialises AlbumItem, whose members name WPF types: those
    /// parts cannot load here, so their jobs are followed down to the calls they make.
    /// </summary>
    public class MemoriesTests : IClassFixture<HttpApiTests.StandIn>
    {
        readonly HttpApiTests.StandIn s;
        readonly FCInfo info;

        static MemoriesTests()
        {
            UseDataFolder();
        }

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

        string NewAlbum(string type, string name, string fids = "", string union = "")
        {
            return Call(cb => ZendafenAPI.addAlbum(info, union, fids, type, name, cb)).GetValue("album_id", "");
        }

        /// <summary>The file ids of the box's photos or videos by name (ListCategory, as the pickers read it).</summary>
        Dictionary<string, string> FileIds(string type)
        {
            JObject list = Call(cb => ZendafenAPI.getCategoryMetadata(info, type, 1, 1000, cb));
            Assert.Equal(0, list.GetValue("rtn", -1));
            return list["list"].ToDictionary(e => Path.GetFileName(e.GetValue("path", "")), e => e.GetValue("file_id", ""));
        }

        /// <summary>The albums of the types as the album pages list them.</summary>
        List<AlbumItem> Albums(string types)
        {
            JObject reply = Call(cb => ZendafenAPI.listAlbum(info, types, 1, 30000, cb));
            Assert.Equal(0, reply.GetValue("rtn", -1));
            return reply["album_item"].Select(j => AlbumItem.factory(info, (JObject)j)).ToList();
        }

        [Fact]
        public void AlbumListIsReadRenamedAndDeleted()
        {
            string trip = NewAlbum("9", "Trip");
            string zoo = NewAlbum("9", "Zoo");
            string face = NewAlbum("2", "A face");
            Assert.Contains(Albums("1,2,3,9"), a => a.Aid == face && a.Type == "2");
            Assert.Equal(new[] { "Trip", "Zoo" }, Albums("3,9").Select(a => a.Name).OrderBy(n => n));

            // The page renames only on rtn 0 with status "ok".
            JObject renamed = Call(cb => ZendafenAPI.renAlbum(info, trip, "Trip 2", cb));
            Assert.Equal(0, renamed.GetValue("rtn", -1));
            Assert.Equal("ok", renamed.GetValue("status", ""));
            Assert.Equal(0, Call(cb => ZendafenAPI.delAlbum(info, zoo, cb)).GetValue("rtn", -1));
            Assert.NotEqual(0, Call(cb => ZendafenAPI.delAlbum(info, zoo, cb)).GetValue("rtn", -1));

            Assert.Equal(new[] { "Trip 2" }, Albums("3,9").Select(a => a.Name));
        }

        [Fact]
        public void AlbumInfoPanelListsTheMembersTheAlbumIsSharedTo()
        {
            string aid = NewAlbum("9", "Shared");
            Assert.Equal(0, Call(cb => ZendafenAPI.userAddWithAlias(info, "amy", "pw-amy", "Amy", cb)).GetValue("rtn", -1));
            Assert.Equal(0, Call(cb => ZendafenAPI.ShareAlbum(info, aid, "amy", true, cb)).GetValue("rtn", -1));

            var vm = new memoryAlbumPageViewModel();
            var before = sharedAlbumManager.Instance.albumIdToSharedAlbumDic;
            vm.updatePermission();
            WaitFor(() => sharedAlbumManager.Instance.albumIdToSharedAlbumDic != before);
            vm.ActiveAlbumItem = new AlbumItem() { Aid = aid };
            albumPermissionItem amy = Assert.Single(vm.PermissionList, p => p.Type == albumPermissionItem.ItemType.Normal);
            Assert.Equal("amy", amy.MemberId);
            Assert.True(amy.IsSharable);
        }

        [Fact]
        public void AnAlbumNobodySharesYetIsSharedFromItsEditRow()
        {
            string aid = NewAlbum("9", "Unshared");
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

            // memoryAlbumPage.editPermissionClick hands the row to the permission editor and, once it
            // has closed, calls updatePermission; the panel reads PermissionList when it is raised.
            bool shown = false;
            vm.PropertyChanged += (o, e) => shown |= e.PropertyName == "PermissionList" && vm.PermissionList.Any(p => p.MemberId == "member");
            var editor = new permissionEditorDialogViewModel() { AlbumPermissionItem = edit };
            editor.MemberList.Single(m => m.MemberId == "member").permission = Permission.Read;
            editor.applyPermission();
            vm.updatePermission();
            WaitFor(() => shown);
            Assert.Equal(new[] { "member", "" }, vm.PermissionList.Select(p => p.MemberId));
            Assert.Equal(albumPermissionItem.ItemType.Modify, vm.PermissionList.Last().Type);
        }

        [Fact]
        public void AlbumContentsTakePickedPhotosAndVideosLoseRemovedOnesAndKeepTheCover()
        {
            Put("/home_owner/album/a.jpg");
            Put("/home_owner/album/b.jpg");
            Put("/home_owner/album/c.mp4");
            var photos = FileIds("photos");
            var videos = FileIds("videos");
            string aid = NewAlbum("9", "Pics", photos["a.jpg"]);
            // The pickers add the picked photos and videos in one call.
            Assert.Equal(0, Call(cb => ZendafenAPI.modifyAlbum(info, aid, "add", photos["b.jpg"] + "," + videos["c.mp4"], cb)).GetValue("rtn", -1));
            JObject detail = Call(cb => ZendafenAPI.listAlbumDetail(info, aid, 1, 1000, cb));
            Assert.Equal(3, detail.GetValue("total_count", -1));

            Assert.Equal(0, Call(cb => ZendafenAPI.modifyAlbum(info, aid, "del", photos["a.jpg"], cb)).GetValue("rtn", -1));
            detail = Call(cb => ZendafenAPI.listAlbumDetail(info, aid, 1, 1000, cb));
            Assert.Equal(new[] { "b.jpg", "c.mp4" }, detail["album_item"].Select(e => Path.GetFileName(e.GetValue("file_path", ""))).OrderBy(n => n));

            Assert.Equal(0, Call(cb => ZendafenAPI.editAlbumCover(info, aid, photos["b.jpg"], cb)).GetValue("rtn", 1));
            AlbumItem album = Albums("9").Single(a => a.Aid == aid);
            Assert.EndsWith("/b.jpg", album.Path);
            // A photo no longer in the album is no cover; the page reads a missing rtn as 1.
            Assert.NotEqual(0, Call(cb => ZendafenAPI.editAlbumCover(info, aid, photos["a.jpg"], cb)).GetValue("rtn", 1));
        }

        [Fact]
        public void SmartAlbumSlideshowStatusAndRefreshAnswerForKnownAlbumsOnly()
        {
            string aid = NewAlbum("3", "Summer");
            JObject status = Call(cb => ZendafenAPI.getSmartAlbumSlideStatus(info, aid, cb));
            Assert.Equal(0, status.GetValue("rtn", 1));
            Assert.Equal("ok", status.GetValue("status", ""));
            Assert.Equal(0, Call(cb => ZendafenAPI.changeSmartAlbumSlide(info, aid, cb)).GetValue("rtn", 1));
            Assert.NotEqual(0, Call(cb => ZendafenAPI.getSmartAlbumSlideStatus(info, "9999", cb)).GetValue("rtn", 1));
        }

        [Fact]
        public void PeopleAreMergedIntoOneHiddenShownAndRenamed()
        {
            Put("/home_owner/faces/p1.jpg");
            Put("/home_owner/faces/p2.jpg");
            var photos = FileIds("photos");
            string one = NewAlbum("2", "", photos["p1.jpg"]);
            string two = NewAlbum("2", "Bob", photos["p2.jpg"]);
            // Merging adds a people album over the union of the picked ones.
            string merged = NewAlbum("2", "Bob", "", two + "," + one);
            JToken album = Call(cb => ZendafenAPI.listAlbum(info, "2", 1, 20000, cb))["album_item"].Single(a => a.GetValue("album_id", "") == merged);
            Assert.Equal("2", album.GetValue("album_count", ""));
            Assert.NotEqual(0, Call(cb => ZendafenAPI.renAlbum(info, one, "x", cb)).GetValue("rtn", -1));

            Assert.Equal(0, Call(cb => ZendafenAPI.hideAlbum(info, merged, true, cb)).GetValue("rtn", -1));
            Assert.Equal("1", Albums("2").Single(a => a.Aid == merged).Hide);
            Assert.Equal(0, Call(cb => ZendafenAPI.hideAlbum(info, merged, false, cb)).GetValue("rtn", -1));
            Assert.Equal(0, Call(cb => ZendafenAPI.renAlbum(info, merged, "Bobby", cb)).GetValue("rtn", -1));
            AlbumItem shown = Albums("2").Single(a => a.Aid == merged);
            Assert.Equal("3", shown.Hide);
            Assert.Equal("Bobby", shown.Name);
        }

        [Fact]
        public void PhotosRemovedFromMemoriesAreDeletedOnTheBoxOnce()
        {
            string local = Put("/home_owner/del/d.jpg");
            var ops = new ObservableCollection<OPItem>();
            ops.Add(new OPItem() { Path1 = "/home_owner/del/d.jpg", Path2 = "", Local = "", Type = "photo" });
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
        }
    }
}
