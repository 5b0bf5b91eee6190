/*
 * Drives the sign-in page: DoLogin checks the input flags, shows a busy indicator and asks PubAPI
 * for the account's connection table, which arrives in CBconntable. That callback builds the
 * device list from the fresh response and stores it per email. When the response is null or
 * flagged as a fault, it uses the list stored by an earlier login instead. Each device with a uuid
 * is registered with ConnMgr and serverInfoManager. A one-shot timer then runs connectionChecker
 * every 500 ms until an accessible device becomes active; it then saves the credentials and raises
 * loginSuccess, giving up after 300 seconds.
 */
using SyvoTra.Helpers;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using CommonClass;
using System.Threading;
using SyvoTra.Module.httpAPI;
using SyvoTra.Model;
using SyvoTra.Module.ConnectionMgr;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using SyvoTra.Module.ClaimDevice;
using System.Windows.Input;
using System.Net.Http.Headers;
using System.Net;
using SyvoTra.Module.Dialog;
using SyvoTra.Module.LoginDevice;

namespace SyvoTra.ViewModel
{
    public class landingPageViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Shows the failure and warning message boxes for this page.
        /// </summary>
        Dialog dialog;

        public event PropertyChangedEventHandler PropertyChanged;

        // page transfer delegation
        public delegate void loginSuccessHandler();
        public event loginSuccessHandler loginSuccess;

        public delegate void navFindApolloHandler();
        public event navFindApolloHandler navFindApolloEventHandler;

        public delegate void navForgetMailHandler();
        public event navForgetMailHandler navForgetMailEventHandler;

        public delegate void navForgetPwdHandler();
        public event navForgetPwdHandler navForgetPwdEventHandler;

        public Thread workerThread;
        /// <summary>
        /// Number of devices registered by the last CBconntable; connectionChecker waits for this
        /// many to become accessible.
        /// </summary>
        private int totoal_table;
        /// <summary>
        /// One-shot timer that connectionChecker stops and restarts itself.
        /// </summary>
        private Timer _connectionTimer;
        /// <summary>
        /// Start of the 300-second wait measured in connectionChecker.
        /// </summary>
        private DateTime connectStartTime;

