using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using SyvoTra.Model;
using SyvoTra.Module.ClaimDevice;
using SyvoTra.Module.httpAPI;
using SyvoTra.Helpers;
using SyvoTra.Module.Dialog;
using System.Threading;
using Newtonsoft.Json.Linq;
using SyvoTra.Module.EZLink;
using CommonClass;
using SyvoTra.Module.LoginDevice;
using System.Net;

namespace SyvoTra.ViewModel
{
    /// <summary>
    /// View model for a sign-in page. The email and password setters decide whether the login
    /// button is enabled. The login command fetches the server list for the email. CBapi checks the
    /// password, stores the servers and starts a P2P connection. A timer then polls until the
    /// chosen device is reachable, and finally a validation email is requested and CBvalid
    /// navigates on success.
    /// </summary>
    public class loginPage3ViewModel : INotifyPropertyChanged
    {
        public Thread workerThread;
        /// <summary>
        /// Set when polling starts in CBapi and read by connectionChecker to decide when to give
        /// up.
        /// </summary>
        private DateTime connectStartTime;
        /// <summary>
        /// One-shot timer, created on the first login attempt and re-armed with Change on later
        /// ones, so only one timer instance exists.
        /// </summary>
        private Timer _connectionTimer;
        private Dialog dialog;
        /// <summary>
        /// Cached result of the email check, updated only in the strEmail setter; it starts false,
        /// so the button stays disabled until a valid email is typed.
        /// </summary>
        private bool _email_valid = false;

        public event PropertyChangedEventHandler PropertyChanged;
        private void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        //Events Method
        public delegate void navForgetpasswordHandler();
        /// <summary>
        /// Navigation events raised by the three commands; the page that hosts this view model
        /// subscribes to them to switch pages.
        /// </summary>
        public event navForgetpasswordHandler navForgetpasswordEventHandler;
        public delegate void navNavLoginHandler();
        public event navNavLoginHandler navNavLoginEventHandler;
        public delegate void navBackHandler();
        public event navBackHandler navBackEventHnadler;

        //Event
        public RelayCommand cmdNavForgetpassword { get; set; }
        public RelayCommand cmdNavLogin { get; set; }
        public RelayCommand cmdNavBack { get; set; }


        //For UI Display
        string _email = "";
        string _password = "";
        /// <summary>
        /// Starts at 0.5, the same value update_login_status uses for the disabled state.
        /// </summary>
        double _opaLogin = 0.5;

        public loginPage3ViewModel()
        {
            dialog = new Dialog();

            cmdNavForgetpassword = new RelayCommand(navForgetpassword);
            cmdNavLogin = new RelayCommand(navNavLogin);
            cmdNavBack = new RelayCommand(navBack);
        }

        public string strEmail
        {
            get { return _email; }
            set
            {
                _email = value;
                // The email is validated once here, so password keystrokes only re-run the cheap
                // length check in update_login_status.
                _email_valid = LoginDeviceUtil.check_valid_email(_email);
                update_login_status();
            }
        }

        public string strPassword
        {
            get { return _password; }
            set
            {
                _password = value;
                update_login_status();
            }
        }

        
        /// <summary>
        /// This setter raises no notification; the UI learns of changes through
        /// update_login_status, which writes the backing field directly and then raises the event.
        /// </summary>
        public double opaLogin
        {
            get { return _opaLogin; }
            set
            {
                _opaLogin = value;
            }
        }

        bool _enbLogin;
        public bool enbLogin
        {
            get { return _enbLogin; }
            set
            {
                _enbLogin = value;
            }
        }

        /// <summary>
        /// Resets the button to disabled, then enables it only when the email is valid and the
        /// password has at least two characters. For example, "a" leaves opacity at 0.5, while "ab"
        /// gives opacity 1 and enabled.
        /// </summary>
        void update_login_status()
        {
            _opaLogin = 0.5;
            _enbLogin = false;

            if (_email_valid && _password.Length > 1)
            {
                _opaLogin = 1;
                _enbLogin = true;
            }

            RaisePropertyChanged("opaLogin");
            RaisePropertyChanged("enbLogin");
        }

        void navForgetpassword(object obj)
        {
            navForgetpasswordEventHandler?.Invoke();
        }

        /// <summary>
        /// Copies the credentials into the shared serverInfoManager so later steps can read them,
        /// requests the connection table with CBapi as the callback, and shows the busy indicator.
        /// </summary>
        void navNavLogin(object obj)
        {
            serverInfoManager.instance.claim_device_email = _email;
            serverInfoManager.instance.claim_device_password = _password;
            PubAPI.getMapConnTableFromEmail(_email, CBapi);
            mainWindowHelper.instance.showBusyIndicator();
        }

