using System.Collections.ObjectModel;
using System.ComponentModel;

using SyvoTra.Helpers;
using SyvoTra.Model.baseModel;

namespace SyvoTra.ViewModel
{
    /// <summary>
    /// View model of the video picker of an album (memoryAlbumSelectVideoPage). The buttons run
    /// its commands, which raise the nav* events the page handles; the page fills videolist.
    /// </summary>
    public class memoryAlbumSelectVideoPageViewModel : INotifyPropertyChanged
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
        public event navHandler navPhotoEventHandler;
        public event navHandler navAddEventHandler;
        public event navHandler navCancelEventHandler;
        #endregion

        #region commands
        public RelayCommand cmdPhoto { get; set; }
        public RelayCommand cmdAdd { get; set; }
        public RelayCommand cmdCancel { get; set; }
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

        /// <summary>
        /// Videos picked on this page (set by the page).
        /// </summary>
        public int _total_select_num = 0;
        public int total_select_num
        {
            get { return _total_select_num; }
        }

        public memoryAlbumSelectVideoPageViewModel()
        {
            cmdPhoto = new RelayCommand(o => { if (navPhotoEventHandler != null) navPhotoEventHandler(); });
            cmdAdd = new RelayCommand(o => { if (navAddEventHandler != null) navAddEventHandler(); });
            cmdCancel = new RelayCommand(o => { if (navCancelEventHandler != null) navCancelEventHandler(); });
        }
    }
}
