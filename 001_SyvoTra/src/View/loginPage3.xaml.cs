using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SyvoTra.Helpers;
using SyvoTra.ViewModel;

namespace SyvoTra.View
{
    /// <summary>
    /// Sign-in with an existing account to set up the box chosen before: the view model checks the
    /// account, connects the box and sends the code; the claim then goes on in codeVerifyPage2.
    /// </summary>
    public partial class loginPage3 : Page
    {
        private bool bInit = false;
        private loginPage3ViewModel vm;

        public loginPage3()
        {
            InitializeComponent();
            if (!bInit)
            {
                initialize();
            }
        }

        private void initialize()
        {
            if (this.DataContext != null)
            {
                vm = (loginPage3ViewModel)this.DataContext;
                if (vm != null)
                {
                    vm.navBackEventHnadler += navBack;
                    vm.navForgetpasswordEventHandler += navForgetpassword;
                    vm.navNavLoginEventHandler += navLogin;
                }
            }
            bInit = true;
        }

        /// <summary>
        /// A PasswordBox cannot be bound, so the password is handed to the view model here.
        /// </summary>
        private void txtBoxPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            vm.strPassword = ((PasswordBox)sender).Password;
        }

        /// <summary>
        /// Enter signs in under the same rule as the button.
        /// </summary>
        private void txtBoxPassword_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return && vm.enbLogin)
            {
                vm.cmdNavLogin.Execute(null);
            }
        }

        private void navBack()
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (NavigationService.CanGoBack)
                {
                    NavigationService.GoBack();
                }
            }));
        }

        private void navForgetpassword()
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                NavigationService.Navigate(new forgetPasswordPage1());
            }));
        }

        /// <summary>
        /// The code was sent to the account's e-mail; the code page binds the account to the box
        /// and claims it.
        /// </summary>
        private void navLogin()
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                mainWindowHelper.instance.hideBusyIndicator();
                NavigationService.Navigate(new codeVerifyPage2());
            }));
        }
    }
}
