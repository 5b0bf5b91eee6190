using System.Collections.ObjectModel;
using System.ComponentModel;

using SyvoTra.Helpers;
using SyvoTra.Model.baseModel;

namespace SyvoTra.ViewModel
{
    /// <summary>
    /// View model of the photo picker of an album (memoryAlbumSelectPage). The buttons run its
    /// commands, which raise the nav* events the page handles; the page fills photolist.
    /// </summary>
    public class memoryAlbumSelectPageViewModel : INotifyPropertyChanged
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
        public event navHandler navVideoEventHandler;
        public event navHandler navAddEventHandler;
        public event navHandler navCancelEventHandler;
        #endregion

        #region commands
        public RelayCommand cmdVideo { get; set; }
        public RelayCommand cmdAdd { get; set; }
        public RelayCommand cmdCancel { get; set; }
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

        /// <summary>
        /// Photos picked on this page (set by the page).
        /// </summary>
        public int _total_select_num = 0;
        public int total_select_num
        {
            get { return _total_select_num; }
        }

        public memoryAlbumSelectPageViewModel()
        {
            cmdVideo = new RelayCommand(o => { if (navVideoEventHandler != null) navVideoEventHandler(); });
            cmdAdd = new RelayCommand(o => { if (navAddEventHandler != null) navAddEventHandler(); });
            cmdCancel = new RelayCommand(o => { if (navCancelEventHandler != null) navCancelEventHandler(); });
        }
    }
}
