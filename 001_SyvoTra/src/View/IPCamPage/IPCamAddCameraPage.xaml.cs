using System.Windows;
using System.Windows.Controls;
using SyvoTra.Model;
using SyvoTra.Module.IPCamMgr;
using SyvoTra.ViewModel.IPCamPage;

namespace SyvoTra.View.IPCamPage
{
    /// <summary>
    /// First step of adding a camera: the cameras the box finds that are not added yet. The chosen
    /// one becomes IPCamManager's activeUnbindedCam, which the account step adds.
    /// </summary>
    public partial class IPCamAddCameraPage : Page
    {
        IPCamAddCameraPageViewModel vm;

        public IPCamAddCameraPage()
        {
            InitializeComponent();
            vm = (IPCamAddCameraPageViewModel)this.DataContext;
        }

        private void pageRoot_Loaded(object sender, RoutedEventArgs e)
        {
            IPCamManager.Instance.activeUnbindedCam = null;
            vm.nextBtnEnable = false;
            // The active box may have changed since the last visit.
            vm.RaisePropertyChanged("visManualFindBtn");
            vm.getUnbindedDevices();
        }

        private void lvDevice_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            IPCamManager.Instance.activeUnbindedCam = lvDevice.SelectedItem as IPCamDeviceItem;
            vm.nextBtnEnable = IPCamManager.Instance.activeUnbindedCam != null;
        }

        private void searchBtn_Click(object sender, RoutedEventArgs e)
        {
            vm.getUnbindedDevices();
        }

        private void nextBtn_Click(object sender, RoutedEventArgs e)
        {
            if (IPCamManager.Instance.activeUnbindedCam == null)
                return;
            NavigationService.Navigate(pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.IPCAM_AUTH));
        }

        private void manualBtn_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.Navigate(pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.IPCAM_MANUALADDCAM));
        }

        private void prevBtn_Click(object sender, RoutedEventArgs e)
        {
            if (NavigationService.CanGoBack)
                NavigationService.GoBack();
        }
    }
}
