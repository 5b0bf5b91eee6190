namespace SyvoTra.ViewModel
{
    /// <summary>
    /// What the pages showing photos share (timeline, album contents, smart album): the info panel
    /// flag and the count of selected photos.
    /// </summary>
    public abstract class memoryPhotoListPageViewModelBase : memoryToolbarPageViewModelBase
    {
        #region delegate
        public delegate void navAlbumHandler();
        #endregion

        #region properties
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
        #endregion
    }
}
