/*
 * Code-behind for the page shown once mirroring is complete. It passes the device info to its view
 * model, wires the view model's first-page and refresh events, and on load updates the mirror
 * status and peer details. Breaking the mirror is confirmed by dialog and then run by the view
 * model, which later raises the event that returns to the first mirror page. The target details
 * dialog is filled from the view model's mirror properties, and navigation handlers are queued
 * through the page's dispatcher.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Input;
using SyvoTra.ViewModel;
using SyvoTra.View.dialog;
using SyvoTra.Properties;

namespace SyvoTra.View.Preferences
{
    public partial class mirrorPage5 : Page
    {
        /// <summary>
        /// mirrorDevInfo can be null, as it is when coming from the syncing page; here it is only
        /// stored as the view model's unclaimFCInfo.
        /// </summary>
        public mirrorPage5(CommonClass.FCInfo mirrorDevInfo)
        {
            InitializeComponent();
            initialize(mirrorDevInfo);
        }

        private void initialize(CommonClass.FCInfo mDevInfo)
        {
            // With no DataContext the info is dropped and no view model events reach this page.
            if (this.DataContext != null)
            {
                mirrorPage5ViewModel mView = (mirrorPage5ViewModel)this.DataContext;
                if (mView != null)
                {
                    mView.unclaimFCInfo = mDevInfo;
                    mView.navMirrorPage0EventHandler += new mirrorPage5ViewModel.navMirrorPage0Handler(navMirrorFirstPage);
                    mView.refreshDeviceListEventHandler +=new mirrorPage5ViewModel.refreshDeviceListHandler(refreshDeviceList);
                }
            }
        }

        void Page_Loaded(object sender, RoutedEventArgs e)
        {
            mirrorPage5ViewModel mView = (mirrorPage5ViewModel)this.DataContext;

            // Both updates run on every Loaded, including each return to this page.
            mView.changeMirrorStatus();
            mView.updateMirrorPeerInfo();
        }

        private void sp_StopMirrorInfo_MouseEnter(object sender, MouseEventArgs e)
        {
            if (popupStopMirrorInfo.IsOpen == true)
            {
                popupStopMirrorInfo.IsOpen = false;
            }
            popupStopMirrorInfo.IsOpen = true;
        }

        private void sp_StopMirrorInfo_MouseLeave(object sender, MouseEventArgs e)
        {
        }

        private void prevPage_click(object sender, RoutedEventArgs e)
        {
            navPrefEntryPage();
        }

        private void breakMirror_Click(object sender, RoutedEventArgs e)
        {
            // 結束鏡射命令
            string title = SyvoTra.Properties.Resources.more_stopmirroring;
            string description = SyvoTra.Properties.Resources.more_breakmirror_des;
            string btnText = SyvoTra.Properties.Resources.more_stopmirror;
            // Same confirmation as stopping during progress, but with the stop button text; only
            // an explicit false cancels.
            bool? result = new messageDialog(title, description, btnText, "", true)
            {
                Owner = Application.Current.MainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
            }.ShowDialog();

            if (result == false)
                return;
            
            mirrorPage5ViewModel mView = (mirrorPage5ViewModel)this.DataContext;
            // Navigation does not happen here; it follows when the view model raises its
            // first-page event.
            mView.performBreakMirror();
        }

        private void next_Click(object sender, RoutedEventArgs e) {
        }

        private void sp_detailOfTarget_MouseButtonDown(object sender, MouseButtonEventArgs e)
        {
            mirrorPage5ViewModel mView = (mirrorPage5ViewModel)this.DataContext;

            // All four values are read from the view model at click time, so they show whatever
            // updateMirrorPeerInfo last set.
            deviceInfoDialog deviceInfoDlg = new deviceInfoDialog(mView.MirrorAliasName, mView.MirrorSerialNo, mView.MirrorConnStatus, mView.MirrorFWVersion)
            {
                Owner = Application.Current.MainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
            };

            deviceInfoDlg.ShowDialog();
        }
               
        private void refreshDeviceList()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Skips the refresh when the page is no longer hosted in a frame.
                if (NavigationService != null)
                {
                    // Direct cast, so the registered main page must be a mainPage2; this page
                    // refreshes server info rather than the device list.
                    mainPage2 page = (mainPage2)pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.MAINPAGE);
                    page.UpdateServerInfo();
                }
            }));
        }

        private void navPrefEntryPage()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                Page p = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.PREFERENCES); 
                NavigationService.Navigate(p);
            }));
        }

        private void navMirrorFirstPage()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Reuses the pageManager instance of the first mirror page.
                Page p = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.PERF_MIRROR); 
                NavigationService.Navigate(p);
            }));
        }
    }
}
