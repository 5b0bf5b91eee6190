using System;
using System.ComponentModel;
using System.Net;
using System.Net.Http.Headers;
using CommonClass;
using Newtonsoft.Json.Linq;
using SyvoTra.Helpers;
using SyvoTra.Module.httpAPI;

namespace SyvoTra.ViewModel
{
	/// <summary>
	/// Second page of the mirror flow: the user confirms the device to claim; going on sends the
	/// owner the code that page 3 asks for.
	/// </summary>
	public class mirrorPage2ViewModel : INotifyPropertyChanged
	{
		//=========Event=========
		public event PropertyChangedEventHandler PropertyChanged;
		//=======================

		//===Command===
		public RelayCommand cmdPrevPage { get; set; }
		public RelayCommand cmdNextPage { get; set; }
		//=====Event=====
		public event navMirrorPage0Handler navMirrorPage0EventHandler;
		public delegate void navMirrorPage0Handler();

		public event navMirrorPage3Handler navMirrorPage3EventHandler;
		public delegate void navMirrorPage3Handler();
		//===============

		//===information===
		public FCInfo unclaimFCInfo;
		public string _esn;
		public string _key;
		//=================

		public mirrorPage2ViewModel()
		{
			cmdPrevPage = new RelayCommand(prePage);
			cmdNextPage = new RelayCommand(nextPage);
		}

		private void RaisePropertyChanged(string propertyName)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}

		private void prePage(object obj)
		{
			navMirrorPage0EventHandler?.Invoke();
		}

		/// <summary>
		/// Page 3 opens once the cloud has answered, whatever it answered: a code that did not go
		/// out can be asked for again there.
		/// </summary>
		private void nextPage(object obj)
		{
			if (unclaimFCInfo == null)
			{
				return;
			}
			PubAPI.sendValidateEmail(unclaimFCInfo.ownerId, CBValidate);
		}

		private void CBValidate(JObject jObj, HttpResponseHeaders headers, WebHeaderCollection wcHeaders)
		{
			Console.WriteLine("[CBValidate]" + jObj.ToString());
			navMirrorPage3EventHandler?.Invoke();
		}
	}
}
