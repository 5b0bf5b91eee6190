/*
 * Collects an email and a password in a modal WPF dialog whose OK button stays disabled until both
 * are non-empty. The email arrives through strEmail, which raises PropertyChanged, while the
 * password is copied from the PasswordBox in its change handler and capped at 32 characters. OK or
 * Enter sets DialogResult to true and Cancel sets it to false, after which callers read strEmail
 * and strPassword.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Microsoft.Win32;
using System.ComponentModel;
using System.Windows.Input;

namespace SyvoTra.View.dialog
{
    /// <summary>
    /// ipCamReAuthDialog.xaml 的互動邏輯
    /// </summary>
    public partial class ipCamReAuthDialog : Window, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private void RaisePropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        private string _strEmail = "";
        public string strEmail
        {
            get
            {
                return this._strEmail;
            }

            set
            {
                this._strEmail = value;
                RaisePropertyChanged("strEmail");
                // The rule is checked here and again in the password handler, so OK enables
                // whichever field is filled last.
                if (strPassword.Length > 0 && strEmail.Length > 0)
                {
                    okBtn.IsEnabled = true;
                }
                else
                {
                    okBtn.IsEnabled = false;
                }
            }
        }

        private string _strPassword = "";
        public string strPassword
        {
            get
            {
                return this._strPassword;
            }

            set
            {
                // Sets the value without raising PropertyChanged or updating OK; the
                // PasswordChanged handler does the enabling.
                this._strPassword = value;
            }
        }

        public bool isAsciiOnly = false;

        public ipCamReAuthDialog()
        {
            InitializeComponent();
        }
        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // On a window shown with ShowDialog, setting DialogResult closes it and becomes
            // ShowDialog's return value.
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void windowRoot_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void ResponseTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return && okBtn.IsEnabled)
            {
                // Enter accepts the same way OK does, while OK is enabled. Null args are fine
                // because the handler reads neither.
                OKButton_Click(sender, null);
            }
        }

        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // A 40-character paste keeps only its first 32 characters, and only that shortened
            // value reaches strPassword.
            if ( ((PasswordBox)sender).Password.Length >32 )
            {
                ((PasswordBox)sender).Password = ((PasswordBox)sender).Password.Substring(0, 32);
            }
                // PasswordBox.Password is not a bindable property, so it is copied into
                // strPassword by hand.
                strPassword = ((PasswordBox)sender).Password;
                if (strPassword.Length > 0 && strEmail.Length > 0)
                {
                    okBtn.IsEnabled = true;
                }
                else
                {
                    okBtn.IsEnabled = false;
                }
          
        }
    }
}
