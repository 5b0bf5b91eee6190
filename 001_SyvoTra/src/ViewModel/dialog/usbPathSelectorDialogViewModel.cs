/*
 * Backs a dialog for browsing folders on a USB location through the active server's HTTP API.
 * Commands from the view (a listing entry or a breadcrumb button) and the back/forward handlers
 * all go through processPathItem. It first updates the breadcrumb list PathList and then requests
 * the folder's contents. The reply callback fills Items and sets CurPathItem, then clears the busy
 * state and reports the new path on the WPF dispatcher. init must be called after construction to
 * load the root, and Items stays null until the first successful reply arrives.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Net.Http.Headers;
using System.Windows;
using SyvoTra.Helpers;
using CommonClass;
using Newtonsoft.Json.Linq;

namespace SyvoTra.ViewModel.dialog
{
    /// <summary>
    /// Raises PropertyChanged when Items, PathList or CurPathItem is assigned, so WPF bindings
    /// refresh when whole collections are swapped.
    /// </summary>
    public class usbPathSelectorDialogViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        private void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
        #region Delegate definitions
        public delegate void InvalidPathProcessingHandler();
        public delegate void BusyStatusChangeHandler(bool isBusy);
        public delegate void ApolloPathChangedHandler(string path);
        #endregion
        #region Event handler instances
        /// <summary>
        /// Raised at the end of init, right after the root listing request has been started.
        /// </summary>
        public event InvalidPathProcessingHandler invalidPathEventhandler;
        /// <summary>
        /// Gets true when a folder request begins, and false from the dispatcher once a successful
        /// reply has been applied.
        /// </summary>
        public event BusyStatusChangeHandler busyChangeEventHandler;
        /// <summary>
        /// Gets the FolderPath of the item whose listing was just loaded.
        /// </summary>
        public event ApolloPathChangedHandler pathChangedEventHandler;
        #endregion

        #region instance members
        /// <summary>
        /// pre
        /// </summary>
        private Stack<usbPathItem> _prevPathItemStack;
        /// <summary>
        /// next
        /// </summary>
        private Stack<usbPathItem> _nextPathItemStack;
        /// <summary>
        /// item list
        /// </summary>
        private ObservableCollection<usbPathItem> _items;
        /// <summary>
        /// path list
        /// </summary>
        private ObservableCollection<usbPathItem> _pathList;
        /// <summary>
        /// current path
        /// </summary>
        private usbPathItem _curPathItem;

        /// <summary>
        /// Takes the usbPathItem of the clicked breadcrumb button as its parameter.
        /// </summary>
        public RelayCommand cmdPathItemTriggerd { get; set; }
        /// <summary>
        /// Takes the usbPathItem chosen in the listing; directories are opened and files are
        /// ignored.
        /// </summary>
        public RelayCommand cmdItemTriggerd { get; set; }
        public ObservableCollection<usbPathItem> Items
        {
            get
            {
                return _items;
            }
            set
            {
                _items = value;
                RaisePropertyChanged("Items");
            }
        }
        public ObservableCollection<usbPathItem> PathList
        {
            get
            {
                return _pathList;
            }
            set
            {
                _pathList = value;
                RaisePropertyChanged("PathList");
            }
        }
        public usbPathItem CurPathItem
        {
            get
            {
                return _curPathItem;
            }
            set
            {
                _curPathItem = value;
                RaisePropertyChanged("CurPathItem");
            }
        }
        /// <summary>
        /// Set by init from FCInfo.USBROOT and used as the root item's folder path.
        /// </summary>
        public string apolloRootPath { get; set; }
        public int folderIndex = 0;
        #endregion
        #region Constructor
        public usbPathSelectorDialogViewModel()
        {
            _prevPathItemStack = new Stack<usbPathItem>();
            _nextPathItemStack = new Stack<usbPathItem>();

            cmdItemTriggerd = new RelayCommand(itemTriggerdImpl);
            cmdPathItemTriggerd = new RelayCommand(pathItemTriggerdImpl);

            // PathList starts empty, so the DOUBLECLICK that init issues for the root makes the
            // root the first breadcrumb.
            _pathList = new ObservableCollection<usbPathItem>();

        }
        #endregion

        #region internal method
        public void init()
        {
            apolloRootPath = CommonClass.FCInfo.USBROOT;
            // The root is loaded like a double-clicked folder, which appends it to PathList and
            // requests its listing.
            CurPathItem = new usbPathItem(usbPathItem.PathType.ROOT, apolloRootPath, "USB Root");
            /*
             * item list
             */
            processPathItem(CurPathItem, TriggerType.DOUBLECLICK);
            if (invalidPathEventhandler != null)
            {
                invalidPathEventhandler();
            }
        }
        #endregion
        // user operation
        private void prevPathImpl(Object obj)
        {
            System.Console.WriteLine("prevPathImpl");
            // Does nothing when no history entry exists; the popped item is reloaded with
            // PREVIOUS_PATH, which leaves PathList unchanged.
            if (0 < _prevPathItemStack.Count)
            {
                usbPathItem prevPt = _prevPathItemStack.Pop();
                processPathItem(prevPt, TriggerType.PREVIOUS_PATH);
            }
        }
        private void nextPathImpl(Object obj)
        {
            System.Console.WriteLine("nextPathImpl");
            // Mirrors prevPathImpl; NEXT_PATH also leaves PathList unchanged.
            if (0 < _nextPathItemStack.Count)
            {
                usbPathItem nextPt = _nextPathItemStack.Pop();
                processPathItem(nextPt, TriggerType.NEXT_PATH);
            }
        }
        /// <summary>
        /// item trigger process
        /// </summary>
        /// <param name="obj">triggered item</param>
        public void itemTriggerdImpl(Object obj)
        {
            if (null == obj)
            {
                return;
            }
            // Objects that are not usbPathItem are ignored.
            if (obj is usbPathItem)
            {
                usbPathItem item = (usbPathItem)obj;
                if (false == item.isDir)
                {
                    // file인 경우
                    return;
                }
                // Opening a directory from the listing appends it to the breadcrumb.
                processPathItem(item, TriggerType.DOUBLECLICK);
                return;
            }
            return;
        }
        /// <summary>
        /// path button trigger process
        /// </summary>
        /// <param name="obj">path Load Item</param>
        private void pathItemTriggerdImpl(Object obj)
        {
            if (null == obj)
            {
                return;
            }
            if (obj is usbPathItem)
            {
                usbPathItem item = (usbPathItem)obj;
                // Reloads a breadcrumb entry and trims the breadcrumb back to it.
                processPathItem(item, TriggerType.PATH_BUTTON);
            }
            return;
        }

        public enum TriggerType
        {
            DOUBLECLICK,
            PREVIOUS_PATH,
            NEXT_PATH,
            PATH_BUTTON
        }
        private void processPathItem(usbPathItem pi, TriggerType t)
        {
            if (null == pi)
            {
                return;
            }
            // The breadcrumb is updated before the request, so it changes even if the folder query
            // later fails or no server is active.
            processPathList(pi, t);

            // ROOT and PATH items both load through processFolderItem; an item of any other type
            // only updates the breadcrumb.
            if (usbPathItem.PathType.ROOT == pi.Type)
            {
                processRootItem(pi, t);
                return;
            }
            if (usbPathItem.PathType.PATH == pi.Type)
            {
                processFolderItem(pi, t);
                return;
            }
            
        }
        private void processRootItem(usbPathItem pi, TriggerType t)
        {
            processFolderItem(pi, t);
        }
        private void processFolderItem(usbPathItem pi, TriggerType t)
        {
            // Busy is signalled before the active-server check, and only the success branch of the
            // callback signals false.
            busyChangeEventHandler?.Invoke(true);
                        
            if(null == SyvoTra.Model.serverInfoManager.instance.ActiveServer)
            {
                return;
            }

            CommonClass.FCInfo info =
                SyvoTra.Model.serverInfoManager.instance.ActiveServer.shallowCopy();
            // Captured for the callback, which passes it to each listing item built from the
            // reply.
            string queryPath = pi.FolderPath;
            
            Module.httpAPI.ZendafenAPI.getUSBFolderList(info, queryPath, delegate (JObject jObj, HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
            {
                System.Console.WriteLine(jObj.ToString());
                // The second arguments are fallbacks. Only rtn 0 together with status "ok" counts
                // as success; any other reply leaves Items, CurPathItem and the busy state as they
                // were.
                int ns = jObj.GetValue<int>("rtn", -1);
                string status = jObj.GetValue<string>("status", "");
                if (0 == ns && "ok" == status)
                {
                    parseMetadata(jObj, queryPath);
                    CurPathItem = pi;
                    // parseMetadata queued the Items assignment on the dispatcher first. This
                    // later BeginInvoke at the same default priority therefore runs after it, so
                    // listeners see busy false and the new path only once Items holds the new
                    // listing.
                    Application.Current.Dispatcher.BeginInvoke(new Action(() => {
                        busyChangeEventHandler?.Invoke(false);
                        pathChangedEventHandler?.Invoke(pi.FolderPath);
                    }));
                }            
            });
        }

        private void processPathList(usbPathItem pi, TriggerType t)
        {
            // PREVIOUS_PATH and NEXT_PATH match no case and leave the breadcrumb as it is.
            switch (t)
            {
                case TriggerType.DOUBLECLICK:
                    this.PathList.Add(pi);
                    break;
                // Keeps entries up to and including the clicked one, compared with ==. For
                // example, [Root, A, B, C] with A clicked becomes [Root, A]; an item not found in
                // the list keeps every entry.
                case TriggerType.PATH_BUTTON:
                    List<usbPathItem> tmpList = new List<usbPathItem>();
                    for(int idx = 0; idx < _pathList.Count; ++idx)
                    {
                        tmpList.Add(_pathList[idx]);
                        if(_pathList[idx] == pi)
                        {
                            break;
                        }
                    }
                    // Clearing and refilling keeps the same bound collection instance instead of
                    // replacing it.
                    this.PathList.Clear();
                    for(int idx = 0; idx < tmpList.Count; ++idx)
                    {
                        this._pathList.Add(tmpList[idx]);
                    } 
                    break;
            }
        }
        #region pathList attach
        private ObservableCollection<usbPathItem> getStartUpList()
        {
            ObservableCollection<usbPathItem> pl = new ObservableCollection<usbPathItem>();
            return pl;
        }
        #endregion
        private void parseMetadata(JObject jObj, string queryPath)
        {            
            ObservableCollection<usbPathItem> pathList = new ObservableCollection<usbPathItem>();
            JToken jToken = jObj.GetValue("list");
            // A reply without a list field leaves the current Items in place.
            if (null == jToken)
            {
                return;
            }
            // Each element is cast to JObject, so an element that is not a JSON object throws
            // here; every entry becomes a PATH item tied to queryPath.
            foreach (JObject o in jToken)
            {
                usbPathItem gridItem = new usbPathItem(usbPathItem.PathType.PATH, o, queryPath);
                pathList.Add(gridItem);
            }
            // The collection is built off the dispatcher and then assigned whole on the UI thread,
            // which raises PropertyChanged for Items.
            Application.Current.Dispatcher.BeginInvoke(new Action(() => {
                this.Items = pathList;
            }));
        }
    }
}
