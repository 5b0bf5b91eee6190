/*
 * Code-behind for the page shown after a mirror fails or is stopped. On load it asks the view
 * model to update the mirror status. The restart button shows a notice and then asks the view
 * model to stop the mirror. mirrorBrokenState records whether that stop came from the restart
 * button, and the view model's break-done event returns to the first mirror page only in that
 * case. Other handlers refresh the main page's server info or go back to the preferences page.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Input;
using System.Net.NetworkInformation;
using System.Windows.Media.Animation;
using SyvoTra.Model;
using SyvoTra.Helpers;
using SyvoTra.Helpers.customControl;
using SyvoTra.ViewModel;
using SyvoTra.View.dialog;
using SyvoTra.Properties;

namespace SyvoTra.View.Preferences
{
    public partial class mirrorPage4Failed : Page
    {
        /// <summary>
        /// Set to 0 on each Loaded and to 1 once restart_Click starts a stop; breakMirrorDonePage
        /// acts only on 1, so a break-done event with no restart since the last load is ignored.
        /// </summary>
        int mirrorBrokenState;
        public mirrorPage4Failed()
        {
            InitializeComponent();
            initialize();
        }

        private void initialize()
        {
            // If DataContext is null no handlers are attached, and the break-done event never
            // navigates.
            if (this.DataContext != null)
            {
                mirrorPage4FailedViewModel mView = (mirrorPage4FailedViewModel)this.DataContext;
                if (mView != null)
                {
                    mView.breakMirrorDoneEventHandler += new mirrorPage4FailedViewModel.breakMirrorDoneHandler(breakMirrorDonePage);
                    mView.refreshDeviceListEventHandler += new mirrorPage4FailedViewModel.refreshDeviceListHandler(refreshDeviceList);
                }
            }
        }

        void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Reset on every load so a 1 left over from an earlier visit does not trigger
            // navigation.
            mirrorBrokenState = 0;           
            mirrorPage4FailedViewModel mView = (mirrorPage4FailedViewModel)this.DataContext;
            mView.changeMirrorStatus();
        }

        void Page_Unloaded(object sender, RoutedEventArgs e)
        {

        }
        
        private void prevPage_click(object sender, RoutedEventArgs e)
        {
            navPrefEntryPage();
        }
       
        private void restart_Click(object sender, RoutedEventArgs e)
        {
            // agreeResetDialog returns true once the notice closes, so the stop follows every
            // notice.
            if (!agreeResetDialog())
                return;

            Console.WriteLine("[DEBUG] break mirror from restart_Click");
            // Set before performStopMirror so the break-done event sees 1 even if the view model
            // raises it during the call.
            mirrorBrokenState = 1;
            mirrorPage4FailedViewModel mView = (mirrorPage4FailedViewModel)this.DataContext;         
            mView.performStopMirror();
        }

        private void sp_whatisApolloReset_MouseEnter(object sender, MouseEventArgs e)
        {
            // Closing an already open popup first makes the next assignment a real change, so the
            // popup opens again.
            if (popupWhatisApolloReset.IsOpen == true)
            {
                popupWhatisApolloReset.IsOpen = false;
            }
            popupWhatisApolloReset.IsOpen = true;
        }

        private bool agreeResetDialog()
        {
            string title = SyvoTra.Properties.Resources.com_notice;
            string description = SyvoTra.Properties.Resources.more_mirrorfail_goreset;
            new messageDialog(title, description, false)
            {
                Owner = Application.Current.MainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
            }.ShowDialog();

            return true;
        }

        private void refreshDeviceList()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                
                //refresh device page
                Page p = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.MAINPAGE);
                // The is test skips the update when the registered main page is not a mainPage2.
                if (p is mainPage2) { 
                    ((mainPage2)p).UpdateServerInfo();
                }
            }));
        }

        private void navPrefEntryPage()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                Page p = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.PREFERENCES);
                // Navigates to the shared preferences page instance held by pageManager rather
                // than creating a new page.
                NavigationService.Navigate(p);
            }));
        }

        private void breakMirrorDonePage()
        {           
            // With state 0, break-done events leave the page where it is.
            if (mirrorBrokenState == 1)
            {
                //go to mirror page 1
                Console.WriteLine("navi to mirror page 1");
                Dispatcher.BeginInvoke(new Action(() => {
                    Page p = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.PERF_MIRROR);
                    NavigationService.Navigate(p);
                }));
            }
        }
    }
}
