using System.Collections.ObjectModel;
using System.ComponentModel;

using SyvoTra.Helpers;
using SyvoTra.Model.baseModel;

namespace SyvoTra.ViewModel
{
    /// <summary>
    /// View model of a smart album (memorySmartAlbumPage): its photos under the slideshow. The
    /// toolbar runs its commands, which raise the nav* events the page handles.
    /// </summary>
    public class memorySmartAlbumPageViewModel : INotifyPropertyChanged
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
        public delegate void navAlbumHandler();
        public event navAlbumHandler navAlbumEventHandler;
        public delegate void navVideoHandler();
        public event navVideoHandler navVideoEventHandler;
        public delegate void navGoBackHandler();
        public event navGoBackHandler navGoBackEventHandler;
        public delegate void navDelHandler();
        public event navDelHandler navDelEventHandler;
        public delegate void navDelALBMHandler();
        public event navDelALBMHandler navDelALBMEventHandler;
        public delegate void navAddHandler();
        public event navAddHandler navAddEventHandler;
        public delegate void navDLHandler();
        public event navDLHandler navDLEventHandler;
        public delegate void navDLToUSBHandler();
        public event navDLToUSBHandler navDLToUSBEventHandler;
        #endregion

        #region commands
        public RelayCommand cmdGoBack { get; set; }
        public RelayCommand cmdVideo { get; set; }
        public RelayCommand cmdAdd { get; set; }
        public RelayCommand cmdDel { get; set; }
        public RelayCommand cmdDelALBM { get; set; }
        public RelayCommand cmdDL { get; set; }
        public RelayCommand cmdDownloadUSBOp { get; set; }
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
        /// Info needs exactly one photo (set by the page); not while the slideshow fills the
        /// screen.
        /// </summary>
        private bool _enableInfoBtn = false;
        public bool EnableInfoBtn
        {
            get { return _enableInfoBtn && !_isFullScreen; }
            set
            {
                _enableInfoBtn = value;
                RaisePropertyChanged("EnableInfoBtn");
            }
        }

        private bool _enableDL = false;
        public bool EnableDL
        {
            get { return _enableDL; }
            set
            {
                _enableDL = value;
                RaisePropertyChanged("EnableDL");
            }
        }

        /// <summary>
        /// The box has a slideshow ready to be made again.
        /// </summary>
        private bool _refreshSlideEnable = false;
        public bool RefreshSlideEnable
        {
            get { return _refreshSlideEnable; }
            set
            {
                _refreshSlideEnable = value;
                RaisePropertyChanged("RefreshSlideEnable");
            }
        }

        public ObservableCollection<OPItem> downloadlist
        {
            get { return MemoryObject.downloadlist; }
        }

        private bool _isFullScreen = false;
        #endregion

        public memorySmartAlbumPageViewModel()
        {
            cmdGoBack = new RelayCommand(o => { if (navGoBackEventHandler != null) navGoBackEventHandler(); });
            cmdVideo = new RelayCommand(o => { if (navVideoEventHandler != null) navVideoEventHandler(); });
            cmdAdd = new RelayCommand(o => { if (navAddEventHandler != null) navAddEventHandler(); });
            cmdDel = new RelayCommand(o => { if (navDelEventHandler != null) navDelEventHandler(); });
            cmdDelALBM = new RelayCommand(o => { if (navDelALBMEventHandler != null) navDelALBMEventHandler(); });
            cmdDL = new RelayCommand(o => { if (navDLEventHandler != null) navDLEventHandler(); });
            cmdDownloadUSBOp = new RelayCommand(o => { if (navDLToUSBEventHandler != null) navDLToUSBEventHandler(); });
        }

        /// <summary>
        /// The status bar after the selection changed to count photos (the page sets EnableInfoBtn
        /// and EnableDL from it too).
        /// </summary>
        public void updateToolBarStatus(int count)
        {
            selectCount = count;
        }

        public void fullScreen(bool isFull)
        {
            _isFullScreen = isFull;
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
