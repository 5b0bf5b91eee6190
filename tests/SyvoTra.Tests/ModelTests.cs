using System.Collections.Generic;
using SyvoTra.Model;
using SyvoTra.Model.baseModel;
using Xunit;

namespace SyvoTra.Tests
{
    public class ModelTests
    {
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
