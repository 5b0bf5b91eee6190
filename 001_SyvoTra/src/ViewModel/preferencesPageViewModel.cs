/*
 * Decides which sections of the preferences page show, judged from the active server: USB needs
 * the "owner" username, public cloud sync needs modelID 2 and firmware not older than
 * "0.02.0000.91", and the camera section needs all three. Each value is recomputed on every read,
 * and none of the shown code raises PropertyChanged.
 */
using SyvoTra.Model;
using SyvoTra.Module.httpAPI;
using CommonClass;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using SyvoTra.Module.SettingMgr;

namespace SyvoTra.ViewModel
{
	public class preferencesPageViewModel : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

		public void RaisePropertyChanged(string propertyName)
		{
			if (this.PropertyChanged != null)
			{
				this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}

		public Visibility visUSB
		{
			get
			{
				if (serverInfoManager.instance.ActiveServer == null)
                {
					return Visibility.Collapsed;
				}
				else if (serverInfoManager.instance.ActiveServer.username != "owner")
				{
					return Visibility.Collapsed;
				}
				else
                {
					return Visibility.Visible;
				}
			}
		}

		public Visibility visPublicCloudSync
		{
			get
			{
				if (serverInfoManager.instance.ActiveServer == null)
				{
					return Visibility.Collapsed;
				}
				else if (serverInfoManager.instance.ActiveServer.modelID != 2)
				{
					return Visibility.Collapsed;
				}
				else if (SettingMgrUtil.FWverComp(serverInfoManager.instance.ActiveServer.deviceVer, "0.02.0000.91") < 0)
				{
					return Visibility.Collapsed;
				}
				else
				{
					return Visibility.Visible;
				}
			}
		}

        public Visibility visIPCam
        {
            get
            {
				if (serverInfoManager.instance.ActiveServer == null)
                {
					return Visibility.Collapsed;
				}
				else if (serverInfoManager.instance.ActiveServer.modelID != 2)
				{
					return Visibility.Collapsed;
				}
				else if (serverInfoManager.instance.ActiveServer.username != "owner")
				{
					return Visibility.Collapsed;
				}
				else if (SettingMgrUtil.FWverComp(serverInfoManager.instance.ActiveServer.deviceVer, "0.02.0000.91") < 0)
				{
					return Visibility.Collapsed;
				}
				else
				{
					return Visibility.Visible;
				}
			}
        }
	}
}
