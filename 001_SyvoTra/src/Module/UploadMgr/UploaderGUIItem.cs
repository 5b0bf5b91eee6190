using CommonClass;
using Newtonsoft.Json.Linq;
using SyvoTra.Helpers;
using SyvoTra.Model;
using SyvoTra.Module.httpAPI;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using ZetaLongPaths;

namespace SyvoTra.Module.UploadMgr
{
    /// <summary>
    /// One row of the upload panel: a local file or folder the user chose, or one copy from the
    /// box's USB drive. parseItem turns it into UploaderTaskItems, one per file, which
    /// UploadManager runs; a folder's device folders are made while parsing.
    /// </summary>
    public class UploaderGUIItem : INotifyPropertyChanged
    {
        public enum UploadStatus
        {
            WAIT_FOR_START = 0,
            WAIT_FOR_PARSE,
            UPLOADING,
            FAILED,
            CANCEL,
            FINISHED,
        }

        private const string USB_UPLOAD_NAME = "Upload From USB";

        public event PropertyChangedEventHandler PropertyChanged;
        public void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private UploadStatus _status;
        private List<UploaderTaskItem> _uploadTaskList = new List<UploaderTaskItem>();
        private List<UploaderTaskItem> _uploadingTaskList = new List<UploaderTaskItem>();
        private int _progress;
        private bool _isUSB;

