using System.Collections.Generic;
using CommonClass;
using Newtonsoft.Json.Linq;
using SyvoTra.Model;
using SyvoTra.Model.baseModel;
using SyvoTra.Properties;
using Xunit;

namespace SyvoTra.Tests
{
    public class ModelTests
    {
        static KeyValuePair<string, FCInfo> Box(string uuid, string alias)
        {
            return new KeyValuePair<string, FCInfo>(uuid, new FCInfo { uuid = uuid, deviceAlias = alias });
        }

        [Fact]
        public void ActiveBoxIsTheEntryOfActiveUid()
        {
            serverInfoManager mgr = new serverInfoManager();
            mgr.updateServerInfo(Box("UIDAAAA1", "Den"));
            mgr.updateServerInfo(Box("UIDBBBB2", "Office"));
            Assert.Null(mgr.ActiveServer);

            mgr.activeUID = "UIDBBBB2";
            Assert.Equal("Office", mgr.ActiveServer.deviceAlias);
            // A refreshed entry of the active box is what ActiveServer gives from then on.
            mgr.updateServerInfo(Box("UIDBBBB2", "Office 2"));
            Assert.Equal("Office 2", mgr.ActiveServer.deviceAlias);
            Assert.Equal(2, mgr.serverDic.Count);

            mgr.ActiveServer = mgr.serverDic["UIDAAAA1"];
            Assert.Equal("UIDAAAA1", mgr.activeUID);
            // The 8-character form stored at sign-in names no box until it is matched.
            mgr.activeUID = "UIDAAAA";
            Assert.Null(mgr.ActiveServer);

            // Sign-out forgets the boxes but keeps the choice for the next sign-in.
            mgr.activeUID = "UIDAAAA1";
            mgr.removeAllServerInfo();
            Assert.Null(mgr.ActiveServer);
            Assert.Equal("UIDAAAA1", mgr.activeUID);
            mgr.updateServerInfo(Box("UIDAAAA1", "Den"));
            Assert.Equal("Den", mgr.ActiveServer.deviceAlias);
        }

        [Fact]
        public void SignedInWhileAPasswordIsHeld()
        {
            serverInfoManager mgr = new serverInfoManager();
            mgr.login_email = "amy@example.com";
            Assert.False(mgr.isLogin());
            mgr.login_password = "pw";
            Assert.True(mgr.isLogin());
            mgr.login_password = "";
            Assert.False(mgr.isLogin());
        }

        [Fact]
        public void MetadataEntriesGiveFoldersAndFilesInMilliseconds()
        {
            JObject dir = JObject.Parse(@"{""n"":""Trip"",""is_dir"":true,""modified"":1500000000,""shared"":""True""}");
            JObject file = JObject.Parse(@"{""n"":""a.JPG"",""size"":2048,""modified"":1500000000,""fv"":""True""}");

            FileItem d = FileItem.FileItemByMetadataResponse(dir, "UID1", "/home_amy", true);
            Assert.Equal(("/home_amy", "Trip", "/home_amy/Trip"), (d.FolderPath, d.Name, d.FullPath));
            Assert.True(d.IsDir && d.IsShared && !d.IsMedia);
            Assert.Equal(FileItem.FileType.FOLDER, d.fileType());
            Assert.Equal(1500000000000L, d.ModifiedTime); // the box sends seconds

            FileItem f = FileItem.FileItemByMetadataResponse(file, "UID1", "/", false);
            Assert.Equal(("/", "/a.JPG", 2048L), (f.FolderPath, f.FullPath, f.FileSize));
            Assert.True(f.Favorite && f.IsImage && f.IsMedia && !f.IsMusic && !f.IsShared);
            Assert.Equal(FileItem.FileType.PDF, FileItem.FileItemByMetadataResponse(JObject.Parse(@"{""n"":""b.pdf""}"), "UID1", "/", false).fileType());
        }

        [Fact]
        public void DisplayPathsUndoTheBoxPathsAndStayAsTheyAre()
        {
            string camera = "/home_amy/" + Resources.more_camerarolls + "/2020";
            Assert.Equal(camera, FileItem.getDisplayPath("/home_amy/Camera_Upload/2020"));
            Assert.Equal("/home_bob/docs", FileItem.getDisplayPath("/team/zendafen_team/home_bob/docs"));
            // A listing is shown only while the browsed path equals its display path.
            Assert.Equal(camera, FileItem.getDisplayPath(camera));
            Assert.Equal("/shared/bob/x", FileItem.getDisplayPath("/shared/bob/x"));
        }

