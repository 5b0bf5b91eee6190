/*
 * Lets the signed-in user type a new e-mail twice and, once both entries pass, asks the server
 * about that address before a validation mail is sent to it. Each TextChanged handler sets a flag
 * for its own box and then calls checkEmail. checkEmail enables Next only when both flags hold and
 * the two texts match. Next starts a callback chain: CBconn decides whether to send the validation
 * mail, and CBvalid stores the address in serverInfoManager and moves to changeEmailValidPage,
 * which reads it from there.
 */
using SyvoTra.Helpers;
using SyvoTra.Model;
using SyvoTra.Module;
using SyvoTra.Module.Dialog;
using SyvoTra.Module.httpAPI;
using SyvoTra.Module.LoginDevice;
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
    /// changeEmailPage.xaml 的交互邏輯
    /// </summary>
    public partial class changeEmailPage : Page
    {
        /// <summary>
        /// Set once initialize has run, so the view-model handler is meant to be subscribed only
        /// once per instance.
        /// </summary>
        private bool bInit;
        public object WpfApplication1 { get; private set; }

        /// <summary>
        /// Latest text of the first and second e-mail boxes; input1 is the address that Next and
        /// both callbacks send.
        /// </summary>
        string input1 = "";
        string input2 = "";
        /// <summary>
        /// Per-box validity, recomputed only when that box's own text changes; checkEmail pairs
        /// these flags with a direct comparison of the two texts.
        /// </summary>
        private bool email1Flag;
        private bool email2Flag;
        Dialog dialog;
        public changeEmailPage()
        {
            // InitializeComponent builds the XAML tree, so nextButton and the DataContext exist
            // before the lines below use them.
            InitializeComponent();

            if (!this.bInit)
            {
                initialize();
            }
            dialog = new Dialog();
            // Next stays disabled until both boxes validate and match.
            this.nextButton.IsEnabled = false;


        }


        private void initialize()
        {
            if (this.DataContext != null)
            {
                // The direct cast throws if DataContext holds another type. Subscribing navBack
                // lets the view-model send the page back without holding a reference to it.
                var vm = (changeEmailPageViewModel)this.DataContext;
                if(vm != null)
                {
                    vm.navBackEventHandler += this.navBack;
                }
            }
            this.bInit = true;
        }
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {

        }

        private void emailTextChanged(object sender, RoutedEventArgs e)
        {
            input1 = (sender as TextBox).Text;

            // Clearing the first box drops its flag, so Next is disabled again.
            if (input1 != "")
            {// 輸入框有值
                if (LoginDeviceUtil.check_valid_email(input1))
                {// 驗證 email 格式
                    if (input1 == serverInfoManager.instance.login_email)
                    {// 跟自己的 email 相同，也不行。
                        this.emailCheck.Text = Properties.Resources.login_emailrepeat;
                        this.email1Flag = false;
                    }
                    else
                    {
                        this.emailCheck.Text = Properties.Resources.com_ok;
                        this.email1Flag = true;
                    }
                }
                else
                {// 無效的 email
                    this.emailCheck.Text = Properties.Resources.login_invalidemail;
                    this.email1Flag = false;
                }
            }
            else
            {
                this.email1Flag = false;
            }
            // Every branch ends here, so the button state follows each keystroke in either box.
            this.checkEmail();
        }


        private void checkEmail()
        {
            if(email1Flag && email2Flag && input1 == input2)
            {
                this.nextButton.IsEnabled = true;
            }
            else
            {
                this.nextButton.IsEnabled = false;
            }
        }

        private void emailTextChanged2(object sender, RoutedEventArgs e)
        {
            input2 = (sender as TextBox).Text;

            if(input2 != "")
            {
                if (LoginDeviceUtil.check_valid_email(input2))
                {// 驗證 email 格式
                    // The match test runs before the own-address test, so a mismatched entry shows
                    // the mismatch text even when it equals the login e-mail.
                    if(input1 != input2)
                    {// email 確認輸入錯誤
                        this.emailconfirm.Text = Properties.Resources.login_mailnotmatch;
                        this.email2Flag = false;
                    }
                    else if(input2 == serverInfoManager.instance.login_email)
                    {// 跟之前的 email 相同
                        this.emailconfirm.Text = Properties.Resources.login_emailrepeat;
                        this.email2Flag = false;
                    }
                    else
                    {
                        this.emailconfirm.Text = Properties.Resources.com_ok;
                        this.email2Flag = true;
                    }
                }
                else
                {// 無效的 email
                    this.emailconfirm.Text = Properties.Resources.login_invalidemail;
                    this.email2Flag = false;
                }
            }
            else
            {
                this.email2Flag = false;
            }
            this.checkEmail();
        }



        private void navBack()
        {
            // Queued on the page's Dispatcher so the view-model can raise this from any thread;
            // GoBack is skipped when the journal has no earlier entry.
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
            // The result arrives in CBconn; the busy indicator is shown right after the request is
            // issued and is hidden when either callback finishes.
            PubAPI.getMapConnTableFromEmail(input1, new httpBaseRequest.requestHandler(this.CBconn));

            mainWindowHelper.instance.showBusyIndicator();
        }



        #region Async功能
        // 成功才導頁
        public void CBconn(JObject jsonObj, HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
        {

            // A null reply ends the chain here: the busy indicator shown by Next is hidden and the
            // generic null-reply dialog is shown.
            if (jsonObj == null)
            {
                mainWindowHelper.instance.hideBusyIndicator();
                dialog.jsonNull();
                return;
            }

            int rtn = jsonObj.GetValue("rtn", -1);

            // Only rtn 0 stops here, with the repeat-e-mail warning. Every other value, including
            // the -1 default when "rtn" is absent, sends the validation mail to input1 and leaves
            // the busy indicator on for CBvalid to hide.
            if (rtn != 0)
            {
                PubAPI.sendValidateEmail(input1, new httpBaseRequest.requestHandler(this.CBvalid));

            }
            else
            {
                mainWindowHelper.instance.hideBusyIndicator();
                dialog.Msg(Properties.Resources.com_warning, Properties.Resources.login_emailrepeat);

            }

        }

        public void CBvalid(JObject jsonObj, HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
        {
            if (jsonObj == null)
            {
                mainWindowHelper.instance.hideBusyIndicator();
                dialog.jsonNull();
                return;
            }

            int rtn = jsonObj.GetValue("rtn", -1);
            string debug = jsonObj.GetValue("debug", "");

            if (rtn != 0)
            {
                mainWindowHelper.instance.hideBusyIndicator();
                // The debug text "ignore request" selects the login_sendcode_5min message; any
                // other failure shows the generic send-failed, try-later dialog.
                if (debug == "ignore request")
                {
                    dialog.Msg1btn(Properties.Resources.com_warning, Properties.Resources.login_sendcode_5min);
                }
                else
                {
                    dialog.Msg1btn(Properties.Resources.login_sendcode_fail, Properties.Resources.login_tryagainlater);
                }


            }
            else
            {
                // The success work is queued on the application Dispatcher because it navigates.
                // claim_device_email must be set before navigating, since
                // changeEmailValidPage.Next reads the address from serverInfoManager.
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    mainWindowHelper.instance.hideBusyIndicator();
                    serverInfoManager.instance.claim_device_email = input1;
                    this.NavigationService.Navigate(new functionPage.changeEmailValidPage());
                }));
            }
        }
        #endregion


        /// <summary>
        /// Behaves like navBack but is wired as a routed-event handler.
        /// </summary>
        private void Close(object sender, RoutedEventArgs e)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (this.NavigationService.CanGoBack)
                {
                    this.NavigationService.GoBack();
                }
            }));
        }

        private void Cancel()
        {
        }
    }
}
