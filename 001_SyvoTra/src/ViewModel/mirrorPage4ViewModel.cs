/*
 * Polls the active server's mirror-building progress and turns each status reply into page text, a
 * progress value and navigation. activateProgressTimer arms a one-shot timer. Each tick stops it,
 * requests the mirror status and updates TxtMirStatus, MirProgress and the progress bar. It
 * re-arms the timer only when a "Checking" or "Replicating" reply set isProcessing, so polling
 * ends on "Syncing", "ok", an unknown status or a failed request. A failed request leads to the
 * failed page and "Syncing" to the syncing page. "ok" refreshes the device table and then opens
 * page 5. The first "Replicating" reply also refreshes the device table once. preeInfo separately
 * collects the peer's details and shows them in a modal dialog.
 */
using System.Windows;
using System.ComponentModel;
using System.Threading;
using Newtonsoft.Json.Linq;
using Vlc.DotNet.Wpf;
using System.Net.Http.Headers;
using System;
using System.Collections.Generic;
using System.Linq;
using CommonClass;
using SyvoTra.Model;
using SyvoTra.Module.httpAPI;
using SyvoTra.Helpers;
using Microsoft.Win32;
using SyvoTra.Module;
using SyvoTra.Module.Dialog;
using SyvoTra.Module.ConnectionMgr;
using System.Net;

namespace SyvoTra.ViewModel
{
	class mirrorPage4ViewModel:INotifyPropertyChanged
	{
		//=========Event=========
		public event PropertyChangedEventHandler PropertyChanged;
		//=======================
		private SyvoTra.Module.Dialog.Dialog dialog;

		//===handler===
		public event navMirrorPage4FailedHandler navMirrorPage4FailedEventHandler;
		public delegate void navMirrorPage4FailedHandler();

		public event navMirrorPage5Handler navMirrorPage5EventHandler;
		public delegate void navMirrorPage5Handler();

		public event navMirrorPageSyncingHandler navMirrorPageSyncingEventHandler;
		public delegate void navMirrorPageSyncingHandler();

		public event refreshDeviceListPageHandler refreshDeviceListPageEventHandler;
		public delegate void refreshDeviceListPageHandler();

		//===Timer===
		private Timer refreshTimer;

		//===Properties===//
		private string txtMirStatus;
		public string TxtMirStatus
		{
			get { return txtMirStatus; }
			set
			{
				if (txtMirStatus != value)
				{
					txtMirStatus = value;
					RaisePropertyChanged("TxtMirStatus");
				}
			}
		}
		/// <summary>
		/// Cleared at the start of each tick and set again only by the Checking and Replicating
		/// branches; it decides whether the timer is re-armed.
		/// </summary>
		private bool isProcessing;
		private bool breakingMirror;
		private string txtMirProgress;
		/// <summary>
		/// Derived from mirProgress on every read, for example "42" gives "42%".
		/// </summary>
		public string TxtMirProgress
		{
			get { return String.Format("{0}%",mirProgress); }
		}

		private Visibility enaProgress;
		public Visibility EnableProgressBar
		{
			get{ return enaProgress;}
			set {enaProgress = value; RaisePropertyChanged("EnableProgressBar");}
		}
		
		private string mirProgress;
		/// <summary>
		/// An empty value is stored as "0", so "" yields MirProgress "0" and TxtMirProgress "0%".
		/// Both notifications are raised because the text property depends on this one.
		/// </summary>
		public string MirProgress
		{
			get { return mirProgress; }
			set
			{
				if (mirProgress != value)
				{
					mirProgress = value;
					if (mirProgress == "")
					{
						mirProgress = "0";
					}
					this.txtMirProgress = String.Format("{0}%", mirProgress);
					RaisePropertyChanged("MirProgress");
					RaisePropertyChanged("TxtMirProgress");
				}
			}
		}

		//===infomations===//
		public FCInfo unclaimFCInfo;		
		public string detail_status;

		private const int PROGRESS_UPDATE_DURATION = 5000;
		/// <summary>
		/// Makes the device-table refresh during replication happen once for this instance; no code
		/// here sets it back to false.
		/// </summary>
		private bool refreshFlag;

