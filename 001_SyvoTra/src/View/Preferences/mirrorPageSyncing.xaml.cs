/*
 * Code-behind for the page shown while a mirror is syncing. It ignores its constructor argument
 * and gives the view model a copy of the active server. It wires the view model's failure and
 * completion events to navigation and runs the progress timer between Loaded and Unloaded. The
 * caller sets strDetailStatus before navigating, and Loaded appends it to a localized label.
 * Stopping is confirmed by dialog and then goes to the failed page.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Input;
using SyvoTra.Model;
using SyvoTra.Helpers;
using SyvoTra.Helpers.customControl;
using SyvoTra.ViewModel;
using SyvoTra.View.dialog;
using SyvoTra.Module.Dialog;
using SyvoTra.Properties;

namespace SyvoTra.View.Preferences
{
    public partial class mirrorPageSyncing : Page
    {
        /// <summary>
        /// Read only on Loaded; a null value adds nothing after the separator.
        /// </summary>
        public string strDetailStatus;
        
        public mirrorPageSyncing(CommonClass.FCInfo mirrorDevInfo)
        {
            InitializeComponent();
            initialize(mirrorDevInfo);
        }

        private void initialize(CommonClass.FCInfo mDevInfo)
        {
            // Without an active server the view model gets no device info and no navigation
            // handlers, so failure and completion events do not move this page.
            if (serverInfoManager.instance.ActiveServer == null)
                return;

            // mDevInfo is not used; the view model's unclaimFCInfo is taken from this shallowCopy
            // of the active server.
            CommonClass.FCInfo activeServer = serverInfoManager.instance.ActiveServer.shallowCopy();

            if (this.DataContext != null)
            {
                mirrorPageSyncingViewModel mView = (mirrorPageSyncingViewModel)this.DataContext;
                if (mView != null)
                {
                    mView.unclaimFCInfo = activeServer;
                    mView.navMirrorPage4FailedEventHandler += new mirrorPageSyncingViewModel.navMirrorPage4FailedHandler(navMirrorPage4Failed);
                    mView.navMirrorPage5EventHandler += new mirrorPageSyncingViewModel.navMirrorPage5Handler(navMirrorPage5);
                }
            }
        }

        void Page_Loaded(object sender, RoutedEventArgs e)
        {
            mirrorPageSyncingViewModel mView = (mirrorPageSyncingViewModel)this.DataContext;
            // Stopped in Page_Unloaded, so the timer runs only while the page is displayed.
            mView.activateProgressTimer();

            // For example, with strDetailStatus "12" the text is the label followed by " : 12".
            mView.TxtSyncDetail = SyvoTra.Properties.Resources.more_itemstobesynced + " : "+ strDetailStatus;   
        }

        void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            mirrorPageSyncingViewModel mView = (mirrorPageSyncingViewModel)this.DataContext;
            mView.deactivateProgressTimer();
        }
              
        private void stopMirror_Click(object sender, RoutedEventArgs e)
        {
            string title = SyvoTra.Properties.Resources.more_stopmirroring;
            string description = SyvoTra.Properties.Resources.more_breakmirror_des;
            string btnText = SyvoTra.Properties.Resources.more_cancelmirror;
            // Only an explicit false cancels; true or null continues to the failed page.
            bool? result = new messageDialog(title, description, btnText, "", true)
            {
                Owner = Application.Current.MainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
            }.ShowDialog();
            if (result == false)
                return;

            navMirrorPage4Failed();
        }

        private void sp_detailOfTarget_MouseButtonDown(object sender, MouseButtonEventArgs e)
        {
            mirrorPageSyncingViewModel mView = (mirrorPageSyncingViewModel)this.DataContext;
            // Showing the target details is left to the view model.
            mView.preeInfo();
        }

        #region navigation
        private void navMirrorPage4Failed()
        {

            Dispatcher.BeginInvoke(new Action(() =>
            {
                // A new failed page is created each time, and its Loaded asks its view model to
                // update the mirror status.
                mirrorPage4Failed p = new mirrorPage4Failed();
                NavigationService.Navigate(p);
            }));
        }

        private void navMirrorPage5()
        {            
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // The page may already be gone from its frame when the queued action runs; in that
                // case navigation is skipped.
                if (NavigationService != null) { 
                    // Passes null, so the completed page's details come from its view model's
                    // mirror properties.
                    mirrorPage5 p = new mirrorPage5(null);                   
                    NavigationService.Navigate(p);
                }
            }));
        }
        #endregion

        private void prevPage_click(object sender, RoutedEventArgs e)
        {
            // Queued like the other navigation, returning to the shared preferences page.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                Page p = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.PREFERENCES);
                NavigationService.Navigate(p);
            }));
        }


    }
}
