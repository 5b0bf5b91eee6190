/*
 * Supplies equality comparers for trash items, a static process-wide cache of photo, video and
 * album items with display flags, and a photo model built from server JSON. getPhotoItem turns one
 * JSON entry into a PhotoItem: it shortens the path, picks a date, converts the times to
 * milliseconds and builds a cache key. When ImagePath is read, it returns a cached thumbnail file
 * if one is usable. Otherwise it registers the item once per path in MemoryObject's photo view
 * dictionary and stack, and returns the default icon. The getter creates that dictionary if it is
 * missing but not the stack, so MemoryObject.initObj must run before any ImagePath read that
 * reaches that point.
 */
namespace SyvoTra.Model.baseModel
{
    using SyvoTra.Helpers;
    using SyvoTra.Model;
    using SyvoTra.Module.MemoryMgr;
    using CefSharp;
    using CefSharp.Wpf;
    using CommonClass;
    using ExifLib;
    using Microsoft.Win32;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Data.SQLite;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.IO;
    using System.IO.Compression;
    using System.Net.Http;
    using System.Net.NetworkInformation;
    using System.Reflection;
    using System.Security.Cryptography;
    using System.ServiceModel;
    using System.Text.RegularExpressions;
    using System.Windows;

    /// <summary>
    /// Two items are equal when their Name strings match, and the hash also comes from Name, so
    /// Distinct or HashSet remove same-named duplicates. A null item or null Name throws.
    /// </summary>
    public class TrashItemNameEqualityCompare : IEqualityComparer<trashFileItem>
    {
        public bool Equals(trashFileItem x, trashFileItem y)
        {
            bool flag = false;
            if (x.Name != y.Name)
            {
                return flag;
            }
            return true;
        }

        public int GetHashCode(trashFileItem obj)
        {
            return obj.Name.GetHashCode();
        }
    }

    /// <summary>
    /// Same as the name comparer but keyed on ID, so items with different names still count as
    /// duplicates when their IDs match.
    /// </summary>
    public class TrashItemIDEqualityCompare : IEqualityComparer<trashFileItem>
    {
        public bool Equals(trashFileItem x, trashFileItem y)
        {
            bool flag = false;
            if (x.ID != y.ID)
            {
                return flag;
            }
            return true;
        }

        public int GetHashCode(trashFileItem obj)
        {
            return obj.ID.GetHashCode();
        }
    }

    /// <summary>
    /// All members are static, so every caller shares these collections and flags. Nothing here
    /// synchronizes access except the lock that ImagePath takes on the photo view dictionary.
    /// </summary>
    public class MemoryObject
    {
        public static string select_album_name = "";
        public static string select_album_id = "";
        public static string select_fids = "";
        /// <summary>
        /// Photo items waiting for a thumbnail, keyed by Path. ImagePath adds each path at most
        /// once.
        /// </summary>
        public static Dictionary<string, PhotoItem> memory_photo_thumb_view_dic;
        /// <summary>
        /// The same waiting items in push order, so the most recently requested item comes off
        /// first.
        /// </summary>
        public static Stack<PhotoItem> memory_photo_thumb_view_stack;
        public static Dictionary<string, PhotoItem> memory_photo_thumb_dic;
        public static Dictionary<string, PhotoItem> memory_photo_delete_dic;
        public static Dictionary<string, VideoItem> memory_video_thumb_view_dic;
        public static Stack<VideoItem> memory_video_thumb_view_stack;
        public static Dictionary<string, VideoItem> memory_video_thumb_dic;
        public static Dictionary<string, AlbumItem> memory_album_thumb_view_dic;
        public static Stack<AlbumItem> memory_album_thumb_view_stack;
        public static Dictionary<string, AlbumItem> memory_album_thumb_dic;
        public static ObservableCollection<OPItem> downloadlist;
        public static bool isShowDuplicatedPhoto = false;
        public static bool isShowTimeLine = true;
        public static bool isShowYear = true;
        public static bool isShowMonthDetail = true;
        public static bool isReadFromDB = false;
        public static DateTime currentQueryMonth = DateTime.MaxValue;
        public static DateTime currentVideoQueryMonth = DateTime.MaxValue;

