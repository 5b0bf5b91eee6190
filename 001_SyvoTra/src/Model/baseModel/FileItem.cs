using SyvoTra.Helpers;
using SyvoTra.Properties;
using CommonClass;
using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel;
using System.Text.RegularExpressions;

namespace SyvoTra.Model.baseModel
{
    /// <summary>
    /// A file or folder row of the files, favourites, recent, search and share lists, and of the
    /// metadata cache (the cache columns are the properties of the same name). ModifiedTime is in
    /// milliseconds; the box sends seconds, which the factories scale (as PhotoItem does).
    /// </summary>
    public class FileItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public void RaisePropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Same members as Utilities.FileType, so fileType() maps by name.
        /// </summary>
        public enum FileType
        {
            NONE, FOLDER, IMAGE, VIDEO, MUSIC, DOC, XLS, PPT, PDF, TXT, ZIP, PAGES, NUMBERS, KEYNOTE, BINARY, UNKNOWN
        }

        private string _folderPath = "";
        private string _name = "";
        private bool _favorite = false;
        private bool _isShared = false;
        private bool _canWrite = true;
        private Int64 _filesize = 0;
        private Int64 _modifiedTime = 0;

        public FileItem()
        {
            ServerUid = "";
            FullPath = "";
            OwnerStr = "";
            Revision = "";
        }

        /// <summary>
        /// A favourites entry (path and the fields of readEntry). FolderPath stays whole, as in
        /// the other lists, since the favourites page sends FolderPath + "/" + Name to the box for
        /// each operation; rootPath is not needed for it.
        /// </summary>
        public FileItem(string rootPath, JObject item, string serverUid, int modelID) : this()
        {
            ServerUid = serverUid;
            setPath(getDisplayPath(item.GetValue<string>("path", "")));
            readEntry(this, item);
            Favorite = true;
        }

