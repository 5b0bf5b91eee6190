using SyvoTra.Helpers;

namespace SyvoTra.ViewModel
{
    /// <summary>
    /// View model of a smart album (memorySmartAlbumPage): its photos under the slideshow. The
    /// toolbar runs its commands, which raise the nav* events the page handles.
    /// </summary>
    public class memorySmartAlbumPageViewModel : memoryAlbumContentPageViewModelBase
    {
        #region delegate
        public event navAlbumHandler navAlbumEventHandler;
        public event navVideoHandler navVideoEventHandler;
        #endregion

        #region commands
        public RelayCommand cmdVideo { get; set; }
        #endregion

        #region properties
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

        private bool _isFullScreen = false;
        #endregion

        public memorySmartAlbumPageViewModel()
        {
            cmdVideo = new RelayCommand(o => { if (navVideoEventHandler != null) navVideoEventHandler(); });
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
    }
}
