/*
 * Backs the account-creation page. The two email entries must match and pass a validity check
 * before the send-code button turns on. Three commands only raise parameterless events, which the
 * page's owner handles to navigate. Each email setter calls compare_email, and compare_email is
 * the only place that raises change notices for opaSendCode and enbSendCode.
 */
using System.ComponentModel;
using SyvoTra.Helpers;

namespace SyvoTra.ViewModel
{
    public class createAccountPageViewModel : INotifyPropertyChanged
    {
        #region Property
        public event PropertyChangedEventHandler PropertyChanged;
        private void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public RelayCommand cmdNavBack { get; set; }
        public RelayCommand cmdNavVerifyCodePage { get; set; }
        public RelayCommand cmdNavLoginPage { get; set; }
        /// <summary>
        /// The starting values match compare_email's failing branch: both emails are empty, so the
        /// button starts half-opaque and disabled.
        /// </summary>
        private string _email = "";
        private string _email2 = "";
        private double _opaSendCode = 0.5;
        private bool _enbSendCode = false;

        // event
        public event navVerifyCodeHandler navVerifyCodeEventHandler;
        /// <summary>
        /// Raised by cmdNavVerifyCodePage. If nothing subscribes, the command does nothing.
        /// </summary>
        public delegate void navVerifyCodeHandler();

        public event navLoginHandler navLoginEventHandler;
        public delegate void navLoginHandler();

        public event navBackHandler navBackEventHandler;
        public delegate void navBackHandler();
        #endregion

        /// <summary>
        /// Each command ignores its parameter and forwards to one navigation event.
        /// </summary>
        public createAccountPageViewModel()
        {
            cmdNavVerifyCodePage = new RelayCommand(navVerifyCodePage);
            cmdNavLoginPage = new RelayCommand(navLoginPage);
            cmdNavBack = new RelayCommand(navBack);
        }

        public string strEmail
        {
            get
            {
                return _email;
            }

            set
            {
                _email = value;
                compare_email();
            }
        }

        public string strEmail2
        {
            get
            {
                return _email2;
            }
            set
            {
                _email2 = value;
                compare_email();
            }
        }

        public double opaSendCode
        {
            get
            {
                return _opaSendCode;
            }
            // Setting this directly raises no change notice; only compare_email notifies.
            set
            {
                _opaSendCode = value;
            }
        }

        public bool enbSendCode
        {
            get
            {
                return _enbSendCode;
            }
            set
            {
                _enbSendCode = value;
            }
        }

        private void compare_email()
        {
            _opaSendCode = 0.5;
            _enbSendCode = false;
            if (_email2 != "" && _email == _email2 && SyvoTra.Module.LoginDevice.LoginDeviceUtil.check_valid_email(_email2))
            {
                _opaSendCode = 1;
                _enbSendCode = true;
            }

            // compare_email writes the backing fields directly, so these two notices are what
            // refresh the button's bindings.
            RaisePropertyChanged("opaSendCode");
            RaisePropertyChanged("enbSendCode");
        }
        private void navVerifyCodePage(object obj)
        {
            navVerifyCodeEventHandler?.Invoke();
        }

        private void navLoginPage(object obj)
        {
            navLoginEventHandler?.Invoke();
        }

        private void navBack(object obj)
        {
            navBackEventHandler?.Invoke();
        }

    }
}
