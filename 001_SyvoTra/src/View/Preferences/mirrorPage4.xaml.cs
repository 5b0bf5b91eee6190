/*
 * Code-behind for a mirroring progress page. The constructor passes the device info to the view
 * model held in DataContext and subscribes to its navigation and refresh events. The handlers
 * below react by moving to the failed, completed or syncing page, or by refreshing the main page's
 * device list. The view model's progress timer runs only between Loaded and Unloaded. Every
 * navigation is queued through a dispatcher, so handlers return at once and the page change
 * happens later on that dispatcher's thread.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Input;
using System.Net.NetworkInformation; 
using SyvoTra.Model;
using SyvoTra.Helpers;
using SyvoTra.Helpers.customControl;
using SyvoTra.ViewModel;
using SyvoTra.Module.Dialog;
using SyvoTra.View.dialog;
using SyvoTra.Properties;


namespace SyvoTra.View.Preferences
{
    public partial class mirrorPage4 : Page
    {
        /// <summary>
        /// Copied into the view model's MirProgress on each Loaded, so it must be set before the
        /// page is shown to have any effect.
        /// </summary>
        public String strProgress;
        
        /// <summary>
        /// Holds the completion message dialog created when the view model reports that the mirror
        /// is done.
        /// </summary>
        Dialog dialog;
        
        /// <summary>
        /// mirrorDevInfo is stored as the view model's unclaimFCInfo; passing null makes a details
        /// click go to the view model's preeInfo instead of the device dialog.
        /// </summary>
        public mirrorPage4(CommonClass.FCInfo mirrorDevInfo)
        {
            InitializeComponent();
            initialize(mirrorDevInfo);
        }

        private void initialize(CommonClass.FCInfo mDevInfo)
        {
            // When DataContext is null nothing is wired, so the view model events reach no page
            // handler and the device info is dropped.
            if (this.DataContext != null)
            {
                mirrorPage4ViewModel mView = (mirrorPage4ViewModel)this.DataContext;
                if (mView != null)
                {
                    mView.unclaimFCInfo = mDevInfo;
                    // Handlers are added once per page instance in the constructor path rather
                    // than on Loaded, so repeated Loaded events add no duplicates.
                    mView.navMirrorPage4FailedEventHandler += new mirrorPage4ViewModel.navMirrorPage4FailedHandler(navMirrorPage4Failed);
                    mView.navMirrorPage5EventHandler += new mirrorPage4ViewModel.navMirrorPage5Handler(navMirrorPage5);
                    mView.navMirrorPageSyncingEventHandler += new mirrorPage4ViewModel.navMirrorPageSyncingHandler(navMirrorSyncingPage);
                    mView.refreshDeviceListPageEventHandler += new mirrorPage4ViewModel.refreshDeviceListPageHandler(refreshDeviceList);
                }
            }
        }

        void Page_Loaded(object sender, RoutedEventArgs e)
        {
            mirrorPage4ViewModel mView = (mirrorPage4ViewModel)this.DataContext;
            // Paired with deactivateProgressTimer in Page_Unloaded; Loaded can fire again after
            // navigating back, which restarts the timer.
            mView.activateProgressTimer();
            mView.MirProgress = strProgress;
        }

        void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            mirrorPage4ViewModel mView = (mirrorPage4ViewModel)this.DataContext;
            mView.deactivateProgressTimer();
        }

        private void next_Click(object sender, RoutedEventArgs e) {
        }
        
        private void stopMirror_Click(object sender, RoutedEventArgs e)
        {
            string title = SyvoTra.Properties.Resources.more_stopmirroring;
            string description = SyvoTra.Properties.Resources.more_breakmirror_des;
            string btnText = SyvoTra.Properties.Resources.more_cancelmirror;
            // ShowDialog blocks until the confirmation closes; only an explicit false returns, so
            // true or null goes on to the failed page.
            bool? result = new messageDialog(title, description, btnText, "", true)
            {
                Owner = Application.Current.MainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
            }.ShowDialog();
            if (result == false)
                return;

            // Stopping uses the same navigation the view model triggers on failure.
            navMirrorPage4Failed();
        }
        
        private void sp_detailOfTarget_MouseButtonDown(object sender, MouseButtonEventArgs e)
        {
            mirrorPage4ViewModel mView = (mirrorPage4ViewModel)this.DataContext;

            deviceInfoDialog dlg = new deviceInfoDialog();
           
            //unclaim device
            if( mView.unclaimFCInfo != null)
            {
                // Without an active server there is no online state or version to show, so the
                // click does nothing.
                if (serverInfoManager.instance.ActiveServer == null)
                    return ;

                CommonClass.FCInfo activeServer = serverInfoManager.instance.ActiveServer.shallowCopy();
                
                // Alias and serial come from the mirror target, while online status and version
                // come from the copy of the active server.
                deviceInfoDialog deviceInfoDlg = new deviceInfoDialog(mView.unclaimFCInfo.deviceAlias, mView.unclaimFCInfo.deviceSN, activeServer.online, activeServer.deviceVer)
                {
                    Owner = Application.Current.MainWindow,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                };
                deviceInfoDlg.ShowDialog();
            }
            else
            {
                // With no target info, the view model handles the click itself.
                mView.preeInfo();
            }
        }

        private void refreshDeviceList()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // A null NavigationService means the page is no longer hosted in a frame, so the
                // refresh is skipped.
                if (NavigationService != null)
                {
                    // The main page is fetched from pageManager and cast directly, so it must be a
                    // mainPage2.
                    mainPage2 page = (mainPage2)pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.MAINPAGE);
                    page.UpdateDeviceList();
                }
            }));
        }

        #region navigation
        private void navMirrorPage4Failed()
        {
           
            Dispatcher.BeginInvoke(new Action(() =>
            {
                mirrorPage4Failed p = new mirrorPage4Failed();
                NavigationService.Navigate(p);
            }));
        }

        private void navMirrorPage5()
        {
            this.dialog = new Dialog();
            // The completion message is raised before the navigation is queued, so it comes ahead
            // of the page change.
            this.dialog.Msg1btn(
                SyvoTra.Properties.Resources.more_complete,
                SyvoTra.Properties.Resources.notify_mirror_done
                );
           
            
            Dispatcher.BeginInvoke(new Action(() =>
            {
                mirrorPage4ViewModel mView = (mirrorPage4ViewModel)this.DataContext;
                // unclaimFCInfo is read when the queued action runs and is handed on to the
                // completed page.
                mirrorPage5 p = new mirrorPage5(mView.unclaimFCInfo);
              
                NavigationService.Navigate(p);
            }));
        }

        private void navMirrorSyncingPage()
        {
            // Queued on the application dispatcher rather than on the page's own dispatcher.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Passes null; the syncing page builds its device info from the active server
                // itself.
                mirrorPageSyncing p = new mirrorPageSyncing(null);
                mirrorPage4ViewModel mView = (mirrorPage4ViewModel)this.DataContext;
                // Set before Navigate so the syncing page has the text when its Loaded handler
                // builds the sync detail.
                p.strDetailStatus = mView.detail_status;
                
                NavigationService.Navigate(p);
            }));
        }
        #endregion
    }
}