        private void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }


        private Visibility _visInvalidPass = Visibility.Collapsed;
        public Visibility visInvalidPass
        {
            // The setters of visInvalidPass, visEmail and visPassword raise no notification; the
            // strEmail and strPwd setters raise it after changing them.
            get { return _visInvalidPass; }
            set
            {
                _visInvalidPass = value;
            }
        }

        private string _strEmail = "";
        public string strEmail
        {
            get { return _strEmail; }
            set
            {
                _strEmail = value;

                // visEmail doubles as the validity flag that DoLogin checks: Visible means the
                // email passed check_valid_email.
                if (LoginDeviceUtil.check_valid_email(_strEmail)) {
                    visEmail = Visibility.Visible;
                }
                else {
                    visEmail = Visibility.Collapsed;
                }

                RaisePropertyChanged("visEmail");
            }
        }

        private Visibility _visEmail = Visibility.Collapsed;
        public Visibility visEmail
        {
            get { return _visEmail; }
            set
            {
                _visEmail = value;
            }
        }

        private Visibility _visPassword = Visibility.Collapsed;
        public Visibility visPassword
        {
            get { return _visPassword; }
            set
            {
                _visPassword = value;
            }
        }

        private string _strPwd = "";
        public string strPwd
        {
            get { return _strPwd; }
            set
            {
                _strPwd = value;
                // Any non-empty password makes visPassword Visible, which DoLogin requires; an
                // empty one leaves both visPassword and visInvalidPass collapsed.
                if (_strPwd.Length >= 1) {
                    visPassword = Visibility.Visible;
                    visInvalidPass = Visibility.Collapsed;

                }
                else {
                    visPassword = Visibility.Collapsed;
                    visInvalidPass = Visibility.Visible;

                    if (_strPwd == "") {
                        visInvalidPass = Visibility.Collapsed;
                    }

                }

                RaisePropertyChanged("visPassword");
                RaisePropertyChanged("visInvalidPass");

            }
        }

        private bool _isCapsLock = false;
        public bool isCapsLock
        {
            get { return _isCapsLock; }
            set
            {
                _isCapsLock = value;
                RaisePropertyChanged("isCapsLock");
            }
        }

        public RelayCommand LoginCommand { get; set; }
        public RelayCommand cmdToForgetPassword { get; set; }
        public RelayCommand cmdToForgetMail { get; set; }
        public RelayCommand cmdToFindApollo { get; set; }

        public landingPageViewModel()
        {
            dialog = new Dialog();
            LoginCommand = new RelayCommand(DoLogin);
            cmdToForgetPassword = new RelayCommand(navToForgtePwd);
            cmdToForgetMail = new RelayCommand(navToForgteEmail);
            cmdToFindApollo = new RelayCommand(navToFindApollo);
            // Going through the setter sets the visibility flags and raises their notifications
            // from the start.
            strPwd = "";
            // Restores the last used device so connectionChecker can prefer it.
            serverInfoManager.instance.activeUID = SyvoTra.Module.LoginDevice.LoginDeviceDB.get_active_uuid();
        }

        public void CBconntable(JObject jsonObj, HttpResponseHeaders headers, WebHeaderCollection wcHeaders)
        {
            string encStr = "";
            int totalActiveDevice = 0;

            // A fault switches to the stored-table path instead of reading rtn and euid_list.
            bool fcFaultInJson = false;

            if (jsonObj == null) {
                dialog.jsonNull();
                fcFaultInJson = true;
            }

            bool bFault = jsonObj.GetValue<bool>("FC-Fault", false);
            if (bFault == true) {
                fcFaultInJson = true;
            }

            totoal_table = 0;

            List<FCInfo> fcInfoList = new List<FCInfo>(); ;
            if (!fcFaultInJson) {
                // A missing rtn counts as -1, so any response without rtn 0 ends sign-in with the
                // no-device message.
                if (jsonObj.GetValue<int>("rtn", -1) != 0) {
                    dialog.Msg1btn(Properties.Resources.login_signin_fail, Properties.Resources.login_nodevicefound);
                    return;
                }

                JToken jtokenConnTable = jsonObj.GetValue("euid_list");
                if (jtokenConnTable == null) {
                    dialog.Msg1btn(Properties.Resources.login_signin_fail, Properties.Resources.login_nodevicefound);
                    return;
                }

                foreach (JObject t in jtokenConnTable) {

                    // Each entry becomes an FCInfo built with the password the user typed.
                    FCInfo fcinfo = FCInfo.getInfoFromObject(t, strPwd);

                    fcInfoList.Add(fcinfo);

                }

                // Delete then save replaces this email's stored table, so a later fault path reads
                // the newest list.
                connectionTableHelper.instance.deleteConnectionItemsFromDB(strEmail);
                connectionTableHelper.instance.saveConnectionItemToDB(strEmail, fcInfoList);

                encStr = jsonObj.GetValue<string>("encstr", "");

                connectionTableHelper.instance.saveEncStringToDB(strEmail, encStr);
            }
            else {
                fcInfoList = connectionTableHelper.instance.getConnectionItemsFromDB(strEmail);
                if (fcInfoList != null && 0 < fcInfoList.Count) {
                    foreach (FCInfo i in fcInfoList) {
                        // Stored entries get their connection details filled in again with the
                        // password typed now.
                        connectionTableHelper.instance.fillTutkInfo(i, strPwd);
                    }
                }

                encStr = connectionTableHelper.instance.getEncStringFromDB(strEmail);
            }



            // When an encstr exists it is decrypted with the typed password; a null or empty
            // result stops sign-in with the no-device message.
            if (encStr != "" && encStr != null) {
                string strDecrypt = ClaimDeviceUtil.decrypt_conn(encStr, strPwd);
                if (strDecrypt == null || strDecrypt == "") {
                    dialog.Msg1btn(Properties.Resources.login_signin_fail, Properties.Resources.login_nodevicefound);
                    return;
                }
            }

            // insert into a temp list
            ConnMgr.instance.remove_all_fcinfo();
            // Both registries are cleared before re-adding, so devices from an earlier login do
            // not linger.
            serverInfoManager.instance.removeAllServerInfo();

            foreach (FCInfo InsertInfo in fcInfoList) {
                // Devices without a uuid are never registered and do not count as active. If they
                // are online, a password reset is sent with the typed password, and success adds a
                // tray message.
                if (InsertInfo.uuid == null || InsertInfo.uuid == "") {
                    if (InsertInfo.online == "online") {
                        PubAPI.resetOneDeviceNewPassword(InsertInfo.macAddr, strPwd, InsertInfo.username,
                        delegate (JObject jsonObj2, HttpResponseHeaders fcheaders2, WebHeaderCollection wcHeaders2)
                        {
                            if (jsonObj2 != null) {
                                if (jsonObj2.GetValue<string>("rtn", "-1") == "0" && jsonObj2.GetValue<string>("status", "") == "ok") {
                                    SyvoTra.Module.NotificationMgr.NotificaitonMgr.instance.addTrayMessage(Properties.Resources.login_resetpwd + " : " + InsertInfo.deviceAlias);
                                    Console.WriteLine("Auto reset password OK => " + InsertInfo.deviceAlias);
                                }
                                else {
                                    Console.WriteLine("Auto reset password failed => " + InsertInfo.deviceAlias);
                                }
                            }


                        });
                    }
                    continue;
                }
                // Entries are keyed by uuid; connectionChecker reads serverInfoManager's copy.
                KeyValuePair<string, FCInfo> newInfo = new KeyValuePair<string, FCInfo>(InsertInfo.uuid, InsertInfo);
                serverInfoManager.instance.updateServerInfo(newInfo);
                ConnMgr.instance.add_fcinfo(newInfo.Value, false);
                totalActiveDevice++;
            }

            if (totalActiveDevice == 0) {
                dialog.Msg1btn(Properties.Resources.login_signin_fail, Properties.Resources.login_nodevicefound);
                return;
            }
            totoal_table = totalActiveDevice;

            connectStartTime = DateTime.Now;
            // Period -1 makes the timer fire once after 500 ms; connectionChecker restarts it as
            // needed.
            _connectionTimer = new Timer(connectionChecker, null, 500, -1);

            CleanUpPort();
        }
        /// <summary>
        /// Saves the registered uuids as a comma-terminated list, for example keys A and B give
        /// "A,B,".
        /// </summary>
        private void CleanUpPort() {

            string webdavPortData = "";

            lock (serverInfoManager.instance.serverDic) {
                // ToList takes a snapshot under the lock, so the loop does not walk the live
                // collection.
                foreach (var uuidKey in serverInfoManager.instance.serverDic.Keys.ToList()) {

                    webdavPortData = webdavPortData + uuidKey + ",";
                }
            }
            SyvoTra.Module.Webdav.WebdavDB.set_webdav_port_data(webdavPortData);
        }

        /// <summary>
        /// Runs on a thread-pool timer thread, not the UI thread, so navToMainPage and loginSuccess
        /// also run there.
        /// </summary>
        private void connectionChecker(object stateInfo)
        {
            // Cancel the current timer
            _connectionTimer.Change(Timeout.Infinite, Timeout.Infinite);

            int counter = 0;
            bool isDeviceFound = false;
            string firstFoundDevice = "";

            // Standby mirror devices are taken off this target so the check does not wait for
            // them.
            int target_counter = totoal_table;

            lock (serverInfoManager.instance.serverDic) {
                foreach (var fcinfo in serverInfoManager.instance.serverDic.Values.ToList()) {
                    if (fcinfo.accessible) {
                        if (fcinfo.mirrorRole == "Standby") {
                            Console.WriteLine(" landing page, bypass a standby device = " + fcinfo.uuid + " " + fcinfo.deviceAlias);
                            target_counter--;
                            continue;
                        }

                        counter++;

                        // With no saved active device, the first accessible one becomes active and
                        // matches just below.
                        if (serverInfoManager.instance.activeUID == "" || serverInfoManager.instance.activeUID == null) {
                            serverInfoManager.instance.activeUID = fcinfo.uuid;
                        }

                        if (firstFoundDevice == "") {
                            firstFoundDevice = fcinfo.uuid;
                        }

                        // The saved id may be a full uuid or its first eight characters, and a
                        // match stores the full uuid; this needs uuids of at least eight
                        // characters.
                        if (fcinfo.uuid == serverInfoManager.instance.activeUID || fcinfo.uuid.Substring(0, 8) == serverInfoManager.instance.activeUID) {
                            serverInfoManager.instance.activeUID = fcinfo.uuid;
                            isDeviceFound = true;
                            break;
                        }
                    }
                }
            }

            // If every expected device is accessible but the saved one is not among them, the
            // first found is used. For example, 3 registered with 1 Standby gives a target of 2,
            // and 2 accessible non-matching devices give counter 2, so the first one is chosen.
            if (counter == target_counter && !isDeviceFound) {
                serverInfoManager.instance.activeUID = firstFoundDevice;
                isDeviceFound = true;
            }

            if (isDeviceFound) {
                Helpers.mainWindowHelper.instance.hideBusyIndicator();

                // Credentials and the active uuid are saved and copied to serverInfoManager before
                // navigation; MainWindowViewModel.loginUser reads them from there.
                LoginDeviceDB.set_login_email(strEmail);
                LoginDeviceDB.set_login_password(strPwd);
                LoginDeviceDB.set_active_uuid(serverInfoManager.instance.activeUID);

                serverInfoManager.instance.login_email = strEmail;
                serverInfoManager.instance.login_password = strPwd;
                navToMainPage();
            }
            else {
                TimeSpan ts = DateTime.Now - connectStartTime;
                if (ts.TotalSeconds > 300) {// 5mins
                    // something wrong
                    // jump to main page
                    Helpers.mainWindowHelper.instance.hideBusyIndicator();

                    // After the timeout, sign-in goes ahead with the first accessible device if
                    // any exists; otherwise it shows an offline warning and the timer stays
                    // stopped.
                    if (counter > 0) {
                        serverInfoManager.instance.activeUID = firstFoundDevice;
                        LoginDeviceDB.set_active_uuid(serverInfoManager.instance.activeUID);

                        LoginDeviceDB.set_login_email(strEmail);
                        LoginDeviceDB.set_login_password(strPwd);

                        serverInfoManager.instance.login_email = strEmail;
                        serverInfoManager.instance.login_password = strPwd;


                        navToMainPage();
                    }
                    else {
                        dialog.Msg(Properties.Resources.com_warning, Properties.Resources.com_deviceoffline);
                    }
                }
                else {
                    // Runs one more check in 500 ms, since the timer was stopped at entry.
                    _connectionTimer.Change(500, Timeout.Infinite);
                }
            }
        }

        /// <summary>
        /// Starts syncing all registered servers and a USB status refresh, then raises loginSuccess
        /// so the view can change page.
        /// </summary>
        private void navToMainPage()
        {
            // do sync of all my servers
            SyvoTra.Module.SyncAgent.SyncAgent.instance.sync();

            // check usb status
            SyvoTra.Module.USBMgr.USBMgr.instance.updateUSBstatus();

            if (null != loginSuccess)
            {
                loginSuccess();
            }

        }

        public void DoLogin(Object obj)
        {           
            // The visibility flags act as the input check: login needs a valid email and a
            // non-empty password.
            if (this._visEmail != Visibility.Visible || this._visPassword != Visibility.Visible)
            {
                return;
            }

            SyvoTra.Helpers.mainWindowHelper.instance.showBusyIndicator();
            Console.WriteLine("Login : " + strEmail);
            // The result arrives later in CBconntable; the busy indicator stays on until
            // connectionChecker hides it.
            PubAPI.getMapConnTableFromEmail(strEmail, CBconntable);
        }

        private void navToFindApollo(Object obj)
        {
            // Each navigation command just raises its event if the view has subscribed.
            if (null != this.navFindApolloEventHandler)
            {
                navFindApolloEventHandler();
            }
        }

        private void navToForgteEmail(Object obj)
        {
            if(null != this.navForgetMailEventHandler)
            {
                navForgetMailEventHandler();
            }
        }

        private void navToForgtePwd(Object obj)
        {
            if (null != this.navForgetPwdEventHandler)
            {
                navForgetPwdEventHandler();
            }
        }

        public void updateCapslockStatus()
        {
            // isCapsLock raises its notification on every call, even when the state does not
            // change.
            this.isCapsLock = Keyboard.IsKeyToggled(Key.Capital);
        }
    }
}
