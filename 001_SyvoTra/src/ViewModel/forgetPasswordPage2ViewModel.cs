/*
 * Second step of password recovery: the user enters the emailed code, and Verify is enabled once
 * at least one character is typed. Verify stores the code in serverInfoManager.forgetpwd_code and
 * sends it with forgetpwd_email for validation. CBvalid raises the success event only when the
 * server answers rtn 0 and status "auth ok". A separate command raises the error event. cmdReSend
 * requests a fresh reset email to the same stored address and reports the result through CBsend
 * dialogs.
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
    public class forgetPasswordPage2ViewModel : INotifyPropertyChanged
    {
        #region INotifyPropertyChanged Implementation
        public event PropertyChangedEventHandler PropertyChanged;
        private void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        public delegate void navForgetPwd2Handler();
        public event navForgetPwd2Handler navForgetPwd2EventHandler;
        public event navForgetPwd2Handler navForgetPwd2ErrorEventHandler;
        public delegate void navBackHandler();
        public event navBackHandler navBackEventHnadler;

        private string _strCode = "";
        /// <summary>
        /// Each set refreshes the Verify button state, so clearing the field disables it again.
        /// </summary>
        public string strCode
        {
            get { return _strCode; }
            set
            {
                _strCode = value;
                RaisePropertyChanged("strCode");
                update_login_status();
            }
        }

        private bool _enbVerify = false;
        public bool enbVerify
        {
            get { return _enbVerify; }
            set
            {
                _enbVerify = value;
                RaisePropertyChanged("enbVerify");
            }
        }

        private Double _opaVerify = 0.5;
        public double opaVerify
        {
            get { return _opaVerify; }
            set
            {
                _opaVerify = value;
                RaisePropertyChanged("opaVerify");
            }
        }

        public RelayCommand cmdToForgetPassword2Error { get; set; }
        public RelayCommand cmdVerify { get; set; }
        public RelayCommand cmdNavBack { get; set; }
        public RelayCommand cmdReSend { get; set; }
        private bool _enbReSendBtn = true;
        /// <summary>
        /// Has no setter, and nothing in this class writes _enbReSendBtn, so it reads true
        /// throughout.
        /// </summary>
        public bool enbReSendBtn { get { return _enbReSendBtn; } }

        private Dialog dialog;
        public forgetPasswordPage2ViewModel()
        {
            cmdToForgetPassword2Error = new RelayCommand(navForgetPwd2);
            cmdNavBack = new RelayCommand(navBack);
            cmdVerify = new RelayCommand(Verify);
            cmdReSend = new RelayCommand(ReSendmail);
            dialog = new Dialog();
        }

        /// <summary>
        /// The only rule is length. One character or more gives opacity 1 and enabled; an empty
        /// string gives 0.5 and disabled. Checking the code's content is left to the server.
        /// </summary>
        private void update_login_status()
        {

            _opaVerify = 0.5;
            _enbVerify = false;

            if (_strCode.Length >= 1)
            {
                _opaVerify = 1;
                _enbVerify = true;
            }

            RaisePropertyChanged("opaVerify");
            RaisePropertyChanged("enbVerify");

        }

        public void Verify(object obj)
        {

            // The code is saved before the reply arrives, so forgetpwd_code holds the last code
            // tried, accepted or not. A later Verify overwrites it.
            serverInfoManager.instance.forgetpwd_code = _strCode;
            PubAPI.validatedRestPasswordEmail(serverInfoManager.instance.forgetpwd_email, _strCode, CBvalid);

            // The request is issued first, and the busy indicator is queued on the UI dispatcher
            // afterwards.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                mainWindowHelper.instance.showBusyIndicator();
            }));

        }

        /// <summary>
        /// Both conditions must hold. rtn 0 with status "auth ok" succeeds. rtn 0 with any other
        /// status, or any nonzero rtn (with -1 as the fallback), shows login_wrongvcode under
        /// login_vcode_fail.
        /// </summary>
        public void CBvalid(JObject jsonObj, HttpResponseHeaders headers, WebHeaderCollection wcHeaders)
        {

            if (jsonObj == null)
            {
                this.dialog.jsonNull();
                return;
            }

            int rtn = jsonObj.GetValue("rtn", -1);
            string status = jsonObj.GetValue("status", "");

            if (rtn != 0 || status != "auth ok")
            {
                dialog.Msg1btn(Resources.login_vcode_fail, Resources.login_wrongvcode);
                return;
            }

            // Hiding is queued on the UI dispatcher without waiting, so the success event below
            // may run before the indicator is hidden.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                mainWindowHelper.instance.hideBusyIndicator();
            }));

            navForgetPwd2EventHandler?.Invoke();

        }

        /// <summary>
        /// The error page has its own event: the success event would skip the code check.
        /// </summary>
        private void navForgetPwd2(object obj)
        {
            navForgetPwd2ErrorEventHandler?.Invoke();
        }

        private void navBack(object obj)
        {
            navBackEventHnadler?.Invoke();
        }

        private void ReSendmail(object obj)
        {

            // With no recovery email stored, the command returns without a request or busy
            // indicator.
            if (serverInfoManager.instance.forgetpwd_email == null || serverInfoManager.instance.forgetpwd_email == "")
            {
                return;
            }

            PubAPI.sendResetPasswordEmail(serverInfoManager.instance.forgetpwd_email, CBsend);
            mainWindowHelper.instance.showBusyIndicator();

        }

        /// <summary>
        /// Same mapping as on the first recovery page, except that success stays on this page and
        /// shows login_sendcode_done. "ignore request" in debug gives login_sendcode_5min; other
        /// failures give login_tryagainlater.
        /// </summary>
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

                if (debug == "ignore request")
                {
                    dialog.Msg1btn(Resources.com_warning, Resources.login_sendcode_5min);
                    return;
                }
                dialog.Msg1btn(Resources.login_sendcode_fail, Resources.login_tryagainlater);
                return;

            }

            this.dialog.Msg1btn(Resources.login_sent, Resources.login_sendcode_done);

        }

    }

}
