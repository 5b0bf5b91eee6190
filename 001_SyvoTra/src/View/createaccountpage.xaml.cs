/*
 * A WPF page for creating an account that sends a verification code to an entered email. The
 * constructor subscribes to the view model's navigation events. A send request, from the view
 * model or the Return key, saves the address and asks the server about it, with CBconn as the
 * callback. CBconn either stops with an error dialog or requests a validation email, answered in
 * CBvalid. CBvalid opens the code-verification page on success. The busy indicator stays up across
 * both requests, and navigation is queued on the page's dispatcher.
 */
namespace SyvoTra.View {

    using Module.httpAPI;
    using Helpers;
    using Model;
    using ViewModel;

    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;

    using CommonClass;
    using Newtonsoft.Json.Linq;
    using System.Net.Http.Headers;
    using System.Net;

    public partial class createAccountPage : Page {
        private SyvoTra.Module.Dialog.Dialog dialog;

        public createAccountPage() {
            dialog = new SyvoTra.Module.Dialog.Dialog();
            InitializeComponent();

            // bInit starts false, so this runs once per page instance; if DataContext is still
            // null here, no handlers are attached and the flag is set anyway.
            if (!bInit) initialize();
        }


        #region receive Event
        bool bInit = false;

        void initialize() {
            if (DataContext != null) {
                // The direct cast throws if DataContext is some other type, so the vm null check
                // only matters after a cast from null.
                createAccountPageViewModel vm = (createAccountPageViewModel)this.DataContext;
                if (vm != null) {
                    vm.navLoginEventHandler += new createAccountPageViewModel.navLoginHandler(this.navLogin);
                    vm.navVerifyCodeEventHandler += new createAccountPageViewModel.navVerifyCodeHandler(this.navVerifyCode);
                    vm.navBackEventHandler += new createAccountPageViewModel.navBackHandler(this.navBack);
                }
            }
            bInit = true;
        }

        private void Page_Loaded(object sender, RoutedEventArgs e) {

        }
        #endregion
        
        #region Event Hanlder
        void navBack() {
            // Navigation runs through the dispatcher, so a handler invoked off the UI thread still
            // touches NavigationService on the page's thread.
            this.Dispatcher.BeginInvoke(new System.Action(() => {
                // Without back history, for example when this page was the first one shown, it
                // falls back to a fresh landing page.
                if (NavigationService.CanGoBack) NavigationService.GoBack();
                else NavigationService.Navigate(new landingPage(false, false)); 
            }));
        }


        void navLogin() {
            this.Dispatcher.BeginInvoke(new System.Action(() => { 
                NavigationService.Navigate(new SyvoTra.View.loginPage3());
            }));
        }


        string email = "";

        /// <summary>
        /// Stores the address in both the shared server info and the field, because CBconn and
        /// CBvalid read it after the request returns. The busy indicator is shown here and hidden
        /// when CBconn or CBvalid finishes.
        /// </summary>
        void navVerifyCode() {
            serverInfoManager.instance.claim_device_email = txtBoxEmail2.Text;
            email = txtBoxEmail2.Text;
            SyvoTra.Module.httpAPI.PubAPI.getMapConnTableFromEmail(email, this.CBconn);
            mainWindowHelper.instance.showBusyIndicator();
        }

        public void CBconn(JObject jsonObj, HttpResponseHeaders headers, WebHeaderCollection wcHeaders) {
            if (jsonObj == null) {
                mainWindowHelper.instance.hideBusyIndicator();
                this.dialog.jsonNull(); return;
            }
            // GetValue falls back to -1 when "rtn" is absent, so only an explicit zero stops the
            // flow here; the message depends on the shared is_member_join flag.
            if (jsonObj.GetValue("rtn", -1) == 0) {
                if (serverInfoManager.instance.is_member_join) {
                    string content = "Please use [" + serverInfoManager.instance.claim_device_email + "] to login, then click“Join Us”on web browser.";
                    this.dialog.Msg1btn(SyvoTra.Properties.Resources.com_error, content);
                } else {
                    this.dialog.Msg1btn(SyvoTra.Properties.Resources.com_error, SyvoTra.Properties.Resources.login_emailrepeat);
                }
                mainWindowHelper.instance.hideBusyIndicator();
                return;
            }
            // The busy indicator stays visible; CBvalid hides it on every path.
            SyvoTra.Module.httpAPI.PubAPI.sendValidateEmail(email, this.CBvalid);
        }

        public void CBvalid(JObject jsonObj, HttpResponseHeaders headers, WebHeaderCollection wcHeaders) {
            if (jsonObj == null) {
                mainWindowHelper.instance.hideBusyIndicator();
                this.dialog.jsonNull(); return;
            }
            int rtn = jsonObj.GetValue("rtn", -1);
            string debug = jsonObj.GetValue("debug", "");
            if (rtn != 0) {
                // This debug text gets a dedicated warning dialog; any other nonzero rtn gets the
                // generic failure message.
                if (debug == "ignore request") {
                    this.dialog.Msg1btn(SyvoTra.Properties.Resources.com_warning, SyvoTra.Properties.Resources.login_sendcode_5min);
                } else {
                    this.dialog.Msg1btn(SyvoTra.Properties.Resources.login_sendcode_fail, SyvoTra.Properties.Resources.login_tryagainlater);
                }
                mainWindowHelper.instance.hideBusyIndicator();
                return;
            }
            mainWindowHelper.instance.hideBusyIndicator();
            this.Dispatcher.BeginInvoke(new System.Action(() => {
                NavigationService.Navigate(new SyvoTra.View.codeVerifyPage());
            }));
        }

        #endregion
        private void txtBoxEmail2_KeyDown(object sender, KeyEventArgs e) {
            if (DataContext == null) return;
            if (e.Key == Key.Return) {
                dynamic dv = this.DataContext;
                // The property is read through dynamic binding, so Return only sends when the view
                // model currently allows sending.
                if (dv.enbSendCode == false) return;
                navVerifyCode();
            }
        }

    }
}
