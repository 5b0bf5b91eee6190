/*
 * Exposes two commands for a profile image page, Add and Cancel. Each command does nothing except
 * raise its matching parameterless navigation event, so that a subscriber can switch pages.
 */
using SyvoTra.Helpers;
using System.ComponentModel;

namespace SyvoTra.ViewModel
{
    public class profileImagePageViewModel : vmColleague, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }


        #region Commands
        public RelayCommand cmdAdd { get; set; }
        public RelayCommand cmdCancel { get; set; }
        #endregion

        #region Events
        public delegate void navCancelHandler();
        public event navCancelHandler navCancelEventHandler;
        public delegate void navAddHandler();
        public event navAddHandler navAddeEventHandler;
        #endregion

        /// <summary>
        /// Binds each command to its handler; neither handler uses the command parameter.
        /// </summary>
        public profileImagePageViewModel()
        {
            cmdAdd = new RelayCommand(Add);
            cmdCancel = new RelayCommand(Cancel);

        }

        private void Cancel(object obj)
        {
            // With no subscriber attached, the command silently does nothing.
            if (navCancelEventHandler != null) navCancelEventHandler();
        }

        private void PrevPage(object obj)
        {

        }

        /// <summary>
        /// Same pattern as Cancel, but raises navAddeEventHandler.
        /// </summary>
        private void Add(object obj)
        {
            if (navAddeEventHandler != null) navAddeEventHandler();
        }
    }
}
