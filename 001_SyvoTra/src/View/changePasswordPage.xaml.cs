/*
 * Verifies the emailed reset code as the first step of changing a password. The constructor wires
 * the view model's verify, back and cancel events to navigation methods. navVerifyCode sends the
 * typed code with the stored login email, and CBvalid either reports failure or opens
 * changePasswordPage2 with the same code, which is kept in a field between request and callback.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

using SyvoTra.Helpers;
using SyvoTra.Module.Dialog;
using SyvoTra.Module.httpAPI;
using SyvoTra.ViewModel;

using Newtonsoft.Json.Linq;
using CommonClass;

using SyvoTra.Model;
using SyvoTra.Module;
using System.Data;

namespace SyvoTra.View
{
    #region changePasswordPage
    public partial class changePasswordPage : System.Windows.Controls.Page
    {
        #region Member
        private Boolean bInit = false;
        private string code = "";
        Dialog dialog;
        #endregion

        #region init
        public changePasswordPage()
        {
            InitializeComponent();

            // bInit always starts false on a new page, so initialize runs once per instance, after
            // InitializeComponent.
            if (!bInit)
                initialize();

            dialog = new Dialog();
        }

        private void initialize()
        {
            if (this.DataContext != null)
            {
                // A DataContext of another type makes this cast throw; with no DataContext, no
                // view model events are wired.
                var vm = (changePasswordPageViewModel)this.DataContext;

                if (vm != null)
                {
                    vm.navVerifyCodeEventHandler += navVerifyCode;
                    vm.navBackEventHandler += navBack;
                    vm.navCancelEventHandler += navCancel;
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
        #region nav
        private void navCancel()
        {
            // Queued on the dispatcher so navigation runs on the UI thread whichever thread raised
            // the event; it shows the shared profile page held by pageManager.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                var page = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.PROFILE);
                NavigationService.Navigate(page);
            }));
        }
        private void navBack()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Guarded because GoBack throws when the journal has no back entry.
                if (NavigationService.CanGoBack)
                    NavigationService.GoBack();
            }));
        }
        private void navVerifyCode()
        {
            // Read from the text box now, so this must run on the UI thread; the field keeps the
            // value for CBvalid.
            code = txtCode.Text;

            // The busy indicator is shown before the request is started; CBvalid hides it on
            // every outcome.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                mainWindowHelper.instance.showBusyIndicator();
            }));

            PubAPI.validatedRestPasswordEmail(serverInfoManager.instance.login_email, code, CBvalid);
        }

        #endregion

        #endregion
        #endregion
        //==================================================================
        //==================================================================
        //==================================================================
        #region Callback
        public void CBvalid(JObject jsonObj, System.Net.Http.Headers.HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
        {
            // On a null response or a rejected code this method hides the busy indicator and
            // returns.
            if (jsonObj == null)
            {
                mainWindowHelper.instance.hideBusyIndicator();
                dialog.jsonNull();
                return;
            }

            // Missing fields fall back to -1 and an empty string, both of which fail; rtn 0 with
            // status "denied" still shows the wrong-code message, and only rtn 0 with "auth ok"
            // proceeds.
            int rtn = jsonObj.GetValue<int>("rtn", -1);
            string status = jsonObj.GetValue<string>("status", "");

            if (rtn != 0 || status != "auth ok")
            {
                mainWindowHelper.instance.hideBusyIndicator();
                dialog.Msg(Properties.Resources.login_vcode_fail, Properties.Resources.login_wrongvcode);
                return;
            }
            // The success path is marshalled to the UI thread before opening the second step with
            // the verified code.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    mainWindowHelper.instance.hideBusyIndicator();
                    NavigationService.Navigate(new changePasswordPage2(code));
                }));
        }

        #endregion

    }
    #endregion
}
