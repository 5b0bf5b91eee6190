using CommonClass;
using Newtonsoft.Json.Linq;
using SyvoTra.Helpers;
using SyvoTra.Model;
using SyvoTra.Model.baseModel;
using SyvoTra.Module.httpAPI;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using ZetaLongPaths;

namespace SyvoTra.Module.DownloadMgr
{
    /// <summary>
    /// One row of the download panel: a file or folder the user chose, or one copy to the box's
    /// USB drive. parseItem turns it into DownloaderTaskItems, one per file, which DownloadManager
    /// runs; the row's status and sizes are stored in the download table (DownloadGuiItem).
    /// </summary>
    public class DownloaderGUIItem : INotifyPropertyChanged
    {
        /// <summary>
        /// The stored numbers matter: the download table skips rows whose status is 4 or 5.
        /// </summary>
        public enum DownloadStatus
        {
            WAIT_FOR_START = 0,
            WAIT_FOR_PARSE,
            DOWNLOADING,
            FAILED,
            CANCEL,
            FINISHED,
        }

        private const string USB_DOWNLOAD_NAME = "Download USB";
        private const string ALBUM_USB_DOWNLOAD_NAME = "Album to USB";

        public event PropertyChangedEventHandler PropertyChanged;
        public void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private DownloadStatus _status;
        private List<DownloaderTaskItem> _downloadTaskList = new List<DownloaderTaskItem>();
        private List<DownloaderTaskItem> _downloadingTaskList = new List<DownloaderTaskItem>();
        private int _progress;

