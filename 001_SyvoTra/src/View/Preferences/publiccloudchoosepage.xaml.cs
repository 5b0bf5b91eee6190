/*
 * Lets the user pick Google Drive or Dropbox and opens a new publicCloudAccountPage for that cloud
 * type. Each click builds a fresh page, so its constructor runs again, including the CefSharp
 * setup.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using SyvoTra.Helpers;
using SyvoTra.Model;

namespace SyvoTra.View.Preferences
{
    /// <summary>
    /// publicCloudChoosePage.xaml 的互動邏輯
    /// </summary>
    public partial class publicCloudChoosePage : Page
    {

        public publicCloudChoosePage()
        {
            InitializeComponent();
        }

        private void prevBtn_Click(object sender, RoutedEventArgs e)
        {
            // Back does nothing when the navigation journal has no earlier entry.
            if (this.NavigationService.CanGoBack) this.NavigationService.GoBack();
        }

        private void googleDriveBtn_Click(object sender, RoutedEventArgs e)
        {
            publicCloudAccountPage page = new publicCloudAccountPage(Module.PublicCloudMgr.CloudType.GoogleDrive);
            NavigationService.Navigate(page);
        }

        private void dropBoxBtn_Click(object sender, RoutedEventArgs e)
        {
            publicCloudAccountPage page = new publicCloudAccountPage(Module.PublicCloudMgr.CloudType.DropBox);
            NavigationService.Navigate(page);
        }

    }
}
