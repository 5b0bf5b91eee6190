using System;
using System.Collections.Generic;
using System.Linq;

using SyvoTra.Model;
using SyvoTra.Model.baseModel;

namespace SyvoTra.ViewModel.functionPage
{
    /// <summary>
    /// One row of the member-share list on the my-share page: a folder this account shares, with
    /// the members it is shared to. The share list carries no time, so modTime stays 0 until
    /// the folder's own entry gives one.
    /// </summary>
    public class memberShareGUIItem
    {
        public string ServerUid { get; set; }
        public string Name { get; set; }
        public string FullPath { get; set; }
        /// <summary>
        /// Milliseconds.
        /// </summary>
        public long modTime { get; set; }
        public List<sharedFolderItem> Shares { get; set; }

        public memberShareGUIItem(string fullPath, List<sharedFolderItem> shares)
        {
            FullPath = fullPath;
            Shares = shares;
            ServerUid = shares.Count > 0 ? shares[0].ServerUid : "";
            Name = shares.Count > 0 ? shares[0].Name : fullPath.Substring(fullPath.LastIndexOf('/') + 1);
            modTime = 0;
        }

        public int memberCount
        {
            get { return Shares.Count; }
        }

        public string modTimeStr
        {
            get
            {
                if (modTime == 0)
                    return "";
                return CommonClass.DateUtil.getDispDateTime(CommonClass.TimeStamp.UnixTimeStampUTCMS_DataTime(modTime.ToString()), true);
            }
        }

        /// <summary>
        /// Each member with the permission it holds, e.g. "amy (View&amp;Edit), bob (View)".
        /// </summary>
        public string permissionStr
        {
            get
            {
                return string.Join(", ", Shares.Select(s => string.Format("{0} ({1})", memberName(s.ToUserId), s.CanWrite ? Properties.Resources.share_viewedit : Properties.Resources.com_view)));
            }
        }

        /// <summary>
        /// The folder as a file list item, for the detail page.
        /// </summary>
        public FileItem toFileItem()
        {
            FileItem fi = FileItem.FileItemByShareFolderItem(Shares[0]);
            fi.FullPath = FullPath;
            int split = FullPath.LastIndexOf('/');
            fi.FolderPath = split > 0 ? FullPath.Substring(0, split) : "/";
            fi.Name = Name;
            fi.ModifiedTime = modTime;
            return fi;
        }

        private static string memberName(string memberId)
        {
            if (memberId != null && memberInfoManager.Instance.MembersDic.ContainsKey(memberId))
                return memberInfoManager.Instance.MembersDic[memberId].Name;
            return memberId;
        }
    }
}
