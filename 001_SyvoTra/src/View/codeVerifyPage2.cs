/*
 * Runs the email-verification step that either claims a device or, in ezlink mode, changes a
 * device user's password. Input comes from the view model's events or the Enter key. Each reply
 * callback starts the next call: validatedEmail → CBvalid → set_email_binding → CBemailbinding,
 * then either claim_device → CBclaim or change_password → CBchgpass. The shared state is in
 * serverInfoManager.instance: the claim email, code, password and tkuid must be set before
 * verification starts, and serverDic entries plus the active server are updated on success. Each
 * step stops with a one-button dialog on a null reply or a nonzero "rtn", and UI work goes through
 * the dispatcher.
 */
using System.Runtime.CompilerServices;
using System;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Threading;
using System.Timers;
using Newtonsoft.Json.Linq;
using SyvoTra.ViewModel;
using SyvoTra.Module.httpAPI;
using SyvoTra.Model;
using SyvoTra.Helpers;
using SyvoTra.Module.ConnectionMgr;
using CommonClass;
using SyvoTra.Module.LoginDevice;
using SyvoTra.View.dialog;
using SyvoTra.Module.ClaimDevice;
using SyvoTra.Module.Dialog;
using Newtonsoft.Json;
using SyvoTra.Properties;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net;
namespace SyvoTra.View
{
    public partial class codeVerifyPage2 : Page
    {
        /// <summary>
        /// Set by initialize so the constructor wires the view-model events only once; it becomes
        /// true even when DataContext was null, and then vm stays null.
        /// </summary>
        bool bInit = false;
        /// <summary>
        /// Uuid of the server that was active just before CBclaim switched to the claimed device.
        /// </summary>
        public string oldUuid = "";
        /// <summary>
        /// Fixed in the constructor: true when ezlink_tkuid is non-empty. It sends
        /// set_email_binding and CBemailbinding down the password-change path instead of the claim
        /// path.
        /// </summary>
        private bool _ezlink = false;

        private SyvoTra.Module.Dialog.Dialog dialog;
        private codeVerifyPage2ViewModel vm;

        /// <summary>
        /// Shallow copy of the server that was active before a claim, or null if none was;
        /// navMainPage(false) uses its uuid to switch back to it.
        /// </summary>
        public CommonClass.FCInfo oldFCinfo;

        public codeVerifyPage2()
        {
            dialog = new SyvoTra.Module.Dialog.Dialog();
            this.InitializeComponent();

            if (!bInit)
            {
                initialize();
            }

            if (serverInfoManager.instance.ezlink_tkuid != "")
            {
                _ezlink = true;
            }
        }

        /// <summary>
        /// Takes the view model from DataContext, which has to be set by InitializeComponent for
        /// this to succeed, and subscribes this page's methods to its back, verify, send-again,
        /// toast and main-page events. With a null DataContext nothing is subscribed.
        /// </summary>
        private void initialize()
        {
            if (this.DataContext != null)
            {
                this.vm = (codeVerifyPage2ViewModel)this.DataContext;

                if (this.vm != null)
                {
                    this.vm.navSendAgainEventHandler += new codeVerifyPage2ViewModel.navSendAgainHandler(navSendAgain);
                    this.vm.navVerifyEventHandler += new codeVerifyPage2ViewModel.navVerifyHandler(navVerifyCode);
                    this.vm.navBackEventHandler += new codeVerifyPage2ViewModel.navBackHandler(navBack);
                    vm.showToastEventHandler += Vm_showToastEventHandler;
                    vm.navMainPageEventHandler += new codeVerifyPage2ViewModel.navMainPageHandler(navMainPage);
                }
            }

            bInit = true;
        }

        private void Vm_showToastEventHandler()
        {
            // A toast runs in three stages: the grid shows and showToast plays now, fadeoutToast
            // plays hideToast after 5000 ms, and hideToastGrid collapses the grid 3000 ms after
            // that, so about 8 seconds in total.
            System.Windows.Application.Current.Dispatcher.BeginInvoke((Action)(() =>
            {
                toastGrid.Visibility = Visibility.Visible;
                var _showToastStoryboard = this.FindResource("showToast") as Storyboard;
                if (_showToastStoryboard != null)
                {
                    this.BeginStoryboard(_showToastStoryboard);
                }

                // A new timer is made for each toast; its 5000 ms period never repeats, because
                // fadeoutToast disables it on the first tick.
                _fadeoutTimer = new System.Threading.Timer(fadeoutToast, null, 5000, 5000);
            }));
        }

