/*
 * Code-behind for the login page. The constructor fills the email and password boxes from
 * LoginDeviceDB, attaches handlers to the view model's events once, and can start a one-shot timer
 * for automatic login. Login success and the forgot-mail, forgot-password and find pages are all
 * reached by navigating inside Dispatcher.BeginInvoke. The Enter key starts a login, and the
 * caps-lock hook is subscribed only while the page is loaded. The vm field set in initialize is
 * shared by the key and caps-lock handlers.
 */
using SyvoTra.ViewModel;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Windows.Threading;
using SyvoTra.Helpers;
using System.Threading;
using SyvoTra.Module.LoginDevice;

namespace SyvoTra
{
    /// <summary>
    /// landingPage.xaml 的互動邏輯
    /// </summary>
    /// 
    public partial class landingPage : System.Windows.Controls.Page
    {
        bool bInit = false;
        string _email;
        string _password;
        bool _is_auto_login;
        private Timer _connectionTimer = null;
        private landingPageViewModel vm;

        public landingPage(bool is_auto_login, bool viaLogout=false)
        {
            _is_auto_login = is_auto_login;
            InitializeComponent();

            // Stored credentials; a null value is replaced with an empty string before it is put
            // into the boxes.
            _email = LoginDeviceDB.get_login_email();
            _password = LoginDeviceDB.get_login_password();
            if (_email == null)
                _email = "";

            if (_password == null)
                _password = "";

            // After a logout the email box is left empty, but the password box is still filled
            // with the stored password.
            if(viaLogout)
            {
                txtBoxEmail.Text = "";
            }
            else
            {
                txtBoxEmail.Text = _email;
            }
            txtBoxPassword.Password = _password;

            // initialize reads DataContext at this point, so the view model handlers are attached
            // only if DataContext is already set when the constructor runs.
            if (!bInit)
                initialize();

            if(_is_auto_login)
            {
                // A due time of 300 ms and a period of 0 make the callback run once.
                _connectionTimer = new Timer(connectionChecker, null, 300, 0);
            }
        }

        private void connectionChecker(Object stateInfo)
        {
            // Stops any later callback; the callback runs on a thread-pool thread, so the view
            // model is reached through the Dispatcher.
            _connectionTimer.Change(Timeout.Infinite, Timeout.Infinite);

            this.Dispatcher.BeginInvoke(new Action(delegate ()
            {
                landingPageViewModel viewModel = (landingPageViewModel)this.DataContext;
                if (viewModel != null)
                {
                    // Auto login passes a null sender, while the key handlers pass the control
                    // that raised the event.
                    viewModel.DoLogin(null);
                }
            }));
        }

        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // Through dynamic, strPwd is resolved at runtime on whatever object DataContext holds.
            if (this.DataContext != null)
                ((dynamic)this.DataContext).strPwd = ((PasswordBox)sender).Password;
        }

        private void initialize()
        {
            if (this.DataContext != null)
            {
                vm = ((landingPageViewModel)this.DataContext);

                if (vm != null)
                {
                    vm.loginSuccess += Vm_loginSuccess;

                    vm.navForgetMailEventHandler += navToForgetMailPage;
                    vm.navForgetPwdEventHandler += navToForgetPasswordPage;
                    vm.navFindApolloEventHandler += navFindApolloPage;
                }
            }

            bInit = true;
        }

        private void Vm_loginSuccess()
        {
            //login success change to main page
            slideToMainPage();
        }

        private void slideToMainPage()
        {
            this.Dispatcher.BeginInvoke(new Action(delegate ()
            {
                // The main page comes from the pageManager singleton and is reset (timer, server
                // info, profile image) before it is navigated to.
                var mainPage = View.pageManager.Instance.getPageByType(View.pageManager.PAGE_TYPE.MAINPAGE);
                ((View.mainPage2)mainPage).ResetTimer();
                ((View.mainPage2)mainPage).UpdateServerInfo();
                ((View.mainPage2)mainPage).reset_profileImage();
                this.NavigationService.Navigate(mainPage);
            }));
        }

        private void navFindApolloPage()
        {
            this.Dispatcher.BeginInvoke(new Action(delegate ()
            {
                this.NavigationService.Navigate(new View.findApolloPage());
            }));
        }

        private void navToForgetPasswordPage()
        {
            this.Dispatcher.BeginInvoke(new Action(delegate ()
            {
                this.NavigationService.Navigate(new View.forgetPasswordPage1());
            }));
        }

        private void navToForgetMailPage()
        {
            this.Dispatcher.BeginInvoke(new Action(delegate ()
            {
                this.NavigationService.Navigate(new View.forgetMailPage());
            }));
        }

        private void txtBoxPassword_KeyDown(object sender, KeyEventArgs e)
        {
            // Pressing Enter in the password box logs in even when the box is empty.
            if (e.Key == Key.Return)
            {
                vm.DoLogin(sender);
            }
        }

        private void pageRoot_Loaded(object sender, RoutedEventArgs e)
        {
            // Subscribing here and unsubscribing on Unloaded means the singleton hook calls this
            // page only while it is loaded; the status is refreshed at once so it is right on
            // display.
            KeyboardHookHelper.Instance.capsKeyPressedEventHandler += KH_capsKeyPressedEventHandler;
            if (vm != null)
                vm.updateCapslockStatus();
        }

        private void pageRoot_Unloaded(object sender, RoutedEventArgs e)
        {
            KeyboardHookHelper.Instance.capsKeyPressedEventHandler -= KH_capsKeyPressedEventHandler;
        }

        private void txtBoxPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (this.DataContext != null)
                ((landingPageViewModel)this.DataContext).strPwd = ((PasswordBox)sender).Password;
        }

        private void txtBoxEmail_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter in the email box starts a login only when a password has been typed.
            if (e.Key == Key.Return && this.txtBoxPassword.Password.Length > 0)
            {
                vm.DoLogin(sender);
            }
        }

        private void KH_capsKeyPressedEventHandler()
        {
            // Recomputes the caps-lock status whenever the hook reports the key.
            if (vm != null)
                vm.updateCapslockStatus();
        }
    }
}
