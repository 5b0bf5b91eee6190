/*
 * Backs the code-entry page of the change-password flow. Three commands only raise navigation
 * events for the host to handle. cmdSendAgain calls the reset-email API for the logged-in address
 * held by serverInfoManager and routes the reply to CBvalid. CBvalid turns the JSON reply into one
 * of four dialogs through the Dialog instance created in the constructor.
 */
using SyvoTra.Helpers;
using SyvoTra.Model;
using SyvoTra.Module.Dialog;
using SyvoTra.Module.httpAPI;
using SyvoTra.Module.SettingMgr;
using SyvoTra.Properties;
using CommonClass;
using Newtonsoft.Json.Linq;
using System.ComponentModel;
using System.Net;
using System.Net.Http.Headers;

namespace SyvoTra.ViewModel
{
    public class changePasswordPageViewModel : INotifyPropertyChanged
    {

        #region INotifyPropertyChanged Implementation
        public event PropertyChangedEventHandler PropertyChanged;
        private void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        public delegate void navVerifyCodeHandler();
        public delegate void navBackHandler();
        public delegate void navCancelHandler();
        public event navVerifyCodeHandler navVerifyCodeEventHandler;
        public event navBackHandler navBackEventHandler;
        public event navCancelHandler navCancelEventHandler;

        public RelayCommand cmdPrevPage { get; set; }
        public RelayCommand cmdNext { get; set; }
        public RelayCommand cmdCancel { get; set; }
        public RelayCommand cmdSendAgain { get; set; }

        /// <summary>
        /// Backing store for strCode. It starts empty, and the setter raises no PropertyChanged, so
        /// changes made here are not pushed to the view.
        /// </summary>
        private string _strCode = "";
        private Dialog dlg;

        public changePasswordPageViewModel()
        {
            cmdNext = new RelayCommand(Next);
            cmdCancel = new RelayCommand(Cancel);
            cmdPrevPage = new RelayCommand(navBack);
            cmdSendAgain = new RelayCommand(SendAgain);
            dlg = new Dialog();
        }

        public string strCode
        {
            get { return _strCode; }
            set
            {
                _strCode = value;
            }
        }

        private void Cancel(object obj)
        {
            navCancelEventHandler?.Invoke();
        }

        /// <summary>
        /// Next only raises the verify-code event; this class does not check strCode itself.
        /// </summary>
        private void Next(object obj)
        {
            navVerifyCodeEventHandler?.Invoke();
        }

        private void navBack(object obj)
        {
            navBackEventHandler?.Invoke();
        }

        /// <summary>
        /// Resends to login_email a reset code, the kind the profile page asked for and the page
        /// checks. The busy indicator goes up before the request.
        /// </summary>
        private void SendAgain(object obj)
        {

            mainWindowHelper.instance.showBusyIndicator();
            PubAPI.sendResetPasswordEmail(serverInfoManager.instance.login_email, CBvalid);

        }

        /// <summary>
        /// Callback for the resend request. A null reply shows the JSON-null dialog; otherwise rtn
        /// is read with -1 as the fallback, so a missing rtn counts as a failure. Example: rtn 3
        /// with debug "ignore request" gives the com_warning dialog with login_sendcode_5min. rtn 3
        /// with any other debug text gives login_sendcode_fail. Only rtn 0 shows
        /// login_sendcode_done under login_sent.
        /// </summary>
        public void CBvalid(JObject jsonObj, HttpResponseHeaders headers, WebHeaderCollection wcHeaders)
        {

            if (jsonObj == null)
            {
                dlg.jsonNull();
                return;
            }

            int rtn = jsonObj.GetValue("rtn", -1);
            string debug = jsonObj.GetValue("debug", "");

            if (rtn != 0)
            {
                if (debug == "ignore request")
                {
                    dlg.Msg1btn(Resources.com_warning, Resources.login_sendcode_5min);
                    return;
                }
                dlg.Msg1btn(Resources.com_notice, Resources.login_sendcode_fail);
                return;
            }

            dlg.Msg1btn(Resources.login_sent, Resources.login_sendcode_done);

        }

    }  

}
