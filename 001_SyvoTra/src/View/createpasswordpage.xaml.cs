/*
 * Walks a device through the password step of connecting to it. Both password boxes are capped at
 * 32 characters and checked as the user types. On Next it opens a P2P link, then polls every 3
 * seconds until the shared server dictionary reports the device accessible. It then chains
 * asynchronous calls: an email/validation-code mapping, followed by either a claim or a password
 * change. Every branch point tests whether serverInfoManager.instance.ezlink_tkuid is empty.
 * Results are written to serverInfoManager and LoginDeviceDB, and UI work is posted to a
 * dispatcher before the main page or the view model's firmware upgrade takes over.
 */
using SyvoTra.Helpers;
using SyvoTra.Model;
using SyvoTra.Module;
using SyvoTra.Properties;
using SyvoTra.ViewModel;
using CefSharp.Wpf;
using CommonClass;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using ZetaLongPaths;
using System.Windows.Threading;
using System.Windows;
using System.Windows.Input;
using SyvoTra.Module.LoginDevice;
using SyvoTra.Module.httpAPI;
using SyvoTra.Module.ClaimDevice;
using SyvoTra.Module.EZLink;
using SyvoTra.Module.Dialog;

namespace SyvoTra.View
{
    /// <summary>
    /// createPasswordPage.xaml 的互動邏輯
    /// </summary>
    public partial class createPasswordPage : Page
    {
        /// <summary>
        /// Moment Next started the connection attempt; connectionChecker subtracts it from the
        /// current time when deciding between retrying and showing the Wi-Fi error.
        /// </summary>
        DateTime connectStartTime;
        /// <summary>
        /// One-shot timer (period Timeout.Infinite) that runs connectionChecker on a thread-pool
        /// thread; it is created on the first navNext and re-armed with Change afterwards, so
        /// repeated Next presses reuse one timer.
        /// </summary>
        System.Threading.Timer _connectionTimer;
        bool bInit;
        /// <summary>
        /// Shared dialog helper used by the failure paths on this page.
        /// </summary>
        Module.Dialog.Dialog dialog = new Module.Dialog.Dialog();
        /// <summary>
        /// View model taken from the DataContext at construction; the password handlers write into
        /// it and the firmware branch of CBclaim calls its upgrade method.
        /// </summary>
        private createPasswordPageViewModel vm;
        /// <summary>
        /// Firmware version text parsed from the update check in CBclaim.
        /// </summary>
        private string fwVersion = "";

        public createPasswordPage()
        {
            InitializeComponent();
            if (!bInit)
            {
                initialize();
            }
        }
        /// <summary>
        /// Hooks the view model's three navigation events to this page's handlers; it relies on the
        /// DataContext already being set after InitializeComponent, otherwise vm stays null and no
        /// event is wired.
        /// </summary>
        private void initialize()
        {
            if (this.DataContext != null)
            {
                vm = (createPasswordPageViewModel)this.DataContext;
                if (vm != null)
                {
                    vm.navNextEventHandler += navNext;
                    vm.navBackEventHandler += navBack;
                    vm.navMainPageEventHandler += navMainPage;
                }
            }
            bInit = true;
        }

        /// <summary>
        /// Mirrors the first password box into vm.strPassword, capped at 32 characters, so pasting
        /// 40 characters keeps the first 32. An empty box hides the warning rather than flagging
        /// it, so the error appears only once something has been typed.
        /// </summary>
        private void PasswordBox_PasswordChanged1(object sender, RoutedEventArgs e)
        {
            if (((PasswordBox)sender).Password.Length > 32)
            {
                ((PasswordBox)sender).Password = ((PasswordBox)sender).Password.Substring(0, 32);
            }
            vm.strPassword = ((PasswordBox)sender).Password;
            if (vm.strPassword.Length == 0)
            {
                invald_text1.Visibility = Visibility.Collapsed;
                return;
            }
            // A true result from the symbol check means the text passes and the warning is
            // collapsed; a false result shows it.
            if (LoginDeviceUtil.check_valid_password_symbol(vm.strPassword))
            {
                invald_text1.Visibility = Visibility.Collapsed;
            }
            else
            {
                invald_text1.Visibility = Visibility.Visible;
            }
        }
        
