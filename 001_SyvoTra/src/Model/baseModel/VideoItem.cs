/*
 * Turns a server file-listing entry, or an existing PhotoItem, into a video entry, and supplies
 * the image shown for it. The ImagePath getter picks a cached thumbnail on disk when one is
 * usable. Otherwise it queues the item once per path in the shared MemoryObject dictionary and
 * stack, so other code can fetch the thumbnail, and returns the placeholder until then. Items are
 * built by the static getVideoItem overloads, and the constructor sets that placeholder first.
 */
using SyvoTra.Helpers;
using CommonClass;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using ZetaLongPaths;

namespace SyvoTra.Model.baseModel
{
    public class VideoItem : CategoryItem
    {
        /// <summary>
        /// Holds the fallback image, which is the placeholder set by the constructor unless
        /// reassigned; the getter returns it whenever no usable thumbnail file exists.
        /// </summary>
        private string _ImagePath = "";
        public string ImagePath
        {
            get
            {
                if (serverInfoManager.instance.ActiveServer == null)
                    return _ImagePath;

                string thumpath = "";
                // The high-resolution flag wins over the normal one; with neither set, no cache
                // lookup or queuing happens.
                if (ThumbHQ)
                    thumpath = imageCacheHelper.instance.getImageCachePath2(serverInfoManager.instance.ActiveServer.uuid, Path, Cache, imageCacheHelper.ThumbnailType.HiRes);
                else if (Thumb)
                    thumpath = imageCacheHelper.instance.getImageCachePath2(serverInfoManager.instance.ActiveServer.uuid, Path, Cache, imageCacheHelper.ThumbnailType.Normal);
                else
                    return _ImagePath;

                // Files of 512 bytes or less are treated as not yet usable and lead to the queuing
                // branch, just like a missing file.
                if (System.IO.File.Exists(thumpath) && new ZlpFileInfo(thumpath).Length > 512)
                {
                    return thumpath;
                }
                else
                {
                    if (MemoryObject.memory_video_thumb_view_dic == null)
                        MemoryObject.memory_video_thumb_view_dic = new Dictionary<string, VideoItem>();

                    lock (MemoryObject.memory_video_thumb_view_dic)
                    {
                        // Keying by Path makes repeated reads of ImagePath, as a bound view
                        // refreshes, queue each path at most once; the dictionary and stack are
                        // only changed inside this lock.
                        if (!MemoryObject.memory_video_thumb_view_dic.ContainsKey(Path))
                        {
                            // Stamps the item with the active server's uuid at queue time.
                            uuid = serverInfoManager.instance.ActiveServer.uuid;
                            MemoryObject.memory_video_thumb_view_dic.Add(Path, this);

                            MemoryObject.memory_video_thumb_view_stack.Push(this);
                        }
                    }

                    return _ImagePath;
                }
            }
            set
            {
                _ImagePath = value;
                // Goes through RaisePropertyChanged so a bound view can pick up a new path once
                // one is assigned.
                RaisePropertyChanged("ImagePath");
            }
        }
        public VideoItem()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            if (null == assembly) assembly = Assembly.GetCallingAssembly();
            // Uses the setter, so a new item starts with the generic video icon and raises a
            // change notification.
            ImagePath = "pack://application:,,,/" + assembly.GetName().Name + ";component/resource/image/fileTypes/96/ico-filetype-video.png";
        }

        public VideoItem shallowCopy()
        {
            // MemberwiseClone copies field values only, so reference-typed fields stay shared
            // between the copy and this item.
            return (VideoItem)this.MemberwiseClone(); ;
        }

        public static VideoItem getVideoItem(JToken item, int update_key, string uuid, bool isGen2 = true)
        {
            if (item == null) return null;
            // A missing or empty "path" yields null, so callers must skip null results.
            string path = item.GetValue<string>("path", "");
            if (path == null || path == "")
                return null;

            VideoItem citem = new VideoItem();
            // Keeps everything from the first "/home_…/" segment on, e.g. "/vol/home_a/x.mp4"
            // becomes "/home_a/x.mp4"; paths without such a segment stay as they are.
            Match m1 = new Regex("^.+(\\/home_.+?\\/.+)", RegexOptions.IgnoreCase).Match(path);
            if (m1.Success)
            {
                path = m1.Groups[1].Value;
            }
            if (path.IndexOf("/shared/") == 0 && memberSharedDataManager.Instance.shareToMeFolderList != null)
            {
                foreach (sharedFolderItem item2 in memberSharedDataManager.Instance.shareToMeFolderList)
                {
                    // The trailing "/" stops a share at "/shared/a" from matching "/shared/ab/…".
                    // The first matching share sets write permission.
                    if (path.IndexOf(item2.SharePath + "/") == 0)
                    {
                        citem.FilePermission = item2.CanWrite;
                        break;
                    }
                }
            }
            citem.Path = path;
            citem.Exif = item.GetValue<double>("modified", 0);
            // Converts the listing's modified time to milliseconds, e.g. 1.5 becomes 1500, and
            // Mtime and the sort key share that value.
            citem.Exif *= 1000;
            citem.Mtime = citem.Exif;
            citem.ExifSort = citem.Exif;
            citem.Size = item.GetValue<long>("size", 0);
            // Each flag counts as set unless its text is anything other than "True", so a missing
            // key means set.
            citem.Comment = item.GetValue<string>("cm", "True") == "True" ? 1 : 0;
            citem.Favorite = (item.GetValue<string>("fv", "True") == "True" ? 1 : 0) != 0;
            citem.Thumb = (item.GetValue<string>("tb", "True") == "True" ? 1 : 0) != 0;
            citem.ThumbHQ = (item.GetValue<string>("hi", "True") == "True" ? 1 : 0) != 0;
            citem.ThumbQV = (item.GetValue<string>("qv", "True") == "True" ? 1 : 0) != 0;
            citem.Fid = item.GetValue<string>("file_id", "");
            citem.Aid = item.GetValue<string>("album_id", "");
            citem.UpdateKey = update_key;
            citem.BinUuid = item.GetValue<string>("binary_uuid", "");
            citem.Duration = item.GetValue<string>("duration", "");
            // The cache key is the MD5 of Name followed by the size text, and must run after Size
            // is assigned.
            citem.Cache = imageCacheHelper.getMD5(citem.Name + citem.Size.ToString());
            citem.uuid = uuid;

            return citem;
        }

        public static VideoItem getVideoItem(PhotoItem pi)
        {
            // Copies Cache and the other fields from the photo rather than recomputing them, so
            // the video entry shares the photo's thumbnail cache key.
            return new VideoItem()
            {
                Path = pi.Path,
                Exif = pi.Exif,
                Mtime = pi.Mtime,
                Size = pi.Size,
                Thumb = pi.Thumb,
                ThumbQV = pi.ThumbQV,
                ThumbHQ = pi.ThumbHQ,
                Favorite = pi.Favorite,
                Comment = pi.Comment,
                UpdateKey = pi.UpdateKey,
                Cache = pi.Cache,
                DateTitle = pi.DateTitle,
                Duration = pi.Duration,
                Fid = pi.Fid,
                Aid = pi.Aid,
                BinUuid = pi.BinUuid,
                DuplicatedNum = pi.DuplicatedNum,
                isSelect = pi.isSelect,
                ExifSort = pi.ExifSort,
                uuid = pi.uuid,
                FilePermission = pi.FilePermission,
                AlbumPermission = pi.AlbumPermission
            };
        }
    }
}