        /// <summary>
        /// Safe to call repeatedly: it only creates collections that are still null, so existing
        /// contents survive.
        /// </summary>
        public static void initObj()
        {
            if (memory_photo_thumb_dic == null)
            {
                memory_photo_thumb_dic = new Dictionary<string, PhotoItem>();
            }
            if (memory_photo_thumb_view_dic == null)
            {
                memory_photo_thumb_view_dic = new Dictionary<string, PhotoItem>();
            }
            if (memory_photo_thumb_view_stack == null)
            {
                memory_photo_thumb_view_stack = new Stack<PhotoItem>();
            }
            if (memory_video_thumb_dic == null)
            {
                memory_video_thumb_dic = new Dictionary<string, VideoItem>();
            }
            if (memory_video_thumb_view_dic == null)
            {
                memory_video_thumb_view_dic = new Dictionary<string, VideoItem>();
            }
            if (memory_video_thumb_view_stack == null)
            {
                memory_video_thumb_view_stack = new Stack<VideoItem>();
            }
            if (memory_album_thumb_dic == null)
            {
                memory_album_thumb_dic = new Dictionary<string, AlbumItem>();
            }
            if (memory_album_thumb_view_dic == null)
            {
                memory_album_thumb_view_dic = new Dictionary<string, AlbumItem>();
            }
            if (memory_album_thumb_view_stack == null)
            {
                memory_album_thumb_view_stack = new Stack<AlbumItem>();
            }
            if (downloadlist == null)
            {
                downloadlist = new ObservableCollection<OPItem>();
            }
            // isReadFromDB ensures the duplicate-photo setting is loaded from the database only on
            // the first call, so later in-memory changes are not overwritten.
            if (!isReadFromDB)
            {
                isShowDuplicatedPhoto = MemoryMgrDB.getShowDuplicatedPhoto();
                isReadFromDB = true;
            }
        }
    }

    public class PhotoItem : CategoryItem
    {
        private string _ImagePath = "";

        /// <summary>
        /// Starts with the built-in file-type icon as a pack URI that uses the running assembly's
        /// name. The getter falls back to this whenever no thumbnail file is usable.
        /// </summary>
        public PhotoItem()
        {
            Assembly executingAssembly = Assembly.GetExecutingAssembly();
            if (null == executingAssembly)
            {
                executingAssembly = Assembly.GetCallingAssembly();
            }
            this.ImagePath = "pack://application:,,,/" + executingAssembly.GetName().Name + ";component/resource/image/fileTypes/96/ico-filetype-image.png";
        }

        /// <summary>
        /// MemberwiseClone copies field values only, so any reference-type fields are shared
        /// between the copy and the original.
        /// </summary>
        public PhotoItem shallowCopy()
        {
            return (PhotoItem) base.MemberwiseClone();
        }

        /// <summary>
        /// Returns null when the token is null or its "path" is missing or empty; otherwise every
        /// field is filled from the token, with defaults for absent keys.
        /// </summary>
        public static PhotoItem getPhotoItem(JToken item, int update_key, string uuid, bool isGen2 = true)
        {
            if (item == null)
            {
                return null;
            }
            string str = JObjectExt.GetValue<string>(item, "path", "");
            if ((str == null) || (str == ""))
            {
                return null;
            }
            PhotoItem item2 = new PhotoItem();
            // Greedy ^.+ keeps the last "/home_" segment that has something after it, e.g.
            // "/vol1/home_abc/photos/a.jpg" becomes "/home_abc/photos/a.jpg". A path already
            // starting with "/home_" does not match and is kept as is.
            Match match = new Regex("^.+(\\/home_.+?\\/.+)", RegexOptions.IgnoreCase).Match(str);
            if (match.Success)
            {
                str = match.Groups[1].Value;
            }
            // For shared paths, the first shared folder whose SharePath plus "/" prefixes the path
            // supplies the write permission. The slash stops "/shared/a" from matching
            // "/shared/ab/x.jpg". With no match, FilePermission keeps its default.
            if ((str.IndexOf("/shared/") == 0) && (memberSharedDataManager.Instance.shareToMeFolderList != null))
            {
                foreach (sharedFolderItem item3 in memberSharedDataManager.Instance.shareToMeFolderList)
                {
                    if (str.IndexOf(item3.SharePath + "/") == 0)
                    {
                        item2.FilePermission = item3.CanWrite;
                        break;
                    }
                }
            }
            item2.Path = str;
            if (isGen2)
            {
                item2.ExifOK = JObjectExt.GetValue<int>(item, "exif_date_ok", 0);
                // Only a real EXIF date gets a sort key shifted by the local UTC offset, e.g. at
                // UTC+8, ExifSort = Exif − 28800. Exif itself stays unshifted.
                if (1 == item2.ExifOK)
                {
                    item2.Exif = JObjectExt.GetValue<double>(item, "exif_date", 0.0);
                    item2.ExifSort = item2.Exif - DateTimeOffset.Now.Offset.TotalSeconds;
                }
                else
                {
                    item2.Exif = JObjectExt.GetValue<double>(item, "modified", 0.0);
                    item2.ExifSort = item2.Exif;
                }
            }
            else
            {
                item2.Exif = JObjectExt.GetValue<double>(item, "modified", 0.0);
                item2.ExifSort = item2.Exif;
            }
            // All three times arrive in seconds and are scaled to milliseconds here, after the
            // sort key has been derived.
            item2.Exif *= 1000.0;
            item2.Mtime = JObjectExt.GetValue<double>(item, "modified", 0.0);
            item2.Mtime *= 1000.0;
            item2.ExifSort *= 1000.0;
            item2.Size = JObjectExt.GetValue<long>(item, "size", 0L);
            // A missing key defaults to "True", so the flag becomes 1 or true. The comparison is
            // case-sensitive, so "true" or any other text gives 0 or false.
            item2.Comment = (JObjectExt.GetValue<string>(item, "cm", "True") == "True") ? 1 : 0;
            item2.Favorite = ((JObjectExt.GetValue<string>(item, "fv", "True") == "True") ? 1 : 0) != 0;
            item2.Thumb = ((JObjectExt.GetValue<string>(item, "tb", "True") == "True") ? 1 : 0) != 0;
            item2.ThumbHQ = ((JObjectExt.GetValue<string>(item, "hi", "True") == "True") ? 1 : 0) != 0;
            item2.ThumbQV = ((JObjectExt.GetValue<string>(item, "qv", "True") == "True") ? 1 : 0) != 0;
            item2.Fid = JObjectExt.GetValue<string>(item, "file_id", "");
            item2.Aid = JObjectExt.GetValue<string>(item, "album_id", "");
            item2.UpdateKey = update_key;
            item2.BinUuid = JObjectExt.GetValue<string>(item, "binary_uuid", "");
            item2.GPSLatitude = JObjectExt.GetValue<string>(item, "latitude", "0");
            item2.GPSLongitude = JObjectExt.GetValue<string>(item, "longitude", "0");
            // Cache key is the MD5 of Name followed by the size text, e.g. "a.jpg" and 1024 hash
            // "a.jpg1024".
            item2.Cache = imageCacheHelper.getMD5(item2.Name + item2.Size.ToString());
            item2.uuid = uuid;
            return item2;
        }

