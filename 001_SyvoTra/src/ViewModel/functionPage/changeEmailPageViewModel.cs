using SyvoTra.Helpers;
using System.ComponentModel;

namespace SyvoTra.ViewModel.functionPage
{
    /// <summary>
    /// Page model of the new e-mail page; the page itself checks the two entries and sends the
    /// code, this model only carries the back button.
    /// </summary>
    public class changeEmailPageViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        public delegate void navBackHandler();
        public event navBackHandler navBackEventHandler;

        public RelayCommand cmdNavBack { get; set; }

        public changeEmailPageViewModel()
        {
            cmdNavBack = new RelayCommand(navBack);
        }

        private void navBack(object obj)
        {
            navBackEventHandler?.Invoke();
        }
    }
}
