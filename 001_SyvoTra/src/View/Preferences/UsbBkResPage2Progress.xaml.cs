/*
 * Shows a running USB backup or restore, and moves to the failure or done page when its view model
 * reports the outcome. The constructor stores the backup/restore flag, takes
 * usbBkResPage2ProgressViewModel from DataContext, subscribes its two navigation events and shows
 * the matching caption. Page_Loaded seeds the view model with the strProgress carried from the
 * previous page and starts its progress timer. Page_Unloaded marks the task as running in the
 * background and resets strProgress. Both navigation handlers pass UsbName on to the page they
 * create.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Resources;

using WF = System.Windows.Forms;
using SyvoTra.ViewModel;
using System.Windows.Threading;

using SyvoTra.Model;

using SyvoTra.Module.Dialog;
using SyvoTra.Properties;
using System.ComponentModel;

namespace SyvoTra.View.Preferences
{
    /// <summary>
    /// usbBkResPage2Progress.xaml 的互動邏輯
    /// </summary>
    public partial class usbBkResPage2Progress : System.Windows.Controls.Page, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Set by the page that navigates here and read once in Page_Loaded.
        /// </summary>
        public string strProgress = "0"; // cross page para
        private bool isBkProgress = true;

        /// <summary>
        /// Assigned only in initialize. Page_Loaded and Page_Unloaded use it without a check, so
        /// DataContext must hold the view model once InitializeComponent has run.
        /// </summary>
        private usbBkResPage2ProgressViewModel vm;

        public usbBkResPage2Progress(bool progressingTask)
        {
            // Set first because initializeUI reads it.
            this.isBkProgress = progressingTask;
            InitializeComponent();
            initialize();
            initializeUI();
        }

        private void initialize()
        {
            if (this.DataContext != null)
            {
                vm = (usbBkResPage2ProgressViewModel)this.DataContext;
                if (vm != null)
                {
                    vm.navUsbBkRes2FailedEventHandler += new usbBkResPage2ProgressViewModel.navUsbBkRes2FailedHandler(navUsbBkRes2FailedPage);
                    vm.navUsbBkRes3EventHandler += new usbBkResPage2ProgressViewModel.navUsbBkRes3Handler(navUsbBkRes3Page);
                }
            }
        }

        private void initializeUI()
        {
            if (isBkProgress)
            {
                txtBackup.Visibility = Visibility.Visible;
                txtRestore.Visibility = Visibility.Collapsed;
            }
            else
            {
                txtBackup.Visibility = Visibility.Collapsed;
                txtRestore.Visibility = Visibility.Visible;
            }
        }


        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Cleared while the page is shown; Page_Unloaded sets it back when the page leaves.
            vm.taskInBackground = false;
            vm.TaskProgress = strProgress; // backup cross page
            vm.activateProgressTimer();

        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            vm.taskInBackground = true;
            strProgress = "0"; // restore
        }

        private void navUsbBkRes2FailedPage()
        {
            // Runs on the UI thread through BeginInvoke. When the page has no NavigationService
            // the request is only logged and no page opens.
            Dispatcher.BeginInvoke((Action)delegate ()
            {
                Console.WriteLine("[DEBUG] navUsbBkRes2FailedPage...");
                if (this.NavigationService != null)
                {
                    if (isBkProgress)
                    {
                        var destPage = new usbBkResPage2Failed(true);
                        destPage.UsbName = this._usbName;
                        this.NavigationService.Navigate(destPage);
                    }
                    else
                    {
                        var destPage = new usbBkResPage2Failed(false);
                        destPage.UsbName = this._usbName;
                        this.NavigationService.Navigate(destPage);
                    }
                }
                else
                {
                    Console.WriteLine("[Error][usbBkResPage2Progress.navUsbBkRes2FailedPage] NavigationService is null!!");
                }
            });
        }

        private void navUsbBkRes3Page()
        {
            Dispatcher.BeginInvoke((Action)delegate ()
            {
                Console.WriteLine("[DEBUG] navUsbBkRes3Page...");
                if (this.NavigationService != null)
                {
                    if (isBkProgress)
                    {
                        // Forwards the view model's isRestore as the second argument, where
                        // usbBkResPage1 passes false.
                        var destPage = new usbBkResPage3(true, vm.isRestore);
                        destPage.UsbName = this._usbName;
                        this.NavigationService.Navigate(destPage);
                    }
                    else
                    {
                        var destPage = new usbBkResPage3(false, vm.isRestore);
                        destPage.UsbName = this._usbName;
                        this.NavigationService.Navigate(destPage);
                    }
                }
                else
                {
                    Console.WriteLine("[Error][usbBkResPage2Progress.navUsbBkRes3Page] NavigationService is null!!");
                }
            });
        }

        #region public properties

        string _usbName = string.Empty;
        /// <summary>
        /// Raises PropertyChanged; the value is copied onto the failure or done page this page
        /// opens.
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
