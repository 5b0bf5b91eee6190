using System.Collections.ObjectModel;

using SyvoTra.Helpers;
using SyvoTra.Model.baseModel;

namespace SyvoTra.ViewModel
{
    /// <summary>
    /// What the album list, photo timeline and album content pages share: the back, add, delete and
    /// download buttons, whose commands raise the nav* events the page handles, and the download
    /// list. Each page wires cmdDownloadUSBOp to its own event.
    /// </summary>
    public abstract class memoryToolbarPageViewModelBase : memoryPageViewModelBase
    {
        #region delegate
        public delegate void navVideoHandler();
        public delegate void navGoBackHandler();
        public event navGoBackHandler navGoBackEventHandler;
        public delegate void navAddHandler();
        public event navAddHandler navAddEventHandler;
        public delegate void navDelHandler();
        public event navDelHandler navDelEventHandler;
        public delegate void navDLHandler();
        public event navDLHandler navDLEventHandler;
        #endregion

        #region commands
        public RelayCommand cmdGoBack { get; set; }
        public RelayCommand cmdAdd { get; set; }
        public RelayCommand cmdDel { get; set; }
        public RelayCommand cmdDL { get; set; }
        public RelayCommand cmdDownloadUSBOp { get; set; }
        #endregion

        #region properties
        public ObservableCollection<OPItem> downloadlist
        {
            get { return MemoryObject.downloadlist; }
        }
        #endregion

        protected memoryToolbarPageViewModelBase()
        {
            cmdGoBack = new RelayCommand(o => { if (navGoBackEventHandler != null) navGoBackEventHandler(); });
            cmdAdd = new RelayCommand(o => { if (navAddEventHandler != null) navAddEventHandler(); });
            cmdDel = new RelayCommand(o => { if (navDelEventHandler != null) navDelEventHandler(); });
            cmdDL = new RelayCommand(o => { if (navDLEventHandler != null) navDLEventHandler(); });
        }
    }
}
