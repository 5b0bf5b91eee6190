/*
 * Backs the camera settings page: it reads the active camera from IPCamManager and the active
 * server from serverInfoManager, and exposes the camera's name, IP, status, resolution, storage
 * figures and the end points of an arc showing how much free space the chosen recording days would
 * use. refreshSettingsInfo must run after a camera becomes active, because until then most fields
 * keep the loading text and the storage limits keep their defaults. Changing currentDays
 * recomputes the estimate and the arc. The command methods (rename, quality, remove, re-authorise,
 * duration) each show the busy indicator, send a request, and treat a reply field "rtn" of 0 as
 * success.
 */
using SyvoTra.Model;
using SyvoTra.Module.Dialog;
using SyvoTra.Module.IPCamMgr;
using SyvoTra.Module.httpAPI;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using CommonClass;
using Newtonsoft.Json.Linq;
using System.Net;
using System.Net.Http.Headers;
using SyvoTra.Helpers;
using System.Windows;
using SyvoTra.Properties;

namespace SyvoTra.ViewModel
{
	internal class IPCamSettingPageViewModel : INotifyPropertyChanged
	{
		/// <summary>
		/// Shared message box used by every command callback to report failures.
		/// </summary>
		private Dialog dialog;
		private string _camName = SyvoTra.Properties.Resources.com_loading;

		private string _camIP = SyvoTra.Properties.Resources.com_loading;

		private string _IPCAMStatus = SyvoTra.Properties.Resources.com_loading;

		private string _IPCAMAvail = SyvoTra.Properties.Resources.com_loading;

		private string _IPCAMEstimate = SyvoTra.Properties.Resources.com_loading;
		private double _minDays = 1;
		private double _maxDays = 30;
		private double _currentDays = 1;
		/// <summary>
		/// Kilobits per second, as refreshSettingsInfo treats it; 0 makes UsedPercent fall back to
		/// the ratio of days.
		/// </summary>
		private double _currentBitRate = 0;	// device reported overal upload traffic

		/// <summary>
		/// Days last loaded or saved; set without a change notification, so bindings never see it.
		/// </summary>
		public double durationDays = 0;
		public event PropertyChangedEventHandler PropertyChanged;

