using SyvoTra.Helpers;
using SyvoTra.Model;
using SyvoTra.Model.baseModel;
using SyvoTra.Module.DataBase;
using SyvoTra.ViewModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SyvoTra.Module.UploadMgr
{
    /// <summary>
    /// Runs the uploads of the upload panel: every 3 s it starts waiting tasks, at most
    /// MaxConcurrentUploadThreads at once, and tells the files page about uploaded files and
    /// folders made on the device. Rows and tasks are stored in the account's transfer database
    /// (the file of the download table) by a flush every 5 s.
    /// </summary>
    public class UploadManager : INotifyPropertyChanged
    {
        private static UploadManager _instance = null;
        public readonly int MaxConcurrentUploadThreads = 5;
        private int _concurrentUlThreads;
        private System.Threading.Timer _uploadCheckerTimer;
        private object workerLock = new Object();

        private ObservableCollection<UploaderGUIItem> _uploadItemsList;
        private Dictionary<string, UploaderGUIItem> _ulItemDic;

        public delegate void folderCreateEvent(string folderPath);
        public event folderCreateEvent folderCreateEventHandler;
        public delegate void fileUploadedEvent(FileItem item);
        public event fileUploadedEvent fileUploadedEventHandler;

        public event PropertyChangedEventHandler PropertyChanged;
        private void RaisePropertyChanged(String propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public static UploadManager Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new UploadManager();

                return _instance;
            }
        }

        private UploadManager()
        {
            _uploadItemsList = new ObservableCollection<UploaderGUIItem>();
            _ulItemDic = new Dictionary<string, UploaderGUIItem>();
            _uploadCheckerTimer = new System.Threading.Timer(new TimerCallback(UploaderPeriodChecker), null, 3000, 3000);
        }

        /// <summary>
        /// The files page registers itself here; uploaded files are announced only while it is
        /// set.
        /// </summary>
        public filesPageViewModel filesVM { get; set; }

        public ObservableCollection<UploaderGUIItem> UploadItemsList
        {
            get { return _uploadItemsList; }
            set { _uploadItemsList = value; }
        }

        /// <summary>
        /// Items are keyed by ItemUID, and a UID already present is ignored. With updateDB the row
        /// is stored at once; batch callers store theirs afterwards through
        /// UploaderGUIItem.updateUploadGUIItemDB.
        /// </summary>
        public void addUplodGUIItem(UploaderGUIItem it, bool updateDB)
        {
            if (it == null)
                return;

            lock (UploadItemsList)
            {
                if (_ulItemDic.ContainsKey(it.ItemUID))
                    return;
                _ulItemDic[it.ItemUID] = it;
                _uploadItemsList.Add(it);
            }
            if (updateDB)
                UploaderGUIItem.updateUploadGUIItemDB(new List<UploaderGUIItem>() { it });
        }

        /// <summary>
        /// A finished row leaves the dictionary, so the same item can be queued again, but stays
        /// in the panel.
        /// </summary>
        private void removeUploadGUIItem(UploaderGUIItem it)
        {
            lock (UploadItemsList)
            {
                _ulItemDic.Remove(it.ItemUID);
            }
        }

        public void raiseFolderCreated(string folderPath)
        {
            folderCreateEventHandler?.Invoke(folderPath);
        }

        private void onFileUploaded(FileItem item)
        {
            fileUploadedEventHandler?.Invoke(item);
        }

        /// <summary>
        /// Same scheme as DownloadManager's checker: a waiting task is marked UPLOADING before it
        /// starts, so a later tick does not start it again, and a freed slot fires the checker at
        /// once.
        /// </summary>
        private void UploaderPeriodChecker(object stateInfo)
        {
            lock (workerLock)
            {
                if (_concurrentUlThreads >= MaxConcurrentUploadThreads)
                    return;

                lock (UploadItemsList)
                {
                    foreach (UploaderGUIItem guiItem in UploadItemsList)
                    {
                        if (guiItem.Status != UploaderGUIItem.UploadStatus.WAIT_FOR_START && guiItem.Status != UploaderGUIItem.UploadStatus.UPLOADING)
                            continue;

                        if (0 == guiItem.UploadTaskList.Count)
                        {
                            guiItem.setStatus(UploaderGUIItem.UploadStatus.FINISHED);
                            removeUploadGUIItem(guiItem);
                            continue;
                        }
                        foreach (UploaderTaskItem ulItem in guiItem.UploadTaskList)
                        {
                            if (ulItem.Status != UploaderTaskItem.UploadTaskStatus.WAIT_TO_START)
                                continue;

                            if (guiItem.Status == UploaderGUIItem.UploadStatus.WAIT_FOR_START)
                                guiItem.setStatus(UploaderGUIItem.UploadStatus.UPLOADING);

                            ulItem.setStatus(UploaderTaskItem.UploadTaskStatus.UPLOADING);
                            Interlocked.Increment(ref _concurrentUlThreads);
                            ulItem.fileUploadedHandler += onFileUploaded;
                            Task.Run(() => { ulItem.ExecuteUpload(); }).ContinueWith(task => {
                                ulItem.fileUploadedHandler -= onFileUploaded;
                                bool failed = task.IsFaulted || ulItem.Status == UploaderTaskItem.UploadTaskStatus.FAILED || (ulItem.bUploadToUSB && ulItem.bUploadToUSBFail);
                                if (failed)
                                {
                                    ulItem.setStatus(UploaderTaskItem.UploadTaskStatus.FAILED);
                                    guiItem.setStatus(UploaderGUIItem.UploadStatus.FAILED);
                                }
                                else
                                {
                                    ulItem.setStatus(UploaderTaskItem.UploadTaskStatus.FINISHED);
                                    if (checkFinished(guiItem) && guiItem.Status != UploaderGUIItem.UploadStatus.FAILED)
                                    {
                                        guiItem.setStatus(UploaderGUIItem.UploadStatus.FINISHED);
                                        removeUploadGUIItem(guiItem);
                                    }
                                }
                                Interlocked.Decrement(ref _concurrentUlThreads);
                                _uploadCheckerTimer.Change(0, 3000);
                            });
                            if (_concurrentUlThreads >= MaxConcurrentUploadThreads)
                                return;
                        }
                    }
                }
            }
        }

        private Boolean checkFinished(UploaderGUIItem guiItem)
        {
            lock (guiItem.UploadTaskList)
            {
                foreach (UploaderTaskItem it in guiItem.UploadTaskList)
                {
                    if (it.Status != UploaderTaskItem.UploadTaskStatus.FINISHED)
                        return false;
                }
            }
            return true;
        }

        // The upload tables sit in the account's transfer database, beside the download tables.
        private const string CREATE_UPLOADGUIITEM_TABLE = "CREATE TABLE UploadGuiItem (ItemUID TEXT PRIMARY KEY, ServerUID TEXT, SourcePath TEXT, Name TEXT, DestinationFolder TEXT, IsDir INTEGER, FileSize INTEGER, UploadedSize INTEGER, Status INTEGER)";
        private const string CREATE_UPLOADTASKITEM_TABLE = "CREATE TABLE UploadTaskItem (OwnerUID TEXT, ServerUID TEXT, SourcePath TEXT, DestinationPath TEXT, FileName TEXT, FileSize INTEGER, Progress INTEGER, Status INTEGER, primary key (OwnerUID , SourcePath))";
        private const string INSERT_UPLOADGUIITEM = "INSERT OR REPLACE INTO UploadGuiItem (ItemUID,ServerUID,SourcePath,Name,DestinationFolder,IsDir,FileSize,UploadedSize,Status) VALUES (@ItemUID,@ServerUID,@SourcePath,@Name,@DestinationFolder,@IsDir,@FileSize,@UploadedSize,@Status)";
        private const string INSERT_UPLOADTASKITEM = "INSERT OR REPLACE INTO UploadTaskItem (OwnerUID,ServerUID,SourcePath,DestinationPath,FileName,FileSize,Progress,Status) VALUES (@OwnerUID,@ServerUID,@SourcePath,@DestinationPath,@FileName,@FileSize,@Progress,@Status)";

        private static object dbLock = new object();
        private static HashSet<UploaderGUIItem> hsGUIItems = new HashSet<UploaderGUIItem>();
        private static HashSet<UploaderTaskItem> hsTaskItems = new HashSet<UploaderTaskItem>();
        /// <summary>
        /// Static timer: first flush 3 s after the type is first used, then every 5 s.
        /// </summary>
        private static System.Threading.Timer dbTimer = new System.Threading.Timer(new System.Threading.TimerCallback(flushItemsToDB), null, 3000, 5000);

        /// <summary>
        /// Writes the rows and tasks changed since the last flush. With no signed-in account
        /// nothing is written and the changes stay queued.
        /// </summary>
        public static void flushItemsToDB(Object obj)
        {
            try
            {
                dbTimer.Change(-1, -1);
                lock (dbLock)
                {
                    if (serverInfoManager.instance.login_email == null || serverInfoManager.instance.login_email == "")
                    {
                        dbTimer.Change(5000, 5000);
                        return;
                    }

                    String md5 = Utilities.getMd5tring(serverInfoManager.instance.login_email);
                    String path = DBHelper.Instance.getDownloadDBPath(md5);

                    if (hsGUIItems.Count > 0)
                    {
                        DBHelper.Instance.writeItems(path, "UploadGuiItem", CREATE_UPLOADGUIITEM_TABLE, INSERT_UPLOADGUIITEM, hsGUIItems.ToList());
                        hsGUIItems.Clear();
                    }
                    if (hsTaskItems.Count > 0)
                    {
                        DBHelper.Instance.writeItems(path, "UploadTaskItem", CREATE_UPLOADTASKITEM_TABLE, INSERT_UPLOADTASKITEM, hsTaskItems.ToList());
                        hsTaskItems.Clear();
                    }
                }
                dbTimer.Change(5000, 5000);
            }
            catch (Exception ex)
            {
                dbTimer.Change(5000, 5000);
                Console.WriteLine("UploadManager flushItemsToDB exception : {0}", ex.Message);
            }
        }

        public static void addUpdateGUIItemList(List<UploaderGUIItem> items)
        {
            lock (dbLock)
            {
                foreach (UploaderGUIItem it in items)
                    hsGUIItems.Add(it);
            }
        }

        public static void addUpdateTaskItemList(List<UploaderTaskItem> items)
        {
            lock (dbLock)
            {
                foreach (UploaderTaskItem it in items)
                    hsTaskItems.Add(it);
            }
        }
    }
}