        System.Threading.Timer _fadeoutTimer;
        /// <summary>
        /// Timer callbacks run on a thread-pool thread, so this only stops the timer there and
        /// passes all UI work to the dispatcher.
        /// </summary>
        public void fadeoutToast(object stateInfo)
        {
            _fadeoutTimer.Change(Timeout.Infinite, Timeout.Infinite);
            System.Windows.Application.Current.Dispatcher.BeginInvoke((Action)(() =>
            {
                toastGrid.Visibility = Visibility.Visible;
                var _hideToastStoryboard = this.FindResource("hideToast") as Storyboard;
                if (_hideToastStoryboard != null)
                {
                    this.BeginStoryboard(_hideToastStoryboard);
                }

                _hideGridTimer = new System.Threading.Timer(hideToastGrid, null, 3000, 3000);
            }));
        }

        System.Threading.Timer _hideGridTimer;
        /// <summary>
        /// Last toast stage: disables its own timer after one tick and collapses the grid on the UI
        /// thread.
        /// </summary>
        public void hideToastGrid(object stateInfo)
        {
            _hideGridTimer.Change(Timeout.Infinite, Timeout.Infinite);
            System.Windows.Application.Current.Dispatcher.BeginInvoke((Action)(() =>
            {
                toastGrid.Visibility = Visibility.Collapsed;
            }));
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Goes back only when the navigation journal has a previous page; otherwise nothing
        /// happens.
        /// </summary>
        private void navBack()
        {
            Dispatcher.BeginInvoke((Action)(() =>
            {
                if (NavigationService.CanGoBack)
                {
                    NavigationService.GoBack();
                }
            }));
        }

        private void navSendAgain()
        {
        }

        /// <summary>
        /// Enter submits the code, but is ignored while the view model's enbVerify is false.
        /// Otherwise strCode is copied into claim_validation_code, which navVerifyCode reads.
        /// </summary>
        private void txtBoxCode_KeyDown(object sender, KeyEventArgs e)
        {
            if (this.DataContext != null)
            {
                if (e.Key == Key.Return)
                {
                    if (((codeVerifyPage2ViewModel)this.DataContext).enbVerify == false)
                    {
                        return;
                    }
                    serverInfoManager.instance.claim_validation_code = ((codeVerifyPage2ViewModel)this.DataContext).strCode;
                    navVerifyCode();
                }
            }
        }

        /// <summary>
        /// Starts the chain: shows the busy indicator, requires a non-empty claim email and
        /// validation code from serverInfoManager, and sends both to PubAPI.validatedEmail, whose
        /// reply arrives at CBvalid.
        /// </summary>
        private void navVerifyCode()
        {

            mainWindowHelper.instance.showBusyIndicator();
            string email = serverInfoManager.instance.claim_device_email;
            if (email == "")
            {
                dialog.Msg1btn(Properties.Resources.com_error, Properties.Resources.login_resetpwd_nomail);
                return;
            }
            string code = serverInfoManager.instance.claim_validation_code;
            if (code == "")
            {
                dialog.Msg1btn(Properties.Resources.login_vcode_fail, Properties.Resources.login_wrongvcode);
                return;
            }

            PubAPI.validatedEmail(email, code, CBvalid);

        }

        /// <summary>
        /// Passes only when rtn is 0 and status is exactly "auth ok". A missing rtn reads as -1 and
        /// a missing status as "", and either one counts as a wrong code.
        /// </summary>
        public void CBvalid(Newtonsoft.Json.Linq.JObject jsonObj, System.Net.Http.Headers.HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
        {
            if (jsonObj == null)
            {
                dialog.jsonNull();
                return;
            }
            int rtn = jsonObj.GetValue<int>("rtn", -1);
            string status = jsonObj.GetValue<string>("status", "");
            if (rtn != 0 || status != "auth ok")
            {
                dialog.Msg1btn(Properties.Resources.login_vcode_fail, Properties.Resources.login_wrongvcode);
                return;
            }

            set_email_binding();
        }

        /// <summary>
        /// Picks the target server: claim_device_tkuid normally, ezlink_tkuid in ezlink mode. That
        /// entry must exist in serverDic and be accessible. The normal path maps the email as owner
        /// with user name "owner" and flag true; the ezlink path uses ezlink_owner and ezlink_user
        /// with flag false. The reply goes to CBemailbinding.
        /// </summary>
        public void set_email_binding()
        {
            FCInfo info = new FCInfo();
            string email = serverInfoManager.instance.claim_device_email;
            string code = serverInfoManager.instance.claim_validation_code;

            if (!this._ezlink)
            {
                if (!serverInfoManager.instance.serverDic.ContainsKey(serverInfoManager.instance.claim_device_tkuid))
                {
                    dialog.Msg1btn(Properties.Resources.login_connectionerror, Properties.Resources.login_tryagainlater);
                    return;
                }
                if (!serverInfoManager.instance.serverDic[serverInfoManager.instance.claim_device_tkuid].accessible)
                {
                    dialog.Msg1btn(Properties.Resources.login_connectionerror, Properties.Resources.login_tryagainlater);
                    return;
                }
                info.ownerId = email;
                info.username = "owner";

                PubAPI.validatedCodeMapping(info, email, code, true, CBemailbinding);
            }
            else
            {
                if (!serverInfoManager.instance.serverDic.ContainsKey(serverInfoManager.instance.ezlink_tkuid))
                {
                    dialog.Msg1btn(Properties.Resources.login_connectionerror, Properties.Resources.login_tryagainlater);
                    return;
                }
                // The ezlink path also needs a non-empty zendafenToken, because change_password
                // sends that token with the request.
                if (!serverInfoManager.instance.serverDic[serverInfoManager.instance.ezlink_tkuid].accessible || serverInfoManager.instance.serverDic[serverInfoManager.instance.ezlink_tkuid].zendafenToken == "")
                {
                    dialog.Msg1btn(Properties.Resources.login_connectionerror, Properties.Resources.login_tryagainlater);
                    return;
                }
                info.ownerId = serverInfoManager.instance.ezlink_owner;
                info.username = serverInfoManager.instance.ezlink_user;

                PubAPI.validatedCodeMapping(info, email, code, false, CBemailbinding);
            }
        }

        /// <summary>
        /// After a successful mapping (rtn 0), branches on the same _ezlink flag that
        /// set_email_binding used, so the second request matches the first.
        /// </summary>
        public void CBemailbinding(Newtonsoft.Json.Linq.JObject jsonObj, System.Net.Http.Headers.HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
        {
            if (jsonObj == null)
            {
                dialog.jsonNull();
                return;
            }

            int rtn = jsonObj.GetValue<int>("rtn", -1);
            if (rtn != 0)
            {
                dialog.Msg1btn(Properties.Resources.login_createconnection_fail, Properties.Resources.login_tryagainlater);
                return;
            }

            if (!_ezlink)
            {
                claim_device();
            }
            else
            {
                change_password();
            }
        }

        /// <summary>
        /// Copies the ezlink server entry's user name, host, port and token into a fresh FCInfo. It
        /// then asks for that user's password to become claim_device_password, with the reply going
        /// to CBchgpass.
        /// </summary>
        private void change_password()
        {
            FCInfo info = new FCInfo
            {
                username = serverInfoManager.instance.serverDic[serverInfoManager.instance.ezlink_tkuid].username,
                hostname = serverInfoManager.instance.serverDic[serverInfoManager.instance.ezlink_tkuid].hostname,
                zendafenPort = serverInfoManager.instance.serverDic[serverInfoManager.instance.ezlink_tkuid].zendafenPort,
                zendafenToken = serverInfoManager.instance.serverDic[serverInfoManager.instance.ezlink_tkuid].zendafenToken
            };

            string password = serverInfoManager.instance.claim_device_password;

            ZendafenAPI.userChangePassword(info, info.username, password, CBchgpass);

        }

        /// <summary>
        /// On rtn 0, saves the new password into serverDic, refreshes tokens for that server and
        /// makes it the active server. The uuid is stored through LoginDeviceDB, then the main page
        /// is shown.
        /// </summary>
        public void CBchgpass(Newtonsoft.Json.Linq.JObject jsonObj, System.Net.Http.Headers.HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
        {
            if (jsonObj == null)
            {
                dialog.jsonNull();
                return;
            }

            int ret = jsonObj.GetValue<int>("rtn", -1);

            if (ret != 0)
            {
                dialog.Msg1btn(Properties.Resources.login_resetpwd_fail, Properties.Resources.login_tryagainlater);
                return;
            }

            string serverTkuid = serverInfoManager.instance.ezlink_tkuid;
            // The dictionary object itself is locked while the entry's password is written, so any
            // code taking the same lock sees a consistent entry.
            lock (serverInfoManager.instance.serverDic)
            {
                serverInfoManager.instance.serverDic[serverTkuid].password = serverInfoManager.instance.claim_device_password;
            }

            ConnMgr.instance.refresh_all_token(serverTkuid);
            // Blocks the callback's thread for 2 seconds between the token refresh and the switch
            // of the active server.
            Thread.Sleep(2000);

            serverInfoManager.instance.activeUID = serverTkuid;
            serverInfoManager.instance.ActiveServer = serverInfoManager.instance.serverDic[serverTkuid];
            LoginDeviceDB.set_active_uuid(serverInfoManager.instance.activeUID);

            // login_email is overwritten only when the claim email is neither null nor empty.
            if (serverInfoManager.instance.claim_device_email != null && serverInfoManager.instance.claim_device_email != "")
            {
                serverInfoManager.instance.login_email = serverInfoManager.instance.claim_device_email;
            }

            Dispatcher.BeginInvoke((Action)(() =>
            {
                mainWindowHelper.instance.hideBusyIndicator();

                // If the page is no longer hosted, NavigationService is null; the busy indicator
                // is still hidden but no navigation happens.
                if (NavigationService != null)
                {
                    mainPage2 mainPage = (mainPage2)pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.MAINPAGE);
                    mainPage.UpdateServerInfo();
                    mainPage.reset_profileImage();
                    NavigationService.Navigate(mainPage);
                }

            }));
        }

        /// <summary>
        /// Reads the claimed entry's hostname and port under the serverDic lock and authenticates
        /// with the claim email and password. The claim is sent with claim_raid_type, and the reply
        /// goes to CBclaim.
        /// </summary>
        private void claim_device()
        {
            FCInfo info = new FCInfo();

            string claim_uuid = serverInfoManager.instance.claim_device_tkuid;

            lock (serverInfoManager.instance.serverDic)
            {
                info.hostname = serverInfoManager.instance.serverDic[claim_uuid].hostname;
                info.zendafenPort = serverInfoManager.instance.serverDic[claim_uuid].zendafenPort;
            }
            info.username = serverInfoManager.instance.claim_device_email;
            info.password = serverInfoManager.instance.claim_device_password;

            ZendafenAPI.claim(info, serverInfoManager.instance.claim_raid_type, CBclaim);
        }

        /// <summary>
        /// On a successful claim, stores the owner credentials in the claimed entry and waits until
        /// the device is ready. It then refreshes tokens, makes the device active and runs a
        /// firmware check that decides the final screen.
        /// </summary>
        private void CBclaim(Newtonsoft.Json.Linq.JObject jsonObj, System.Net.Http.Headers.HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
        {
            if (jsonObj == null)
            {
                dialog.jsonNull();
                return;
            }
            int ret = jsonObj.GetValue<int>("rtn", -1);

            if (ret != 0) // claim fail
            {
                dialog.Msg1btn(Properties.Resources.login_claim_fail, Properties.Resources.login_tryagainlater);
                return;
            }

            string claim_uuid = serverInfoManager.instance.claim_device_tkuid;

            // add owner&device in server manager
            lock (serverInfoManager.instance.serverDic)
            {
                serverInfoManager.instance.serverDic[claim_uuid].username = "owner";
                serverInfoManager.instance.serverDic[claim_uuid].ownerId = serverInfoManager.instance.claim_device_email;
                serverInfoManager.instance.serverDic[claim_uuid].password = serverInfoManager.instance.claim_device_password;
            }

            // The readiness wait comes before the token refresh, and the claimed device is made
            // active only after both.
            ClaimDeviceUtil.wait_claim_device_is_ready(claim_uuid);

            ConnMgr.instance.refresh_all_token(claim_uuid);
            Thread.Sleep(2000);

            if (serverInfoManager.instance.claim_device_email != null && serverInfoManager.instance.claim_device_email != "")
            {
                serverInfoManager.instance.login_email = serverInfoManager.instance.claim_device_email;
            }

            // The previous active server is saved before the switch below, so navMainPage(false)
            // can restore it later.
            oldUuid = serverInfoManager.instance.activeUID;
            // No box is active yet when the claim comes from the sign-in page (loginPage3).
            oldFCinfo = serverInfoManager.instance.ActiveServer?.shallowCopy();

            serverInfoManager.instance.activeUID = claim_uuid;
            serverInfoManager.instance.ActiveServer = serverInfoManager.instance.serverDic[claim_uuid];
            LoginDeviceDB.set_active_uuid(serverInfoManager.instance.activeUID);

            serverInfoManager.instance.ActiveServer = serverInfoManager.instance.serverDic[claim_uuid];
            // The firmware check works on a shallow copy of the now-active entry.
            CommonClass.FCInfo info = serverInfoManager.instance.ActiveServer.shallowCopy();

            Dispatcher.BeginInvoke((Action)(() =>
            {
                // A null firmware reply goes straight to navMainPage(true), which keeps the
                // claimed device active and shows the claim-done dialog.
                ZendafenAPI.fwCheckNew(info, (Newtonsoft.Json.Linq.JObject jObj, System.Net.Http.Headers.HttpResponseHeaders header, System.Net.WebHeaderCollection wcHeader) =>
                {
                    if (jObj == null)
                    {
                        navMainPage(true);
                        return;
                    }

                    Console.WriteLine(jObj.ToString());
                    string status = jObj.GetValue<string>("status", "");
                    int retVal = jObj.GetValue<int>("rtn", -1);

                    if (ret == 0)
                    {
                        // The version is whatever follows the fixed prefix; for example "new
                        // firmware available = 2.0.1" gives fwVersion "2.0.1", and the view
                        // model's upgradeFwVersion then runs on the UI thread.
                        if (status.StartsWith("new firmware available = "))
                        {
                            string s = status.Substring("new firmware available = ".Length);
                            this.vm.fwVersion = s;
                            System.Windows.Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                            {
                                vm.upgradeFwVersion();
                            }));
                        }
                        else
                        {
                            System.Windows.Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                            {
                                mainWindowHelper.instance.hideBusyIndicator();
                                messageDialog msgDialog = new messageDialog(Properties.Resources.login_claimdone_title, Properties.Resources.login_claimdone_des, false)
                                {
                                    Owner = Application.Current.MainWindow,
                                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                                };
                                msgDialog.ShowDialog();

                                mainPage2 mainPage = (mainPage2)pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.MAINPAGE);
                                mainPage.UpdateServerInfo();
                                mainPage.reset_profileImage();

                                // The page is navigated to only when isLogin() is false and the
                                // page is still hosted.
                                if (!serverInfoManager.instance.isLogin() && NavigationService != null)
                                {
                                    NavigationService.Navigate(mainPage);
                                }
                            }));
                        }
                    }
                });

            }));
        }

