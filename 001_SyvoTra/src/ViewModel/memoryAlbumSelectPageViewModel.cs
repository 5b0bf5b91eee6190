using System.Collections.ObjectModel;

using SyvoTra.Helpers;
using SyvoTra.Model.baseModel;

namespace SyvoTra.ViewModel
{
    /// <summary>
    /// View model of the photo picker of an album (memoryAlbumSelectPage). The buttons run its
    /// commands, which raise the nav* events the page handles; the page fills photolist.
    /// </summary>
    public class memoryAlbumSelectPageViewModel : memorySelectPageViewModelBase
    {
        #region delegate
        public event navHandler navVideoEventHandler;
        #endregion

        #region commands
        public RelayCommand cmdVideo { get; set; }
        #endregion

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

        public memoryAlbumSelectPageViewModel()
        {
            cmdVideo = new RelayCommand(o => { if (navVideoEventHandler != null) navVideoEventHandler(); });
        }
    }
}
