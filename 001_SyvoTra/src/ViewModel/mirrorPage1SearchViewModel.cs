using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Net.Http.Headers;
using System.Windows;
using CommonClass;
using Newtonsoft.Json.Linq;
using SyvoTra.Helpers;
using SyvoTra.Model;
using SyvoTra.Module.httpAPI;

namespace SyvoTra.ViewModel
{
	/// <summary>
	/// First page of the mirror flow: the active server searches its network for devices that are
	/// not claimed yet; the one the user picks becomes the device to claim, with the serial number,
	/// encoded serial number and key the search reported for it.
	/// </summary>
	public class mirrorPage1SearchViewModel : INotifyPropertyChanged
	{
		//=========Event=========
		public event PropertyChangedEventHandler PropertyChanged;
		//=======================

		/// <summary>
		/// One device of the search reply.
		/// </summary>
		public class unclaimDev
		{
			public string sn;
			public string lanip;
			public string capacity;
			public string esn;
			public string random;
		}

		//===Command===
		public RelayCommand cmdPrevPage { get; set; }
		public RelayCommand cmdNextPage { get; set; }
		//=====Event=====
		public event showUnclaimApolloListHandler showUnclaimApolloListEventHandler;
		public delegate void showUnclaimApolloListHandler();

		public event noUnclaimApolloHandler noUnclaimApolloEventHandler;
		public delegate void noUnclaimApolloHandler();

		public event navMirrorPage0Handler navMirrorPage0EventHandler;
		public delegate void navMirrorPage0Handler();

		public event navMirrorPage2Handler navMirrorPage2EventHandler;
		public delegate void navMirrorPage2Handler();
		//===============

		//===information===
		public FCInfo unclaimFCInfo;
		public string esnCode;
		public string randomKey;
		public int apolloGen = 2;
		public int UnclaimDevIdx = -1;
		public List<unclaimDev> UnclaimDevList = new List<unclaimDev>();
		//=================

		public mirrorPage1SearchViewModel()
		{
			cmdPrevPage = new RelayCommand(prePage);
			cmdNextPage = new RelayCommand(nextPage);
		}

		private void RaisePropertyChanged(string propertyName)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}

		/// <summary>
		/// The device to claim starts with the owner of the active server, which the e-mailed code
		/// is sent for; apolloGen is the active server's model.
		/// </summary>
		public void initUnclaimFCInfo()
		{
			if (serverInfoManager.instance.ActiveServer == null)
			{
				return;
			}
			FCInfo fc = serverInfoManager.instance.ActiveServer.shallowCopy();
			apolloGen = fc.modelID;
			unclaimFCInfo = new FCInfo();
			unclaimFCInfo.ownerId = fc.ownerId;
		}

		/// <summary>
		/// Asks the active server for the unclaimed devices near it. The page hears of the list, or
		/// of none, on the UI thread, as it redraws its rows then.
		/// </summary>
		public void findUnclaimDev()
		{
			if (serverInfoManager.instance.ActiveServer == null)
			{
				return;
			}
			ZendafenAPI.searchNearByDevice(serverInfoManager.instance.ActiveServer.shallowCopy(), CBsearch);
		}

		private void CBsearch(JObject jObj, HttpResponseHeaders headers, WebHeaderCollection wcHeaders)
		{
			List<unclaimDev> list = new List<unclaimDev>();
			JToken devs = jObj.GetValue("list");
			if (jObj.GetValue<int>("rtn", -1) == 0 && devs != null)
			{
				foreach (JToken dev in devs)
				{
					unclaimDev d = new unclaimDev();
					d.sn = dev.GetValue<string>("sn", "");
					d.lanip = dev.GetValue<string>("lanip", "");
					d.capacity = dev.GetValue<string>("capacity", "");
					d.esn = dev.GetValue<string>("esn", "");
					d.random = dev.GetValue<string>("random", "");
					list.Add(d);
				}
			}
			Application.Current.Dispatcher.BeginInvoke(
				new Action(() =>
				{
					UnclaimDevList = list;
					UnclaimDevIdx = -1;
					if (list.Count > 0)
						showUnclaimApolloListEventHandler?.Invoke();
					else
						noUnclaimApolloEventHandler?.Invoke();
				}));
		}

		private void prePage(object obj)
		{
			navMirrorPage0EventHandler?.Invoke();
		}

		/// <summary>
		/// Takes the picked device; nothing happens until one is picked.
		/// </summary>
		private void nextPage(object obj)
		{
			if (unclaimFCInfo == null || UnclaimDevIdx < 0 || UnclaimDevIdx >= UnclaimDevList.Count)
			{
				return;
			}
			unclaimDev dev = UnclaimDevList[UnclaimDevIdx];
			unclaimFCInfo.deviceSN = dev.sn;
			unclaimFCInfo.lanIP = dev.lanip;
			unclaimFCInfo.capacity = dev.capacity;
			esnCode = dev.esn;
			randomKey = dev.random;
			navMirrorPage2EventHandler?.Invoke();
		}
	}
}
