/*
 * Runs one download task: either fetches a file to local disk over HTTP or SMB, or asks the server
 * to run a USB copy job and then polls that job until it ends. ExecuteDownload picks the path from
 * the two USB flags. Each path looks up the server in serverInfoManager, starts a request whose
 * callback signals an AutoResetEvent, and blocks the calling thread on it. Progress flows through
 * progressCallbackHandler to the Progress property and the progressChangeHandler event. cancelItem
 * cancels the current request and sets the quit flag that the USB polling loops check, and
 * setStatus keeps the owner's downloading list and downloaded-size total in step with the status.
 */
using CommonClass;
using static SyvoTra.Helpers.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using System.Net;
using System.Threading.Tasks;
using System.IO;
using System.Net.Http.Headers;
using ZetaLongPaths;
using SyvoTra.Model;
using SyvoTra.Module.httpAPI;
using SyvoTra.Module.ConnectionMgr;
using SyvoTra.Module.NotificationMgr;
using SyvoTra.Properties;

namespace SyvoTra.Module.DownloadMgr
{
    /// <summary>
    /// One task belongs to one DownloaderGUIItem owner. Every constructor reads owner.ItemUID, so
    /// the owner must not be null when the task is built.
    /// </summary>
    public class DownloaderTaskItem
    {
        /// <summary>
        /// Subscribers get the sender and the new progress value each time progressCallbackHandler
        /// runs.
        /// </summary>
        public delegate void progressChanged(object sender, int progress);
        public event progressChanged progressChangeHandler;

        /// <summary>
        /// When true, syncDownloadItem calls ZendafenAPI.smbloadFile instead of
        /// FileCruiserAPI.loadFile. The USB paths ignore it.
        /// </summary>
        private bool _isGen1SMBShare;
        /// <summary>
        /// Holds the latest request started. The USB loops replace it on every progress poll, so
        /// cancelItem cancels only whichever request was started last.
        /// </summary>
        private httpBaseRequest _apiRequest;
        private DownloaderGUIItem _owner;
        /// <summary>
        /// Both USB constructors set this to true whatever their USB argument is. ExecuteDownload
        /// runs the disk download only while it is false.
        /// </summary>
        public bool bDownloadToUSB;
        public bool bAlbumDownloadUSB;
        /// <summary>
        /// Set only by cancelItem and read once per 500 ms tick of the USB polling loops.
        /// syncDownloadItem never reads it.
        /// </summary>
        private bool bDownloadToUSBQuit;
        /// <summary>
        /// Set when a USB job fails to start, or when polling ends with a non-empty error string.
        /// </summary>
        public bool bDownloadToUSBFail;
        private DownloadTaskStatus _status;
        /// <summary>
        /// On the disk path it comes from the response headers. On the USB paths it becomes true
        /// only when a poll reports success.
        /// </summary>
        public bool isDownloadOK;

