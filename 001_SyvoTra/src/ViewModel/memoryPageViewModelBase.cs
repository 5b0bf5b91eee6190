using System.ComponentModel;

using SyvoTra.Helpers;

namespace SyvoTra.ViewModel
{
    /// <summary>
    /// What the memories view models share: change notification and the Add button, whose command
    /// raises navAddEventHandler for the page to handle.
    /// </summary>
    public abstract class memoryPageViewModelBase : INotifyPropertyChanged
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
        public delegate void navAddHandler();
        public event navAddHandler navAddEventHandler;
        #endregion

        #region commands
        public RelayCommand cmdAdd { get; set; }
        #endregion

        protected memoryPageViewModelBase()
        {
            cmdAdd = new RelayCommand(o => { if (navAddEventHandler != null) navAddEventHandler(); });
        }
    }
}
