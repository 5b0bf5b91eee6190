/*
 * Runs the email-verification step that leads to claiming a mirror device. sendAgain asks the
 * server to mail a code to the unclaimed device owner, and checkValidateCode submits the code the
 * user typed. When verification succeeds, the callback goes straight on to mirrorClaim. Each
 * request is asynchronous: the busy indicator is shown after the request is issued, and the
 * callbacks CBValidate, CBValidateMail and CBclaim hide it, show a result dialog and raise
 * navigation back to page 0 or forward to page 4. The caller must set unclaimFCInfo, and for
 * claims where the active server's modelID is not 1 also _esn and _key, before verification
 * starts.
 */
using System;
using System.Net.Http.Headers;
using System.Windows;
using System.ComponentModel;
using Newtonsoft.Json.Linq;
using CommonClass;
using SyvoTra.Model;
using SyvoTra.Module;
using SyvoTra.Module.httpAPI;
using SyvoTra.Module.Dialog;
using SyvoTra.Helpers;
using System.Net;

namespace SyvoTra.ViewModel
{
	class mirrorPage3ViewModel : INotifyPropertyChanged
	{
		//=========Event=========
		public event PropertyChangedEventHandler PropertyChanged;
		//=======================
		private SyvoTra.Module.Dialog.Dialog dialog;

		//====Properties====
		private bool isSendAgainEnabled = true;
		/// <summary>
		/// Bound to the send-again button. sendAgain clears it, and only the send-code callback
		/// CBValidate sets it back to true, so the button stays disabled while a send request is
		/// pending.
		/// </summary>
		public bool IsSendAgainEnabled
		{
			get { return isSendAgainEnabled; }
			set {
				isSendAgainEnabled = value;
				RaisePropertyChanged("IsSendAgainEnabled");
			}
		}
		//==================

		//===Command===
		public RelayCommand cmdPrevPage { get; set; }
		//=====Event=====
		public event navMirrorPage0Handler navMirrorPage0EventHandler;
		public delegate void navMirrorPage0Handler();

		public event navMirrorPage4Handler navMirrorPage4EventHandler;
		public delegate void navMirrorPage4Handler();
		//===============

		//===information===
		public FCInfo unclaimFCInfo;
		/// <summary>
		/// Read only by mirrorClaim when the active server's modelID is not 1; if either value is
		/// null there, the claim stops without a request or a dialog.
		/// </summary>
		public string _esn;
		public string _key;
		//=================
		

		private string validateCode;

		public mirrorPage3ViewModel()
		{
			cmdPrevPage = new RelayCommand(prePage);
		}

		private void RaisePropertyChanged(string propertyName)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}

		/// <summary>
		/// The request is issued before the button is disabled; the callback re-enables it later,
		/// whatever the server answered.
		/// </summary>
		public void sendAgain()
		{
			sendValidateMail();
			IsSendAgainEnabled = false;
		}	

		public void checkValidateCode(string code)
		{
			// Only an exact empty string is rejected locally, without contacting the server; the
			// dialog instance is created lazily and reused.
			if ("" == code)
			{
				if (dialog == null)
					dialog = new SyvoTra.Module.Dialog.Dialog();
				dialog.Msg1btn(Properties.Resources.login_vcode_fail , Properties.Resources.login_wrongvcode);
				return;
			}
			else
			{
				validateCode = code;
				// unclaimFCInfo must already be set, because its ownerId identifies whose mailbox
				// the code was sent to.
				PubAPI.validatedEmail(unclaimFCInfo.ownerId, code, CBValidateMail);
				Application.Current.Dispatcher.BeginInvoke(
					new Action(() =>
					{
						mainWindowHelper.instance.showBusyIndicator();
					}));
			}
		}

		/// <summary>
		/// Verification counts as passed only when rtn is 0 and status is exactly "auth ok"; a
		/// missing rtn defaults to -1 and fails. For example, {"rtn":0,"status":"denied"} still
		/// shows the wrong-code dialog. A null jObj means no usable reply, so a connection error is
		/// shown instead.
		/// </summary>
		private void CBValidateMail(JObject jObj, HttpResponseHeaders headers,WebHeaderCollection wcHeaders)
		{			
			Application.Current.Dispatcher.BeginInvoke(
				new Action(() =>
				{
					mainWindowHelper mainwindow = mainWindowHelper.instance;
					mainwindow.hideBusyIndicator();
				}));

			dialog = new SyvoTra.Module.Dialog.Dialog();
			if (jObj == null)
			{
				dialog.Msg1btn(Properties.Resources.login_cantconnectserver , Properties.Resources.login_tryagainlater);
				return;
			}
			Console.WriteLine("[CBValidateMail]" + jObj.ToString());
			int rtn = jObj.GetValue<int>("rtn", -1);
			string status = jObj.GetValue<string>("status", "");
			if (rtn != 0 || status != "auth ok")
			{
				dialog.Msg1btn(Properties.Resources.login_vcode_fail, Properties.Resources.login_wrongvcode);
				return;
			}
			else
			{
				// The busy indicator hidden above is shown again by mirrorClaim once the claim
				// request is sent.
				mirrorClaim();
			}
		}
		private void prePage(object obj)
		{
			navMirrorPage0EventHandler?.Invoke();
			return;
		}

