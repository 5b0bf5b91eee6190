using System.Collections.ObjectModel;

using SyvoTra.Helpers;
using SyvoTra.Model.baseModel;

namespace SyvoTra.ViewModel
{
    /// <summary>
    /// View model of the people page (face albums). The buttons run its commands, which raise the
    /// nav* events the page handles; the page fills albumlist.
    /// </summary>
    public class memoryPeoplePageViewModel : memoryPageViewModelBase
    {
        #region delegate
        public delegate void navVideoHandler();
        public event navVideoHandler navVideosEventHandler;
        public delegate void navPhotosHandler();
        public event navPhotosHandler navPhotosEventHandler;
        public delegate void navGoBackHandler();
        public event navGoBackHandler navGoBackEventHandler;
        public delegate void navMergeHandler();
        public event navMergeHandler navMergeEventHandler;
        public delegate void navHideHandler();
        public event navHideHandler navHideEventHandler;
        public delegate void navCancelHandler();
        public event navCancelHandler navCancelEventHandler;
        public delegate void navAddHandler();
        public event navAddHandler navAddEventHandler;
        #endregion

        #region commands
        public RelayCommand cmdGoBack { get; set; }
        public RelayCommand cmdMerge { get; set; }
        public RelayCommand cmdHide { get; set; }
        public RelayCommand cmdCancel { get; set; }
        public RelayCommand cmdAdd { get; set; }
        #endregion

        private ObservableCollection<AlbumItem> _albumlist;
        public ObservableCollection<AlbumItem> albumlist
        {
            get { return _albumlist; }
            set
            {
                _albumlist = value;
                RaisePropertyChanged("albumlist");
            }
        }

        public memoryPeoplePageViewModel()
        {
            cmdGoBack = new RelayCommand(o => { if (navGoBackEventHandler != null) navGoBackEventHandler(); });
            cmdMerge = new RelayCommand(o => { if (navMergeEventHandler != null) navMergeEventHandler(); });
            cmdHide = new RelayCommand(o => { if (navHideEventHandler != null) navHideEventHandler(); });
            cmdCancel = new RelayCommand(o => { if (navCancelEventHandler != null) navCancelEventHandler(); });
            cmdAdd = new RelayCommand(o => { if (navAddEventHandler != null) navAddEventHandler(); });
        }
    }
}
