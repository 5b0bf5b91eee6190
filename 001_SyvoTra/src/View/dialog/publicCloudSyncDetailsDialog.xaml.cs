/*
 * Fills a details dialog from the current public cloud account when it is built: the window title
 * is copied from dialogTitle, the cloud name is picked by account type, and storage sizes and item
 * counts are shown. OK closes it with a true result.
 */
using System.Windows;
using SyvoTra.Module.PublicCloudMgr;
using SyvoTra.Helpers;

namespace SyvoTra.View.dialog
{
    /// <summary>
    /// publicCloudSyncDetailsDialog.xaml 的交互逻辑
    /// </summary>
    public partial class publicCloudSyncDetailsDialog : Window
    {
        public publicCloudSyncDetailsDialog()
        {
            InitializeComponent();

            // initialize reads named XAML elements, so it must run after InitializeComponent
            // creates them.
            initialize();
        }

        private void initialize()
        {
            Title = dialogTitle.Text;

            AccountItem ai = PublicCloudMgr.Instance.getCurrentAccount();
            // For any other cloud type, cloudTitle keeps its XAML text.
            if (ai.cloudType == CloudType.GoogleDrive)
            {
                cloudTitle.Text = SyvoTra.Properties.Resources.more_googledrive;
            }
            else if (ai.cloudType == CloudType.DropBox)
            {
                cloudTitle.Text = "Dropbox";
            }

            // Sizes are shown only when SyncedSize is non-empty; otherwise both storage fields
            // keep their XAML values.
            if (ai.SyncedSize != "")
            {
                string total = SyvoTra.Helpers.Utilities.convertByteUnit(SyvoTra.Helpers.Utilities.Convert2.ToDouble(ai.TotalSize));
                string synced = SyvoTra.Helpers.Utilities.convertByteUnit(SyvoTra.Helpers.Utilities.Convert2.ToDouble(ai.LocalSize));

                totalStorage_g.Text =  total;
                totalStorage_a.Text =  synced;
            }
            
            // Item counts are copied as text, only when TotalItems is non-empty.
            if (ai.TotalItems != "")
            {
                totalItems.Text = ai.TotalItems;
                syncedItems.Text = ai.LocalItemString;
            }


        }


        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a window opened with ShowDialog and returns true to the
            // caller.
            DialogResult = true;
            
        }
    }
}
