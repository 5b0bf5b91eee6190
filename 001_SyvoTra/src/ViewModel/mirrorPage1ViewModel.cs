using System.ComponentModel;
using CommonClass;
using SyvoTra.Model;
using SyvoTra.Helpers;

namespace SyvoTra.ViewModel
{
	/// <summary>
	/// First page of the mirror flow when the serial number and key are typed by hand. It keeps
	/// the device to claim (the owner of the active server, the typed serial number) and the
	/// encoded serial number and key that the claim sends.
	/// </summary>
	public class mirrorPage1ViewModel : INotifyPropertyChanged
	{
		//=========Event=========
		public event PropertyChangedEventHandler PropertyChanged;
		//=======================

		//===Command===
		public RelayCommand cmdPrevPage { get; set; }
		//=====Event=====
		public event navMirrorPage0Handler navMirrorPage0EventHandler;
		public delegate void navMirrorPage0Handler();

		public event navMirrorPage2Handler navMirrorPage2EventHandler;
		public delegate void navMirrorPage2Handler();
		//===============

		//===information===
		public FCInfo unclaimFCInfo;
		public string esnCode;
		public string randomKey;
		//=================

		public mirrorPage1ViewModel()
		{
			cmdPrevPage = new RelayCommand(prePage);
		}

		private void RaisePropertyChanged(string propertyName)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}

		/// <summary>
		/// The device to claim starts with the owner and password of the active server, which the
		/// e-mailed code is sent for and the serial number is encrypted with. Without an active server it stays
		/// null.
		/// </summary>
		public void initUnclaimFCInfo()
		{
			if (serverInfoManager.instance.ActiveServer == null)
			{
				return;
			}
			FCInfo fc = serverInfoManager.instance.ActiveServer.shallowCopy();
			unclaimFCInfo = new FCInfo();
			unclaimFCInfo.ownerId = fc.ownerId;
			unclaimFCInfo.password = fc.password;
		}

		/// <summary>
		/// The serial number encrypted with the owner's password, in the form the box decodes
		/// (AESCryptHelper.zendafenEncoder, the reverse of ClaimDeviceUtil.decrypt_conn).
		/// </summary>
		public string encodeSN(string sn)
		{
			if (unclaimFCInfo == null || unclaimFCInfo.password == null)
			{
				return null;
			}
			return AESCryptHelper.zendafenEncoder(AESCryptHelper.encrypt(sn, unclaimFCInfo.password));
		}

		public void fillupFCInfo(string sn)
		{
			if (unclaimFCInfo == null)
			{
				return;
			}
			unclaimFCInfo.deviceSN = sn;
		}

		private void prePage(object obj)
		{
			navMirrorPage0EventHandler?.Invoke();
		}
	}
}
