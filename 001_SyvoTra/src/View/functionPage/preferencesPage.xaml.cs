/*
 * Preferences menu page that sends button clicks on to sub-pages for settings, sync, mirror, USB
 * transfer, USB backup/restore, public cloud sync, IP cameras and help. Mirror, USB transfer and
 * backup/restore first query the active server through ZendafenAPI and show the busy indicator.
 * Each reply callback then picks a destination page from the answer and, inside
 * Dispatcher.BeginInvoke, navigates there and hides the indicator. Backup/restore runs in two
 * stages: the click handler reads USB job progress into strProgress, then
 * navigateBackupRestorePage checks the device and hands that progress to the next page. After a
 * mirror status reply, CBConnTable may refresh the server list from the owner's connection table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Net.WebSockets;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Navigation;

using SyvoTra.Helpers;
using SyvoTra.ViewModel;
using SyvoTra.View.Preferences;
using SyvoTra.Module;
using SyvoTra.Module.httpAPI;
using SyvoTra.Module.USBMgr;
using SyvoTra.Model;
using SyvoTra.Module.SysStatusMgr;
using SyvoTra.Module.Dialog;
using SyvoTra.Module.IPCamMgr;
using SyvoTra.Module.ConnectionMgr;
using CommonClass;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using System.Windows.Threading;
using System.Net;

namespace SyvoTra.View.functionPage
{
    /// <summary>
    /// preferencesPage.xaml 的互動邏輯
    /// </summary>
    public partial class preferencesPage : Page
    {
        /// <summary>
        /// Set true at the end of the constructor, so the first Page_Loaded only clears it and
        /// every later load raises the visibility notifications again.
        /// </summary>
        private bool                    bInit = false;
        /// <summary>
        /// One Dialog instance reused by every handler here except publicCloudSyncBtn_Click, which
        /// creates its own.
        /// </summary>
        private Dialog                  dialog;
        /// <summary>
        /// Read from DataContext once, at construction; it stays null if no DataContext was set by
        /// then.
        /// </summary>
        private preferencesPageViewModel vm;

        /// <summary>
        /// Last USB job progress, kept as a string, written by backupRestoreBtn_Click and read by
        /// navigateBackupRestorePage, which passes it on unless it is "100"; Page_Loaded resets it
        /// to "0".
        /// </summary>
        public String strProgress = "0";

        public preferencesPage()
        {            
            InitializeComponent();

            // Runs after InitializeComponent so a DataContext assigned while the component loads
            // is already in place when vm is read.
            this.initialize();
            this.dialog     =   new Dialog();
            bInit = true;
        }

        private void initialize()
        {
            // A DataContext of any other type makes the cast throw InvalidCastException.
            if (this.DataContext != null)
            {
                this.vm = (preferencesPageViewModel)this.DataContext;
            }
        }

        private void navigateSettingsPage()
        {
            Page nextPage = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.PERF_SETTINGS);
            NavigationService.Navigate(nextPage);
        }

        private void navigateSyncPage()
        {
            Page nextPage = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.PERF_SYNC);
            NavigationService.Navigate(nextPage);
        }

        private void navigateMirrorPage()
        {
            // Without an active server nothing happens: no request is sent and no busy indicator
            // appears.
            if (serverInfoManager.instance.ActiveServer == null)
                return;

            CommonClass.FCInfo  Info = serverInfoManager.instance.ActiveServer.shallowCopy();

            // Example: with modelID 2 and at least one IP camera listed for the server's uuid, the
            // warning is shown and no status request is sent; an empty or null list lets the
            // request go ahead.
            if (serverInfoManager.instance.ActiveServer.modelID == 2 &&
                IPCamManager.Instance.getIPCamList(Info.uuid) != null &&
                IPCamManager.Instance.getIPCamList(Info.uuid).Count > 0)
            {
                dialog.Msg1btn(Properties.Resources.com_warning, Properties.Resources.more_mirrorfail_ipcam);
                return;
            }

            // Branches are tested in order, so rtn 1 wins over any status: a reply with rtn 1 and
            // status "ok" still opens mirrorPage4Failed. Status strings must match exactly, so
            // "None", an empty status or any unknown value falls through to the PERF_MIRROR page.
            ZendafenAPI.getMirrorStatus(Info, (jObj, headers, wcHeaders) =>
            {                
                if (jObj == null)
                {
                    mainWindowHelper.instance.hideBusyIndicator();
                    dialog.jsonNull();
                    return;
                }
                // rtn defaults to -1 and status to "" when the keys are missing, so a reply
                // lacking both lands on the PERF_MIRROR fallback.
                int     rtn     = jObj.GetValue<int>("rtn", -1);                
                String  status  = jObj.GetValue<string>("status", "");
                if(rtn == 1)
                {                                                            
                    Application.Current.Dispatcher.BeginInvoke(
                    new Action(() =>
                    {
                        mirrorPage4Failed   nextPage    = new mirrorPage4Failed();
                        
                        NavigationService.Navigate(nextPage);
                        mainWindowHelper.instance.hideBusyIndicator();
                    })
                    );
                }
                else if(status == "ok")
                {                     
                    Application.Current.Dispatcher.BeginInvoke(
                    new Action(() =>
                    {
                        mirrorPage5 nextPage = new mirrorPage5(null);
                       
                        NavigationService.Navigate(nextPage);
                        mainWindowHelper.instance.hideBusyIndicator();
                    })
                    );
                }
                else if(status == "Syncing")
                {
                    Application.Current.Dispatcher.BeginInvoke(
                        new Action(() =>
                        {
                            mirrorPageSyncing nextPage = new mirrorPageSyncing(null);
                            // A missing detail_status gives an empty string rather than null.
                            nextPage.strDetailStatus = jObj.GetValue<string>("detail_status", "");
                            NavigationService.Navigate(nextPage);
                            mainWindowHelper.instance.hideBusyIndicator();
                        })
                    );
                }                        
                else if(status == "Checking" ||
                        status == "Replicating" ||
                        status == "Mirror Claiming")
                {
                    Application.Current.Dispatcher.BeginInvoke(
                        new Action(() =>
                        {
                            // Progress stays a string and defaults to "0" when the key is missing.
                            String      progress        = jObj.GetValue<string>("progress", "0");
                            mirrorPage4 nextPage        = new mirrorPage4(null);
                            nextPage.strProgress        = progress;
                            NavigationService.Navigate(nextPage);
                            mainWindowHelper.instance.hideBusyIndicator();
                        })
                    );
                }                    
                else
                {
                    Application.Current.Dispatcher.BeginInvoke(
                    new Action(() =>
                    {
                        Page nextPage = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.PERF_MIRROR);
                        NavigationService.Navigate(nextPage);
                        mainWindowHelper.instance.hideBusyIndicator();
                    })
                    );
                }                

                // Runs after the navigation is queued, whichever branch was taken. The connection
                // table is refreshed when the local mirror flag disagrees with the reply: a mirror
                // answering "None", or a non-mirror answering anything else. Example: a non-mirror
                // replying rtn 1 with no status gives "", which is not "None", so the refresh
                // runs.
                if ((Info.isMirror() && status == "None") ||
                    (!Info.isMirror() && status != "None")
                    )
                {               
                    PubAPI.getMapConnTableFromEmail(Info.ownerId, CBConnTable);
                }
            });

            // The indicator is queued on the dispatcher after the request has been started; each
            // non-null reply branch queues the matching hide.
            Application.Current.Dispatcher.BeginInvoke(
            new Action(() =>
            {
                mainWindowHelper.instance.showBusyIndicator();
            })
            );

        }

        /// <summary>
        /// Callback for PubAPI.getMapConnTableFromEmail. Only a reply with rtn 0 and an euid_list
        /// is processed; a null reply, another rtn or a missing list is ignored without a message.
        /// </summary>
        void CBConnTable(JObject jsonObj, System.Net.Http.Headers.HttpResponseHeaders headers, WebHeaderCollection wcHeaders)
        {
            if (jsonObj != null)
            {
                int rtn = jsonObj.GetValue<int>("rtn", -1);
                if (rtn == 0)
                {
                    JToken euid_list = jsonObj.GetValue("euid_list");
                    if (euid_list == null)
                        return;

                    foreach (JObject euid_item in euid_list)
                    {
                        // The active server is checked again for each item. If it becomes null
                        // partway through, the remaining items are dropped and the ones already
                        // handled stay applied.
                        if (serverInfoManager.instance.ActiveServer == null)
                            return;
                        
                        CommonClass.FCInfo info = serverInfoManager.instance.ActiveServer.shallowCopy();
                        // Each entry is built from its JSON object together with the active
                        // server's password.
                        CommonClass.FCInfo fcInfo = CommonClass.FCInfo.getInfoFromObject(euid_item, info.password);                        
                        // Entries without a uuid are skipped because the uuid is the key passed to
                        // updateServerInfo.
                        if (fcInfo.uuid == null || fcInfo.uuid == "")
                            continue;

                        KeyValuePair<String, FCInfo> kvPair = new KeyValuePair<string, FCInfo>(fcInfo.uuid, fcInfo);
                        serverInfoManager.instance.updateServerInfo(kvPair);
                        // The same FCInfo object goes to both serverInfoManager and ConnMgr.
                        ConnMgr.instance.add_fcinfo(kvPair.Value, false);
                    }
                }
            }
        }

        private void navigateUsbTransferPage()
        {
            if (serverInfoManager.instance.ActiveServer == null)
                return;

            // A null reply hides the busy indicator shown below, shows the error dialog and
            // returns.
            ZendafenAPI.checkUSBStatus(serverInfoManager.instance.ActiveServer.shallowCopy(), (jObj, headers, wcHeaders) =>
            {
                if (jObj == null)
                {
                    mainWindowHelper.instance.hideBusyIndicator();
                    dialog.jsonNull();
                    return;
                }
                // A missing key gives an empty string; the device name key contains a space.
                String  status      = jObj.GetValue<string>("status", "");
                String  perm        = jObj.GetValue<string>("perm", "");
                String  UsbName     = jObj.GetValue<string>("usb name", "");

                int     rtn         = jObj.GetValue<int>("rtn", -1);
                // Only rtn 0 with a non-empty status can reach the found-device page. A non-zero
                // rtn or an empty status is handled like "usb not found" and opens PERF_USBTRFR1.
                if (rtn == 0 && "" != status)
                {
                    if (status == "usb found")
                    {
                        Application.Current.Dispatcher.BeginInvoke(
                        new Action(() =>
                        {
                            Page nextPage = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.PERF_USBTRFR1A);
                            // The device name is stored on the page and in USBMgr only when the
                            // returned page is a usbTransPage1a; otherwise navigation goes ahead
                            // without it.
                            if (nextPage != null && nextPage is usbTransPage1a)
                            {
                                ((usbTransPage1a)nextPage).UsbName = UsbName;
                                USBMgr.instance.NameUSBDevice = UsbName;
                            }
                            NavigationService.Navigate(nextPage);
                            mainWindowHelper.instance.hideBusyIndicator();
                        }));
                    }
                    else // usb not found
                    {
                        Application.Current.Dispatcher.BeginInvoke(
                        new Action(() =>
                        {
                            Page nextPage = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.PERF_USBTRFR1);
                            NavigationService.Navigate(nextPage);
                            mainWindowHelper.instance.hideBusyIndicator();
                        }));
                    }
                }
                else
                {
                    Application.Current.Dispatcher.BeginInvoke(
                    new Action(() =>
                    {
                        Page nextPage = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.PERF_USBTRFR1);
                        NavigationService.Navigate(nextPage);
                        mainWindowHelper.instance.hideBusyIndicator();
                    }));
                }
            });

            // Shown after the request is issued; each non-null reply path hides it in its
            // dispatched action.
            mainWindowHelper.instance.showBusyIndicator();
        }

        /// <summary>
        /// Second stage of backupRestoreBtn_Click, relying on strProgress having been set there.
        /// Routing matches the USB transfer check, but uses PERF_BKRES1 when a device is found and
        /// PERF_BKRES0 otherwise.
        /// </summary>
        private void navigateBackupRestorePage()
        {
            if (serverInfoManager.instance.ActiveServer == null)
                return;

            CommonClass.FCInfo  Info    = serverInfoManager.instance.ActiveServer.shallowCopy();

            ZendafenAPI.checkUSBStatus(Info, (jObj, headers, wcHeaders) =>
            {
                if (jObj == null)
                {
                    mainWindowHelper.instance.hideBusyIndicator();
                    dialog.jsonNull();
                    return;
                }
                Console.WriteLine(jObj.ToString());
                String status = jObj.GetValue<string>("status", "");
                String perm = jObj.GetValue<string>("perm", "");
                int rtn = jObj.GetValue<int>("rtn", -1);
                String UsbName = jObj.GetValue<string>("usb name", "");

                if (rtn == 0 && "" != status)
                {
                    if (status == "usb found")
                    {                        
                        Application.Current.Dispatcher.BeginInvoke(
                        new Action(() =>
                        {
                            Page nextPage = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.PERF_BKRES1);
                            if (nextPage != null && nextPage is usbBkResPage1)
                            {
                                ((usbBkResPage1)nextPage).UsbName = UsbName;
                                ((usbBkResPage1)nextPage).UsbPerm = perm;
                                // A finished job ("100") is not copied, so the page's strProgress
                                // is left untouched; any other value, including the default "0",
                                // is copied.
                                if (strProgress != "100")
                                {
                                    ((usbBkResPage1)nextPage).strProgress = strProgress;
                                }
                            }
                            NavigationService.Navigate(nextPage);
                            mainWindowHelper.instance.hideBusyIndicator();
                        }));
                    }
                    else // usb not found
                    {
                        Application.Current.Dispatcher.BeginInvoke(
                        new Action(() =>
                        {
                            Page nextPage = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.PERF_BKRES0);
                            NavigationService.Navigate(nextPage);
                            mainWindowHelper.instance.hideBusyIndicator();
                        }));
                    }
                }
                else
                {
                    Application.Current.Dispatcher.BeginInvoke(
                    new Action(() =>
                    {
                        Page nextPage = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.PERF_BKRES0);
                        NavigationService.Navigate(nextPage);
                        mainWindowHelper.instance.hideBusyIndicator();
                    }));
                }
            });

            mainWindowHelper.instance.showBusyIndicator();
        }

        /// <summary>
        /// Creates a new publicCloudChoosePage on each call rather than asking pageManager for one.
        /// </summary>
        private void navigatePublicCloudSyncPage()
        {
            publicCloudChoosePage nextPage = new publicCloudChoosePage();
            NavigationService.Navigate(nextPage);
        }

        private void navigateIPCamPage()
        {
            if (serverInfoManager.instance.ActiveServer == null)
                return;

            FCInfo fcInfo = serverInfoManager.instance.ActiveServer.shallowCopy();
            // IP camera pages are refused for a server that is a mirror or whose mirror is still
            // replicating; the warning is shown and no navigation happens.
            if (fcInfo.isMirror() || fcInfo.mirrorReplicating)
            {                
                dialog.Msg1btn(Properties.Resources.com_warning, Properties.Resources.more_reset_mirror);
                return;
            }

            Page nextPage = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.IPCAM_CAMLIST);
            NavigationService.Navigate(nextPage);
        }      

        private void settingsBtn_Click(object sender, RoutedEventArgs e)
        {
            Console.WriteLine("Navigate to PREF_settings Page");
            this.navigateSettingsPage();
        }

        private void syncBtn_Click(object sender, RoutedEventArgs e)
        {
            Console.WriteLine("Navigate to PREF_sync Page");
            this.navigateSyncPage();
        }

        private void mirrorBtn_Click(object sender, RoutedEventArgs e)
        {
            Console.WriteLine("Navigate to PREF_mirror Page");
            this.navigateMirrorPage();
        }

        private void usbTransferBtn_Click(object sender, RoutedEventArgs e)
        {
            Console.WriteLine("Navigate to PREF_usbTransfer Page");
            this.navigateUsbTransferPage();
        }

        /// <summary>
        /// First stage of backup/restore: asks for the current USB job before any device check, and
        /// moves on to navigateBackupRestorePage only if no other USB job is still running.
        /// </summary>
        private void backupRestoreBtn_Click(object sender, RoutedEventArgs e)
        {
            if (serverInfoManager.instance.ActiveServer == null)
                return;

            // ActiveServer is passed directly here, while the other requests on this page pass a
            // shallowCopy of it.
            ZendafenAPI.getUSBProgress(serverInfoManager.instance.ActiveServer, (jObj, headers, wcHeaders) =>
            {
                // Hidden at the start of the reply, before the null check, so the indicator is
                // cleared on every path.
                mainWindowHelper.instance.hideBusyIndicator();
                if (jObj == null)
                {
                    dialog.jsonNull();
                    return;
                }
                Console.WriteLine(jObj.ToString());
                int rtn = jObj.GetValue<int>("rtn", -1);
                if (rtn == 0)
                {                                                            
                    String      result      = jObj.GetValue<string>("result", "");
                    String      job         = jObj.GetValue<string>("job", "");
                    // Stored before the job checks, so navigateBackupRestorePage sees the progress
                    // of whatever job answered, or "0" when the key is missing.
                    strProgress                         = jObj.GetValue<string>("progress", "0");
                    // An unfinished USB backup or restore job still continues, so its progress
                    // reaches the backup/restore page. An unfinished job of any other kind shows
                    // the warning and stops. Finished jobs, other results and a non-zero rtn all
                    // continue to navigation.
                    if (result == "not finish")
                    {
                        if (job == "USB backup" || job == "USB restore")
                        {                            
                            Console.WriteLine("USB backup & restore");
                        }
                        else
                        {                            
                            Application.Current.Dispatcher.BeginInvoke(
                            new Action(() =>
                            {
                                this.dialog.Msg(Properties.Resources.com_warning, 
                                                string.Format(Properties.Resources.more_usbjobinprocess, 
                                                              Properties.Resources.more_usbtransfer,
                                                              Properties.Resources.more_backuprestore), false);
                            }));

                            return;
                        }
                    }  
                }
                // navigateBackupRestorePage runs on the UI dispatcher, where it shows the busy
                // indicator and starts the device check.
                Application.Current.Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    Console.WriteLine("Navigate to PREF_usbBkRes Page");
                    navigateBackupRestorePage();
                }));
                   
            });
        }

        private void publicCloudSyncBtn_Click(object sender, RoutedEventArgs e)
        {
            Version min_ver = new Version(6, 1, 0, 0);            
            if (Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version < min_ver)
            {
                Dialog diag = new Dialog();
                diag.Msg(Properties.Resources.com_warning, Properties.Resources.more_nosupport, false);
                return;
            }            

            this.navigatePublicCloudSyncPage();
        }

        private void ipcamBtn_Click(object sender, RoutedEventArgs e)
        {
            this.navigateIPCamPage();
        }        

        // Event handler
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // The first load after construction skips these notifications. Each later load raises
            // them, so the bound visibility of the USB, IP camera and public cloud buttons is
            // re-evaluated.
            if (this.bInit == false)
            {
                this.vm.RaisePropertyChanged("visUSB");
                this.vm.RaisePropertyChanged("visIPCam");
                this.vm.RaisePropertyChanged("visPublicCloudSync");
            }
            else
            {
                this.bInit = false;
            }
            // Requested on every load, the first one included.
            SysStatusMgr.instance.getSysStatus();

            // Clears progress left from an earlier backup/restore visit so a stale value is not
            // handed to the next page.
            this.strProgress = "0";
        }

        private void helpBtn_Click(object sender, RoutedEventArgs e)
        {
            Page nextPage = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.HELP);
            NavigationService.Navigate(nextPage);
        }

        private void prevBtn_Click(object sender, RoutedEventArgs e)
        {
            // GoBack is called only when the journal has an earlier entry; otherwise the click
            // does nothing.
            if (this.NavigationService.CanGoBack == true)
            {
                this.NavigationService.GoBack();
            }
        }
    }
}
