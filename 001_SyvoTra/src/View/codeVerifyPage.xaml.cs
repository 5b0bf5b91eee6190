using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using SyvoTra.Model;
using SyvoTra.ViewModel;
using SyvoTra.Helpers;
using SyvoTra.Module;
using System.Windows.Navigation;

using Newtonsoft.Json.Linq;
using CommonClass;
using CefSharp.Wpf;
using SyvoTra.Module.httpAPI;
using SyvoTra.Module.Dialog;

namespace SyvoTra.View
{
    /// <summary>
    /// codeVerifyPage.xaml 的交互逻辑
    /// </summary>
    public partial class codeVerifyPage : Page
    {
        bool bInit = false;

        /// <summary>
        /// True when a tunnel user name is already set on serverInfoManager; nothing on this page
        /// reads it.
        /// </summary>
        bool _ezlink = false;

        SyvoTra.Module.Dialog.Dialog dialog = new Module.Dialog.Dialog();
        public codeVerifyPage()
        {
            InitializeComponent();

            if (!bInit)
            {
                this.initialize();
            }

            if(serverInfoManager.instance.ezlink_tkuser != "") {
                _ezlink = true;
            }
        }


        void initialize()
        {
            // The view model events are wired only if a DataContext is set during construction; if
            // it is assigned later, verification, back and toast events are never received here.
            if (this.DataContext != null)
            {
                var viewmodel = (SyvoTra.ViewModel.codeVerifyPageViewModel)DataContext;
                if (viewmodel != null)
                {
                    viewmodel.navSendAgainEventHandler += this.navSendAgain;
                    viewmodel.navVerifyEventHandler += this.navVerifyCode;
                    viewmodel.navBackEventHandler += this.navBack;
                    viewmodel.showToastEventHandler += this.Vm_showToastEventHandler;
                }

            }
            bInit = true;
        }

        private void Vm_showToastEventHandler()
        {
            // The toast is shown for 5 seconds, then fades out, and the grid is collapsed 3
            // seconds after that.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {

                toastGrid.Visibility = Visibility.Visible;

                Storyboard sb = this.FindResource("showToast") as Storyboard;

                if (sb != null)
                {
                    this.BeginStoryboard(sb);
                }

                // Each toast makes a new timer and replaces the last one, so two toasts close
                // together each still fire their own fade-out.
                _fadeoutTimer = new System.Threading.Timer(this.fadeoutToast, null, 5000, 5000);

            }));
        }

        System.Threading.Timer _fadeoutTimer = null;
        System.Threading.Timer _hideGridTimer = null;

        public void fadeoutToast(object stateInfo)
        {
            // Stops the periodic timer after its first tick so the fade runs once.
            _fadeoutTimer.Change(-1, -1);

            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {

                toastGrid.Visibility = Visibility.Visible;

                Storyboard sb = this.FindResource("hideToast") as Storyboard;

                if (sb != null)
                {
                    this.BeginStoryboard(sb);
                }

                _hideGridTimer = new System.Threading.Timer(this.hideToastGrid, null, 3000, 3000);
            }));
        }

        public void hideToastGrid(object stateInfo)
        {
            // Same one-shot stop as in fadeoutToast, for the 3-second hide delay.
            _hideGridTimer.Change(-1, -1);

            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {

                toastGrid.Visibility = Visibility.Collapsed;
            }));
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {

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

        private void navSendAgain()
        {
            
        }

        /// <summary>
        /// Both the e-mail and the entered code come from serverInfoManager; an empty value shows a
        /// message and sends no request.
        /// </summary>
        private void navVerifyCode()
        {

            string id = serverInfoManager.instance.claim_device_email;
            if(id == "") {
                dialog.Msg1btn(Properties.Resources.com_error, Properties.Resources.login_resetpwd_nomail);
                return;
            }

            string code = serverInfoManager.instance.claim_validation_code;
            if (code == "") {
                dialog.Msg1btn(Properties.Resources.login_vcode_fail, Properties.Resources.login_wrongvcode);
                return;
            }

            PubAPI.validatedEmail(id, code, CBapi);
            // The busy indicator goes up after the request starts and is hidden only on success in
            // CBapi.
            mainWindowHelper.instance.showBusyIndicator();
        }

        public void CBapi(JObject jsonObj, System.Net.Http.Headers.HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
        {
            if(jsonObj == null) {
                dialog.jsonNull();
                return;
            }

            // Success needs rtn 0 and status exactly "auth ok"; a missing rtn counts as -1 and a
            // missing status as empty.
            var rc = jsonObj.GetValue<int>("rtn", -1);
            var status = jsonObj.GetValue<string>("status", "");

            if (rc != 0 || status != "auth ok") {
                dialog.Msg1btn(Properties.Resources.login_vcode_fail, Properties.Resources.login_wrongvcode);
                return;
            }


            // The callback can arrive off the UI thread, so the indicator and navigation are
            // marshalled to the dispatcher.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                mainWindowHelper.instance.hideBusyIndicator();
                this.NavigationService.Navigate(new createPasswordPage());

            }));

        }

        private void txtBoxCode_KeyDown(object sender, KeyEventArgs e)
        {
            if (this.DataContext == null)
            {
                return;
            }

            if (e.Key == Key.Enter)
            {
                // Enter is ignored while the view model has verification disabled, matching the
                // button's rule.
                if ((this.DataContext as dynamic).enbVerify == false)
                {
                    return;
                }

                // The typed code is copied into serverInfoManager first, because navVerifyCode
                // reads it from there.
                SyvoTra.Model.serverInfoManager.instance.claim_validation_code = (this.DataContext as dynamic).strCode;
                this.navVerifyCode();
            }
        }
    }
}