        /// <summary>
        /// Copies nothing and checks for null before invoking, so raising progress with no
        /// subscribers does nothing.
        /// </summary>
        private void RaiseProgressChanged(int progress)
        {
            if (progressChangeHandler != null)
                progressChangeHandler(this, progress);
        }
        public bool isGen1SMBShare{
            get{
                return _isGen1SMBShare;
            }
            set {
                _isGen1SMBShare = value;
            } 
        }
        /// <summary>
        /// No constructor sets this, so it must be assigned before ExecuteDownload for a disk
        /// download. After a successful download it is converted to a DateTime and stamped on the
        /// file as its creation, last-access and last-write time.
        /// </summary>
        public string FileMtimeSt { get; set; }
		public DownloaderGUIItem owner {get { return _owner; } set {_owner = value;}}
        public string ServerUID { get; set; }
        public string SourcePath { get; set; }
        public string DestinationPath { get; set; }
        public string OwnerUID { get; set; }
        /// <summary>
        /// Every constructor sets this to an empty string; it is passed unchanged to loadFile and
        /// smbloadFile.
        /// </summary>
        public string Revision { get; set; }
        /// <summary>
        /// setStatus(FINISHED) adds this to the owner's DownloadedSize. The USB constructors never
        /// set it, so it stays 0 there and finishing a USB task adds nothing.
        /// </summary>
        public long FileSize { get; set; }
        public int Progress { get; set; }
        public DownloadTaskStatus Status { get{return _status;} set{_status = value;} } 
		/// <summary>
		/// The values start at 0 and rise by one in declaration order: WAIT_TO_START 0, DOWNLOADING
		/// 1, CANCEL 2, FINISHED 3.
		/// </summary>
		public enum DownloadTaskStatus
        {
            WAIT_TO_START=0,
            DOWNLOADING,
            CANCEL, 
            FINISHED,
        }
        private DownloaderTaskItem()
        {
        }
        /// <summary>
        /// Builds a disk download task. setStatus is passed false so that building the task does
        /// not queue a database write.
        /// </summary>
        public DownloaderTaskItem(DownloaderGUIItem owner, string serverUid, string srcPath, string destPath, long fileSize,bool smbshare)
        {
            this._owner = owner;
            this.ServerUID = serverUid;
            this.SourcePath = srcPath;
            this.DestinationPath = destPath;
            this.FileSize = fileSize;
            this.Progress = 0;
            this.OwnerUID = owner.ItemUID;
            this.Revision = "";
            this.isGen1SMBShare = smbshare;
            this.setStatus(DownloadTaskStatus.WAIT_TO_START,false);
        }
        /// <summary>
        /// Builds a single-item USB task. The USB argument is ignored: bDownloadToUSB is always
        /// true and bAlbumDownloadUSB is always false.
        /// </summary>
        public DownloaderTaskItem(DownloaderGUIItem owner, string serverUid, string srcPath, string destPath, Boolean USB,bool smbshare)
        {
            this._owner = owner;
            this.ServerUID = serverUid;
            this.SourcePath = srcPath;
            this.DestinationPath = destPath;
            this.bDownloadToUSB = true;
            this.bAlbumDownloadUSB = false;
            this.Progress = 0;
            this.OwnerUID = owner.ItemUID;
            this.Revision = "";
            this.isGen1SMBShare = smbshare;
            this.setStatus(DownloadTaskStatus.WAIT_TO_START, false);

        }
        /// <summary>
        /// Builds an album USB task. The USB and Album arguments are ignored, and both flags are
        /// set to true.
        /// </summary>
        public DownloaderTaskItem(DownloaderGUIItem owner, string serverUid, string srcPath, string destPath, Boolean USB, Boolean Album, bool smbshare)
        {
            this._owner = owner;
            this.ServerUID = serverUid;
            this.SourcePath = srcPath;
            this.DestinationPath = destPath;
            this.bDownloadToUSB = true;
            this.bAlbumDownloadUSB = true;
            this.Progress = 0;
            this.OwnerUID = owner.ItemUID;
            this.Revision = "";
            this.isGen1SMBShare = smbshare;
            this.setStatus(DownloadTaskStatus.WAIT_TO_START, false);

        }

        /// <summary>
        /// Runs synchronously and returns only once the chosen path has finished, so callers should
        /// run it off the UI thread.
        /// </summary>
        public void ExecuteDownload()
        {
            if (!this.bDownloadToUSB)
            { 
                syncDownloadItem();
                return;
            }
            if (this.bAlbumDownloadUSB)
            {
                syncAlbumUSBDownloadItem();
                return;
            }
            syncUSBDownloadItem();
        }

        /// <summary>
        /// Receives progress from the API layer and from the USB polling code, stores it, and then
        /// notifies subscribers.
        /// </summary>
        private void progressCallbackHandler(int pg)
        {
            this.Progress = pg;
            RaiseProgressChanged(pg);
        }

