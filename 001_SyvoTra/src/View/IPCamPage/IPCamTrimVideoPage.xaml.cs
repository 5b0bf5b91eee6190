using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using CommonClass;
using SyvoTra.Module.IPCamMgr;
using SyvoTra.ViewModel.IPCamPage;

namespace SyvoTra.View.IPCamPage
{
    /// <summary>
    /// The recordings of the day the history shows, each by its time on the box's clock; the ones
    /// chosen are saved to a folder of the box or shared by a link.
    /// </summary>
    public partial class IPCamTrimVideoPage : Page
    {
        public IPCamTrimVideoPage()
        {
            InitializeComponent();
        }

        private void pageRoot_Loaded(object sender, RoutedEventArgs e)
        {
            lbRecord.Items.Clear();
            IPCamHistoryPageViewModel historyVM = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.IPCAM_HISTORY).DataContext as IPCamHistoryPageViewModel;
            if (historyVM == null || IPCamManager.Instance.activeCam == null)
                return;

            int timeOffset = IPCamManager.Instance.activeCam.timeOffset;
            foreach (RegularLinkItem item in historyVM.CurrentPlayLinkItemList)
            {
                DateTime startTime = TimeStamp.UnixTimeStampUTC_DataTime(item.STime, false).AddSeconds(timeOffset);
                DateTime endTime = TimeStamp.UnixTimeStampUTC_DataTime(item.Etime, false).AddSeconds(timeOffset);
                ListBoxItem row = new ListBoxItem();
                row.Content = startTime.ToString("yyyy/MM/dd HH:mm:ss") + " - " + endTime.ToString("HH:mm:ss");
                row.Tag = item.LinkID;
                lbRecord.Items.Add(row);
            }
        }

        private List<string> selectedLinkIds()
        {
            List<string> ids = new List<string>();
            foreach (ListBoxItem row in lbRecord.SelectedItems)
                ids.Add((string)row.Tag);
            return ids;
        }

        private void lbRecord_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            saveBtn.IsEnabled = lbRecord.SelectedItems.Count > 0;
            shareBtn.IsEnabled = lbRecord.SelectedItems.Count > 0;
        }

        private void saveBtn_Click(object sender, RoutedEventArgs e)
        {
            IPCamClipHelper.saveItems(selectedLinkIds());
        }

        private void shareBtn_Click(object sender, RoutedEventArgs e)
        {
            IPCamClipHelper.shareItems(selectedLinkIds());
        }

        private void prevBtn_Click(object sender, RoutedEventArgs e)
        {
            if (NavigationService.CanGoBack)
                NavigationService.GoBack();
        }
    }
}
