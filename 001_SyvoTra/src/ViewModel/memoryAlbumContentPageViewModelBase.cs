using System.Collections.ObjectModel;

using SyvoTra.Helpers;
using SyvoTra.Model.baseModel;

namespace SyvoTra.ViewModel
{
    /// <summary>
    /// What the contents of an album and of a smart album share: the album shown, its photos, the
    /// delete-album and download-to-USB buttons, whose commands raise the nav* events the page
    /// handles.
    /// </summary>
    public abstract class memoryAlbumContentPageViewModelBase : memoryPhotoListPageViewModelBase
    {
        #region delegate
        public delegate void navDelALBMHandler();
        public event navDelALBMHandler navDelALBMEventHandler;
        public delegate void navDLToUSBHandler();
        public event navDLToUSBHandler navDLToUSBEventHandler;
        #endregion

        #region commands
        public RelayCommand cmdDelALBM { get; set; }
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
        #endregion

        protected memoryAlbumContentPageViewModelBase()
        {
            cmdDelALBM = new RelayCommand(o => { if (navDelALBMEventHandler != null) navDelALBMEventHandler(); });
            cmdDownloadUSBOp = new RelayCommand(o => { if (navDLToUSBEventHandler != null) navDLToUSBEventHandler(); });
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
