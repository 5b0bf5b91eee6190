/*
 * First step of password recovery: the user types an email, and the send button is enabled only
 * while that address passes LoginDeviceUtil.check_valid_email. Pressing it shows the busy
 * indicator and asks the server for the devices tied to that email. CBconntable requires at least
 * one online device before requesting a reset email. On success, CBsend hides the indicator,
 * records the email in serverInfoManager.forgetpwd_email for the later recovery pages, and raises
 * the navigation event.
 */
using SyvoTra.Helpers;
using SyvoTra.Model;
using SyvoTra.Module.Dialog;
using SyvoTra.Module.httpAPI;
using SyvoTra.Module.LoginDevice;
using SyvoTra.Properties;
using CommonClass;
using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel;
using System.Net;
using System.Net.Http.Headers;

namespace SyvoTra.ViewModel
{
    public class forgetPasswordPage1ViewModel : INotifyPropertyChanged
    {

        #region INotifyPropertyChanged Implementation
        public event PropertyChangedEventHandler PropertyChanged;
        private void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        public delegate void navForgetPwd1Handler();
        public event navForgetPwd1Handler navForgetPwd1EventHandler;

        public delegate void navBackHandler();
        public event navBackHandler navBackEventHnadler;

        private string _strEmail = "";
        /// <summary>
        /// Every change re-runs the validity check, so the send button follows each keystroke.
        /// </summary>
        public string strEmail
        {
            get { return _strEmail; }
            set
            {
                _strEmail = value;
                RaisePropertyChanged("strEmail");
                update_login_status();
            }
        }

        public RelayCommand cmdToForgetPassword2 { get; set; }
        public RelayCommand cmdNavBack { get; set; }

        private bool _enbSend = false;
        public bool enbSend
        {
            get { return _enbSend; }
            set
            {
                _enbSend = value;
                RaisePropertyChanged("enbSend");
            }
        }

        private Double _opaSend = 0.5;
        public double opaSend
        {
            get { return _opaSend; }
            set
            {
                _opaSend = value;
                RaisePropertyChanged("opaSend");
            }
        }


        private Dialog dialog;
        public forgetPasswordPage1ViewModel()
        {
            cmdToForgetPassword2 = new RelayCommand(navForgetPwd1);
            cmdNavBack = new RelayCommand(navBack);
            dialog = new Dialog();
        }


        /// <summary>
        /// Writes the backing fields directly, then raises both names once rather than going
        /// through the setters. It starts from disabled at opacity 0.5 and moves to enabled at 1
        /// only when the email check passes.
        /// </summary>
        private void update_login_status()
        {

            _opaSend = 0.5;
            _enbSend = false;

            if (LoginDeviceUtil.check_valid_email(_strEmail))
            {
                _opaSend = 1;
                _enbSend = true;
            }

            RaisePropertyChanged("opaSend");
            RaisePropertyChanged("enbSend");

        }

        public void navForgetPwd1(object obj)
        {

            mainWindowHelper.instance.showBusyIndicator();
            PubAPI.getMapConnTableFromEmail(strEmail, CBconntable);

        }

        /// <summary>
        /// Example: rtn 0 with euid_list holding two entries, one whose online field is "online",
        /// gives a count of 1, and the reset email is requested. An rtn other than 0, or a missing
        /// euid_list, shows login_nodevicefound. An empty list leaves the count at 0 and shows
        /// com_deviceoffline instead.
        /// </summary>
        public void CBconntable(JObject jsonObj, HttpResponseHeaders headers, WebHeaderCollection wcHeaders)
        {

            int online = 0;

            if (jsonObj == null)
            {
                this.dialog.jsonNull();
                return;
            }

            if (jsonObj.GetValue("rtn", -1) != 0)
            {
                dialog.Msg1btn(Resources.com_warning, Resources.login_nodevicefound);
                return;
            }

            JToken Neighbors = jsonObj.GetValue("euid_list");

            if (Neighbors == null)
            {
                dialog.Msg1btn(Resources.com_warning, Resources.login_nodevicefound);
                return;
            }

            foreach (JToken item in Neighbors)
            {

                FCInfo info = FCInfo.getInfoFromObject((JObject)item, "123");
                if (info.online == "online")
                {
                    online += 1;
                }

            }

            if (online == 0)
            {
                dialog.Msg1btn(Resources.com_warning, Resources.com_deviceoffline);
                return;
            }

            PubAPI.sendResetPasswordEmail(_strEmail, CBsend);

        }

        public void CBsend(JObject jsonObj, HttpResponseHeaders headers, WebHeaderCollection wcHeaders)
        {

            if (jsonObj == null)
            {
                this.dialog.jsonNull();
                return;
            }

            int rtn = jsonObj.GetValue("rtn", -1);
            String debug = jsonObj.GetValue("debug", "");

            if (rtn != 0)
            {
                
                // The debug text "ignore request" selects the login_sendcode_5min warning; any
                // other failure shows login_sendcode_fail with login_tryagainlater.
                if (debug == "ignore request")
                {
                    dialog.Msg1btn(Resources.com_warning, Resources.login_sendcode_5min);
                    return;
                }
                dialog.Msg1btn(Resources.login_sendcode_fail, Resources.login_tryagainlater);
                return;

            }

            // Queued on the UI thread's dispatcher, so the indicator is hidden there whichever
            // thread delivers the callback. BeginInvoke does not wait, so the navigation event
            // below can fire first.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                mainWindowHelper.instance.hideBusyIndicator();
            }));

            // Stored before navigating, so the next pages verify and resend against this same
            // address.
            serverInfoManager.instance.forgetpwd_email = _strEmail;

            navForgetPwd1EventHandler?.Invoke();
        }

        private void navBack(object obj)
        {
            navBackEventHnadler?.Invoke();
        }

    }

}
