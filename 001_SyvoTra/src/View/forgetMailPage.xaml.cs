/*
 * Connects this page's view model events to page actions, so the view model can show or hide the
 * QR panel and send the user back. The constructor runs initialize once after InitializeComponent,
 * and initialize subscribes to the three events only when a DataContext is already set at that
 * point.
 */
using System;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using SyvoTra.ViewModel;

namespace SyvoTra.View
{
    /// <summary>
    /// Interaction logic for forgetMailPage.xaml
    /// </summary>
    public partial class forgetMailPage : Page
    {
        private bool bInit = false;
        public forgetMailPage()
        {
            this.InitializeComponent();

            if (!bInit) initialize();
        }

        private void initialize()
        {
            // The DataContext must be set while InitializeComponent runs; if it is null here, no
            // handlers are attached and this page never receives the view model's events.
            if (this.DataContext != null)
            {
                forgetPwdPageViewModel vm = (forgetPwdPageViewModel)this.DataContext;

                if (vm != null)
                {
                    vm.navBackEventHnadler += navBack;
                    vm.navShowNoticeEventHandler += navShowNotice;
                    vm.navConfirmEventHandler += navConfirm;
                }
            }

            bInit =true;
        }

        #region private method

        private void navShowNotice()
        {
            this.QRPage.Visibility = System.Windows.Visibility.Visible;
        }

        private void navConfirm()
        {
            this.QRPage.Visibility = System.Windows.Visibility.Collapsed;
        }

        private void navBack()
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Checking CanGoBack first avoids calling GoBack on an empty journal, where it
                // would throw.
                if(NavigationService.CanGoBack)
                    NavigationService.GoBack();
            }));
        }

        void Page_Loaded(object sender, RoutedEventArgs e)
        {
        }
        
        #endregion
    }
}
