/*
 * Keeps a single list of downloads for the WPF view and runs their file tasks in the background,
 * at most five at a time. The instance first reloads saved items from a per-user SQLite file, then
 * starts a 3-second timer whose checker starts waiting tasks and updates item status as each one
 * ends. Items are added to the list through the dispatcher, and the checker reads it under a lock
 * on the list object. Separately, a static 5-second timer writes queued item changes back to the
 * same file; callers queue those changes through the two addUpdate methods.
 */
using SyvoTra.Model;
using SyvoTra.Module.DataBase;
using SyvoTra.Helpers;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using System.Windows;
using System.Data.SQLite;

namespace SyvoTra.Module.DownloadMgr
{
    public class DownloadManager : INotifyPropertyChanged
    {
        /// <summary>
        /// Created lazily by Instance on its first read.
        /// </summary>
        private static DownloadManager _instance = null;
        /// <summary>
        /// The checker starts no new task once the running count reaches this cap.
        /// </summary>
        public readonly int MaxConcurrentDownloadThreads = 5;
        /// <summary>
        /// Number of download tasks now running; it is raised before each task starts and lowered
        /// in that task's continuation with Interlocked.
        /// </summary>
        private int _concurrentDlThreads;
        private System.Threading.Timer _downloadCheckerTimer;
        public object DownloadListLock = new Object();
        /// <summary>
        /// Held for a whole checker run, so a run started early by a finishing task cannot overlap
        /// a timed one.
        /// </summary>
        private object workerLock = new Object();

        private ObservableCollection<DownloaderGUIItem> _downloadItemsList;
        /// <summary>
        /// Holds the same items as the list, keyed by ItemUID, so duplicate adds are caught. Items
        /// loaded from the database go into the list only, not into this map.
        /// </summary>
        private Dictionary<string, DownloaderGUIItem> _dlItemDic;

        public event PropertyChangedEventHandler PropertyChanged;
        private void RaisePropertyChanged(String propertyName)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        public static DownloadManager Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new DownloadManager();

