using System.Windows;
using System.Windows.Controls;
using SyvoTra.ViewModel;

namespace SyvoTra.View.IPCamPage
{
    /// <summary>
    /// Renames the active camera through the settings page's view model, which shows the new name
    /// once the box has taken it.
    /// </summary>
    public partial class IPCamRenamePage : Page
    {
        IPCamSettingPageViewModel vm;

        public IPCamRenamePage()
        {
            InitializeComponent();
            vm = (IPCamSettingPageViewModel)pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.IPCAM_SETTION).DataContext;
        }

        private void pageRoot_Loaded(object sender, RoutedEventArgs e)
        {
            vm.refreshSettingsInfo();
            txtName.Text = vm.IPCamName;
        }

        private void okBtn_Click(object sender, RoutedEventArgs e)
        {
            string newName = txtName.Text.Trim();
            if (newName == "")
                return;
            if (newName != vm.IPCamName)
                vm.setCamName(newName);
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