        public string ItemUID { get; set; }
        public string ServerUID { get; set; }
        /// <summary>
        /// The local file or folder; for a USB copy the joined paths on the USB drive.
        /// </summary>
        public string SourcePath { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// The device folder the item goes into.
        /// </summary>
        public string DestinationFolder { get; set; }
        public bool IsDir { get; set; }
        public long FileSize { get; set; }
        public long UploadedSize { get; set; }
        public UploadStatus Status
        {
            get { return _status; }
            set { _status = value; RaisePropertyChanged("Status"); }
        }
        public int Progress
        {
            get { return _progress; }
        }
        public List<UploaderTaskItem> UploadTaskList
        {
            get { return _uploadTaskList; }
        }
        public List<UploaderTaskItem> UploadingTaskList
        {
            get { return _uploadingTaskList; }
        }

        /// <summary>
        /// A local file or folder (size 0 for a folder) going into the device folder destFolder.
        /// </summary>
        public UploaderGUIItem(string serverUid, string localPath, string name, string destFolder, bool isDir, long size)
        {
            this.ServerUID = serverUid;
            this.SourcePath = localPath;
            this.Name = name;
            this.DestinationFolder = destFolder;
            this.IsDir = isDir;
            this.FileSize = size;
            this.ItemUID = Utilities.getMd5tring(serverUid + localPath + "->" + destFolder);
            startParse();
        }

        /// <summary>
        /// One copy from the box's USB drive into the device folder destFolder; the USB paths are
        /// joined by the separator of ZendafenMisc.getConcateString.
        /// </summary>
        public UploaderGUIItem(string serverUid, string joinedUsbPaths, string destFolder)
        {
            this.ServerUID = serverUid;
            this.SourcePath = joinedUsbPaths;
            this.Name = USB_UPLOAD_NAME;
            this.DestinationFolder = destFolder;
            this.IsDir = false;
            this.FileSize = 0;
            this._isUSB = true;
            this.ItemUID = Utilities.getMd5tring(serverUid + joinedUsbPaths + "->" + destFolder + DateTime.Now.Ticks);
            startParse();
        }

        private void startParse()
        {
            this._status = UploadStatus.WAIT_FOR_PARSE;
            Task.Run(() => { parseItem(); });
        }

        /// <summary>
        /// Builds the task list: one task for a file or a USB copy; for a folder, its device
        /// folder and those of its subfolders are made (each one announced through
        /// UploadManager.folderCreateEventHandler) and one task is added per local file. The row
        /// then waits for UploadManager (WAIT_FOR_START), or fails when a folder cannot be made.
        /// </summary>
        public void parseItem()
        {
            if (serverInfoManager.instance.serverDic == null || !serverInfoManager.instance.serverDic.ContainsKey(this.ServerUID))
            {
                setStatus(UploadStatus.FAILED);
                return;
            }
            FCInfo info = serverInfoManager.instance.serverDic[this.ServerUID].shallowCopy();
            List<UploaderTaskItem> tasks = new List<UploaderTaskItem>();
            bool isOK = true;

            if (_isUSB)
            {
                tasks.Add(new UploaderTaskItem(this, this.ServerUID, this.SourcePath, this.DestinationFolder, true, false));
            }
            else if (!this.IsDir)
            {
                tasks.Add(new UploaderTaskItem(this, this.ServerUID, this.SourcePath, this.DestinationFolder, this.Name, this.FileSize, ZendafenMisc.isGen1SMBShare(info, this.DestinationFolder)));
            }
            else
            {
                isOK = parseFolder(info, this.SourcePath, this.DestinationFolder + "/" + this.Name, tasks);
                long total = 0;
                foreach (UploaderTaskItem t in tasks)
                    total += t.FileSize;
                this.FileSize = total;
            }

            if (!isOK)
            {
                setStatus(UploadStatus.FAILED);
                return;
            }

            lock (_uploadTaskList)
            {
                foreach (UploaderTaskItem t in tasks)
                {
                    t.progressChangeHandler += new UploaderTaskItem.progressChanged(onTaskProgressItemChanged);
                    _uploadTaskList.Add(t);
                }
            }
            UploaderTaskItem.updateUploadTaskItemDB(tasks);
            setStatus(UploadStatus.WAIT_FOR_START);
        }

        /// <summary>
        /// Makes the device folder remoteFolder (one that already exists is used as it is), then
        /// adds the local folder's files and recurses into its subfolders.
        /// </summary>
        private bool parseFolder(FCInfo info, string localFolder, string remoteFolder, List<UploaderTaskItem> tasks)
        {
            bool created = false;
            ManualResetEvent manualEvent = new ManualResetEvent(false);
            FileCruiserAPI.createFolder(remoteFolder, info, delegate (JObject jObj, HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
            {
                if (jObj != null)
                {
                    string strRtn = (jObj.GetValue("rtn") == null) ? "" : jObj.GetValue<String>("rtn", "1");
                    string faultMsg = jObj.GetValue<String>("FC-Fault", "False");
                    string status = jObj.GetValue<String>("status", "");
                    created = ("Folder already exists." == status) || (strRtn != "1" && faultMsg != "True");
                }
                Utilities.safeSetManualEvent(ref manualEvent);
            });
            manualEvent.WaitOne();
            manualEvent.Dispose();
            if (!created)
                return false;

            UploadManager.Instance.raiseFolderCreated(remoteFolder);

            foreach (string file in Directory.GetFiles(localFolder))
            {
                string name = ZlpPathHelper.GetFileNameFromFilePath(file);
                long size = new ZlpFileInfo(file).Length;
                tasks.Add(new UploaderTaskItem(this, this.ServerUID, file, remoteFolder, name, size, ZendafenMisc.isGen1SMBShare(info, remoteFolder)));
            }
            foreach (string dir in Directory.GetDirectories(localFolder))
            {
                string name = ZlpPathHelper.GetFileNameFromFilePath(dir);
                if (!parseFolder(info, dir, remoteFolder + "/" + name, tasks))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Every status is stored; FINISHED also shows the row complete.
        /// </summary>
        public void setStatus(UploadStatus st)
        {
            this.Status = st;
            if (st == UploadStatus.FINISHED)
            {
                _progress = 100;
                RaisePropertyChanged("Progress");
            }
            updateUploadGUIItemDB(new List<UploaderGUIItem>() { this });
        }

        public void setUploadedSize(long size)
        {
            this.UploadedSize = size;
            RaisePropertyChanged("UploadedSize");
            updateProgress(0);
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
                lock (_uploadingTaskList)
                {
                    foreach (UploaderTaskItem t in _uploadingTaskList)
                        running += t.FileSize * t.Progress / 100;
                }
                _progress = (int)Math.Min(100, (this.UploadedSize + running) * 100 / this.FileSize);
            }
            RaisePropertyChanged("Progress");
        }

        public static void updateUploadGUIItemDB(List<UploaderGUIItem> items)
        {
            UploadManager.addUpdateGUIItemList(items);
        }
    }
}