        public string ItemUID { get; set; }
        public string ServerUID { get; set; }
        /// <summary>
        /// The device folder holding the item; for a USB copy the joined source paths, for an
        /// album copy the album ids.
        /// </summary>
        public string SourcePath { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// The local folder the item goes into; for a USB copy the folder on the USB drive.
        /// </summary>
        public string DestinationFolder { get; set; }
        public bool IsDir { get; set; }
        public long FileSize { get; set; }
        public long DownloadedSize { get; set; }
        public string Revision { get; set; }
        public string FileMtimeSt { get; set; }
        public DownloadStatus Status
        {
            get { return _status; }
            set { _status = value; RaisePropertyChanged("Status"); }
        }
        public int Progress
        {
            get { return _progress; }
        }
        public List<DownloaderTaskItem> DownloadTaskList
        {
            get { return _downloadTaskList; }
        }
        public List<DownloaderTaskItem> DownloadingTaskList
        {
            get { return _downloadingTaskList; }
        }

        /// <summary>
        /// Used when rows are read back from the download table.
        /// </summary>
        private DownloaderGUIItem()
        {
        }

        /// <summary>
        /// A file or folder of the device: folder is the device folder holding it, size its size
        /// in bytes (0 for a folder), mtime its modified time in ms. The last argument is not
        /// used.
        /// </summary>
        public DownloaderGUIItem(string serverUid, string folder, string name, string destFolder, bool isDir, long size, string revision, string mtime, string unused = "")
        {
            this.ServerUID = serverUid;
            this.SourcePath = folder;
            this.Name = name;
            this.DestinationFolder = destFolder;
            this.IsDir = isDir;
            this.FileSize = size;
            this.Revision = revision ?? "";
            this.FileMtimeSt = String.IsNullOrEmpty(mtime) ? "0" : mtime;
            this.ItemUID = Utilities.getMd5tring(serverUid + folder + "/" + name + "->" + destFolder);
            startParse();
        }

        /// <summary>
        /// One copy of device items to the box's USB drive; the paths are joined by the separator
        /// of ZendafenMisc.getConcateString.
        /// </summary>
        public DownloaderGUIItem(string serverUid, string joinedPaths, string usbFolder)
            : this(serverUid, joinedPaths, usbFolder, USB_DOWNLOAD_NAME)
        {
        }

        /// <summary>
        /// A copy to the USB drive named by name: ALBUM_USB_DOWNLOAD_NAME copies albums (sources
        /// are album ids), any other name copies the joined paths.
        /// </summary>
        public DownloaderGUIItem(string serverUid, string sources, string usbFolder, string name)
        {
            this.ServerUID = serverUid;
            this.SourcePath = sources;
            this.Name = name;
            this.DestinationFolder = usbFolder;
            this.IsDir = false;
            this.FileSize = 0;
            this.Revision = "";
            this.FileMtimeSt = "0";
            this.ItemUID = Utilities.getMd5tring(serverUid + sources + "->" + usbFolder + DateTime.Now.Ticks);
            startParse();
        }

        private void startParse()
        {
            this._status = DownloadStatus.WAIT_FOR_PARSE;
            Task.Run(() => { parseItem(); });
        }

        private bool isUSBItem
        {
            get { return this.Name == USB_DOWNLOAD_NAME || this.Name == ALBUM_USB_DOWNLOAD_NAME || (DestinationFolder != null && DestinationFolder.IndexOf("/mnt/extUSB") == 0); }
        }

        /// <summary>
        /// Builds the task list: one task for a file or a USB copy; for a folder, the local folders
        /// are made and one task is added per file found below it on the device. The row then
        /// waits for DownloadManager (WAIT_FOR_START), or fails when a listing fails.
        /// </summary>
        public void parseItem()
        {
            if (serverInfoManager.instance.serverDic == null || !serverInfoManager.instance.serverDic.ContainsKey(this.ServerUID))
            {
                setStatus(DownloadStatus.FAILED);
                return;
            }
            FCInfo info = serverInfoManager.instance.serverDic[this.ServerUID].shallowCopy();
            List<DownloaderTaskItem> tasks = new List<DownloaderTaskItem>();
            bool isOK = true;

            if (this.Name == ALBUM_USB_DOWNLOAD_NAME)
            {
                tasks.Add(new DownloaderTaskItem(this, this.ServerUID, this.SourcePath, this.DestinationFolder, true, true, false));
            }
            else if (isUSBItem)
            {
                tasks.Add(new DownloaderTaskItem(this, this.ServerUID, this.SourcePath, this.DestinationFolder, true, false));
            }
            else
            {
                string remotePath = this.SourcePath == "/" ? "/" + this.Name : this.SourcePath + "/" + this.Name;
                string localPath = Path.Combine(this.DestinationFolder, this.Name);
                if (!this.IsDir)
                {
                    DownloaderTaskItem task = new DownloaderTaskItem(this, this.ServerUID, remotePath, localPath, this.FileSize, ZendafenMisc.isGen1SMBShare(info, remotePath));
                    task.Revision = this.Revision;
                    task.FileMtimeSt = this.FileMtimeSt;
                    tasks.Add(task);
                }
                else
                {
                    isOK = parseFolder(info, remotePath, localPath, tasks);
                    long total = 0;
                    foreach (DownloaderTaskItem t in tasks)
                        total += t.FileSize;
                    this.FileSize = total;
                }
            }

            if (!isOK)
            {
                setStatus(DownloadStatus.FAILED);
                return;
            }

            lock (_downloadTaskList)
            {
                foreach (DownloaderTaskItem t in tasks)
                {
                    t.progressChangeHandler += new DownloaderTaskItem.progressChanged(onTaskProgressItemChanged);
                    _downloadTaskList.Add(t);
                }
            }
            DownloaderTaskItem.updateDownloadTaskItemDB(tasks);
            setStatus(DownloadStatus.WAIT_FOR_START);
        }

        /// <summary>
        /// Lists one device folder page by page (1000 entries a page, as the files page does),
        /// makes its local folder and recurses into its subfolders.
        /// </summary>
        private bool parseFolder(FCInfo info, string remoteFolder, string localFolder, List<DownloaderTaskItem> tasks)
        {
            if (!ZlpIOHelper.DirectoryExists(localFolder))
                ZlpIOHelper.CreateDirectory(localFolder);

            List<FileItem> entries = new List<FileItem>();
            bool queryEnd = false;
            bool isOK = true;
            int i = 0;
            while (!queryEnd)
            {
                ManualResetEvent manualEvent = new ManualResetEvent(false);
                ZendafenAPI.zendafenLoadMetadata(info, remoteFolder, true, i * 1000 + 1, (i + 1) * 1000, 0, true, false,
                    delegate (JObject jObj, HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
                    {
                        if (jObj == null || jObj.GetValue<int>("rtn", -1) != 0 || jObj.GetValue<string>("status", "") != "ok" || jObj.GetValue("list") == null)
                        {
                            isOK = false;
                            queryEnd = true;
                        }
                        else
                        {
                            JToken jlist = jObj.GetValue("list");
                            foreach (JObject jItem in jlist)
                            {
                                entries.Add(FileItem.FileItemByMetadataResponse(jItem, info.uuid, remoteFolder, info.modelID == 2));
                            }
                            if (jlist.Count() != 1000)
                                queryEnd = true;
                        }
                        Utilities.safeSetManualEvent(ref manualEvent);
                    });
                manualEvent.WaitOne();
                manualEvent.Dispose();
                i++;
            }
            if (!isOK)
                return false;

            foreach (FileItem fi in entries)
            {
                string remotePath = remoteFolder + "/" + fi.Name;
                string localPath = Path.Combine(localFolder, fi.Name);
                if (fi.IsDir)
                {
                    if (!parseFolder(info, remotePath, localPath, tasks))
                        return false;
                }
                else
                {
                    DownloaderTaskItem task = new DownloaderTaskItem(this, this.ServerUID, remotePath, localPath, fi.FileSize, ZendafenMisc.isGen1SMBShare(info, remotePath));
                    task.FileMtimeSt = fi.ModifiedTime.ToString();
                    tasks.Add(task);
                }
            }
            return true;
        }

        /// <summary>
        /// Every status is stored; FINISHED also shows the row complete.
        /// </summary>
        public void setStatus(DownloadStatus st)
        {
            this.Status = st;
            if (st == DownloadStatus.FINISHED)
            {
                _progress = 100;
                RaisePropertyChanged("Progress");
            }
            updateToDB();
        }

        public void setDownloadedSize(long size)
        {
            this.DownloadedSize = size;
            RaisePropertyChanged("DownloadedSize");
            updateProgress(0);
            updateToDB();
        }

        /// <summary>
        /// Progress of the row: the bytes of the finished tasks plus the running tasks' share of
        /// theirs. A row of unknown size (a USB copy) shows its task's own percentage.
        /// </summary>
        public void onTaskProgressItemChanged(object sender, int progress)
        {
            updateProgress(progress);
        }

        private void updateProgress(int taskProgress)
        {
            if (this.FileSize <= 0)
            {
                _progress = taskProgress;
            }
            else
            {
                long running = 0;
                lock (_downloadingTaskList)
                {
                    foreach (DownloaderTaskItem t in _downloadingTaskList)
                        running += t.FileSize * t.Progress / 100;
                }
                _progress = (int)Math.Min(100, (this.DownloadedSize + running) * 100 / this.FileSize);
            }
            RaisePropertyChanged("Progress");
        }

        private void updateToDB()
        {
            DownloadManager.addUpdateGUIItemList(new List<DownloaderGUIItem>() { this });
        }
    }
}
