using System;
using System.Windows;
using System.Windows.Controls;
using SyvoTra.Module.IPCamMgr;
using SyvoTra.View.dialog;
using SyvoTra.ViewModel;

namespace SyvoTra.View.IPCamPage
{
    /// <summary>
    /// Settings of the active camera: what the view model shows, and the way to rename it, set its
    /// quality and recording duration (pages that share this page's view model), sign in to it
    /// again and remove it.
    /// </summary>
    public partial class IPCamSettingPage : Page
    {
        IPCamSettingPageViewModel vm;

        public IPCamSettingPage()
        {
            InitializeComponent();
            vm = new IPCamSettingPageViewModel();
            this.DataContext = vm;
            vm.removeIPCamEventHandler += removeIPCamHandler;
        }

        private void pageRoot_Loaded(object sender, RoutedEventArgs e)
        {
            vm.refreshSettingsInfo();
        }

        private void renameBtn_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.Navigate(pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.IPCAM_RENAME));
        }

        private void qualityBtn_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.Navigate(pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.IPCAM_Quality));
        }

        private void durationBtn_Click(object sender, RoutedEventArgs e)
        {
            IPCamDurationSettingPage nextPage = (IPCamDurationSettingPage)pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.IPCAM_DURATIONSETTING);
            nextPage.isAddStep = false;
            NavigationService.Navigate(nextPage);
        }

        private void reAuthBtn_Click(object sender, RoutedEventArgs e)
        {
            ipCamReAuthDialog authDialog = new ipCamReAuthDialog();
            authDialog.Owner = Application.Current.MainWindow;
            authDialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            if (authDialog.ShowDialog() == true)
            {
                vm.ReAuth(authDialog.strEmail, authDialog.strPassword);
            }
        }

        private void removeBtn_Click(object sender, RoutedEventArgs e)
        {
            messageDialog confirmDialog = new messageDialog(Properties.Resources.com_warning, Properties.Resources.more_areyousure, true);
            confirmDialog.Owner = Application.Current.MainWindow;
            confirmDialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            if (confirmDialog.ShowDialog() == true)
            {
                vm.removeCam();
            }
        }

        /// <summary>
        /// Raised on the reply's thread. The camera is gone: so is the page showing it, and the list
        /// opens, read again.
        /// </summary>
        private void removeIPCamHandler()
        {
            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
            {
                IPCamManager.Instance.clearActiveCamDevice();
                pageManager.Instance.removePage(pageManager.PAGE_TYPE.IPCAM_CONTAINER);
                NavigationService.Navigate(pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.IPCAM_CAMLIST));
            }));
        }

        private void prevBtn_Click(object sender, RoutedEventArgs e)
        {
            if (NavigationService.CanGoBack)
                NavigationService.GoBack();
        }
    }
}
