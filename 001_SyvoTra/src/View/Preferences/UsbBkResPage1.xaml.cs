/*
 * Runs the first page of the USB backup and restore flow: the user picks backup or restore, the
 * page shows the matching panels, edits the daily backup schedule and starts the task through
 * usbBkResPage1ViewModel. The constructor subscribes the page to five navigation events of the
 * view model held in DataContext, and each handler later moves to another page on the UI thread.
 * Page_Loaded reads the active server's modelID into apolloGen, loads the usb_backup schedule and
 * picks a radio button from UsbPerm, so UsbPerm has to be set before the page loads. SelectedTask
 * (1 for backup, 2 for restore) is set by the radio handler and decides which confirmation the
 * start button shows and which result page the navigation handlers build. UsbName and strProgress
 * are copied onto each result page this page creates.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CommonClass;
using SyvoTra.ViewModel;

using SyvoTra.Helpers;
using SyvoTra.Module.Dialog;

using SyvoTra.Properties;
using System.Windows.Threading;
using SyvoTra.View.dialog;
using System.Reflection;
using Newtonsoft.Json;
using SyvoTra.Model;
using System.ComponentModel;
using System.Security.Policy;

namespace SyvoTra.View.Preferences
{
    /// <summary>
    /// usbBkResPage1.xaml 的互動邏輯
    /// </summary>
    public partial class usbBkResPage1 : System.Windows.Controls.Page, INotifyPropertyChanged
    {
        /// <summary>
        /// Raised by the UsbName setter so bindings on UsbName refresh.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Invokes PropertyChanged with the given name, and does nothing when no one has
        /// subscribed.
        /// </summary>
        private void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Server model generation, copied from the active server's modelID in Page_Loaded. It
        /// stays 2 when no active server exists at load, and the backup branch shows the Gen2
        /// panels only for 1 or 2.
        /// </summary>
        private int apolloGen = 2;
        /// <summary>
        /// Set by the caller before the page loads. Only the exact value "ro" makes Page_Loaded
        /// select restore and turn EnableBackup off. Any other value, including empty, selects
        /// backup.
        /// </summary>
        public string UsbPerm = string.Empty;
        /// <summary>
        /// Progress text handed to usbBkResPage2Progress when the view model asks to show progress.
        /// </summary>
        public string strProgress = "0";

        /// <summary>
        /// Holds the latest warning dialog; a new instance is made for each warning shown.
        /// </summary>
        private Module.Dialog.Dialog dialog;

        public usbBkResPage1()
        {
            InitializeComponent();
            // initialize reads DataContext, so it runs after InitializeComponent has loaded the
            // XAML.
            initialize();
        }

        /// <summary>
        /// Subscribes the five navigation handlers to the view model's events. If DataContext is
        /// null nothing is wired, and the view model can then never move this page.
        /// </summary>
        private void initialize()
        {
            if (this.DataContext != null)
            {
                usbBkResPage1ViewModel viewModel = (usbBkResPage1ViewModel)this.DataContext;
                if (viewModel != null)
                {

                    viewModel.navPrefEntryEventHandler += new usbBkResPage1ViewModel.navPrefEntryHandler(navPrefEntryPage);
                    viewModel.navUsbBkRes0EventHandler += new usbBkResPage1ViewModel.navUsbBkRes0Handler(navUsbBkRes0Page);
                    viewModel.navUsbBkRes2FailedEventHandler += new usbBkResPage1ViewModel.navUsbBkRes2FailedHandler(navUsbBkRes2FailedPage);
                    viewModel.navUsbBkRes2ProgressEventHandler += new usbBkResPage1ViewModel.navUsbBkRes2ProgressHandler(navUsbBkRes2ProgressPage);
                    viewModel.navUsbBkRes3EventHandler += new usbBkResPage1ViewModel.navUsbBkRes3Handler(navUsbBkRes3Page);
                }
            }
        }

        private void prevPage_click(object sender, RoutedEventArgs e)
        {
            navPrefEntryPage();
        }

        /// <summary>
        /// With no active server it returns before touching the radios or the schedule. Otherwise
        /// it refreshes apolloGen and the usb_backup schedule, picks the radio from UsbPerm, sets
        /// the start button and then calls checkUsbProgress.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            if (serverInfoManager.instance.ActiveServer == null)
            {
                return;
            }
            FCInfo fc = serverInfoManager.instance.ActiveServer.shallowCopy();
            apolloGen = fc.modelID;

            usbBkResPage1ViewModel viewModel = (usbBkResPage1ViewModel)this.DataContext;
            viewModel.getUSBTaskSchedule("usb_backup");

            if (UsbPerm != "" && UsbPerm == "ro")
            {
                ResRadioBtn.IsChecked = true;
                viewModel.EnableBackup = false;
            }
            else
            {
                BkRadioBtn.IsChecked = true;
                viewModel.EnableBackup = true;
            }

            // prevent nav back to this page from usbBkResPage3 will disable start button
            if (BkRadioBtn.IsChecked == true)
            {
                viewModel.setStartEnable(true);
            }
            viewModel.checkUsbProgress();
        }

        /* since checkBox and radioButton cannot wrap by stackpanel directly,
        so we use below indirect way to show and hide contents. */
        private void BkResRadioBtn_CheckedChanged(object sender, EventArgs e)
        {
            // Shared handler for both task radios. It branches on the sender's Name, so renaming
            // BkRadioBtn or ResRadioBtn in XAML changes which branch runs.
            usbBkResPage1ViewModel viewModel = (usbBkResPage1ViewModel)this.DataContext;
            string selectedItem = ((System.Windows.Controls.RadioButton)sender).Name;
            if (selectedItem == "BkRadioBtn")
            {
                // 1 marks backup; startUsbBkRes_Click and the navigation handlers read this value.
                viewModel.SelectedTask = 1;
                // Gen1 and Gen2 servers both get the Gen2 backup panels. For any other model the
                // panels are left as they were and only a console line is written, yet start is
                // still enabled below.
                if (apolloGen == 2 || apolloGen == 1)
                {
                    setspBkGen1Visbility(Visibility.Collapsed);
                    setspBkGen2Visbility(Visibility.Visible);
                    setSpResVisbility(System.Windows.Visibility.Collapsed);
                }
                else
                {
                    Console.WriteLine("we are in the future now");
                }
                viewModel.setStartEnable(true);

                // get daily back up item
                viewModel.getUSBTaskSchedule("usb_backup");
            }
            else if (selectedItem == "ResRadioBtn")
            {
                // 2 marks restore; the restore panels replace every backup panel, including the
                // Gen1 detail panels.
                viewModel.SelectedTask = 2;

                setspBkGen1Visbility(Visibility.Collapsed);
                setspBkGen2Visbility(Visibility.Collapsed);
                setSpResVisbility(System.Windows.Visibility.Visible);
                setspBkGen1BkVisbility(Visibility.Collapsed);

                // The list is cleared before getUSBRestoreList fills it again.
                viewModel.RestoreList = null;
                viewModel.getUSBRestoreList();
                restoreComboBox.SelectedIndex = 0; // reset select to null
            }
            else
            {
                // A sender with any other name turns start off.
                viewModel.setStartEnable(false);
                Console.WriteLine("WTF, Mucky finger you have");
            }
        }

        private void BkGen1RadioBtn_CheckedChanged(object sender, EventArgs e)
        {
            // Shows the three Gen1 backup detail panels for BkGen1BkRadioBtn and hides them for
            // BkGen1MgrtRadioBtn. Any other name only logs.
            string selectedItem = ((System.Windows.Controls.RadioButton)sender).Name;
            if (selectedItem == "BkGen1BkRadioBtn")
            {
                setspBkGen1BkVisbility(Visibility.Visible);
            }
            else if (selectedItem == "BkGen1MgrtRadioBtn")
            {
                setspBkGen1BkVisbility(Visibility.Collapsed);
            }
            else
            {
                Console.WriteLine("WTF, Mucky finger you have");
            }
        }

        private void dailyBk_Checked(object sender, RoutedEventArgs e)
        {
            if (serverInfoManager.instance.ActiveServer == null)
            {
                return;
            }
            FCInfo activeServerInfo = serverInfoManager.instance.ActiveServer.shallowCopy();

            // prevent Gen 1 machine disaster
            if (activeServerInfo.modelID == 1 && activeServerInfo.mirrorReplicating == true)
            {
                // A model 1 server that is mirror replicating gets a warning, and the method
                // returns before the time pickers or the schedule change.
                this.dialog = new Module.Dialog.Dialog();
                this.dialog.Msg1btn(SyvoTra.Properties.Resources.com_warning, SyvoTra.Properties.Resources.more_usbbackupsetting_mirror);
                return;
            }

            CheckBox cb = (CheckBox)sender;

            // IsChecked is a nullable bool. Only true enables both the Gen1 and Gen2 time pickers;
            // false or null disables both.
            if (cb.IsChecked == true)
            {
                cbbBkGen1DailyTime.IsEnabled = true;
                cbbBkGen2DailyTime.IsEnabled = true;
            }
            else
            {
                cbbBkGen1DailyTime.IsEnabled = false;
                cbbBkGen2DailyTime.IsEnabled = false;
            }

            usbBkResPage1ViewModel viewModel = (usbBkResPage1ViewModel)this.DataContext;
            // The daily flag is stored in the view model first, and setUSBTaskSchedule for
            // usb_backup is called after it.
            viewModel.setDailyBk(cb.IsChecked);
            viewModel.setUSBTaskSchedule("usb_backup");
        }

        private void startUsbBkRes_Click(object sender, RoutedEventArgs e)
        {
            usbBkResPage1ViewModel viewModel = (usbBkResPage1ViewModel)this.DataContext;
            if (serverInfoManager.instance.ActiveServer == null)
            {
                return;
            }
            FCInfo activeServerInfo = serverInfoManager.instance.ActiveServer.shallowCopy();

            // Restore is refused while the server is a mirror or is replicating; backup passes
            // this check.
            if (activeServerInfo.isMirror() == true || activeServerInfo.mirrorReplicating == true)
            {
                if (viewModel.SelectedTask == 2)
                {
                    this.dialog = new Module.Dialog.Dialog();
                    this.dialog.Msg1btn(SyvoTra.Properties.Resources.com_warning, SyvoTra.Properties.Resources.more_usbrestore_mirror);
                    return;
                }
            }

            if (viewModel.SelectedTask == 1)        // backup
            {
                // Backup asks a plain yes/no question, and a false result cancels it.
                SyvoTra.View.dialog.messageDialog md = new SyvoTra.View.dialog.messageDialog(SyvoTra.Properties.Resources.more_usbbackup, SyvoTra.Properties.Resources.more_areyousure);

                md.Owner = App.Current.MainWindow;
                md.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                var dialogResult = md.ShowDialog();

                if (dialogResult == false)      // No button to do nothing
                {
                    return;
                }
                // Start is turned off before the task is launched. Page_Loaded and the backup
                // radio branch turn it back on.
                viewModel.setStartEnable(false);

                Console.WriteLine("go running backup");
                viewModel.performUSBBackup();
            }
            else if (viewModel.SelectedTask == 2)   //restore
            {
                // Restore needs the user to type a word into promptConfirmDialog.
                SyvoTra.View.dialog.promptConfirmDialog md = new SyvoTra.View.dialog.promptConfirmDialog(SyvoTra.Properties.Resources.more_usbrestore, SyvoTra.Properties.Resources.more_usbrestore_confirm);

                md.Owner = App.Current.MainWindow;
                md.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                var dialogResult = md.ShowDialog();

                if (dialogResult == false)      // No button to do nothing
                {
                    return;
                }

                // The text is compared after ToUpper, so "confirm" or "Confirm" goes ahead. Any
                // other text starts nothing and leaves start enabled.
                if (md.ResponseText.ToUpper() == "CONFIRM")
                {
                    viewModel.setStartEnable(false);
                    Console.WriteLine("go running restore");

                    viewModel.performUSBRestore();
                }

            }
        }

        private void setspBkGen1Visbility(Visibility type)
        {
            spBkGen1Bk_0.Visibility = type;
            spBkGen1Mgrt.Visibility = type;
        }

        private void setspBkGen2Visbility(Visibility type)
        {
            spBkGen2_0.Visibility = type;
            spBkGen2_1.Visibility = type;
            spBkGen2_2.Visibility = type;
        }

        private void setSpResVisbility(Visibility type)
        {
            spRes_0.Visibility = type;
            spRes_1.Visibility = type;
        }

        /// <summary>
        /// Toggles the three Gen1 backup detail panels that BkGen1RadioBtn_CheckedChanged and the
        /// restore branch control.
        /// </summary>
        private void setspBkGen1BkVisbility(Visibility type)
        {
            spBkGen1Bk_1.Visibility = type;
            spBkGen1Bk_2.Visibility = type;
            spBkGen1Bk_3.Visibility = type;
        }

        #region page navigate
        /// <summary>
        /// Each navigation handler runs from a view model event and queues its work with
        /// Dispatcher.BeginInvoke. The page change then runs on this page's UI thread, whatever
        /// thread raised the event.
        /// </summary>
        private void navPrefEntryPage()
        {
            Dispatcher.BeginInvoke((Action)delegate ()
            {
                // The preferences page is taken from pageManager instead of being constructed.
                var destPage = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.PREFERENCES);
                this.NavigationService.Navigate(destPage);
            });
        }

        private void navUsbBkRes0Page()
        {
            Dispatcher.BeginInvoke((Action)delegate ()
            {
                var destPage = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.PERF_BKRES0);
                this.NavigationService.Navigate(destPage);
            });
        }

        private void navUsbBkRes2FailedPage()
        {
            Dispatcher.BeginInvoke((Action)delegate ()
            {
                // SelectedTask 1 builds the backup variant (true); any other value builds the
                // restore variant.
                if (((usbBkResPage1ViewModel)this.DataContext).SelectedTask == 1) // backup
                {
                    var destPage = new usbBkResPage2Failed(true);
                    // Copies the USB name so the next page names the same drive.
                    destPage.UsbName = this._usbName;
                    this.NavigationService.Navigate(destPage);
                }
                else // restore
                {
                    var destPage = new usbBkResPage2Failed(false);
                    destPage.UsbName = this._usbName;
                    this.NavigationService.Navigate(destPage);
                }
            });
        }

        private void navUsbBkRes2ProgressPage()
        {
            Dispatcher.BeginInvoke((Action)delegate ()
            {
                if (((usbBkResPage1ViewModel)this.DataContext).SelectedTask == 1) // backup
                {
                    var destPage = new usbBkResPage2Progress(true);
                    destPage.UsbName = this._usbName;
                    // Passes strProgress, which the progress page gives to its view model when it
                    // loads.
                    destPage.strProgress = strProgress;
                    this.NavigationService.Navigate(destPage);
                }
                else // restore
                {
                    var destPage = new usbBkResPage2Progress(false);
                    destPage.UsbName = this._usbName;
                    destPage.strProgress = strProgress;
                    this.NavigationService.Navigate(destPage);
                }
            });
        }

        private void navUsbBkRes3Page()
        {
            Dispatcher.BeginInvoke((Action)delegate ()
            {
                if (((usbBkResPage1ViewModel)this.DataContext).SelectedTask == 1) // backup
                {
                    // The second argument is fixed to false here, while usbBkResPage2Progress
                    // passes its view model's isRestore.
                    var destPage = new usbBkResPage3(true, false);
                    destPage.UsbName = this._usbName;
                    this.NavigationService.Navigate(destPage);
                }
                else // restore
                {
                    var destPage = new usbBkResPage3(false, false);
                    destPage.UsbName = this._usbName;
                    this.NavigationService.Navigate(destPage);
                }
            });
        }

        #endregion

        #region public properties

        string _usbName = string.Empty;
        /// <summary>
        /// Its setter raises PropertyChanged. The value is copied onto every page the navigation
        /// handlers create.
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

        #region ibackupstatus
        /// <summary>
        /// An already open popup is closed and opened again, so each mouse enter leaves it open.
        /// </summary>
        private void iBackupRestore_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (popupiBackupResotre.IsOpen)
            {
                popupiBackupResotre.IsOpen = false;
            }
            popupiBackupResotre.IsOpen = true;
        }
        #endregion
    }
}
