/*
 * Lets the user start a USB ingest on the active server, and on load sends them to the right step
 * of that flow based on the progress the server reports. Page_Loaded asks for USB progress. If a
 * job is still running, it either warns about a different job or opens the progress page with the
 * current progress. If the job has finished, it reads a result stored under the server's uuid,
 * opens the success or failure page, and then clears that result. The start button asks for
 * confirmation, sends the ingest request and, when rtn is 0, opens the progress page. Both
 * requests use a shallow copy of the active server and show the busy indicator until their
 * callback runs.
 */
using SyvoTra.Helpers;
using SyvoTra.Helpers.customControl;
using SyvoTra.Model;
using SyvoTra.Module;
using SyvoTra.Module.Dialog;
using SyvoTra.Module.httpAPI;
using SyvoTra.Module.NotificationMgr;
using SyvoTra.Module.SettingMgr;
using SyvoTra.Properties;
using SyvoTra.View.dialog;
using CommonClass;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SyvoTra.View.functionPage
{
    /// <summary>
    /// usbTransPage1a.xaml 的互動邏輯
    /// </summary>
    public partial class usbTransPage1a : Page, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises the event only when a handler is attached, so an unbound page does not hit a null
        /// delegate call.
        /// </summary>
        private void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private string _usbName = "";
        /// <summary>
        /// The setter raises the notification on every assignment, even when the value is
        /// unchanged.
        /// </summary>
        public string UsbName
        {
            get
            {
                return _usbName;
            }
            set
            {
                _usbName = value;
                RaisePropertyChanged("UsbName");
            }
        }

        private bool bMouseEnter;

        public usbTransPage1a()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Returns to the preferences page held by pageManager instead of creating a new page.
        /// </summary>
        private void prevPage_Click(object sender, RoutedEventArgs e)
        {
            Page page = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.PREFERENCES);
            NavigationService.Navigate(page);
        }

        private void btnStartIngest_Click(object sender, RoutedEventArgs e)
        {
            string strMsg = SyvoTra.Properties.Resources.more_usbtransfer;
            string strOwner = SyvoTra.Properties.Resources.more_areyousure;

            messageDialog dialog = new messageDialog(strMsg, strOwner)
            {
                Owner = Application.Current.MainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            // ShowDialog returns a nullable bool, and only an explicit false cancels; a null
            // result falls through and the request is still sent.
            if (dialog.ShowDialog() == false)
            {
                return;
            }

            // With no active server, the click does nothing and gives no feedback.
            if (serverInfoManager.instance.ActiveServer == null)
            {
                return;
            }
            // Later steps read this copy taken at click time, not the shared ActiveServer object.
            FCInfo fcInfo = serverInfoManager.instance.ActiveServer.shallowCopy();
            string strValue = TimeStamp.DateTime_UnixTimeStampUTC(DateTime.Now);

            mainWindowHelper.instance.showBusyIndicator();
            ZendafenAPI.runUSBIngest(fcInfo, strValue, (jObj, headers, wcHeaders) =>
            {
                // The busy indicator is hidden before any check, so it is cleared on every
                // response, including a null one.
                mainWindowHelper.instance.hideBusyIndicator();
                if (jObj == null)
                {
                    return;
                }
                var status = jObj.GetValue<string>("status", "");
                // A missing rtn defaults to -1, so it takes the failure branch below.
                var rtn = jObj.GetValue<int>("rtn", -1);

                if (rtn == 0)
                {
                    // NavigationService and the tray message are reached through the application
                    // dispatcher, queued with BeginInvoke instead of being called inline.
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        NavigationService.Navigate(new usbTransPage2a());
                        NotificaitonMgr.instance.addTrayMessage(SyvoTra.Properties.Resources.more_usbtransferring);
                    }));
                }
                else
                {
                    // Any nonzero rtn, including the -1 default, shows this dialog and leaves the
                    // page where it is.
                    Dialog usbcdialog = new Dialog();
                    usbcdialog.Msg(SyvoTra.Properties.Resources.more_usbtransfer_fail, SyvoTra.Properties.Resources.more_usbrestore_fail_des);
                }
            });
        }

        /// <summary>
        /// Decides on each load whether this page stays or is replaced by the progress, success or
        /// failure page.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            if (serverInfoManager.instance.ActiveServer == null)
            {
                return;
            }
            FCInfo fcInfo = serverInfoManager.instance.ActiveServer.shallowCopy();
            string strModel = fcInfo.modelID.ToString();

            mainWindowHelper.instance.showBusyIndicator();
            ZendafenAPI.getUSBProgress(fcInfo, (jObj, headers, wcHeaders) =>
            {
                mainWindowHelper.instance.hideBusyIndicator(); 
                if (jObj == null)
                {
                    return;
                }

                /* result: finish, MSG
                 * result: not finish
                 */
                int rtn = jObj.GetValue<int>("rtn", -1);
                // A nonzero or missing rtn leaves this page showing with no message.
                if (rtn == 0)
                {
                    string strResult = jObj.GetValue<string>("result", "");
                    string actingTask = jObj.GetValue<string>("job", "");
                    string strProgress = jObj.GetValue<string>("progress", "0");

                    // Exact string match, so any other wording falls through to the "finish, "
                    // check below.
                    if (strResult == "not finish" )
                    {
                        // A job other than "USB ingest" is running: the warning names that job and
                        // offers only an OK button.
                        if (actingTask != "USB ingest")
                        {
                            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                string strMsg = SyvoTra.Properties.Resources.com_warning;
                                string strOwner = string.Format(SyvoTra.Properties.Resources.more_usbjobinprocess, actingTask, SyvoTra.Properties.Resources.more_usbtransfer);

                                messageDialog dialog = new messageDialog(strMsg, strOwner, showCancel: false)
                                {
                                    Owner = Application.Current.MainWindow,
                                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                                };

                                // Navigation back to preferences happens only when the dialog
                                // returns true; otherwise the page stays open.
                                if (dialog.ShowDialog() == true)
                                {
                                    Console.WriteLine("{0} is in process, go back to PREF main page", actingTask);
                                    Page page = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.PREFERENCES);
                                    NavigationService.Navigate(page);
                                    return;
                                }
                            }));
                        }
                        else
                        {
                            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                usbTransPage2a page2 = new usbTransPage2a();
                                // Passes the progress string on to the next page; it is "0" when
                                // the key is absent.
                                page2.strProgress = strProgress;
                                NavigationService.Navigate(page2);
                            }));
                        }
                    }
                    else if (strResult.IndexOf("finish, ") >= 0)
                    {
                        // check result
                        string usb_rtn = SettingMgrDB.get_setting_fromDB(fcInfo.uuid, "usbtransresult");
                        
                        // An empty setting means no result was recorded, so nothing happens and
                        // the setting is not rewritten. Values other than "ok" or "fail" also
                        // leave the page in place, but they are still cleared.
                        if (usb_rtn != "")
                        {
                            // usb_rtn is a captured local, so clearing the setting right after
                            // queueing does not change the queued choice. For example, a stored
                            // "fail" still opens usbTransPage3a even though the setting is already
                            // "".
                            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                if (usb_rtn == "ok")
                                {
                                    NavigationService.Navigate(new usbTransPage3());
                                }
                                else if (usb_rtn == "fail")
                                {
                                    NavigationService.Navigate(new usbTransPage3a());
                                }
                            }));
                            // clean
                            SettingMgrDB.set_setting_toDB(fcInfo.uuid, "usbtransresult", "");
                        }
                    }
                }
            });
        }


        private void sp_WhatisUSBTransfer_MouseEnter(object sender, MouseEventArgs e)
        {
            // Forcing IsOpen to false first means the next line is a real change even when the
            // popup is already open.
            if (popupWhatisUSBTransfer.IsOpen)
            {
                popupWhatisUSBTransfer.IsOpen = false;
            }
            popupWhatisUSBTransfer.IsOpen = true;
            // Records the hover; MouseLeave clears it.
            bMouseEnter = true;
        }

        private void sp_WhatisUSBTransfer_MouseLeave(object sender, MouseEventArgs e)
        {
            // This handler only resets the flag; it does not close the popup.
            bMouseEnter = false;
        }
    }
}
