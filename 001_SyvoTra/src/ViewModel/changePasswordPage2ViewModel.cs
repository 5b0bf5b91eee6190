/*
 * Exposes two commands for a page of the change-password flow and turns each into a parameterless
 * event: cmdCancel raises navCancelEventHandler and cmdPrevPage raises navBackEventHandler. The
 * view model does no other work, so the subscriber decides where to navigate. A command with no
 * subscriber does nothing, because each raise uses a null-conditional invoke.
 */
using SyvoTra.Helpers;
using System.ComponentModel;

namespace SyvoTra.ViewModel
{
    public class changePasswordPage2ViewModel : INotifyPropertyChanged
    {

        #region INotifyPropertyChanged Implementation
        public event PropertyChangedEventHandler PropertyChanged;
        private void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        public delegate void navCancelHandler();
        public delegate void navBackHandler();
        public event navCancelHandler navCancelEventHandler;
        public event navBackHandler navBackEventHandler;

        public RelayCommand cmdPrevPage { get; set; }
        public RelayCommand cmdCancel { get; set; }

        public changePasswordPage2ViewModel()
        {
            cmdCancel = new RelayCommand(Cancel);
            cmdPrevPage = new RelayCommand(navBack);
        }

        private void Cancel(object obj)
        {
            navCancelEventHandler?.Invoke();
        }


        private void navBack(object obj)
        {
            navBackEventHandler?.Invoke();
        }

    }

}
