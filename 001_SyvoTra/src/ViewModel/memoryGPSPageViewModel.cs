using SyvoTra.Helpers;

namespace SyvoTra.ViewModel
{
    /// <summary>
    /// View model of the places page (albums on a map): the back button.
    /// </summary>
    public class memoryGPSPageViewModel : memoryPageViewModelBase
    {
        public delegate void navGoBackHandler();
        public event navGoBackHandler navGoBackEventHandler;

        public RelayCommand cmdGoBack { get; set; }

        public memoryGPSPageViewModel()
        {
            cmdGoBack = new RelayCommand(o => { if (navGoBackEventHandler != null) navGoBackEventHandler(); });
        }
    }
}
