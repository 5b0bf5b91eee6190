/*
 * Final step of password recovery: the user types the new password twice, and Confirm sends it
 * with the stored recovery email and code. The password rule depends on the devices tied to that
 * email. The constructor requests their list, and CBconntable switches checkPass to
 * check_valid_password_old when a device's firmware falls below the threshold for its model. The
 * two setters recompute visPassword and visPassword2, and compare_password enables Next only when
 * both hold. CBrstpwd reports the outcome and raises the navigation event.
 */
using SyvoTra.Helpers;
using SyvoTra.Model;
using SyvoTra.Module.Dialog;
using SyvoTra.Module.httpAPI;
using SyvoTra.Module.LoginDevice;
using SyvoTra.Module.SettingMgr;
using SyvoTra.Properties;
using CommonClass;
using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel;
using System.Net;
using System.Net.Http.Headers;
using System.Windows;

namespace SyvoTra.ViewModel
{
    public class forgetPasswordPage3ViewModel : INotifyPropertyChanged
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
        public delegate void navBackHandler();
        public event navBackHandler navBackEventHnadler;

        private string _strPass1 = "";
        private string _strPass2 = "";

        /// <summary>
        /// Recomputes both flags, not just the first, because changing this field can make or break
        /// the match with strPass2. Example: both fields hold the same accepted string, so both
        /// flags are true. Editing strPass1 alone then keeps visPassword true if the new text is
        /// accepted, but sets visPassword2 false.
        /// </summary>
        public string strPass1
        {
            get { return _strPass1; }

            set
            {
                _strPass1 = value;

                if (checkPass(_strPass1))
                {
                    _visPassword = true;
                }
                else
                {
                    _visPassword = false;
                }

                RaisePropertyChanged("visPassword");
                _visPassword2 = checkPass(_strPass2) && (_strPass1 == _strPass2);
                RaisePropertyChanged("visPassword2");
                compare_password();
            }
        }

        /// <summary>
        /// visPassword2 needs strPass2 to pass checkPass and to equal strPass1 exactly; string ==
        /// compares ordinally and case-sensitively.
        /// </summary>
        public string strPass2
        {
            get { return _strPass2; }

            set
            {
                _strPass2 = value;
                _visPassword2 = false;

                if (checkPass(_strPass2) && (_strPass1 == _strPass2))
                {
                    _visPassword2 = true;
                }

                RaisePropertyChanged("visPassword2");
                compare_password();
            }
        }

        private Double _opaNext = 0.5;
        public double opaNext
        {
            get { return _opaNext; }
            set { _opaNext = value; }
        }

        private bool _enbNext = false;
        public bool enbNext { get { return _enbNext; } set { _enbNext = value; } }

        private bool _visPassword = false;
        public bool visPassword { get { return _visPassword; } set { _visPassword = value; } }

        private bool _visPassword2 = false;
        public bool visPassword2 { get { return _visPassword2; } set { _visPassword2 = value; } }

        public RelayCommand cmdToForgetPassword2Error { get; set; }
        public RelayCommand cmdNavBack { get; set; }
        public RelayCommand cmdConfirm { get; set; }

        private Dialog dialog;

        //🔵重新設計密碼規則後，保障舊機器不受影響
        private bool hasDevice = false;
        /// <summary>
        /// Starts true, so until CBconntable runs, checkPass uses the symbol rule. CBconntable can
        /// only set it false, never back to true.
        /// </summary>
        private bool support_symbol_password = true;

        public forgetPasswordPage3ViewModel()
        {

            cmdNavBack = new RelayCommand(navBack);
            cmdConfirm = new RelayCommand(Confirm);
            dialog = new Dialog();

            // Requested once, at construction; the reply arrives through CBconntable.
            PubAPI.getMapConnTableFromEmail(
              serverInfoManager.instance.forgetpwd_email, CBconntable
            );

        }

        /// <summary>
        /// Every failure path (null reply, nonzero rtn, no euid_list) returns silently and leaves
        /// the symbol rule in place.
        /// </summary>
        public void CBconntable(JObject jsonObj, HttpResponseHeaders headers, WebHeaderCollection wcHeaders)
        {

            if (jsonObj == null)
            {
                return;
            }

            if (jsonObj.GetValue("rtn", -1) != 0)
            {
                return;
            }

            JToken Neighbors = jsonObj.GetValue("euid_list");

            if (Neighbors == null)
            {
                return;
            }

            foreach (JObject item in Neighbors)
            {

                string fwver = item.GetValue("fwver", "");
                string online = item.GetValue("online", "");

                // model_id falls back to 1, so an entry without it is checked against the first
                // threshold. Entries with an empty fwver are skipped entirely.
                int model_id = item.GetValue<int>("model_id", 1);

                if (fwver == "")
                {
                    continue;
                }

                // One device below its model's threshold is enough to clear the flag for the whole
                // page. model_id values other than 1 and 2 never clear it.
                if (model_id == 1 && SettingMgrUtil.FWverComp(fwver, "0.01.0004.84") < 0)
                {
                    support_symbol_password = false;
                }

                if (model_id == 2 && SettingMgrUtil.FWverComp(fwver, "0.02.0001.11") < 0)
                {
                    support_symbol_password = false;
                }

            }

            return;

        }

        /// <summary>
        /// Next is enabled only when visPassword and visPassword2 are both true. Example: true and
        /// false gives opacity 0.5 and disabled; true and true gives 1 and enabled.
        /// </summary>
        private void compare_password()
        {

            _opaNext = 0.5;
            _enbNext = false;

            if (_visPassword && (_visPassword == _visPassword2))
            {
                _opaNext = 1;
                _enbNext = true;
            }

            RaisePropertyChanged("opaNext");
            RaisePropertyChanged("enbNext");

        }

        public bool checkPass(string str)
        {

            if (support_symbol_password)
            {
                return LoginDeviceUtil.check_valid_password_symbol(str);
            }

            return LoginDeviceUtil.check_valid_password_old(str);

        }

        private void Confirm(object obj)
        {

            // Uses _strPass2, which visPassword2 ties to _strPass1 whenever Next is enabled.
            serverInfoManager.instance.forgetpwd_pass = _strPass2;

            string email = serverInfoManager.instance.forgetpwd_email;
            string authstr = serverInfoManager.instance.forgetpwd_code;

            PubAPI.resetNewPassword(email, _strPass2, authstr, CBrstpwd);

            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                mainWindowHelper.instance.showBusyIndicator();
            })); ;
        }

        /// <summary>
        /// navForgetPwd2EventHandler fires after the dialog in all three outcomes, failures
        /// included. Only on rtn 0 is the new password passed to
        /// LoginDeviceUtil.update_new_password.
        /// </summary>
        private void CBrstpwd(JObject jsonObj, HttpResponseHeaders headers, WebHeaderCollection wcHeaders)
        {
            if (jsonObj == null)
            {
                this.dialog.jsonNull();
            }
            else if (jsonObj.GetValue("rtn", -1) != 0)
            {
                this.dialog.Msg(Resources.login_resetpwd_fail, Resources.login_tryagainlater);
            }
            else
            {
                this.dialog.Msg(Resources.more_complete, Resources.login_trynewpwdlater);
                LoginDeviceUtil.update_new_password(_strPass2);
            }

            navForgetPwd2EventHandler?.Invoke();

        }


        private void navBack(object obj)
        {
            navBackEventHnadler?.Invoke();
        }

    }

}