		/// <summary>
		/// Both start as the loading text, and preeInfo overwrites them; they keep their last
		/// values between preeInfo calls.
		/// </summary>
		private string mirrorSerialNumber;
		private string mirrorConnStatus;

		public mirrorPage4ViewModel()
		{
			txtMirStatus = Properties.Resources.more_mirroring;
			isProcessing = false;
			breakingMirror = false;
			mirProgress = "0";

			EnableProgressBar = Visibility.Hidden;

			mirrorSerialNumber = Properties.Resources.com_loading;
			mirrorConnStatus = Properties.Resources.com_loading;
		}

		private void RaisePropertyChanged(string propertyName)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}


		/// <summary>
		/// Due time is 5000 ms and the period is Infinite, so each arm gives exactly one tick. An
		/// existing timer is reused through Change rather than replaced.
		/// </summary>
		public void activateProgressTimer()
		{
			if (refreshTimer == null)
				refreshTimer = new Timer(cbRefreshMirrorProgress,
					null, PROGRESS_UPDATE_DURATION, System.Threading.Timeout.Infinite);
			else
				refreshTimer.Change(PROGRESS_UPDATE_DURATION, System.Threading.Timeout.Infinite);
		}

		/// <summary>
		/// Setting the due time to Infinite stops a pending tick. Each tick calls this first, so a
		/// slow status request cannot overlap the next tick.
		/// </summary>
		public void deactivateProgressTimer()
		{
			isProcessing = false;
			if (refreshTimer != null)
				refreshTimer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
		}

		private void cbRefreshMirrorProgress(object stateInfo)
		{
			deactivateProgressTimer();

			if (serverInfoManager.instance.ActiveServer == null)
			{
				navMirrorPage4FailedEventHandler?.Invoke();
				return;
			}
			// The reply handler runs on whatever thread the request completes on, and it is where
			// the timer is re-armed.
			ZendafenAPI.getMirrorStatus(serverInfoManager.instance.ActiveServer.shallowCopy(), (JObject jObj, HttpResponseHeaders headers, WebHeaderCollection wcHeaders) =>
			{
				if (jObj == null)
				{
					navMirrorPage4FailedEventHandler?.Invoke();
					return;
				}
				Console.WriteLine(jObj.ToString());
				int rtn = jObj.GetValue<int>("rtn", -1);
				// Only rtn 1 is treated as failure here; other non-zero values fall through to the
				// status checks.
				if (rtn == 1)
				{
					navMirrorPage4FailedEventHandler?.Invoke();
					return;
				}

				string status = jObj.GetValue<string>("status", "");
				string detailStatus = jObj.GetValue<string>("detail_status", "");

				// While the device is still preparing, the bar is hidden and progress is reset to
				// 0. Each known detail_status maps to its own text, and any other value shows the
				// checking text.
				if (status == "Checking")
				{
					isProcessing = true;
					EnableProgressBar = Visibility.Hidden;
					MirProgress = "0";
					if (detailStatus == "Setting Up Mirror")
					{
						TxtMirStatus = Properties.Resources.more_settingup;
					}
					else if (detailStatus == "Checking FW")
					{
						TxtMirStatus = Properties.Resources.more_checking;
					}
					else if (detailStatus == "FW updating")
					{
						TxtMirStatus = Properties.Resources.more_updatingfw;
					}
					else if (detailStatus == "FW updated")
					{
						TxtMirStatus = Properties.Resources.more_rebooting;
					}
					else { TxtMirStatus = Properties.Resources.more_checking; }

				}
				else if (status == "Replicating") 
				{
					EnableProgressBar = Visibility.Visible;
					isProcessing = true;
					// {"rtn":0,"debug":"13002","status":"Replicating",
					//"progress":"0.940000000000","detail_status":"not finish"}
					String progress = jObj.GetValue<string>("progress", "2");
					TxtMirStatus = Properties.Resources.more_mirroring;
					if (detailStatus == "not finish")
					{
						if (progress == "0")
						{
							MirProgress = "0";
						}
						else
						{
							// The fraction is truncated, not rounded: "37.5" gives "37" and
							// "0.940000000000" gives "0". A value without a dot passes through
							// unchanged. Progress is updated only when detail_status is "not
							// finish".
							int dotIndex = progress.IndexOf(".");
							MirProgress = dotIndex >= 0 ? progress.Remove(dotIndex) : progress;
						}
					}

					if (!refreshFlag)
					{
						//Write these code to renew the server info
						if (serverInfoManager.instance.ActiveServer == null)
						{
							// Returning here also skips the re-arm at the end, which ends polling.
							return;
						}
						PubAPI.getMapConnTableFromEmail(serverInfoManager.instance.ActiveServer.shallowCopy().ownerId, CBConnTable);						
						refreshFlag = true;

                        App.updateTimer = DateTime.Now;
					}
				}
				else if (status == "Syncing")
				{
					// detail_status is kept in the public field for the syncing page. The timer is
					// not re-armed, so polling stops.
					detail_status = jObj.GetValue<string>("detail_status","");
					navMirrorPageSyncingEventHandler?.Invoke();
					mainWindowHelper.instance.hideBusyIndicator();
				}
				else if (status == "ok") 
				{
					MirProgress = "100";
				

					// breakingMirror is false from construction on, and no code here changes it.
					if (!breakingMirror)
					{
						//Write these code to renew the server info
						renewServerInfo();
						App.updateTimer = DateTime.Now;
					}
				}
				if (isProcessing)
					activateProgressTimer();
			});
		}