		private void sendValidateMail()
		{
			PubAPI.sendValidateEmail(unclaimFCInfo.ownerId, CBValidate);
			Application.Current.Dispatcher.BeginInvoke(
				new Action(() =>
				{
					mainWindowHelper.instance.showBusyIndicator();
				}));
		}

		/// <summary>
		/// The button is re-enabled first, so the user can retry after any outcome. A non-zero rtn
		/// with debug exactly "ignore request" gets the warning dialog with the login_sendcode_5min
		/// text; any other non-zero rtn gets the generic send-failure notice.
		/// </summary>
		private void CBValidate(JObject jObj, HttpResponseHeaders headers, WebHeaderCollection wcHeaders)
		{
			mainWindowHelper mainwindow = mainWindowHelper.instance;
			mainwindow.hideBusyIndicator();
			IsSendAgainEnabled = true;

			dialog = new SyvoTra.Module.Dialog.Dialog();
			if (jObj == null)
			{
				dialog.Msg1btn(Properties.Resources.login_cantconnectserver , Properties.Resources.login_tryagainlater);
				return;
			}
			int rtn = jObj.GetValue<int>("rtn", -1);
			string debug = jObj.GetValue<string>("debug", "");
			if (rtn != 0) {
				if (debug == "ignore request")
				{
					dialog.Msg1btn(Properties.Resources.com_warning, Properties.Resources.login_sendcode_5min);
				} 
				else
				{
					dialog.Msg1btn(Properties.Resources.com_notice, Properties.Resources.login_sendcode_fail);
				}
				
			} 
			else {
				dialog.Msg1btn(Properties.Resources.login_sent , Properties.Resources.login_sendcode_done);
			}
		}

		/// <summary>
		/// Returns silently when there is no unclaimed device or no active server. The busy
		/// indicator and App.updateTimer are touched only when a claim request was actually sent.
		/// </summary>
		private void mirrorClaim()
		{
			if (unclaimFCInfo == null)
			{
				return;
			}
			if (serverInfoManager.instance.ActiveServer == null)
			{
				return;
			}

			FCInfo fc = serverInfoManager.instance.ActiveServer.shallowCopy();
			if (fc.modelID == 1)
			{
				// For modelID 1, the unclaimed device is identified by its serial number, LAN IP
				// and capacity.
				ZendafenAPI.claimMirror(fc, unclaimFCInfo.deviceSN, unclaimFCInfo.lanIP, unclaimFCInfo.capacity, CBclaim);
			}
			else
			{
				// esn, key를 사용한 mirror claim은 custom mirror같은 경우에만 사용된다.
				if (_esn == null || _key == null)
				{
					return;
				}
				ZendafenAPI.claimMirror2(fc, _esn, _key, CBclaim);
			}
			Application.Current.Dispatcher.BeginInvoke(
				new Action(() =>
				{
					mainWindowHelper mainwindow = mainWindowHelper.instance;
					mainwindow.showBusyIndicator();
				}));
			App.updateTimer = DateTime.Now;
		}

		/// <summary>
		/// A null reply goes to dialog.jsonNull. A non-zero rtn with status exactly "IP cam is
		/// running" shows a specific message and also navigates; other failures leave the user on
		/// this page. On success the live ActiveServer is marked as replicating, and page 4 is
		/// opened on the UI thread.
		/// </summary>
		private void CBclaim(JObject jObj, HttpResponseHeaders headers, WebHeaderCollection wcHeaders)
		{
			Application.Current.Dispatcher.BeginInvoke(
				new Action(() =>
				{
					mainWindowHelper mainwindow = mainWindowHelper.instance;
					mainwindow.hideBusyIndicator();
				}));

			dialog = new SyvoTra.Module.Dialog.Dialog();
			if (jObj == null)
			{
				dialog.jsonNull();
				return;
			};
			Console.WriteLine("[CBMirrorClaim]" + jObj.ToString());
			int rtn = jObj.GetValue<int>("rtn", -1);
			if (rtn != 0)
			{
				string status = jObj.GetValue<string>("status", "");
				if (status == "IP cam is running")
				{
					dialog.Msg1btn(Properties.Resources.login_claim_fail, Properties.Resources.more_mirrorfail_ipcam);
					//mirror 실패, 가장 처음 페이지로 가야한다.
					navMirrorPage0EventHandler?.Invoke();
				}
				else
				{
					dialog.Msg1btn(Properties.Resources.login_claim_fail, Properties.Resources.login_tryagainlater);
				}
			}
			else
			{				
                if (serverInfoManager.instance.ActiveServer != null)
                {
                    serverInfoManager.instance.ActiveServer.mirrorReplicating = true;
                }
				//mirror 성공
				Application.Current.Dispatcher.BeginInvoke(
					new Action(() =>
					{
						navMirrorPage4EventHandler?.Invoke();
					}));
			}
		}
	}
}
