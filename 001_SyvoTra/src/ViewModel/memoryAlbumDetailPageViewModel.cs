namespace SyvoTra.ViewModel
{
    /// <summary>
    /// View model of one album's contents (memoryAlbumDetailPage). The toolbar runs its commands,
    /// which raise the nav* events the page handles; the page fills photolist and the selection
    /// state.
    /// </summary>
    public class memoryAlbumDetailPageViewModel : memoryAlbumContentPageViewModelBase
    {
        #region delegate
        public event navAlbumHandler navAlbumEventHandler;
        public event navVideoHandler navVideoEventHandler;
        #endregion

        #region properties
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
        #endregion

        public memoryAlbumDetailPageViewModel()
        {
            showAddButton = true;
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
    }
}