        /// <summary>
        /// Called with true from the firmware check and with false from the view model's main-page
        /// event. Only the false case restores the server saved in oldFCinfo, and both cases then
        /// show the claim-done dialog and refresh the main page.
        /// </summary>
        private void navMainPage(bool isClaimedDevice)
        {
            // Restoring needs a saved server, and its uuid must still be a key of serverDic; the
            // restored uuid is also persisted through LoginDeviceDB.
            if (!isClaimedDevice && oldFCinfo != null)
            {
                serverInfoManager.instance.activeUID = oldFCinfo.uuid;
                serverInfoManager.instance.ActiveServer = serverInfoManager.instance.serverDic[oldFCinfo.uuid];
                LoginDeviceDB.set_active_uuid(serverInfoManager.instance.activeUID);
            }

            System.Windows.Application.Current.Dispatcher.BeginInvoke((Action)(() =>
            {
                mainWindowHelper.instance.hideBusyIndicator();
                messageDialog msgDialog = new messageDialog(Properties.Resources.login_claimdone_title, Properties.Resources.login_claimdone_des, false)
                {
                    Owner = Application.Current.MainWindow,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                msgDialog.ShowDialog();

                mainPage2 mainPage = (mainPage2)pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.MAINPAGE);
                mainPage.UpdateServerInfo();
                mainPage.reset_profileImage();

                if (!serverInfoManager.instance.isLogin() && NavigationService != null)
                {
                    NavigationService.Navigate(mainPage);
                }
            }));
        }
    }
}
