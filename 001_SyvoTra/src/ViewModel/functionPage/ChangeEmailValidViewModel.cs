using SyvoTra.Helpers;
using System.ComponentModel;

namespace SyvoTra.ViewModel.functionPage
{
    /// <summary>
    /// Page model of the e-mail code page; the page checks the code and changes the e-mail, this
    /// model carries the back and cancel buttons.
    /// </summary>
    public class ChangeEmailValidViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        public delegate void navCancelHandler();
        public event navCancelHandler navCancelEventHandler;
        public delegate void navBackHandler();
        public event navBackHandler navBackEventHandler;

        public RelayCommand cmdNavBack { get; set; }
        public RelayCommand cmdCancel { get; set; }

        public ChangeEmailValidViewModel()
        {
            cmdNavBack = new RelayCommand(navBack);
            cmdCancel = new RelayCommand(Cancel);
        }

        private void navBack(object obj)
        {
            navBackEventHandler?.Invoke();
        }

        private void Cancel(object obj)
        {
            navCancelEventHandler?.Invoke();
        }
    }
}