        public String ServerUid { get; set; }
        public String FolderPath
        {
            get { return _folderPath; }
            set { _folderPath = value; RaisePropertyChanged("FolderPath"); }
        }
        public String Name
        {
            get { return _name; }
            set { _name = value; RaisePropertyChanged("Name"); }
        }
        /// <summary>
        /// The path on the box, kept when a listed Name is replaced by a localized one.
        /// </summary>
        public String FullPath { get; set; }
        public Boolean IsDir { get; set; }
        public Int64 FileSize
        {
            get { return _filesize; }
            set { _filesize = value; RaisePropertyChanged("FileSize"); }
        }
        public Int64 ModifiedTime
        {
            get { return _modifiedTime; }
            set { _modifiedTime = value; RaisePropertyChanged("ModifiedTime"); }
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
        public Boolean canWrite
        {
            get { return _canWrite; }
            set { _canWrite = value; RaisePropertyChanged("canWrite"); RaisePropertyChanged("canWriteStr"); }
        }
        public String canWriteStr
        {
            get { return _canWrite ? Resources.permission_editable : Resources.permission_viewonly; }
        }
        /// <summary>
        /// Member id of the owner.
        /// </summary>
        public String OwnerStr { get; set; }
        /// <summary>
        /// The owner's member name when the member is known, else the id.
        /// </summary>
        public String OwnerAlias
        {
            get
            {
                if (OwnerStr != null && memberInfoManager.Instance.MembersDic.ContainsKey(OwnerStr))
                    return memberInfoManager.Instance.MembersDic[OwnerStr].Name;
                return OwnerStr;
            }
        }
        public String Revision { get; set; }
        public Boolean QuickView { get; set; }
        public Boolean IsImage { get { return !IsDir && Utilities.isImage(_name); } }
        public Boolean IsVideo { get { return !IsDir && Utilities.isVideo(_name); } }
        public Boolean IsMusic { get { return fileType() == FileType.MUSIC; } }
        /// <summary>
        /// Images and videos, which open in the media viewer.
        /// </summary>
        public Boolean IsMedia { get { return IsImage || IsVideo; } }

        public FileType fileType()
        {
            if (IsDir)
                return FileType.FOLDER;
            FileType type;
            if (Enum.TryParse(Utilities.getFileTypeByExtension(System.IO.Path.GetExtension(_name)).ToString(), out type))
                return type;
            return FileType.UNKNOWN;
        }

        /// <summary>
        /// Copies share the PropertyChanged delegate with the original.
        /// </summary>
        public FileItem shallowCopy()
        {
            return (FileItem)this.MemberwiseClone();
        }

        /// <summary>
        /// Turns a path of the box into the path the lists show: the team prefix of modelID 1 is
        /// dropped and the camera folder takes its localized name, the reverse of
        /// ZendafenMisc.getZendafenPath. A shown path comes back unchanged.
        /// </summary>
        public static string getDisplayPath(string path)
        {
            if (path == null)
                return path;
            if (path.StartsWith("/team/zendafen_team/home"))
            {
                path = path.Substring("/team/zendafen_team".Length);
            }
            Match mImage = new Regex(@"\/(home_.+?\/)(Camera_Upload)").Match(path);
            if (mImage.Success)
            {
                path = path.Replace(mImage.Groups[1].Value + mImage.Groups[2].Value, mImage.Groups[1].Value + Resources.more_camerarolls);
            }
            return path;
        }

        #region factories
        /// <summary>
        /// A MetaData list entry: n (name) and the fields of readEntry. The folder is the one asked
        /// for.
        /// </summary>
        public static FileItem FileItemByMetadataResponse(JObject item, string uuid, string folderPath, bool isGen2)
        {
            FileItem fi = new FileItem();
            fi.ServerUid = uuid;
            fi.FolderPath = getDisplayPath(folderPath);
            fi.Name = item.GetValue<string>("n", "");
            fi.FullPath = joinPath(fi.FolderPath, fi.Name);
            readEntry(fi, item);
            return fi;
        }

        /// <summary>
        /// A search hit: path and the fields of readEntry.
        /// </summary>
        public static FileItem FileItemBySearchResponse(JObject item, string rootFolder, string uuid, bool isGen2)
        {
            FileItem fi = new FileItem();
            fi.ServerUid = uuid;
            fi.setPath(getDisplayPath(item.GetValue<string>("path", "")));
            readEntry(fi, item);
            return fi;
        }

        /// <summary>
        /// A recent_items entry names a folder (path, modified); the files of the root folder come
        /// as its file_items.
        /// </summary>
        public static FileItem FileItemByRecentResponse(JObject item, string uuid)
        {
            FileItem fi = new FileItem();
            fi.ServerUid = uuid;
            fi.setPath(getDisplayPath(item.GetValue<string>("path", "")));
            readEntry(fi, item);
            fi.IsDir = true;
            return fi;
        }

        /// <summary>
        /// A file_items entry of a recent folder: path, size, modified.
        /// </summary>
        public static FileItem FileItemByRecentFileResponse(JObject item, string uuid)
        {
            FileItem fi = new FileItem();
            fi.ServerUid = uuid;
            fi.setPath(getDisplayPath(item.GetValue<string>("path", "")));
            readEntry(fi, item);
            fi.IsDir = false;
            return fi;
        }

        /// <summary>
        /// A contents entry of a shared folder on a modelID 1 box, in the FileCruiser form of the
        /// revision list: path, is_dir, bytes, modified, rev.
        /// </summary>
        public static FileItem FileItemByShareMetadataResponse(JObject item, string uuid, string owner)
        {
            FileItem fi = new FileItem();
            fi.ServerUid = uuid;
            fi.setPath(getDisplayPath(item.GetValue<string>("path", "")));
            fi.IsDir = item.GetValue<bool>("is_dir", false);
            fi.FileSize = item.GetValue<long>("bytes", 0);
            fi.ModifiedTime = item.GetValue<long>("modified", 0) * 1000;
            fi.Revision = item.GetValue<string>("rev", "");
            fi.OwnerStr = owner;
            return fi;
        }

        /// <summary>
        /// A folder shared to this account, as listed at the share root.
        /// </summary>
        public static FileItem FileItemByShareFolderItem(sharedFolderItem sfi)
        {
            FileItem fi = new FileItem();
            fi.ServerUid = sfi.ServerUid;
            fi.setPath(sfi.SharePath);
            fi.IsDir = true;
            fi.IsShared = true;
            fi.OwnerStr = sfi.FromUserId;
            fi.canWrite = sfi.CanWrite;
            return fi;
        }

        /// <summary>
        /// The modelID 1 create_folder reply describes the new folder by its path.
        /// </summary>
        public static FileItem FileItemByCreateFolderResponse(JObject item, string rootPath, string uuid)
        {
            FileItem fi = new FileItem();
            fi.ServerUid = uuid;
            fi.setPath(getDisplayPath(item.GetValue<string>("path", "")));
            fi.IsDir = true;
            return fi;
        }

        /// <summary>
        /// The modelID 2 reply holds no entry; the folder is the path asked for.
        /// </summary>
        public static FileItem FileItemByCreateFolderGen2Response(JObject item, string path, string uuid)
        {
            return FileItemByCreateFolderSMBResponse(item, path, uuid);
        }

        /// <summary>
        /// The SMB reply holds no entry; the folder is the path asked for.
        /// </summary>
        public static FileItem FileItemByCreateFolderSMBResponse(JObject item, string path, string uuid)
        {
            FileItem fi = new FileItem();
            fi.ServerUid = uuid;
            fi.setPath(path);
            fi.IsDir = true;
            return fi;
        }
        #endregion

        /// <summary>
        /// Splits a whole path into FolderPath and Name: "/a/b" gives "/a" and "b", "/b" gives "/"
        /// and "b".
        /// </summary>
        private void setPath(string path)
        {
            FullPath = path;
            int split = path.LastIndexOf('/');
            FolderPath = split > 0 ? path.Substring(0, split) : "/";
            Name = path.Substring(split + 1);
        }

        private static string joinPath(string folder, string name)
        {
            return folder == "/" ? "/" + name : folder + "/" + name;
        }

        /// <summary>
        /// The fields every entry of the box may carry: is_dir, size, modified (seconds), fv, qv,
        /// shared, owner, rev. Flags are the strings "True"/"False".
        /// </summary>
        private static void readEntry(FileItem fi, JObject item)
        {
            fi.IsDir = item.GetValue<bool>("is_dir", false);
            fi.FileSize = item.GetValue<long>("size", 0);
            fi.ModifiedTime = item.GetValue<long>("modified", 0) * 1000;
            fi.Favorite = item.GetValue<string>("fv", "False") == "True";
            fi.QuickView = item.GetValue<string>("qv", "False") == "True";
            fi.IsShared = item.GetValue<string>("shared", "False") == "True";
            fi.OwnerStr = item.GetValue<string>("owner", "");
            fi.Revision = item.GetValue<string>("rev", "");
        }
    }
}
