using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

using SyvoTra.Helpers;
using SyvoTra.Module;
using SyvoTra.Module.httpAPI;
using SyvoTra.Module.Dialog;

using SyvoTra.Model;
using SyvoTra.ViewModel;

using Newtonsoft.Json.Linq;
using CommonClass;
using SyvoTra.Module.LoginDevice;
using System.Threading;
using SyvoTra.View.dialog;

namespace SyvoTra.View
{
    #region changePasswordPage2
    public partial class changePasswordPage2 : System.Windows.Controls.Page
    {
        #region Member
        private Boolean bInit = false;

        /// <summary>
        /// Verified code passed in by changePasswordPage; sent with the reset request from
        /// CBchgpass.
        /// </summary>
        private String _code = "";
        /// <summary>
        /// Mirror the two password boxes, refreshed on every change and already capped at 32
        /// characters.
        /// </summary>
        private String _pass1 = "";
        private String _pass2 = "";

        private Dialog dialog;
        /// <summary>
        /// Kept in a field so the pending timer stays referenced until it fires, since an
        /// unreferenced System.Threading.Timer can be collected before its callback runs.
        /// </summary>
        private Timer      waitTimer;

        messageDialog messDlg = new messageDialog();
        #endregion

        #region init
        public changePasswordPage2(String code)
        {
            _code = code;

            InitializeComponent();

            if (!bInit)
                initialize();

            dialog = new Dialog();
        }

        private void initialize()
        {
            if (this.DataContext != null)
            {
                var vm = (changePasswordPage2ViewModel)this.DataContext;

                if (vm != null)
                {
                    vm.navCancelEventHandler += Cancel;
                    vm.navBackEventHandler += navBack;
                }
            }
            bInit = true;
        }
        #endregion

        #region utility function
        #endregion

        //==================================================================
        //==================================================================
        //==================================================================
        #region Widget Event
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {

        }

        #region nav
        private void navBack()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (NavigationService.CanGoBack)
                    NavigationService.GoBack();
            }));
        }
        private void Next()
        {
            // Only _pass1 is validated because equality makes the same hold for _pass2; for
            // example "abc1" against "abc2" fails the match and shows the password rule message
            // without sending anything.
            if (_pass1 != _pass2 || !LoginDeviceUtil.check_valid_password(_pass1))
            {
                dialog.Msg(Properties.Resources.login_invalidpwd, Properties.Resources.login_pwdrule);
                return;
            }

            // Without an active server the method returns with no message, and the busy indicator
            // is never shown.
            if (serverInfoManager.instance.ActiveServer == null)
            {
                return;
            }

            // The request gets a shallow copy of the active server's info, and that copy's
            // username names the account to change.
            FCInfo param = serverInfoManager.instance.ActiveServer.shallowCopy();

            ZendafenAPI.userChangePassword(param, param.username, _pass2, CBchgpass);
            mainWindowHelper.instance.showBusyIndicator();
        }
        private void CBchgpass(JObject jsonObj, System.Net.Http.Headers.HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
        {
            if (jsonObj == null)
            {
                dialog.jsonNull();
                mainWindowHelper.instance.hideBusyIndicator();
                return;
            }

            int rtn = jsonObj.GetValue<int>("rtn", -1);
            String status = jsonObj.GetValue<string>("status", "");

            // Only rtn decides here; on 0 the busy indicator is left on while the second request
            // runs, and CBrstpwd hides it.
            if (rtn != 0)
            {
                dialog.Msg("Password change fail", "Please re-try again.");
                mainWindowHelper.instance.hideBusyIndicator();
                return;
            }
            PubAPI.resetNewPassword(serverInfoManager.instance.login_email, _pass2, _code, CBrstpwd);
        }

        private void CBrstpwd(JObject jsonObj, System.Net.Http.Headers.HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
        {
            if (jsonObj == null)
            {
                dialog.jsonNull();
                mainWindowHelper.instance.hideBusyIndicator();
                return;
            }

            int rtn = jsonObj.GetValue<int>("rtn", -1);

            if (rtn != 0)
            {
                dialog.Msg(Properties.Resources.login_resetpwd_fail, Properties.Resources.login_tryagainlater);
            }
            else
            {                
                LoginDeviceUtil.update_new_password(_pass2);
                waitTimer = new Timer(todoLogout,null,1000 , -1);
            }
            // Reached on both rtn outcomes once a response has arrived.
            mainWindowHelper.instance.hideBusyIndicator();
        }
        #endregion

        #region Save_Click
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            Next();
        }
        private void todoLogout(object status)
        {
            // The timer callback is not on the UI thread, so the dialog and navigation are
            // dispatched to it.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                messDlg = new messageDialog(Properties.Resources.more_complete, Properties.Resources.login_trynewpwdlater, false);
                messDlg.Owner = Application.Current.MainWindow;
                messDlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                messDlg.ShowCancel = false;
                messDlg.ShowDialog();
                mainWindowHelper.instance.hideBusyIndicator();

                // If the dialog closes without a true result, DialogResult is null or false and
                // nothing further happens.
                if (messDlg.DialogResult == true)
                {
                    LoginDeviceUtil.logout(false);
                    
                    // The main page from pageManager is cast to mainPage2, which throws for
                    // another type; its profile image and server info are refreshed before the
                    // main window's content frame shows a new landing page.
                    Page page = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.MAINPAGE);
                    ((mainPage2)page).reset_profileImage();
                    ((mainPage2)page).UpdateServerInfo();
                    ((MainWindow)(Application.Current.MainWindow)).contentframe.NavigationService.Navigate(new landingPage(false, false));
                }
            }));
        }
        #endregion

        #region nav
        #region nav
        private void Cancel()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                var page = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.PROFILE);
                NavigationService.Navigate(page);
            }));
        }
        #endregion
        #endregion
        #region Password Box
        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // Assigning a shorter Password raises PasswordChanged again, so the nested call
            // records the trimmed value; pasting 40 characters keeps the first 32.
            if (((PasswordBox)sender).Password.Length > 32)
                ((PasswordBox)sender).Password = ((PasswordBox)sender).Password.Substring(0, 32);

           
            _pass1 = ((PasswordBox)sender).Password;

            // An empty box hides the warning, so the rule message appears only once something is
            // typed.
            if (_pass1.Length == 0)
            {
                invald_text1.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                if (LoginDeviceUtil.check_valid_password(_pass1)==false)
                {
                    invald_text1.Visibility = System.Windows.Visibility.Visible;
                }
                else
                {
                    invald_text1.Visibility = System.Windows.Visibility.Collapsed;
                }
            }
        }
        private void PasswordBox_PasswordChanged2(object sender, RoutedEventArgs e)
        {
            // Same rules as the first box; whether the two entries match is checked only in Next.
            if (((PasswordBox)sender).Password.Length > 32)
                ((PasswordBox)sender).Password = ((PasswordBox)sender).Password.Substring(0, 32);

            _pass2 = ((PasswordBox)sender).Password;

            if (_pass2.Length == 0)
            {
                invald_text2.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                if (LoginDeviceUtil.check_valid_password(_pass2) == false)
                {
                    invald_text2.Visibility = System.Windows.Visibility.Visible;
                }
                else
                {
                    invald_text2.Visibility = System.Windows.Visibility.Collapsed;
                }
            }
        }
        #endregion
        #endregion
    }
    #endregion
}