		public void RaisePropertyChanged(string propertyName)
		{
			if (this.PropertyChanged != null)
			{
				this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}

		/// <summary>
		/// Read again only when refreshSettingsInfo raises "visFreeSpace"; hidden while no camera
		/// is active or its rate is 0 or below.
		/// </summary>
		public Visibility visFreeSpace
        {
			get
            {
				if (IPCamManager.Instance.activeCam == null)
                {
					return Visibility.Collapsed;
                }
				else if (IPCamManager.Instance.activeCam.BitRate <= 0)
                {
					return Visibility.Collapsed;
                }
				else
                {
					return Visibility.Visible;
                }
			}
        }

		public string IPCamName
		{
			get => _camName;
			set
			{
				_camName = value;
				RaisePropertyChanged("IPCamName");
			}
		}

		public string IPCamIP
		{
			get => _camIP;
			set
			{
				_camIP = value;
				RaisePropertyChanged("IPCamIP");
			}
		}

        /// <summary>
        /// Tests the raw status kept in _IPCAMStatus, not the localized text that IPCAMStatus
        /// returns.
        /// </summary>
        public Visibility visReAuth
		{
			get
            {
				if (_IPCAMStatus == "unauthorized")
				{
					return Visibility.Visible;
				}
				else
                {
					return Visibility.Collapsed;
                }
			}
		}

		public string IPCAMStatus
		{
			// Any raw value other than "backup" or "unauthorized" shows as offline; the initial
			// loading text shows as it is.
			get
            {
				string statusStr = SyvoTra.Properties.Resources.com_offline;

				if (_IPCAMStatus == SyvoTra.Properties.Resources.com_loading)
                {
					statusStr = _IPCAMStatus;
				}
				else if (_IPCAMStatus == "backup")
                {
					statusStr = SyvoTra.Properties.Resources.more_recording;
				}
				else if (_IPCAMStatus == "unauthorized")
                {
					statusStr = SyvoTra.Properties.Resources.errorcodemsg3024;
				}

				return statusStr;
			}
			set
            {
				_IPCAMStatus = value;
				RaisePropertyChanged("IPCAMStatus");
				// visReAuth depends on the same raw value, so it is raised with every status
				// change.
				RaisePropertyChanged("visReAuth");
			}
		}

		public string IPCAMResolution
        {
			get
            {
				// get Resolution from IPCamManager activeCam (Width, Height)
				if (IPCamManager.Instance.activeCam == null)
                {
					return "";
                }

				// A recordQuality of 2 reads as HD and any other value as LD; a 1280 x 720 LD
				// camera gives the LD text followed by "(1280 x 720)".
				string str_quality = Resources.files_ld;
				if (IPCamManager.Instance.activeCam.recordQuality == 2)
                {
					str_quality = Resources.files_hd;
                }
				return string.Format("{0}({1} x {2})", str_quality, IPCamManager.Instance.activeCam.Width, IPCamManager.Instance.activeCam.Height);
            }
        }

		public string IPCAMAvail
		{
			get => _IPCAMAvail;
			set
			{
				_IPCAMAvail = value;
				RaisePropertyChanged("IPCAMAvail");
			}
		}

		public string IPCAMEstimate
		{
			get => _IPCAMEstimate;
			set
			{
				_IPCAMEstimate = value;
				RaisePropertyChanged("IPCAMEstimate");
			}
		}

		public double currentBitRate
		{
			get => _currentBitRate;
			set
            {
				_currentBitRate = value;
				RaisePropertyChanged("currentBitRate");
			}
		}

		public double minDays
		{
			get => _minDays;
			set
			{
				_minDays = value;
				RaisePropertyChanged("minDays");
			}
		}

		public double maxDays
		{
			get => _maxDays;
			set
			{
				_maxDays = value;
				RaisePropertyChanged("maxDays");
			}
		}

		public double currentDays
		{
			get => _currentDays;
			set
			{
				_currentDays = value;
				// The estimate uses currentBitRate, so the rate has to be set before the days, as
				// refreshSettingsInfo does.
				calculateEstimateSize();
				RaisePropertyChanged("currentDays");
				RaisePropertyChanged("uiDays");
			}
		}

		public string uiDays
        {
			get
            {
				double days = currentDays;
				// Exactly one day uses the singular string; any other value, fractions included,
				// is put into the plural format.
				if (days == 1)
                {
					return SyvoTra.Properties.Resources.more_ipcamduration_1day;
				}
				else
				{
					return String.Format(SyvoTra.Properties.Resources.more_ipcamduration_days, days);
				}
            }
        }

		private double _availableSpace;
		public double availableSpace
        {
			get => _availableSpace;
			set
            {
				_availableSpace = value;
				RaisePropertyChanged("availableSpace");
				RaisePropertyChanged("availableSpaceStr");
			}
        }

		public string availableSpaceStr
        {
			// availableSpace holds bytes; the helper turns them into a text with a unit.
			get => Utilities.convertByteUnit(availableSpace);
        }

		private double _estimateSpace;
		public double estimateSpace
		{
			get => _estimateSpace;
			set
			{
				_estimateSpace = value;
				RaisePropertyChanged("estimateSpace");
				RaisePropertyChanged("estimateSpaceStr");
			}
		}

		public string estimateSpaceStr
		{
			get => Utilities.convertByteUnit(estimateSpace);
		}

		/// <summary>
		/// With percent 0 the angle is -90 degrees, so the arc starts at the top of the circle,
		/// (60, 3.5).
		/// </summary>
		public Point center = new Point(60, 60);
		private double radius = 56.5;
		public Point estimateSp
		{
			get { return this.CalculateCircleCoordinates(0); }
		}

		public Point estimateEp
		{
			get { return this.CalculateCircleCoordinates(UsedPercent); }
		}

		/// <summary>
		/// Truncated to a whole percent. With no rate, 15 days out of maxDays 30 gives 50;
		/// otherwise the estimate over the available bytes is used, and 0 available bytes gives 0.
		/// </summary>
		public int UsedPercent
		{
			get
			{
				if (_currentBitRate == 0)
				{
					return (int)((double)currentDays * 100 / maxDays);
				}
				else
				{
					if (0 == _availableSpace)
                    {
						return 0;
                    }
					return (int)((double)_estimateSpace * 100 / _availableSpace);
				}
			}
		}

		public IPCamSettingPageViewModel()
		{
			// initialize localized string
			_camIP = SyvoTra.Properties.Resources.com_loading;
			_IPCAMStatus = SyvoTra.Properties.Resources.com_loading;

			// create dialog
			dialog = new SyvoTra.Module.Dialog.Dialog();
		}

		/// <summary>
		/// Does nothing while no camera is active. The rate is set before the days so that the
		/// currentDays setter computes the estimate with the new rate.
		/// </summary>
		public void refreshSettingsInfo()
		{
			if (IPCamManager.Instance.activeCam == null)
			{
				return;
			}

			IPCamDeviceItem camItem = IPCamManager.Instance.activeCam;
			IPCamIP = camItem.IP;
			IPCamName = camItem.Name;
			IPCAMStatus = camItem.Status;

			RaisePropertyChanged("IPCAMResolution");

			currentBitRate = IPCamManager.Instance.activeCam == null ? 0 : IPCamManager.Instance.activeCam.BitRate;
			RaisePropertyChanged("visFreeSpace");

			// get info for capacity availability status
			CommonClass.FCInfo info = serverInfoManager.instance.ActiveServer;
			// Free server space plus what this camera already holds (UsedCapacaity in MB), because
			// that space would be reused; 100 MB adds 104,857,600 bytes.
			availableSpace = info.totalSize - info.useSize + IPCamManager.Instance.activeCam.UsedCapacaity * 1024 * 1024; // convert to Byte
			IPCAMAvail = availableSpaceStr;

			// bitRate (Kbits/s) * duration (s) * day
			double byteRate = currentBitRate * 1000 / 8 * 86400;
			// 1000 Kbit/s gives 1000 * 1000 / 8 = 125,000 bytes/s, times 86,400 = 10.8e9 bytes a
			// day, so 54e9 free bytes fit 5 days. With a rate of 0 and positive space the division
			// gives positive infinity, which leaves the limits at 30 and 1.
			double avaiDays = Math.Floor(availableSpace / byteRate);
			maxDays = Math.Min(30, avaiDays);
			// If less than one day fits, both minDays and maxDays become 0, and so does
			// currentDays.
			minDays = Math.Min(1, avaiDays);

			// use device provided recordDays, kept between minDays and maxDays
			currentDays = Math.Max(Math.Min(camItem.recordDays, maxDays), minDays);
			durationDays = currentDays;

			// calculate Estimate Size
			estimateSpace = currentBitRate * 1000/8 * 86400 * currentDays;
			IPCAMEstimate = estimateSpaceStr;
		}

		private void calculateEstimateSize()
        {
			double byteRate = currentBitRate * 1000 / 8 * 86400;
			estimateSpace = byteRate * currentDays;
			IPCAMEstimate = estimateSpaceStr;
			RaisePropertyChanged("UsedPercent");
			RaisePropertyChanged("estimateEp");
		}

		private Point CalculateCircleCoordinates(double percent)
		{
			if (percent >= 100)
			{
				percent = 99.99;
			}
			// Percent maps to degrees clockwise from the top (screen y grows downward): 25 gives 0
			// rad, which is (116.5, 60). The cap at 99.99 keeps the end point just short of the
			// start, so the two points never coincide.
			double rad = ((360 * percent / 100) - 90) * Math.PI / 180f;
			double xx = center.X + radius * Math.Cos(rad);
			double yy = center.Y + radius * Math.Sin(rad);
			return new Point(xx, yy);
		}

		/// <summary>
		/// Returns silently if there is no server, no login email or no active camera.
		/// </summary>
		public void setCamName(string newName)
		{
			if (serverInfoManager.instance.ActiveServer == null)
			{
				return;
			}
			if (serverInfoManager.instance.login_email == null ||
				serverInfoManager.instance.login_email == "")
			{
				return;
			}
			if (IPCamManager.Instance.activeCam == null)
			{
				return;
			}

			CommonClass.FCInfo info = serverInfoManager.instance.ActiveServer.shallowCopy();
			IPCamDeviceItem camInfo = IPCamManager.Instance.activeCam;

			// loading
			mainWindowHelper.instance.showBusyIndicator();

			ZendafenAPI.setCamName(info, camInfo.UID, newName, (JObject jObj, HttpResponseHeaders fcheaders, WebHeaderCollection wcHeaders) => {
				// hide loader
				mainWindowHelper.instance.hideBusyIndicator();

				// A missing "rtn" reads as -1 and counts as failure; the warning is posted to the
				// UI dispatcher.
				int iRet = jObj.GetValue<int>("rtn", -1);
				if (iRet != 0)
				{
					Application.Current.Dispatcher.BeginInvoke((Action)(() =>
					{
						dialog.Msg(Resources.com_warning, Resources.files_rename_fail, false);
					}));
					return;
				}

				// The camera's item (and with it the side bar, once the list is read again) takes
				// the new name.
				IPCamName = newName;
				camInfo.Name = newName;
				// Reloads the camera list so that other views pick up the new name.
				IPCamManager.Instance.refreshAddedCamList();
			});
		}

		/// <summary>
		/// Records the camera in HD (2) or LD (1). On success the camera's item takes the quality.
		/// </summary>
		public void setQuality(int quality)
		{
			if (serverInfoManager.instance.ActiveServer == null || IPCamManager.Instance.activeCam == null)
			{
				return;
			}
			CommonClass.FCInfo info = serverInfoManager.instance.ActiveServer.shallowCopy();
			IPCamDeviceItem camInfo = IPCamManager.Instance.activeCam;

			// loading
			mainWindowHelper.instance.showBusyIndicator();

			// On failure the warning is shown directly from the callback; on success the stored
			// quality changes and the resolution text is raised again.
			ZendafenAPI.setQuality(info, camInfo.UID, quality, (JObject jObj, HttpResponseHeaders fcheaders, WebHeaderCollection wcHeaders) => {
				// hide loader
				mainWindowHelper.instance.hideBusyIndicator();

				int iRet = jObj.GetValue<int>("rtn", -1);
				if (iRet != 0)
				{
					dialog.Msg(Resources.com_warning, Resources.com_error, false);
					return;
				}

				camInfo.recordQuality = quality;
				RaisePropertyChanged("IPCAMResolution");
			});
		}

		public delegate void removeIPCamEvent();
		public event removeIPCamEvent removeIPCamEventHandler;
		/// <summary>
		/// On success subscribers to removeIPCamEventHandler are told; a null reply only hides the
		/// loader.
		/// </summary>
		public void removeCam()
		{
			if (serverInfoManager.instance.ActiveServer == null)
			{
				return;
			}

			if (IPCamManager.Instance.activeCam == null)
			{
				return;
			}

			CommonClass.FCInfo info = serverInfoManager.instance.ActiveServer;
			IPCamDeviceItem camInfo = IPCamManager.Instance.activeCam;

			// show loader
			mainWindowHelper.instance.showBusyIndicator();

			ZendafenAPI.removeCam(info, camInfo.UID, (JObject jObj, HttpResponseHeaders headers, WebHeaderCollection wcHeaders) => {
				// hide loader
				mainWindowHelper.instance.hideBusyIndicator();

				if (jObj != null)
				{
					Console.WriteLine(jObj.ToString());
					string status = jObj.GetValue<string>("status", "");
					int iRet = jObj.GetValue<int>("rtn", -1);
					if (iRet == 0)
					{
						removeIPCamEventHandler?.Invoke();
					}
					else
					{
						dialog.Msg(Resources.com_warning, Resources.more_removecamera_fail, false);
					}
				}
			});
		}

		/// <summary>
		/// Sends new camera credentials; a null reply only hides the loader.
		/// </summary>
		public void ReAuth(string username, string password)
		{
			if (serverInfoManager.instance.ActiveServer == null)
			{
				return;
			}

			if (IPCamManager.Instance.activeCam == null)
			{
				return;
			}

			CommonClass.FCInfo info = serverInfoManager.instance.ActiveServer.shallowCopy();

			// loading
			mainWindowHelper.instance.showBusyIndicator();

			ZendafenAPI.changeIPCamAuth(info,
								IPCamManager.Instance.activeCam.UID,
								username,
								password,
								delegate (JObject jObj2, HttpResponseHeaders headers2, WebHeaderCollection wcHeaders2)
								{
									if (jObj2 == null)
									{
										mainWindowHelper.instance.hideBusyIndicator();
										return;
									}

									// A missing "rtn" defaults to 1 and counts as failure.
									int rtn = jObj2.GetValue<int>("rtn", 1);
									if (rtn == 0)
									{
										IPCamManager.Instance.refreshAddedCamList();

										// Blocks the callback's thread for 3 seconds between the
										// list reload and reading the camera's settings again.
										System.Threading.Thread.Sleep(3000);

										refreshSettingsInfo();
										dialog.Msg(Resources.com_ok, Resources.com_account + " , " + Resources.share_linksharing_changepwd, false);
									}
									else
									{
										dialog.Msg(Resources.com_error, Resources.more_changepwd_fail, false);
									}
								});
		}

		/// <summary>
		/// Sends the chosen days as a whole number, then starts recording on the UI thread; the
		/// loader is hidden after that second reply, or after a refused first one.
		/// </summary>
		public void setDuration()
		{
			string camId = "";

			if (serverInfoManager.instance.ActiveServer == null)
			{
				return;
			}

			CommonClass.FCInfo info = serverInfoManager.instance.ActiveServer.shallowCopy();

			if (IPCamManager.Instance.activeCam == null)
			{
				return;
			}
			IPCamDeviceItem camItem = IPCamManager.Instance.activeCam;
			camId = camItem.UID;
			int days = Utilities.Convert2.ToInt32(currentDays);

			// loading
			mainWindowHelper.instance.showBusyIndicator();

			ZendafenAPI.setDays(info, camId, days, (JObject jObj, HttpResponseHeaders headers, WebHeaderCollection wcHeaders) => {
				if (jObj != null)
				{
					string status = jObj.GetValue<string>("status", "");
					int ret = jObj.GetValue<int>("rtn", -1);
					if (ret == 0)
					{
						// The camera's item keeps the days now set, as the box does.
						camItem.recordDays = days;
						// Both the camera item and durationDays take the saved value, so a later
						// refresh loads the same days.
						durationDays = days;
						Application.Current.Dispatcher.BeginInvoke((Action)(() =>
						{
							ZendafenAPI.startbackup(info, camId, delegate (JObject jObj2, HttpResponseHeaders headers2, WebHeaderCollection wcHeaders2)
							{
								// hide loader
								mainWindowHelper.instance.hideBusyIndicator();

								string _status2 = jObj2 != null ? jObj2.GetValue<string>("status", "") : "";
								// A null reply counts as failure, with -1.
								int _ret2 = jObj2 != null ? jObj2.GetValue<int>("rtn", -1) : -1;
								if (_ret2 != 0)
								{
									Application.Current.Dispatcher.BeginInvoke((Action)(() =>
									{
										dialog.Msg(Resources.com_warning, Resources.more_recordingduration_fail, false);
									}));
								}
							});
						}));
					}
					else
					{
						mainWindowHelper.instance.hideBusyIndicator();
						Application.Current.Dispatcher.BeginInvoke((Action)(() =>
						{
							dialog.Msg(Resources.com_warning, Resources.more_recordingduration_fail, false);
						}));
					}
				}
			});
		}
	}
}
