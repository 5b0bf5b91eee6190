using System;
using System.Net.Http.Headers;
using System.Net;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using SyvoTra.Helpers;
using SyvoTra.Model;
using SyvoTra.Module.httpAPI;
using SyvoTra.Module.Dialog;
using SyvoTra.ViewModel;
using Newtonsoft.Json.Linq;
using CommonClass;

namespace SyvoTra.View
{
	/// <summary>
	/// Interaction logic for manualFindPage.xaml
	/// </summary>
	public partial class manualFindPage : Page
	{
		private Boolean bInit;
        private Dialog dialog;
		public manualFindPage()
		{
			InitializeComponent();
			if (!bInit) initialize();

            dialog = new Dialog();
		}

		void initialize()
		{
			if (DataContext != null)
			{
				var vm = (manualFindPageViewModel) DataContext;

				if (vm != null)
				{
					vm.navBackEventHnadler += navBack;
					vm.navConfirmEventHandler += navConfirm;
					vm.navShowNoticeEventHandler += navShowNotice;
					vm.navConnectEventHnadler += navConnect;
					vm.navSelectRaidEventHnadler += navSelectRaid;
				}
			}

			bInit = true;
		}

		private void Page_Loaded(object sender, RoutedEventArgs e)
		{

		}

		private void navBack()
		{
			Dispatcher.BeginInvoke((Action) (() =>
				{
					if (NavigationService.CanGoBack)
					{
						NavigationService.GoBack();
					}
				}));

		}

		private void navConfirm()
		{
			NoticePage.Visibility = Visibility.Hidden;
		}

		private void navShowNotice()
		{
			NoticePage.Visibility = Visibility.Visible;
		}
		
		private void navSelectRaid()
		{
			Module.ClaimDevice.ClaimDeviceUtil.set_unclaim_device_p2p();

			connectStartTimeGen2 = DateTime.Now;

			if (_connectionTimerGen2 == null)
				_connectionTimerGen2 = new Timer(connectionCheckerGen2, null, 3000, Timeout.Infinite);
			else
				_connectionTimerGen2.Change(3000, Timeout.Infinite);

		}


		private void navConnect()
		{
            if (!serverInfoManager.instance.isLogin())
            {
                mainWindowHelper.instance.hideBusyIndicator();

                // Sign-up starts at the agreement, as from the RAID page.
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    NavigationService.Navigate(new agreementPage());
                }));

