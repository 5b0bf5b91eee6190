using System.Collections.Generic;
using System.Collections.ObjectModel;

using SyvoTra.Helpers;
using SyvoTra.Model;
using SyvoTra.Model.baseModel;
using SyvoTra.Module.MemoryMgr;
using SyvoTra.Module.USBMgr;

namespace SyvoTra.ViewModel
{
    /// <summary>
    /// View model of the photo timeline (memoryPhotoPage). The page hands it the photos as read
    /// (photolist set); the grid gets them in the sort mode of the MemoryObject flags (photolist
    /// get). The toolbar runs its commands, which raise the nav* events the page handles.
    /// </summary>
    public class memoryPhotoPageViewModel : memoryPhotoListPageViewModelBase
    {
        #region delegate
        public event navAlbumHandler navAlbumEventHandler;
        public event navVideoHandler navVideoEventHandler;
        public delegate void navDLUSBHandler();
        public event navDLUSBHandler navDLUSBEventHandler;
        #endregion

        #region commands
        public RelayCommand cmdAlbum { get; set; }
        public RelayCommand cmdVideo { get; set; }
        #endregion

        #region properties
        /// <summary>
        /// The photos as the page read them, before sorting and grouping.
        /// </summary>
        public ObservableCollection<PhotoItem> _photolistsrc;

        private ObservableCollection<PhotoItem> _photolist;
        public ObservableCollection<PhotoItem> photolist
        {
            get { return _photolist; }
            set
            {
                _photolistsrc = value;
                _photolist = MemoryMgrUtil.getGUIPhotoList(value);
                RaisePropertyChanged("photolist");
            }
        }

        private FileInfoItem _activeItem;
        public FileInfoItem ActiveItem
        {
            get { return _activeItem; }
            set
            {
                _activeItem = value;
                RaisePropertyChanged("PermissionList");
            }
        }

        /// <summary>
        /// The members the active photo's folder is shared to, as memberSharedDataManager last
        /// read them.
        /// </summary>
        public List<folderPermissionItem> PermissionList
        {
            get
            {
                if (_activeItem == null || !memberSharedDataManager.Instance.pathToPermissionList.ContainsKey(_activeItem.Folder))
                    return null;
                return memberSharedDataManager.Instance.pathToPermissionList[_activeItem.Folder];
            }
        }

        /// <summary>
        /// Exactly one photo is selected.
        /// </summary>
        private bool _enableViewBtn = false;
        public bool EnableViewBtn
        {
            get { return _enableViewBtn; }
            set
            {
                _enableViewBtn = value;
                RaisePropertyChanged("EnableViewBtn");
            }
        }

        /// <summary>
        /// At least one photo is selected.
        /// </summary>
        private bool _enableFunBtn = false;
        public bool EnableFunBtn
        {
            get { return _enableFunBtn; }
            set
            {
                _enableFunBtn = value;
                RaisePropertyChanged("EnableFunBtn");
            }
        }

        /// <summary>
        /// Every selected photo may be changed.
        /// </summary>
        private bool _permissionEnable = false;
        public bool permissionEnable
        {
            get { return _permissionEnable; }
            set { _permissionEnable = value; }
        }

        /// <summary>
        /// Delete needs a selection that may be changed. Setting it false (page load) stands for
        /// no such selection until the next click.
        /// </summary>
        public bool DeleteEnable
        {
            get { return _enableFunBtn && _permissionEnable; }
            set
            {
                _permissionEnable = value;
                RaisePropertyChanged("DeleteEnable");
            }
        }

        /// <summary>
        /// Albums are made on model 2 boxes only.
        /// </summary>
        public bool addAlbumEnable
        {
            get
            {
                if (serverInfoManager.instance.ActiveServer == null)
                    return false;
                return _enableFunBtn && serverInfoManager.instance.ActiveServer.modelID == 2;
            }
        }

        public bool renameEnable
        {
            get { return _enableViewBtn && _permissionEnable; }
        }

        public bool shareEnable
        {
            get { return _enableViewBtn; }
        }

        public bool USBUploadEnable
        {
            get { return _enableFunBtn && USBMgr.instance.HasUSBDevice; }
        }

        /// <summary>
        /// The media viewer changed a photo: the page reads the list again when it comes back.
        /// </summary>
        public bool isViewerChanged { get; set; }
        #endregion

        public memoryPhotoPageViewModel()
        {
            cmdDownloadUSBOp = new RelayCommand(o => { if (navDLUSBEventHandler != null) navDLUSBEventHandler(); });
            cmdAlbum = new RelayCommand(o => { if (navAlbumEventHandler != null) navAlbumEventHandler(); });
            cmdVideo = new RelayCommand(o => { if (navVideoEventHandler != null) navVideoEventHandler(); });
            memberSharedDataManager.Instance.DataUpdatedEventHandler += () => RaisePropertyChanged("PermissionList");
        }

        /// <summary>
        /// Reads the shares again after the permission editor closed; PermissionList follows when
        /// the box has answered.
        /// </summary>
        public void updatePermission()
        {
            if (serverInfoManager.instance.ActiveServer == null)
                return;
            memberSharedDataManager.Instance.updateData(serverInfoManager.instance.ActiveServer.uuid);
        }

        private void updateUSBstatus()
        {
            RaisePropertyChanged("USBUploadEnable");
        }

        /// <summary>
        /// Calls come in pairs, from the page's Loaded and Unloaded.
        /// </summary>
        public void USBEvent(bool enable)
        {
            if (enable)
            {
                USBMgr.instance.USBChangedEventHandler += new USBMgr.USBChangedEvent(updateUSBstatus);
                USBMgr.instance.updateUSBstatus();
                USBMgr.instance.setUpdater(true);
            }
            else
            {
                USBMgr.instance.USBChangedEventHandler -= new USBMgr.USBChangedEvent(updateUSBstatus);
                USBMgr.instance.setUpdater(false);
            }
        }
    }
}
