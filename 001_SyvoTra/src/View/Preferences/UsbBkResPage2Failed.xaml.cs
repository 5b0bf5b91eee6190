/*
 * Shows the failure screen for a USB backup or restore, picked by the constructor flag, and offers
 * a retry. The flag decides whether the backup or the restore failure texts are visible. Retry
 * goes back to the PERF_BKRES1 page from pageManager and hands it this page's UsbName.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Resources;

using SyvoTra.ViewModel;
using System.Windows.Threading;

using SyvoTra.Model;

using SyvoTra.Module.Dialog;
using SyvoTra.Properties;
using System.ComponentModel;

namespace SyvoTra.View.Preferences
{
    /// <summary>
    /// usbBkResPage2Failed.xaml 的互動邏輯
    /// </summary>
    public partial class usbBkResPage2Failed : System.Windows.Controls.Page, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// True for backup, false for restore; taken from the constructor argument.
        /// </summary>
        private bool isBkProgress = true;

        public usbBkResPage2Failed(bool progressingTask)
        {
            // Set before initializeUI, which reads it to choose the visible texts.
            this.isBkProgress = progressingTask;
            InitializeComponent();
            initializeUI();
        }

        private void initializeUI()
        {
            if (isBkProgress)
            {
                txtBackupFail.Visibility = Visibility.Visible;
                desBackupFail.Visibility = Visibility.Visible;

                txtRestoreFail.Visibility = Visibility.Collapsed;
                desRestoreFail.Visibility = Visibility.Collapsed;
            }
            else
            {
                txtBackupFail.Visibility = Visibility.Collapsed;
                desBackupFail.Visibility = Visibility.Collapsed;

                txtRestoreFail.Visibility = Visibility.Visible;
                desRestoreFail.Visibility = Visibility.Visible;
            }
        }


        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void retryUsbBkRes_Click(object sender, RoutedEventArgs e)
        {
            // The next line casts this page to usbBkResPage1 to pass the USB name back, so
            // pageManager has to return that type for PERF_BKRES1.
            var destPage = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.PERF_BKRES1);

            (destPage as usbBkResPage1).UsbName = this._usbName;
            this.NavigationService.Navigate(destPage);
        }



        #region public properties

        string _usbName = string.Empty;
        /// <summary>
        /// Raises PropertyChanged so bindings refresh; the page that navigates here sets it.
        /// </summary>
        public string UsbName
        {
            set
            {
                _usbName = value;
                RaisePropertyChanged("UsbName");
            }
            get
            {
                return _usbName;
            }
        }
        #endregion
    }
}
