using System.Windows;
using System.Windows.Controls;
using SyvoTra.ViewModel;

namespace SyvoTra.View.IPCamPage
{
    /// <summary>
    /// How many days of the active camera's recordings the box keeps, within what its free space
    /// allows, through the settings page's view model. Reached from the settings, or as the last
    /// step of adding a camera (isAddStep), which ends at the camera list.
    /// </summary>
    public partial class IPCamDurationSettingPage : Page
    {
        IPCamSettingPageViewModel vm;

        public bool isAddStep { get; set; }

        public IPCamDurationSettingPage()
        {
            InitializeComponent();
            vm = (IPCamSettingPageViewModel)pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.IPCAM_SETTION).DataContext;
            this.DataContext = vm;
        }

        private void pageRoot_Loaded(object sender, RoutedEventArgs e)
        {
            vm.refreshSettingsInfo();
        }

        private void okBtn_Click(object sender, RoutedEventArgs e)
        {
            vm.setDuration();
            done();
        }

        private void prevBtn_Click(object sender, RoutedEventArgs e)
        {
            done();
        }

        private void done()
        {
            if (isAddStep)
            {
                isAddStep = false;
                NavigationService.Navigate(pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.IPCAM_CAMLIST));
            }
            else if (NavigationService.CanGoBack)
            {
                NavigationService.GoBack();
            }
        }
    }
}