        /// <summary>
        /// Same cap and check as the first box, but for the confirmation field, writing
        /// vm.strPassword2 and driving its own warning text.
        /// </summary>
        private void PasswordBox_PasswordChanged2(object sender, RoutedEventArgs e)
        {
            if (((PasswordBox)sender).Password.Length > 32)
            {
                ((PasswordBox)sender).Password = ((PasswordBox)sender).Password.Substring(0, 32);
            }
            vm.strPassword2 = ((PasswordBox)sender).Password;
            if (vm.strPassword2.Length == 0)
            {
                invald_text2.Visibility = Visibility.Collapsed;
                return;
            }
            if (LoginDeviceUtil.check_valid_password_symbol(vm.strPassword2))
            {
                invald_text2.Visibility = Visibility.Collapsed;
            }
            else
            {
                invald_text2.Visibility = Visibility.Visible;
            }
        }
        
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Posted through the dispatcher so view-model events can navigate from any thread; does
        /// nothing when the back stack is empty.
        /// </summary>
        private void navBack()
        {
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                if (NavigationService.CanGoBack)
                {
                    NavigationService.GoBack();
                }
            }));
        }

        /// <summary>
        /// Starts the connection step. An empty ezlink_tkuid means a device to be claimed, which
        /// needs its claim uid, user and password; otherwise the EZLink user and password must be
        /// present. Either branch opens the P2P link, or shows a dialog and returns when a
        /// credential is empty.
        /// </summary>
        private void navNext()
        {
            mainWindowHelper.instance.showBusyIndicator();
            if (serverInfoManager.instance.ezlink_tkuid == "")
            {
                if (serverInfoManager.instance.claim_device_tkuid == "" ||
                     serverInfoManager.instance.claim_device_tkuser == "" ||
                     serverInfoManager.instance.claim_device_tkpass == "")
                {
                    dialog.Msg1btn(Properties.Resources.login_nodevicefound, Properties.Resources.login_tryagainlater);
                    return;
                }
                ClaimDeviceUtil.set_unclaim_device_p2p();
            }
            else
            {
                if (serverInfoManager.instance.ezlink_tkuser == "" ||
                     serverInfoManager.instance.ezlink_tkpass == "")
                {
                    dialog.Msg1btn(Properties.Resources.login_nodevicefound, Properties.Resources.login_tryagainlater);
                    return;
                }
                EZlinkUtil.set_ezlink_device_p2p();
            }
            // The start time and a 3000 ms one-shot schedule mean connectionChecker first runs 3
            // seconds after Next and then re-arms itself for each further attempt.
            connectStartTime = DateTime.Now;
            if (_connectionTimer == null)
            {
                _connectionTimer = new System.Threading.Timer(connectionChecker, null, 3000, Timeout.Infinite);
            }
            else
            {
                _connectionTimer.Change(3000, Timeout.Infinite);
            }
        }
        
        private void connectionChecker(object stateInfo)
        {
            // Stops the timer first so no further tick starts while this check and the calls it
            // triggers are running.
            _connectionTimer.Change(Timeout.Infinite, Timeout.Infinite);
            bool connectionSuc = false;
            // Same rule as navNext: the EZLink uid wins, and the claim uid is used only when it is
            // empty.
            string uuid = serverInfoManager.instance.ezlink_tkuid;
            if (serverInfoManager.instance.ezlink_tkuid == "")
                uuid = serverInfoManager.instance.claim_device_tkuid;
            // Without a server dictionary there is nothing to check, so the busy indicator is
            // removed and polling ends.
            if (serverInfoManager.instance.serverDic == null)
            {
                mainWindowHelper.instance.hideBusyIndicator();
                return;
            }
            // Values are copied to a list under the dictionary's lock, the same lock claim_device,
            // CBchgpass and CBclaim take when they touch entries.
            lock (serverInfoManager.instance.serverDic)
            {
                List<FCInfo> infoList = serverInfoManager.instance.serverDic.Values.ToList();
                foreach (FCInfo info in infoList)
                {
                    // Success needs both a matching uuid and the accessible flag; an entry that
                    // exists but is not yet accessible keeps the polling going.
                    if (info.uuid == uuid && info.accessible == true)
                    {
                        connectionSuc = true;
                        break;
                    }
                }
            }
            if (connectionSuc)
            {
                set_email_binding();
            }
            else
            {
                TimeSpan span = DateTime.Now - connectStartTime;
                if (span.Seconds > 30)
                {
                    dialog.Msg1btn(Properties.Resources.com_error, Properties.Resources.login_checkwifi);
                }
                else
                {
                    // Not reachable yet, so the one-shot timer is re-armed for another check in 3
                    // seconds.
                    _connectionTimer.Change(3000, Timeout.Infinite);
                }
            }
        }
        
        /// <summary>
        /// Maps the user's email and validation code to the device before it is claimed or its
        /// password is changed. For a device being claimed, the owner is the email itself with
        /// username "owner", and the flag sent is true. On the EZLink path, the stored owner and
        /// user are sent with false. Both paths report to CBemailbinding.
        /// </summary>
        public void set_email_binding()
        {
            FCInfo info = new FCInfo();
            string login_email = serverInfoManager.instance.claim_device_email;
            string validation_code = serverInfoManager.instance.claim_validation_code;
            if (serverInfoManager.instance.ezlink_tkuid == "")
            {
                info.ownerId = login_email;
                info.username = "owner";
                PubAPI.validatedCodeMapping(info,
                                            login_email,
                                            validation_code,
                                            true,
                                            CBemailbinding);
            }
            else
            {
                info.ownerId = serverInfoManager.instance.ezlink_owner;
                info.username = serverInfoManager.instance.ezlink_user;
                PubAPI.validatedCodeMapping(info,
                                            login_email,
                                            validation_code,
                                            false,
                                            CBemailbinding);
            }
        }
        
        /// <summary>
        /// Result of the email mapping. A null body shows the generic JSON error, and a missing
        /// "rtn" defaults to -1, so it fails like any non-zero code. On success it tests
        /// ezlink_tkuid again to continue with claim_device or change_password, matching the branch
        /// navNext took.
        /// </summary>
        public void CBemailbinding(Newtonsoft.Json.Linq.JObject jsonObj, System.Net.Http.Headers.HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
        {
            if (jsonObj == null)
            {
                dialog.jsonNull();
                return;
            }
            int rtn = jsonObj.GetValue("rtn", -1);
            if (rtn != 0)
            {
                dialog.Msg1btn(Properties.Resources.login_createconnection_fail, Properties.Resources.login_tryagainlater);
                return;
            }
            if (serverInfoManager.instance.ezlink_tkuid == "")
            {
                claim_device();
            }
            else
            {
                change_password();
            }

        }
        
        /// <summary>
        /// Changes the account password on an EZLink device. The request target copies username,
        /// host, port and token from the device's serverDic entry, and the new password is
        /// claim_device_password, which txtBoxPassword2_KeyDown fills from the confirmation box.
        /// </summary>
        private void change_password()
        {
            FCInfo target = new FCInfo()
            {
                username = serverInfoManager.instance.serverDic[serverInfoManager.instance.ezlink_tkuid].username,
                hostname = serverInfoManager.instance.serverDic[serverInfoManager.instance.ezlink_tkuid].hostname,
                zendafenPort = serverInfoManager.instance.serverDic[serverInfoManager.instance.ezlink_tkuid].zendafenPort,
                zendafenToken = serverInfoManager.instance.serverDic[serverInfoManager.instance.ezlink_tkuid].zendafenToken
            };
            string newPassword = serverInfoManager.instance.claim_device_password;
            ZendafenAPI.userChangePassword(target,
                                          target.username,
                                          newPassword,
                                          CBchgpass);
        }
        
        /// <summary>
        /// Completes the password change. On rtn 0 the new password is stored in the device entry
        /// and tokens are refreshed. After a 2-second pause the device is made active and the login
        /// details are saved to LoginDeviceDB.
        /// </summary>
        public void CBchgpass(Newtonsoft.Json.Linq.JObject jsonObj, System.Net.Http.Headers.HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
        {
            if (jsonObj == null)
            {
                dialog.jsonNull();
                return;
            }
            int rtn = jsonObj.GetValue("rtn", -1);
            if (rtn != 0)
            {
                dialog.Msg1btn(Properties.Resources.login_resetpwd_fail, Properties.Resources.login_tryagainlater);
                return;
            }
            string uuid = serverInfoManager.instance.ezlink_tkuid;
            lock (serverInfoManager.instance.serverDic)
            {
                serverInfoManager.instance.serverDic[uuid].password = serverInfoManager.instance.claim_device_password;
            }
            Module.ConnectionMgr.ConnMgr.instance.refresh_all_token(uuid);
            System.Threading.Thread.Sleep(2000);
            
            serverInfoManager.instance.activeUID = uuid;
            serverInfoManager.instance.login_password = serverInfoManager.instance.claim_device_password;
            LoginDeviceDB.set_active_uuid(serverInfoManager.instance.activeUID);
            // The stored login email is replaced only when a claim email exists; otherwise the
            // previous login_email is saved again unchanged.
            if (serverInfoManager.instance.claim_device_email != null && serverInfoManager.instance.claim_device_email != "")
            {
                serverInfoManager.instance.login_email = serverInfoManager.instance.claim_device_email;
            }
            LoginDeviceDB.set_login_email(serverInfoManager.instance.login_email);
            LoginDeviceDB.set_login_password(serverInfoManager.instance.login_password);

            // Navigation and the busy indicator are UI objects, so this last step is posted to the
            // page's dispatcher; the main page instance comes from pageManager and is refreshed
            // with the new server data before it is shown.
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                mainWindowHelper.instance.hideBusyIndicator();
                if (NavigationService != null)
                {
                    Page page = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.MAINPAGE);
                    ((mainPage2)page).UpdateServerInfo();
                    ((mainPage2)page).reset_profileImage();
                    NavigationService.Navigate(page);
                }
            }));
        }
        
        /// <summary>
        /// Claims the device. Host and port are read from its serverDic entry under the lock, the
        /// credentials come from the email and password entered during this flow, and the RAID type
        /// chosen earlier is passed along.
        /// </summary>
        private void claim_device()
        {
            FCInfo target = new FCInfo();
            string uuid = serverInfoManager.instance.claim_device_tkuid;
            lock (serverInfoManager.instance.serverDic)
            {
                target.hostname = serverInfoManager.instance.serverDic[uuid].hostname;
                target.zendafenPort = serverInfoManager.instance.serverDic[uuid].zendafenPort;
            }
            target.username = serverInfoManager.instance.claim_device_email;
            target.password = serverInfoManager.instance.claim_device_password;


            ZendafenAPI.claim(target, serverInfoManager.instance.claim_raid_type, CBclaim);
        }

        /// <summary>
        /// Completes a claim. On rtn 0 the device entry is rewritten with username "owner", the
        /// claim email as owner and the new password. The code then waits for the device to be
        /// ready, refreshes tokens, pauses 2 seconds and saves the active uuid, email and password.
        /// </summary>
        private void CBclaim(Newtonsoft.Json.Linq.JObject jsonObj, System.Net.Http.Headers.HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
        {
            if (jsonObj == null)
            {
                dialog.jsonNull();
                return;
            }
            int ret = jsonObj.GetValue("rtn", -1);
            if (ret != 0)
            {
                dialog.Msg1btn(Properties.Resources.login_claim_fail, Properties.Resources.login_tryagainlater);
                return;
            }
            string uuid = serverInfoManager.instance.claim_device_tkuid;
            lock (serverInfoManager.instance.serverDic)
            {
                serverInfoManager.instance.serverDic[uuid].username = "owner";
                serverInfoManager.instance.serverDic[uuid].ownerId = serverInfoManager.instance.claim_device_email;
                serverInfoManager.instance.serverDic[uuid].password = serverInfoManager.instance.claim_device_password;
            }
            ClaimDeviceUtil.wait_claim_device_is_ready(uuid);
            Module.ConnectionMgr.ConnMgr.instance.refresh_all_token(uuid);
            System.Threading.Thread.Sleep(2000);

            serverInfoManager.instance.activeUID = uuid;
            LoginDeviceDB.set_active_uuid(serverInfoManager.instance.activeUID);
            serverInfoManager.instance.login_password = serverInfoManager.instance.claim_device_password;
            serverInfoManager.instance.login_email = serverInfoManager.instance.claim_device_email;
            LoginDeviceDB.set_login_email(serverInfoManager.instance.login_email);
            LoginDeviceDB.set_login_password(serverInfoManager.instance.login_password);
            
            // ActiveServer points at the dictionary entry itself, and a shallow copy is handed to
            // the firmware check.
            serverInfoManager.instance.ActiveServer = serverInfoManager.instance.serverDic[uuid];
            FCInfo info = serverInfoManager.instance.ActiveServer.shallowCopy();

            // The firmware check is started from the application dispatcher. When a new version is
            // reported, the busy indicator stays up and the view model's upgrade runs; otherwise
            // the indicator is hidden and the main page is shown, as in CBchgpass.
            System.Windows.Application.Current.Dispatcher.BeginInvoke((Action)(() =>
            {
                //check firmware update
                ZendafenAPI.fwCheckNew(info, (jObj, header, wcHeader) =>
                {
                    // A null reply ends the callback without navigating anywhere.
                    if (jObj == null)
                    {
                        return;
                    }

                    Console.WriteLine(jObj.ToString());

                    String status = jObj.GetValue("status", "");
                    int rtn = jObj.GetValue("rtn", -1);

                    if (ret == 0)
                    {
                        mainWindowHelper.instance.showBusyIndicator();
                        // The status prefix marks an available update; the text after it is kept
                        // in fwVersion and recorded as the known firmware, which the view model
                        // reads as the version being installed, before it starts the upgrade.
                        if (status.StartsWith("new firmware available = "))
                        {
                            // For example, the status "new firmware available = 1.2.3" loses its
                            // 25-character prefix and yields "1.2.3".
                            fwVersion = status.Substring("new firmware available = ".Length);
                            Module.SettingMgr.SettingMgrUtil.newFirmwareFound(info.uuid, fwVersion);
                            System.Windows.Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                            {
                                this.vm.upgradeFwVersion();
                            }));
                        }
                        else
                        {
                            System.Windows.Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                            {
                                mainWindowHelper.instance.hideBusyIndicator();
                                if (NavigationService != null)
                                {
                                    Page page = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.MAINPAGE);
                                    ((mainPage2)page).UpdateServerInfo();
                                    ((mainPage2)page).reset_profileImage();
                                    NavigationService.Navigate(page);
                                }
                            }));
                        }
                        
                    }
                });
            }));
        }

        /// <summary>
        /// Handler for the view model's main-page event: hides the busy indicator and shows the
        /// refreshed main page, posted through the application dispatcher.
        /// </summary>
        private void navMainPage()
        {
            System.Windows.Application.Current.Dispatcher.BeginInvoke((Action)(() =>
            {
                mainWindowHelper.instance.hideBusyIndicator();
                if (NavigationService != null)
                {
                    Page page = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.MAINPAGE);
                    ((mainPage2)page).UpdateServerInfo();
                    ((mainPage2)page).reset_profileImage();
                    NavigationService.Navigate(page);
                }
            }));
        }
        
        /// <summary>
        /// Enter in the confirmation box acts like Next. It does nothing while the view model's
        /// enbNext is false; otherwise it copies strPassword2 into claim_device_password and calls
        /// navNext. The DataContext is read through dynamic, so these members are resolved at run
        /// time.
        /// </summary>
        private void txtBoxPassword2_KeyDown(object sender, KeyEventArgs e)
        {
            if(this.DataContext != null && e.Key == Key.Return)
            {
                if (((dynamic)this.DataContext).enbNext == false) return;
                serverInfoManager.instance.claim_device_password = ((dynamic)this.DataContext).strPassword2;
                navNext();
            }
        }
    }
}
