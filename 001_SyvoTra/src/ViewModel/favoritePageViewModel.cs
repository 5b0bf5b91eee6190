/*
 * Manages the favourites page: it loads the favourite files of the active server, keeps them
 * sorted, and runs move, copy, delete, download and unfavourite on the items the view passes to
 * its commands. The list is kept in the shared store shareData.Instance.FavoriteItems, and Items
 * reads it on every access. Each operation first takes a shallow copy of the active server, so its
 * network callbacks work against that snapshot. The callbacks post list and flag changes back to
 * the WPF dispatcher. A local favourites database, keyed by an MD5 of the login email and the
 * server uuid, is updated to match each successful change.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Net;
using System.Net.Http.Headers;

using SyvoTra.Helpers;
using SyvoTra.Properties;

using SyvoTra.Model;
using SyvoTra.Model.baseModel;

using SyvoTra.Module.httpAPI;
using SyvoTra.Module.DataBase;
using SyvoTra.Module.Dialog;
using SyvoTra.Module.DownloadMgr;
using SyvoTra.Module.MusicMgr;
using SyvoTra.Module.FileCacheMgr;
using SyvoTra.Module.USBMgr;
using SyvoTra.View.dialog;
using SyvoTra.View;

using Newtonsoft.Json.Linq;
using CommonClass;

using FileItem = SyvoTra.Model.baseModel.FileItem;
using JObject = Newtonsoft.Json.Linq.JObject;
using SortType = SyvoTra.Model.baseModel.CommonTypes.SortType;

namespace SyvoTra.ViewModel
{
    /// <summary>
    /// View model of the favourites page, registered with the shared mediator so other view models
    /// can reach it as FavoriteVM.
    /// </summary>
    public class favoritePageViewModel : vmColleague, INotifyPropertyChanged
    {
        #region events
        /// <summary>
        /// Raised for each bindable property, including derived ones such as EnableBtn,
        /// ThumbViewActive and statusString, which have no setter of their own.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Copies no handler snapshot; it tests the event and calls it directly, with this view
        /// model as sender.
        /// </summary>
        private void RaisePropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion events

        #region delegate 
        /// <summary>
        /// Signature of gotNoFavEventHandler, which fires after a load finishes, when the list
        /// empties, or when the server disappears.
        /// </summary>
        public delegate void gotNoFavHandler();
        /// <summary>
        /// Fired on the dispatcher after a favourites load finishes or after the list becomes
        /// empty, whether or not items were found.
        /// </summary>
        public event gotNoFavHandler gotNoFavEventHandler;
        public delegate void closeViewHandler();
        public event closeViewHandler closeViewEventHandler;
        /// <summary>
        /// Lets another component ask the page view to close itself, by raising
        /// closeViewEventHandler if anyone subscribed.
        /// </summary>
        public void closeView()
        {
            if (closeViewEventHandler != null)
                closeViewEventHandler();
        }
        #endregion
        #region properties
        /// <summary>
        /// Starts true, so the page shows its empty state until a load reports items.
        /// </summary>
        private bool _isNoFav = true;
        /// <summary>
        /// Setting this also raises EnableBtn, because that property is just its negation and has
        /// no notification of its own.
        /// </summary>
        public bool IsNoFav
        {
            get { return _isNoFav; }
            set
            {
                _isNoFav= value;
                RaisePropertyChanged("IsNoFav");
                RaisePropertyChanged("EnableBtn");
            }
        }

        /// <summary>
        /// True when at least one favourite is present, as the inverse of _isNoFav.
        /// </summary>
        public bool EnableBtn
        {
            get { return !_isNoFav; }
        }

        private bool _disableBtn = false;
        /// <summary>
        /// Returns _disableBtn as stored; true turns the function buttons on. activeItemChanged
        /// sets it true, and emptying the list or losing the current item sets it false.
        /// </summary>
        public bool EnableFunBtn
        {
            get
            {
                return _disableBtn;
            }
            set
            {
                _disableBtn = value;
                RaisePropertyChanged("EnableFunBtn");
            }

        }

        /// <summary>
        /// Current sort order; the default enum value applies until the view sets one.
        /// </summary>
        SortType _sortType;
        /// <summary>
        /// Setting the same value again still re-sorts and notifies every sort item.
        /// </summary>
        public SortType SortType
        {
            get
            {
                return _sortType;
            }

            // Each sort item is told about the change so it can refresh its active state, and the
            // list is ordered by the new sort type.
            set
            {
                _sortType = value;
                RaisePropertyChanged("SortType");
                // Sorting runs before the sort items are notified, so an item reading Items in its
                // handler already sees the new order.
                sortItems();
                if (_favSortItems != null)
                {
                    foreach (favSortItem item in _favSortItems)
                    {
                        item.onActiveItemChanged();
                    }
                }
            }
        }

        /// <summary>
        /// Built once in the constructor and never replaced, so the view can bind to it without
        /// change notification.
        /// </summary>
        List<favSortItem> _favSortItems;
        /// <summary>
        /// The list is exposed directly, so a caller can change the sort menu's items.
        /// </summary>
        public List<favSortItem> FavSortItems
        {
            get 
            { 
                return _favSortItems; 
            }
        }

        /// <summary>
        /// Empty string when no server is active; the commands return early in that case before
        /// comparing paths against it.
        /// </summary>
        public string DeviceRootFolder
        {
            get
            {
                if (serverInfoManager.instance.ActiveServer == null)
                {
                    return "";
                }
                else 
                {
                    return serverInfoManager.instance.ActiveServer.getRootFolder();
                }
            }
        }
        #endregion

        #region commands
        /// <summary>
        /// Each file command takes the view's selected items as an IList of FileItem.
        /// </summary>
        public RelayCommand cmdMoveOp { get; set; }
        public RelayCommand cmdCopyOp { get; set; }
        public RelayCommand cmdDeleteOp { get; set; }
        public RelayCommand cmdDownloadOp { get; set; }
        public RelayCommand cmdDownloadUSBOp { get; set; }

        /// <summary>
        /// Takes a single FileItem, unlike the other commands, and removes it from the favourites.
        /// </summary>
        public RelayCommand cmdFavoriteOp { get; set; }
        #endregion

        #region embedded part

        /// <summary>
        /// Selects list layout; thumbnail layout is simply its inverse, so one field drives both
        /// toggles.
        /// </summary>
        private bool _listViewActive = true;
        public bool ListViewActive
        {
            get
            {
                return _listViewActive;
            }
            set
            {
                _listViewActive = value;
                RaisePropertyChanged("ListViewActive");
                RaisePropertyChanged("ThumbViewActive");
            }
        }
        /// <summary>
        /// Derived from _listViewActive and notified by the ListViewActive setter.
        /// </summary>
        public bool ThumbViewActive
        {
            get
            {
                return !_listViewActive;
            }
        }

        /// <summary>
        /// Wires the commands, registers with the mediator, builds the sort menu and creates the
        /// shared message dialog.
        /// </summary>
        public favoritePageViewModel()
        {
            cmdMoveOp = new RelayCommand(moveCmdImpl);
            cmdCopyOp = new RelayCommand(copyCmdImpl);
            cmdDeleteOp = new RelayCommand(deleteCmdImpl);
            cmdDownloadOp = new RelayCommand(downloadCmdImpl);
            cmdFavoriteOp = new RelayCommand(unfavoriteOperation);
            cmdDownloadUSBOp = new RelayCommand(downloadtoUSBCmdImpl);
            _listViewActive = true;

            // Registering here lets other view models send messages to this one and reach it
            // through the mediator.
            mediator = vmMediator.Instance;
            mediator.FavoriteVM = this;

            // Items are inserted at index 0 in reverse, so the final order is name, modified date,
            // size.
            _favSortItems = new List<favSortItem>();
            var nameItem = new favSortItem(this, SortType.Name, Properties.Resources.com_name);
            var modifytimeItem = new favSortItem(this, SortType.ModTime, Properties.Resources.com_modifieddate);
            var sizeItem = new favSortItem(this, SortType.Size, Properties.Resources.com_size);

            _favSortItems.Insert(0, sizeItem);
            _favSortItems.Insert(0, modifytimeItem);
            _favSortItems.Insert(0, nameItem);

            // A constructor-made dialog the commands use for warnings; downloadtoUSBCmdImpl may
            // replace it.
            this.dialog = new Dialog();
        }
        #endregion

        #region variable
        /// <summary>
        /// Whether the download panel is shown; only stored and notified here.
        /// </summary>
        private bool _showDownloadPanel = true;
        public bool ShowDownloadPanel
        {
            get
            {
                return _showDownloadPanel;
            }
            set
            {
                _showDownloadPanel = value;
                RaisePropertyChanged("ShowDownloadPanel");
            }
        }

        /// <summary>
        /// Read live from USBMgr each time; the view rereads it only when HasUSBDevice is raised.
        /// </summary>
        public bool HasUSBDevice
        {
            get 
            {
                return USBMgr.instance.HasWritableUSBDevice;
            }
        }

        /// <summary>
        /// Downloads the selected items to a USB drive on the device. It first asks for the USB job
        /// state; if a job is still running it warns and stops, otherwise it opens a path picker
        /// rooted on the USB mount and queues one download job for all the items.
        /// </summary>
        private void downloadtoUSBCmdImpl(object obj)
        {
            if (obj == null)
            {
                return;
            }

            System.Collections.IList items = (System.Collections.IList)obj;
            if (items == null || items.Count == 0)
            {
                return;
            }

            // Without an active server there is no device to copy onto, so nothing is shown.
            if (serverInfoManager.instance.ActiveServer == null)
            {
                return;
            }

            // Snapshot of the server, so the callback keeps using the same uuid even if the active
            // server changes.
            var info = serverInfoManager.instance.ActiveServer.shallowCopy();

            // This request only checks whether an earlier USB job is still busy; the copy itself
            // is queued later.
            ZendafenAPI.getUSBProgress(info, (jObj, headers, wcHeaders) =>
            {
                // Only rtn 0 together with result "not finish" blocks the action; a failed request
                // (rtn not 0) still goes on to the picker.
                int rtn = jObj.GetValue("rtn", -1);
                if (rtn == 0)
                {
                    var result = jObj.GetValue<string>("result", "");
                    var reportId = jObj.GetValue<string>("job", "");

                    // An unfinished earlier job means a new one would collide, so the user is
                    // warned and the path picker is never opened.
                    if (result == "not finish")
                    {
                        dialog = new Dialog();
                        dialog.Msg(Resources.com_warning, Resources.notify_backup_fail_dup);

                        return;
                    }
                }

                // The picker is a modal window and must run on the UI thread, while this callback
                // may arrive on another thread.
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // The picker opens at the device's USB mount; the flags ask it to choose a
                    // destination for the listed source paths.
                    string currentDir = "/mnt/extUSB";
                    List<string> fileFullpathList = new List<string>();
                    foreach (FileItem fi in items)
                    {
                        string tmppath = fi.FolderPath + "/" + fi.Name;
                        fileFullpathList.Add(tmppath);
                    }
                    // Full source paths are built as folder plus "/" plus name, for example folder
                    // "/docs" and name "a.txt" give "/docs/a.txt".
                    var downloadDialog = new apolloPathSelectorDialog("USB", currentDir, fileFullpathList, "Download", true, true);
                    downloadDialog.Owner = Application.Current.MainWindow;
                    downloadDialog.setSize();
                    downloadDialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    downloadDialog.ShowDialog();

                    // A DialogResult of false means the user cancelled; a null result is not
                    // treated as a cancel.
                    if (false == downloadDialog.DialogResult)
                    {
                        return;
                    }
                    // Copied so the value queued for download does not depend on the dialog object
                    // after it closes.
                    string resultPath = string.Copy(downloadDialog.resultPath);
                    string copiedFiles = "";
                    // The separator between paths comes from this fixed byte string, decoded as
                    // ASCII.
                    var array = AESCryptHelper.StringToByteArray("047c04");
                    string stringvalue = System.Text.Encoding.ASCII.GetString(array);

                    // Every path gets the separator appended, including the last; the block below
                    // then trims the end of the joined string.
                    System.Text.StringBuilder sb = new System.Text.StringBuilder();
                    foreach (FileItem fi in items)
                    {
                        string tmppath = fi.FolderPath + "/" + fi.Name;
                        sb.Append(tmppath + stringvalue);
                    }

                    copiedFiles = sb.ToString();
                    if (copiedFiles.Length > 1)
                    {
                        copiedFiles =  copiedFiles.Substring(0, copiedFiles.Length - 3);
                    }

                    // One GUI item carries all paths as a single joined string, so the batch is
                    // queued as one job for the server uuid.
                    DownloaderGUIItem diGUI = new DownloaderGUIItem(info.uuid, copiedFiles, resultPath);
                    DownloadManager.Instance.addDownlodGUIItem(diGUI);

                    ((mainPage2)pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.MAINPAGE)).showDownload(Visibility.Visible);

                    // Notifies a property this class does not define; it is only a notification.
                    RaisePropertyChanged("DownloadItems");
                }));
            });
        }

        /// <summary>
        /// Always reads the shared store, so replacing shareData.Instance.FavoriteItems elsewhere
        /// changes what this returns; the view learns of that only when Items is raised.
        /// </summary>
        public ObservableCollection<FileItem> Items
        {
            get
            {
                return shareData.Instance.FavoriteItems;
            }
        }

        /// <summary>
        /// Number of selected rows, set by the view; it also refreshes the status line.
        /// </summary>
        private int _selectCount = 0;
        public int selectCount
        {
            get
            {
                return _selectCount;
            }
            set
            {
                _selectCount = value;
                RaisePropertyChanged("selectCount");
                RaisePropertyChanged("statusString");
            }
        }

        /// <summary>
        /// Built on each read, for example 5 favourites and 2 selected gives the files_items text
        /// with "5", three spaces, then files_select2items with "2"; one selection uses the
        /// singular text instead.
        /// </summary>
        public string statusString
        {
            get
            {
                // A null list counts as zero items, so the status line still shows when nothing
                // has loaded.
                string status = string.Format(Resources.files_items, (Items == null) ? "0" : Items.Count.ToString());
                if (_selectCount > 0)
                {
                    status+= "   ";
                    status += (_selectCount == 1) ? Resources.files_select1item : string.Format(Resources.files_select2items, _selectCount.ToString());
                }

                return status;
            }
        }
        #endregion

        #region command implementation
        /// <summary>
        /// Loads the favourites of the active server and publishes them on the UI thread. Results
        /// are dropped if the user switched servers while the request was running, so a slow reply
        /// cannot overwrite another server's list.
        /// </summary>
        public void getFavoriteItems()
        {
            if (serverInfoManager.instance.ActiveServer == null)
            {
                return;
            }
            // The uuid and root folder are copied out now and compared later, so a server switch
            // during the request can be detected.
            var info = serverInfoManager.instance.ActiveServer.shallowCopy();

            // USB state is refreshed on each load so the USB download button matches the current
            // hardware.
            USBMgr.instance.updateUSBstatus();
            RaisePropertyChanged("HasUSBDevice");

            string actServerUid = string.Copy(info.uuid);
            string rootPath = string.Copy(info.getRootFolder());
            // The arguments false, 0, 0 are passed through to the load favourites API unchanged.
            ZendafenAPI.zendafenLoadFavorite(info, false, 0, 0, (jObj, headers, wcHeaders) =>
            {
                var rtn = jObj.GetValue("rtn", -1);
                var status = jObj.GetValue<string>("status", "");
                // Success needs both rtn 0 and status "ok"; anything else is only logged to the
                // console and leaves the current list and flags as they are.
                if (rtn == 0 && "ok" == status)
                {
                    ObservableCollection<FileItem> fileList = new ObservableCollection<FileItem>();
                    List<FileItem> tmpFileList = new List<FileItem>();
                    var dirArray = jObj.GetValue("list");
                    // A reply without a list means there are no favourites; the empty state is set
                    // and subscribers are told.
                    if (dirArray == null)
                    {
                        IsNoFav = true;

                        //invoke event
                        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (gotNoFavEventHandler != null)
                                gotNoFavEventHandler();
                        }));

                        return; 
                    }
                    // Each entry of the list is read as a JObject and turned into a FileItem.
                    foreach (JObject jdir in dirArray)
                    {
                        if (serverInfoManager.instance.ActiveServer == null)
                        {
                            return;
                        }
                        // Each entry gets the root path and uuid captured at call time; the model
                        // id is read from the server that is active now.
                        FileItem fi = new FileItem(rootPath, jdir, actServerUid, serverInfoManager.instance.ActiveServer.modelID);
                        tmpFileList.Add(fi);
                    }
                    // Sorted once by the default comparer here; sortItems later re-sorts by the
                    // chosen SortType.
                    tmpFileList.Sort(new FileListItemComparer());
                    foreach(FileItem fi in tmpFileList)
                    {
                        fileList.Add(fi);
                    }

                    // Publishing goes through the dispatcher because the collection and flags are
                    // bound to WPF controls.
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (serverInfoManager.instance.ActiveServer == null)
                        {
                            IsNoFav = true;
                            if (gotNoFavEventHandler != null)
                                gotNoFavEventHandler();
                            return;
                        }
                        // If the uuid no longer matches the active server, the list belonged to
                        // the previous server and is discarded without raising anything.
                        if (actServerUid == serverInfoManager.instance.ActiveServer.uuid)
                        {
                            shareData.Instance.FavoriteItems = fileList;
                            // A reload keeps the order chosen in the sort menu.
                            sortItems();
                            // An empty but valid reply still sets the empty state, the same as a
                            // missing list.
                            if (shareData.Instance.FavoriteItems.Count > 0)
                            {
                                IsNoFav = false;
                            }
                            else
                            {
                                IsNoFav = true;
                            }

                            // Both notifications are needed because Items and statusString read
                            // the shared store and have no setters.
                            RaisePropertyChanged("Items");
                            RaisePropertyChanged("statusString");

                            //invoke event
                            if (gotNoFavEventHandler != null)
                                gotNoFavEventHandler();
                        }
                    }));
                }
                else
                {
                    System.Console.WriteLine("[ERROR] zendafenLoadFavorite error.");
                }
            });
        }

        /// <summary>
        /// Records the row the user selected as the current favourite item and turns the function
        /// buttons on; null is ignored.
        /// </summary>
        public void activeItemChanged(object item)
        {
            if (item == null)
            {
                return;
            }
            // A direct cast, so the argument is expected to be a FileItem.
            FileItem fi = (FileItem)item;
            if (fi !=null )
            {
                shareData.Instance.CurItemFav = fi;
                // A chosen item turns the function buttons on; removing it turns them off again.
                EnableFunBtn = true;
            }
        }

        /// <summary>
        /// Asks, through the mediator, for the item name editor to open; no item is passed.
        /// </summary>
        public void activateItemNameEditor()
        {
            this.Send(vmMediatorConstant.MSG_TYPE.EDIT_ITEM_NAME, null);
        }

        /// <summary>
        /// Shared by the commands for warning messages; created in the constructor and replaced by
        /// downloadtoUSBCmdImpl.
        /// </summary>
        Dialog dialog;
        /// <summary>
        /// Opens a double-clicked item by type: media goes to the media viewer, music to the
        /// player, and documents, archives and binaries are downloaded and opened. Other types do
        /// nothing.
        /// </summary>
        public void fileItemTriggered(object item)
        {
            if (item is FileItem)
            {
                FileItem fi = (FileItem)item;
                System.Console.WriteLine(fi.Name);
                shareData.Instance.CurItem = fi;
                // IsMedia is tested first, so an item that is both media and music opens in the
                // viewer.
                if (fi.IsMedia)
                {
                    prepareMediaItems(fi);
                    Send(vmMediatorConstant.MSG_TYPE.INVOKE_MEDIA_VIEWER, fi);
                }
                else if (fi.IsMusic)
                {
                    // The whole favourites list is passed as the playlist for the player.
                    MusicMgr.instance.play(fi.FullPath, Items);
                }
                else if (fi.fileType() == FileItem.FileType.BINARY ||
                         fi.fileType() == FileItem.FileType.DOC ||
                         fi.fileType() == FileItem.FileType.PPT ||
                         fi.fileType() == FileItem.FileType.XLS ||
                         fi.fileType() == FileItem.FileType.ZIP ||
                         fi.fileType() == FileItem.FileType.PDF ||
                         fi.fileType() == FileItem.FileType.TXT)
                {
                    // Files above this size are refused with a warning instead of being cached and
                    // opened.
                    if (fi.FileSize <= 300000000)
                    {
                        FileCacheMgr.instance.downloadAndOpen(fi);
                    }
                    else
                    {
                        dialog.Msg(Resources.com_warning, $"{Resources.errorcodemsg3060}, {Resources.files_downloadcancel}");
                    }
                }
            }
        }

        

        /// <summary>
        /// Moves the selected items to a folder the user picks, then updates the favourites
        /// database. The old row is always removed, and a new row at the relative destination is
        /// added only when the destination is under the device root.
        /// </summary>
        private void moveCmdImpl(object obj)
        {
            if (obj == null)
            {
                return;
            }
            System.Collections.IList items = (System.Collections.IList)obj;
            if (items == null || items.Count == 0)
            {
                return;
            }
            if (serverInfoManager.instance.ActiveServer == null)
            {
                return;
            }
            // Snapshot of the server; the callbacks below use its uuid for the database rows.
            var info = serverInfoManager.instance.ActiveServer.shallowCopy();

            // File operations are blocked while a model 1 device is mirror replicating.
            if (info.mirrorReplicating && info.modelID == 1)
            {
                string strmsg = Resources.files_fileop_mirror;
                dialog.Msg(Resources.com_warning, strmsg);
                return;
            }

            // Root captured now, so a later server change cannot alter the prefix used to make
            // relative paths.
            string deviceRootPath = string.Copy(DeviceRootFolder);

            List<string> fileFullpathList = new List<string>();
            List<string> fileCurrentPath = new List<string>();
            foreach (FileItem fi in items)
            {
                fileCurrentPath.Add(fi.FolderPath);
                string tmppath = fi.FolderPath + "/" + fi.Name;
                fileFullpathList.Add(tmppath);
            }

            // The picker gets each item's current folder and the full paths, so it knows where the
            // items are now.
            apolloPathSelectorDialog pathSelectorDialog = new apolloPathSelectorDialog(fileCurrentPath, DeviceRootFolder, fileFullpathList, "Move", false);
            pathSelectorDialog.Owner = Application.Current.MainWindow;
            pathSelectorDialog.setSize();
            pathSelectorDialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            pathSelectorDialog.ShowDialog();
            System.Console.WriteLine(pathSelectorDialog.resultPath);
            if (false == pathSelectorDialog.DialogResult)
            {
                return;
            }
            // Copied so each callback keeps the chosen destination after the dialog closes.
            string dlgResultPath = string.Copy(pathSelectorDialog.resultPath);
            // The favourites database is named by the MD5 of the login email, so each account has
            // its own.
            string dbName = Utilities.getMd5tring(serverInfoManager.instance.login_email);
            // One move request is sent per item, and each request's callback is handled on its
            // own.
            foreach (FileItem it in items)
            {
                string currentitemPath = it.FolderPath + "/" + it.Name;
                string tgtitemPath = pathSelectorDialog.resultPath + "/" + it.Name;
                System.Console.WriteLine("fav_move item from {0} to {1}", currentitemPath, tgtitemPath);
                // Each callback captures its own loop variable, so it updates the item it moved.
                FileCruiserAPI.movePath(currentitemPath, tgtitemPath, info, (jObj, fcheaders, wcHeaders) =>
                {
                    // Success is any reply whose FC-Fault is not exactly "True", including a reply
                    // without the key.
                    string fcFault = jObj.GetValue<string>("FC-Fault", "");
                    if ("True" != fcFault)
                    {
                        // A shallow copy is stored in the database so the list item is not changed
                        // before the dispatcher update below.
                        FileItem newit = it.shallowCopy();
                        ObservableCollection<FileItem> favFileList = new ObservableCollection<FileItem>();
                        favFileList.Add(newit);
                        // The old row goes first; without it the database would keep a favourite
                        // at the old path.
                        DBHelper.Instance.deleteItemsToDB(favFileList, dbName, info.uuid);
                        // Only destinations inside the device root can be stored as relative
                        // favourite paths, for example root "/share" and destination "/share/docs"
                        // give "/docs".
                        if (dlgResultPath.StartsWith(deviceRootPath))
                        {
                            // Choosing the root itself leaves an empty remainder, which is stored
                            // as "/".
                            string relativeDlgResultPath = dlgResultPath.Substring(deviceRootPath.Length);
                            if ("" == relativeDlgResultPath)
                            {
                                relativeDlgResultPath = "/";
                            }
                            newit.FolderPath = relativeDlgResultPath;
                            favFileList = new ObservableCollection<FileItem>();
                            favFileList.Add(newit);
                            DBHelper.Instance.addItemsToDB(favFileList, dbName, info.uuid);
                        }
                        // The list shows the item in the folder it was moved to.
                        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            it.FolderPath = dlgResultPath;
                            it.FullPath = dlgResultPath + "/" + it.Name;
                        }));
                    }
                    else
                    {
                        // Shown from the callback, once for each failed item.
                        dialog.Msg(Resources.com_warning, Resources.files_movefail);
                    }
                });
            }
        }

        /// <summary>
        /// Copies the selected items to a chosen folder and adds each copy as a favourite row at
        /// its relative destination. The originals stay in the list and database as they were.
        /// </summary>
        private void copyCmdImpl(object obj)
        {
            if (obj == null)
            {
                return;
            }
            System.Collections.IList items = (System.Collections.IList)obj;
            if (items == null || items.Count == 0)
            {
                return;
            }
            if (serverInfoManager.instance.ActiveServer == null)
            {
                return;
            }
            var info = serverInfoManager.instance.ActiveServer.shallowCopy();
            // Per-account favourites database, named as in moveCmdImpl.
            string dbName = Utilities.getMd5tring(serverInfoManager.instance.login_email);

            if (info.mirrorReplicating && info.modelID == 1)
            {
                string strmsg = Resources.files_fileop_mirror;
                dialog.Msg(Resources.com_warning, strmsg);
                return;
            }

            string deviceRootPath = string.Copy(DeviceRootFolder);

            List<string> fileFullpathList = new List<string>();
            List<string> fileCurrentPath = new List<string>();
            foreach (FileItem fi in items)
            {
                fileCurrentPath.Add(fi.FolderPath);
                string tmppath = fi.FolderPath + "/" + fi.Name;
                fileFullpathList.Add(tmppath);
            }

            apolloPathSelectorDialog pathSelectorDialog = new apolloPathSelectorDialog(fileCurrentPath, DeviceRootFolder, fileFullpathList, "Copy", false);
            pathSelectorDialog.Owner = Application.Current.MainWindow;
            pathSelectorDialog.setSize();
            pathSelectorDialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            pathSelectorDialog.ShowDialog();
            System.Console.WriteLine(pathSelectorDialog.resultPath);
            if (false == pathSelectorDialog.DialogResult)
            {
                return;
            }
            string dlgResultPath = string.Copy(pathSelectorDialog.resultPath);
            // One copy request per item; each callback adds its own database row.
            foreach (var item in items)
            {
                FileItem it = (FileItem)item;
                string currentitemPath = it.FolderPath + "/" + it.Name;
                string tgtitemPath = pathSelectorDialog.resultPath + "/" + it.Name;
                System.Console.WriteLine("fav_copy item from {0} to {1}", currentitemPath, tgtitemPath);
                // The request goes to the server from the snapshot taken above.
                FileCruiserAPI.copyPath(currentitemPath, tgtitemPath, info, (jObj, fcheaders, wcHeaders) =>
                {
                    string fcFault = jObj.GetValue<string>("FC-Fault", "");
                    if ("True" != fcFault)
                    {
                        // The copy is a new item, so the original's row is left untouched and a
                        // new row is written.
                        FileItem newit = it.shallowCopy();
                        // Copies outside the device root have no relative path and so are not
                        // recorded as favourites.
                        if (dlgResultPath.StartsWith(deviceRootPath))
                        {
                            ObservableCollection<FileItem> favFileList = new ObservableCollection<FileItem>();
                            // The root prefix is cut off; choosing the root itself gives "" and is
                            // stored as "/".
                            string relativeDlgResultPath = dlgResultPath.Substring(deviceRootPath.Length);
                            if ("" == relativeDlgResultPath)
                            {
                                relativeDlgResultPath = "/";
                            }
                            newit.FolderPath = relativeDlgResultPath;
                            System.Console.WriteLine("New relative Paht : {0}", newit.FolderPath);
                            favFileList = new ObservableCollection<FileItem>();
                            favFileList.Add(newit);
                            // The list on screen is not changed here; the copy appears only after
                            // the next load.
                            DBHelper.Instance.addItemsToDB(favFileList, dbName, info.uuid);
                        }
                    }
                    else
                    {
                        dialog.Msg(Resources.com_warning, Resources.files_copyfail);
                    }
                });
            }
        }

        /// <summary>
        /// Deletes the selected files on the server after a confirmation, removing each deleted one
        /// from the list and from the favourites database.
        /// </summary>
        private void deleteCmdImpl(object obj)
        {
            if (obj == null)
            {
                return;
            }
            System.Collections.IList items = (System.Collections.IList)obj;
            if (items == null || items.Count == 0)
            {
                return;
            }
            if (serverInfoManager.instance.ActiveServer == null)
            {
                return;
            }
            var info = serverInfoManager.instance.ActiveServer.shallowCopy();
            string dbName = Utilities.getMd5tring(serverInfoManager.instance.login_email);

            if (info.mirrorReplicating && info.modelID == 1)
            {
                string strmsg = Resources.files_fileop_mirror;
                dialog.Msg(Resources.com_warning, strmsg);
                return;
            }

            // The confirmation text uses the singular form for one item and a count format for
            // several.
            SyvoTra.View.dialog.messageDialog delDlg = new SyvoTra.View.dialog.messageDialog();
            if (items.Count == 1)
            {
                delDlg.MessageTitle = Resources.files_delete1file;
                delDlg.MessageContent = Resources.files_delete1file_des;
            }
            else
            {
                delDlg.MessageTitle = string.Format(Resources.files_deletefiles, items.Count);
                delDlg.MessageContent = Resources.files_deletefiles_des;
            }
            delDlg.Owner = Application.Current.MainWindow;
            delDlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            delDlg.ShowDialog();
            // Only an explicit false cancels; closing with a null result still goes on to delete.
            if (delDlg.DialogResult == false)
            {
                return;
            }
            foreach (var item in items)
            {
                FileItem it = (FileItem)item;
                // When the folder is "/", the path is built as "/" plus the name so it does not
                // begin with a double slash.
                FileCruiserAPI.deletePath((it.FolderPath == "/") ? ("/" + it.Name) : (it.FolderPath + "/" + it.Name), info, (jObj, fcheaders, wcHeaders) =>
                {
                    if (jObj != null)
                    {
                        // Here success means the reply has no FC-Fault key at all, a different
                        // test from the one used by move and copy.
                        if (jObj.GetValue("FC-Fault") == null) //sucess delete
                        {
                            // Checked first so only items still shown are removed; the removal
                            // itself runs on the dispatcher.
                            if (Items.Contains(it))
                            {
                                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    Items.Remove(it);
                                    if (Items.Count <= 0)
                                    {
                                        IsNoFav = true;
                                        EnableFunBtn = false;
                                        if (gotNoFavEventHandler != null)
                                            gotNoFavEventHandler();
                                    }
                                    RaisePropertyChanged("statusString");
                                }));
                            }

                            // The database row is deleted even when the item was no longer shown
                            // in the list.
                            ObservableCollection<FileItem> favFileList = new ObservableCollection<FileItem>();
                            favFileList.Add(it);
                            DBHelper.Instance.deleteItemsToDB(favFileList, dbName, info.uuid);
                        }
                        else
                        {
                            // Only these two server messages produce the read-only warning; other
                            // faults are ignored silently.
                            if ((jObj.ToString().IndexOf("write file into this share_file path") >= 0) || (jObj.ToString().IndexOf("Team permission denied") >= 0))
                            {
                                dialog.Msg(Resources.com_warning, Resources.com_readonly);
                            }
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Downloads the selected items to a local folder chosen in the Windows folder picker, one
        /// queued job per item, then shows the download panel.
        /// </summary>
        private void downloadCmdImpl(object obj)
        {
            System.Console.WriteLine("fav_downloadCmdImpl");
            if (obj == null)
            {
                return;
            }

            System.Collections.IList items = (System.Collections.IList)obj;
            if (items == null || items.Count == 0)
            {
                return;
            }
    
            if (serverInfoManager.instance.ActiveServer == null)
            {
                return;
            }
            // Snapshot of the server; its uuid and root folder go into each job.
            var info = serverInfoManager.instance.ActiveServer.shallowCopy();

            var folderBrowserDialog = new Microsoft.WindowsAPICodePack.Dialogs.CommonOpenFileDialog();
            folderBrowserDialog.IsFolderPicker = true;

            // Any result but Ok (cancel or close) queues nothing.
            var result = folderBrowserDialog.ShowDialog();
            if (Microsoft.WindowsAPICodePack.Dialogs.CommonFileDialogResult.Ok == result)
            {
                string path = folderBrowserDialog.FileName;
                foreach (FileItem fi in items)
                {
                    // An item in "/" uses the server's root folder as its source folder; any other
                    // folder is passed unchanged.
                    string newRootFolder = fi.FolderPath == "/" ? info.getRootFolder() : fi.FolderPath;
                    DownloaderGUIItem download = new DownloaderGUIItem(info.uuid, newRootFolder, fi.Name, path, fi.IsDir, (long)fi.FileSize, "", "0", "");
                    // Queued as every other download is, with its duplicate check and lock.
                    DownloadManager.Instance.addDownlodGUIItem(download);
                }

                ((mainPage2)pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.MAINPAGE)).showDownload(Visibility.Visible);
            }
        }

        /// <summary>
        /// Removes one item from the server's favourites. On success it takes the item out of the
        /// list, clears the current selection if it was that item, and writes the item back to the
        /// database with its favourite mark off.
        /// </summary>
        private void unfavoriteOperation(object item) 
        {
            if (item is FileItem)
            {
                FileItem fi = (FileItem)item;
                if (serverInfoManager.instance.ActiveServer == null)
                {
                    return;
                }
                var info = serverInfoManager.instance.ActiveServer.shallowCopy();

                string dbName = Utilities.getMd5tring(serverInfoManager.instance.login_email);
                // The second argument is passed as an empty string.
                FileCruiserAPI.removeFavorite(fi.FolderPath + "/" + fi.Name, "", info, (jObj, headers, wcHeaders) =>
                                            {
                                                // Without response headers there is no status to
                                                // check, so nothing changes.
                                                if (headers == null)
                                                {
                                                    return; 
                                                }
                                                // The header values are joined and compared with the
                                                // enum names, so the header must carry "NoContent"
                                                // or "OK" rather than a number.
                                                var status = string.Concat(headers.GetValues("X-Status-Code"));
                                                // Either 204 or 200 by name counts as success.
                                                if (HttpStatusCode.NoContent.ToString() == status || HttpStatusCode.OK.ToString() == status)
                                                {
                                                    FileItem it = null;
                                                    // First throws when no list item matches; the empty
                                                    // catch leaves it null, so an item not shown is
                                                    // skipped.
                                                    try
                                                    {
                                                        it = Items.Where(i => i.FolderPath == fi.FolderPath && i.Name == fi.Name).First();
                                                    }
                                                    catch
                                                    { }
                                                    // Matching is by folder and name, so the removed
                                                    // instance is the one in the list, not the passed
                                                    // argument.
                                                    if (it != null)
                                                    {
                                                        // Removal and flag changes run on the UI thread
                                                        // because Items is bound to the view.
                                                        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                                                        {
                                                            if (Items.Contains(it))
                                                            {
                                                                try
                                                                {
                                                                    Items.Remove(it);
                                                                    if (Items.Count <= 0)
                                                                    {
                                                                        IsNoFav = true;
                                                                        EnableFunBtn = false;
                                                                        if (gotNoFavEventHandler != null)
                                                                            gotNoFavEventHandler();
                                                                    }
                                                                    else
                                                                    {
                                                                        // The current item is cleared only if it is the one
                                                                        // just removed, and updateGUIStatus then turns the
                                                                        // buttons off.
                                                                        if ((shareData.Instance.CurItemFav.FolderPath == fi.FolderPath) && (shareData.Instance.CurItemFav.Name == fi.Name))
                                                                        {
                                                                            shareData.Instance.CurItemFav = null;
                                                                        }
                                                                        // Turns the function buttons off only when no
                                                                        // current item is left.
                                                                        updateGUIStatus();
                                                                    }
                                                                    RaisePropertyChanged("statusString");
                                                                }
                                                                catch 
                                                                { }

                                                                // The cached row is written with its favourite mark
                                                                // off, as the files page does on unfavouring.
                                                                it.Favorite = false;
                                                                ObservableCollection<FileItem> fileItems = new ObservableCollection<FileItem>();
                                                                fileItems.Add(it);
                                                                DBHelper.Instance.addItemsToDB(fileItems, dbName, info.uuid);
                                                            }
                                                        }));
                                                    }
                                                }
                                            });
            }
        }
        #endregion

        /// <summary>
        /// Rebuilds the media viewer's shared list from the media items in Items, in the current
        /// sort order, and marks the triggered item as active.
        /// </summary>
        private void prepareMediaItems(FileItem curitem)
        {
            if (Model.baseModel.mediaItemManager.Instance.mediaList == null)
            {
                Model.baseModel.mediaItemManager.Instance.mediaList = new List<mediaItem>();
            }
            // The list is cleared first, so it holds only this page's media.
            Model.baseModel.mediaItemManager.Instance.mediaList.Clear();
            foreach (FileItem it in Items)
            {
                if (it.IsMedia)
                {
                    mediaItem mi = Model.baseModel.mediaItem.factory(it);
                    Model.baseModel.mediaItemManager.Instance.mediaList.Add(mi);
                    // Matched by reference; if curitem is not found, activeItem keeps its previous
                    // value.
                    if (it == curitem)
                    {
                        Model.baseModel.mediaItemManager.Instance.activeItem = mi;
                    }
                }
            }
        }

        /// <summary>
        /// Orders Items by SortType (name for any other type), with the comparers of the file
        /// lists: folders first in every order.
        /// </summary>
        private void sortItems()
        {
            // Nothing to sort before the first load fills the shared store.
            if (Items == null)
            {
                return;
            }
            // Sorting a copy and building a new collection raises one reset for the view, instead
            // of many moves on the bound collection.
            List<FileItem> sorted = Items.ToList();
            if (_sortType == SortType.ModTime)
            {
                sorted.Sort(new FileListItemByTimeComparer());
            }
            else if (_sortType == SortType.Size)
            {
                sorted.Sort(new FileListItemBySizeComparer());
            }
            else
            {
                sorted.Sort(new FileListItemComparer());
            }
            // The shared store is replaced with a new collection, so code holding the old one will
            // not see later changes.
            shareData.Instance.FavoriteItems = new ObservableCollection<FileItem>(sorted);
            RaisePropertyChanged("Items");
        }

        /// <summary>
        /// Turns the function buttons off when no current item remains; it never turns them on.
        /// </summary>
        private void updateGUIStatus()
        {
            if (shareData.Instance.CurItemFav == null)
            {
                EnableFunBtn = false;
            }
        }

        /// <summary>
        /// Handler for USBMgr change events; it only makes the view reread HasUSBDevice.
        /// </summary>
        private void updateUSBstatus()
        {
            this.RaisePropertyChanged("HasUSBDevice");
        }

        /// <summary>
        /// Called when the page is shown or hidden: true subscribes to USB changes, refreshes the
        /// state and starts the USB updater, false reverses this.
        /// </summary>
        public void USBEvent(bool enable)
        {
            if (enable)
            {
                // Called once per enable; each call adds another subscription.
                USBMgr.instance.USBChangedEventHandler += new USBMgr.USBChangedEvent(updateUSBstatus);
                USBMgr.instance.updateUSBstatus();
                USBMgr.instance.setUpdater(true);
            }
            else
            {
                // A new delegate over the same target and method compares equal, so this removes
                // one earlier subscription.
                USBMgr.instance.USBChangedEventHandler -= new USBMgr.USBChangedEvent(updateUSBstatus);
                USBMgr.instance.setUpdater(false);
            }
        }
    }
}
