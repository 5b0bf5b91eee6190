using System.Windows;
using System.Windows.Controls;
using SyvoTra.Module.IPCamMgr;
using SyvoTra.ViewModel;
using SyvoTra.ViewModel.IPCamPage;

namespace SyvoTra.View.IPCamPage
{
    /// <summary>
    /// The active camera's view, opened from the camera in the side bar (mainPage2): the day brief,
    /// the history or the live tab in its own frame (pages pageManager keeps), the moves between
    /// the day brief and the history at a moment, and the ways to the camera's settings and to the
    /// save/share of its recordings.
    /// </summary>
    public partial class IPCamContainerPage : Page
    {
        private pageManager.PAGE_TYPE currentType = pageManager.PAGE_TYPE.IPCAM_DAYBRIEF;

        public IPCamContainerPage()
        {
            InitializeComponent();
        }

        private IPCamDayBriefPage dayBriefPage
        {
            get { return (IPCamDayBriefPage)pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.IPCAM_DAYBRIEF); }
        }

        private IPCamHistoryPage historyPage
        {
            get { return (IPCamHistoryPage)pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.IPCAM_HISTORY); }
        }

        /// <summary>
        /// The handlers are held only while this page is shown: mainPage2 makes a new container
        /// when it reloads the camera view, and the old one must not act any more.
        /// </summary>
        private void pageRoot_Loaded(object sender, RoutedEventArgs e)
        {
            txtCamName.Text = IPCamManager.Instance.activeCam == null ? "" : IPCamManager.Instance.activeCam.Name;

            ((IPCamDayBriefPageViewModel)dayBriefPage.DataContext).mappingToHistoryHandler += mappingToHistoryHandler;
            ((IPCamHistoryPageViewModel)historyPage.DataContext).mappingToDayBriefHandler += mappingToDayBriefHandler;
            if (mainPageViewModel.instance != null)
                mainPageViewModel.instance.fullScreenHandler += fullScreenHandler;

            showPage(currentType);
        }

        /// <summary>
        /// The frame lets go of its page, which the next container shows.
        /// </summary>
        private void pageRoot_Unloaded(object sender, RoutedEventArgs e)
        {
            ((IPCamDayBriefPageViewModel)dayBriefPage.DataContext).mappingToHistoryHandler -= mappingToHistoryHandler;
            ((IPCamHistoryPageViewModel)historyPage.DataContext).mappingToDayBriefHandler -= mappingToDayBriefHandler;
            if (mainPageViewModel.instance != null)
                mainPageViewModel.instance.fullScreenHandler -= fullScreenHandler;

            camFrame.Content = null;
        }

        /// <summary>
        /// Save and share belong to the day brief's clip; trim to the history's day.
        /// </summary>
        private void showPage(pageManager.PAGE_TYPE type)
        {
            currentType = type;
            saveBtn.Visibility = type == pageManager.PAGE_TYPE.IPCAM_DAYBRIEF ? Visibility.Visible : Visibility.Collapsed;
            shareBtn.Visibility = type == pageManager.PAGE_TYPE.IPCAM_DAYBRIEF ? Visibility.Visible : Visibility.Collapsed;
            trimBtn.Visibility = type == pageManager.PAGE_TYPE.IPCAM_HISTORY ? Visibility.Visible : Visibility.Collapsed;
            camFrame.Navigate(pageManager.Instance.getPageByType(type));
        }

        private void mappingToHistoryHandler(QuickViewMappingItem item)
        {
            historyPage.setMappingInfo(item);
            showPage(pageManager.PAGE_TYPE.IPCAM_HISTORY);
        }

        private void mappingToDayBriefHandler(RegularLinkItem item)
        {
            dayBriefPage.setMappingInfo(item);
            showPage(pageManager.PAGE_TYPE.IPCAM_DAYBRIEF);
        }

        private void fullScreenHandler(bool full)
        {
            toolBar.Visibility = full ? Visibility.Collapsed : Visibility.Visible;
        }

        private void dayBriefBtn_Click(object sender, RoutedEventArgs e)
        {
            showPage(pageManager.PAGE_TYPE.IPCAM_DAYBRIEF);
        }

        private void historyBtn_Click(object sender, RoutedEventArgs e)
        {
            showPage(pageManager.PAGE_TYPE.IPCAM_HISTORY);
        }

        private void liveBtn_Click(object sender, RoutedEventArgs e)
        {
            showPage(pageManager.PAGE_TYPE.IPCAM_LIVEVIEW);
        }

        private void saveBtn_Click(object sender, RoutedEventArgs e)
        {
            dayBriefPage.saveCurrentDayItem();
        }

        private void shareBtn_Click(object sender, RoutedEventArgs e)
        {
            dayBriefPage.shareCurrentDayItem();
        }

        private void trimBtn_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.Navigate(pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.IPCAM_TRIM));
        }

        private void settingBtn_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.Navigate(pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.IPCAM_SETTION));
        }
    }
}
