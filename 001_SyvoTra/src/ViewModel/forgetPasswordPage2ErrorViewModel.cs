/*
 * Backs the recovery error page. cmdToForgetPassword3 raises navForgetPwd2EventHandler and
 * cmdNavBack raises navBackEventHnadler, leaving the destination to the subscriber. strEmail only
 * stores a value and notifies bindings; no check or request is attached to it.
 */
using SyvoTra.Helpers;
using System;
using System.ComponentModel;
using System.Threading;

namespace SyvoTra.ViewModel
{
    public class forgetPasswordPage2ErrorViewModel : INotifyPropertyChanged
    {

        #region INotifyPropertyChanged Implementation
        public Thread workerThread;
        public event PropertyChangedEventHandler PropertyChanged;
        private void RaisePropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        public delegate void navForgetPwd1Handler();
        public event navForgetPwd1Handler navForgetPwd2EventHandler;

        public delegate void navBackHandler();
        public event navBackHandler navBackEventHnadler;

        private string _strEmail = "";
        /// <summary>
        /// Raises a change every time it is set, even when the new value equals the old one.
        /// </summary>
        public string strEmail
        {
            get { return _strEmail; }
            set
            {
                _strEmail = value;
                RaisePropertyChanged("strEmail");
            }
        }

        public RelayCommand cmdToForgetPassword3 { get; set; }
        public RelayCommand cmdNavBack { get; set; }

        public forgetPasswordPage2ErrorViewModel()
        {
            cmdToForgetPassword3 = new RelayCommand(navForgetPwd2);
            cmdNavBack = new RelayCommand(navBack);
        }

        private void navForgetPwd2(object obj)
        {
            navForgetPwd2EventHandler?.Invoke();
        }

        private void navBack(object obj)
        {
            // Writes a fixed marker to the console before raising the back event, so each back
            // press leaves a trace in console output even when no handler is attached.
            Console.Write("===navBack===");
            navBackEventHnadler?.Invoke();
        }

    }

}
