using SyvoTra.Helpers;

namespace SyvoTra.ViewModel
{
    /// <summary>
    /// What the photo and video pickers of an album share: the Add and Cancel buttons, whose
    /// commands raise the nav* events the page handles, and the count of items picked.
    /// </summary>
    public abstract class memorySelectPageViewModelBase : memoryPageViewModelBase
    {
        #region delegate
        public delegate void navHandler();
        public event navHandler navAddEventHandler;
        public event navHandler navCancelEventHandler;
        #endregion

        #region commands
        public RelayCommand cmdAdd { get; set; }
        public RelayCommand cmdCancel { get; set; }
        #endregion

        /// <summary>
        /// Items picked on this page (set by the page).
        /// </summary>
        public int _total_select_num = 0;
        public int total_select_num
        {
            get { return _total_select_num; }
        }

        protected memorySelectPageViewModelBase()
        {
            cmdAdd = new RelayCommand(o => { if (navAddEventHandler != null) navAddEventHandler(); });
            cmdCancel = new RelayCommand(o => { if (navCancelEventHandler != null) navCancelEventHandler(); });
        }
    }
}
