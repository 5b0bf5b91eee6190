/*
 * Collects the validation code for the address chosen on changeEmailPage and submits it with that
 * address for the active server. Every edit of the code box writes into
 * serverInfoManager.claim_validation_code. Next reads both the code and claim_device_email from
 * serverInfoManager rather than from this page's fields. On a zero rtn, CBchgemail rewrites
 * ownership and the stored login, then Cancel moves to the profile page on the Dispatcher.
 */
using SyvoTra.Helpers;
using SyvoTra.Model;
using SyvoTra.Module;
using SyvoTra.Module.Dialog;
using SyvoTra.Module.httpAPI;
using SyvoTra.ViewModel.functionPage;
using CommonClass;
using Newtonsoft.Json.Linq;
using System;
using System.Net.Http.Headers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace SyvoTra.View.functionPage
{
    /// <summary>
    /// changeEmailValidPage.xaml 的交互邏輯
    /// </summary>
    public partial class changeEmailValidPage : Page
    {
        private bool bInit;
        public object WpfApplication1 { get; private set; }
        private string _code = "";
        /// <summary>
        /// Current code-box text, mirrored into claim_validation_code on each change.
        /// </summary>
        string input1 = "";
        private string code = "";
        Dialog dialog;
        /// <summary>
        /// Code-entry page: the code gathered into shared state goes with the new e-mail to the
        /// active box, which has the cloud check it and makes the address the owner's e-mail.
        /// </summary>
        public changeEmailValidPage()
        {
            this._code = code;
            InitializeComponent();
            if (!this.bInit)
            {
                this.initialize();
            }
            dialog = new Dialog();
            nextButton.IsEnabled = false;
        }

        /// <summary>
        /// Binds both view-model events: navCancelEventHandler goes to the profile page and
        /// navBackEventHandler goes to the previous page.
        /// </summary>
        private void initialize()
        {
            if (this.DataContext != null)
            {
                var vm = (ChangeEmailValidViewModel)this.DataContext;
                if(vm != null)
                {
                    vm.navCancelEventHandler += this.Cancel;
                    vm.navBackEventHandler += this.navBack;
                }
            }
            this.bInit = true;
        }

        private void validTextChanged(object sender, RoutedEventArgs e)
        {
            input1 = (sender as TextBox).Text;

            if(input1 != "")
            {
                // Only the length is checked here, not the content: "123456" enables Next, while
                // "1234567" shows the wrong-code text and disables it. The server does the actual
                // code check.
                if (input1.Length > 0 && input1.Length <= 6)
                {
                    this.checkText.Text = Properties.Resources.com_ok;
                    nextButton.IsEnabled = true;
                }
                else
                {
                    this.checkText.Text = Properties.Resources.login_wrongvcode;
                    nextButton.IsEnabled = false;
                }
            }
            else
            {
                nextButton.IsEnabled = false;
            }
            // Written on every change, even when the text is empty or too long. Next is clickable
            // only after a length-valid value has been stored, so the value it reads matches the
            // box.
            serverInfoManager.instance.claim_validation_code = input1;
        }

        private void navSendAgain()
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
            this.NavigationService.GoBack();
            }));
        }

        private void navBack()
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (this.NavigationService.CanGoBack)
                {
                    this.NavigationService.GoBack();
                }
            }));
        }

        private void Next(object sender, RoutedEventArgs e)
        {
            // claim_device_email comes from changeEmailPage.CBvalid and the code comes from
            // validTextChanged. The busy indicator is raised after the request is issued.
            FCInfo info = serverInfoManager.instance.ActiveServer.shallowCopy();
            ZendafenAPI.changeOwnerEmail(info, serverInfoManager.instance.claim_device_email, serverInfoManager.instance.claim_validation_code, this.CBchgemail);
            mainWindowHelper.instance.showBusyIndicator();
        }

        /// <summary>
        /// The new address becomes the sign-in e-mail and the owner id of the boxes it owned, here
        /// and in the stored login; then the profile page is shown again.
        /// </summary>
        private void CBchgemail(JObject jsonObj, HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
        {
            // A non-zero rtn, or a missing one read as -1, is reported as a wrong code and nothing
            // is changed locally.
            if (jsonObj.GetValue("rtn", -1) != 0)
            {
                dialog.Msg1btn(Properties.Resources.login_vcode_fail, Properties.Resources.login_wrongvcode);
                return;
            }
            string email = serverInfoManager.instance.claim_device_email;
            // The loop compares against the old login_email, so it must run before login_email is
            // replaced below. Example: boxes owned by old@x become owned by the new address, while
            // boxes with other owners are left alone. serverDic is locked during the rewrite.
            lock (serverInfoManager.instance.serverDic)
            {
                foreach (FCInfo server in serverInfoManager.instance.serverDic.Values)
                {
                    if (server.ownerId == serverInfoManager.instance.login_email)
                    {
                        server.ownerId = email;
                    }
                }
            }
            serverInfoManager.instance.login_email = email;
            // Persists the new address so the stored login matches the in-memory value.
            Module.LoginDevice.LoginDeviceDB.set_login_email(email);
            dialog.Msg1btn(Properties.Resources.more_complete, email);
            this.Cancel();
        }


        private void Cancel()
        {
            // Navigates to the profile page instance from pageManager rather than calling GoBack,
            // which from here would return to changeEmailPage. It is queued on the Dispatcher so
            // callers on other threads can use it.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                var profilePage = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.PROFILE);
                this.NavigationService.Navigate(profilePage);
            }));
        }
    }
}
