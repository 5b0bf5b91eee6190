/*
 * Code-behind of a WPF settings page: it passes user actions on the active device to the page's
 * view model and runs a reachability check once a minute. The constructor takes the view model
 * from DataContext and subscribes to its main-page navigation event. Loading the page refreshes
 * the view model and arms a one-shot timer, whose callback queries the device over HTTP, blocks
 * until the reply, writes an online or offline status and re-arms itself; unloading disarms it.
 * Reset and leaving membership need the typed word CONFIRM, and renaming, reset and some firmware
 * upgrades are refused with a warning for mirror or replicating devices.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;

namespace SyvoTra.View.Preferences
{
    public partial class settingsPage : Page, INotifyPropertyChanged
    {
        /// <summary>
        /// Holds the most recent warning dialog opened by the mirror checks; each refusal replaces
        /// it with a new instance.
        /// </summary>
        Module.Dialog.Dialog dialog;
        /// <summary>
        /// One-shot timer rather than a periodic one: CBonline disarms it on entry and re-arms it
        /// when done, so checks never overlap.
        /// </summary>
        Timer timer_online;
        /// <summary>
        /// Cached by initialize from DataContext and used by Page_Loaded and CBonline; it stays
        /// unassigned when DataContext was null at construction.
        /// </summary>
        ViewModel.settingsPageViewModel vm;
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Notifies bindings on the page itself, which only enablePrev uses here.
        /// </summary>
        private void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        


        public settingsPage()
        {

            InitializeComponent();
            // Runs after InitializeComponent so that a DataContext set in the page's XAML is
            // already visible to initialize.
            initialize();
            enablePrev = true;
        }

        private void initialize()
        {
            
            if (DataContext != null)
            {
                vm = (ViewModel.settingsPageViewModel)this.DataContext;
                if (vm != null)
                {
                    // Lets the view model send the app back to the landing page through
                    // navMainPage, passing its clearMail flag along.
                    vm.navMainPageEventHandler += navMainPage;
                }

            }
        }


        #region properties


        bool _enablePrev = true;
        /// <summary>
        /// Bound flag for the back button; the setter raises a change notification even when the
        /// value is unchanged.
        /// </summary>
        public bool enablePrev
        {
            get
            {
                return _enablePrev;
            }
            set
            {
                _enablePrev = value;
                RaisePropertyChanged("enablePrev");
            }
        }
    
        #endregion










        /// <summary>
        /// With no active server it returns before refreshing the view model, so the online timer
        /// is never armed for this load.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            if (Model.serverInfoManager.instance.ActiveServer == null)
                return;
                // A modelID of 1 selects the first-generation layout.
                if (Model.serverInfoManager.instance.ActiveServer.shallowCopy().modelID == 1)
                {
                    setVisbilityGen1(true);
                }
                else
                {
                    setVisbilityGen1(false);
                }
            // After the refresh, the view model's derived properties are raised by name so their
            // bindings read the new values.
            vm.refreshSettingsInfo();
            vm.RaisePropertyChanged("visOwner");
            vm.RaisePropertyChanged("visGen2");
            vm.RaisePropertyChanged("FWAvailable");
            vm.RaisePropertyChanged("SWAvailable");
            vm.RaisePropertyChanged("smart_album_index");




            // The first check runs 60000 ms after load; an Infinite period makes the timer fire
            // once until Change re-arms it.
            timer_online = new System.Threading.Timer(CBonline, null, 60000, System.Threading.Timeout.Infinite);
        }

        /// <summary>
        /// Written by the HTTP reply handler on another thread and read after the wait below; it
        /// starts as true.
        /// </summary>
        private bool isOnline = true;
        /// <summary>
        /// Runs on a thread-pool thread, so it may block without freezing the UI.
        /// </summary>
        private void CBonline(object obj)
        {
            // Disarms the timer so no second callback starts while this one waits on the request.
            timer_online.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
            if (Model.serverInfoManager.instance.ActiveServer != null)
            {
                // Turns the asynchronous request into a blocking call: the reply handler sets this
                // event and the wait below returns.
                System.Threading.ManualResetEvent manualEvent = new System.Threading.ManualResetEvent(false);
                CommonClass.FCInfo target = Model.serverInfoManager.instance.ActiveServer.shallowCopy();

                // The reply counts as online only when it is a JSON object with a size_list
                // member; a null object or a missing member means offline.
                Module.httpAPI.ZendafenAPI.getUserUsedSize(target, new Module.httpAPI.httpBaseRequest.requestHandler((Newtonsoft.Json.Linq.JObject jObj, System.Net.Http.Headers.HttpResponseHeaders fcheaders, System.Net.WebHeaderCollection wcResHeader) =>
                    {
                        isOnline = false;
                        if (jObj != null)
                            //parse json obj
                            if (jObj.GetValue("size_list") != null)
                                isOnline = true;

                        // The handle is checked before Set so the event is not signalled after it
                        // has been closed.
                        if (manualEvent != null && !manualEvent.SafeWaitHandle.IsInvalid && !manualEvent.SafeWaitHandle.IsClosed)
                            manualEvent.Set();
                    }));

                // No timeout is given, so the code past this line and the re-arming of the timer
                // run only after the reply handler has signalled.
                manualEvent.WaitOne();
                manualEvent.Dispose();
                    
                    
                if (!isOnline)
                {
                    vm.DeviceConnStatus = Properties.Resources.com_offline;
                }
                else
                {
                    string str = "";
                    // Gives e.g. more_online + "(TCS_TUTKMODE_LAN , " + lanIP + ")" for LAN mode. RELAY shows
                    // relay_ip_alias, and any other mode shows only the mode name.
                    if (target.tutk.mode == CommonClass.TutkMode.TCS_TUTKMODE_LAN)
                        str = " , " + target.lanIP ?? "";
                    else if(target.tutk.mode == CommonClass.TutkMode.TCS_TUTKMODE_RELAY)
                        str = " , " + target.relay_ip_alias;

                    // The online text is written only when target.online is non-null; otherwise
                    // the previous status text stays on screen.
                    if (target.online != null)
                    {
                        vm.DeviceConnStatus = Properties.Resources.more_online + "(" + target.tutk.mode + str +")";
                    }
                }
                
            
            }
            // The next check starts 60 s after this one ends, so the real interval is 60 s plus
            // the request time.
            timer_online.Change(60000, System.Threading.Timeout.Infinite);
        }

        #region UI Button Handler

        private void prevPage_click(object sender, RoutedEventArgs e)
        {
            this.navPrefEntryPage();
        }
        #region action handler
        /// <summary>
        /// Refused with a warning for mirrors or replicating devices; the prompt allows ASCII only,
        /// up to 32 characters.
        /// </summary>
        private void changeDevName_Click(object sender, RoutedEventArgs e)
        {
            if (Model.serverInfoManager.instance.ActiveServer == null)
                return;
            CommonClass.FCInfo target = Model.serverInfoManager.instance.ActiveServer.shallowCopy();
            if (target.isMirror() || target.mirrorReplicating)
            {
                this.dialog = new Module.Dialog.Dialog();
                this.dialog.Msg1btn(Properties.Resources.com_warning, Properties.Resources.more_changedevicename_mirror);
                return;
            }
            View.dialog.promptDialog dialog = new View.dialog.promptDialog(Properties.Resources.more_changedevicename);
            dialog.Owner = Application.Current.MainWindow;
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            dialog.MaxAsciiLenth = 32;
            dialog.isAsciiOnly = true;
            
            if (dialog.ShowDialog() == true)
            {
                // An empty answer, or the current alias (checked below), ends here without calling
                // the view model.
                if ("" == dialog.ResponseText)
                {
                    return;
                }
                if (DataContext != null)
                {
                    ViewModel.settingsPageViewModel vm = (ViewModel.settingsPageViewModel)this.DataContext;
                    if (dialog.ResponseText == vm.DeviceAliasName) return;
                    vm.changeDevAliasName(dialog.ResponseText);
                }
            }
        }

        /// <summary>
        /// Passes the nullable IsChecked value through unchanged, including null.
        /// </summary>
        private void popupMessage_Checked(object sender, RoutedEventArgs e)
        {
            CheckBox checkBox = (CheckBox)sender;
            Console.WriteLine("popupMessage_Checked");
            ((ViewModel.settingsPageViewModel)this.DataContext).allowPopupMessages(checkBox.IsChecked);

        }
        private void startup_Checked(object sender, RoutedEventArgs e)
        {
            CheckBox checkBox = (CheckBox)sender;
            Console.WriteLine("startup_Checked");
            ((ViewModel.settingsPageViewModel)this.DataContext).startApolloBooting(checkBox.IsChecked);
        }

        /// <summary>
        /// An indeterminate (null) check state is turned into false before it reaches the view
        /// model.
        /// </summary>
        private void autoUpgrade_Checked(object sender, RoutedEventArgs e)
        {
            CheckBox checkBox = (CheckBox)sender;
            Console.WriteLine("autoUpgrade_Checked");
            ((ViewModel.settingsPageViewModel)this.DataContext).fwAutoUpgrade(checkBox.IsChecked == true ? true : false);
        }
        private void swUpgrade_Click(object sender, RoutedEventArgs e)
        {
            View.dialog.messageDialog dialog = new View.dialog.messageDialog(Properties.Resources.notify_newswfound, Properties.Resources.notify_newswfound);
            dialog.Owner = Application.Current.MainWindow;
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            if (dialog.ShowDialog() == false)
            {
                return;
            }
            ((ViewModel.settingsPageViewModel)this.DataContext).upgradeSwVersion();
        }

        /// <summary>
        /// Blocked only for model 1 devices that are replicating; the confirmation text names the
        /// target version from SettingMgrUtil.FwVersion.
        /// </summary>
        private void fwUpgrade_Click(object sender, RoutedEventArgs e)
        {
            if (Model.serverInfoManager.instance.ActiveServer == null)
                return;
            CommonClass.FCInfo target = Model.serverInfoManager.instance.ActiveServer.shallowCopy();
            if (target.modelID == 1 && target.mirrorReplicating)
            {
                this.dialog = new Module.Dialog.Dialog();
                this.dialog.Msg1btn(Properties.Resources.com_warning, Properties.Resources.more_updatefw_mirror);
                return;
            }
            ViewModel.settingsPageViewModel vm = (ViewModel.settingsPageViewModel)this.DataContext;
            string main = string.Format(Properties.Resources.more_updatingto + " " + Module.SettingMgr.SettingMgrUtil.FwVersion);
            string content = Properties.Resources.more_areyousure;

            View.dialog.messageDialog dialog = new View.dialog.messageDialog(main, content);
            dialog.Owner = Application.Current.MainWindow;
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            if (dialog.ShowDialog() == false)
            {
                return;
            }
            vm.upgradeFwVersion();
        }

        /// <summary>
        /// Mirrors and replicating devices are refused; otherwise the reset runs only if the user
        /// types CONFIRM in any letter case, since the answer is upper-cased before comparing.
        /// </summary>
        private void resetApollo_Click(object sender, RoutedEventArgs e)
        {
            if (Model.serverInfoManager.instance.ActiveServer == null)
                return;
            CommonClass.FCInfo target = Model.serverInfoManager.instance.ActiveServer.shallowCopy();
            if (target.isMirror() || target.mirrorReplicating)
            {
                this.dialog = new Module.Dialog.Dialog();
                this.dialog.Msg1btn(Properties.Resources.com_warning, Properties.Resources.more_reset_mirror);
                return;
            }
            string main = Properties.Resources.more_reset;
            string content = Properties.Resources.more_reset_confirm;

            View.dialog.promptConfirmDialog dialog = new View.dialog.promptConfirmDialog(main, content);
            dialog.Owner = Application.Current.MainWindow;
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            if (dialog.ShowDialog() == true)
            {
                if ("" == dialog.ResponseText || !dialog.ResponseText.ToUpper().Equals("CONFIRM"))
                {
                    return;
                }
                if (DataContext != null)
                {
                    ((ViewModel.settingsPageViewModel)this.DataContext).resetApollo();
                }
            }
            else
            {
                return;
            }
        }

        /// <summary>
        /// Unlike reset there is no mirror check here; the same case-insensitive CONFIRM answer is
        /// required.
        /// </summary>
        private void breakmembership_Click(object sender, RoutedEventArgs e)
        {
            if (Model.serverInfoManager.instance.ActiveServer == null)
                return;
            CommonClass.FCInfo target = Model.serverInfoManager.instance.ActiveServer.shallowCopy();
            string main = Properties.Resources.com_warning;
            string content = Properties.Resources.more_breakoff_confirm;

            View.dialog.promptConfirmDialog dialog = new View.dialog.promptConfirmDialog(main, content);
            dialog.Owner = Application.Current.MainWindow;
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            if (dialog.ShowDialog() == true)
            {
                if ("" == dialog.ResponseText || !dialog.ResponseText.ToUpper().Equals("CONFIRM"))
                {
                    return;
                }
                if (DataContext != null)
                {
                    ((ViewModel.settingsPageViewModel)this.DataContext).breakMembership();
                }
            }
            else
            {
                return;
            }
        }
        #endregion

        #endregion
        
        void setVisbilityGen1(bool isGen1)
        {
        }

        /// <summary>
        /// Queued on the dispatcher and navigates this page's NavigationService to the shared
        /// preferences page held by pageManager.
        /// </summary>
        private void navPrefEntryPage()
        {
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                Page page = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.PREFERENCES);
                this.NavigationService.Navigate(page);

            }));
        }

        /// <summary>
        /// BeginInvoke puts the work on the UI thread whichever thread raised the event; the main
        /// page's profile image and server info are reset before the main window frame navigates to
        /// a new landingPage.
        /// </summary>
        private void navMainPage(bool clearMail)
        {
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                Page page = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.MAINPAGE);
                ((mainPage2)page).reset_profileImage();
                ((mainPage2)page).UpdateServerInfo();
                ((MainWindow)Application.Current.MainWindow).contentframe.NavigationService.Navigate(new landingPage(false, clearMail));

            }));
        }

        /// <summary>
        /// The null check covers a load that returned early with no active server and so never
        /// created the timer.
        /// </summary>
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            if (timer_online != null)
                timer_online.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
            var vm = (ViewModel.settingsPageViewModel)this.DataContext;
        }
        /// <summary>
        /// Closing an open popup before setting IsOpen to true makes it open again on every mouse
        /// entry.
        /// </summary>
        private void sp_whatisreset_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (popupWhatisReset.IsOpen)
            {
                popupWhatisReset.IsOpen = false;
            }
            popupWhatisReset.IsOpen = true;
        }

        private void sp_overmembership_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (popupOvermembership.IsOpen)
            {
                popupOvermembership.IsOpen = false;
            }
            popupOvermembership.IsOpen = true;
        }
    }
}
