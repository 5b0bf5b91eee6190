using System.Collections.Generic;
using System.Threading;
using SyvoTra.Helpers;
using SyvoTra.Model;
using SyvoTra.Model.baseModel;
using CommonClass;

namespace SyvoTra.Module.MemoryMgr
{
    /// <summary>
    /// Fetches the thumbnails the memories pages ask for. A photo, video or album whose cached
    /// thumbnail is missing puts itself on its MemoryObject *_thumb_view_stack (ImagePath getter);
    /// while action is set, a background thread takes the newest entry, downloads the thumbnail
    /// into the image cache and tells the item, whose ImagePath then gives the cached file.
    /// </summary>
    public class MemoryDownloadMgr
    {
        public static readonly MemoryDownloadMgr instance = new MemoryDownloadMgr();

        private Thread worker = null;
        private object workerLock = new object();

        private bool _action = false;
        public bool action
        {
            get { return _action; }
            set
            {
                _action = value;
                if (value)
                {
                    start();
                }
            }
        }

        private MemoryDownloadMgr()
        {
        }

        private void start()
        {
            lock (workerLock)
            {
                if (worker != null && worker.IsAlive)
                {
                    return;
                }
                worker = new Thread(run);
                worker.IsBackground = true;
                worker.Start();
            }
        }

        private void run()
        {
            while (_action)
            {
                // Photos first, then videos, then albums; a pause while all three are empty.
                if (!fetchPhoto() && !fetchVideo() && !fetchAlbum())
                {
                    Thread.Sleep(300);
                }
            }
        }

        private bool fetchPhoto()
        {
            PhotoItem item = null;
            if (MemoryObject.memory_photo_thumb_view_dic == null || MemoryObject.memory_photo_thumb_view_stack == null)
            {
                return false;
            }
            lock (MemoryObject.memory_photo_thumb_view_dic)
            {
                if (MemoryObject.memory_photo_thumb_view_stack.Count == 0)
                {
                    return false;
                }
                item = MemoryObject.memory_photo_thumb_view_stack.Pop();
            }
            download(item.uuid, item.Path, item.Cache, item.ThumbHQ ? imageCacheHelper.ThumbnailType.HiRes : imageCacheHelper.ThumbnailType.Normal);
            item.RaisePropertyChanged("ImagePath");
            return true;
        }

        private bool fetchVideo()
        {
            VideoItem item = null;
            if (MemoryObject.memory_video_thumb_view_dic == null || MemoryObject.memory_video_thumb_view_stack == null)
            {
                return false;
            }
            lock (MemoryObject.memory_video_thumb_view_dic)
            {
                if (MemoryObject.memory_video_thumb_view_stack.Count == 0)
                {
                    return false;
                }
                item = MemoryObject.memory_video_thumb_view_stack.Pop();
            }
            download(item.uuid, item.Path, item.Cache, item.ThumbHQ ? imageCacheHelper.ThumbnailType.HiRes : imageCacheHelper.ThumbnailType.Normal);
            item.RaisePropertyChanged("ImagePath");
            return true;
        }

        private bool fetchAlbum()
        {
            AlbumItem item = null;
            if (MemoryObject.memory_album_thumb_view_dic == null || MemoryObject.memory_album_thumb_view_stack == null)
            {
                return false;
            }
            lock (MemoryObject.memory_album_thumb_view_dic)
            {
                if (MemoryObject.memory_album_thumb_view_stack.Count == 0)
                {
                    return false;
                }
                item = MemoryObject.memory_album_thumb_view_stack.Pop();
            }
            // An album shows its cover's hi-res thumbnail.
            download(item.uuid, item.Path, item.Cache, imageCacheHelper.ThumbnailType.HiRes);
            item.RaisePropertyChanged("ImagePath");
            return true;
        }

        /// <summary>
        /// Downloads one thumbnail from the box uuid into its cache file and waits for the answer.
        /// An item of a box no longer known is skipped.
        /// </summary>
        private void download(string uuid, string path, string cache, imageCacheHelper.ThumbnailType type)
        {
            if (uuid == null || path == null || path == "" || !serverInfoManager.instance.serverDic.ContainsKey(uuid))
            {
                return;
            }
            FCInfo info = serverInfoManager.instance.serverDic[uuid].shallowCopy();
            string dest = imageCacheHelper.instance.getImageCachePath2(uuid, path, cache, type);
            ManualResetEvent manualEvent = new ManualResetEvent(false);
            imageCacheHelper.instance.downloadImageThumbnail(info, path, dest, type, (jObj, headers, wcHeaders) =>
            {
                manualEvent.Set();
            });
            manualEvent.WaitOne();
            manualEvent.Dispose();
        }
    }
}
