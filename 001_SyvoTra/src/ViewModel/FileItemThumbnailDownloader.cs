using CommonClass;
using SyvoTra.Helpers;
using SyvoTra.Model;
using SyvoTra.Model.baseModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace SyvoTra.ViewModel
{
    /// <summary>
    /// Fetches the thumbnails of the images in the files list into the image cache
    /// (imageCacheHelper, Normal size, named from the item's path), one at a time, each time the
    /// files page shows a new listing. Images already cached are skipped.
    /// </summary>
    public class FileItemThumbnailDownloader
    {
        public static readonly FileItemThumbnailDownloader instance = new FileItemThumbnailDownloader();

        private bool _inited;
        private Queue<FileItem> _queue = new Queue<FileItem>();
        private bool _running;

        private FileItemThumbnailDownloader()
        {
        }

        /// <summary>
        /// Starts following the files list; later calls do nothing.
        /// </summary>
        public void init()
        {
            if (_inited)
                return;
            _inited = true;
            shareData.Instance.PropertyChanged += shareData_PropertyChanged;
        }

        private void shareData_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "CurFileItems" || shareData.Instance.CurFileItems == null)
                return;

            List<FileItem> images = new List<FileItem>();
            foreach (FileItem fi in shareData.Instance.CurFileItems)
            {
                if (fi.IsImage)
                    images.Add(fi);
            }
            lock (_queue)
            {
                _queue.Clear();
                foreach (FileItem fi in images)
                    _queue.Enqueue(fi);
                if (_running || _queue.Count == 0)
                    return;
                _running = true;
            }
            Task.Run(() => { worker(); });
        }

        private void worker()
        {
            while (true)
            {
                FileItem fi;
                lock (_queue)
                {
                    if (_queue.Count == 0)
                    {
                        _running = false;
                        return;
                    }
                    fi = _queue.Dequeue();
                }
                if (serverInfoManager.instance.serverDic == null || !serverInfoManager.instance.serverDic.ContainsKey(fi.ServerUid))
                    continue;

                FCInfo info = serverInfoManager.instance.serverDic[fi.ServerUid].shallowCopy();
                string path = fi.FolderPath + "/" + fi.Name;
                string cachePath = imageCacheHelper.instance.getImageCachePath2(fi.ServerUid, path, "", imageCacheHelper.ThumbnailType.Normal);
                if (File.Exists(cachePath))
                    continue;

                ManualResetEvent manualEvent = new ManualResetEvent(false);
                imageCacheHelper.instance.downloadImageThumbnail(info, path, cachePath, imageCacheHelper.ThumbnailType.Normal, (jObj, headers, wcHeaders) =>
                {
                    Utilities.safeSetManualEvent(ref manualEvent);
                });
                manualEvent.WaitOne();
                manualEvent.Dispose();
            }
        }
    }
}
