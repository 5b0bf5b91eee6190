using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading;

using SyvoTra.Model;
using SyvoTra.Model.baseModel;
using SyvoTra.Module.FileOpMgr;
using SyvoTra.Module.httpAPI;
using SyvoTra.Properties;

using CommonClass;
using Newtonsoft.Json.Linq;

namespace SyvoTra.ViewModel
{
    /// <summary>
    /// View model of the trash page. It lists the trash of the active box; deleting and restoring
    /// are queued by the page on FileOpMgr, which reports each finished task back here.
    /// </summary>
    public class trashPageViewModel : INotifyPropertyChanged
    {
        #region events
        public event PropertyChangedEventHandler PropertyChanged;
        private void RaisePropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        public delegate void gotNoTrashHandler();
        /// <summary>
        /// Raised after every load and after the last queued task ends; handlers read isNoTrash.
        /// </summary>
        public event gotNoTrashHandler gotNoTrashEventHandler;
        #endregion

        /// <summary>
        /// The page creates this view model on the UI thread, so replies are handed back to that
        /// thread through its context; without one (no UI) they are applied at once.
        /// </summary>
        private SynchronizationContext _uiContext;

        public trashPageViewModel()
        {
            _uiContext = SynchronizationContext.Current;
        }

        #region properties
        private ObservableCollection<trashFileItem> _items = new ObservableCollection<trashFileItem>();
        public ObservableCollection<trashFileItem> Items
        {
            get { return _items; }
            set
            {
                _items = value;
                RaisePropertyChanged("Items");
                RaisePropertyChanged("statusString");
            }
        }

        private bool _isNoTrash = true;
        public bool isNoTrash
        {
            get { return _isNoTrash; }
            set
            {
                _isNoTrash = value;
                RaisePropertyChanged("isNoTrash");
            }
        }

        /// <summary>
        /// True while delete or restore tasks of this page are queued or running.
        /// </summary>
        private bool _oparating = false;
        public bool oparating
        {
            get { return _oparating; }
            set
            {
                _oparating = value;
                RaisePropertyChanged("oparating");
            }
        }

        public bool isOprating()
        {
            return _oparating;
        }

        private int _selectCount = 0;
        public int selectCount
        {
            get { return _selectCount; }
            set
            {
                _selectCount = value;
                RaisePropertyChanged("selectCount");
                RaisePropertyChanged("statusString");
            }
        }

        public string statusString
        {
            get
            {
                string status = string.Format(Resources.files_items, Items.Count.ToString());
                if (_selectCount > 0)
                {
                    status += "   ";
                    status += (_selectCount == 1) ? Resources.files_select1item : string.Format(Resources.files_select2items, _selectCount.ToString());
                }
                return status;
            }
        }
        #endregion

        /// <summary>
        /// Shows the trash of the active box; nothing is shown without one.
        /// </summary>
        public void showDeletedFiles()
        {
            if (serverInfoManager.instance.ActiveServer == null)
            {
                Items = new ObservableCollection<trashFileItem>();
                isNoTrash = true;
                raiseGotNoTrash();
                return;
            }
            getTrashCanItems(serverInfoManager.instance.ActiveServer);
        }

        /// <summary>
        /// Loads the trash list of the box. Each entry carries id, n (name), is_dir, size and
        /// delete_time (seconds); a failed reply keeps the list shown.
        /// </summary>
        public void getTrashCanItems(FCInfo server)
        {
            FCInfo info = server.shallowCopy();
            ZendafenAPI.getTrashCanList(info, (jObj, headers, wcHeaders) =>
            {
                if (jObj == null || jObj.GetValue<int>("rtn", -1) != 0 || jObj.GetValue<string>("status", "") != "ok")
                {
                    Console.WriteLine("[ERROR] getTrashCanList error.");
                    return;
                }
                List<trashFileItem> list = new List<trashFileItem>();
                JToken trashList = jObj.GetValue("list");
                if (trashList != null)
                {
                    foreach (JObject jItem in trashList)
                    {
                        trashFileItem item = new trashFileItem();
                        item.ID = jItem.GetValue<string>("id", "");
                        item.Name = jItem.GetValue<string>("n", "");
                        item.IsDir = jItem.GetValue<bool>("is_dir", false);
                        item.FileBytes = jItem.GetValue<long>("size", 0);
                        item.DeletedTime = jItem.GetValue<long>("delete_time", 0) * 1000;
                        list.Add(item);
                    }
                }
                runOnUI(() =>
                {
                    // A reply for a box that is no longer the active one is dropped.
                    if (serverInfoManager.instance.ActiveServer == null || serverInfoManager.instance.ActiveServer.uuid != info.uuid)
                        return;
                    Items = new ObservableCollection<trashFileItem>(list);
                    isNoTrash = Items.Count == 0;
                    raiseGotNoTrash();
                });
            });
        }

        /// <summary>
        /// Called by FileOpMgr when a delete or restore task of this page has ended. A done item
        /// leaves the list; once no task of the box is left the list is loaded again.
        /// </summary>
        public void trashTaskDone(FileOpFileItem task, bool isOK)
        {
            // The task that ended is still listed while it reports, so more than one entry means
            // others are left.
            bool tasksLeft = false;
            List<FileOpFileItem> tasks;
            if (FileOpMgr.instance.trash_server_list_dic.TryGetValue(task.uuid, out tasks))
            {
                tasksLeft = tasks.Count > 1;
            }
            runOnUI(() =>
            {
                if (isOK && Items.Contains(task.tfi))
                {
                    Items.Remove(task.tfi);
                    RaisePropertyChanged("statusString");
                }
                if (!tasksLeft)
                {
                    oparating = false;
                    showDeletedFiles();
                }
            });
        }

        private void raiseGotNoTrash()
        {
            if (gotNoTrashEventHandler != null)
                gotNoTrashEventHandler();
        }

        private void runOnUI(Action action)
        {
            if (_uiContext == null)
            {
                action();
                return;
            }
            _uiContext.Post(state => action(), null);
        }
    }
}
