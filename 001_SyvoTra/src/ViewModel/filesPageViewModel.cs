using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using SyvoTra.Helpers;
using SyvoTra.Model;
using CommonClass;
using System.Linq;
using SyvoTra.View.dialog;
using SyvoTra.Module.UploadMgr;
using System.Windows.Input;
using SyvoTra.Module.DownloadMgr;
using SyvoTra.Module.httpAPI;
using Newtonsoft.Json.Linq;
using ZetaLongPaths;
using System.Collections;
using System.IO;
using System.Threading.Tasks;
using SyvoTra.Module.FileCacheMgr;
using SyvoTra.Module.Dialog;
using Microsoft.WindowsAPICodePack.Dialogs;
using System.Net.Http.Headers;
using System.Threading;
using SyvoTra.Module.MusicMgr;
using System.Net;
using SyvoTra.Model.baseModel;
using Newtonsoft.Json;
using SyvoTra.View;
using System.Text;
using SyvoTra.Module.DataBase;
using System.Data.SQLite;
using System.Xml.Linq;
using System.Reflection;
using SyvoTra.Module.USBMgr;
using SyvoTra.Module.SettingMgr;

namespace SyvoTra.ViewModel
{
    /// <summary>
    /// View model of the files page: it raises PropertyChanged for bindings and calls Send for
    /// mediator messages such as opening the media viewer or starting a rename. The constructor
    /// stores this instance in the mediator, the upload manager, shareData and, when present, the
    /// main page view model, and adds its handlers to several singleton events, so each new
    /// instance overwrites those references and adds its own subscriptions.
    /// </summary>
    public class filesPageViewModel : vmColleague, INotifyPropertyChanged
    {
        /// <summary>
        /// Marker prefixes for CurrentPath that stand for the recent view and the shared view. They
        /// are compared with ==, StartsWith and IndexOf, and a shared folder's CurrentPath is
        /// SHARE_PATH followed by its device path; upload, search, folder creation, drop and paste
        /// cut the prefix with getNonTypePath or Substring(SHARE_PATH.Length) before calling the
        /// device.
        /// </summary>
        public static String RECENT_PATH = "<*R\\E/C*E?N|T>";
        public static String SHARE_PATH = "<*S\\H/A?R|E>";

        /// <summary>
        /// Account emails bound to the Dropbox and Google Drive folders, refilled by
        /// updatePublicCloudAccount. Move and delete treat an item whose parent path ends with one
        /// of those folder names and whose own name is in the matching list as a bound folder whose
        /// binding must be stopped first.
        /// </summary>
        public List<string> DropboxBindList;
        public List<string> GoogleDriveBindList;
        /// <summary>
        /// Time of the last bind-list query for each service; updatePublicCloudAccount skips a new
        /// query within 30 seconds of it. The constructor sets both 100 seconds in the past so the
        /// first visit queries at once.
        /// </summary>
        public DateTime DropboxAPIQtime;
        public DateTime GoogleDriveAPIQtime;

        public String CommentFullPath;

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged and, for "Items" or "SharedItems" only, also
        /// sourceChangeEventHandler, so listeners on the list source hear every time either list is
        /// announced. Replacing a list without raising one of these two names leaves those
        /// listeners unaware of the change.
        /// </summary>
        public void RaisePropertyChanged(string propertyName)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            if (propertyName == "Items" || propertyName == "SharedItems")
                this.sourceChangeEventHandler?.Invoke();
        }

        /// <summary>
        /// FullPath of the last item passed to activeItemChanged or activeSharedItemChanged. Both
        /// share it, so focusing the same path again is ignored until a null focus resets it to an
        /// empty string.
        /// </summary>
        String currentFilePath;
        public bool isCurrentActivePage = false;

        // properties
        // PROPERTY - SearchKeyword
        #region SearchKeyword
        String _searchKeyword;
        public String SearchKeyword
        {
            get { return _searchKeyword; }
            // cancelSearchCmdImpl empties this after restoring the earlier view; the constructor
            // starts it empty.
            set { _searchKeyword = value; RaisePropertyChanged("SearchKeyword"); }
        }
        #endregion
        // PROPERTY - ContentMode
        public enum contentMode { FILES, SEARCH, SHARE, RECENT }
        #region ContentMode
        contentMode _contentMode;
        /// <summary>
        /// Selects which list the page shows; Items, SortItems, SortType and statusString all read
        /// it. Every assignment resets selectCount to 0 and raises notices for the lists, the sort
        /// items and the empty-share placeholder, even when the value does not change, so bound
        /// views rebind each time.
        /// </summary>
        public contentMode ContentMode
        {
            get { return _contentMode; }
            set
            {               
                _contentMode = value;
                // selectCount goes through its property so statusString is refreshed together with
                // the mode change.
                this.selectCount = 0;
                RaisePropertyChanged("ContentMode");
                RaisePropertyChanged("Items");
                RaisePropertyChanged("SharedItems");
                RaisePropertyChanged("SortItems");
                RaisePropertyChanged("visNoShareItem");
            }
        }
        #endregion
        // PROPERTY - SortType
        #region SortType
        public delegate void sourceChangeEvent();
        public delegate void backToLastPageEvent();
        public delegate void refreshSelectedItems();
        public delegate void contentTypeChangedEvent();
        public delegate void fileContentReadyEvent();
        public delegate bool getAscendingEvent();
        public delegate void closeDetailPanelEvent();