        public string ImagePath
        {
            get
            {
                // With no active server there is no cache location, so the default icon is
                // returned and nothing is queued.
                if (serverInfoManager.instance.ActiveServer == null)
                {
                    return this._ImagePath;
                }
                string thumbPath = "";
                // Hi-res thumbnails take priority. With neither flag set, the item has no
                // thumbnail to wait for, so it is not queued.
                if (this.ThumbHQ)
                {
                    thumbPath = imageCacheHelper.instance.getImageCachePath2(serverInfoManager.instance.ActiveServer.uuid, base.Path, this.Cache, imageCacheHelper.ThumbnailType.HiRes);
                }
                else
                {
                    if (!this.Thumb)
                    {
                        return this._ImagePath;
                    }
                    thumbPath = imageCacheHelper.instance.getImageCachePath2(serverInfoManager.instance.ActiveServer.uuid, base.Path, this.Cache, imageCacheHelper.ThumbnailType.Normal);
                }
                if (File.Exists(thumbPath))
                {
                    ZetaLongPaths.ZlpFileInfo info = new ZetaLongPaths.ZlpFileInfo(thumbPath);
                    // Files of 512 bytes or less are not accepted as thumbnails, and the item is
                    // queued as if no file existed.
                    if (info.Length > 0x200L)
                    {
                        return thumbPath;
                    }
                }
                if (MemoryObject.memory_photo_thumb_view_dic == null)
                {
                    MemoryObject.memory_photo_thumb_view_dic = new Dictionary<string, PhotoItem>();
                }
                // The lock serializes the check and add so two readers cannot register the same
                // path twice. The item is tagged with the active server's uuid when queued.
                lock (MemoryObject.memory_photo_thumb_view_dic)
                {
                    if (!MemoryObject.memory_photo_thumb_view_dic.ContainsKey(base.Path))
                    {
                        base.uuid = serverInfoManager.instance.ActiveServer.uuid;
                        MemoryObject.memory_photo_thumb_view_dic.Add(base.Path, this);
                        MemoryObject.memory_photo_thumb_view_stack.Push(this);
                    }
                    // The default icon is shown meanwhile. Assigning ImagePath raises a change
                    // notification, so bindings read the getter again and then pick up the cached
                    // file.
                    return this._ImagePath;
                }
            }
            set
            {
                this._ImagePath = value;
                base.RaisePropertyChanged("ImagePath");
            }
        }
    }
}
