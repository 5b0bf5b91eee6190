using System.Windows;
using System.Windows.Controls;
using SyvoTra.Module.IPCamMgr;

namespace SyvoTra.View.IPCamPage
{
    /// <summary>
    /// The cameras added to the active box (reached from the preferences). A camera chosen here
    /// becomes the active one and its settings open; "add" starts the add-camera steps.
    /// </summary>
    public partial class IPCamListPage : Page
    {
        public IPCamListPage()
        {
            InitializeComponent();
        }

        private void pageRoot_Loaded(object sender, RoutedEventArgs e)
        {
            // The manager swaps in a new list when the box answers, and says so on the UI thread.
            IPCamManager.Instance.updateMainPageEventHandler += camListUpdatedHandler;
            lvCam.ItemsSource = IPCamManager.Instance.IPCamList;
            IPCamManager.Instance.refreshAddedCamList();
        }

        private void pageRoot_Unloaded(object sender, RoutedEventArgs e)
        {
            IPCamManager.Instance.updateMainPageEventHandler -= camListUpdatedHandler;
        }

        private void camListUpdatedHandler()
        {
            lvCam.ItemsSource = IPCamManager.Instance.IPCamList;
        }

        private void lvCam_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            int index = lvCam.SelectedIndex;
            if (index < 0)
                return;

            // The row is unselected again, so the same camera can be chosen on the next visit.
            lvCam.UnselectAll();
            IPCamManager.Instance.setActiveCamDevice(index);
            NavigationService.Navigate(pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.IPCAM_SETTION));
        }

        private void addBtn_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.Navigate(pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.IPCAM_ADDCAM));
        }

        private void prevBtn_Click(object sender, RoutedEventArgs e)
        {
            if (NavigationService.CanGoBack)
                NavigationService.GoBack();
        }
    }
}
