using System.Collections.ObjectModel;
using System.ComponentModel;

using SyvoTra.Helpers;
using SyvoTra.Model.baseModel;

namespace SyvoTra.ViewModel
{
    /// <summary>
    /// View model of one album's contents (memoryAlbumDetailPage). The toolbar runs its commands,
    /// which raise the nav* events the page handles; the page fills photolist and the selection
    /// state.
    /// </summary>
    public class memoryAlbumDetailPageViewModel : INotifyPropertyChanged
    {
        #region events
        public event PropertyChangedEventHandler PropertyChanged;
        public void RaisePropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion events

        #region delegate
        public delegate void navHandler();
        public event navHandler navAlbumEventHandler;
        public event navHandler navVideoEventHandler;
        public event navHandler navGoBackEventHandler;
        public event navHandler navDelEventHandler;
        public event navHandler navDelALBMEventHandler;
        public event navHandler navAddEventHandler;
        public event navHandler navDLEventHandler;
        public event navHandler navDLToUSBEventHandler;
        #endregion

        #region commands
        public RelayCommand cmdGoBack { get; set; }
        public RelayCommand cmdDL { get; set; }
        public RelayCommand cmdDownloadUSBOp { get; set; }
        public RelayCommand cmdDel { get; set; }
        public RelayCommand cmdDelALBM { get; set; }
        public RelayCommand cmdAdd { get; set; }
        #endregion

        #region properties
        private string _albumname = "";
        public string albumname
        {
            get { return _albumname; }
            set
            {
                _albumname = value;
                RaisePropertyChanged("albumname");
            }
        }

        public AlbumItem ActiveAlbumItem { get; set; }

        public FileInfoItem ActiveItem { get; set; }

        private ObservableCollection<PhotoItem> _photolist;
        public ObservableCollection<PhotoItem> photolist
        {
            get { return _photolist; }
            set
            {
                _photolist = value;
                RaisePropertyChanged("photolist");
            }
        }

        private bool _isShowInfo = false;
        public bool isShowInfo
        {
            get { return _isShowInfo; }
            set
            {
                _isShowInfo = value;
                RaisePropertyChanged("isShowInfo");
            }
        }

        private int _selectCount = 0;
        public int selectCount
        {
            get { return _selectCount; }
            set
            {
                _selectCount = value;
                RaisePropertyChanged("selectCount");
            }
        }

        /// <summary>
        /// Every selected photo may be changed (set by the page).
        /// </summary>
        private bool _permissionEnable = true;
        public bool permissionEnable
        {
            get { return _permissionEnable; }
            set
            {
                _permissionEnable = value;
                RaisePropertyChanged("permissionEnable");
            }
        }

        private bool _enableFunBtn = false;
        public bool EnableFunBtn
        {
            get { return _enableFunBtn; }
        }

        private bool _enableInfoBtn = false;
        public bool EnableInfoBtn
        {
            get { return _enableInfoBtn; }
        }

        public bool showAddButton { get; set; }

        /// <summary>
        /// The page was opened from the people or places page: Add puts the selection into an album
        /// instead of picking photos for this one.
        /// </summary>
        public bool selectForModify { get; set; }

        public ObservableCollection<OPItem> downloadlist
        {
            get { return MemoryObject.downloadlist; }
        }
        #endregion

        public memoryAlbumDetailPageViewModel()
        {
            showAddButton = true;
            cmdGoBack = new RelayCommand(o => { if (navGoBackEventHandler != null) navGoBackEventHandler(); });
            cmdDL = new RelayCommand(o => { if (navDLEventHandler != null) navDLEventHandler(); });
            cmdDownloadUSBOp = new RelayCommand(o => { if (navDLToUSBEventHandler != null) navDLToUSBEventHandler(); });
            cmdDel = new RelayCommand(o => { if (navDelEventHandler != null) navDelEventHandler(); });
            cmdDelALBM = new RelayCommand(o => { if (navDelALBMEventHandler != null) navDelALBMEventHandler(); });
            cmdAdd = new RelayCommand(o => { if (navAddEventHandler != null) navAddEventHandler(); });
        }

        /// <summary>
        /// The toolbar after the selection changed to count photos: the functions need one, the
        /// info panel exactly one.
        /// </summary>
        public void updateGUIStatus(int count)
        {
            _enableFunBtn = count > 0;
            _enableInfoBtn = count == 1;
            RaisePropertyChanged("EnableFunBtn");
            RaisePropertyChanged("EnableInfoBtn");
        }

        /// <summary>
        /// The active photo was renamed: its tile and the info panel show the new name.
        /// </summary>
        public void UpdateItem()
        {
            if (ActiveItem == null)
                return;
            CategoryItem item = ActiveItem.obj as CategoryItem;
            if (item != null)
            {
                item.RaisePropertyChanged("Name");
                item.RaisePropertyChanged("ImagePath");
                ActiveItem.Path = item.Path;
                ActiveItem.Name = item.Name;
            }
            RaisePropertyChanged("ActiveItem");
        }
    }
}
