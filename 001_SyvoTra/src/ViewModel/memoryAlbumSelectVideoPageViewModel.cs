using System.Collections.ObjectModel;

using SyvoTra.Helpers;
using SyvoTra.Model.baseModel;

namespace SyvoTra.ViewModel
{
    /// <summary>
    /// View model of the video picker of an album (memoryAlbumSelectVideoPage). The buttons run
    /// its commands, which raise the nav* events the page handles; the page fills videolist.
    /// </summary>
    public class memoryAlbumSelectVideoPageViewModel : memorySelectPageViewModelBase
    {
        #region delegate
        public event navHandler navPhotoEventHandler;
        #endregion

        #region commands
        public RelayCommand cmdPhoto { get; set; }
        #endregion

        private ObservableCollection<VideoItem> _videolist;
        public ObservableCollection<VideoItem> videolist
        {
            get { return _videolist; }
            set
            {
                _videolist = value;
                RaisePropertyChanged("videolist");
            }
        }

        public memoryAlbumSelectVideoPageViewModel()
        {
            cmdPhoto = new RelayCommand(o => { if (navPhotoEventHandler != null) navPhotoEventHandler(); });
        }
    }
}