        private void syncDownloadItem()
        {
            // If the server is unknown the method returns at once. isDownloadOK stays false and no
            // event is raised.
            if(serverInfoManager.instance.serverDic==null
                ||!serverInfoManager.instance.serverDic.ContainsKey(this.ServerUID))
                return;
            // The event starts unsignalled. Only the request callback sets it, which releases the
            // wait further down.
            AutoResetEvent _event = new AutoResetEvent(false);
            FCInfo fileServerInfo = serverInfoManager.instance.serverDic[this.ServerUID].shallowCopy();

            if (!isGen1SMBShare)
            {
                _apiRequest = FileCruiserAPI.loadFile(SourcePath, Revision, DestinationPath, FileSize, fileServerInfo, progressCallbackHandler, delegate(JObject jObj, HttpResponseHeaders fcheaders, WebHeaderCollection wcHeaders)
                {
                    // Success is judged only from the response headers. The file times below are
                    // touched only on success.
                    this.isDownloadOK = ZendafenMisc.isDownloadSuccess(wcHeaders);

                    if (this.isDownloadOK)
                    {
                        ZlpIOHelper.SetFileCreationTime(this.DestinationPath, CommonClass.TimeStamp.UnixTimeStampUTCMS_DataTime(this.FileMtimeSt));
                        ZlpIOHelper.SetFileLastAccessTime(this.DestinationPath, CommonClass.TimeStamp.UnixTimeStampUTCMS_DataTime(this.FileMtimeSt));
                        ZlpIOHelper.SetFileLastWriteTime(this.DestinationPath, CommonClass.TimeStamp.UnixTimeStampUTCMS_DataTime(this.FileMtimeSt));
                    }
                    if (wcHeaders != null)
                    {
                        // A "cancel" header whose joined values equal "1" deletes the local file.
                        // For example, the single value "1" joins to "1" and matches, but the two
                        // values "1","1" join to "11" and do not.
                        if (wcHeaders.AllKeys.Contains("cancel"))
                        {
                            string cc = string.Concat(wcHeaders.GetValues("cancel"));
                            if ("1" == cc)
                            {
                                if (File.Exists(this.DestinationPath))
                                    File.Delete(this.DestinationPath);
                            }
                        }
                    }
                    // The handle is checked before Set because this method disposes the event
                    // right after the wait returns.
                    if (_event != null && !_event.SafeWaitHandle.IsInvalid && !_event.SafeWaitHandle.IsClosed)
                    {
                        _event.Set();
                    }                    
                });
            }
            else
            {
                // Same callback as the HTTP branch; only the API call differs.
                _apiRequest = ZendafenAPI.smbloadFile(SourcePath, Revision, DestinationPath, FileSize, fileServerInfo, progressCallbackHandler, delegate(JObject jObj, HttpResponseHeaders fcheaders, WebHeaderCollection wcHeaders)
                {
                    this.isDownloadOK = ZendafenMisc.isDownloadSuccess(wcHeaders);

                    if (this.isDownloadOK)
                    {
                        ZlpIOHelper.SetFileCreationTime(this.DestinationPath, CommonClass.TimeStamp.UnixTimeStampUTCMS_DataTime(this.FileMtimeSt));
                        ZlpIOHelper.SetFileLastAccessTime(this.DestinationPath, CommonClass.TimeStamp.UnixTimeStampUTCMS_DataTime(this.FileMtimeSt));
                        ZlpIOHelper.SetFileLastWriteTime(this.DestinationPath, CommonClass.TimeStamp.UnixTimeStampUTCMS_DataTime(this.FileMtimeSt));
                    }
                    if (wcHeaders != null)
                    {
                        if (wcHeaders.AllKeys.Contains("cancel"))
                        {
                            string cc = string.Concat(wcHeaders.GetValues("cancel"));
                            if ("1" == cc)
                            {
                                if (File.Exists(this.DestinationPath))
                                    File.Delete(this.DestinationPath);
                            }
                        }
                    }
                    if (_event != null && !_event.SafeWaitHandle.IsInvalid && !_event.SafeWaitHandle.IsClosed)
                    {
                        _event.Set();
                    }                    
                });
            }

            // The method waits only if a request object came back. If it is null, the event is
            // disposed without waiting.
            if (_apiRequest != null) _event.WaitOne();
            _event.Dispose();
        }
        /// <summary>
        /// Starts an album copy job on the server, waits for the start reply, then polls the job's
        /// progress until it finishes, fails too often, or is stopped.
        /// </summary>
        private void syncAlbumUSBDownloadItem()
        {
            bool isOK = false;
            if (serverInfoManager.instance.serverDic == null
                || !serverInfoManager.instance.serverDic.ContainsKey(this.ServerUID))
                return;
            AutoResetEvent _event = new AutoResetEvent(false);
            FCInfo fileServerInfo = serverInfoManager.instance.serverDic[this.ServerUID].shallowCopy();

            // The job counts as started only when rtn is "0" and status contains "job start
            // after"; a missing rtn reads as "-1". A status containing "another usb" also shows a
            // tray notice.
            _apiRequest = ZendafenAPI.runUSBDownloadAlbum(fileServerInfo, SourcePath, DestinationPath, delegate(JObject jObj, HttpResponseHeaders fcheaders, WebHeaderCollection wcHeaders)
            {
                if (jObj != null)
                {
                    var rtn = jObj.GetValue<string>("rtn", "-1");
                    var status = jObj.GetValue<string>("status", "");
                    if (rtn == "0" && status.IndexOf("job start after") >= 0)
                    {
                        isOK = true;
                    }
                    if ((status.IndexOf("another usb") >= 0))
                    {
                        NotificaitonMgr.instance.addTrayMessage(Resources.notify_backup_fail_dup);
                    }
                }
                if (_event != null && !_event.SafeWaitHandle.IsInvalid && !_event.SafeWaitHandle.IsClosed)
                {
                    _event.Set();
                }
            });
            _event.WaitOne();
            _event.Dispose();

            if (isOK)
            {
                int idx = 0;
                bool isFinish = false;

                NotificaitonMgr.instance.addTrayMessage("USB " + Resources.com_downloading);
                string error_str = "";

                int error_count = 0;
                // The loop waits 2 s, then ticks every 500 ms. idx reaches 10 every tenth tick, so
                // a poll goes out roughly every 5 s plus the request time, with the first about 7
                // s after start.
                System.Threading.Thread.Sleep(2 * 1000);
                while (true)
                {
                    System.Threading.Thread.Sleep(500);
                    // ConnMgr's force_quit or cancelItem's flag ends polling at the next tick.
                    if (ConnMgr.instance.force_quit || this.bDownloadToUSBQuit) 
                        break;

                    idx++;
                    if (idx >= 10)
                    {
                        AutoResetEvent _eEvent = new AutoResetEvent(false);
                        _apiRequest = ZendafenAPI.getUSBProgress(fileServerInfo, delegate(JObject jObj, HttpResponseHeaders fcheaders, WebHeaderCollection wcHeaders)
                        {
                            if (jObj != null)
                            {
                                var rtn = jObj.GetValue<string>("rtn", "-1");
                                var result = jObj.GetValue<string>("result", "");
                                var progress = jObj.GetValue<string>("progress", "");
                                // A non-zero rtn counts an error and marks the job finished, with
                                // the one-space error text " ". error_count is reset only by a
                                // finish reply, so it adds up across polls.
                                if (rtn != "0")
                                {
                                    error_count++;
                                    isFinish = true;
                                    error_str = " ";
                                }
                                else if (result.IndexOf("finish, ok") == 0)
                                {
                                    error_count = 0;
                                    error_str = "";
                                    this.isDownloadOK = true;
                                    progressCallbackHandler(100);
                                    isFinish = true;
                                }
                                else if (result.IndexOf("finish, fail") == 0)
                                {
                                    error_count = 0;
                                    // Removes the "finish, fail." prefix to keep the reason. For
                                    // example, "finish, fail.disk full" becomes "disk full".
                                    error_str = result.Replace("finish, fail.", "");
                                    isFinish = true;
                                }
                                // The value "999" and empty values are skipped, and parse failures
                                // are swallowed. The int cast drops any fraction, so 45.7 becomes
                                // 45.
                                if (progress != "" && rtn == "0" && progress != "999")
                                {
                                    try
                                    {
                                        progressCallbackHandler((int)(Convert2.ToDouble(progress)));
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                            if (_eEvent != null && !_eEvent.SafeWaitHandle.IsInvalid && !_eEvent.SafeWaitHandle.IsClosed)
                            {
                                _eEvent.Set();
                            }
                        });
                        _eEvent.WaitOne();
                        _eEvent.Dispose();
                        idx = 0;
                        // The loop stops on a clean finish (error_count 0) or after more than five
                        // errors. With one to five errors isFinish stays true but polling goes on,
                        // so a later finish reply can still reset the count and end the loop.
                        if (isFinish && (error_count == 0 || error_count > 5))
                            break;
                    }
                }

                // An empty error string shows the completion notice. Any other value, including
                // the single space set on rtn errors, shows the failure notice and sets
                // bDownloadToUSBFail.
                if (error_str == "")
                {
                    string msg = string.Format(Resources.files_downloadcomplete,"USB");
                    NotificaitonMgr.instance.addTrayMessage(msg);
                }
                else
                {
                    NotificaitonMgr.instance.addTrayMessage("USB " + Resources.files_download_fail + ": " +error_str);
                    bDownloadToUSBFail = true;
                }
            }
            else
            {
                // The job never started. Progress is pushed to 100 so the progress display
                // completes, and the task is flagged as failed.
                progressCallbackHandler(100);
                bDownloadToUSBFail = true;
                NotificaitonMgr.instance.addTrayMessage("USB " + Resources.files_download_fail);
            }
        }
        /// <summary>
        /// Same start-and-poll flow as the album path. The difference is that each poll reply is
        /// also read for its "job" field.
        /// </summary>
        private void syncUSBDownloadItem()
        {
            bool isOK = false;
            if(serverInfoManager.instance.serverDic==null
                ||!serverInfoManager.instance.serverDic.ContainsKey(this.ServerUID))
                return;
            AutoResetEvent _event = new AutoResetEvent(false);
            FCInfo fileServerInfo = serverInfoManager.instance.serverDic[this.ServerUID].shallowCopy();

            _apiRequest = ZendafenAPI.runUSBDownload(fileServerInfo, SourcePath, DestinationPath, delegate(JObject jObj, HttpResponseHeaders fcheaders, WebHeaderCollection wcHeaders){
                if (jObj != null)
                {
                    var rtn = jObj.GetValue<string>("rtn", "-1");
                    var status = jObj.GetValue<string>("status", "");
                    if (rtn == "0" && status.IndexOf("job start after")>=0)
                    {
                        isOK = true;
                    }
                    if ((status.IndexOf("another usb") >= 0))
                    {
                        NotificaitonMgr.instance.addTrayMessage(Resources.notify_backup_fail_dup);
                    }
                }
                if (_event != null && !_event.SafeWaitHandle.IsInvalid && !_event.SafeWaitHandle.IsClosed)
                {
                    _event.Set();
                }                
            });
            _event.WaitOne();
            _event.Dispose();

            if (isOK)
            {
                int idx = 0;
                int error_count = 0;
                bool isFinish = false;
                NotificaitonMgr.instance.addTrayMessage("USB " + Resources.com_downloading);
                string error_str = "";
                System.Threading.Thread.Sleep(2 * 1000);
                while (true)
                {
                    System.Threading.Thread.Sleep(500);
                    if (ConnMgr.instance.force_quit || this.bDownloadToUSBQuit) 
                        break;

                    idx++;
                    if (idx >= 10)
                    {
                        AutoResetEvent _eEvent = new AutoResetEvent(false);
                        _apiRequest = ZendafenAPI.getUSBProgress(fileServerInfo, delegate(JObject jObj, HttpResponseHeaders fcheaders, WebHeaderCollection wcHeaders)
                        {
                            if (jObj != null)
                            {
                                var rtn = jObj.GetValue<string>("rtn", "-1");
                                var result = jObj.GetValue<string>("result", "");
                                var progress = jObj.GetValue<string>("progress", "");
                                var job = jObj.GetValue<string>("job", "");
                                if (rtn != "0")
                                {
                                    error_count++;
                                    isFinish = true;
                                    error_str = " ";
                                }
                                else if (job.IndexOf("USB download")==0)
                                {

                                    if (result.IndexOf("finish, ok") == 0)
                                    {
                                        error_count = 0;
                                        error_str = "";
                                        this.isDownloadOK = true;
                                        progressCallbackHandler(100);
                                        isFinish = true;
                                    }
                                    else if (result.IndexOf("finish, fail") == 0)
                                    {
                                        error_count = 0;
                                        error_str = result.Replace("finish, fail.", "");
                                        isFinish = true;
                                    }

                                    if (progress != "" && rtn == "0" && progress != "999")
                                    {
                                        try
                                        {
                                            progressCallbackHandler((int)(Convert2.ToDouble(progress)));
                                        }
                                        catch
                                        {
                                        }
                                    }
                                }
                                else
                                {
                                    // Any other job value ends polling as a success: isDownloadOK
                                    // is set to true and progress to 100.
                                    error_count=0;
                                    error_str = "";
                                    this.isDownloadOK = true;
                                    progressCallbackHandler(100);
                                    isFinish = true;
                                }
                            }
                            if (_eEvent != null && !_eEvent.SafeWaitHandle.IsInvalid && !_eEvent.SafeWaitHandle.IsClosed)
                            {
                                _eEvent.Set();
                            }
                        });
                        _eEvent.WaitOne();
                        _eEvent.Dispose();
                        idx = 0;
                        if (isFinish && (error_count==0||error_count>5))
                            break;
                    }
                }
                if (error_str == "")
                {
                    string msg = string.Format(Resources.files_downloadcomplete, "USB");
                    NotificaitonMgr.instance.addTrayMessage(msg);
                }
                else
                {
                    NotificaitonMgr.instance.addTrayMessage("USB " + Resources.files_download_fail + ": " + error_str);
                    bDownloadToUSBFail = true;
                }
            }
            else
            {
                progressCallbackHandler(100);
                bDownloadToUSBFail = true;
                NotificaitonMgr.instance.addTrayMessage("USB " + Resources.files_download_fail);
            }
        }

        /// <summary>
        /// Cancels the request that is current at that moment, which on the USB paths may be a
        /// progress poll, then sets the quit flag and the CANCEL status. That status change also
        /// queues a database update.
        /// </summary>
        public void cancelItem()
        {
            if (_apiRequest != null)
            {
                _apiRequest.cancel();
            }
            this.bDownloadToUSBQuit = true;
            this.setStatus(DownloadTaskStatus.CANCEL);
        }


        /// <summary>
        /// Stores the status and then updates the owner. DOWNLOADING adds this task to the owner's
        /// DownloadingTaskList and FINISHED removes it, both while locked on that list. CANCEL
        /// changes only the stored status.
        /// </summary>
        public void setStatus(DownloadTaskStatus st,Boolean updateDB=true)
        {
            _status = st;
            if (st == DownloadTaskStatus.WAIT_TO_START)
            {
                this.Progress = 0;
            }
            else if (st == DownloadTaskStatus.DOWNLOADING)
            {
                if (_owner != null)
                {
                    lock (_owner.DownloadingTaskList)
                    {
                        _owner.DownloadingTaskList.Add(this);
                    }
                }
            }
            else if (st == DownloadTaskStatus.FINISHED)
            {
                if (_owner != null)
                {
                    lock (_owner.DownloadingTaskList)
                    {
                        _owner.DownloadingTaskList.Remove(this);
                        // The size is read and written inside the lock, so two tasks finishing
                        // through this method do not interleave. For example, DownloadedSize 1000
                        // plus FileSize 250 gives 1250.
                        long finishSize = _owner.DownloadedSize + this.FileSize;
                        _owner.setDownloadedSize(finishSize);
                    }
                }
            }

            // Defaults to true, so every status change persists unless the caller passes false, as
            // the constructors do.
            if (updateDB)
            {
                this.updateToDB();
            }
        }

        /// <summary>
        /// Forwards the list to DownloadManager.addUpdateTaskItemList for saving.
        /// </summary>
        public static void updateDownloadTaskItemDB(List<DownloaderTaskItem> items)
        {
            DownloadManager.addUpdateTaskItemList(items);
        }

        private void updateToDB()
        {
            // Runs on the thread pool and is not awaited, so setStatus returns before the save
            // happens and any exception from it goes unobserved.
            Task.Run(new Action(()=>{
                updateDownloadTaskItemDB(new List<DownloaderTaskItem>() { this });
            }));
        }
    }
}