                return;
            }

			//turn-off before p2p link up && conenct try
			Module.ClaimDevice.ClaimDeviceUtil.set_unclaim_device_p2p();

			connectStartTime = DateTime.Now;

			if (_connectionTimer == null)
				_connectionTimer = new Timer(connectionChecker, null, 3000, Timeout.Infinite);
			else
				_connectionTimer.Change(3000, Timeout.Infinite);
		}

		DateTime connectStartTime;
		Timer _connectionTimer;
		private void connectionChecker(object stateInfo)
		{
			_connectionTimer.Change(Timeout.Infinite, Timeout.Infinite);

			bool connected = false;
			string claim_device_tkuid = serverInfoManager.instance.claim_device_tkuid;
			
            if (serverInfoManager.instance.serverDic == null)
            {
                mainWindowHelper.instance.hideBusyIndicator();
                return;
            }

			lock (serverInfoManager.instance.serverDic)
			{
				foreach (FCInfo server in serverInfoManager.instance.serverDic.Values.ToList())
				{
					if (server.uuid == claim_device_tkuid && server.accessible == true)
					{
						connected = true;
                        break;
					}
				}
			}

			if (connected)
			{
				PubAPI.sendValidateEmail(serverInfoManager.instance.login_email, CBvalid);
			}
			else
			{
				if ((DateTime.Now - connectStartTime).Seconds > 30)
				{
					this.dialog.Msg1btn(Properties.Resources.login_nodevicefound, Properties.Resources.login_tryagainlater);
				}
				else
				{
					_connectionTimer.Change(3000, Timeout.Infinite);
				}
			}
		}




		DateTime connectStartTimeGen2;
		Timer _connectionTimerGen2;
		private void connectionCheckerGen2(object stateInfo)
		{
			_connectionTimerGen2.Change(Timeout.Infinite, Timeout.Infinite);

			bool connected = false;
			string claim_device_tkuid = serverInfoManager.instance.claim_device_tkuid;
			
            if(serverInfoManager.instance.serverDic == null)
            {
                mainWindowHelper.instance.hideBusyIndicator();
                return;
            }

			lock (serverInfoManager.instance.serverDic)
			{
				foreach (FCInfo server in serverInfoManager.instance.serverDic.Values.ToList())
				{
					if (server.uuid == claim_device_tkuid && server.accessible == true)
					{
						connected = true;
						break;
					}
				}
			}

			if (connected)
			{
                getHDStatus();
			}
			else
			{
				if ((DateTime.Now - connectStartTimeGen2).Seconds > 30)
				{
					this.dialog.Msg1btn(Properties.Resources.login_nodevicefound, Properties.Resources.login_tryagainlater);
				}
				else
				{
					_connectionTimerGen2.Change(3000, Timeout.Infinite);
				}
			}
		}

		private void getHDStatus()
		{
            string claim_device_tkuid = serverInfoManager.instance.claim_device_tkuid;

            if (serverInfoManager.instance.serverDic == null)
            {
                mainWindowHelper.instance.hideBusyIndicator();
                return;
            }

            FCInfo server = null;
            lock (serverInfoManager.instance.serverDic)
            {
                foreach (FCInfo serverInfo in serverInfoManager.instance.serverDic.Values.ToList())
                {
                    if (serverInfo.uuid == claim_device_tkuid && serverInfo.accessible == true)
                    {
                        server = serverInfo;
                        break;
                    }
                }
            }

            if (server == null)
            {
                mainWindowHelper.instance.hideBusyIndicator();
                return;
            }

            ZendafenAPI.getRaidStatus(server, (JObject jObj, HttpResponseHeaders headers, WebHeaderCollection wcHeaders)=>{
                mainWindowHelper.instance.hideBusyIndicator();

                if(jObj == null)
                {
                    return;
                }

                Console.WriteLine(jObj.ToString());

                string status = jObj.GetValue("status", "");
                int rtn = jObj.GetValue("rtn", -1);
                if (rtn == 0 && "" != status)
                {
                    int hd_num = jObj.GetValue("hd_num", -1);
                    if(2<=hd_num)
                    {
                        Dispatcher.BeginInvoke((Action)(() =>
                        {
                            NavigationService.Navigate(new raidTypeSelectionPage());
                        }));
                    }
                    else if(1==hd_num)
                    {
                        mainWindowHelper.instance.showBusyIndicator();
                        navConnect();
                    }
                }
            });

		}

		private void CBvalid(JObject jsonObj, HttpResponseHeaders headers, WebHeaderCollection wcHeaders)
		{
			if (jsonObj == null)
			{
                this.dialog.jsonNull();
				return;
			}

			int rtn = jsonObj.GetValue("rtn", -1);
			string debug = jsonObj.GetValue("debug", "");

			if (rtn != 0 )
			{
				if (debug == "ignore request")
				{
					this.dialog.Msg1btn(Properties.Resources.com_warning, Properties.Resources.login_sendcode_5min);
				}
				else
				{
                    this.dialog.Msg1btn(Properties.Resources.login_sendcode_fail, Properties.Resources.login_tryagainlater);
				}
			}
			else
			{
				mainWindowHelper.instance.hideBusyIndicator();

				serverInfoManager.instance.claim_device_email = serverInfoManager.instance.login_email;
				serverInfoManager.instance.claim_device_password = serverInfoManager.instance.login_password;
				navCodeVerifyPage2();
			}

		}

		private void navCodeVerifyPage2()
		{
			Dispatcher.BeginInvoke((Action)(() => NavigationService.Navigate(new codeVerifyPage2())));
		}

	}
}