        /// <summary>
        /// Callbacks the page view hooks into: going back past the first history entry, refreshing
        /// the selection, a change of view kind, a finished folder load, reading the ascending flag
        /// and closing the detail panel. Each is raised with the null-conditional operator, so none
        /// needs a subscriber; getAscendingHandler is the only one that returns a value, and
        /// without it sorting is ascending.
        /// </summary>
        public event sourceChangeEvent sourceChangeEventHandler;
        public event backToLastPageEvent backToLastPageEventHandler;
        public event refreshSelectedItems refreshSelectedItemsHandler;
        public event contentTypeChangedEvent contentTypeChangedHandler;
        public event fileContentReadyEvent fileContentReadyHandler;
        public event getAscendingEvent getAscendingHandler;
        public event closeDetailPanelEvent closeDetailPanelHandler;
        /// <summary>
        /// Sort type kept separately for the shared view and for every other view, so switching to
        /// SHARE and back restores each view's own choice. Both start as Name in the constructor.
        /// </summary>
        CommonTypes.SortType _sortType;
        CommonTypes.SortType _shareSortType;
        /// <summary>
        /// Reads and writes the sort type that belongs to the current ContentMode; search and
        /// recent share the folder view's value.
        /// </summary>
        public CommonTypes.SortType SortType
        {
            get
            {
                if(this.ContentMode != contentMode.SHARE)
                    return _sortType;
                else
                    return _shareSortType;
            }
            set
            {
                bool isShareMode = this.ContentMode == contentMode.SHARE;
                if(isShareMode)
                    _shareSortType = value;
                else
                    _sortType = value;
                RaisePropertyChanged("SortType");
                // update all sort items' status
                List<sortItem> items = isShareMode ? _shareSortItems : _sortItems;
                if (items != null)
                {
                    foreach (sortItem item in items)
                    {
                        item.onActiveItemChanged();
                    }
                }
            }
        }
        #endregion
        // PROPERTY - SortItems
        #region SortItems
        List<sortItem> _sortItems;
        List<sortItem> _shareSortItems;
        /// <summary>
        /// Returns the share list only in SHARE mode; the search and recent views show the same
        /// three sort items as device folders.
        /// </summary>
        public List<sortItem> SortItems
        {
            get
            {
                if (this.ContentMode != contentMode.SHARE)
                    return _sortItems;
                else
                    return _shareSortItems;
            }
        }
        #endregion
        // PROPERTY - SearchAsCurrentSource, RecentAsCurrentSource
        #region SearchAsCurrentSource, RecentAsCurrentSource
        bool _isAllAsSource;
        /// <summary>
        /// Which view a search was started from. cancelSearchCmdImpl checks recent first, then
        /// share, and otherwise returns to folders; browseRecent, browseSharePath and
        /// browseFolderPath each set one flag true and the other two false.
        /// </summary>
        bool _isRecentAsSource;
        bool _isShareAsSource;
        public bool IsAllAsSource
        {
            get { return _isAllAsSource; }
            set { _isAllAsSource = value; RaisePropertyChanged("IsAllAsSource"); }
        }
        public bool IsRecentAsSource
        {
            get { return _isRecentAsSource; }
            set { _isRecentAsSource = value; RaisePropertyChanged("IsRecentAsSource"); }
        }
        public bool IsShareAsSource
        {
            get { return _isShareAsSource; }
            set { _isShareAsSource = value; RaisePropertyChanged("IsShareAsSource"); }
        }
        #endregion        
        // PROPERTY - UploadItems
        #region UploadItems
        public ObservableCollection<SyvoTra.Module.UploadMgr.UploaderGUIItem> UploadItems
        {
            // Exposes the upload manager's singleton list itself, not a copy, so the page binds to
            // the same collection the manager fills.
            get
            {
                return SyvoTra.Module.UploadMgr.UploadManager.Instance.UploadItemsList;
            }
        }
        // PROPERTY - DownloadItems
        public ObservableCollection<SyvoTra.Module.DownloadMgr.DownloaderGUIItem> DownloadItems
        {
            get
            {
                // Same for downloads: the page binds straight to the download manager's list.
                return SyvoTra.Module.DownloadMgr.DownloadManager.Instance.DownloadItemsList;
            }
        }
        #endregion
        // PROPERTY - SharedItems
        #region SharedItems
        ObservableCollection<FileItem> _sharedItems;
        /// <summary>
        /// Replacing the list stores a shallowCopy of the current shared item as lastSelectedItem
        /// before the change notices go out. Adding to or removing from the existing collection, as
        /// several handlers below do, does not pass through this setter.
        /// </summary>
        public ObservableCollection<FileItem> SharedItems
        {
            get { return _sharedItems; }
            set 
            {                
                _sharedItems = value;
                if (shareData.Instance.CurShareItem != null)
                    shareData.Instance.lastSelectedItem = shareData.Instance.CurShareItem.shallowCopy();
                RaisePropertyChanged("SharedItems");
                RaisePropertyChanged("visNoShareItem");
            }
        }
        /// <summary>
        /// Shows the empty-share placeholder only in SHARE mode and only when the shared list is
        /// null or has no items; in every other mode it stays collapsed.
        /// </summary>
        public Visibility visNoShareItem
        {
            get
            {
                if (this.ContentMode != contentMode.SHARE)
                    return Visibility.Collapsed;
                if (_sharedItems == null)
                    return Visibility.Visible;
                if (_sharedItems.Count == 0) 
                    return Visibility.Visible;

                return Visibility.Collapsed;
            }
        }
        #endregion
        // PROPERTY - Items
        #region Items
        ObservableCollection<FileItem> _searchItems;
        /// <summary>
        /// Items is null in SHARE mode, so code that may run there reads SharedItems instead, as
        /// statusString and prepareMediaItems do. In FILES mode it returns shareData's
        /// CurFileItems, which the background loaders replace with new collections, so a reference
        /// kept across a browse points at the old list.
        /// </summary>
        ObservableCollection<FileItem> _recentItems;
        public ObservableCollection<FileItem> Items
        {
            get
            {
                if ((int)_contentMode == (int)contentMode.FILES)
                {
                    return shareData.Instance.CurFileItems;
                }
                else if (ContentMode == contentMode.RECENT)
                {
                    return _recentItems;
                }
                else if (ContentMode == contentMode.SEARCH)
                {
                    return _searchItems;
                }
                return null;
            }
        }
        #endregion
        // SELECTED ITEMS
        public IList curSeletedItems { get; set; }
        /// <summary>
        /// rightSelectItem is the single item the selection-based properties below test for
        /// reserved names and folder type, while curSeletedItems is the whole selection. The
        /// command handlers in this class do not read these; each receives its selection as its
        /// command argument.
        /// </summary>
        public FileItem rightSelectItem { get; set; }
        // ROOT FOLDER
        public string DeviceRootFolder
        {
            // Empty string when no device is active; paths built below as root + "/" + name then
            // begin with "/".
            get
            {
                if (serverInfoManager.instance.ActiveServer == null)
                    return "";
                return serverInfoManager.instance.ActiveServer.getRootFolder();
            }
        }
        // PROPERTY - SubPath
        #region SubPath
        public string SubPath { get; private set; }
        #endregion
        // PROPERTY - CurrentPath
        #region CurrentPath
        String _currentPath;
        /// <summary>
        /// threadRunning is true while one of the page loops (syncGetMetaData and the shared
        /// versions) runs. Setting CurrentPath to the value it already holds during such a loop
        /// sets clearTask: the loop stops at its next page, and a new loader waits in 500 ms steps
        /// until the loop clears the flag, or gives up if CurrentPath moves elsewhere. Any other
        /// CurrentPath change clears clearTask, since the loops already stop once the path no
        /// longer matches.
        /// </summary>
        bool clearTask;
        bool threadRunning;
        public String CurrentPath
        {
            get { return _currentPath; }
            set
            {
                clearTask = (threadRunning && _currentPath == value) ? true : false;
                _currentPath = value;
                // updateToolbarStatus() reads the new value, so it runs after the field is set; it
                // fixes the item actions from the path before any item is focused.
                updateToolbarStatus();
                RaisePropertyChanged("CurrentPath");
                RaisePropertyChanged("isShareRoot");
            }
        }
        /// <summary>
        /// True only at the top of the shared view, not inside a shared folder.
        /// </summary>
        public bool isShareRoot
        {
            get
            {
                if (this._currentPath == SHARE_PATH)
                    return true;
                return false;
            }
        }
        public bool enableFileCount
        {
            // Shown only for exactly one selected item that is a folder, on a device with an
            // active connection whose firmware passes the check for its modelID. FWverComp is read
            // as giving zero or more when deviceVer is at or above the listed version; any modelID
            // other than 1 or 2 yields false.
            get
            {
                if (serverInfoManager.instance.ActiveServer == null)
                    return false;

                if (curSeletedItems == null || curSeletedItems.Count == 0 || 1 < curSeletedItems.Count)
                {
                    return false;
                }
                if (rightSelectItem == null || !rightSelectItem.IsDir)
                {
                    return false;
                }

                if (serverInfoManager.instance.ActiveServer.modelID == 2 && SettingMgrUtil.FWverComp(serverInfoManager.instance.ActiveServer.deviceVer, "0.02.0000.85") >= 0)
                {
                    return true;
                }
                else if (serverInfoManager.instance.ActiveServer.modelID == 1 && SettingMgrUtil.FWverComp(serverInfoManager.instance.ActiveServer.deviceVer, "0.01.0004.74") >= 0)
                {
                    return true;
                }

                return false;
            }
        }
        public Visibility visFileCount
        {
            get
            {
                return enableFileCount ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        public bool enableAddFolderAlbum
        {
            // Only modelID 2 offers this, from a minimum firmware version, and only for a single
            // selected folder; each failed check returns false at once, in the order written.
            get
            {
                if (serverInfoManager.instance.ActiveServer == null)
                    return false;

                if (serverInfoManager.instance.ActiveServer.modelID != 2)
                {
                    return false;
                }

                if (SettingMgrUtil.FWverComp(serverInfoManager.instance.ActiveServer.deviceVer, "0.02.0000.76") < 0)
                {
                    return false;
                }

                if (curSeletedItems == null || curSeletedItems.Count == 0)
                {
                    return false;
                }
                if (1 < curSeletedItems.Count)
                {
                    return false;
                }
                if (rightSelectItem == null)
                {
                    return false;
                }
                if (!rightSelectItem.IsDir)
                {
                    return false;
                }

                return true;
            }
        }
        public Visibility visAddFolderAlbum
        {
            get
            {
                return enableAddFolderAlbum ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        #endregion
        // PROPERTY - Commands
        #region Commands
        public RelayCommand cmdSearch { get; set; }
        public RelayCommand cmdCancelSearch { get; set; }
        public RelayCommand cdPrevPath { get; set; }
        public RelayCommand cdNextPath { get; set; }
        public RelayCommand cmdUploadOp { get; set; }
        public RelayCommand cmdUSBUpload { get; set; }
        public RelayCommand cmdMoveOp { get; set; }
        public RelayCommand cmdCopyOp { get; set; }
        public RelayCommand cmdDeleteOp { get; set; }
        public RelayCommand cmdDownloadOp { get; set; }
        public RelayCommand cmdDownloadUSBOp { get; set; }
        public RelayCommand cmdSharedItemsFavoriteOp { get; set; }
        public RelayCommand cmdFavoriteOp { get; set; }

        public RelayCommand cmdAllTrigger { get; set; }
        public RelayCommand cmdShareTrigger { get; set; }
        public RelayCommand cmdRecentTrigger { get; set; }
        public RelayCommand cmdPathItemTriggerd { get; set; }
        #endregion
        // PROPERTY - Active View(List/Thumb)
        bool _listViewActive;
        public Boolean ListViewActive
        {
            get { return _listViewActive; }
            set
            {
                _listViewActive = value;
                RaisePropertyChanged("ListViewActive");
                RaisePropertyChanged("ThumbViewActive");
            }
        }
        public Boolean ThumbViewActive
        {
            get { return !this._listViewActive; }
        }

        /// <summary>
        /// lastOwner and lastPermission belong to the shared item opened last through
        /// shareFileItemTriggered. syncGetSharedMetaData stamps lastOwner on entries when called
        /// with an empty owner and lastPermission on every entry as canWrite, and drop, paste and
        /// the toolbar gate writes in shared folders on lastPermission; browseSharePath sets it to
        /// false at the share root. lastCopyPath is the folder khCopyInside copied from.
        /// </summary>
        String lastOwner;
        public Boolean lastPermission;
        String lastCopyPath;

        // device info
        public bool IsActiveDeviceGen2
        {
            // resetDefaultStatus raises this property's notice so bindings pick up a new active
            // device.
            get
            {
                if (serverInfoManager.instance.ActiveServer == null)
                    return false;
                return (serverInfoManager.instance.ActiveServer.modelID == 2);
            }
        }   
        // PROPERTY - HasUSBDevice
        public bool HasUSBDevice { get { return USBMgr.instance.HasUSBDevice; } }
        /// <summary>
        /// Both USB flags read the USB manager live; updateUSBstatus raises their notices when
        /// USBEvent has subscribed it.
        /// </summary>
        public bool HasWritableUSBDevice { get { return USBMgr.instance.HasWritableUSBDevice; } }

        // PROPERTY - visNoSelection (for items not selected, i.e. -> no move, copy... etc, each time we select an item)
        public Visibility noSelectVis
        {
            get
            {
                if (curSeletedItems == null || curSeletedItems.Count == 0)
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }
        public bool selectedEnable
        {
            // Needs a non-empty selection and controlFolder; controlFolder reads rightSelectItem,
            // so this relies on rightSelectItem being set whenever the selection is not empty.
            get
            {
                if (curSeletedItems == null || curSeletedItems.Count == 0)
                {
                    return false;
                }
                if (!controlFolder)
                {
                    return false;
                }
                return true;
            }

        }
        private Boolean controlFolder
        {
            // False for the reserved folder names, the localized camera-roll name among them, and
            // for any item whose parent path ends with Google Drive or Dropbox. Unlike the toolbar
            // rules it does not check that the parent is the device root, so a folder with a
            // reserved name at any depth counts.
            get
            {
                //这里进行判断混杂了界面和数据
                if (rightSelectItem.Name == "Apollo Anywhere" || rightSelectItem.Name == ("Camera_Upload") || rightSelectItem.Name == (Properties.Resources.more_camerarolls) || rightSelectItem.Name == "Apollo Sync Folder" || rightSelectItem.Name == "Google Drive" || rightSelectItem.Name == "Dropbox" ||
                         rightSelectItem.FolderPath.EndsWith("Google Drive") || rightSelectItem.FolderPath.EndsWith("Dropbox"))
                {
                    return false;
                }
                return true;
            }
        }
        public Boolean renameEnable
        {
            get
            {
                // Allows renaming exactly one item. In SHARE mode it follows AddEnable, which the
                // toolbar set from the write permission; elsewhere it rejects a longer list of
                // reserved names than controlFolder and any item inside a cloud folder, then the
                // camera-roll check below.
                Boolean res = false;
                if (curSeletedItems == null || curSeletedItems.Count == 0)
                {
                    return res;
                }
                if (curSeletedItems.Count == 1)
                {
                    // Camera-roll paths under both the literal and the localized name.
                    // rightSelectItem.FolderPath is the item's parent, so an item whose parent
                    // equals either path lies inside the camera roll and cannot be renamed.
                    String CameraroolPath = String.Format("{0}/{1}", this.DeviceRootFolder, "Camera_Upload");
                    String CameraroolPath2 = String.Format("{0}/{1}", this.DeviceRootFolder, Properties.Resources.more_camerarolls);
                    if (contentMode.SHARE.Equals(this.ContentMode))
                    {
                        return this.AddEnable;
                    }
                    else
                    {
                        //这里进行判断混杂了界面和数据
                        if (rightSelectItem.Name == "Apollo Anywhere" || rightSelectItem.Name == ("Camera_Upload") || rightSelectItem.Name == (Properties.Resources.more_camerarolls) || rightSelectItem.Name == "Apollo Sync Folder" || rightSelectItem.Name == "Google Drive" || rightSelectItem.Name == "Dropbox" || 
                                 rightSelectItem.Name == "Folder Backup" || rightSelectItem.Name == "BTDownload" || rightSelectItem.FolderPath.EndsWith("Google Drive") || rightSelectItem.FolderPath.EndsWith("Dropbox"))
                        {
                            return res;
                        }
                    }

                    //Camera_Upload不能重命名
                    if (CameraroolPath == rightSelectItem.FolderPath || CameraroolPath2 == rightSelectItem.FolderPath)
                    {
                        return false;
                    }

                    return true;
                }

                return res;
            }
        }

        public Boolean commentEnable
        {
            get
            {
                // Same one-item rule and reserved-name list as controlFolder. Unlike renameEnable
                // it makes no exception for SHARE mode and has no camera-roll parent check.
                Boolean res = false;
                if (curSeletedItems == null || curSeletedItems.Count == 0)
                {
                    return res;
                }
                if (curSeletedItems.Count == 1)
                {
                    String CameraroolPath = String.Format("{0}/{1}", this.DeviceRootFolder, "Camera_Upload");

                    //这里进行判断混杂了界面和数据
                    if (rightSelectItem.Name == "Apollo Anywhere" || rightSelectItem.Name == ("Camera_Upload") || rightSelectItem.Name == (Properties.Resources.more_camerarolls) || rightSelectItem.Name == "Apollo Sync Folder" || rightSelectItem.Name == "Google Drive" || rightSelectItem.Name == "Dropbox" || 
                            rightSelectItem.FolderPath.EndsWith("Google Drive") || rightSelectItem.FolderPath.EndsWith("Dropbox"))
                    {
                        return res;
                    }

                    return true;
                }

                return res;
            }
        }
        public Boolean favEnable
        {
            // Favorites apply to files only. With several items selected, any folder among them
            // makes it false; with one, rightSelectItem decides. Example: two files and one folder
            // selected gives false, three files gives true.
            get
            {
                Boolean res = true;
                if (curSeletedItems == null || curSeletedItems.Count == 0)
                {
                    return false;
                }
                if (curSeletedItems.Count > 1)
                {
                    foreach (Object i in curSeletedItems)
                    {
                        if (((FileItem)i).IsDir == true)
                        {
                            res = false;
                        }

                    }
                }
                else
                {
                    if (rightSelectItem == null)
                    {
                        return false;
                    }
                    if (rightSelectItem.IsDir == true)
                    {
                        res = false;
                    }
                }

                return res;
            }
        }
        /// <summary>
        /// Toggles each selected item on its own: favoriteOperation removes the mark from items
        /// that have it and adds it to the rest, so a mixed selection swaps both ways rather than
        /// all becoming favorites.
        /// </summary>
        public void setfav()
        {
            if (curSeletedItems == null || curSeletedItems.Count == 0)
            {
                return;
            }
            foreach (FileItem f in curSeletedItems)
            {
                this.favoriteOperation(f);
            }
        }

        public Boolean USBUploadEnable
        {
            // Requires that the current folder accepts new items (AddEnable), a writable USB
            // device, and an active device account named "owner".
            get
            {
                if (serverInfoManager.instance.ActiveServer == null)
                    return false;

                if (this.AddEnable && this.HasWritableUSBDevice && serverInfoManager.instance.ActiveServer.username == @"owner")
                {
                    return true;
                }

                return false;
            }
        }
        #region Path related
        /// <summary>
        /// Last device-folder path given to parsePathToPathList, so allFilesCmdImpl can return to
        /// it from the recent view; shared and recent paths leave it unchanged. It is set inside a
        /// dispatcher callback, so it lags a browse until that callback runs.
        /// </summary>
        String lastFolderPath;
        /// <summary>
        /// Breadcrumb items rebuilt by parsePathToPathList on each browse; the collection is
        /// cleared and refilled in place rather than replaced.
        /// </summary>
        public ObservableCollection<pathItem> _pathList;
        public ObservableCollection<pathItem> PathList
        {
            get { return _pathList; }
            set { _pathList = value; RaisePropertyChanged("PathList"); }
        }
        #endregion
        #region all
        /// <summary>
        /// Handles the all-files toggle; obj carries its checked state. A null obj only raises
        /// contentTypeChangedHandler. During a search only the backing field _isRecentAsSource
        /// changes, with no change notice; otherwise checked selects FILES and unchecked RECENT,
        /// and in both cases browseFolderPath sets FILES again once the cache is read.
        /// </summary>
        private void allFilesCmdImpl(Object obj)
        {
            // notify page to turn off stop sharing button visibility
            this.contentTypeChangedHandler?.Invoke();

            // Only a non-null obj browses. CurrentPath is left to browsePath, which first pushes the
            // view being left onto the back stack.
            if (obj != null)
            {
                // obj is unboxed as a bool, so the command parameter must be one whenever it is
                // not null.
                bool isCheck = (bool)obj;

                if (this._contentMode == contentMode.SEARCH)
                {
                    this._isRecentAsSource = !isCheck;
                }
                else
                {
                    if (isCheck)
                    {
                        ContentMode = contentMode.FILES;
                    }
                    else
                    {
                        ContentMode = contentMode.RECENT;
                    }
                }
                browsePath(lastFolderPath);
            }
        }
        #endregion
        #region Recent
        /// <summary>
        /// Mirror of allFilesCmdImpl with the bool's meaning reversed: checked means recent. It
        /// clears the forward stack before browsing RECENT_PATH, so Next cannot return to the
        /// folder left this way, and browseRecent then sets RECENT whatever the checked state was.
        /// </summary>
        private void recentFilesCmdImpl(Object obj)
        {
            this.contentTypeChangedHandler?.Invoke();

            if (obj != null)
            {
                System.Console.WriteLine("recentCmdImpl isCheck: {0}", (bool)obj);
                bool isCheck = (bool)obj;

                if (this._contentMode == contentMode.SEARCH)
                {
                    this._isRecentAsSource = isCheck;
                }
                else
                {
                    if (!isCheck)
                    {
                        ContentMode = contentMode.FILES;
                    }
                    else
                    {
                        ContentMode = contentMode.RECENT;
                    }
                }

                // Forward history is dropped because browsing the recent view starts a new branch.
                nextPathStack.Clear();
                browsePath(RECENT_PATH);
            }
        }
        #endregion    
        #region file count
        /// <summary>
        /// Asks the device for the number of files and total bytes under one selected folder and
        /// shows them in a dialog. obj is the selection list; more than one item shows a warning,
        /// and a plain file shows a count of 1 without a request. The busy indicator is shown
        /// before the request and hidden in every branch of the reply.
        /// </summary>
        public void listFileCount(Object obj)
        {
            if (obj == null)
            {
                return;
            }
            IList selectedItems = (IList)obj;
            if (selectedItems == null || selectedItems.Count == 0)
            {
                return;
            }
            if (serverInfoManager.instance.ActiveServer == null)
            {
                return;
            }
            FCInfo activeFCInfo = serverInfoManager.instance.ActiveServer.shallowCopy();
            if (selectedItems.Count > 1)
            {
                dialog.Msg(Properties.Resources.com_warning, "only one folder is supported");
                return;
            }
            // With the count checked above, this is the only selected item.
            FileItem folder = selectedItems[selectedItems.Count - 1] as FileItem;
            if (!folder.IsDir)
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    MessageBox.Show(Application.Current.MainWindow, "file count = 1");
                }), null);

                return;
            }
            string strPath = folder.FullPath;
            mainWindowHelper.instance.showBusyIndicator();

            // The reply carries rtn as a string; "0" means success and a missing rtn is read as
            // "1", so it counts as a failure.
            ZendafenAPI.listTotalFileCount(serverInfoManager.instance.ActiveServer, strPath, delegate (JObject jObj, HttpResponseHeaders fcheaders, System.Net.WebHeaderCollection wcHeaders)
            {
                if (jObj == null)
                {
                    //fail listing this folder
                    mainWindowHelper.instance.hideBusyIndicator();
                    return;
                }
                string strRtn = jObj.GetValue<String>("rtn", "1");
                if (strRtn == "0")
                {
                    // file_size arrives as a string and is parsed as double. N0 formats it with
                    // group separators for the exact byte figure, e.g. 1536 becomes "1,536" in an
                    // English culture, shown next to the unit-scaled value from convertByteUnit.
                    int filecount = Utilities.Convert2.ToInt32(jObj.GetValue<String>("file_count", "0"));
                    var sizestr = jObj.GetValue<String>("file_size", "0");
                    double size = Utilities.Convert2.ToDouble(sizestr);
                    var filesizebyte = size.ToString("N0");
                    var filesize = Utilities.convertByteUnit(size);

                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // Singular wording for 0 or 1 file and for 0 or 1 byte, plural above that.
                        string fileString = filecount <= 1 ? Properties.Resources.com_file : Properties.Resources.com_files;
                        string byteString = size <= 1 ? "byte" : "bytes";
                        dialog.Msg(Properties.Resources.files_details, filecount + " " + fileString + "\r\n" + filesize + " ( " + filesizebyte + " " + byteString + " )");
                        mainWindowHelper.instance.hideBusyIndicator();
                    }), null);
                }
                else
                {
                    Console.WriteLine(jObj.ToString());
                    dialog.Msg(Properties.Resources.com_warning, Properties.Resources.errorcodemsg3039);
                    mainWindowHelper.instance.hideBusyIndicator();
                }


            });
        }
        #endregion
        #region add folder album
        /// <summary>
        /// Asks the device to build an album from one selected folder. Unlike listFileCount, a
        /// selected file is refused with the same warning as a multiple selection. The busy
        /// indicator is hidden as soon as any reply arrives, a null one included, and a null reply
        /// shows no message.
        /// </summary>
        public void addFolderAlbum(Object obj)
        {
            if (obj == null)
            {
                return;
            }
            IList selectedItems = (IList)obj;
            if (selectedItems == null || selectedItems.Count == 0)
            {
                return;
            }
            if (serverInfoManager.instance.ActiveServer == null)
            {
                return;
            }
            FCInfo activeFCInfo = serverInfoManager.instance.ActiveServer.shallowCopy();
            if (selectedItems.Count > 1)
            {
                dialog.Msg(Properties.Resources.com_warning, "only one folder is supported");
                return;
            }
            FileItem folder = selectedItems[selectedItems.Count - 1] as FileItem;
            if (!folder.IsDir)
            {
                dialog.Msg(Properties.Resources.com_warning, "only one folder is supported");
                return;
            }
            string strPath = folder.FullPath;
            mainWindowHelper.instance.showBusyIndicator();
            ZendafenAPI.addFolderAlbum(serverInfoManager.instance.ActiveServer, strPath, delegate (JObject jObj, HttpResponseHeaders fcheaders, System.Net.WebHeaderCollection wcHeaders)
            {
                mainWindowHelper.instance.hideBusyIndicator();
                if (jObj == null)
                {
                    return;
                }
                string strRtn = jObj.GetValue<String>("rtn", "1");
                if (strRtn == "0")
                {
                    // create ok
                    dialog.Msg(Properties.Resources.com_ok, Properties.Resources.mem_createalbum + " " + Properties.Resources.com_done);
                }
                else
                {
                    Console.WriteLine(jObj.ToString());
                    dialog.Msg(Properties.Resources.com_warning, Properties.Resources.mem_createalbum + " " + Properties.Resources.com_error);
                    return;

                }
            });
        }

        #endregion
        #region share
        /// <summary>
        /// Opens the share root: clears the forward stack and browses SHARE_PATH. browseSharePath
        /// then sets SHARE mode and asks for the member share list, which reaches the page through
        /// memberShareDataUpdated. A null obj only raises contentTypeChangedHandler.
        /// </summary>
        private void memberShareCmdImpl(Object obj)
        {
            this.contentTypeChangedHandler?.Invoke();


            if (obj != null)
            {
                System.Console.WriteLine("shareCmdImpl isCheck: {0}", (bool)obj);
                nextPathStack.Clear();
                browsePath(SHARE_PATH);
            }
        }
        #endregion
        #region Search
        /// <summary>
        /// Runs a device search for the keyword under the current folder; a null or empty keyword
        /// does nothing. The search list is cleared and SEARCH set before the request, so Items
        /// already returns the list the results fill.
        /// </summary>
        private void searchCmdImpl(Object obj)
        {
            if (obj == null)
            {
                return;
            }

            string strKeyword = (string)obj;
            if (strKeyword == null || "" == strKeyword)
            {
                return;
            }
            if (serverInfoManager.instance.ActiveServer == null)
                return;

            FCInfo fcInfo = serverInfoManager.instance.ActiveServer.shallowCopy();
            _searchItems.Clear();
            ContentMode = contentMode.SEARCH;

            string folderPath = CurrentPath;
            // In a shared folder the prefix is cut so the device gets its own path, e.g.
            // SHARE_PATH + "/shared/a" becomes "/shared/a".
            if(folderPath.StartsWith(SHARE_PATH))
            {
                folderPath = folderPath.Substring(SHARE_PATH.Length);
            }

            ZendafenAPI.listSearchResult(fcInfo, "all", strKeyword, folderPath, delegate (JObject jObj, System.Net.Http.Headers.HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
            {
               
                int rtn = jObj.GetValue<int>("rtn", -1);
                string status = jObj.GetValue<string>("status", "");

                // Only rtn 0 with status "ok" is treated as a result; a reply with an empty list
                // shows a no-results notice.
                if (rtn == 0 && "ok" == status)
                {
                    var jlist = jObj.GetValue("list");
                    if (jlist == null) return;
                    if (jlist.Count() == 0)
                    {
                        // msg user that search result is 0
                        dialog.Msg(Properties.Resources.com_notice, Properties.Resources.files_search_noresult);

                    }
                    else
                        foreach (JObject jItem in jlist)
                        {
                            // Results are built on the callback thread and added one at a time
                            // through BeginInvoke, because _searchItems is bound to the view and
                            // is changed on the UI thread.
                            var it = FileItem.FileItemBySearchResponse(jItem, fcInfo.rootFolder, fcInfo.uuid, (fcInfo.modelID == 2));
                            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                            {                               
                                _searchItems.Add(it);
                            }));
                        }
                }
                RaisePropertyChanged("statusString");
            });
        }
        #endregion
        #region Cancel Search
        /// <summary>
        /// Returns to the view the search came from, by the same priority as the source flags:
        /// recent, then share, then folders. It only switches ContentMode; the list shown is
        /// whatever that view held before the search, with no reload.
        /// </summary>
        private void cancelSearchCmdImpl(Object obj)
        {
            if (this._isRecentAsSource == true)
            {
                ContentMode = contentMode.RECENT;
            }
            else if (this._isShareAsSource == true)
            {
                ContentMode = contentMode.SHARE;
            }
            else
            {
                ContentMode = contentMode.FILES;
            }

            this.SearchKeyword = String.Empty;
        }
        #endregion

        #region upload
        /// <summary>
        /// Lets the user pick local files and queues one upload per file into the current folder,
        /// with the share prefix removed. Each item goes to the upload manager with false as its
        /// second argument, and the whole batch is then written to the upload database in one call;
        /// cancelling the picker or picking nothing queues nothing.
        /// </summary>
        void uploadCmdImpl(Object obj)
        {
            if (serverInfoManager.instance.ActiveServer == null)
                return;

            FCInfo fc = serverInfoManager.instance.ActiveServer.shallowCopy();
            // select file
            CommonOpenFileDialog dialog = new CommonOpenFileDialog();
            dialog.IsFolderPicker = false;
            dialog.Multiselect = true;
            CommonFileDialogResult result = dialog.ShowDialog();
            if (CommonFileDialogResult.Ok == result)
            {
                // select file or files
                if (dialog.FileNames.Count() > 0)
                {
                    ((mainPage2)pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.MAINPAGE)).showUpload(Visibility.Visible);
                }
                List<UploaderGUIItem> batchList = new List<UploaderGUIItem>();
                foreach (String itemPath in dialog.FileNames)
                {
                    // A directory is queued as a folder upload with size 0; only files get their
                    // length read through ZlpFileInfo from the long-path library.
                    bool isAttr = (File.GetAttributes(itemPath) & FileAttributes.Directory) == FileAttributes.Directory;

                    long fsize = 0;
                    if (!isAttr)
                    {
                        ZlpFileInfo fileinfo = new ZlpFileInfo(itemPath);
                        fsize = fileinfo.Length;
                    }
                    var fname = ZlpPathHelper.GetFileNameFromFilePath(itemPath);
                    UploaderGUIItem upItem = new UploaderGUIItem(fc.uuid, itemPath, fname, getNonTypePath(CurrentPath), isAttr, fsize);
                    batchList.Add(upItem);
                    UploadManager.Instance.addUplodGUIItem(upItem, false);
                }
                if(0 < batchList.Count)
                {
                    UploaderGUIItem.updateUploadGUIItemDB(batchList);
                }
            }
        }
        #endregion
        #region usbUpload
        /// <summary>
        /// Copies items from a USB device attached to the device into the current folder. The
        /// dialog returns several paths, which are joined into one string with a separator built
        /// from a hex constant and queued as a single upload item with true as the manager flag,
        /// unlike the per-file items of uploadCmdImpl.
        /// </summary>
        void usbUploadCmdImpl(Object obj)
        {
            if (serverInfoManager.instance.ActiveServer == null)
                return;

            FCInfo fc = serverInfoManager.instance.ActiveServer.shallowCopy();

            var selectUSBFilePathDialog = new usbPathSelectorDialog(CurrentPath, "Copy");
            selectUSBFilePathDialog.Owner = Application.Current.MainWindow;
            selectUSBFilePathDialog.setSize();
            selectUSBFilePathDialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            selectUSBFilePathDialog.ShowDialog();
            if (selectUSBFilePathDialog.DialogResult == false)
                return;

            List<string> selectedPathList = selectUSBFilePathDialog.selectedPath;
            string strPath = "";
            byte[] bytes = AESCryptHelper.StringToByteArray("047c04");
            string splitStr = Encoding.ASCII.GetString(bytes);

            StringBuilder sb = new StringBuilder();
            foreach (string path in selectedPathList)
            {
                sb.Append(path + splitStr);
            }


            strPath = sb.ToString();
            // Trims three characters from the end of the joined string, where the separator
            // appended after the last path lies.
            if (strPath.Length > 1)
                strPath = strPath.Substring(0, strPath.Length - 3);

            UploaderGUIItem upItem = new UploaderGUIItem(fc.uuid, strPath, getNonTypePath(CurrentPath));
            UploadManager.Instance.addUplodGUIItem(upItem, true);
            ((mainPage2)pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.MAINPAGE)).showUpload(Visibility.Visible);
            // The upload list is re-announced so the panel shows the new item.
            RaisePropertyChanged("UploadItems");


        }
        #endregion
        #region move
        /// <summary>
        /// Moves the selected items to a folder the user picks. The steps run in a fixed order:
        /// refuse while a modelID 1 device is mirroring, warn about shared items, warn about and
        /// stop cloud bindings, pick the destination, then queue one move task per item. Cancelling
        /// any dialog ends the command, and bindings already stopped stay stopped if the
        /// destination dialog is cancelled after them.
        /// </summary>
        void moveCmdImpl(Object obj)
        {
            if (obj == null)
            {
                return;
            }
            IList selectedItems = (IList)obj;
            if (selectedItems == null || selectedItems.Count == 0)
            {
                return;
            }
            if (serverInfoManager.instance.ActiveServer == null)
                return;

            FCInfo fc = serverInfoManager.instance.ActiveServer.shallowCopy();

            if (fc.mirrorReplicating && fc.modelID == 1)
            {
                string MirrorStatus = Properties.Resources.files_fileop_mirror;
                dialog.Msg(Properties.Resources.com_warning, MirrorStatus);
                return;
            }

            bool isInShartFolder = false;

            foreach (FileItem f in selectedItems)
            {
                if (f.IsShared)
                {
                    isInShartFolder = true;
                    break;
                }
            }

            // 签入协同只能复制不能移动
            if (isInShartFolder)
            {
                // The shared-item warning can be accepted; moving then goes on with those items
                // included.
                messageDialog customDialog = new messageDialog() { MessageTitle = Properties.Resources.com_warning, MessageContent = Properties.Resources.files_movesharedfolder, Owner = Application.Current.MainWindow, WindowStartupLocation = WindowStartupLocation.CenterOwner };
                customDialog.ShowDialog();
                if (customDialog.DialogResult == false)
                    return;
            }


            // Set when any selected item is a bound cloud folder, as defined by DropboxBindList
            // and GoogleDriveBindList.
            bool isCancelSync = false;

            foreach (FileItem f in selectedItems)
            {
                if ((f.FolderPath.EndsWith("Dropbox") && DropboxBindList.Contains(f.Name)) || (f.FolderPath.EndsWith("Google Drive") && GoogleDriveBindList.Contains(f.Name)))
                {
                    isCancelSync = true;
                    break;
                }
            }

            if (isCancelSync)
            {
                messageDialog customDialog = new messageDialog() { MessageTitle = Properties.Resources.com_warning, MessageContent = Properties.Resources.more_movefolder_cancelsync, Owner = Application.Current.MainWindow, WindowStartupLocation = WindowStartupLocation.CenterOwner };
                customDialog.ShowDialog();
                if (customDialog.DialogResult == false)
                    return;

                foreach (FileItem f in selectedItems)
                {
                    if (f.FolderPath.EndsWith("Dropbox") && DropboxBindList.Contains(f.Name))
                    {
                        // Each unbind finishes before the next starts: the callback sets the event
                        // and this thread blocks on WaitOne. The callback checks that the handle
                        // is still open before Set, and the event is disposed right after the
                        // wait.
                        ManualResetEvent manualEvent = new ManualResetEvent(false);
                        ZendafenAPI.stopDropBoxBind(fc, f.Name, delegate (JObject jObj, HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
                        {
                            if (jObj != null)
                                Console.WriteLine(jObj.ToString());

                            if (manualEvent != null && !manualEvent.SafeWaitHandle.IsInvalid && !manualEvent.SafeWaitHandle.IsClosed)
                                manualEvent.Set();

                        });

                        manualEvent.WaitOne();
                        manualEvent.Dispose();
                    }
                    else if (f.FolderPath.EndsWith("Google Drive") && GoogleDriveBindList.Contains(f.Name))
                    {
                        ManualResetEvent manualEvent = new ManualResetEvent(false);
                        ZendafenAPI.stopGoogleDriveBind(fc, f.Name, delegate (JObject jObj, HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
                        {
                            if (jObj != null)
                                Console.WriteLine(jObj.ToString());

                            if (manualEvent != null && !manualEvent.SafeWaitHandle.IsInvalid && !manualEvent.SafeWaitHandle.IsClosed)
                                manualEvent.Set();
                        });
                        manualEvent.WaitOne();
                        manualEvent.Dispose();
                    }
                }
            }

            List<string> selectedPathList = new List<string>();
            foreach (FileItem item in selectedItems)
            {
                string path = item.FolderPath + "/" + item.Name;
                selectedPathList.Add(path);
            }

            // Full device paths of the selection go to the destination picker together with the
            // current path and device root; the two flags select the picker's behavior for this
            // command.
            var selectFilePathDialog = new apolloPathSelectorDialog(CurrentPath, DeviceRootFolder, selectedPathList, "Move", false, true);
            selectFilePathDialog.Owner = Application.Current.MainWindow;
            selectFilePathDialog.setSize();
            selectFilePathDialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            selectFilePathDialog.ShowDialog();
            if (selectFilePathDialog.DialogResult == false)
                return;

            // The chosen folder is kept as resPath; each task key has the form
            // source->destination, e.g. "/r/a.txt->/r/b/a.txt" for a.txt moved from /r to /r/b.
            String resPath = String.Copy(selectFilePathDialog.resultPath);

            foreach (FileItem item in selectedItems)
            {
                string sourcePath = item.FolderPath + "/" + item.Name;
                string destPath = selectFilePathDialog.resultPath + "/" + item.Name;


                // Reserved folders directly under the device root are left out without a message;
                // every other item is queued with its FileItem and this view model.
                if (item.FolderPath == DeviceRootFolder && ((item.Name == "Apollo Anywhere") || (item.Name == ("Camera_Upload")) || (item.Name == (Properties.Resources.more_camerarolls)) || (item.Name == "Apollo Sync Folder") || (item.Name == "Google Drive") || (item.Name == "Dropbox")))
                    continue;

                Module.FileOpMgr.FileOpMgr.instance.add_move_task(sourcePath + "->" + destPath, "movefile", resPath, (FileItem)item, this);


            }
        }
        #endregion
        #region copy
        /// <summary>
        /// Same flow as moveCmdImpl without the shared-item and cloud-binding warnings and without
        /// skipping reserved root folders; one copy task per selected item is queued for the chosen
        /// folder.
        /// </summary>
        void copyCmdImpl(Object obj)
        {
            if (obj == null)
            {
                return;
            }
            IList selectedItems = (IList)obj;
            if (selectedItems == null || selectedItems.Count == 0)
            {
                return;
            }
            if (serverInfoManager.instance.ActiveServer == null)
                return;

            FCInfo fc = serverInfoManager.instance.ActiveServer.shallowCopy();

            if (fc.mirrorReplicating && fc.modelID == 1)
            {
                string MirrorStatus = Properties.Resources.files_fileop_mirror;
                dialog.Msg(Properties.Resources.com_warning, MirrorStatus);
                return;
            }

            List<string> selectedPathList = new List<string>();
            foreach (FileItem item in selectedItems)
            {
                string path = item.FolderPath + "/" + item.Name;
                selectedPathList.Add(path);
            }

            var selectFilePathDialog = new apolloPathSelectorDialog(CurrentPath, DeviceRootFolder, selectedPathList, "Copy", false, true);
            selectFilePathDialog.Owner = Application.Current.MainWindow;
            selectFilePathDialog.setSize();
            selectFilePathDialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            selectFilePathDialog.ShowDialog();
            if (selectFilePathDialog.DialogResult == false)
                return;

            String resPath = String.Copy(selectFilePathDialog.resultPath);

            foreach (FileItem item in selectedItems)
            {
                string sourcePath = item.FolderPath + "/" + item.Name;
                string destPath = selectFilePathDialog.resultPath + "/" + item.Name;
                Module.FileOpMgr.FileOpMgr.instance.add_copy_task(sourcePath + "->" + destPath, "copyfile", resPath, (FileItem)item, this);
            }
        }

        #endregion
        #region delete
        /// <summary>
        /// Deletes the selected items after confirmation. The confirm title is fitted to the
        /// selection; then shared items and bound cloud folders each need a further confirmation,
        /// bindings are stopped one at a time, and a delete task is queued per item. Reserved
        /// folders at the device root are skipped and reported once after the loop.
        /// </summary>
        public void deleteCmdImpl(Object obj)
        {
            if (obj == null)
            {
                return;
            }
            IList selectedItems = (IList)obj;
            if (selectedItems == null || selectedItems.Count == 0)
            {
                return;
            }
            if (serverInfoManager.instance.ActiveServer == null)
                return;

            FCInfo fc = serverInfoManager.instance.ActiveServer.shallowCopy();

            if (fc.mirrorReplicating && fc.modelID == 1)
            {
                string MirrorStatus = Properties.Resources.files_fileop_mirror;
                dialog.Msg(Properties.Resources.com_warning, MirrorStatus);
                return;
            }

            messageDialog customDialog = new messageDialog();

            if (selectedItems.Count == 1)
            {
                customDialog.MessageTitle = Properties.Resources.files_delete1file;
                customDialog.MessageContent = Properties.Resources.files_delete1file_des;

                // The casts sit in try blocks, so an item of another type only leaves the generic
                // title and the dialog still opens.
                try
                {
                    FileItem item = (FileItem)(selectedItems[0]);

                    if (item.IsDir)
                    {
                        // One folder: the word for file in the title is swapped for the word for
                        // folder.
                        customDialog.MessageTitle = customDialog.MessageTitle.Replace(Properties.Resources.com_file, Properties.Resources.com_folder);
                    }
                }
                catch
                {
                }
            }
            else
            {
                // Several items: the count goes into the title format, then the plural files word
                // is swapped for folders when all are folders, or for files plus folders when both
                // kinds are present; e.g. two files and one folder keep the count 3 and show both
                // words.
                customDialog.MessageTitle = string.Format(Properties.Resources.files_deletefiles, selectedItems.Count);
                customDialog.MessageContent = Properties.Resources.files_deletefiles_des;

                try
                {
                    bool isContainsFolder = false;
                    bool isContainsFile = false;

                    foreach (object item in selectedItems)
                    {
                        if ((item as FileItem).IsDir)
                        {
                            isContainsFolder = true;
                        }
                        else
                        {
                            isContainsFile = true;
                        }
                    }

                    if (!isContainsFile && isContainsFolder)
                    {
                        customDialog.MessageTitle = customDialog.MessageTitle.Replace(Properties.Resources.com_files, Properties.Resources.com_folders);
                    }
                    else if (isContainsFile && isContainsFolder)
                    {
                        customDialog.MessageTitle = customDialog.MessageTitle.Replace(Properties.Resources.com_files, Properties.Resources.com_files + Properties.Resources.com_folders);
                    }
                }
                catch
                {
                }
            }

            customDialog.Owner = Application.Current.MainWindow;
            customDialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            customDialog.ShowDialog();
            if (customDialog.DialogResult == false)
                return;

            bool isInShartFolder = false;

            foreach (FileItem f in selectedItems)
            {
                if (f.IsShared)
                {
                    isInShartFolder = true;
                    break;
                }
            }

            // 签入协同不允许删除
            if (isInShartFolder)
            {
                // Accepting this warning lets the shared items be deleted with the rest.
                messageDialog customDialog2 = new messageDialog() { MessageTitle = Properties.Resources.com_warning, MessageContent = Properties.Resources.files_deletesharedfolder, Owner = Application.Current.MainWindow, WindowStartupLocation = WindowStartupLocation.CenterOwner };
                customDialog2.ShowDialog();
                if (customDialog2.DialogResult == false)
                    return;
            }

            bool isCancelSync = false;

            foreach (FileItem f in selectedItems)
            {
                if ((f.FolderPath.EndsWith("Dropbox") && DropboxBindList.Contains(f.Name)) || (f.FolderPath.EndsWith("Google Drive") && GoogleDriveBindList.Contains(f.Name)))
                {
                    isCancelSync = true;
                    break;
                }
            }

            if (isCancelSync)
            {
                // As in moveCmdImpl, each binding is stopped and waited for before the next, and
                // only after the user accepts this warning.
                messageDialog customDialog2 = new messageDialog() { MessageTitle = Properties.Resources.com_warning, MessageContent = Properties.Resources.more_deletefolder_cancelsync, Owner = Application.Current.MainWindow, WindowStartupLocation = WindowStartupLocation.CenterOwner };
                customDialog2.ShowDialog();
                if (customDialog2.DialogResult == false)
                    return;

                FCInfo fcInfo = serverInfoManager.instance.ActiveServer.shallowCopy();

                foreach (FileItem f in selectedItems)
                {
                    if (f.FolderPath.EndsWith("Dropbox") && DropboxBindList.Contains(f.Name))
                    {
                        ManualResetEvent manualEvent = new ManualResetEvent(false);
                        ZendafenAPI.stopDropBoxBind(fcInfo, f.Name, delegate (JObject jObj, HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
                        {
                            if (jObj != null)
                                Console.WriteLine(jObj.ToString());

                            if (manualEvent != null && !manualEvent.SafeWaitHandle.IsInvalid && !manualEvent.SafeWaitHandle.IsClosed)
                                manualEvent.Set();

                        });

                        manualEvent.WaitOne();
                        manualEvent.Dispose();
                    }
                    else if (f.FolderPath.EndsWith("Google Drive") && GoogleDriveBindList.Contains(f.Name))
                    {
                        ManualResetEvent manualEvent = new ManualResetEvent(false);
                        ZendafenAPI.stopGoogleDriveBind(fcInfo, f.Name, delegate (JObject jObj, HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
                        {
                            if (jObj != null)
                                Console.WriteLine(jObj.ToString());

                            if (manualEvent != null && !manualEvent.SafeWaitHandle.IsInvalid && !manualEvent.SafeWaitHandle.IsClosed)
                                manualEvent.Set();
                        });

                        manualEvent.WaitOne();
                        manualEvent.Dispose();
                    }
                }
            }

            bool isReservedFolder = false;
            foreach (FileItem item in selectedItems)
            {
                string path = item.FolderPath + "/" + item.Name;

                // isReservedFolder is tested only for items whose parent is the device root, so a
                // folder with a reserved name deeper down is deleted like any other.
                if (item.FolderPath == DeviceRootFolder && ZendafenMisc.isReservedFolder(item.Name))
                {
                    isReservedFolder = true;
                    continue;
                }

                Module.FileOpMgr.FileOpMgr.instance.add_delete_task(path, "delfile", (FileItem)item, this);
            }
            if (isReservedFolder)
            {
                dialog.Msg(Properties.Resources.mem_delete_fail, Properties.Resources.files_createfolder_reserve);
            }
        }
        #endregion
        #region download
        /// <summary>
        /// Downloads the selected items to a local folder the user picks, one download item each
        /// built from the item's folder, name, directory flag, size and modified time; nothing is
        /// queued unless the picker returns OK.
        /// </summary>
        void downloadCmdImpl(Object obj)
        {
            if (obj == null)
            {
                return;
            }
            IList selectedItems = (IList)obj;
            if (selectedItems == null || selectedItems.Count == 0)
            {
                return;
            }
            if (serverInfoManager.instance.ActiveServer == null)
                return;

            FCInfo fc = serverInfoManager.instance.ActiveServer.shallowCopy();

            // select folder
            CommonOpenFileDialog dialog = new CommonOpenFileDialog();
            dialog.IsFolderPicker = true;

            CommonFileDialogResult result = dialog.ShowDialog();
            if (CommonFileDialogResult.Ok == result)
            {
                String targetFolder = dialog.FileName;
                foreach (FileItem selectedItem in selectedItems)
                {
                    String remoteFolder = selectedItem.FolderPath;
                    DownloaderGUIItem dlItem = new DownloaderGUIItem(fc.uuid, remoteFolder,selectedItem.Name, targetFolder,selectedItem.IsDir,
                        (long)selectedItem.FileSize, "", selectedItem.ModifiedTime.ToString(), "");
                    DownloadManager.Instance.addDownlodGUIItem(dlItem);
                }

                ((mainPage2)pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.MAINPAGE)).showDownload(Visibility.Visible);
            }
        }
        #endregion
        #region download to usb
        /// <summary>
        /// Sends the selected items to the USB device attached to the device. It first asks for USB
        /// job progress: an ok reply whose result is "not finish" shows a warning and stops, while
        /// any other reply, a failed one included, goes on.
        /// </summary>
        void downloadtoUSBCmdImpl(Object obj)
        {
            if (obj == null)
            {
                return;
            }
            IList selectedItems = (IList)obj;
            if (selectedItems == null || selectedItems.Count == 0)
            {
                return;
            }
            if (serverInfoManager.instance.ActiveServer == null)
                return;

            FCInfo fc = serverInfoManager.instance.ActiveServer.shallowCopy();


            ZendafenAPI.getUSBProgress(fc, delegate (JObject jObj, HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
            {

                int rtn = jObj.GetValue<int>("rtn", -1);
                if (rtn == 0)
                {
                    string getResult = jObj.GetValue<string>("result", "");
                    string job = jObj.GetValue<string>("job", "");
                    if (getResult == "not finish")
                    {
                        // The page's shared dialog field is replaced with a new instance before
                        // the warning is shown.
                        dialog = new Module.Dialog.Dialog();
                        dialog.Msg(Properties.Resources.com_warning, Properties.Resources.notify_backup_fail_dup);
                        return;

                    }
                }
                // The rest opens a window, so it is posted to the dispatcher from the reply
                // callback.
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Device-side mount path used as the picker's root; the sources are joined
                    // with the same separator and trimming as usbUploadCmdImpl into one download
                    // item.
                    string targetFolder = "/mnt/extUSB";

                    List<string> selectedPathList = new List<string>();
                    foreach (FileItem item in selectedItems)
                    {
                        string path = item.FolderPath + "/" + item.Name;
                        selectedPathList.Add(path);
                    }

                    var selectFilePathDialog = new apolloPathSelectorDialog("USB", targetFolder, selectedPathList, "Download", true, true);
                    selectFilePathDialog.Owner = Application.Current.MainWindow;
                    selectFilePathDialog.setSize();
                    selectFilePathDialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    selectFilePathDialog.ShowDialog();
                    if (selectFilePathDialog.DialogResult == false)
                        return;

                    String resPath = String.Copy(selectFilePathDialog.resultPath);

                    string sourcePath = "";
                    byte[] bytes = AESCryptHelper.StringToByteArray("047c04");
                    string splitStr = Encoding.ASCII.GetString(bytes);

                    StringBuilder sb = new StringBuilder();
                    foreach (FileItem selectedItem in selectedItems)
                    {
                        sb.Append(selectedItem.FolderPath + "/" + selectedItem.Name + splitStr);
                    }

                    sourcePath = sb.ToString();
                    if (sourcePath.Length > 1)
                        sourcePath = sourcePath.Substring(0, sourcePath.Length - 3);

                    DownloaderGUIItem dlItem = new DownloaderGUIItem(fc.uuid, sourcePath, resPath);
                    DownloadManager.Instance.addDownlodGUIItem(dlItem);

                    ((mainPage2)pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.MAINPAGE)).showDownload(Visibility.Visible);
                    RaisePropertyChanged("DownloadItems");

                }), null);

            });

        }
        #endregion
        #region FileItem Selected/Touch Event
        /// <summary>
        /// Opens an item in the device, recent or search views. It records the item as
        /// shareData.CurItem, then acts by kind: folders are browsed, media opens the viewer with a
        /// list built from the current view, music plays with Items as its queue, and the listed
        /// document types up to 300000000 bytes are downloaded and opened; other types do nothing.
        /// </summary>
        public void fileItemTriggered(Object item)
        {
            if (item is FileItem)
            {
                FileItem fi = (FileItem)item;
                shareData.Instance.CurItem = fi;
                FileItem.FileType type = FileItem.FileType.UNKNOWN;

                if (fi != null)
                {
                    type = fi.fileType();
                }

                if (fi.IsDir)
                {
                    // Opening a folder starts a new branch of history, so forward entries are
                    // dropped.
                    nextPathStack.Clear();

                    // A parent of "/" gets no second slash: "/" with "a" gives "/a", "/x" with "a"
                    // gives "/x/a". Opening a folder from the recent view switches to FILES first
                    // so the folder list replaces the recent list.
                    String nextPath = fi.FolderPath == "/" ? String.Format("{0}{1}", fi.FolderPath, fi.Name) :
                                                             String.Format("{0}/{1}", fi.FolderPath, fi.Name);
                    if (_contentMode == contentMode.RECENT)
                    {
                        this.ContentMode = contentMode.FILES;
                    }
                    browsePath(nextPath);
                }
                else if (fi.IsMedia)
                {
                    this.prepareMediaItems(fi);
                    Send(vmMediatorConstant.MSG_TYPE.INVOKE_MEDIA_VIEWER, fi);
                }
                else if (fi.IsMusic)
                {
                    MusicMgr.instance.play(fi.FullPath, this.Items);
                }
                else if (type == FileItem.FileType.BINARY ||
                    type == FileItem.FileType.DOC ||
                    type == FileItem.FileType.PPT ||
                    type == FileItem.FileType.XLS ||
                    type == FileItem.FileType.ZIP ||
                    type == FileItem.FileType.PDF ||
                    type == FileItem.FileType.TXT)
                {
                    // Larger documents are refused with a warning instead of being downloaded for
                    // opening.
                    if (fi.FileSize <= 300000000)  //300MB
                    {
                        FileCacheMgr.instance.downloadAndOpen(fi);
                    }
                    else
                    {
                        dialog.Msg(Properties.Resources.com_warning, String.Format("{0}, {1}", Properties.Resources.errorcodemsg3060, Properties.Resources.files_downloadcancel));
                    }
                }
            }
        }
        /// <summary>
        /// Rebuilds the shared media list from the media items of the visible list, in view order,
        /// and marks the entry made from curitem as active by reference. If curitem is not in that
        /// list, activeItem keeps whatever it held before.
        /// </summary>
        void prepareMediaItems(FileItem curitem)
        {
            if (mediaItemManager.Instance.mediaList == null)
            {
                mediaItemManager.Instance.mediaList = new List<mediaItem> { };
            }
            mediaItemManager.Instance.mediaList.Clear();

            if (this.ContentMode == contentMode.FILES || this.ContentMode == contentMode.RECENT || this.ContentMode == contentMode.SEARCH)
            {
                foreach (FileItem i in this.Items)
                {
                    if (i.IsMedia)
                    {
                        mediaItem item = mediaItem.factory(i);
                        mediaItemManager.Instance.mediaList.Add(item);

                        // assign the current fileItem to be the active media item
                        if (i == curitem)
                        {
                            mediaItemManager.Instance.activeItem = item;
                        }
                    }
                }
            }
            else if (this.ContentMode == contentMode.SHARE)
            {
                foreach (FileItem i in this.SharedItems)
                {
                    if (i.IsMedia)
                    {
                        mediaItem item = mediaItem.factory(i);
                        mediaItemManager.Instance.mediaList.Add(item);

                        if (i == curitem)
                        {
                            mediaItemManager.Instance.activeItem = item;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Fills shareData's image list with the images of the visible view and sets curitem as
        /// active directly, even when it is not among them.
        /// </summary>
        void prepareImageItems(FileItem curitem)
        {
            if (shareData.Instance.CurImageItems == null)
            {
                shareData.Instance.CurImageItems = new ObservableCollection<FileItem>();
            }
            shareData.Instance.CurImageItems.Clear();
            shareData.Instance.ActiveImageItem = curitem;

            if (this.ContentMode == contentMode.FILES)
            {
                foreach (FileItem i in this.Items)
                {
                    if (i.IsImage)
                    {
                        shareData.Instance.CurImageItems.Add(i);
                    }
                }
            }
            else if (this.ContentMode == contentMode.SEARCH)
            {
                foreach (FileItem i in this._searchItems)
                {
                    if (i.IsImage)
                    {
                        shareData.Instance.CurImageItems.Add(i);
                    }
                }
            }
            else if (this.ContentMode == contentMode.SHARE)
            {
                foreach (FileItem i in this.SharedItems)
                {
                    if (i.IsImage)
                    {
                        shareData.Instance.CurImageItems.Add(i);
                    }
                }
            }
            else if (this.ContentMode == contentMode.RECENT)
            {
                foreach (FileItem i in this._recentItems)
                {
                    if (i.IsImage)
                    {
                        shareData.Instance.CurImageItems.Add(i);
                    }
                }
            }
        }

        /// <summary>
        /// Same as prepareImageItems for videos: the list comes from the visible view and curitem
        /// is set as active directly.
        /// </summary>
        void prepareVideoItems(FileItem curitem)
        {
            if (shareData.Instance.CurVideoItems == null)
            {
                shareData.Instance.CurVideoItems = new ObservableCollection<FileItem>();
            }
            shareData.Instance.CurVideoItems.Clear();
            shareData.Instance.ActiveVideoItem = curitem;

            if (this.ContentMode == contentMode.FILES)
            {
                foreach (FileItem i in this.Items)
                {
                    if (i.IsVideo)
                    {
                        shareData.Instance.CurVideoItems.Add(i);
                    }
                }
            }
            else if (this.ContentMode == contentMode.SEARCH)
            {
                foreach (FileItem i in this._searchItems)
                {
                    if (i.IsVideo)
                    {
                        shareData.Instance.CurVideoItems.Add(i);
                    }
                }
            }
            else if (this.ContentMode == contentMode.SHARE)
            {
                foreach (FileItem i in this.SharedItems)
                {
                    if (i.IsVideo)
                    {
                        shareData.Instance.CurVideoItems.Add(i);
                    }
                }
            }
            else if (this.ContentMode == contentMode.RECENT)
            {
                foreach (FileItem i in this._recentItems)
                {
                    if (i.IsVideo)
                    {
                        shareData.Instance.CurVideoItems.Add(i);
                    }
                }
            }
        }

        #endregion
        #region Shared FileItem Selected/Touch Event
        /// <summary>
        /// Shared-view counterpart of fileItemTriggered. It first records the item's owner and
        /// canWrite in lastOwner and lastPermission, which the shared loaders stamp on the folder
        /// opened next and which gate writes there. Music plays with SharedItems as its queue.
        /// </summary>
        public void shareFileItemTriggered(Object item)
        {
            if (item is FileItem)
            {
                FileItem fi = (FileItem)item;
                lastOwner = fi.OwnerStr;
                lastPermission = fi.canWrite;
                FileItem.FileType type = FileItem.FileType.UNKNOWN;

                if (fi != null)
                {
                    type = fi.fileType();
                }

                if (fi.IsDir)
                {
                    nextPathStack.Clear();
                    // Folder paths get the share prefix, e.g. parent "/shared/a" and name "b" give
                    // SHARE_PATH + "/shared/a/b"; the owner is passed on to browseSharePath.
                    String nextPath = fi.FolderPath == "/" ? String.Format("{0}{1}{2}", SHARE_PATH, fi.FolderPath, fi.Name) :
                                                             String.Format("{0}{1}/{2}", SHARE_PATH, fi.FolderPath, fi.Name);
                    browsePath(nextPath, false, fi.OwnerStr);
                }
                else if (fi.IsMedia)
                {
                    this.prepareMediaItems(fi);
                    Send(vmMediatorConstant.MSG_TYPE.INVOKE_MEDIA_VIEWER, fi);
                }
                else if (fi.IsMusic)
                {
                    MusicMgr.instance.play(fi.FullPath, this.SharedItems);
                }
                else if (type == FileItem.FileType.BINARY ||
                    type == FileItem.FileType.DOC ||
                    type == FileItem.FileType.PPT ||
                    type == FileItem.FileType.XLS ||
                    type == FileItem.FileType.ZIP ||
                    type == FileItem.FileType.PDF ||
                    type == FileItem.FileType.TXT)
                {
                    if (fi.FileSize <= 300000000)  //300MB
                    {
                        FileCacheMgr.instance.downloadAndOpen(fi);
                    }
                    else
                    {
                        dialog.Msg(Properties.Resources.com_warning, String.Format("{0}, {1}", Properties.Resources.errorcodemsg3060, Properties.Resources.files_downloadcancel));
                    }
                }
            }
        }
        #endregion
        #region navigation
        /// <summary>
        /// prevPathStack holds paths to return to; browsePath pushes the path being left onto it on
        /// every move not made through Back.
        /// </summary>
        Stack<String> prevPathStack;
        Stack<String> prevSharePathStack;
        Stack<String> nextSharePathStack;
        /// <summary>
        /// Back: the current path goes onto the forward stack and the popped path is browsed with
        /// viaPrev true, so it is not pushed back onto the back stack. With no history it raises
        /// backToLastPageEventHandler instead.
        /// </summary>
        private void chnageToPrevPath(Object obj)
        {
            if (this.CurrentPath == null)
            {
                return;
            }

            if (prevPathStack.Count > 0)
            {
                nextPathStack.Push(String.Copy(this.CurrentPath));
                String p = prevPathStack.Pop();
                browsePath(p, true);
            }
            else
            {
                //return back to previous page
                backToLastPageEventHandler?.Invoke();

            }
        }

        Stack<String> nextPathStack;
        /// <summary>
        /// Forward: pops the newest forward path and browses it normally, so the path being left is
        /// pushed onto the back stack. Folder clicks and the recent and share toggles clear this
        /// stack.
        /// </summary>
        private void changeToNextPath(Object obj)
        {
            if (nextPathStack == null || nextPathStack.Count == 0)
            {
                return;
            }
            String path = nextPathStack.Pop();
            browsePath(path);
        }
        #endregion
        #region fav
        /// <summary>
        /// Toggles the favorite mark on one device item; the request depends on the item's current
        /// flag. On success the matching row in Items gets the new flag and is written to the
        /// metadata database named from getMd5tring of the login email and keyed by device uuid.
        /// </summary>
        private void favoriteOperation(Object item)
        {
            if (item is FileItem)
            {
                FileItem fi = (FileItem)item;
                if (serverInfoManager.instance.ActiveServer == null)
                    return;

                FCInfo activeFCInfo = serverInfoManager.instance.ActiveServer.shallowCopy();
                String dbName = Utilities.getMd5tring(serverInfoManager.instance.login_email);
                String remotePath = fi.FolderPath + "/" + fi.Name;
                if (fi.Favorite == true)
                {
                    FileCruiserAPI.removeFavorite(remotePath, "", activeFCInfo, delegate (JObject jObj, HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
                    {
                        if (headers == null)
                        {
                            return;
                        }
                        // Success is read from the X-Status-Code header: its values are joined and
                        // compared with enum names, so a success must carry text such as
                        // "NoContent", "Created" or "OK" rather than a number like 204.
                        string code = String.Concat(headers.GetValues("X-Status-Code"));
                        if (HttpStatusCode.NoContent.ToString() == code || HttpStatusCode.OK.ToString() == code)
                        {
                            // The row is looked up again by folder and name, not by reference,
                            // since Items may have been replaced while the request was out.
                            var found = this.Items.Where(i => (i.FolderPath == fi.FolderPath && i.Name == fi.Name)).First();
                            if (found != null)
                            {
                                // current info panel item
                                if (shareData.Instance.CurItem == found)
                                {
                                    shareData.Instance.CurItem.Favorite = false;
                                }
                                else
                                {
                                    found.Favorite = false;
                                }
                                ObservableCollection<FileItem> list = new ObservableCollection<FileItem>();
                                list.Add(found);
                                DBHelper.Instance.addItemsToDB(list, dbName, activeFCInfo.uuid);
                            }

                        }
                    });
                }
                else
                {
                    FileCruiserAPI.addFavorite(remotePath, activeFCInfo, delegate (JObject jObj, HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
                    {
                        if (headers == null)
                        {
                            return;
                        }
                        string code = String.Concat(headers.GetValues("X-Status-Code"));
                        if (HttpStatusCode.Created.ToString() == code || HttpStatusCode.OK.ToString() == code)
                        {
                            var found = this.Items.Where(i => (i.FolderPath == fi.FolderPath && i.Name == fi.Name)).First();
                            if (found != null)
                            {
                                // current info panel item
                                if (shareData.Instance.CurItem == found)
                                {
                                    shareData.Instance.CurItem.Favorite = true;
                                }
                                else
                                {
                                    found.Favorite = true;
                                }
                                ObservableCollection<FileItem> list = new ObservableCollection<FileItem>();
                                list.Add(found);
                                DBHelper.Instance.addItemsToDB(list, dbName, activeFCInfo.uuid);
                            }
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Same toggle for items in the shared view: it matches within SharedItems, updates
        /// CurShareItem or the found row, and writes nothing to the local database.
        /// </summary>
        private void SharedItemsFavoriteOperation(Object item)
        {
            if (item is FileItem)
            {
                FileItem fi = (FileItem)item;
                if (serverInfoManager.instance.ActiveServer == null)
                    return;

                FCInfo activeFCInfo = serverInfoManager.instance.ActiveServer.shallowCopy();
                String remotePath = fi.FolderPath + "/" + fi.Name;
                if (fi.Favorite == true)
                {
                    FileCruiserAPI.removeFavorite(remotePath, "", activeFCInfo, delegate (JObject jObj, HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
                    {
                        if (headers == null)
                        {
                            return;
                        }
                        string code = String.Concat(headers.GetValues("X-Status-Code"));
                        if (HttpStatusCode.NoContent.ToString() == code || HttpStatusCode.OK.ToString() == code)
                        {
                            FileItem found = this.SharedItems.Where(i => (i.FolderPath == fi.FolderPath && i.Name == fi.Name)).First();
                            if (found != null)
                            {
                                // current info panel item
                                if (shareData.Instance.CurShareItem == found)
                                {
                                    shareData.Instance.CurShareItem.Favorite = false;
                                }
                                else
                                {
                                    found.Favorite = false;
                                }
                            }
                        }

                    });
                }
                else
                {
                    FileCruiserAPI.addFavorite(remotePath, activeFCInfo, delegate (JObject jObj, HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
                    {
                        if (headers == null)
                        {
                            return;
                        }
                        string code = String.Concat(headers.GetValues("X-Status-Code"));
                        if (HttpStatusCode.Created.ToString() == code || HttpStatusCode.OK.ToString() == code)
                        {
                            FileItem found = this.SharedItems.Where(i => (i.FolderPath == fi.FolderPath && i.Name == fi.Name)).First();
                            if (found != null)
                            {
                                // current info panel item
                                if (shareData.Instance.CurShareItem == found)
                                {
                                    shareData.Instance.CurShareItem.Favorite = true;
                                }
                                else
                                {
                                    found.Favorite = true;
                                }
                            }
                        }
                    });
                }
            }
        }
        #endregion
        #region create folder
        /// <summary>
        /// Creates a folder named folderName in the current folder and shows it without a reload.
        /// Reserved names at the device root and any path inside the camera roll are refused
        /// locally; the share prefix is then removed, the request sent, and the reply turned into a
        /// FileItem whose parser depends on modelID and path.
        /// </summary>
        public void createNewFolder(string folderName)
        {
            bool bIsShare = this.CurrentPath.StartsWith(SHARE_PATH);
            string destPath = this.CurrentPath + "/" + folderName;

            if (serverInfoManager.instance.ActiveServer == null)
                return;

            FCInfo fcInfo = serverInfoManager.instance.ActiveServer.shallowCopy();
            string dbName = Utilities.getMd5tring(serverInfoManager.instance.login_email);
            string rootPath = serverInfoManager.instance.ActiveServer.getRootFolder();
            // The trailing slash means only paths strictly inside the camera-roll folder match,
            // e.g. root + "/" + camera name + "/new".
            String CameraroolPath = String.Format("{0}/{1}/", rootPath, Properties.Resources.more_camerarolls);

            if (fcInfo.getRootFolder() == this.CurrentPath && ZendafenMisc.isReservedFolder(folderName))
            {
                dialog.Msg(Properties.Resources.files_createfolder_fail, Properties.Resources.files_createfolder_reserve);
                return;
            }
            //Camera_Upload不能修改
            if (destPath.StartsWith(CameraroolPath))
            {
                dialog.Msg(Properties.Resources.files_createfolder_fail, Properties.Resources.files_createfolder_reserve);
                return;
            }


            destPath = getNonTypePath(destPath);

            FileCruiserAPI.createFolder(destPath, fcInfo,
                delegate (JObject jObj, HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
                {
                    if (jObj == null) return;

                    // A reply without rtn gives an empty string, so failure is an explicit rtn of
                    // "1" or FC-Fault "True". The quota status is checked first and has its own
                    // message and tray notice.
                    string strRtn = (jObj.GetValue("rtn") == null) ? "" : jObj.GetValue<String>("rtn", "1");
                    string faultMsg = jObj.GetValue<String>("FC-Fault", "False");
                    string status = jObj.GetValue<String>("status", "");

                    if ("Exceed quota limit" == status)
                    {
                        this.dialog.Msg(Properties.Resources.files_createfolder_fail, Properties.Resources.files_overquota);
                        Module.NotificationMgr.NotificaitonMgr.instance.addTrayMessage(Properties.Resources.files_overquota);
                        return;
                    }
                    else if (strRtn == "1" || faultMsg == "True")
                    {
                        if ("Folder already exists." == status)
                        {
                            this.dialog.Msg(Properties.Resources.files_createfolder_fail, Properties.Resources.files_createfolder_dup);
                        }
                        else
                        {
                            this.dialog.Msg(Properties.Resources.files_createfolder_fail, Properties.Resources.files_createfolder_fail);
                        }

                        return;
                    }

                    FileItem createdItem = null;
                    // modelID 1 uses a separate parser for paths isAnyWherePath accepts and
                    // otherwise parses against the root folder; modelID 2 parses against destPath.
                    // For any other modelID createdItem stays null.
                    if (fcInfo.modelID == 1 && ZendafenMisc.isAnyWherePath(destPath))
                    {
                        createdItem = FileItem.FileItemByCreateFolderSMBResponse(jObj, destPath, fcInfo.uuid);
                    }
                    else if (fcInfo.modelID == 1)
                    {
                        createdItem = FileItem.FileItemByCreateFolderResponse(jObj, rootPath, fcInfo.uuid);
                    }
                    else if (fcInfo.modelID == 2)
                    {
                        createdItem = FileItem.FileItemByCreateFolderGen2Response(jObj, destPath, fcInfo.uuid);
                    }

                    if (createdItem != null)
                    {
                        // The creation time is stamped locally as the Unix timestamp of now.
                        createdItem.ModifiedTime = TimeStamp.DateTimeToUnixTimeStamp(DateTime.Now);
                    }

                    if (serverInfoManager.instance.ActiveServer == null)
                        return;

                    // Ignore, if selected server changed
                    if (serverInfoManager.instance.ActiveServer.uuid == fcInfo.uuid && createdItem.FullPath == destPath)
                    {
                        // The item is shown only if the active device is still the one asked and
                        // the parsed path equals destPath. Adding then re-sorting builds a new
                        // collection, which is assigned to SharedItems or to
                        // shareData.CurFileItems, so the folder appears in its sorted place.
                        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                        {

                            if (bIsShare)
                            {
                                this.SharedItems.Add(createdItem);
                                SharedItems = sortItems(SharedItems);
                                RaisePropertyChanged("SharedItems");
                                RaisePropertyChanged("statusString");
                            }
                            else
                            {
                                this.Items.Add(createdItem);
                                shareData.Instance.CurFileItems = sortItems(Items);
                                RaisePropertyChanged("Items");
                                RaisePropertyChanged("statusString");
                            }

                        }));
                    }

                    // The cache write happens even when the view was not updated, so the folder is
                    // present in the cached rows next time.
                    ObservableCollection<FileItem> list = new ObservableCollection<FileItem>();
                    list.Add(createdItem);
                    DBHelper.Instance.addItemsToDB(list, dbName, fcInfo.uuid);
                }
            );

        }
        #endregion

        /// <summary>
        /// Tracks the focused item in the device, recent or search views. null clears CurItem and
        /// disables the item actions; a new path becomes CurItem and sets the toolbar for that
        /// item, while focusing the same path again does nothing.
        /// </summary>
        public void activeItemChanged(Object item)
        {
            if (item == null)
            {
                currentFilePath = "";
                shareData.Instance.CurItem = null;
                updateToolbarStatus((FileItem)null);
                return;
            }
            if (item != null && currentFilePath != ((FileItem)item).FullPath)
            {
                currentFilePath = ((FileItem)item).FullPath;
                shareData.Instance.CurItem = ((FileItem)item);
                updateToolbarStatus(((FileItem)item));
            }
        }
        /// <summary>
        /// Same for the shared view, storing CurShareItem; it shares currentFilePath with
        /// activeItemChanged.
        /// </summary>
        public void activeSharedItemChanged(Object item)
        {
            if (item == null)
            {
                currentFilePath = "";
                shareData.Instance.CurShareItem = null;
                updateToolbarStatus((FileItem)null);
                return;
            }
            if (item != null && currentFilePath != ((FileItem)item).FullPath)
            {
                currentFilePath = ((FileItem)item).FullPath;
                shareData.Instance.CurShareItem = ((FileItem)item);
                updateToolbarStatus(((FileItem)item));
            }
        }
        /// <summary>
        /// Starts inline renaming by sending a mediator message; the receiver of that message
        /// performs the edit.
        /// </summary>
        public void activateItemNameEditor()
        {
            Send(vmMediatorConstant.MSG_TYPE.EDIT_ITEM_NAME, null);
        }
        public void activateSharedItemNameEditor()
        {
            Send(vmMediatorConstant.MSG_TYPE.EDIT_SHARED_ITEM_NAME, null);
        }
        /// <summary>
        /// Handles items dragged onto a folder inside the list: only in FILES or SHARE mode and not
        /// at the share root, moving them into destItem's full path.
        /// </summary>
        public void onDropInnerItem(IList sourceItems, FileItem destItem)
        {
            if ((int)this.ContentMode == (int)contentMode.FILES || contentMode.SHARE == this.ContentMode)
            {
                if (this.CurrentPath == SHARE_PATH)
                    return;

                moveItems(sourceItems, string.Format("{0}/{1}", destItem.FolderPath, destItem.Name));
            }
        }

        /// <summary>
        /// Queues moves for a drag and drop without any dialog, so it filters instead of asking. A
        /// target equal to the camera roll stops everything; items that are the target itself, the
        /// camera roll, the folder in SyncAppPath, the folder in AnywherePath on modelID 1, shared
        /// items, reserved root folders or anything inside a cloud folder are skipped one by one.
        /// </summary>
        private void moveItems(IList items, string targetPath)
        {
            if (items == null)
                return;

            if (items == null || items.Count == 0)
            {
                return;
            }
            if (serverInfoManager.instance.ActiveServer == null)
                return;

            FCInfo fc = serverInfoManager.instance.ActiveServer.shallowCopy();
            if (fc.mirrorReplicating && fc.modelID == 1)
            {
                string MirrorStatus = Properties.Resources.files_fileop_mirror;
                dialog.Msg(Properties.Resources.com_warning, MirrorStatus);
                return;
            }

            List<string> selectedPathList = new List<string>();
            foreach (FileItem item in items)
            {
                string path = item.FolderPath + "/" + item.Name;

                    selectedPathList.Add(path);
                
            }

            string destPath = targetPath;
            string rootPath = serverInfoManager.instance.ActiveServer.getRootFolder();
            String CameraroolPath = String.Format("{0}/{1}", rootPath, Properties.Resources.more_camerarolls);
            String SyncAppPath = String.Format("{0}/{1}", rootPath, "Apollo Sync Folder");
            String AnywherePath = String.Format("{0}/{1}", rootPath, "Apollo Anywhere");

            //Camera_Upload不能修改
            if (CameraroolPath == destPath)
            {
                return;
            }

            foreach (FileItem item in items)
            {
                string sourcePath = item.FolderPath + "/" + item.Name;
                string DestinationPath = destPath + "/" + item.Name;
                //更改文件放在 Camera_Upload  文件夹中
                if (sourcePath == destPath || sourcePath == CameraroolPath || sourcePath == SyncAppPath)
                    continue;
                if (sourcePath == AnywherePath && fc.modelID == 1)
                    continue;
                if (item.IsShared == true)
                    continue;
                if (item.FolderPath == DeviceRootFolder && ((item.Name == "Apollo Anywhere") || (item.Name == ("Camera_Upload")) || (item.Name == (Properties.Resources.more_camerarolls)) || (item.Name == "Apollo Sync Folder") || (item.Name == "Google Drive") || (item.Name == "Dropbox")))
                    continue;

                if (item.FolderPath.EndsWith("Google Drive") || item.FolderPath.EndsWith("Dropbox"))
                    continue;

                // The move key has the same source->destination form as in moveCmdImpl, with
                // destPath as the task's target folder.
                Module.FileOpMgr.FileOpMgr.instance.add_move_task(sourcePath + "->" + DestinationPath, "movefile", destPath, (FileItem)item, this);
            }
        }
        /// <summary>
        /// Uploads files and folders dropped from the desktop into the current folder. Drops are
        /// refused inside the camera roll, in the recent and search views, at the share root and in
        /// shared folders without write permission.
        /// </summary>
        public void onDropItems(Object obj)
        {
            if (obj == null)
            {
                return;
            }
            String CameraroolPath = String.Format("{0}/{1}", DeviceRootFolder, Properties.Resources.more_camerarolls);
            // IndexOf makes any path containing the camera-roll path refuse the drop, its
            // subfolders included.
            if (CurrentPath.IndexOf(CameraroolPath) >= 0)
            {
                return;
            }
            System.Windows.IDataObject itemsList = obj as System.Windows.IDataObject;
            if (itemsList == null)
            {
                return;
            }
            if (serverInfoManager.instance.ActiveServer == null)
                return;

            // don't upload in these path conditions
            if (contentMode.RECENT == this._contentMode || contentMode.SEARCH == this._contentMode)
            {
                return;
            }
            else if (contentMode.SHARE == this._contentMode)
            {
                if (this._currentPath == SHARE_PATH)
                {
                    return;
                }
                else if (!this.lastPermission)
                {
                    return;
                }
            }
            FCInfo fcInfo = serverInfoManager.instance.ActiveServer.shallowCopy();
            // Only the file-drop format is read; other dropped data gives null and nothing is
            // uploaded.
            string[] files = itemsList.GetData(System.Windows.DataFormats.FileDrop, true) as string[];

            if (files != null && files.Length > 0)
            {
                ((mainPage2)pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.MAINPAGE)).showUpload(Visibility.Visible);
            
                string strTarget = this.CurrentPath; // destination
                // Shared targets lose the SHARE_PATH prefix so the device gets its own path.
                if (contentMode.SHARE == this._contentMode && strTarget.StartsWith(SHARE_PATH))
                    strTarget = strTarget.Substring(SHARE_PATH.Length);

                List<UploaderGUIItem> batchList = new List<UploaderGUIItem>();
                foreach (var file in files)
                {
                    //PC 拖进来的一定是 绝对路径 
                    if (Directory.Exists(file))
                    {
                        string fname = ZlpPathHelper.GetFileNameFromFilePath(file);
                        // Folders are queued with size 0 and files with their length; paths that
                        // are neither are skipped, and the batch is saved to the upload database
                        // in one call.
                        UploaderGUIItem upItem = new UploaderGUIItem(fcInfo.uuid, file, fname, strTarget, true, 0);
                        batchList.Add(upItem);

                        UploadManager.Instance.addUplodGUIItem(upItem, false);
                    }
                    else if (File.Exists(file))
                    {
                        ZlpFileInfo fileinfo = new ZlpFileInfo(file);
                        long fsize = fileinfo.Length;
                        var fname = ZlpPathHelper.GetFileNameFromFilePath(file);
                        UploaderGUIItem upItem = new UploaderGUIItem(fcInfo.uuid, file, fname, strTarget, false, fsize);
                        batchList.Add(upItem);

                        UploadManager.Instance.addUplodGUIItem(upItem, false);

                    }
                }
                if (0 < batchList.Count)
                {
                    UploaderGUIItem.updateUploadGUIItemDB(batchList);
                }
            }
        }
        /// <summary>
        /// Breadcrumb click: browses the item's stored path, which is a device path, SHARE_PATH or
        /// a path under it, or RECENT_PATH; browsePath picks the loader from that prefix.
        /// </summary>
        public void pathItemTriggerImpl(Object obj)
        {
            if (!(obj is pathItem))
            {
                return;
            }
            pathItem pi = (pathItem)obj;
            browsePath(pi.FolderPath);
        }
        /// <summary>
        /// Refreshes public shares, member shares and member info for the active device; member
        /// share results reach the page through memberShareDataUpdated.
        /// </summary>
        public void fetchServerData()
        {
            if (serverInfoManager.instance.ActiveServer == null)
                return;

            publicSharedDataManager.Instance.updateList(serverInfoManager.instance.ActiveServer.uuid);
            memberSharedDataManager.Instance.updateData(serverInfoManager.instance.ActiveServer.uuid);
            memberInfoManager.Instance.updateData();
        }

        /// <summary>
        /// Sets defaults, builds the commands and sort items, and wires this instance into the
        /// singletons it talks to. ContentMode is assigned before the search, recent and shared
        /// collections are created; its setter only raises notices and does not touch them.
        /// </summary>
        public filesPageViewModel()
        {
            DropboxBindList = new List<string>();
            GoogleDriveBindList = new List<string>();
            // Set 100 seconds back so the 30-second check in updatePublicCloudAccount lets the
            // first query through.
            DropboxAPIQtime = DateTime.Now.AddSeconds(-100);
            GoogleDriveAPIQtime = DateTime.Now.AddSeconds(-100);

            currentFilePath = "";
            _searchKeyword = "";
            _sortType = CommonTypes.SortType.Name;
            _shareSortType = CommonTypes.SortType.Name;
            _isAllAsSource = true;
            _currentPath = "";
            _listViewActive = true;

            lastOwner = "";
            lastCopyPath = "";
            lastFolderPath = "";

            // All item actions start enabled; updateToolbarStatus narrows them once a path or an
            // item is known.
            _addEnable = true;
            _moveEnable = true;
            _copyEnable = true;
            _deleteEnable = true;
            _downloadEnable = true;

            CommentFullPath = "";

            prevPathStack = new Stack<String>();
            nextPathStack = new Stack<String>();
            prevSharePathStack = new Stack<String>();
            nextSharePathStack = new Stack<String>();

            // Upload
            cmdUploadOp = new RelayCommand(uploadCmdImpl);
            // USB Upload
            cmdUSBUpload = new RelayCommand(usbUploadCmdImpl);
            // Move
            cmdMoveOp = new RelayCommand(moveCmdImpl);
            // copy
            cmdCopyOp = new RelayCommand(copyCmdImpl);
            // delete
            cmdDeleteOp = new RelayCommand(deleteCmdImpl);
            // download
            cmdDownloadOp = new RelayCommand(downloadCmdImpl);
            // download to usb
            cmdDownloadUSBOp = new RelayCommand(downloadtoUSBCmdImpl);
            // search
            cmdSearch = new RelayCommand(searchCmdImpl);
            // cancel search
            cmdCancelSearch = new RelayCommand(cancelSearchCmdImpl);
            // all/recent/share source
            cmdAllTrigger = new RelayCommand(allFilesCmdImpl);
            cmdRecentTrigger = new RelayCommand(recentFilesCmdImpl);
            cmdShareTrigger = new RelayCommand(memberShareCmdImpl);

            // prev/next path navigate
            cdPrevPath = new RelayCommand(chnageToPrevPath);
            cdNextPath = new RelayCommand(changeToNextPath);
            // favorite
            cmdFavoriteOp = new RelayCommand(favoriteOperation);
            cmdSharedItemsFavoriteOp = new RelayCommand(SharedItemsFavoriteOperation);
            // path items trigger
            cmdPathItemTriggerd = new RelayCommand(pathItemTriggerImpl);

            // Registers with the main page view model only if it already exists; the mediator
            // registration below is unconditional.
            if (mainPageViewModel.instance != null)
                mainPageViewModel.instance.filesPageVM = this;


            // registration
            this._listViewActive = true;
            mediator = vmMediator.Instance;
            mediator.FilesPageVM = this;
            this._sortItems = new List<sortItem>();
            this._shareSortItems = new List<sortItem>();
            // Two separate sets of sort items, each tied to this view model, with Name marked
            // current in both to match the Name defaults of _sortType and _shareSortType.
            sortItem AllNameItem = new sortItem(this, CommonTypes.SortType.Name, Properties.Resources.com_name);
            sortItem AllDateItem = new sortItem(this, CommonTypes.SortType.ModTime, Properties.Resources.com_modifieddate);
            sortItem AllSizeItem = new sortItem(this, CommonTypes.SortType.Size, Properties.Resources.com_size);

            sortItem ShareNameItem = new sortItem(this, CommonTypes.SortType.Name, Properties.Resources.com_name);
            sortItem ShareDateItem = new sortItem(this, CommonTypes.SortType.ModTime, Properties.Resources.com_modifieddate);
            sortItem ShareSizeItem = new sortItem(this, CommonTypes.SortType.Size, Properties.Resources.com_size);
            sortItem ShareOwnerItem = new sortItem(this, CommonTypes.SortType.Owner, Properties.Resources.share_folderowner);
            sortItem SharePermissionItem = new sortItem(this, CommonTypes.SortType.Permission, Properties.Resources.com_permission);

            this._sortItems.Add(AllNameItem);
            this._sortItems.Add(AllDateItem);
            this._sortItems.Add(AllSizeItem);
            AllNameItem.IsCurSortType = true;

            this._shareSortItems.Add(ShareNameItem);
            this._shareSortItems.Add(ShareDateItem);
            this._shareSortItems.Add(ShareSizeItem);
            this._shareSortItems.Add(ShareOwnerItem);
            this._shareSortItems.Add(SharePermissionItem);
            ShareNameItem.IsCurSortType = true;

            ContentMode = contentMode.FILES;

            // new File Component
            _searchItems = new ObservableCollection<FileItem>();
            _recentItems = new ObservableCollection<FileItem>();
            _sharedItems = new ObservableCollection<FileItem>();

            // reset
            curSeletedItems = null;
            SearchKeyword = "";

            // init members
            hotKeyTempFiles = new List<FileItem>();

            memberSharedDataManager.Instance.DataUpdatedEventHandler += memberShareDataUpdated;
            // The command handlers and callbacks call dialog.Msg, so this instance must exist
            // before any of them runs.
            dialog = new Module.Dialog.Dialog();

            // Fires when the user drags items out of the page into a local folder; the handler
            // queues their download.
            FileMoniterHelper.Instance.filesDragOutEventHandler += FileMoniterHelper_filesDragOutEventHandler;

            _pathList = new ObservableCollection<pathItem>();
            UploadManager.Instance.filesVM = this;
            // Upload completions feed uploadMgrFolderCreatedHandler and
            // uploadMgrFileUploadedHandler, which add rows to the open list without a reload.
            UploadManager.Instance.folderCreateEventHandler += uploadMgrFolderCreatedHandler;
            UploadManager.Instance.fileUploadedEventHandler += uploadMgrFileUploadedHandler;
            shareData.Instance.filesVM = this;

            FileItemThumbnailDownloader.instance.init();
        }

        /// <summary>
        /// Called with the local folder DirPath that items were dragged out to. On the dispatcher
        /// it first asks the view to refresh curSeletedItems, then queues a download of each
        /// selected item into DirPath; without a refresh handler or a selection nothing happens.
        /// </summary>
        private void FileMoniterHelper_filesDragOutEventHandler(string DirPath)
        {
            if (this.refreshSelectedItemsHandler == null)
                return;

            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                refreshSelectedItemsHandler.Invoke();

                if (curSeletedItems == null || curSeletedItems.Count == 0)
                {
                    return;
                }
                ((mainPage2)pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.MAINPAGE)).showDownload(Visibility.Visible);

                if (serverInfoManager.instance.ActiveServer == null)
                    return;

                FCInfo fc = serverInfoManager.instance.ActiveServer.shallowCopy();
                String targetFolder = DirPath;
                foreach (FileItem selectedItem in curSeletedItems)
                {
                    String remoteFolder = selectedItem.FolderPath;
                    DownloaderGUIItem dlItem = new DownloaderGUIItem(fc.uuid, remoteFolder, selectedItem.Name, targetFolder, selectedItem.IsDir,
                        (long)selectedItem.FileSize, "", selectedItem.ModifiedTime.ToString(), "");
                    DownloadManager.Instance.addDownlodGUIItem(dlItem);
                }
                return;

            }));
        }

        /// <summary>
        /// Items copied with the copy hotkey inside the page. While it is not empty, a paste inside
        /// copies on the device instead of uploading from the clipboard.
        /// </summary>
        List<FileItem> hotKeyTempFiles;
        Module.Dialog.Dialog dialog;

        /// <summary>
        /// Copy hotkey inside the page, ignored unless the files page is active. It clears the
        /// system clipboard, so a later paste inside finds no local files there, and stores the
        /// selected items and the folder they came from.
        /// </summary>
        public void khCopyInside(Object obj)
        {
            if (App.IsFilesPageActive == false)
                return;

            System.Windows.Clipboard.Clear();
            IList selectedItems = (IList)obj;

            if (selectedItems == null)
                return;

            if (this.hotKeyTempFiles == null)
                this.hotKeyTempFiles = new List<FileItem>();

            if (selectedItems.Count > 0)
            {
                lastCopyPath = CurrentPath;
                hotKeyTempFiles.Clear();

                foreach (FileItem item in selectedItems)
                {
                    hotKeyTempFiles.Add(item);
                }

            }
        }
        /// <summary>
        /// Clears the internal copy list after a copy made outside the page, so the next paste
        /// inside reads the system clipboard.
        /// </summary>
        public void khCopyOutside()
        {
            if (hotKeyTempFiles == null)
            {
                return;
            }
            hotKeyTempFiles.Clear();
        }
        /// <summary>
        /// Paste hotkey. With internally copied items it copies them on the device into the current
        /// folder; otherwise it uploads the file drop list from the system clipboard. Both branches
        /// refuse the camera roll and the cloud roots.
        /// </summary>
        public void khPasteInside()
        {
            String CameraroolPath = String.Format("{0}/{1}", DeviceRootFolder, Properties.Resources.more_camerarolls);
            String googleDrivePath = String.Format("{0}/{1}", DeviceRootFolder, "Google Drive");
            String dropboxPath = String.Format("{0}/{1}", DeviceRootFolder, "Dropbox");

            if (hotKeyTempFiles != null && hotKeyTempFiles.Count > 0)
            {
                //不允许复制到其他路径或将其他文件复制到该目录中
                //移动到src目录的文件在native那边已经判定了，这里仅判定文件是否从其他目录移动或复制到src目录
                if (CurrentPath == lastCopyPath || ((CurrentPath.StartsWith(SHARE_PATH)) && !lastPermission) || CurrentPath.IndexOf(CameraroolPath) >= 0 || CurrentPath == googleDrivePath || CurrentPath == dropboxPath)
                {
                    dialog.Msg(Properties.Resources.com_warning, Properties.Resources.files_copyfail);
                    return;
                }
                // Copies run one at a time on a worker thread: each request's callback sets the
                // event, and the loop waits and resets it before the next item. A hard fault shows
                // the warning and the loop goes on to the next item.
                Task.Run(() =>
                {
                    ManualResetEvent manualEvent = new ManualResetEvent(false);
                    FCInfo info = serverInfoManager.instance.ActiveServer;

                    string originDest = CurrentPath;
                    // originDest keeps the prefixed path for the reload check, while destPath has
                    // the share prefix removed for the device.
                    string destPath = (CurrentPath.StartsWith(SHARE_PATH)) ? CurrentPath.Substring(SHARE_PATH.Length) : CurrentPath;
                    for (int i = 0;i<hotKeyTempFiles.Count;i++)
                    {
                        var it = hotKeyTempFiles[i];
                        bool last = (i == hotKeyTempFiles.Count - 1);
                        string srcPath = it.FolderPath + "/" + it.Name;
                        string targetPath = destPath + "/" + it.Name;

                        Console.WriteLine("copy item from {0} to {1}", srcPath, targetPath);
                        FileCruiserAPI.copyPath(srcPath, targetPath, info, delegate (JObject jObj, HttpResponseHeaders fcheaders, System.Net.WebHeaderCollection wcHeaders)
                        {
                            // A null reply counts as a hard fault; otherwise only FC-Fault equal
                            // to "True" does.
                            var hardConflict = jObj == null ? "True" : jObj.GetValue<String>("FC-Fault", "");
                            if ("True" != hardConflict)
                            {
                                var item = it.shallowCopy();
                                string strDestTip = String.Copy(targetPath);
                                // Builds a readable destination for the tray notice. Paths under
                                // /shared get the localized shared label; otherwise the
                                // team-folder prefix is removed, and the home prefix is replaced
                                // by the device alias, e.g. with username u and alias Dev,
                                // "/home_u/docs/a.txt" becomes "Dev/docs/a.txt", whose directory
                                // part "Dev/docs" fills the message.
                                if (strDestTip.StartsWith("/shared"))
                                {
                                    strDestTip = strDestTip.Substring("/shared".Length);
                                    strDestTip = Properties.Resources.files_shared + strDestTip;
                                }
                                else
                                {
                                    string teamFolder = "/team/zendafen_team";
                                    if (targetPath.StartsWith(teamFolder))
                                    {
                                        strDestTip = strDestTip.Substring(teamFolder.Length);
                                    }
                                    string homeFolder = string.Format("/home_{0}", info.username);
                                    if (strDestTip.StartsWith(homeFolder))
                                    {
                                        strDestTip = strDestTip.Substring(homeFolder.Length);
                                        strDestTip = info.deviceAlias + strDestTip;
                                    }
                                }
                                String CopyPath = ZlpPathHelper.GetDirectoryPathNameFromFilePath(strDestTip);
                                string tip = string.Format(Properties.Resources.files_copy1_done, CopyPath);
                                Module.NotificationMgr.NotificaitonMgr.instance.addTrayMessage(item.Name + tip);

                                // After the last item, if the user is still in the destination
                                // folder, this worker thread waits 3 seconds and reloads it with
                                // viaPrev true, so the reload adds no back-stack entry.
                                if (last == true && (CurrentPath == originDest))
                                {
                                    Thread.Sleep(3000);
                                    browsePath(originDest, true);
                                }

                            }
                            else //hard fault
                            {
                                this.dialog.Msg(Properties.Resources.com_warning, Properties.Resources.files_copyfail);
                                manualEvent.Set();
                                return;
                            }
                            manualEvent.Set();
                        });
                        manualEvent.WaitOne();
                        manualEvent.Reset();
                    }
                });

                return;
            }

            //不允许复制到其他目录或将其他文件复制到该目录中
            if (CurrentPath.IndexOf(CameraroolPath) >= 0 || CurrentPath == googleDrivePath || CurrentPath == dropboxPath)
            {
                dialog.Msg(Properties.Resources.com_warning, Properties.Resources.files_copyfail);
                return;
            }

            // 检查粘贴板
            System.Collections.Specialized.StringCollection scItems = System.Windows.Clipboard.GetFileDropList();
            // The clipboard's file drop list holds local paths copied outside the app; a null or
            // empty list ends the paste.
            if (scItems == null)
            {
                return;
            }
            if (scItems.Count <= 0)
            {
                return;
            }
            foreach(string s in scItems)
            {
                System.Console.WriteLine(s);
            }

            // Clipboard uploads go only into device folders or shared folders with write
            // permission. At the share root lastPermission is false after browseSharePath, so the
            // check below refuses it there.
            if (serverInfoManager.instance.ActiveServer == null || ((int)this._contentMode != (int)contentMode.FILES && this._contentMode != contentMode.SHARE))
                return;
            if (contentMode.SHARE == this._contentMode && !this.lastPermission)
            {
                dialog.Msg(Properties.Resources.com_warning, Properties.Resources.files_copyfail);
                return;
            }

            FCInfo fc = serverInfoManager.instance.ActiveServer.shallowCopy();


            ((mainPage2)pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.MAINPAGE)).showUpload(Visibility.Visible);
            string strTarget = this.CurrentPath; // destination
            // In SHARE mode the first SHARE_PATH.Length characters are cut off to give the device
            // path.
            if (this._contentMode == contentMode.SHARE)
                strTarget = this.CurrentPath.Substring(SHARE_PATH.Length);
            List<UploaderGUIItem> batchList = new List<UploaderGUIItem>();
            foreach (var file in scItems)
            {
                //PC 拖进来的一定是 绝对路径 
                {
                    // As in uploadCmdImpl, directories are queued with size 0 and files with their
                    // length, and the batch is saved in one call.
                    bool isAttr = (File.GetAttributes(file) & FileAttributes.Directory) == FileAttributes.Directory;

                    long fsize = 0;
                    if (!isAttr)
                    {
                        ZlpFileInfo fileinfo = new ZlpFileInfo(file);
                        fsize = fileinfo.Length;
                    }
                    var fname = ZlpPathHelper.GetFileNameFromFilePath(file);
                    UploaderGUIItem upItem = new UploaderGUIItem(fc.uuid, file, fname, strTarget, isAttr, fsize);
                    batchList.Add(upItem);

                    UploadManager.Instance.addUplodGUIItem(upItem, false);
                }
            }
            if (0 < batchList.Count)
            {
                UploaderGUIItem.updateUploadGUIItemDB(batchList);
            }
        }
        /// <summary>
        /// Paste outside the page: downloads each internally copied item into targetPath, using the
        /// device uid stored on each item rather than the active device.
        /// </summary>
        public void khPasteOutSide(string targetPath)
        {
            if (hotKeyTempFiles == null)
            {
                return;
            }
            if (hotKeyTempFiles.Count <= 0)
            {
                return;
            }

            ((mainPage2)pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.MAINPAGE)).showDownload(Visibility.Visible);
            foreach (var it in hotKeyTempFiles)
            {
                string sourcePath = it.FolderPath;
                DownloaderGUIItem dlItem = new DownloaderGUIItem(it.ServerUid, sourcePath, it.Name, targetPath, it.IsDir,
                    (long)it.FileSize, "", it.ModifiedTime.ToString(), "");
                DownloadManager.Instance.addDownlodGUIItem(dlItem);
            }

        }

        /// <summary>
        /// Browses the active device's root folder; with no active device it does nothing.
        /// </summary>
        public void getRootFolderFiles()
        {
            if (serverInfoManager.instance.ActiveServer != null)
                browsePath(serverInfoManager.instance.ActiveServer.getRootFolder());
        }
        // browse path logic API
        public void browsePath(String strPath, bool viaPrev = false, String owner = "")
        {
            // Central navigation entry. Breadcrumbs are queued on the dispatcher, the path being
            // left is pushed onto the back stack unless viaPrev is set or no path is open, and
            // CurrentPath is set before the loader starts, since every loader compares its folder
            // with CurrentPath to decide whether results still apply.
            parsePathToPathList(strPath);
            if (!viaPrev && this.CurrentPath != null && this.CurrentPath != "")
            {
                prevPathStack.Push(String.Copy(this.CurrentPath));
            }
            CurrentPath = strPath;
            // RECENT_PATH goes to browseRecent, paths under SHARE_PATH go to browseSharePath with
            // owner, and anything else to browseFolderPath, after which the detail panel is
            // closed.
            if (RECENT_PATH == this.CurrentPath)
            {
                browseRecent();
            }
            else if (this.CurrentPath.StartsWith(SHARE_PATH))
            {
                this.browseSharePath(this.CurrentPath, owner);
            }
            else
            {
                this.browseFolderPath(strPath);
                closeDetailPanelHandler?.Invoke();
            }
        }

        /// <summary>
        /// Loads the recent-files list. The list is cleared and RECENT set at once; the reply is
        /// used only when it is ok and the active device is still the one asked.
        /// </summary>
        public void browseRecent()
        {
            if (_recentItems == null)
            {
                _recentItems = new ObservableCollection<FileItem>();
            }
            _recentItems.Clear();

            ContentMode = contentMode.RECENT;
            // One view is the source at a time, so cancelling a search returns to the last one.
            IsRecentAsSource = true;
            IsAllAsSource = false;
            IsShareAsSource = false;
            if (serverInfoManager.instance.ActiveServer == null)
                return;

            FCInfo info = serverInfoManager.instance.ActiveServer.shallowCopy();


            ZendafenAPI.zendafenRecentFiles(info, 0, 0, delegate (JObject jObj, HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
            {
                int rtn = jObj.GetValue<int>("rtn", -1);
                string status = jObj.GetValue<string>("status", "");
                List<FileItem> list = new List<FileItem>();

                if (0 == rtn && "ok" == status)
                {
                    if (serverInfoManager.instance.ActiveServer == null)
                        return;
                    if (serverInfoManager.instance.ActiveServer.uuid != info.uuid)
                        return;
                    var jlist = jObj.GetValue("recent_items");
                    if (jlist == null) return;
                    foreach (JObject jItem in jlist)
                    {
                        FileItem fi = FileItem.FileItemByRecentResponse(jItem, info.uuid);

                        // An entry whose path is the device root is replaced by its file_items
                        // children; every other entry is listed as itself.
                        if (fi.FullPath == info.getRootFolder())
                        {
                            var childlist = jItem.GetValue("file_items");
                            if (childlist != null)
                            {
                                foreach (JObject childItem in childlist)
                                {
                                    FileItem fii = FileItem.FileItemByRecentFileResponse(childItem, info.uuid);
                                    list.Add(fii);
                                }

                            }
                        }
                        else
                        {
                            list.Add(fi);
                        }
                    }

                    if (list.Count > 0)
                    {

                        ObservableCollection<FileItem> rlist = new ObservableCollection<FileItem>(list);
                        // The new rows are copied into the existing bound collection on the
                        // dispatcher, under a lock on it, rather than replacing the collection. An
                        // empty result leaves the list as cleared at the start.
                        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            lock (_recentItems)
                            {
                                _recentItems.Clear();
                                foreach (var item in rlist)
                                {
                                    _recentItems.Add(item);
                                }
                            }

                            updateToolbarStatus((FileItem)null);
                        }));
                    }
                }
                RaisePropertyChanged("statusString");
            });
        }

        /// <summary>
        /// Loads the shared view for sharePath. The busy indicator is hidden after a fixed 300 ms
        /// whatever the load does. At the share root it sets lastPermission to false and asks
        /// memberSharedDataManager to refresh, whose update event fills the list; deeper paths load
        /// on a worker task, first from the cache and then from the device by modelID.
        /// </summary>
        public void browseSharePath(String sharePath, String owner)
        {
            mainWindowHelper.instance.showBusyIndicator();

            Task.Run(() =>
            {
                Thread.Sleep(300);
            }).ContinueWith(t =>
            {
                mainWindowHelper.instance.hideBusyIndicator();
            });

            IsShareAsSource = true;
            IsAllAsSource = false;
            IsRecentAsSource = false;
            ContentMode = contentMode.SHARE;
            if (SHARE_PATH == sharePath)
            {

                lastPermission = false;
                if (serverInfoManager.instance.ActiveServer == null)
                    return;

                memberSharedDataManager.Instance.updateData(serverInfoManager.instance.ActiveServer.uuid);
                return;
            }
            else if (sharePath.StartsWith(SHARE_PATH))
            {
                Task.Run(() =>
                {
                    // The while with an immediate return acts as a single check: with no active
                    // device nothing loads, and clearTask is cleared so a later browse does not
                    // wait on it.
                    while (serverInfoManager.instance.ActiveServer == null)
                    {
                        clearTask = false;
                        return;
                    }
                    // Waits in 500 ms steps while a running page loop for this same path winds
                    // down after a repeated browse; if the user moves elsewhere meanwhile, this
                    // load is dropped.
                    while (clearTask)
                    {
                        if(CurrentPath != sharePath)
                        {
                            clearTask = false;
                            return;
                        }
                        Thread.Sleep(500);
                    }

                    FCInfo fcInfo = serverInfoManager.instance.ActiveServer.shallowCopy();
                    // Cache and device both use the path without the share prefix.
                    string folderPath = sharePath.Substring(SHARE_PATH.Length);

                    if (_sharedItems == null)
                    {
                        SharedItems = new ObservableCollection<FileItem>();
                    }

                    //Browse in current shared folder to get dbCount.
                    int dbCount = 0;
                    // Cached rows come first so the folder appears at once; dbCount, the number of
                    // cached rows, tells the device loader how many rows to gather before
                    // replacing this list. A null result, meaning no database file or table, shows
                    // an empty list.
                    var dbitems = getMetaDataFromDB(fcInfo.uuid, folderPath);
                    if (dbitems == null)
                    {
                        SharedItems = new ObservableCollection<FileItem>();
                        RaisePropertyChanged("statusString");
                        updateToolbarStatus((FileItem)null);
                        dbCount = 0;
                    }
                    else
                    {
                        foreach (var i in dbitems)
                        {
                            i.ServerUid = fcInfo.uuid;
                        }
                        List<FileItem> sortList = dbitems.ToList();
                        sortList.Sort(getCurrentSortComparer());
                        SharedItems = new ObservableCollection<FileItem>(sortList);
                        RaisePropertyChanged("statusString");
                        updateToolbarStatus((FileItem)null);
                        dbCount = sortList.Count;
                    }

                    // modelID 2 pages through the same metadata API as device folders; other
                    // models use the separate loader below.
                    if (2 == fcInfo.modelID)
                    {
                        syncGetSharedMetaData(fcInfo, folderPath, owner, dbCount);
                    }
                    else
                    {
                        syncGetSharedMetaDataForGen1(fcInfo, folderPath, owner, dbCount);
                    }

                });
            }
        }

        /// <summary>
        /// Reloads a folder from the device without the cache step. If a page loop is running it
        /// sets clearTask itself and waits until that loop stops, or gives up if CurrentPath
        /// changes. With dbCount 0 every page's running total passes the publish check, so each
        /// page updates the list as it arrives.
        /// </summary>
        public void browseFolderPathBackground(FCInfo info, String folderPath)
        {
            Task.Run(() =>
            {
                if(threadRunning == true)
                    clearTask = true;

                while (clearTask)
                {
                    if (CurrentPath != folderPath)
                    {
                        clearTask = false;
                        return;
                    }
                    Thread.Sleep(500);
                }

                syncGetMetaData(info, folderPath, 0);
            });
        }

        /// <summary>
        /// Refreshes the list of bound accounts when the browsed path ends with Dropbox or Google
        /// Drive, at most once per 30 seconds per service: a query at time t blocks further queries
        /// for that service until t + 30 s. A list is cleared only when a reply arrives and then
        /// filled with the non-empty email values, so a reply with a failing rtn leaves it empty.
        /// </summary>
        private void updatePublicCloudAccount(string folderPath)
        {
            if (serverInfoManager.instance.ActiveServer == null)
                return;

            FCInfo fc = serverInfoManager.instance.ActiveServer.shallowCopy();

            if (folderPath.EndsWith("Dropbox"))
            {
                DropboxAPIQtime = Utilities.checkCurrentTime(DropboxAPIQtime);
                if (DropboxAPIQtime.AddSeconds(30) > DateTime.Now)
                    return;
                DropboxAPIQtime = DateTime.Now;

                ZendafenAPI.listDropBoxBindList(fc, delegate (JObject jObj, HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
                {                    
                    if(jObj == null)
                        return;

                    DropboxBindList.Clear();
                    if (jObj.GetValue<int>("rtn", -1) == 0)
                    {

                        var jlist = jObj.GetValue("account");
                        if (jlist == null) return;
                        foreach (JToken jItem in jlist)
                        {
                            var email = jItem.GetValue<string>("email", "");
                            if (email != "")
                            {
                                DropboxBindList.Add(email);
                            }
                        }
                    }
                });
            }
            else if (folderPath.EndsWith("Google Drive"))
            {
                GoogleDriveAPIQtime = Utilities.checkCurrentTime(GoogleDriveAPIQtime);
                if (GoogleDriveAPIQtime.AddSeconds(30) > DateTime.Now)
                    return;
                GoogleDriveAPIQtime = DateTime.Now;

                ZendafenAPI.checkGoogleDriveBind(fc, delegate (JObject jObj, HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
                {
                    if (jObj == null)
                        return;

                    GoogleDriveBindList.Clear();
                    if (jObj.GetValue<int>("rtn", -1) == 0)
                    {
                        var jlist = jObj.GetValue("email");
                        if (jlist == null) return;
                        foreach (JToken jItem in jlist)
                        {
                            var email = jItem.GetValue<string>("email", "");
                            if (email != "")
                            {
                                GoogleDriveBindList.Add(email);
                            }
                        }
                    }
                });
            }
        }
        /// <summary>
        /// Loads a device folder with three parallel tasks: a cloud-account refresh, a fixed 300 ms
        /// busy indicator, and the real load. The load waits out any running loop for this path,
        /// shows the cached rows sorted by the current comparer, switches ContentMode to FILES, and
        /// then pages through the device with dbCount set to the number of cached rows.
        /// </summary>
        public void browseFolderPath(String folderPath)
        {
            mainWindowHelper.instance.showBusyIndicator();
            Task.Run(() =>
            {
                //special provider account
                updatePublicCloudAccount(folderPath);
            });
            Task.Run(() =>
            {
                Thread.Sleep(300);
            }).ContinueWith(t =>
            {
                mainWindowHelper.instance.hideBusyIndicator();
            });
            Task.Run(() =>
            {
                // The while with an immediate return acts as a single check for an active device,
                // clearing clearTask when there is none.
                while (serverInfoManager.instance.ActiveServer == null)
                {
                    clearTask = false;
                    return;
                }
                while (clearTask)
                {
                    if (CurrentPath != folderPath)
                    {
                        clearTask = false;
                        return;
                    }
                    Thread.Sleep(500);
                }

                FCInfo info = serverInfoManager.instance.ActiveServer.shallowCopy();
                var res = getMetaDataFromDB(info.uuid, folderPath);

                int dbCount = 0;
                if (res == null)
                {
                    shareData.Instance.CurFileItems = new ObservableCollection<FileItem>();
                    RaisePropertyChanged("statusString");
                    updateToolbarStatus((FileItem)null);
                    dbCount = 0;
                }
                else
                {
                    foreach (var i in res)
                    {
                        i.ServerUid = info.uuid;
                    }
                    List<FileItem> sortList = res.ToList();
                    sortList.Sort(getCurrentSortComparer());
                    shareData.Instance.CurFileItems = new ObservableCollection<FileItem>(sortList);
                    RaisePropertyChanged("statusString");
                    updateToolbarStatus((FileItem)null);

                    dbCount = sortList.Count;
                }

                IsAllAsSource = true;
                IsRecentAsSource = false;
                IsShareAsSource = false;
                // FILES is set after the cached list is in place, so Items already returns it when
                // the mode notices fire.
                ContentMode = contentMode.FILES;

                syncGetMetaData(info, folderPath, dbCount);

            });
        }

        /// <summary>
        /// Pages through a device folder 1000 entries at a time on the calling worker thread,
        /// waiting on an event for each reply. It stops when a page has fewer than 1000 entries, a
        /// reply fails, CurrentPath no longer shows this folder, or clearTask is set. Entries
        /// collect in sortList and are published once their count reaches dbCount or the listing
        /// ends, so a cached list is not swapped for a shorter partial one; threadRunning is true
        /// throughout and both flags are cleared when it finishes.
        /// </summary>
        private void syncGetMetaData(FCInfo info, String folderPath, int dbCount)
        {
            threadRunning = true;
            bool queryEnd = false;
            int i = 0;
            ManualResetEvent manualEvent = new ManualResetEvent(false);
            List<FileItem> sortList = new List<FileItem>();

            while (!queryEnd)
            {
                if (this.CurrentPath != FileItem.getDisplayPath(folderPath) || clearTask == true)
                {
                    break;
                }
                // Page bounds are 1-based and inclusive: i = 0 asks for 1..1000, i = 1 for
                // 1001..2000.
                int start = i * 1000 + 1;
                int end = (i + 1) * 1000;

                ZendafenAPI.zendafenLoadMetadata(info, folderPath, true, start, end, 0, true, false,
                    delegate (JObject jObj, HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
                    {
                        // A reply for a folder the user has left releases the waiting loop and
                        // clears both flags without touching the view.
                        if (FileItem.getDisplayPath(folderPath) != this.CurrentPath)
                        {
                            if (manualEvent != null && !manualEvent.SafeWaitHandle.IsInvalid && !manualEvent.SafeWaitHandle.IsClosed)
                                manualEvent.Set();

                            threadRunning = false;
                            clearTask = false;
                            return;
                        }

                        // A null reply reads as rtn -1, which ends the listing below.
                        int rtn = jObj == null ? -1 : jObj.GetValue<int>("rtn", -1);
                        string status = jObj == null ? "" : jObj.GetValue<string>("status", "");
                        String strResPath = jObj == null ? "" : jObj.GetValue<String>("path", "");
                        if (rtn == 0 && "ok" == status)
                        {

                            ObservableCollection<FileItem> fileList = new ObservableCollection<FileItem>();

                            var jlist = jObj.GetValue("list");
                            if (jlist == null)
                            {
                                if (manualEvent != null && !manualEvent.SafeWaitHandle.IsInvalid && !manualEvent.SafeWaitHandle.IsClosed)
                                    manualEvent.Set();
                                threadRunning = false;
                                clearTask = false;
                                return;
                            }

                            foreach (JObject jItem in jlist)
                            {
                                FileItem fi = FileItem.FileItemByMetadataResponse(jItem, info.uuid, folderPath, info.modelID == 2);
                                //if this is rootfolder, do filter
                                if (info.getRootFolder() == folderPath && (fi.Name == "::ALBUMS" || fi.Name == "videos"))
                                    continue;
                                // At the device root the ::ALBUMS and videos entries are hidden,
                                // and Camera_Upload is renamed to the localized camera-roll name
                                // that the reserved-name checks elsewhere also accept.
                                if (info.getRootFolder() == folderPath && fi.Name == "Camera_Upload")
                                {
                                    fi.Name = Properties.Resources.more_camerarolls;
                                }
                                sortList.Add(fi);
                            }

                            // A short page ends the listing, so a folder of exactly 1000 entries
                            // needs one more request, which returns an empty list.
                            if (1000 != (jlist.Count()))
                            {
                                queryEnd = true;
                            }
                            // Example with 2500 cached rows: after pages 1 and 2 the list holds
                            // 1000 and 2000, below dbCount, so the cached view stays; page 3
                            // brings 500 and ends the listing, so all 2500 are sorted and
                            // published. Each publish builds a new collection from sortList.
                            if (sortList.Count >= dbCount | queryEnd)
                            {
                                sortList.Sort(getCurrentSortComparer());
                                foreach (var item in sortList)
                                    fileList.Add(item);

                                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    if (FileItem.getDisplayPath(folderPath) == this.CurrentPath)
                                    {
                                        shareData.Instance.CurFileItems = fileList;
                                        RaisePropertyChanged("Items");
                                        RaisePropertyChanged("statusString");
                                        shareData.Instance.updateLastSelectItem();
                                    }
                                }));
                                // The cache is updated with the same list each time it is
                                // published.
                                updateMetadataDB(fileList, info.uuid, folderPath);
                            }
                        }
                        else
                        {
                            queryEnd = true;
                        }
                        if (manualEvent != null && !manualEvent.SafeWaitHandle.IsInvalid && !manualEvent.SafeWaitHandle.IsClosed)
                            manualEvent.Set();
                    });
                manualEvent.WaitOne();
                manualEvent.Reset();
                i++;
            }
            manualEvent.Dispose();
            // After the loop the full list is published once more and fileContentReadyHandler
            // raised, again only if CurrentPath still shows this folder; an empty folder is
            // published only by the page callback.
            if (0 < sortList.Count)
            {
                ObservableCollection<FileItem> resfileList = new ObservableCollection<FileItem>();
                sortList.Sort(getCurrentSortComparer());
                foreach (var item in sortList)
                    resfileList.Add(item);

                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (FileItem.getDisplayPath(folderPath) == this.CurrentPath)
                    {
                        shareData.Instance.CurFileItems = resfileList;
                        RaisePropertyChanged("Items");
                        RaisePropertyChanged("statusString");
                        this.fileContentReadyHandler?.Invoke();
                    }
                }));
                updateMetadataDB(resfileList, info.uuid, folderPath);
            }
            threadRunning = false;
            clearTask = false;
        }

        /// <summary>
        /// Shared-folder version of syncGetMetaData for modelID 2, with the same paging and publish
        /// rule. Each entry is stamped with owner, or lastOwner when owner is empty, and with
        /// lastPermission as canWrite; after the loop the full list is only written to the cache,
        /// not published again.
        /// </summary>
        private void syncGetSharedMetaData(FCInfo info, String folderPath, String owner, int dbCount)
        {
            threadRunning = true;
            bool queryEnd = false;
            int i = 0;
            ManualResetEvent manualEvent = new ManualResetEvent(false);
            List<FileItem> sortList = new List<FileItem>();

            while (!queryEnd)
            {
                // The loop stops as soon as CurrentPath is no longer this folder's prefixed shared
                // path.
                String path = String.Format("{0}{1}", SHARE_PATH, folderPath);
                if (this.CurrentPath != path || clearTask == true)
                {
                    break;
                }
                int start = i * 1000 + 1;
                int end = (i + 1) * 1000;

                ZendafenAPI.zendafenLoadMetadata(info, folderPath, true, start, end, 0, true, false,
                    delegate (JObject jObj, HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
                    {

                        int rtn = jObj.GetValue<int>("rtn", -1);
                        string status = jObj.GetValue<string>("status", "");
                        String strResPath = jObj.GetValue<String>("path", "");
                        if (rtn == 0 && "ok" == status)
                        {

                            ObservableCollection<FileItem> fileList = new ObservableCollection<FileItem>();
                            var jlist = jObj.GetValue("list");
                            if (jlist == null)
                            {
                                if (manualEvent != null && !manualEvent.SafeWaitHandle.IsInvalid && !manualEvent.SafeWaitHandle.IsClosed)
                                    manualEvent.Set();
                                threadRunning = false;
                                clearTask = false;
                                return;
                            }

                            foreach (JObject jItem in jlist)
                            {
                                FileItem fi = FileItem.FileItemByMetadataResponse(jItem, info.uuid, folderPath, true);
                                if ("" == owner)
                                {
                                    fi.OwnerStr = lastOwner;
                                }
                                else
                                {
                                    fi.OwnerStr = owner;
                                }
                                fi.canWrite = lastPermission;

                                //if this is rootfolder, do filter
                                if (info.getRootFolder() == folderPath && (fi.Name == "Camera_Upload" || fi.Name == "Apollo Sync Folder" || fi.Name == "::ALBUMS"))
                                    continue;
                                sortList.Add(fi);
                            }

                            if (1000 != (jlist.Count()))
                            {
                                queryEnd = true;
                            }
                            if (sortList.Count >= dbCount | queryEnd)
                            {
                                sortList.Sort(getCurrentSortComparer());
                                foreach (var item in sortList)
                                    fileList.Add(item);

                                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    // The folder asked for decides whether the list still
                                    // belongs on screen, as for device folders: a reply need not
                                    // echo its path, or may give it in another form.
                                    String sharePath = String.Format("{0}{1}", SHARE_PATH, folderPath);
                                    if (sharePath == this.CurrentPath)
                                    {
                                        SharedItems = fileList;
                                        RaisePropertyChanged("SharedItems");
                                        RaisePropertyChanged("statusString");
                                        shareData.Instance.updateLastSelectShareItem();
                                        this.fileContentReadyHandler?.Invoke();
                                    }
                                }));
                                updateMetadataDB(fileList, info.uuid, folderPath);
                            }
                        }
                        else
                        {
                            queryEnd = true;
                        }

                        if (manualEvent != null && !manualEvent.SafeWaitHandle.IsInvalid && !manualEvent.SafeWaitHandle.IsClosed)
                            manualEvent.Set();
                    });
                manualEvent.WaitOne();
                manualEvent.Reset();
                i++;
            }
            manualEvent.Dispose();
            if (0 < sortList.Count)
            {
                ObservableCollection<FileItem> resfileList = new ObservableCollection<FileItem>();
                sortList.Sort(getCurrentSortComparer());
                foreach (var item in sortList)
                    resfileList.Add(item);
                updateMetadataDB(resfileList, info.uuid, folderPath);
            }
            threadRunning = false;
            clearTask = false;
        }

        /// <summary>
        /// Shared-folder loader for other models through a different API. Pages are numbered from 1
        /// and hold 100 entries, so a page with any other count ends the listing. An FC-Fault reply
        /// clears the shared list and stops, and entries take their owner from the owner argument
        /// only.
        /// </summary>
        private void syncGetSharedMetaDataForGen1(FCInfo info, String folderPath, String owner, int dbCount)
        {
            threadRunning = true;
            bool queryEnd = false;
            int i = 1;
            ManualResetEvent manualEvent = new ManualResetEvent(false);
            List<FileItem> sortList = new List<FileItem>();
            while (!queryEnd)
            {
                String path = String.Format("{0}{1}", SHARE_PATH, folderPath);
                if (this.CurrentPath != path || clearTask == true)
                {
                    break;
                }
                FileCruiserAPI.loadMetadata(folderPath, null, false, info, 0, i,
                                            delegate (JObject jObj, HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
                                            {

                                                ObservableCollection<FileItem> fileList = new ObservableCollection<FileItem>();
                                                String strResPath = jObj.GetValue<String>("path", "");
                                                bool faultMsg = jObj.GetValue<Boolean>("FC-Fault", false);
                                                if (faultMsg)
                                                {
                                                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                                                    {
                                                        _sharedItems.Clear();
                                                    }));

                                                    threadRunning = false;
                                                    clearTask = false;
                                                    queryEnd = true;
                                                    if (manualEvent != null && !manualEvent.SafeWaitHandle.IsInvalid && !manualEvent.SafeWaitHandle.IsClosed)
                                                        manualEvent.Set();
                                                    return;
                                                }

                                                var jlist = jObj.GetValue("contents");
                                                if (jlist == null)
                                                {
                                                    threadRunning = false;
                                                    clearTask = false;
                                                    queryEnd = true;
                                                    if (manualEvent != null && !manualEvent.SafeWaitHandle.IsInvalid && !manualEvent.SafeWaitHandle.IsClosed)
                                                        manualEvent.Set();
                                                    return;
                                                }

                                                int count = 0;
                                                foreach (JObject jItem in jlist)
                                                {
                                                    count++;
                                                    FileItem fi = FileItem.FileItemByShareMetadataResponse(jItem, info.uuid, owner);
                                                    sortList.Add(fi);
                                                }
                                                // Example: pages of 100, 100 and 37 end after the
                                                // third request with 237 entries; a folder of
                                                // exactly 200 ends only on a third, empty page.
                                                if (100 != (count))
                                                {
                                                    queryEnd = true;
                                                }
                                                if (sortList.Count >= dbCount | queryEnd)
                                                {
                                                    sortList.Sort(getCurrentSortComparer());
                                                    foreach (var item in sortList)
                                                        fileList.Add(item);

                                                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                                                    {
                                                        // As in the model-2 path, the folder asked for
                                                        // must match the open view before the list is
                                                        // replaced.
                                                        String sharePath = String.Format("{0}{1}", SHARE_PATH, folderPath);
                                                        if (sharePath == this.CurrentPath)
                                                        {
                                                            SharedItems = fileList;
                                                            RaisePropertyChanged("SharedItems");
                                                            RaisePropertyChanged("statusString");
                                                        }
                                                    }));
                                                    updateMetadataDB(fileList, info.uuid, folderPath);
                                                }
                                                if (manualEvent != null && !manualEvent.SafeWaitHandle.IsInvalid && !manualEvent.SafeWaitHandle.IsClosed)
                                                    manualEvent.Set();
                                            });
                manualEvent.WaitOne();
                manualEvent.Reset();
                i++;
            }

            manualEvent.Dispose();
            if (0 < sortList.Count)
            {
                ObservableCollection<FileItem> resfileList = new ObservableCollection<FileItem>();
                sortList.Sort(getCurrentSortComparer());
                foreach (var item in sortList)
                    resfileList.Add(item);
                updateMetadataDB(resfileList, info.uuid, folderPath);

            }
            threadRunning = false;
            clearTask = false;
        }

        /// <summary>
        /// Reads cached rows for one folder from the per-account, per-device metadata database. It
        /// returns null when the database file or the metadata table is missing, which callers
        /// treat as no cache; a table with no rows for the folder gives an empty sequence.
        /// </summary>
        private IEnumerable<FileItem> getMetaDataFromDB(string serverUid, string path)
        {
            String md5 = Utilities.getMd5tring(serverInfoManager.instance.login_email);

            // Double quotes in the path are doubled for the quoted literal in the query, e.g. a"b
            // becomes a""b.
            String utf8Path = path == null ? path : path.Replace("\"", "\"\"");
            String dbPath = DBHelper.Instance.getMetadataDBPath(md5, serverUid);
            if (!File.Exists(dbPath))
                return null;

            if (!(DBHelper.Instance.isTableExists(dbPath, "metadata")))
                return null;

            string sql = string.Format("SELECT * FROM {0} WHERE {1}=\"{2}\"", "metadata", "FolderPath", utf8Path);
            SQLiteConnection conn = DBHelper.Instance.openSqliteDB(dbPath);
            return DBHelper.Instance.getItems<FileItem>(conn, sql);
        }

        /// <summary>
        /// Turns one metadata reply into a sorted list for a device folder, with the same root
        /// filtering as syncGetMetaData, publishes it when CurrentPath equals the folder exactly,
        /// and updates the cache. The device is looked up in serverDic by strServerUid, so that uid
        /// must be a key there.
        /// </summary>
        private void parseItemList(JObject jObj, string strServerUid, String strFolderPath)
        {
            ObservableCollection<FileItem> fileList = new ObservableCollection<FileItem>();
            FCInfo fc = serverInfoManager.instance.serverDic[strServerUid].shallowCopy();

            JToken jobjList = jObj.GetValue("list");
            if (jobjList == null)
            {
                return;
            }

            List<FileItem> sortList = new List<FileItem>();
            foreach (JToken jItem in jobjList)
            {
                FileItem fi = FileItem.FileItemByMetadataResponse((JObject)jItem, strServerUid, strFolderPath, (fc.modelID == 2));
                //if this is rootfolder, do filter
                if (fc.getRootFolder() == strFolderPath && (fi.Name == "::ALBUMS" || fi.Name == "videos"))
                    continue;

                if (fc.getRootFolder() == strFolderPath && fi.Name == "Camera_Upload")
                    fi.Name = Properties.Resources.more_camerarolls;

                sortList.Add(fi);
            }
            sortList.Sort(getCurrentSortComparer());
            foreach (var item in sortList)
                fileList.Add(item);

            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (strFolderPath == this.CurrentPath)
                {
                    shareData.Instance.CurFileItems = fileList;
                    RaisePropertyChanged("Items");
                    RaisePropertyChanged("statusString");
                }
            }));
            updateMetadataDB(fileList, strServerUid, strFolderPath);

        }
        /// <summary>
        /// Returns the page to the root of the active device. CurrentPath is emptied first so
        /// browsePath does not push the old path onto the back stack; both stacks are cleared and
        /// the device-dependent properties re-announced.
        /// </summary>
        public void resetDefaultStatus()
        {
            CurrentPath = "";
            prevPathStack.Clear();
            nextPathStack.Clear();
            shareData.Instance.CurItem = null;

            this.ListViewActive = true;
            getRootFolderFiles();

            //Update File Count Here
            RaisePropertyChanged(nameof(IsActiveDeviceGen2));
            RaisePropertyChanged(nameof(enableFileCount));
            RaisePropertyChanged(nameof(visFileCount));
            RaisePropertyChanged(nameof(visAddFolderAlbum));
        }
        /// <summary>
        /// Rebuilds the breadcrumbs on the dispatcher. Shared paths give a Shared Root item plus
        /// one item per segment after SHARE_PATH + "/shared"; RECENT_PATH gives one Recent item;
        /// device paths give a root item plus one item per segment and are remembered in
        /// lastFolderPath. A device path outside the root folder leaves an empty list.
        /// </summary>
        private void parsePathToPathList(string path)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_pathList == null)
                {
                    PathList = new ObservableCollection<pathItem>();
                }
                _pathList.Clear();
                if (serverInfoManager.instance.ActiveServer == null)
                    return;

                if (path.StartsWith(SHARE_PATH))
                {
                    // Example: SHARE_PATH + "/shared/a/b" yields Shared Root, then shareRoot +
                    // "/a" named a and shareRoot + "/a/b" named b. At SHARE_PATH itself shareRoot
                    // is longer than the path, so only Shared Root is added.
                    string shareRoot = String.Format("{0}/shared", SHARE_PATH);
                    string relativePath = "";
                    if (shareRoot.Length < path.Length)
                        relativePath = path.Substring(shareRoot.Length);
                    else
                        relativePath = "";
                    String tmpCurPath = shareRoot;

                    pathItem ITRoot = new pathItem(pathItem.PathType.SHAREROOT, SHARE_PATH, "Shared Root");
                    this._pathList.Add(ITRoot);
                    var elements = relativePath.Split('/');
                    foreach (String ele in elements)
                    {
                        if ("" == ele)
                            continue;
                        tmpCurPath += "/";
                        tmpCurPath += ele;
                        pathItem pi = new pathItem(pathItem.PathType.SHAREPATH, tmpCurPath, ele);
                        this._pathList.Add(pi);
                    }

                    return;
                }
                else if (path.StartsWith(RECENT_PATH))
                {
                    pathItem recentItem = new pathItem(pathItem.PathType.RECENT, RECENT_PATH, "Recent");
                    this._pathList.Add(recentItem);
                    return;
                }
                
                lastFolderPath = path;
                string rootFolder = serverInfoManager.instance.ActiveServer.getRootFolder();
                if(!path.StartsWith(rootFolder))
                {
                    return;
                }
                
                // Example with root "/r": "/r/x/y" gives items for "/r", "/r/x" and "/r/x/y";
                // empty segments from doubled slashes are skipped.
                string rootRelativePath = path.Substring(rootFolder.Length);
                String tmpPath = rootFolder;

                pathItem pathRoot = new pathItem(pathItem.PathType.ROOT, rootFolder, "ApolloRoot");
                this._pathList.Add(pathRoot);
                var paths = rootRelativePath.Split('/');
                foreach (String p in paths)
                {
                    if ("" == p)
                        continue;
                    tmpPath += "/";
                    tmpPath += p;
                    pathItem pi = new pathItem(pathItem.PathType.PATH, tmpPath, p);
                    this._pathList.Add(pi);
                }
            }));


        }

        /// <summary>
        /// Strips the SHARE_PATH prefix when present and returns other paths unchanged, e.g.
        /// SHARE_PATH + "/shared/a" becomes "/shared/a".
        /// </summary>
        private string getNonTypePath(string path)
        {
            string folderPath = path;
            if (folderPath.StartsWith(SHARE_PATH))
            {
                folderPath = folderPath.Substring(SHARE_PATH.Length);
            }
            return folderPath;
        }

        /// <summary>
        /// Builds the comparer for the current view: the sort item whose type equals SortType in
        /// the active list picks the comparer class, and getAscendingHandler sets the direction,
        /// ascending without a handler. If no sort item matches, it sorts by name ascending.
        /// </summary>
        private IComparer<FileItem> getCurrentSortComparer()
        {
            sortItem matched = null;
            foreach (sortItem p in this.SortItems)
            {
                if (this.SortType == p.Type)
                {
                    matched = p;
                    break;
                }
            }
            if (matched != null)
            {
                bool isAscendOrder = true;
                if (this.getAscendingHandler != null)
                    isAscendOrder = this.getAscendingHandler.Invoke();
                switch (matched.Type)
                {
                    case CommonTypes.SortType.Name:
                        {
                            return new FileListItemComparer(isAscendOrder);
                        }
                    case CommonTypes.SortType.ModTime:
                        {
                            return new FileListItemByTimeComparer(isAscendOrder);
                        }
                    case CommonTypes.SortType.Size:
                        {
                            return new FileListItemBySizeComparer(isAscendOrder);
                        }
                    case CommonTypes.SortType.Owner:
                        {
                            return new FileListItemByOwnerComparer(isAscendOrder);
                        }
                    case CommonTypes.SortType.Permission:
                        {
                            return new FileListItemByPermissionComparer(isAscendOrder);
                        }
                }
            }
            return new FileListItemComparer(true);
        }

        /// <summary>
        /// Writes a loaded folder list to the cache, creating the database file and metadata table
        /// when missing. With no cached rows for the folder it adds all items; otherwise it passes
        /// both the new and the cached rows to mergeItemsToDB.
        /// </summary>
        private void updateMetadataDB(ObservableCollection<FileItem> items, String strServerUid, String strPath)
        {
            String md5 = Utilities.getMd5tring(serverInfoManager.instance.login_email);

            String utf8Path = strPath;

            // 获取创建数据库文件
            String dbPath = DBHelper.Instance.getMetadataDBPath(md5, strServerUid);
            if (!File.Exists(dbPath))
            {
                DBHelper.Instance.createSqliteDB(dbPath);
            }
            if (!(DBHelper.Instance.isTableExists(dbPath, "metadata")))
            {
                DBHelper.Instance.createSqliteTable(dbPath, DBHelper.CREATE_METADATA_TABLE);
            }

            IEnumerable<FileItem> dbItems = getMetaDataFromDB(strServerUid, strPath);
            if (dbItems == null || dbItems.Count() == 0)
            {
                DBHelper.Instance.addItemsToDB(items, md5, strServerUid);
            }
            else
            {
                DBHelper.Instance.mergeItemsToDB(items, dbItems, md5, strServerUid);
            }
        }

        /// <summary>
        /// Handler for member share updates. It acts only at the share root: each shared-to-me
        /// folder, read under a lock on that list, becomes a FileItem, and the sorted result
        /// replaces SharedItems. Updates that arrive while the user is elsewhere are ignored, and
        /// the next visit to the root asks for fresh data.
        /// </summary>
        private void memberShareDataUpdated()
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {

                if (SHARE_PATH == this.CurrentPath)
                {
                    ObservableCollection<FileItem> fileList = new ObservableCollection<FileItem>();
                    List<FileItem> sortList = new List<FileItem>();
                    if (memberSharedDataManager.Instance.shareToMeFolderList != null)
                    {
                        lock (memberSharedDataManager.Instance.shareToMeFolderList)
                        {

                            foreach (var item in memberSharedDataManager.Instance.shareToMeFolderList)
                            {
                                FileItem fi = FileItem.FileItemByShareFolderItem(item);
                                sortList.Add(fi);
                            }

                        }
                    }
                    sortList.Sort(getCurrentSortComparer());
                    foreach (var item in sortList)
                        fileList.Add(item);

                    this.SharedItems = fileList;
                    RaisePropertyChanged("SharedItems");
                    RaisePropertyChanged("statusString");
                    shareData.Instance.updateLastSelectShareItem();
                    this.fileContentReadyHandler?.Invoke();
                }
            }));

        }
        /// <summary>
        /// Called when an upload creates a remote folder; adds a row for it when its parent is the
        /// open folder. The parent path is turned into forward slashes with one leading slash and
        /// no trailing slash, e.g. a parent of home\a\ becomes /home/a.
        /// </summary>
        private void uploadMgrFolderCreatedHandler(string folderPath)
        {
            string curPath = PathHelper.GetDirectoryName(folderPath);
            curPath = curPath.Replace("\\\\", @"\");
            curPath = curPath.Replace("\\", "/");
            if (curPath.EndsWith("/"))
                curPath = curPath.Substring(0, curPath.Length - 1);

            if (!curPath.StartsWith("/"))
                curPath = string.Format("/{0}", curPath);

            if (curPath == this.CurrentPath)
            {
                FileItem fi = new FileItem();
                fi.FolderPath = this.CurrentPath;
                fi.Name = PathHelper.GetFileName(folderPath);
                fi.IsDir = true;
                // ModifiedTime here is milliseconds since the Unix epoch in UTC.
                fi.ModifiedTime = (long)(DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1))).TotalMilliseconds;
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Device folders check for a row with the same full path before adding; the
                    // shared branch below adds without that check.
                    bool isExisted = false;
                    foreach (var item in this.Items)
                    {
                        if ((String.Format("{0}/{1}", item.FolderPath, item.Name)) == folderPath)
                        {
                            isExisted = true;
                            break;
                        }
                    }
                    if (!isExisted)
                        this.Items.Add(fi);
                }));
            }
            else if (curPath.StartsWith("/shared") && String.Format("{0}{1}", SHARE_PATH, curPath) == this.CurrentPath)
            {
                // A parent under /shared is matched against the shared view by putting SHARE_PATH
                // in front of it.
                FileItem fi = new FileItem();
                fi.FolderPath = curPath;
                fi.Name = PathHelper.GetFileName(folderPath);
                fi.IsDir = true;

                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.SharedItems.Add(fi);
                }));

            }
        }
        /// <summary>
        /// Reflects a finished upload in the open list: a row with the same folder and name gets
        /// the new time and size, otherwise the item is added and the item count refreshed. The
        /// first branch covers device folders, the second shared paths that already carry the
        /// prefix, the third /shared/ paths that need it added; changes run on the dispatcher, and
        /// exceptions there are swallowed.
        /// </summary>
        private void uploadMgrFileUploadedHandler(FileItem item)
        {
            if (this.CurrentPath == item.FolderPath && !(item.FolderPath.Contains(SHARE_PATH)))
            {
                if (this.Items != null)
                {
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            bool isExisted = false;
                            foreach (var i in this.Items)
                            {
                                if (item.FolderPath == i.FolderPath && item.Name == i.Name)
                                {
                                    isExisted = true;
                                    i.ModifiedTime = item.ModifiedTime;
                                    i.FileSize = item.FileSize;
                                    break;
                                }
                            }
                            if (!isExisted)
                            {
                                this.Items.Add(item);
                                RaisePropertyChanged(nameof(statusString));
                            }
                        }
                        catch
                        {

                        }
                    }));
                }
            }
            else if (this.CurrentPath == item.FolderPath && (item.FolderPath.Contains(SHARE_PATH)))
            {
                if (this.SharedItems != null)
                {
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            bool isExisted = false;
                            foreach (var i in this.SharedItems)
                            {
                                if (item.FolderPath == i.FolderPath && item.Name == i.Name)
                                {
                                    isExisted = true;
                                    i.ModifiedTime = item.ModifiedTime;
                                    i.FileSize = item.FileSize;
                                    break;
                                }
                            }
                            if (!isExisted)
                            {
                                this.SharedItems.Add(item);
                                RaisePropertyChanged(nameof(statusString));
                            }
                        }
                        catch
                        {

                        }
                    }));
                }
            }
            else if (item.FolderPath.StartsWith("/shared/") && String.Format("{0}{1}", SHARE_PATH, item.FolderPath) == this.CurrentPath && this.SharedItems != null)
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        bool isExisted = false;
                        foreach (var i in this.SharedItems)
                        {
                            if (item.FolderPath == i.FolderPath && item.Name == i.Name)
                            {
                                isExisted = true;
                                i.ModifiedTime = item.ModifiedTime;
                                i.FileSize = item.FileSize;
                                break;
                            }
                        }
                        if (!isExisted)
                        {
                            this.SharedItems.Add(item);
                            RaisePropertyChanged(nameof(statusString));
                        }
                    }
                    catch
                    {

                    }
                }));
            }
        }

        private void updateUSBstatus()
        {
            RaisePropertyChanged(nameof(HasUSBDevice));
            RaisePropertyChanged(nameof(HasWritableUSBDevice));
        }

        /// <summary>
        /// Turns USB tracking on or off for this page: enabling subscribes updateUSBstatus,
        /// refreshes the status once and starts the manager's updater, and disabling undoes both.
        /// Each enable adds one more subscription, so calls need to alternate.
        /// </summary>
        public void USBEvent(bool enable)
        {
            if (enable)
            {
                USBMgr.instance.USBChangedEventHandler += this.updateUSBstatus;
                USBMgr.instance.updateUSBstatus();
                USBMgr.instance.setUpdater(true);
            }
            else
            {
                USBMgr.instance.USBChangedEventHandler -= this.updateUSBstatus;
                USBMgr.instance.setUpdater(false);
            }
        }

        #region DetailEnable
        bool _detailEnable;
        public bool DetailEnable
        {
            get { return _detailEnable; }
            set
            {
                _detailEnable = value;
                RaisePropertyChanged("DetailEnable");
            }
        }
        #endregion
        #region AddEnable
        /// <summary>
        /// Toolbar action flags bound by the view. updateToolbarStatus sets them from the path and
        /// the focused item, and renameEnable and USBUploadEnable read AddEnable.
        /// </summary>
        bool _addEnable;
        public bool AddEnable
        {
            get { return _addEnable; }
            set
            {
                _addEnable = value;
                RaisePropertyChanged("AddEnable");
            }
        }
        #endregion
        #region MoveEnable
        bool _moveEnable;
        public bool MoveEnable
        {
            get { return _moveEnable; }
            set
            {
                _moveEnable = value;
                RaisePropertyChanged("MoveEnable");
            }
        }
        #endregion
        #region CopyEnable
        bool _copyEnable;
        public bool CopyEnable
        {
            get { return _copyEnable; }
            set
            {
                _copyEnable = value;
                RaisePropertyChanged("CopyEnable");
            }
        }
        #endregion
        #region DeleteEnable
        bool _deleteEnable;
        public bool DeleteEnable
        {
            get { return _deleteEnable; }
            set
            {
                _deleteEnable = value;
                RaisePropertyChanged("DeleteEnable");
            }
        }
        #endregion
        #region DownloadEnable
        bool _downloadEnable;
        public bool DownloadEnable
        {
            get { return _downloadEnable; }
            set
            {
                _downloadEnable = value;
                RaisePropertyChanged("DownloadEnable");
            }
        }
        #endregion

        public bool IsCameraPath
        {
            // True only for the camera-roll folder itself, by exact match on its localized name
            // under the root; its subfolders give false.
            get
            {
                String CameraroolPath = String.Format("{0}/{1}", DeviceRootFolder, Properties.Resources.more_camerarolls);
                return _currentPath == CameraroolPath;
            }
        }

        int _selectCount;

        /// <summary>
        /// Number of selected rows shown in statusString; changing it also refreshes that text, and
        /// every ContentMode assignment resets it to 0.
        /// </summary>
        public int selectCount
        {
            get
            {
                return _selectCount;
            }
            set
            {
                _selectCount = value;
                RaisePropertyChanged(nameof(selectCount));
                RaisePropertyChanged(nameof(statusString));
            }
        }
        public String statusString
        {
            // Item count of the visible list, plus the selection count when above zero. Example:
            // 12 items with 3 selected gives the items text with 12, three spaces, then the plural
            // selection text with 3; exactly one selection uses the singular text.
            get
            {
                String res = String.Format(Properties.Resources.files_items, (ContentMode == contentMode.SHARE) ? SharedItems.Count.ToString() : Items.Count.ToString());

                // multi selected
                if (_selectCount > 0)
                {
                    res += "   ";
                    res += _selectCount == 1 ? Properties.Resources.files_select1item : String.Format(Properties.Resources.files_select2items, _selectCount.ToString());
                }

                return res;
            }
        }

        /// <summary>
        /// Sets the item actions from CurrentPath alone. Checks run in order and the first match
        /// wins: share root (copy and download only), inside a shared folder (everything with write
        /// permission, else copy and download), camera roll (everything but add), cloud folders,
        /// recent view (everything but add), and any other folder (everything).
        /// </summary>
        private void updateToolbarStatus()
        {
            String CameraroolPath = String.Format("{0}/{1}", DeviceRootFolder, Properties.Resources.more_camerarolls);
            String googleDrivePath = String.Format("{0}/{1}", DeviceRootFolder, "Google Drive");
            String dropboxPath = String.Format("{0}/{1}", DeviceRootFolder, "Dropbox");

            if (CurrentPath == SHARE_PATH)
            {
                AddEnable = false;
                MoveEnable = false;
                CopyEnable = true;
                DeleteEnable = false;
                DownloadEnable = true;
            }
            else if (CurrentPath.IndexOf(SHARE_PATH) >= 0)
            {
                if (lastPermission)
                {
                    // Delete/Load/Move/New/Copy/Download
                    AddEnable = true;
                    MoveEnable = true;
                    CopyEnable = true;
                    DeleteEnable = true;
                    DownloadEnable = true;
                }
                else
                {
                    // Load/Copy/Download
                    AddEnable = false;
                    MoveEnable = false;
                    CopyEnable = true;
                    DeleteEnable = false;
                    DownloadEnable = true;
                }
            }
            else if (CurrentPath.IndexOf(CameraroolPath) >= 0)
            {
                AddEnable = false;
                MoveEnable = true;
                CopyEnable = true;
                DeleteEnable = true;
                DownloadEnable = true;
            }
            //googledrive & dropbox
            else if (CurrentPath.IndexOf(googleDrivePath) >= 0 || CurrentPath.IndexOf(dropboxPath) >= 0)
            {
                // Split on '/' counts segments including the empty one before the leading slash:
                // with root "/r", "/r/Dropbox" gives 3 parts and add is off, while "/r/Dropbox/x"
                // gives 4 and add is on. A deeper root changes those counts.
                if(CurrentPath.Split(new [] { '/' }).Length == 3)
                {
                    AddEnable = false;
                }
                else
                {
                    AddEnable = true;
                }
                MoveEnable = true;
                CopyEnable = true;
                DeleteEnable = true;
                DownloadEnable = true;
            }
            else if (CurrentPath == RECENT_PATH)
            {
                AddEnable = false;
                MoveEnable = true;
                CopyEnable = true;
                DeleteEnable = true;
                DownloadEnable = true;
            }
            else
            {
                AddEnable = true;
                MoveEnable = true;
                CopyEnable = true;
                DeleteEnable = true;
                DownloadEnable = true;
            }
        }
        /// <summary>
        /// Sets actions for a focused item. null disables everything except add and hides details.
        /// In the shared and search views the item's canWrite decides, with the share root
        /// read-only; in the recent view add is off and reserved folders cannot be moved, copied or
        /// deleted. Elsewhere reserved folders at the device root allow only add and download, and
        /// every other item falls back to the path rules.
        /// </summary>
        private void updateToolbarStatus(FileItem fi)
        {
            if (fi == null)
            {
                MoveEnable = false;
                CopyEnable = false;
                DeleteEnable = false;
                DownloadEnable = false;
                DetailEnable = false;
                return;
            }
            DetailEnable = true;
            //shared
            if (this._contentMode == contentMode.SHARE || this._contentMode == contentMode.SEARCH)
            {
                //root
                if (CurrentPath == SHARE_PATH)
                {
                    AddEnable = false;
                    MoveEnable = false;
                    CopyEnable = true;
                    DeleteEnable = false;
                    DownloadEnable = true;

                }
                else if (!fi.canWrite)
                {
                    AddEnable = false;
                    MoveEnable = false;
                    CopyEnable = true;
                    DeleteEnable = false;
                    DownloadEnable = true;
                }
                else
                {
                    AddEnable = true;
                    MoveEnable = true;
                    CopyEnable = true;
                    DeleteEnable = true;
                    DownloadEnable = true;
                }
            }
            else if (this._contentMode == contentMode.RECENT)
            {
                AddEnable = false;
                if (fi.Name == "Apollo Anywhere" || fi.Name == ("Camera_Upload") || fi.Name == (Properties.Resources.more_camerarolls) || fi.Name == "Apollo Sync Folder" || fi.Name == "Google Drive" || fi.Name == "Dropbox")
                {
                    //SpecifyFolder
                    MoveEnable = false;
                    CopyEnable = false;
                    DeleteEnable = false;
                }
                else
                {
                    //RealFiles
                    MoveEnable = true;
                    CopyEnable = true;
                    DeleteEnable = true;
                }
                DownloadEnable = true;
            }
            else
            {
                if (fi.FolderPath == DeviceRootFolder)
                {
                    //不能移动src Google Drive Dropbox
                    if (fi.Name == "Apollo Anywhere" || fi.Name == ("Camera_Upload") || fi.Name == (Properties.Resources.more_camerarolls) || fi.Name == "Apollo Sync Folder" || fi.Name == "Google Drive" || fi.Name == "Dropbox")
                    {
                        AddEnable = true;
                        MoveEnable = false;
                        CopyEnable = false;
                        DeleteEnable = false;
                        DownloadEnable = true;

                        //禁止改名，删除功能
                        return;
                    }
                }
                // Add/Move/Copy/Delete/Download
                updateToolbarStatus();
            }
        }
        /// <summary>
        /// Returns a new sorted collection rather than sorting in place, so callers assign the
        /// result to the bound property; null or empty input gives a new empty collection.
        /// </summary>
        private ObservableCollection<FileItem> sortItems(ObservableCollection<FileItem> unsortedItems)
        {
            ObservableCollection<FileItem> res = new ObservableCollection<FileItem>();
            if (unsortedItems == null || unsortedItems.Count == 0)
                return res;

            List<FileItem> sortList = new List<FileItem>();
            foreach (var item in unsortedItems)
            {
                sortList.Add(item);
            }
            sortList.Sort(getCurrentSortComparer());
            foreach (var item in sortList)
                res.Add(item);

            return res;
        }

        /// <summary>
        /// Opens a path given from outside the page. Paths under /shared become shared-view paths
        /// with SHARE_PATH in front and get an owner name from the member list, falling back to
        /// memberId itself. It sets CurrentPath directly and calls the loaders, so unlike
        /// browsePath it adds nothing to the back stack.
        /// </summary>
        public void openPath(String dirPath, String memberId = "")
        {
            this.CurrentPath = dirPath;
            if (CurrentPath.StartsWith("/shared"))
            {

                String owner = String.Empty;
                // owner stays empty when memberId is empty; for modelID 2 the shared loader then
                // uses lastOwner.
                if (memberId != "")
                    owner = memberInfoManager.Instance.MembersDic.ContainsKey(memberId) ? memberInfoManager.Instance.MembersDic[memberId].Name : memberId;

                if (this.CurrentPath == "/shared")
                    this.CurrentPath = filesPageViewModel.SHARE_PATH;
                else
                    this.CurrentPath = filesPageViewModel.SHARE_PATH + this.CurrentPath;

                this.parsePathToPathList(this.CurrentPath);
                this.browseSharePath(this.CurrentPath, owner);
            }
            else
            {
                this.parsePathToPathList(dirPath);
                this.browseFolderPath(dirPath);
            }
        }

        /// <summary>
        /// Removes a row after a delete elsewhere. The path is split at its last slash, e.g.
        /// "/shared/a/b.txt" gives parent "/shared/a" and name "b.txt", and parents starting with
        /// /share get SHARE_PATH in front. Only a parent equal to CurrentPath counts; the first row
        /// with that name is removed on the dispatcher and deleted from the cache. The recent and
        /// search views are skipped.
        /// </summary>
        public void itemRemovedHandler(String path)
        {
            if (contentMode.RECENT == this.ContentMode || contentMode.SEARCH == this.ContentMode)
                return;

            int lastSplit = path.LastIndexOf('/');
            if (-1 == lastSplit)
                return;

            String strParentPath = path.Substring(0, lastSplit);
            String strName = path.Substring(lastSplit + 1);
            if (strParentPath.StartsWith("/share"))
                strParentPath = String.Format("{0}{1}", SHARE_PATH, strParentPath);

            if (this.CurrentPath != strParentPath)
                return;

            FileItem targetItem = null;
            String md5 = Utilities.getMd5tring(serverInfoManager.instance.login_email);
            if (this.CurrentPath.StartsWith(SHARE_PATH))
            {
                foreach (FileItem i in this.SharedItems)
                {
                    if (strName == i.Name)
                    {
                        targetItem = i;
                        break;
                    }
                }
                if (targetItem != null)
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        this.SharedItems.Remove(targetItem);
                    }));
            }
            else
            {
                foreach (FileItem i in this.Items)
                {
                    if (strName == i.Name)
                    {
                        targetItem = i;
                        break;
                    }
                }
                if (targetItem != null)
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        this.Items.Remove(targetItem);

                    }));
            }

            if (targetItem != null)
            {
                var list = new List<FileItem>() { targetItem };
                DBHelper.Instance.deleteItemsToDB(list, md5, targetItem.ServerUid);
            }
        }

        public void itemMovedHandler(String path)
        {

        }

        /// <summary>
        /// Marks a favorite made elsewhere, using the same parent and name matching as
        /// itemRemovedHandler, and saves the row to the cache.
        /// </summary>
        public void itemFavorited(String path)
        {
            if (contentMode.RECENT == this.ContentMode || contentMode.SEARCH == this.ContentMode)
                return;

            int lastSplit = path.LastIndexOf('/');
            if (-1 == lastSplit)
                return;

            String strParentPath = path.Substring(0, lastSplit);
            String strName = path.Substring(lastSplit + 1);
            if (strParentPath.StartsWith("/share"))
                strParentPath = String.Format("{0}{1}", SHARE_PATH, strParentPath);

            if (this.CurrentPath != strParentPath)
                return;

            FileItem targetItem = null;
            String md5 = Utilities.getMd5tring(serverInfoManager.instance.login_email);
            if (this.CurrentPath.StartsWith(SHARE_PATH))
            {
                foreach (FileItem i in this.SharedItems)
                {
                    if (strName == i.Name)
                    {
                        targetItem = i;
                        break;
                    }
                }

            }
            else
            {
                foreach (FileItem i in this.Items)
                {
                    if (strName == i.Name)
                    {
                        targetItem = i;
                        break;
                    }
                }

            }

            if (targetItem != null)
            {
                targetItem.Favorite = true;
                var list = new List<FileItem>() { targetItem };
                DBHelper.Instance.addItemsToDB(list, md5, targetItem.ServerUid);
            }
        }

        /// <summary>
        /// Clears the favorite mark with the same matching as itemFavorited and saves the row to
        /// the cache.
        /// </summary>
        public void itemUnfavorited(String path)
        {
            if (contentMode.RECENT == this.ContentMode || contentMode.SEARCH == this.ContentMode)
                return;

            int lastSplit = path.LastIndexOf('/');
            if (-1 == lastSplit)
                return;

            String strParentPath = path.Substring(0, lastSplit);
            String strName = path.Substring(lastSplit + 1);
            if (strParentPath.StartsWith("/share"))
                strParentPath = String.Format("{0}{1}", SHARE_PATH, strParentPath);

            if (this.CurrentPath != strParentPath)
                return;

            FileItem targetItem = null;
            String md5 = Utilities.getMd5tring(serverInfoManager.instance.login_email);
            if (this.CurrentPath.StartsWith(SHARE_PATH))
            {
                foreach (FileItem i in this.SharedItems)
                {
                    if (strName == i.Name)
                    {
                        targetItem = i;
                        break;
                    }
                }

            }
            else
            {
                foreach (FileItem i in this.Items)
                {
                    if (strName == i.Name)
                    {
                        targetItem = i;
                        break;
                    }
                }

            }

            if (targetItem != null)
            {
                targetItem.Favorite = false;
                var list = new List<FileItem>() { targetItem };
                DBHelper.Instance.addItemsToDB(list, md5, targetItem.ServerUid);
            }
        }

        /// <summary>
        /// Updates the shared flag of the device row whose full path equals path: shared when
        /// pathToPermissionList has the path, otherwise not. Only Items is searched.
        /// </summary>
        public void itemPermissionChangedHandler(String path)
        {
            FileItem targetItem = null;
            foreach (FileItem i in this.Items)
            {
                if ((String.Format("{0}/{1}", i.FolderPath, i.Name)) == path)
                {
                    targetItem = i;
                    break;
                }
            }

            if (targetItem != null)
            {
                if (memberSharedDataManager.Instance.pathToPermissionList.ContainsKey(path))
                {
                    targetItem.IsShared = true;
                }
                else
                {
                    targetItem.IsShared = false;
                }
            }
        }
    }
}
