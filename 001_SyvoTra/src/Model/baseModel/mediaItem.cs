/*
 * Holds one media file's state for data binding, raising PropertyChanged from each stored
 * property's setter so views refresh. The two static factories build items from a FileItem or a
 * CategoryItem. The CategoryItem path also groups duplicates: the primary item and each distinct
 * duplicate share a single DupList whose first entry is the primary. Read-only properties compute
 * their values on every read: a display path that swaps a home folder's owner for an alias, and
 * formatted size and time strings.
 */
using SyvoTra.Helpers;
using CommonClass;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using ZetaLongPaths;

namespace SyvoTra.Model.baseModel
{
    public class mediaItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Does nothing when no handler is attached. It is public, so other code can raise
        /// notifications on this item, including for the derived properties.
        /// </summary>
        public void RaisePropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// A new item counts as a writable image with zero size and time until a factory or a
        /// setter fills these in.
        /// </summary>
        private string _folderPath = "";
        private string _name = "";
        private bool _favorite = false;
        private bool _isShared = false;
        private bool _quickview = false;
        private bool _canWrite = true;
        private bool _isImage = true;
        private bool _isVideo = false;
        private Int64 _filesize = 0;
        private Int64 _modifiedTime = 0;

        public mediaItem()
        {
        }

        public String serverUid { get; set; }
        public String FolderPath
        {
            get { return _folderPath; }
            set
            {
                _folderPath = value;
                RaisePropertyChanged("FolderPath");
            }
        }
        public String Name
        {
            get { return _name; }
            set { _name = value; RaisePropertyChanged("Name"); }
        }
       
        /* Example: folderpath = /admin/foldera, Name= image.jpg
         * remotePath = /admin_adminalias/foldera/image.jpg
         */ 
        public String remotePath
        {
            // The path is computed on each read and raises no notification of its own. Trace for
            // "/home_admin/foldera": splitting on '/' gives "", "home_admin", "foldera". Splitting
            // "home_admin" on '_' gives the name "admin". The remainder is the text after
            // "/home_admin", which is "/foldera". If the active server's username is "admin", the
            // result is "/<userAlias>/foldera/image.jpg".
            get
            {
                //If the folder path is /home_admin, we need to show logined user's alias for its rule
                String replacedPath = "";
                if (FolderPath.StartsWith("/home_"))
                {
                    //Now start conversion
                    String[] splitFirstLevel = FolderPath.Split('/');
                    if (splitFirstLevel.Length > 1)//if length is 2, it is '' and RootMemberRule. 
                    {
                        String[] splitSecondLevel = splitFirstLevel[1].Split('_');
                        if (splitSecondLevel.Length > 1)
                        {
                            String splitFirstNname = splitSecondLevel[1];
                            // Skipping the first segment plus its leading slash leaves the rest of
                            // the path with its own leading slash, or an empty string when the
                            // folder is the home root itself.
                            String remainder = FolderPath.Substring(splitFirstLevel[1].Length + 1);

                            // With an active server, only that server's own user is mapped. Any
                            // other owner falls through to the plain path at the end. With no
                            // active server, the owner is looked up among the known members
                            // instead.
                            if (serverInfoManager.instance.ActiveServer != null)
                            {
                                if (serverInfoManager.instance.ActiveServer.username == splitFirstNname)
                                {
                                    return String.Format("/{0}{1}/{2}", serverInfoManager.instance.ActiveServer.userAlias,
                                       remainder, _name);
                                }
                            }
                            else
                            {
                                //AdminGet
                                if(memberInfoManager.Instance.MembersDic.ContainsKey(splitFirstNname))
                                {
                                    return String.Format("/{0}{1}/{2}", memberInfoManager.Instance.MembersDic[splitFirstNname].Name,
                                      remainder, _name);
                                }
                            }
                        }
                    }
                }
                else if (FolderPath.StartsWith(FCInfo.BASEROOT))
                {
                    // Here the owner is the first segment after the base root. For a removeBase of
                    // "bob/trip", membername is "bob" and remainder is "/trip". If nothing follows
                    // the owner, remainder is empty.
                    String removeBase = FolderPath.Substring(FCInfo.BASEROOT.Length);

                    String[] splitFirstLevel = removeBase.Split('/');
                    String membername = splitFirstLevel[0];
                    String remainder = removeBase.Substring(splitFirstLevel[0].Length);

                    if (serverInfoManager.instance.ActiveServer != null)
                    {
                        if (serverInfoManager.instance.ActiveServer.username == membername)
                        {
                            return String.Format("/{0}{1}/{2}", serverInfoManager.instance.ActiveServer.userAlias,
                               remainder, _name);
                        }
                    }
                    else
                    {
                        if (memberInfoManager.Instance.MembersDic.ContainsKey(membername))
                        {
                            return String.Format("/{0}{1}/{2}", memberInfoManager.Instance.MembersDic[membername].Name,
                              remainder, _name);
                        }
                    }
                }
                // This covers paths under neither prefix, as well as owners that match no user or
                // member: folder and name joined with a single slash.
                return String.Format("{0}/{1}", _folderPath, _name);
            }
        }
        public Boolean Favorite
        {
            get { return _favorite; }
            set { _favorite = value; RaisePropertyChanged("Favorite"); }
        }
        public Boolean IsShared
        {
            get { return _isShared; }
            set { _isShared = value; RaisePropertyChanged("IsShared"); }
        }
        public Boolean QuickView
        {
            get { return _quickview; }
            set { _quickview = value; RaisePropertyChanged("QuickView"); }
        }
        public Boolean canWrite
        {
            get { return _canWrite; }
            set { _canWrite = value; RaisePropertyChanged("canWrite"); }
        }
        public Boolean IsImage
        {
            get { return _isImage; }
            set { _isImage = value; RaisePropertyChanged("IsImage"); }
        }
        public Boolean IsVideo
        {
            get { return _isVideo; }
            set {
                _isVideo = value; RaisePropertyChanged("IsVideo"); }
        }
        public Int64 FileSize { 
            get { return _filesize; }
            set {
                _filesize = value; RaisePropertyChanged("FileSize"); 
            } 
        }
        /// <summary>
        /// The size is recomputed from the raw byte count on every read. Setting FileSize notifies
        /// only "FileSize".
        /// </summary>
        public String FileSizeStr { get { return Utilities.convertByteUnit(_filesize); } }
        public Int64 ModifiedTime
        {
            get { return _modifiedTime; }
            set
            {
                _modifiedTime = value;
                RaisePropertyChanged("ModifiedTime");
            }
        }
        public String ModifiedTimeStr
        {
            get
            {
                // The stored timestamp goes to the helper as a decimal string, and the resulting
                // DateTime is formatted for display.
                return DateUtil.getDispDateTime(TimeStamp.UnixTimeStampUTCMS_DataTime(_modifiedTime.ToString()),false);
            }
        }
        public String CacheHash { get; set; }
        public Int32 DuplicatedNum { get; set; }
        public ObservableCollection<mediaItem> DupList { get; set; }