        [Fact]
        public void FavouritesAndSharesGivePathsTheirPagesOpen()
        {
            JObject fav = JObject.Parse(@"{""path"":""/home_amy/docs/a.txt"",""size"":5,""modified"":1500000000}");
            FileItem f = new FileItem("/home_amy", fav, "UID1", 2);
            Assert.Equal(("/home_amy/docs", "a.txt", "/home_amy/docs/a.txt"), (f.FolderPath, f.Name, f.FullPath));
            Assert.True(f.Favorite);

            sharedFolderItem sfi = sharedFolderItem.getSharedFolderItemFromGen2Response(JObject.Parse(
                @"{""path"":""/home_bob/Trip"",""share_path"":""/shared/bob/Trip"",""from_user"":""bob"",""to_user"":""amy"",""permission"":""rw""}"), "UID1");
            Assert.Equal(("/home_bob/Trip", "Trip", "bob", "amy"), (sfi.FullPath, sfi.Name, sfi.FromUserId, sfi.ToUserId));
            Assert.True(sfi.CanWrite);
            FileItem s = FileItem.FileItemByShareFolderItem(sfi);
            Assert.Equal(("/shared/bob", "Trip", "bob"), (s.FolderPath, s.Name, s.OwnerStr));
            Assert.True(s.IsDir && s.canWrite);

            sharedFolderItem gen1 = sharedFolderItem.getSharedFolderItemFromResponse(JObject.Parse(
                @"{""file_path"":""/team/zendafen_team/home_bob/Trip"",""from_user"":""bob"",""user"":""amy"",""permission"":{""write"":0}}"), "UID1");
            Assert.Equal(("/home_bob/Trip", "bob", "amy"), (gen1.FullPath, gen1.FromUserId, gen1.ToUserId));
            Assert.False(gen1.CanWrite);
        }

        [Fact]
        public void EveryRecipientOfASharedFolderIsListedOnEachOfItsItems()
        {
            memberSharedDataManager mgr = new memberSharedDataManager();
            mgr.addFolderItem(new sharedFolderItem { ServerUid = "UID1", FullPath = "/home_amy/Trip", FromUserId = "amy", ToUserId = "bob", CanWrite = true });
            mgr.addFolderItem(new sharedFolderItem { ServerUid = "UID1", FullPath = "/home_amy/Trip", FromUserId = "amy", ToUserId = "cy" });
            mgr.applyPermissionListToFolderItem();
            mgr.appendModifyNodeToAllItem();
            mgr.appendModifyNodeToAllItem();

            foreach (sharedFolderItem sfi in mgr.shareFolderList)
            {
                Assert.Equal(new[] { "bob", "cy", "" }, sfi.PermissionList.ConvertAll(p => p.MemberId));
                Assert.Equal(new[] { Permission.ReadWrite, Permission.Read, Permission.None }, sfi.PermissionList.ConvertAll(p => p.permission));
                Assert.Equal(folderPermissionItem.ItemType.Modify, sfi.PermissionList[2].Type);
            }
            Assert.Equal(2, mgr.pathToPermissionList["/home_amy/Trip"].Count);
        }

        [Fact]
        public void ListsSortFoldersFirstThenSpecialFoldersByName()
        {
            FileItem Item(string name, bool dir, long time, string owner)
            {
                return new FileItem { Name = name, IsDir = dir, ModifiedTime = time, OwnerStr = owner };
            }
            List<FileItem> items = new List<FileItem> {
                Item("b.txt", false, 3, "u2"), Item("Zoo", true, 1, "u1"), Item("Dropbox", true, 9, "u1"),
                Item("a.txt", false, 1, "u1"), Item("Camera_Upload", true, 5, "u1"), Item("Art", true, 2, "u2") };

            items.Sort(new FileListItemComparer(false));
            Assert.Equal(new[] { "Camera_Upload", "Dropbox", "Zoo", "Art", "b.txt", "a.txt" }, items.ConvertAll(i => i.Name));
            items.Sort(new FileListItemByTimeComparer(true));
            Assert.Equal(new[] { "Camera_Upload", "Dropbox", "Zoo", "Art", "a.txt", "b.txt" }, items.ConvertAll(i => i.Name));

            // The owner column sorts by the member names the member list gives.
            memberInfoManager.Instance.MembersDic = new Dictionary<string, memberItem> {
                { "u1", new memberItem { MemberID = "u1", Name = "Zed" } }, { "u2", new memberItem { MemberID = "u2", Name = "Ann" } } };
            items.Sort(new FileListItemByOwnerComparer(true));
            Assert.Equal(new[] { "Camera_Upload", "Dropbox", "Art", "Zoo", "b.txt", "a.txt" }, items.ConvertAll(i => i.Name));
        }
    }
}
