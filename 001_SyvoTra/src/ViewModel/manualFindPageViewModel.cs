using SyvoTra.Helpers;
using SyvoTra.Model;
using System;
using System.ComponentModel;

namespace SyvoTra.ViewModel
{
    /// <summary>
    /// Page model for connecting the box picked on the list page. The user types the key printed
    /// on the box's label; Connect keeps it as the box's tunnel password and asks the page to go
    /// on: a model 1 box connects at once, any other box is first asked how many drives it has.
    /// </summary>
    public class manualFindPageViewModel : INotifyPropertyChanged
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
        public delegate void navConfirmHandler();
        public event navConfirmHandler navConfirmEventHandler;
        public delegate void navShowNoticeHandler();
        public event navShowNoticeHandler navShowNoticeEventHandler;
        public delegate void navConnectHandler();
        public event navConnectHandler navConnectEventHnadler;
        public delegate void navSelectRaidHandler();
        public event navSelectRaidHandler navSelectRaidEventHnadler;

        public RelayCommand cmdNavBack { get; set; }
        public RelayCommand cmdConfirm { get; set; }
        public RelayCommand cmdShowNotice { get; set; }
        public RelayCommand cmdConnect { get; set; }

        public manualFindPageViewModel()
        {
            cmdNavBack = new RelayCommand(navBack);
            cmdConfirm = new RelayCommand(navConfirm);
            cmdShowNotice = new RelayCommand(navShowNotice);
            cmdConnect = new RelayCommand(navConnect);
        }

        /// <summary>
        /// Name and uid of the box chosen on the list page.
        /// </summary>
        public string strDeviceName { get { return serverInfoManager.instance.claim_device_name; } }
        public string strDeviceUid { get { return serverInfoManager.instance.claim_device_tkuid; } }

        private string _strKey = "";
        public string strKey
        {
            get { return _strKey; }
            set
            {
                _strKey = value;
                RaisePropertyChanged("strKey");
                RaisePropertyChanged("enbConnect");
            }
        }

        public bool enbConnect
        {
            get { return _strKey.Trim() != ""; }
        }

        private void navConnect(object obj)
        {
            serverInfoManager.instance.claim_device_tkpass = _strKey.Trim();
            mainWindowHelper.instance.showBusyIndicator();
            if (serverInfoManager.instance.claim_device_modelID == "1")
            {
                navConnectEventHnadler?.Invoke();
            }
            else
            {
                navSelectRaidEventHnadler?.Invoke();
            }
        }

        private void navShowNotice(object obj)
        {
            navShowNoticeEventHandler?.Invoke();
        }

        private void navConfirm(object obj)
        {
            navConfirmEventHandler?.Invoke();
        }

        private void navBack(object obj)
        {
            navBackEventHnadler?.Invoke();
        }
    }
}