        /// <summary>
        /// A FileItem carries no duplicate information, so DuplicatedNum is forced to 0 and DupList
        /// stays null.
        /// </summary>
        public static mediaItem factory(FileItem fi)
        {
            return new mediaItem()
            {
                serverUid = fi.ServerUid,
                FolderPath = fi.FolderPath,
                Name = fi.Name,
                Favorite = fi.Favorite,
                IsShared = fi.IsShared,
                IsImage = fi.IsImage,
                IsVideo = fi.IsVideo,
                ModifiedTime = fi.ModifiedTime,
                FileSize = (Int64)fi.FileSize,
                canWrite = fi.canWrite,
                DuplicatedNum = 0,
                QuickView = fi.QuickView
            };
        }
        public static mediaItem factory(CategoryItem ci, bool transDup = true)
        {
            mediaItem mi = new mediaItem();
            mi.serverUid = ci.uuid;
            mi.Name = ci.Name;
            mi.Favorite = ci.Favorite;
            // This assumes Path ends with "/" followed by Name. For Path "/photos/a.jpg" and Name
            // "a.jpg", the arithmetic is 13 - 5 - 1 = 7, giving "/photos". If Name is longer than
            // the path allows, Substring throws.
            mi.FolderPath = ci.Path.Substring(0, ci.Path.Length - ci.Name.Length - 1);
            mi.IsImage = ci.IsImage;
            mi.IsVideo = ci.IsVideo;
            mi.ModifiedTime = (Int64)ci.Mtime;
            mi.FileSize = ci.Size;
            // The item is writable only when both the file permission and the album permission
            // allow it.
            mi.canWrite = (ci.FilePermission && ci.AlbumPermission);
            mi.DuplicatedNum = ci.DuplicatedNum;
            mi.QuickView = ci.ThumbQV;

            // The primary goes in first, so index 0 of DupList is always this item. Items built
            // with transDup false never start their own list, which keeps the recursion to a
            // single level.
            if (transDup && mi.DuplicatedNum > 0)
            {
                mi.DupList = new ObservableCollection<mediaItem>();
                mi.DupList.Add(mi);

                //需求：要求第一个为原图，不管观看者是谁的duplicated file，都按照对应DB里头主要记录的第一笔资讯去使用
                for (int i = 0; i < ci.dupList.Count; i++)
                {
                    //但需要额外检查是原图的状况，update时间可能改掉，但还是相同
                    if (ci.Path != ci.dupList[i].Path)
                    {
                        // Each duplicate is built without duplicate expansion, then given the
                        // primary's list. Opening any member of the group therefore shows the same
                        // collection in the same order.
                        mediaItem mediaIt = factory(ci.dupList[i], false);
                        mediaIt.DupList = mi.DupList;
                        mi.DupList.Add(mediaIt);
                    }
                }
            }
            return mi;
        }
    }
}