		/// <summary>
		/// Merges devices like CBConnTable2Step5. A missing euid_list, a non-zero rtn, a null reply
		/// or a vanished active server returns without refreshing the list page.
		/// </summary>
		private void CBConnTable(JObject jsonObj,HttpResponseHeaders resHeader, WebHeaderCollection wcResHeader)
		{
			if (jsonObj != null)
			{
				int rtn = jsonObj.GetValue<int>("rtn", -1);
				if (rtn == 0)
				{
					JToken euid_list = jsonObj.GetValue("euid_list");
					if (euid_list == null)
					{
						return;
					}
					foreach (JObject json_v in euid_list)
					{
						if (serverInfoManager.instance.ActiveServer == null)
						{
							return;
						}
						FCInfo fc = serverInfoManager.instance.ActiveServer.shallowCopy();
						FCInfo cInfo = FCInfo.getInfoFromObject(json_v, fc.password);

						if (cInfo.uuid != null && cInfo.uuid != "")
						{
							KeyValuePair<string, FCInfo> kvPair = new KeyValuePair<string, FCInfo>(cInfo.uuid, cInfo);
							serverInfoManager.instance.updateServerInfo(kvPair);
							ConnMgr.instance.add_fcinfo(kvPair.Value, false);
						}
					}

					if (serverInfoManager.instance.serverDic != null)
					{
						if (serverInfoManager.instance.ActiveServer == null)
						{
							return;
						}
					}
					Application.Current.Dispatcher.BeginInvoke(new Action(() =>
					{
						refreshDeviceListPageEventHandler?.Invoke();
					}));
				}
			}			
		}

		/// <summary>
		/// Called when status is "ok"; CBConnTable2Step5 finishes the step and moves to page 5.
		/// </summary>
		private void renewServerInfo()
		{
			if (serverInfoManager.instance.ActiveServer == null)
			{
				return;
			}
			PubAPI.getMapConnTableFromEmail(serverInfoManager.instance.ActiveServer.shallowCopy().ownerId, CBConnTable2Step5);
			Application.Current.Dispatcher.BeginInvoke(
				new Action(() =>
				{
					mainWindowHelper.instance.showBusyIndicator();
				}));
		}

