using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;

using SyvoTra.Helpers;
using SyvoTra.Model;
using SyvoTra.Model.baseModel;
using SyvoTra.Module.USBMgr;

namespace SyvoTra.ViewModel
{
    /// <summary>
    /// View model of the album list (memoryAlbumPage). The toolbar and the tiles run its commands,
    /// which raise the nav* events the page handles; the page fills albumlist and the selection
    /// state.
    /// </summary>
    public class memoryAlbumPageViewModel : memoryToolbarPageViewModelBase
    {
        #region delegate
        public event navVideoHandler navVideosEventHandler;
        public delegate void navPhotosHandler();
        public event navPhotosHandler navPhotosEventHandler;
        public delegate void navPeopleHandler();
        public event navPeopleHandler navPeopleEventHandler;
        public delegate void navFavoriteHandler();
        public event navFavoriteHandler navFavoriteEventHandler;
        public delegate void navPlaceHandler();
        public event navPlaceHandler navPlaceEventHandler;
        public delegate void navDownloadToUSBHandler();
        public event navDownloadToUSBHandler navDownloadToUSBEventHandler;
        #endregion

        #region commands
        public RelayCommand cmdPhoto { get; set; }
        public RelayCommand cmdVideo { get; set; }
        public RelayCommand cmdPeople { get; set; }
        public RelayCommand cmdFavorite { get; set; }
        public RelayCommand cmdPlace { get; set; }
        #endregion

        #region properties
        private ObservableCollection<AlbumItem> _albumlist;
        public ObservableCollection<AlbumItem> albumlist
        {
            get { return _albumlist; }
            set
            {
                _albumlist = value;
                RaisePropertyChanged("albumlist");
            }
        }

        public FileInfoItem ActiveItem { get; set; }

        private AlbumItem _activeAlbumItem;
        public AlbumItem ActiveAlbumItem
        {
            get { return _activeAlbumItem; }
            set
            {
                _activeAlbumItem = value;
                RaisePropertyChanged("ActiveAlbumItem");
            }
        }

        /// <summary>
        /// The info panel (visInfoPage) follows this flag.
        /// </summary>
        private bool _isShowInfo = false;
        public bool isShowInfo
        {
            get { return _isShowInfo; }
            set
            {
                _isShowInfo = value;
                RaisePropertyChanged("visInfoPage");
            }
        }

        public Visibility visInfoPage
        {
            get { return _isShowInfo ? Visibility.Visible : Visibility.Collapsed; }
        }

        /// <summary>
        /// The info, comment and share menu entries all open the info panel, so the comment panel
        /// stays closed.
        /// </summary>
        public Visibility visCommentPage
        {
            get { return Visibility.Collapsed; }
        }

        public Visibility visAlbum
        {
            get { return Visibility.Visible; }
        }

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

        private bool _enableDelete = false;
        public bool EnableDelete
        {
            get { return _enableDelete; }
            set
            {
                _enableDelete = value;
                RaisePropertyChanged("EnableDelete");
            }
        }

        /// <summary>
        /// Set by the page: exactly one album is selected and the signed-in user owns it.
        /// </summary>
        public bool selfAlbum { get; set; }

        private int _selectCount = 0;
        public int selectCount
        {
            get { return _selectCount; }
            set
            {
                _selectCount = value;
                RaisePropertyChanged("selectCount");
                RaisePropertyChanged("USBUploadEnable");
            }
        }

        public bool renameEnable
        {
            get { return selfAlbum; }
        }

        public bool shareEnable
        {
            get { return selfAlbum; }
        }

        /// <summary>
        /// Downloading to the box's USB drive needs a selection and a drive on the box.
        /// </summary>
        public bool USBUploadEnable
        {
            get { return _selectCount > 0 && USBMgr.instance.HasUSBDevice; }
        }

        /// <summary>
        /// The members the active album is shared to, as sharedAlbumManager last read them, ending
        /// with the Modify entry of the edit button; an album nobody shares yet has that entry only.
        /// </summary>
        public List<albumPermissionItem> PermissionList
        {
            get
            {
                if (_activeAlbumItem == null)
                    return null;
                if (!sharedAlbumManager.Instance.albumIdToSharedAlbumDic.ContainsKey(_activeAlbumItem.Aid))
                    return new List<albumPermissionItem>() { new albumPermissionItem() { Type = albumPermissionItem.ItemType.Modify, ServerUid = serverInfoManager.instance.activeUID, AlbumId = _activeAlbumItem.Aid, AlbumName = _activeAlbumItem.Name } };
                return sharedAlbumManager.Instance.albumIdToSharedAlbumDic[_activeAlbumItem.Aid].PermissionList;
            }
        }

        private double _zoom = 50;
        public double zoom
        {
            get { return _zoom; }
            set
            {
                _zoom = value;
                RaisePropertyChanged("zoom");
            }
        }
        #endregion

        public memoryAlbumPageViewModel()
        {
            cmdDownloadUSBOp = new RelayCommand(o => { if (navDownloadToUSBEventHandler != null) navDownloadToUSBEventHandler(); });
            cmdPhoto = new RelayCommand(o => { if (navPhotosEventHandler != null) navPhotosEventHandler(); });
            cmdVideo = new RelayCommand(o => { if (navVideosEventHandler != null) navVideosEventHandler(); });
            cmdPeople = new RelayCommand(o => { if (navPeopleEventHandler != null) navPeopleEventHandler(); });
            cmdFavorite = new RelayCommand(o => { if (navFavoriteEventHandler != null) navFavoriteEventHandler(); });
            cmdPlace = new RelayCommand(o => { if (navPlaceEventHandler != null) navPlaceEventHandler(); });
            sharedAlbumManager.Instance.DataUpdatedEventHandler += () => RaisePropertyChanged("PermissionList");
        }

        /// <summary>
        /// Reads the album shares again after the permission editor closed; PermissionList follows
        /// when the box has answered.
        /// </summary>
        public void updatePermission()
        {
            sharedAlbumManager.Instance.updateData();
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
