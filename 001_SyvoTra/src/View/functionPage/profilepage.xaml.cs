/*
 * Code-behind for the profile page. When it is built, it subscribes to the profile view model's
 * navigation events, and each event calls one of the handlers here. Those handlers check the
 * active server, block some actions with warnings (mirror replication, USB status, more than one
 * owned box), or open dialogs and navigate to the alias, email, password and image pages. Alias
 * changes and reset-email requests finish in callbacks that either show an error or update state
 * on the UI thread. Server counts are taken at construction and again in reloadPage.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Navigation;
using CommonClass;
using SyvoTra.Model;
using SyvoTra.Module.Dialog;
using SyvoTra.Module.httpAPI;
using SyvoTra.Helpers;
using Newtonsoft.Json.Linq;

namespace SyvoTra.View.functionPage
{
    /// <summary>
    /// profilePage.xaml 的互動邏輯
    /// </summary>
    public partial class profilePage : Page
    {
        /// <summary>
        /// Guards initialize so the view model events are subscribed only once for this instance.
        /// </summary>
        private bool bInit = false;
        /// <summary>
        /// Message helper used for warnings and errors. The mirror-blocking branches replace it
        /// with a fresh instance before showing their message.
        /// </summary>
        private SyvoTra.Module.Dialog.Dialog dialog;
        ViewModel.profilePageViewModel vm;
        /// <summary>
        /// Both counts are taken from serverDic when the page is built and again in reloadPage(),
        /// so the email guard follows boxes added or removed since.
        /// </summary>
        private int countOwner = 0;
        private int countMirrored = 0;

        private string old_uuid = "";
        /// <summary>
        /// Holds the alias just sent, because CBsetalias only receives the server response and
        /// needs this value to store on success.
        /// </summary>
        private string _dlg_reponse = "";

        /// <summary>
        /// Copied from vm.mStaue whenever the view model raises its USB status event. It stays
        /// false until that happens. While true, it blocks the email change.
        /// </summary>
        private bool usbStatus = false;

        public profilePage()
        {
            InitializeComponent();
            if (!this.bInit)
                this.initialize();
            this.dialog = new SyvoTra.Module.Dialog.Dialog() ;
            
            old_uuid = serverInfoManager.instance.activeUID;
            countServers();
        }

        private void countServers()
        {
            // Both counts are reset first so repeated calls do not accumulate. One server can add
            // to both tallies.
            countOwner = 0;
            countMirrored = 0;
            foreach (FCInfo fcInfo in serverInfoManager.instance.serverDic.Values)
            {
                    if (fcInfo.isOwner())
                    {
                        countOwner++;
                    }
                    if (fcInfo.isMirror())
                    {
                        countMirrored++;
                    }
                
            }
        }


        private void initialize()
        {
            if (this.DataContext != null)
            {
                // A direct cast, so a DataContext of another type throws here. A null DataContext
                // leaves vm null, no events are subscribed, and none of the handlers below are
                // ever called.
                vm = (ViewModel.profilePageViewModel)this.DataContext;
                if (vm != null)
                {
                    vm.navGoBackEventHandler += new ViewModel.profilePageViewModel.navGoBackHandler(this.GoBack);
                    vm.navLogoutEventHandler += new ViewModel.profilePageViewModel.navLogoutHandler(this.Lougout);
                    vm.navUserAliasNameEventHandler += new ViewModel.profilePageViewModel.navUserAliasNameHandler(this.UserAliasName);
                    vm.navChgEmailEventHandler += new ViewModel.profilePageViewModel.navChgEmailHandler(this.cmdChgemail);
                    vm.navChgpassEventHandler += new ViewModel.profilePageViewModel.navChgpassHandler(this.Chgpassword);
                    vm.navProfileImageEventHandler += new ViewModel.profilePageViewModel.navProfileImageHandler(this.ChgprofileImage);
                    vm.navUSBStatusEventHandler += new ViewModel.profilePageViewModel.navUSBStatusHandler(this.getUSBStatus);
                }
            }
            this.bInit = true;
        }
        //CallBack Section
        private void GoBack()
        {
            // Runs on the UI thread and does nothing when the journal has no back entry.
            Dispatcher.BeginInvoke((Action)(()=> {
                if (NavigationService.CanGoBack)
                {
                    NavigationService.GoBack();
                    return;
                }
            }));
        }

        private void Lougout()
        {
            // Cache removal runs on the thread pool without being awaited, so navigation to the
            // landing page does not wait for it.
            Task.Run(() => {
                imageCacheHelper.instance.removeImageCache(serverInfoManager.instance.login_email);
            });
            Dispatcher.BeginInvoke((Action)(() => {
                // The main page is reset and refreshed before the frame navigates to a new
                // landingPage.
                Page mainHome = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.MAINPAGE);

                ((mainPage2)mainHome).reset_profileImage();
                ((mainPage2)mainHome).UpdateServerInfo();
                ((MainWindow)(Application.Current.MainWindow)).contentframe.NavigationService.Navigate(new landingPage(false, true));
                return;
            }));
        }

        private void UserAliasName()
        {
            if (serverInfoManager.instance.ActiveServer == null)
                return;

            FCInfo server = serverInfoManager.instance.ActiveServer.shallowCopy();
            // Model 1 while mirror replication is running cannot change its alias.
            if (server.modelID == 1 && server.mirrorReplicating)
            {
                this.dialog = new SyvoTra.Module.Dialog.Dialog();
                this.dialog.Msg1btn(Properties.Resources.com_warning, Properties.Resources.more_changealias_mirror);
                return;
            }

            SyvoTra.View.dialog.promptDialog proDia = new View.dialog.promptDialog(Properties.Resources.more_changealias);
            proDia.Owner = Application.Current.MainWindow;
            proDia.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            proDia.MaxAsciiLenth = 32;
            bool? result = proDia.ShowDialog();
            if (result.HasValue && result.Value == true)
            {
                // An empty answer returns silently and sends no request.
                if ("" == proDia.ResponseText)//plz input
                    return;

                if (this.vm != null)
                {
                    if (serverInfoManager.instance.ActiveServer == null)
                        return;

                    // The active server is read again after the modal dialog, because it may have
                    // become null while the dialog was open.
                    FCInfo server2 = serverInfoManager.instance.ActiveServer.shallowCopy();

                    // Entering the current alias again sends no request.
                    if (proDia.ResponseText != this.vm.txtUserAliasName)
                    {
                        _dlg_reponse = proDia.ResponseText;
                        ZendafenAPI.setUserAlias(server2, "", proDia.ResponseText, this.CBsetalias);
                    }

                }
            }
        }

        private void CBsetalias(JObject jsonObj, System.Net.Http.Headers.HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
        {
            if (jsonObj == null)
            {
                this.dialog.jsonNull();
                return;
            }
            // A missing rtn becomes -1, so it counts as failure. Any nonzero value shows the
            // no-network message.
            int rtn = jsonObj.GetValue("rtn", -1);
            if (rtn != 0)
                this.dialog.Msg(Properties.Resources.login_nonetwork, Properties.Resources.login_checkwifi);
            else
            {
                // The new alias is written to ActiveServer and the bindings are notified on the UI
                // thread. The response carries no alias, which is why _dlg_reponse is used.
                this.Dispatcher.BeginInvoke((Action)(() => {
                    if (serverInfoManager.instance.ActiveServer == null)
                        return;

                    serverInfoManager.instance.ActiveServer.userAlias = _dlg_reponse;
                    this.vm.RaisePropertyChanged("txtUserAliasName");

                    this.vm.notifyUserAliasChanged();
                }));
            }
        }

        private void cmdChgemail()
        {
            if (serverInfoManager.instance.ActiveServer == null)
                return;

            FCInfo server = serverInfoManager.instance.ActiveServer.shallowCopy();
            // Checks run in this order: USB first, then any mirrored server or replication on the
            // active server, then owning two or more boxes. Example: owning 2 boxes with none
            // mirrored and USB off shows the multi-owner warning.
            if (usbStatus)
            {
                this.dialog.Msg1btn(Properties.Resources.com_notice, Properties.Resources.more_changeemail_usb);
                return;
            }
            else if(countMirrored > 0 || server.mirrorReplicating){
                this.dialog.Msg1btn(Properties.Resources.com_warning, Properties.Resources.more_changeemail_mirror);
                return;
            }
            else if (countOwner >= 2)
            {
                this.dialog.Msg1btn(Properties.Resources.com_warning, Properties.Resources.more_changeemail_multi);
                return;
            }

            NavigationService.Navigate(new changeEmailPage());
            mainWindowHelper.instance.hideBusyIndicator();
        }

        private void Chgpassword()//CallBack
        {
            if (serverInfoManager.instance.ActiveServer == null)
                return;

            FCInfo server = serverInfoManager.instance.ActiveServer.shallowCopy();

            // The same model 1 mirror rule as the alias change blocks the password change.
            if (server.modelID == 1 && server.mirrorReplicating)
            {
                this.dialog = new SyvoTra.Module.Dialog.Dialog();
                this.dialog.Msg1btn(Properties.Resources.com_warning, Properties.Resources.more_changepwd_mirror);
                return;
            }

            SyvoTra.View.dialog.messageDialog checkforgetpwd = new View.dialog.messageDialog(Properties.Resources.login_resetpwd, Properties.Resources.more_changepwd_des);
            checkforgetpwd.Owner = Application.Current.MainWindow;
            checkforgetpwd.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            checkforgetpwd.ShowDialog();
            // Only a confirmed dialog (DialogResult true) sends the reset email. Cancel or close
            // does nothing.
            bool? dlg_result = checkforgetpwd.DialogResult;
            if (dlg_result.HasValue && dlg_result.Value == true)
            {
                // Shown here and hidden by CBvalid on every path.
                mainWindowHelper.instance.showBusyIndicator();
                PubAPI.sendResetPasswordEmail(serverInfoManager.instance.login_email, this.CBvalid);
            }
        }

        public void CBvalid(JObject jsonObj, System.Net.Http.Headers.HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders) //For the call back of sendcode
        {
            if (jsonObj == null)
            {
                mainWindowHelper.instance.hideBusyIndicator();
                this.dialog.jsonNull();
                return;
            }

            int setState = jsonObj.GetValue("rtn", -1);
            string debugMsg = jsonObj.GetValue("debug", "");
            if (setState != 0)
            {
                mainWindowHelper.instance.hideBusyIndicator();
                // The server's debug text "ignore request" selects the try-again-in-5-minutes
                // message. Any other failure shows the generic one.
                if (debugMsg == "ignore request")
                {
                    this.dialog.Msg1btn(Properties.Resources.com_warning, Properties.Resources.login_sendcode_5min);
                }
                else
                {
                    this.dialog.Msg1btn(Properties.Resources.login_sendcode_fail, Properties.Resources.login_tryagainlater);
                }
            }
            else
            {
                // Navigation is queued on the dispatcher, so the busy indicator is hidden before
                // changePasswordPage appears.
                Dispatcher.BeginInvoke((Action)(() => {
                    NavigationService.Navigate(new changePasswordPage());
                }));
                mainWindowHelper.instance.hideBusyIndicator();
            }
        }

        private void ChgprofileImage()
        {
            if (serverInfoManager.instance.ActiveServer == null)
                return;

            FCInfo server = serverInfoManager.instance.ActiveServer.shallowCopy();

            // Same mirror rule again. Here the warning goes through Msg rather than Msg1btn, and
            // no navigation happens.
            if (server.mirrorReplicating && server.modelID == 1)
            {
                string msg = Properties.Resources.more_profileimage_mirror;
                this.dialog.Msg(Properties.Resources.com_warning, msg, false);
            }
            else
            {
                NavigationService.Navigate(new profileImagePage());
            }
        }

        private void getUSBStatus()
        {
            // Called by the view model's USB status event. This is the only place usbStatus
            // changes.
            this.usbStatus = this.vm.mStaue;
        }

        public void reloadPage()
        {
            // Called when the page is shown again. It refreshes the bindings, recounts the owned
            // and mirrored servers and asks the view model for the USB status again.
            this.old_uuid = serverInfoManager.instance.activeUID;
            countServers();


            if (this.vm != null)
            {
                this.vm.RaisePropertyChanged("txtUserAliasName");
                this.vm.RaisePropertyChanged("txtEmail");
                this.vm.RaisePropertyChanged("profileImage");
                // The USB answer arrives through the navUSBStatus event. Until it does,
                // cmdChgemail uses the previous value.
                this.vm.GetUSBstatus();
            }
        }
    }
}
