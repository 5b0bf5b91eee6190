/*
 * Backs the first code verification page. The entered code decides whether Verify is enabled, the
 * send-again command asks PubAPI to resend the validation email, and navigation and success reach
 * the view through events. Commands go out through RelayCommand handlers. The reply comes back
 * through CBapi, which re-enables the resend buttons and then shows a message or raises the toast.
 */
using SyvoTra.Helpers;
using SyvoTra.Model;
using SyvoTra.Module;
using SyvoTra.Module.Dialog;
using SyvoTra.Module.httpAPI;
using SyvoTra.Properties;
using SyvoTra.View.dialog;
using CommonClass;
using Newtonsoft.Json.Linq;
using System.ComponentModel;
using System.Net.Http.Headers;
using System.Net;
using System.Windows;

namespace SyvoTra.ViewModel
{
    public class codeVerifyPageViewModel  : INotifyPropertyChanged 
    {
        private SyvoTra.Module.Dialog.Dialog dlg;


        public event PropertyChangedEventHandler PropertyChanged;
        private void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public RelayCommand cmdNavBack { get; set; }
        public RelayCommand cmdSendAgain { get; set; }

        public RelayCommand cmdNavVerifyCode { get; set; }
        public delegate void navSendAgainHandler();
        public event navSendAgainHandler navSendAgainEventHandler;

        public delegate void navVerifyHandler();
        public event navVerifyHandler navVerifyEventHandler;

        public delegate void navBackHandler();
        public event navBackHandler navBackEventHandler;

        public delegate void showToast();
        public event showToast showToastEventHandler;
        

        public codeVerifyPageViewModel()
        {
            cmdSendAgain = new RelayCommand(navSendAgain);
            cmdNavVerifyCode = new RelayCommand(navNavVerifyCode);
            cmdNavBack = new RelayCommand(navBack);

            this.dlg = new Module.Dialog.Dialog();
        }

        private string _strCode = "";
        private double _opaVerify = 0.5;
        private bool _enbVerify;
        private bool _enbSendAgain = true;
        private bool _enbSendAgain2 = true;
        private bool _visSent;
        private double _opaSent;

        /// <summary>
        /// Any non-empty code enables Verify at full opacity, and an empty one disables it at 0.5.
        /// The two backing fields are written here and then announced, since their own setters
        /// raise no notification.
        /// </summary>
        public string strCode
        {
            get
            {
                return _strCode;
            }
            set
            {
                _strCode = value;
                if (_strCode == "")
                {
                    _enbVerify = false;
                    _opaVerify = 0.5;
                }
                else
                {
                    _enbVerify = true;
                    _opaVerify = 1.0;
                }
                RaisePropertyChanged("enbVerify");
                RaisePropertyChanged("opaVerify");
            }
        }

        public bool enbVerify
        {
            get
            {
                return _enbVerify;
            }
            set
            {
                _enbVerify = value;
            }
        }

        public double opaVerify
        {
            get
            {
                return _opaVerify;
            }
            set
            {
                _opaVerify = value;
            }
        }

        /// <summary>
        /// This setter and the ones below only store the value. Bindings see only the changes the
        /// class makes by writing the field and raising the notification itself.
        /// </summary>
        public bool enbSendAgain
        {
            get
            {
                return _enbSendAgain;
            }
            set
            {
                _enbSendAgain = value;
            }
        }

        public bool enbSendAgain2
        {
            get
            {
                return _enbSendAgain2;
            }
            set
            {
                _enbSendAgain2 = value;
            }
        }

        public bool visSent
        {
            get
            {
                return _visSent;
            }
            set
            {
                _visSent = value;
            }
        }

        public double opaSent
        {
            get
            {
                return _opaSent;
            }
            set
            {
                _opaSent = value;
            }
        }

        /// <summary>
        /// The code goes into the shared serverInfoManager before the event fires, so a handler
        /// reading it there sees the new value.
        /// </summary>
        private void navNavVerifyCode(object obj)
        {
            serverInfoManager.instance.claim_validation_code = strCode;
            if (navVerifyEventHandler != null)
                navVerifyEventHandler();
        }

        /// <summary>
        /// An empty stored email ends the command with the buttons still enabled. Otherwise both
        /// resend buttons are disabled until CBapi answers.
        /// </summary>
        private void navSendAgain(object obj)
        {
            string email = serverInfoManager.instance.claim_device_email;
            if (email == "")
                return;

            PubAPI.sendValidateEmail(email, CBapi);

            _enbSendAgain = false;
            _enbSendAgain2 = false;
            RaisePropertyChanged("enbSendAgain");
            RaisePropertyChanged("enbSendAgain2");
        }

        /// <summary>
        /// The buttons are re-enabled first, so every reply releases them, null included. A missing
        /// rtn reads as the -1 fallback and counts as a failure. "ignore request" in debug picks
        /// the login_sendcode_5min warning, and any other failure picks the send-fail notice. Only
        /// rtn 0 reaches the toast.
        /// </summary>
        public void CBapi(JObject jsonObj, HttpResponseHeaders headers, WebHeaderCollection wcHeaders)
        {
            _enbSendAgain = true;
            _enbSendAgain2 = true;
            RaisePropertyChanged("enbSendAgain");
            RaisePropertyChanged("enbSendAgain2");

            if (jsonObj == null)
            {
                dlg.jsonNull();
                return;
            }

            int rtn = (int)jsonObj.GetValue("rtn", -1);
            string debug = (string)jsonObj.GetValue("debug", "");
            if (rtn != 0)
            {
                if (debug == "ignore request")
                {
                    dlg.Msg1btn(Resources.com_warning, Resources.login_sendcode_5min);
                }
                else
                {
                    dlg.Msg1btn(Resources.com_notice, Resources.login_sendcode_fail);
                }
                return;
            }

            toastMsg();
        }

        /// <summary>
        /// Raises the toast event only when a handler is attached. With none attached, a successful
        /// send shows nothing.
        /// </summary>
        public void toastMsg()
        {
            if (showToastEventHandler != null)
                showToastEventHandler();
        }
        

        private void navBack(object obj)
        {
            if (navBackEventHandler != null)
                navBackEventHandler();
        }
    }

    
}
