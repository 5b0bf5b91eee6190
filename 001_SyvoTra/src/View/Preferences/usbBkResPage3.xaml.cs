using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace SyvoTra.View.Preferences
{
    /// <summary>
    /// usbBkResPage3.xaml 的互動邏輯: the USB backup or restore has finished.
    /// </summary>
    public partial class usbBkResPage3 : System.Windows.Controls.Page, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// isBackup shows the backup text, otherwise the restore text; isRestore is true when the
        /// finished job was a restore, which also shows the restore text.
        /// </summary>
        public usbBkResPage3(bool isBackup, bool isRestore)
        {
            InitializeComponent();
            if (isBackup && !isRestore)
            {
                txtBackupDone.Visibility = Visibility.Visible;
                txtRestoreDone.Visibility = Visibility.Collapsed;
            }
            else
            {
                txtBackupDone.Visibility = Visibility.Collapsed;
                txtRestoreDone.Visibility = Visibility.Visible;
            }
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            Page page = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.PREFERENCES);
            this.NavigationService.Navigate(page);
        }

        #region public properties

        string _usbName = string.Empty;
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
