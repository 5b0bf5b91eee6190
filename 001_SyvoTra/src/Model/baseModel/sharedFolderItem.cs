using CommonClass;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace SyvoTra.Model.baseModel
{
    /// <summary>
    /// A folder shared by one member to another, also a row of the memberShare cache (the columns
    /// are the properties of the same name). FullPath is the folder at its owner; SharePath is
    /// where the recipient finds it, under /shared.
    /// </summary>
    public class sharedFolderItem
    {
        public string ServerUid { get; set; }
        public string Name { get; set; }
        public string FullPath { get; set; }
        public string SharePath { get; set; }
        public string FromUserId { get; set; }
        public string ToUserId { get; set; }
        public bool CanWrite { get; set; }
        /// <summary>
        /// Filled by memberSharedDataManager for the folders this account shares.
        /// </summary>
        public List<folderPermissionItem> PermissionList { get; set; }

        public sharedFolderItem()
        {
            ServerUid = "";
            Name = "";
            FullPath = "";
            SharePath = "";
            FromUserId = "";
            ToUserId = "";
            CanWrite = false;
            PermissionList = new List<folderPermissionItem>();
        }

        /// <summary>
        /// A share_list entry of a modelID 2 box: path, share_path, from_user, to_user,
        /// permission ("rw" or "ro").
        /// </summary>
        public static sharedFolderItem getSharedFolderItemFromGen2Response(JObject item, string uuid)
        {
            sharedFolderItem sfi = new sharedFolderItem();
            sfi.ServerUid = uuid;
            sfi.setPath(item.GetValue<string>("path", ""));
            sfi.SharePath = item.GetValue<string>("share_path", "");
            sfi.FromUserId = item.GetValue<string>("from_user", "");
            sfi.ToUserId = item.GetValue<string>("to_user", "");
            sfi.CanWrite = item.GetValue<string>("permission", "ro") == "rw";
            return sfi;
        }

        /// <summary>
        /// A share_file entry of a modelID 1 box, in the form FileCruiserAPI.shareFile sends:
        /// file_path, user (the recipient), permission.write (0 or 1), with from_user and
        /// share_path.
        /// </summary>
        public static sharedFolderItem getSharedFolderItemFromResponse(JObject item, string uuid)
        {
            sharedFolderItem sfi = new sharedFolderItem();
            sfi.ServerUid = uuid;
            sfi.setPath(item.GetValue<string>("file_path", ""));
            sfi.SharePath = item.GetValue<string>("share_path", "");
            sfi.FromUserId = item.GetValue<string>("from_user", "");
            sfi.ToUserId = item.GetValue<string>("user", "");
            JToken permission = item.GetValue("permission");
            sfi.CanWrite = permission != null && permission.GetValue<int>("write", 0) == 1;
            return sfi;
        }

        /// <summary>
        /// The path of the box is kept in the form the file lists show, so it matches FileItem
        /// paths; the name is its last part.
        /// </summary>
        private void setPath(string path)
        {
            FullPath = FileItem.getDisplayPath(path);
            Name = FullPath.Substring(FullPath.LastIndexOf('/') + 1);
        }
    }
}
