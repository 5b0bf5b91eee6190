/*
 * Polls the active server for USB-transfer progress and moves to a result page when the transfer
 * ends. The constructor clears the stored "usbtransresult" setting and starts a one-shot timer.
 * Each tick disarms the timer and calls getUSBProgress, whose callback re-arms it for another 5000
 * ms only while the server reports "not finish". Progress and outcome are written to the settings
 * database under the polled server's uuid and passed to the view model. isForePage, set in
 * Page_Loaded and cleared in Page_Unloaded, decides whether the end result also navigates.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using SyvoTra.Model;
using SyvoTra.Module.httpAPI;
using CommonClass;
using Newtonsoft.Json.Linq;
using static SyvoTra.Helpers.Utilities;
using SyvoTra.Module;
using SyvoTra.Module.NotificationMgr;
using SyvoTra.Properties;
using SyvoTra.ViewModel;

namespace SyvoTra.View.functionPage
{
	/// <summary>
	/// usbTransPage2a.xaml 的交互逻辑
	/// </summary>
	public partial class usbTransPage2a : Page
    {

	    private usbTransPage2aViewModel vm;

	    private Timer timerProgress;

	    private bool isForePage;

        public usbTransPage2a()
        {
            InitializeComponent();
            initialize();

            timerProgress = new Timer(CBtimer, null, 5000, -1);

            if (serverInfoManager.instance.ActiveServer == null)
                return;

            Module.SettingMgr.SettingMgrDB.set_setting_toDB(
                serverInfoManager.instance.ActiveServer.uuid, "usbtransresult", "");
        }

        /// <summary>
        /// Takes the view model from DataContext at construction, and every later vm call goes
        /// through this reference.
        /// </summary>
        private void initialize()
        {
            if (DataContext != null)
            {
                vm = (SyvoTra.ViewModel.usbTransPage2aViewModel) this.DataContext;
                if (vm == null)
                    return;
            }
        }

        private void CBtimer(object obj)
	    {
		    // Disables the timer before the request so another tick cannot start while a reply is
		    // pending. Only the "not finish" branch restarts it.
		    timerProgress.Change(-1, -1);
		    getUSBProgress();
	    }

        private void getUSBProgress()
	    {
		    if (serverInfoManager.instance.ActiveServer == null)
			    return;
		    // The callback reads uuid from info, the object taken here, not from ActiveServer.
		    FCInfo info = serverInfoManager.instance.ActiveServer.shallowCopy();
		    ZendafenAPI.getUSBProgress(info, (jObj, headers, wcHeaders) =>
		    {
			    // A null reply, or any rtn other than 0 (a missing rtn reads as -1), ends polling
			    // because the timer is not re-armed.
			    if (jObj == null)
				    return;
			    int rtn = jObj.GetValue("rtn", -1);
			    if (rtn != 0)
				    return;
			    string result = jObj.GetValue("result", "");
			    string job = jObj.GetValue("job", "");
			    string strProgress = jObj.GetValue("progress", "");
                if (result == @"not finish")
                {
                    timerProgress.Change(5000, -1);
                    Module.SettingMgr.SettingMgrDB.set_setting_toDB(
                        info.uuid, "usbtransprogress", strProgress);

                    // Example: "42.7" is saved as that string and the view gets 42 after the cast
                    // truncates it. If the conversion throws, 0 is shown.
                    int Progress = 0;
                    try
                    {
                        Progress = (int)Convert2.ToDouble(strProgress);
                    }
                    catch { };

                    vm.update_ui_progress(Progress);
                }
                else if (result.Contains("finish, fail"))
                {
                    vm.update_ui_progress(100);
                    Module.SettingMgr.SettingMgrDB.set_setting_toDB(
                        info.uuid, "usbtransresult", "fail");
                    // The tray message and navigation go through the dispatcher because this path
                    // starts from a timer callback on a thread-pool thread.
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            NotificaitonMgr.instance.addTrayMessage(Properties.Resources.more_usbtransfer_fail);
						    // Navigation happens only while this page is shown. Otherwise only the
						    // tray message and the stored result report the outcome.
						    if (isForePage)
                                NavigationService.Navigate(new usbTransPage3a());
				      }
				    ));
			    }
			    else if (result == @"finish, ok")
			    {
                    vm.update_ui_progress(100);
                    Module.SettingMgr.SettingMgrDB.set_setting_toDB(
                        info.uuid, "usbtransresult", "ok");
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
				    {
                        NotificaitonMgr.instance.addTrayMessage(Properties.Resources.more_usbtransfer_done);
                        if (isForePage)
                            NavigationService.Navigate(new usbTransPage3());
					}
				    ));
			    }
		    });
	    }

	    /// <summary>
	    /// Public field that Page_Loaded reads as the starting progress and Page_Unloaded resets to
	    /// "0".
	    /// </summary>
	    public string strProgress;

	    private void Page_Loaded(object sender, RoutedEventArgs e)
	    {
		    isForePage = true;

		    vm.TaskProgress = Convert2.ToInt32(strProgress);
	    }

	    private void Page_Unloaded(object sender, RoutedEventArgs e)
	    {
		    isForePage = false;

		    strProgress = "0";
	    }
	}


}
