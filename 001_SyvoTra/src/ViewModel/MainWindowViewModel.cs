/*
 * Supplies the main window's status text through INotifyPropertyChanged: the signed-in user,
 * firmware and app version, and sync state. Most of these values are worked out on each read from
 * the shared serverInfoManager and SyncAgent singletons and are not stored here. Because nothing
 * is cached, other code calls udpate_login_user or update_syncstatus after that shared state
 * changes. Those calls queue change notifications on the WPF dispatcher so bindings read the
 * values again on the UI thread.
 */
using System;
using SyvoTra.Model;
using SyvoTra.Module.SyncAgent;

namespace SyvoTra.ViewModel
{
    class MainWindowViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        private double speedratio = 1;
        public double SpeedRatio
        {
            get { return speedratio; }
            set
            {
                // The event is raised only on a real change, so setting the same ratio again does
                // not refresh bindings.
                if (speedratio != value)
                {
                    speedratio = value;
                    this.OnPropertyChanged("SpeedRatio");
                }
            }
        }


        public void udpate_login_user() {
            // BeginInvoke queues the work without waiting, so a background caller is not blocked;
            // both names are raised because both getters depend on login state.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() => {
                OnPropertyChanged("loginUser");
                OnPropertyChanged("fwVersion");
            }));
        }

        public void update_syncstatus()
        {
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                OnPropertyChanged("syncStatus");
                OnPropertyChanged("syncCommand");
            }));

        }

        #region Busy Flag
        private bool bIsBusy = false;
        public bool ShowBusy
        {
            get { return bIsBusy; }
            // Unlike SpeedRatio, this raises the event on every set, even when the value does not
            // change.
            set
            {
                bIsBusy = value;
                this.OnPropertyChanged("ShowBusy");
            }
        }

        #endregion

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string propertyname)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyname));
            }
        }

        public MainWindowViewModel()
        {
            this.SpeedRatio = 1;
            ShowBusy = false;
        }



        public string loginUser
        {
            get {

                string welcome_user = Properties.Resources.openin_signintouse;
                // Shows the localized sign-in prompt unless a login is active and the stored email
                // is neither null nor empty.
                if (serverInfoManager.instance.isLogin() && serverInfoManager.instance.login_email != "" && serverInfoManager.instance.login_email != null)
                {
                    welcome_user = serverInfoManager.instance.login_email;
                }

                return welcome_user;
            }
        }

        public string fwVersion
        {
            get
            {
                string fw_version = "N/A";
                if (serverInfoManager.instance.isLogin() && serverInfoManager.instance.ActiveServer != null)
                {
                    fw_version = serverInfoManager.instance.ActiveServer.deviceVer;
                }

                // With no login or no active server this yields the firmware label followed by ":
                // N/A".
                return Properties.Resources.more_firmware + ": " + fw_version;
            }
        }


        public string swVersion
        {
            get {
                string sw_version = "N/A";
                sw_version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();

                return Properties.Resources.more_app + ": " + sw_version;
            }
        }

        public string syncStatus
        {
            get {
				String tmpStatus = SyncAgent.instance.syncStatus;

				// The raw "Stop" state is shown as the localized paused text, while syncCommand
				// passes the raw value through unchanged.
				if (tmpStatus == "Stop")
				{
					return Properties.Resources.more_paused;
				}
				return tmpStatus;
            }

			// Writes straight through to the shared SyncAgent, so every reader of syncStatus sees
			// the new value.
			set {
				SyncAgent.instance.syncStatus = value;
				this.OnPropertyChanged("syncStatus");
			}
        }

        public string syncCommand
        {
            get { return SyncAgent.instance.syncStatus; }
        }
    }
}
