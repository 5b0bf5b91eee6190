using SyvoTra.Helpers;
using System;
using System.ComponentModel;

namespace SyvoTra.ViewModel
{
    /// <summary>
    /// Page model of the forgotten e-mail page: its buttons only raise navigation events; the page
    /// shows or hides the notice that says where the e-mail can be found.
    /// </summary>
    public class forgetPwdPageViewModel : INotifyPropertyChanged
    {
        #region INotifyPropertyChanged Implementation
        public event PropertyChangedEventHandler PropertyChanged;
        private void RaisePropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        public delegate void navBackHandler();
        public event navBackHandler navBackEventHnadler;
        public delegate void navShowNoticeHandler();
        public event navShowNoticeHandler navShowNoticeEventHandler;
        public delegate void navConfirmHandler();
        public event navConfirmHandler navConfirmEventHandler;

        public RelayCommand cmdNavBack { get; set; }
        public RelayCommand cmdShowNotice { get; set; }
        public RelayCommand cmdConfirm { get; set; }

        public forgetPwdPageViewModel()
        {
            cmdNavBack = new RelayCommand(navBack);
            cmdShowNotice = new RelayCommand(navShowNotice);
            cmdConfirm = new RelayCommand(navConfirm);
        }

        private void navBack(object obj)
        {
            navBackEventHnadler?.Invoke();
        }

        private void navShowNotice(object obj)
        {
            navShowNoticeEventHandler?.Invoke();
        }

        private void navConfirm(object obj)
        {
            navConfirmEventHandler?.Invoke();
        }
    }
}
