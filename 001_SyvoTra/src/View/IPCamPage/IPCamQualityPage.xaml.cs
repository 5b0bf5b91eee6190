using System.Windows;
using System.Windows.Controls;
using SyvoTra.Module.IPCamMgr;
using SyvoTra.ViewModel;

namespace SyvoTra.View.IPCamPage
{
    /// <summary>
    /// Sets the active camera's recording quality, HD (2) or LD (1), through the settings page's
    /// view model.
    /// </summary>
    public partial class IPCamQualityPage : Page
    {
        private const int QUALITY_HD = 2;
        private const int QUALITY_LD = 1;
        IPCamSettingPageViewModel vm;

        public IPCamQualityPage()
        {
            InitializeComponent();
            vm = (IPCamSettingPageViewModel)pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.IPCAM_SETTION).DataContext;
            this.DataContext = vm;
        }

        private void pageRoot_Loaded(object sender, RoutedEventArgs e)
        {
            vm.refreshSettingsInfo();
            bool isHD = IPCamManager.Instance.activeCam != null && IPCamManager.Instance.activeCam.recordQuality == QUALITY_HD;
            hdRadio.IsChecked = isHD;
            ldRadio.IsChecked = !isHD;
        }

        private void okBtn_Click(object sender, RoutedEventArgs e)
        {
            int quality = hdRadio.IsChecked == true ? QUALITY_HD : QUALITY_LD;
            if (IPCamManager.Instance.activeCam != null && IPCamManager.Instance.activeCam.recordQuality != quality)
                vm.setQuality(quality);
            if (NavigationService.CanGoBack)
                NavigationService.GoBack();
        }

        private void prevBtn_Click(object sender, RoutedEventArgs e)
        {
            if (NavigationService.CanGoBack)
                NavigationService.GoBack();
        }
    }
}
