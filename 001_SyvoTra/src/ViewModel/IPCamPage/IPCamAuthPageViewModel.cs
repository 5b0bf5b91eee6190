using SyvoTra.Helpers;
using System.ComponentModel;

namespace SyvoTra.ViewModel.IPCamPage
{
    /// <summary>
    /// Holds the camera sign-in email and password. Both start as "", not null.
    /// </summary>
    public class IPCamAuthPageViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public void RaisePropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        string _strEmail = "";
        string _strPassword = "";

        public IPCamAuthPageViewModel()
        {
            
        }

        public string strEmail
        {
            get
            {
                return _strEmail;
            }
            set
            {
                _strEmail = value;
                RaisePropertyChanged("strEmail");
            }
        }

        public string strPassword
        {
            get
            {
                return _strPassword;
            }
            set
            {
                // Unlike strEmail, setting the password raises no PropertyChanged, so bound
                // controls do not see changes made from code.
                _strPassword = value;
            }
        }

    }
}