                return _instance;
            }
        }
        private DownloadManager()
        {
            _downloadItemsList = new ObservableCollection<DownloaderGUIItem>();
            _dlItemDic = new Dictionary<string, DownloaderGUIItem>();

            // The checker timer is only created after the saved items are loaded, so the first
            // check, 3 seconds later, sees restored tasks already reset to WAIT_TO_START.
            Task.Run(() => { loadDownloadDataFromDB(); }).ContinueWith(task => {
                _downloadCheckerTimer = new System.Threading.Timer(new TimerCallback(DownloaderPeriodChecker), null, 3000, 3000);
            });
        }
        public int ConcurrentDLThreads
        {
            get { return _concurrentDlThreads; }
            set { _concurrentDlThreads = value; }
        }

        /// <summary>
        /// Counts every item that is not FINISHED, so failed and cancelled items are included.
        /// </summary>
        public int DownloadNoFinishCount
        {
            get
            {
                int nUnfinish = 0;
                foreach (var it in DownloadItemsList)
                {
                    if(it.Status != DownloaderGUIItem.DownloadStatus.FINISHED)
                        ++nUnfinish;
                }
                return nUnfinish;
            }
        }
        /// <summary>
        /// Counts only items that can still make progress: FINISHED, FAILED and CANCEL are all left
        /// out.
        /// </summary>
        public int DownloadingCount
        {
            get
            {
                int nUnDlSize = 0;
                foreach (var it in DownloadItemsList)
                {
                    if (it.Status != DownloaderGUIItem.DownloadStatus.FINISHED && it.Status != DownloaderGUIItem.DownloadStatus.FAILED && it.Status != DownloaderGUIItem.DownloadStatus.CANCEL)
                        ++nUnDlSize;
                }
                return nUnDlSize;
            }
        }

        public ObservableCollection<DownloaderGUIItem> DownloadItemsList
        {
            get { return _downloadItemsList; }
            set { _downloadItemsList = value; }
        }

        /// <summary>
        /// Timer callback. It walks items that are waiting or downloading and starts each task
        /// still in WAIT_TO_START, until the running count reaches MaxConcurrentDownloadThreads.
        /// </summary>
        private void DownloaderPeriodChecker(object stateInfo)
        {
            lock (workerLock)
            {
                // At the cap the whole tick is skipped. A finishing task re-fires the timer at
                // once, so a freed slot is filled without waiting a full period.
                if (_concurrentDlThreads >= MaxConcurrentDownloadThreads)
                    return;

                lock (DownloadItemsList)
                {
                    foreach (DownloaderGUIItem guiItem in DownloadItemsList)
                    {
                        if (guiItem.Status == DownloaderGUIItem.DownloadStatus.WAIT_FOR_START || guiItem.Status == DownloaderGUIItem.DownloadStatus.DOWNLOADING)
                        {
                            // An active item with no tasks has nothing to run, so it is marked
                            // finished straight away.
                            if (0 == guiItem.DownloadTaskList.Count)
                            {
                                guiItem.setStatus(DownloaderGUIItem.DownloadStatus.FINISHED);
                                RaisePropertyChanged("TaskStatus");
                                continue;
                            }
                            foreach (DownloaderTaskItem dlItem in guiItem.DownloadTaskList)
                            {
                                if (dlItem.Status == DownloaderTaskItem.DownloadTaskStatus.WAIT_TO_START)
                                {
                                    if (guiItem.Status == DownloaderGUIItem.DownloadStatus.WAIT_FOR_START)
                                        guiItem.setStatus(DownloaderGUIItem.DownloadStatus.DOWNLOADING);

                                    // The task is marked DOWNLOADING before its work is queued, so
                                    // the next tick does not pick it again while it runs.
                                    dlItem.setStatus(DownloaderTaskItem.DownloadTaskStatus.DOWNLOADING);
                                    Interlocked.Increment(ref _concurrentDlThreads);
                                    // This continuation runs on a pool thread after the download
                                    // returns, outside workerLock and the list lock. Its status
                                    // changes can therefore happen while another tick is in
                                    // progress.
                                    Task.Run(() => { dlItem.ExecuteDownload(); }).ContinueWith(task => {
                                        if (dlItem.isDownloadOK)
                                        {
                                            dlItem.setStatus(DownloaderTaskItem.DownloadTaskStatus.FINISHED);
                                            // The item only counts as done when every one of its
                                            // tasks is FINISHED. An earlier task that failed never
                                            // reaches FINISHED, so the item stays FAILED.
                                            Boolean bDone = checkFinished(guiItem);
                                            if (bDone)
                                            {
                                                guiItem.setStatus(DownloaderGUIItem.DownloadStatus.FINISHED);
                                                // The second argument is false, so only the UID map
                                                // entry is dropped and the finished item stays
                                                // visible in the list.
                                                removeDownloadGUIItem(guiItem,false);
                                            }
                                            // A fully downloaded item whose USB copy failed is
                                            // turned from FINISHED into FAILED.
                                            if (bDone && dlItem.bDownloadToUSB && dlItem.bDownloadToUSBFail)
                                            {
                                                guiItem.setStatus(DownloaderGUIItem.DownloadStatus.FAILED);
                                            }
                                        }
                                        else
                                        {
                                            guiItem.setStatus(DownloaderGUIItem.DownloadStatus.FAILED);
                                        }
                                        Interlocked.Decrement(ref _concurrentDlThreads);
                                        // Due time 0 runs the checker at once so the freed slot is
                                        // used; the 3-second period then resumes.
                                        _downloadCheckerTimer.Change(0, 3000);
                                    });
                                    // The cap is checked again after each start. With three tasks
                                    // running, two more starts reach five, and the tick ends
                                    // there.
                                    if (_concurrentDlThreads >= MaxConcurrentDownloadThreads)
                                        return;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds a new item to both the list and the UID map. A null item or an ItemUID that is
        /// already in the map is ignored.
        /// </summary>
        public void addDownlodGUIItem(DownloaderGUIItem it)
        {
            if (it == null)
                return;

            if (_dlItemDic == null || _dlItemDic.ContainsKey(it.ItemUID))
                return; //alrady in list,return


            lock (DownloadItemsList)
            {
                _dlItemDic[it.ItemUID] = it;
                _downloadItemsList.Add(it);
            }
        }
        /// <summary>
        /// Finds the stored item with the same ItemUID and always drops its map entry. It is taken
        /// out of the list only when removeFromGUI is true.
        /// </summary>
        public void removeDownloadGUIItem(DownloaderGUIItem it, Boolean removeFromGUI = true)
        {
            if (it == null)
                return;
            if (DownloadItemsList.Count == 0)
                return;
            if (DownloadItemsList.Contains(it))
            {
                DownloaderGUIItem itToDelete = DownloadItemsList.Where(i => i.ItemUID == it.ItemUID).First();
                if (itToDelete == null)
                    return;

                lock (DownloadItemsList)
                {
                    _dlItemDic.Remove(it.ItemUID);
                    if (removeFromGUI)
                        DownloadItemsList.Remove(itToDelete);
                }
            }
            
        }
        /// <summary>
        /// Restores the saved items and their tasks, resets any interrupted state so the checker
        /// will resume it, and queues each item that is not cancelled for adding on the UI thread.
        /// </summary>
        public void loadDownloadDataFromDB()
        {
            IEnumerable<DownloaderGUIItem> items = getDownloaderGUIItemFromDB();
            if (items == null)
                return;
            foreach (DownloaderGUIItem guiIt in items)
            {
                // here we skip download to USB item
                if (guiIt.Name == "Download USB" || (guiIt.DestinationFolder.IndexOf("/mnt/extUSB") == 0))
                    guiIt.Status = DownloaderGUIItem.DownloadStatus.CANCEL;

                // if status is wait to parse,  parse it first
                if (guiIt.Status == DownloaderGUIItem.DownloadStatus.WAIT_FOR_PARSE)
                {
                    // Items that were still waiting to be parsed are parsed in the background.
                    // Their tasks are not loaded here.
                    Task.Run(() => { guiIt.parseItem(); });
                }
                else
                {
                    // if item is downloading,set it to wait to start,so it will be start automatically
                    if (guiIt.Status == DownloaderGUIItem.DownloadStatus.DOWNLOADING)
                    {
                        // An item that was downloading when last saved is put back to waiting, and
                        // its unfinished tasks below are reset, so the checker restarts them.
                        guiIt.Status = DownloaderGUIItem.DownloadStatus.WAIT_FOR_START;
                    }

                    // if the item has zero children, we set it is WAIT_FOR_PARSE,when all other item downloaded & parsed,we find it first and parse it..
                    IEnumerable<DownloaderTaskItem> taskItems = getDownloaderTaskItemFromDB(guiIt.ItemUID);
                    // If the database file or task table is missing, the item is skipped and never
                    // reaches the list.
                    if (taskItems == null)
                        continue;
                    if (taskItems.Count() == 0)
                    {
                        // Without any saved tasks the item must be parsed again to build them.
                        guiIt.Status = DownloaderGUIItem.DownloadStatus.WAIT_FOR_PARSE;
                        Task.Run(() => { guiIt.parseItem(); });
                    }
                    else
                    {
                        //now set gui status
                        guiIt.DownloadedSize = 0;
                        // DownloadedSize is rebuilt from finished tasks only. For example, a
                        // finished task of 100 and an unfinished one of 50 give 100, and the
                        // second task goes back to WAIT_TO_START.
                        foreach (DownloaderTaskItem taskIt in taskItems)
                        {
                            // if the child item is loaded from the database and not finished,set it's status to WAIT_TO_START
                            if (taskIt.Status != DownloaderTaskItem.DownloadTaskStatus.FINISHED)
                                taskIt.Status = DownloaderTaskItem.DownloadTaskStatus.WAIT_TO_START;
                            if (taskIt.Status == DownloaderTaskItem.DownloadTaskStatus.FINISHED)
                                guiIt.DownloadedSize += taskIt.FileSize;

                            if (guiIt.Status == DownloaderGUIItem.DownloadStatus.CANCEL)
                                taskIt.Status = DownloaderTaskItem.DownloadTaskStatus.CANCEL;

                            // Each restored task reports progress to its item and points back to
                            // it, like tasks built by parsing.
                            taskIt.progressChangeHandler += new DownloaderTaskItem.progressChanged(guiIt.onTaskProgressItemChanged);
                            taskIt.owner = guiIt;
                            guiIt.DownloadTaskList.Add(taskIt);
                        }
                    }
                }

                // ObservableCollection is bound to WPF, so adds are marshalled to the UI thread.
                // BeginInvoke is asynchronous, so the lock is taken where the add runs: the
                // checker enumerates the list under the same lock on its timer thread.
                Application.Current.Dispatcher.BeginInvoke(
                    new Action(() => {
                        lock (DownloadItemsList)
                        {
                            if (guiIt.Status != DownloaderGUIItem.DownloadStatus.CANCEL)
                                DownloadItemsList.Add(guiIt); //add to list,GUI will show it...
                        }
                    })
                , null);
            }
        }
        /// <summary>
        /// Returns true only if no task is left in any state other than FINISHED, which includes an
        /// item with no tasks. The task list is locked while it is read.
        /// </summary>
        private Boolean checkFinished(DownloaderGUIItem guiItem)
        {
            lock (guiItem.DownloadTaskList)
            {
                foreach (DownloaderTaskItem it in guiItem.DownloadTaskList)
                {
                    if (it.Status != DownloaderTaskItem.DownloadTaskStatus.FINISHED)
                        return false;
                }
            }

            return true;
        }
        /// <summary>
        /// The database file is chosen by the MD5 of the login email, so each user has their own
        /// file. Null is returned when the file or table is missing.
        /// </summary>
        private IEnumerable<DownloaderGUIItem> getDownloaderGUIItemFromDB()
        {
            String md5 = Utilities.getMd5tring(serverInfoManager.instance.login_email);
            String path = DBHelper.Instance.getDownloadDBPath(md5);
            if (!System.IO.File.Exists(path))
                return null;
            if (!DBHelper.Instance.isTableExists(path, "DownloadGuiItem"))
                return null;
            // Rows whose Status is 5 or 4 are not loaded.
            String strQuery = String.Format("SELECT * FROM {0} WHERE {1}<>\"{2}\" AND {3}<>\"{4}\"",
                    "DownloadGuiItem",
                    "Status", 5,
                    "Status", 4
                );
            // A new connection is opened for each call.
            SQLiteConnection connection = DBHelper.Instance.openSqliteDB(path);
            return DBHelper.Instance.getItems<DownloaderGUIItem>(connection, strQuery);
        }
        private IEnumerable<DownloaderTaskItem> getDownloaderTaskItemFromDB(String ownerUID)
        {
            String md5 = Utilities.getMd5tring(serverInfoManager.instance.login_email);
            String path = DBHelper.Instance.getDownloadDBPath(md5);
            if (!System.IO.File.Exists(path))
                return null;
            if (!DBHelper.Instance.isTableExists(path, "DownloadTaskItem"))
                return null;
            // Selects the tasks owned by one item. Double quotes in the UID are doubled so the
            // value stays one string literal, and a null UID matches the empty string.
            String strQuery = String.Format("SELECT * FROM {0} WHERE {1}=\"{2}\"",
                    "DownloadTaskItem", "OwnerUID", (ownerUID ?? "").Replace("\"", "\"\"")
                );
            SQLiteConnection connection = DBHelper.Instance.openSqliteDB(path);
            return DBHelper.Instance.getItems<DownloaderTaskItem>(connection, strQuery);
        }
        /// <summary>
        /// Guards both pending-write sets and each flush as a whole.
        /// </summary>
        public static object dbLock = new object();
        /// <summary>
        /// Items and tasks waiting to be written. The sets keep an item queued more than once
        /// between flushes only once.
        /// </summary>
        private static HashSet<DownloaderGUIItem> hsGUIItems = new HashSet<DownloaderGUIItem>();
        private static HashSet<DownloaderTaskItem> hsTaskItems = new HashSet<DownloaderTaskItem>();
        /// <summary>
        /// The first flush runs after 3 seconds and later ones every 5.
        /// </summary>
        private static System.Threading.Timer dbTimer = new System.Threading.Timer(new System.Threading.TimerCallback(flushItemsToDB), null, 3000, 5000);
        public static void flushItemsToDB(Object obj)
        {
            try
            {
                // The timer is stopped while a flush runs, so a slow database write is never
                // entered twice. Every path below rearms it for 5 seconds.
                dbTimer.Change(-1, -1);


                lock (dbLock)
                {
                    // With no logged-in user there is no file to write to, so the queued items
                    // stay in place for a later flush.
                    if (serverInfoManager.instance.login_email == null || serverInfoManager.instance.login_email == "" )
                    {
                        dbTimer.Change(5000, 5000);
                        return;
                    }

                    String md5 = Utilities.getMd5tring(serverInfoManager.instance.login_email);
                    String path = DBHelper.Instance.getDownloadDBPath(md5);
                    if (!System.IO.File.Exists(path))
                        DBHelper.Instance.createSqliteDB(path);

                    if (hsGUIItems != null && hsGUIItems.Count > 0)
                    {
                        List<DownloaderGUIItem> items = new List<DownloaderGUIItem>();
                        foreach (DownloaderGUIItem it in hsGUIItems)
                            items.Add(it);
                        // Tables are created on first use, just before the first rows of their
                        // type are written.
                        lock (createTableLock)
                        {
                            if (!DBHelper.Instance.isTableExists(path, "DownloadGuiItem"))
                            {
                                DBHelper.Instance.createSqliteTable(path, DBHelper.CREATE_DOWNLOADGUIITEM_TABLE);
                            }
                        }

                        DBHelper.Instance.updateDLGUIItemsToDB(md5, items);
                        // The set is cleared only after the write returns. If the write throws,
                        // the items stay queued and are tried again on the next flush.
                        hsGUIItems.Clear();
                    }

                    if (hsTaskItems != null && hsTaskItems.Count > 0)
                    {
                        List<DownloaderTaskItem> items = new List<DownloaderTaskItem>();
                        foreach (DownloaderTaskItem it in hsTaskItems)
                            items.Add(it);
                        lock(createTableLock)
                        {
                            if (!DBHelper.Instance.isTableExists(path, "DownloadTaskItem"))
                            {
                                DBHelper.Instance.createSqliteTable(path, DBHelper.CREATE_DOWNLOADTASKITEM_TABLE);
                            }
                        }

                        
                        DBHelper.Instance.updateDLTaskItemsToDB(md5, items);
                        hsTaskItems.Clear();
                    }
                }
                dbTimer.Change(5000, 5000);
            }
            catch(Exception ex)
            {
                dbTimer.Change(5000, 5000);
                Console.WriteLine("flushItemsToDB exception : {0}", ex.Message);
            }
        }
        /// <summary>
        /// Queues items for the next flush. It takes dbLock, so it waits while a flush is running.
        /// </summary>
        public static void addUpdateGUIItemList(List<DownloaderGUIItem> items)
        {
            lock (dbLock)
            {
                foreach (DownloaderGUIItem it in items)
                    hsGUIItems.Add(it);
            }
        }

        /// <summary>
        /// Queues tasks for the next flush in the same way as item updates.
        /// </summary>
        public static void addUpdateTaskItemList(List<DownloaderTaskItem> items)
        {
            lock (dbLock)
            {
                foreach (DownloaderTaskItem it in items)
                    hsTaskItems.Add(it);
            }
        }
        /// <summary>
        /// Makes the table-exists check and the table creation one step.
        /// </summary>
        static private object createTableLock = new object();
    }
}