        /// <summary>
        /// Runs when the connection-table request completes.
        /// </summary>
        public void CBapi(JObject jsonObj, System.Net.Http.Headers.HttpResponseHeaders headers, WebHeaderCollection wcHeaders)
        {
            //update connection table
            if (!ClaimDeviceUtil.check_conn_passowrd(jsonObj, _password))
            {
                dialog.Msg1btn(Properties.Resources.login_signin_fail, Properties.Resources.login_emailpwdwrong);
                return;
            }

            JToken euid_list = jsonObj.GetValue("euid_list");
            // A response without euid_list ends here without a dialog, and the busy indicator is
            // not hidden in this method.
            if (euid_list == null)
                return;

            // The first pass builds the full list for the database. Deleting before saving
            // replaces every stored row for this email rather than appending to it.
            List<FCInfo> servers = new List<FCInfo>();
            foreach (JToken j in euid_list)
            {
                FCInfo fcinfo = FCInfo.getInfoFromObject((JObject)j, _password);
                servers.Add(fcinfo);
            }
            //update db and in-memory restore
            connectionTableHelper.instance.deleteConnectionItemsFromDB(strEmail);
            connectionTableHelper.instance.saveConnectionItemToDB(strEmail, servers);

            // A missing encstr is stored as an empty string.
            string encstr = jsonObj.GetValue<string>("encstr", "");
            connectionTableHelper.instance.saveEncStringToDB(strEmail, encstr);

            //update serilize dictionary
            foreach (JToken j in euid_list)
            {
                FCInfo fcinfo = FCInfo.getInfoFromObject((JObject)j, _password);
                if (fcinfo.uuid != null && !fcinfo.uuid.Equals(""))
                {
                    KeyValuePair<string, FCInfo> kvp = new KeyValuePair<string, FCInfo>(fcinfo.uuid, fcinfo);
                    serverInfoManager.instance.updateServerInfo(kvp);
                    Module.ConnectionMgr.ConnMgr.instance.add_fcinfo(kvp.Value, false);
                }
            }
            // An empty EZLink token uid selects the claim-device path, otherwise the EZLink path.
            // Each path needs its own uid, user and pass to be non-empty before it sets up P2P.
            if (serverInfoManager.instance.ezlink_tkuid == "")
            {
                if ((serverInfoManager.instance.claim_device_tkuid == "") ||
                    (serverInfoManager.instance.claim_device_tkuser == "") ||
                    (serverInfoManager.instance.claim_device_tkpass == ""))
                {
                    // No box was chosen to claim: the same message as the create-password page.
                    dialog.Msg1btn(Properties.Resources.login_nodevicefound, Properties.Resources.login_tryagainlater);
                    return;
                }

                ClaimDeviceUtil.set_unclaim_device_p2p();
            }
            else
            {
                if ((serverInfoManager.instance.ezlink_tkuser == "") || (serverInfoManager.instance.ezlink_tkpass == ""))
                {
                    dialog.Msg1btn(Properties.Resources.login_nodevicefound, Properties.Resources.login_tryagainlater);
                    return;
                }
                EZlinkUtil.set_ezlink_device_p2p();
            }

            // Polling starts 3000 ms later with a period of Infinite, so the timer fires once per
            // arm and checks cannot overlap.
            connectStartTime = DateTime.Now;
            if (_connectionTimer == null)
                _connectionTimer = new Timer(connectionChecker, null, 3000, Timeout.Infinite);
            else
                _connectionTimer.Change(3000, Timeout.Infinite);
        }

        /// <summary>
        /// Runs on a timer callback thread. It disarms the timer first, then looks for an
        /// accessible server whose uuid matches the EZLink uid, falling back to the claim uid.
        /// </summary>
        private void connectionChecker(Object stateInfo)
        {
            _connectionTimer.Change(Timeout.Infinite, Timeout.Infinite);
            bool bConnect = false;
            //chk this url connetion status
            string guid = serverInfoManager.instance.ezlink_tkuid;
            if (serverInfoManager.instance.ezlink_tkuid == "")
                guid = serverInfoManager.instance.claim_device_tkuid;

            if (serverInfoManager.instance.serverDic == null)
            {
                mainWindowHelper.instance.hideBusyIndicator();
                return;
            }

            lock (serverInfoManager.instance.serverDic)
            {
                // ToList copies the values, so the scan works on a snapshot while the dictionary
                // is locked.
                foreach (FCInfo fc in serverInfoManager.instance.serverDic.Values.ToList<FCInfo>())
                {
                    if ((fc.uuid == guid) && (fc.accessible))
                    {
                        bConnect = true;
                        break;
                    }
                }
            }

            // Once the device is reachable, a validation email is requested and the timer stays
            // disarmed.
            if (bConnect)
            {
                PubAPI.sendValidateEmail(_email, CBvalid);
                return;
            }
            else
            {
                // When the elapsed-time check exceeds 30, the no-network dialog is shown and the
                // timer is not re-armed, which ends the polling.
                if ((DateTime.Now - connectStartTime).Seconds > 30)
                {
                    dialog.Msg1btn(Properties.Resources.login_nonetwork, Properties.Resources.login_checkwifi);
                    return;
                }
            }

            // The device is not reachable yet and time remains, so the next check is scheduled
            // 3000 ms later.
            _connectionTimer.Change(3000, Timeout.Infinite);
        }

        /// <summary>
        /// A missing rtn defaults to -1 and counts as failure. The debug text "ignore request" gets
        /// its own warning dialog; any other nonzero rtn shows the generic failure. Only rtn 0
        /// raises the login navigation event.
        /// </summary>
        public void CBvalid(JObject jsonObj, System.Net.Http.Headers.HttpResponseHeaders headers, WebHeaderCollection wcHeaders)
        {
            if (jsonObj == null)
            {
                dialog.jsonNull();
                return;
            }

            int rtn = jsonObj.GetValue<int>("rtn", -1);
            string debug = jsonObj.GetValue<string>("debug", "");
            if (rtn != 0)
            {
                if (debug == "ignore request")
                {
                    dialog.Msg1btn(Properties.Resources.com_warning, Properties.Resources.login_sendcode_5min);
                    return;
                }
                else
                {
                    dialog.Msg1btn(Properties.Resources.login_sendcode_fail, Properties.Resources.login_tryagainlater);
                    return;
                }
            }

            navNavLoginEventHandler?.Invoke();
        }


        /// <summary>
        /// Raises the back event only; no state in this view model is reset.
        /// </summary>
        void navBack(object obj)
        {
            navBackEventHnadler?.Invoke();
        }

    }

}
