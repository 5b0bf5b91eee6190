using SyvoTra.Model.baseModel;

namespace SyvoTra.Model
{
    /// <summary>
    /// The permission one member holds on a shared folder. A Modify entry carries no member; it
    /// ends a folder's list and stands for the edit button.
    /// </summary>
    public class folderPermissionItem
    {
        public enum ItemType
        {
            NormalTemplate,
            Modify
        }

        public ItemType Type { get; set; }
        public string ServerUid { get; set; }
        /// <summary>
        /// Whole path of the shared folder.
        /// </summary>
        public string FolderPath { get; set; }
        public string MemberId { get; set; }
        public Permission permission { get; set; }

        public folderPermissionItem(string serverUid, string folderPath, string memberId, bool canWrite)
        {
            Type = ItemType.NormalTemplate;
            ServerUid = serverUid;
            FolderPath = folderPath;
            MemberId = memberId;
            permission = canWrite ? Permission.ReadWrite : Permission.Read;
        }

        public static folderPermissionItem getModifyItem(string serverUid, string folderPath)
        {
            return new folderPermissionItem(serverUid, folderPath, "", false)
            {
                Type = ItemType.Modify,
                permission = Permission.None
            };
        }
    }
}
