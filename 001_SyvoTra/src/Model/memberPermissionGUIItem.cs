using SyvoTra.Model.baseModel;

namespace SyvoTra.Model
{
    /// <summary>
    /// A row of the permission editor: the owner, or one member with the permission it holds on a
    /// folder or an album.
    /// </summary>
    public class memberPermissionGUIItem
    {
        public enum PermissionGUIItemType
        {
            OWNER,
            MEMBER
        }

        public enum SourceItemType
        {
            FOLDER,
            ALBUM
        }

        /// <summary>
        /// ALL marks a permission every member holds alike; such rows of the camera folders are
        /// shown read-only.
        /// </summary>
        public enum PermissionSourceType
        {
            NORMAL,
            ALL
        }

        public PermissionGUIItemType ItemType { get; set; }
        public SourceItemType SourceItem { get; set; }
        public PermissionSourceType SourceType { get; set; }
        public string ServerUid { get; set; }
        public string MemberId { get; set; }
        public string Name { get; set; }
        public string FolderPath { get; set; }
        public string AlbumId { get; set; }
        public Permission permission { get; set; }

        /// <summary>
        /// The heading of the row's group in the permission editor, which groups by this.
        /// </summary>
        public string ItemTypeStr
        {
            get { return ItemType == PermissionGUIItemType.OWNER ? SyvoTra.Properties.Resources.share_folderowner : SyvoTra.Properties.Resources.com_membersharing; }
        }

        public memberPermissionGUIItem()
        {
            ItemType = PermissionGUIItemType.MEMBER;
            SourceItem = SourceItemType.FOLDER;
            SourceType = PermissionSourceType.NORMAL;
            ServerUid = "";
            MemberId = "";
            Name = "";
            FolderPath = "";
            AlbumId = "";
            permission = Permission.None;
        }

        public void initPermission(Permission p)
        {
            permission = p;
        }

        public static memberPermissionGUIItem createOwnerItem(string uuid, string username, string displayName, SourceItemType type)
        {
            return new memberPermissionGUIItem()
            {
                ItemType = PermissionGUIItemType.OWNER,
                SourceItem = type,
                ServerUid = uuid,
                MemberId = username,
                Name = displayName,
                permission = Permission.ReadWrite
            };
        }

        public static memberPermissionGUIItem createFromMemberItem(memberItem item, string folderPath)
        {
            return new memberPermissionGUIItem()
            {
                SourceItem = SourceItemType.FOLDER,
                ServerUid = item.ServerUID,
                MemberId = item.MemberID,
                Name = item.Name,
                FolderPath = folderPath
            };
        }

        public static memberPermissionGUIItem createFromMemberItemAndAlbumId(memberItem item, string albumId)
        {
            return new memberPermissionGUIItem()
            {
                SourceItem = SourceItemType.ALBUM,
                ServerUid = item.ServerUID,
                MemberId = item.MemberID,
                Name = item.Name,
                AlbumId = albumId
            };
        }
    }
}