		/// <summary>
		/// Entries are merged by uuid with the active server's password, and a missing euid_list
		/// counts as empty. The busy indicator is hidden and page 5 opened after the merge,
		/// including for null or failed replies.
		/// </summary>
		private void CBConnTable2Step5(JObject jsonObj, HttpResponseHeaders headers, WebHeaderCollection wcHeaders)
		{
			if (jsonObj != null)
			{
				int rtn = jsonObj.GetValue<int>("rtn", -1);
				if (rtn == 0)
				{
					JToken euid_list = jsonObj.GetValue("euid_list");
					if (euid_list == null)
					{
						euid_list = new JArray();
					}
					foreach (JObject json_v in euid_list)
					{
						if (serverInfoManager.instance.ActiveServer == null)
						{
							return;
						}
						FCInfo fc = serverInfoManager.instance.ActiveServer.shallowCopy();
						FCInfo cInfo = FCInfo.getInfoFromObject(json_v, fc.password);

						if (cInfo.uuid != null && cInfo.uuid != "")
						{
							KeyValuePair<string, FCInfo> kvPair = new KeyValuePair<string, FCInfo>(cInfo.uuid, cInfo);
							serverInfoManager.instance.updateServerInfo(kvPair);
							ConnMgr.instance.add_fcinfo(kvPair.Value, false);
						}

					}
				}
			}
			Application.Current.Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    mainWindowHelper.instance.hideBusyIndicator();
					navMirrorPage5EventHandler?.Invoke();
                }));
		}
		/// <summary>
		/// The peer is reported online only when rtn is 0 and status is "ok". Its serial number
		/// comes from a list entry whose id equals the macAddr of any known device; the break
		/// leaves only the inner loop, so a later list entry can overwrite it. Alias and firmware
		/// come from the first standby sharing the active mirrorID. The dialog is built and shown
		/// modally on the UI thread.
		/// </summary>
		public void preeInfo()
		{
			SyvoTra.View.dialog.deviceInfoDialog dlg = new SyvoTra.View.dialog.deviceInfoDialog();
			if (serverInfoManager.instance.ActiveServer == null)
			{
				return;
			}
			ZendafenAPI.getMirrorPeerInfo(serverInfoManager.instance.ActiveServer.shallowCopy(), (JObject jObj, HttpResponseHeaders headers, WebHeaderCollection wcHeaders) =>
			{
				if (jObj != null)
				{
					Console.WriteLine(jObj.ToString());
				}
				// A null reply counts as rtn -1, which selects the offline branch.
				int rtn = jObj != null ? jObj.GetValue<int>("rtn", -1) : -1;
				string status = jObj != null ? jObj.GetValue<string>("status", "") : "";
				if (rtn == 0 && status == "ok")
				{
					mirrorConnStatus = Properties.Resources.more_online;
					JToken list = jObj.GetValue("list");
					if (list == null)
					{
						// A successful reply without a list ends the callback here, and no dialog
						// is shown.
						return;
					}
					foreach (JObject json_v in list)
					{
						if (serverInfoManager.instance.serverDic == null)
						{
							return;
						}
						foreach (string activeServerKey in serverInfoManager.instance.serverDic.Keys)
						{
							if (json_v.GetValue<string>("id", "") == serverInfoManager.instance.serverDic[activeServerKey].macAddr)
							{
								mirrorSerialNumber = json_v.GetValue<string>("sn", "");
								break;
							}
						}
					}
				}
				else
				{
					this.mirrorConnStatus = Properties.Resources.com_offline;
				}
				string aliasName = Properties.Resources.com_loading;
				string fwVersion = Properties.Resources.com_loading;
				// get standby fcinfo
				if (serverInfoManager.instance.serverDic != null)
				{
					// The dictionary is locked and its values copied with ToList, so the scan
					// works on a snapshot.
					lock (serverInfoManager.instance.serverDic)
					{
						foreach (FCInfo fc in serverInfoManager.instance.serverDic.Values.ToList())
						{
							if (fc.mirrorRole == "Standby" && fc.mirrorID == serverInfoManager.instance.ActiveServer.mirrorID)
							{
								aliasName = fc.deviceAlias;
								fwVersion = fc.deviceVer;
								break;
							}
						}
					} // end lock()
				}
				Application.Current.Dispatcher.BeginInvoke(new Action(() =>
				{
					dlg = new SyvoTra.View.dialog.deviceInfoDialog(aliasName, mirrorSerialNumber, mirrorConnStatus, fwVersion);
					dlg.Owner = Application.Current.MainWindow;
					dlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
					dlg.ShowDialog();
				}));
			});
		}
	}
}
