/*
 * Lets the user pick RAID level 0 or 1 for a device being claimed, then starts the claim flow from
 * the Connect button. Connect stores the level in serverInfoManager.instance. A user who is not
 * logged in is sent to agreementPage. Otherwise a busy indicator is shown,
 * ClaimDeviceUtil.set_unclaim_device_p2p is called, and a one-shot timer checks every 3 seconds
 * for the device to become accessible. When the device is found, a validation email is sent, and
 * on success the page moves to codeVerifyPage2. Navigation goes through the Dispatcher because
 * timer and HTTP callbacks may run off the UI thread.
 */
using SyvoTra.Helpers;
using SyvoTra.Model;
using SyvoTra.Module.ClaimDevice;
using SyvoTra.Module.Dialog;
using SyvoTra.Module.httpAPI;
using SyvoTra.Properties;
using CommonClass;
using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel;
using System.Linq;
using System.Net.Http.Headers;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;

namespace SyvoTra.View
{
    /// <summary>
    /// raidTypeSelectionPage.xaml 的交互逻辑
    /// </summary>
    public partial class raidTypeSelectionPage : Page, INotifyPropertyChanged
    {
        /// <summary>
        /// Holds one of the two ZendafenAPI level constants; it is set on load and by the radio
        /// buttons.
        /// </summary>
        private string selectedRaidType;
        /// <summary>
        /// When false, Connect stores RAID level 1 whatever button is checked; it is true unless
        /// the constructor argument says otherwise.
        /// </summary>
        private bool moreThanTwoHD = true;
        private bool _raid1Enable = true;
        private Dialog dialog;

        // the time when clicking connect button
        private DateTime connectStartTime;

        // 检查device是否有效链接的timer
        private Timer _connectionTimer;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Notifies bindings; only raid1Enable uses it.
        /// </summary>
        private void RaisePropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public raidTypeSelectionPage()
        {
            InitializeComponent();
            dialog = new Dialog();
        }

        /// <summary>
        /// _raid1Enable is set before InitializeComponent, and the radio buttons only after it,
        /// since the named controls exist only once the XAML is loaded. Passing false checks RAID 0
        /// and also clears moreThanTwoHD.
        /// </summary>
        public raidTypeSelectionPage(Boolean showRaid1Option)
        {
            _raid1Enable = showRaid1Option;
            InitializeComponent();
            dialog = new Dialog();
            Raid1RadioBtn.IsChecked = _raid1Enable;
            Raid0RadioBtn.IsChecked = !_raid1Enable;
            moreThanTwoHD = showRaid1Option;
        }

        public Boolean raid1Enable
        {
            get
            {
                return this._raid1Enable;
            }

            set
            {
                this._raid1Enable = value;
                RaisePropertyChanged("raid1Enable");
            }
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // The choice follows the checked button, also when the page is shown again.
            selectedRaidType = Raid0RadioBtn.IsChecked == true ? ZendafenAPI.RAID_TYPE_LEVEL_0 : ZendafenAPI.RAID_TYPE_LEVEL_1;
        }

        /// <summary>
        /// Tells the buttons apart by their XAML Name, so renaming a button in XAML breaks the
        /// mapping silently. An unknown name only logs and keeps the previous choice.
        /// </summary>
        private void RaidTypeRadioBtn_CheckedChanged(object sender, EventArgs e)
        {
            String name = ((RadioButton)sender).Name;

            if (name == "Raid0RadioBtn")
            {
                selectedRaidType = ZendafenAPI.RAID_TYPE_LEVEL_0;
            }
            else if (name == "Raid1RadioBtn")
            {
                selectedRaidType = ZendafenAPI.RAID_TYPE_LEVEL_1;
            }
            else
            {
                Console.WriteLine("WTF, Mucky finger you have");
            }
        }

        /*
         * 上一页按钮
         */
        private void prevPage_click(object sender, RoutedEventArgs e)
        {
            this.navBack();
        }

        /*
         * connect按钮
         */
        private void btnConnect_click(object sender, RoutedEventArgs e)
        {

            // Example: built with showRaid1Option false, RAID 0 is checked, yet RAID level 1 is
            // what gets stored here.
            if (!moreThanTwoHD)
            {
                serverInfoManager.instance.claim_raid_type = ZendafenAPI.RAID_TYPE_LEVEL_1;
            }
            else
            {
                serverInfoManager.instance.claim_raid_type = selectedRaidType;
            }

            Console.WriteLine("the raid type is {0}", serverInfoManager.instance.claim_raid_type);

            // Returns before the busy indicator or timer is started, so nothing needs undoing.
            if (!serverInfoManager.instance.isLogin())
            {
                //跳转到createaccount page
                navCreateAccountPage();
                return;
            }

            mainWindowHelper.instance.showBusyIndicator();
            // 关闭代理
            ClaimDeviceUtil.set_unclaim_device_p2p();

            // 这里检查timer是否已经生成，生成timer检查device是否有效链接
            connectStartTime = DateTime.Now;
            // One timer is reused on repeated clicks. A dueTime of 3000 ms with an infinite period
            // makes each run one-shot, so polling only continues when the callback re-arms it.
            if (_connectionTimer == null)
            {
                _connectionTimer = new Timer(connectionChecker, null, 3000, Timeout.Infinite);
            }
            else
            {
                _connectionTimer.Change(3000, Timeout.Infinite);
            }
        }

        // 这个函数用于定时检查DUT是否已经有效连接
        void connectionChecker(object stateInfo)
        {

            // Disarms the timer first so no second callback can start while this check runs.
            _connectionTimer.Change(Timeout.Infinite, Timeout.Infinite);

            Boolean isChecked = false;
            String uuid = serverInfoManager.instance.claim_device_tkuid;
            // A missing device table ends polling without re-arming and without a message.
            if (serverInfoManager.instance.serverDic == null)
            {
                mainWindowHelper.instance.hideBusyIndicator();
                return;
            }
            // Locks the shared dictionary and iterates a ToList snapshot. A device only counts
            // when its uuid matches claim_device_tkuid and it is accessible.
            lock (serverInfoManager.instance.serverDic)
            {
                foreach (FCInfo fcInfoTmp in serverInfoManager.instance.serverDic.Values.ToList())
                {
                    if (fcInfoTmp.uuid == uuid && fcInfoTmp.accessible)
                    {
                        isChecked = true;
                        break;
                    }
                }
            }

            if (isChecked)
            {
                PubAPI.sendValidateEmail(serverInfoManager.instance.login_email, CBvalid);
            }
            else if ((DateTime.Now - connectStartTime).Seconds > 30)
            {
                dialog.Msg1btn(Properties.Resources.login_nodevicefound,
                    Properties.Resources.login_tryagainlater);
                mainWindowHelper.instance.hideBusyIndicator();
            }
            else
            {
                _connectionTimer.Change(3000, Timeout.Infinite);
            }
        }


        /// <summary>
        /// Handles the reply from sendValidateEmail. An rtn of 0 means success; any other rtn shows
        /// a dialog and stays on this page.
        /// </summary>
        private void CBvalid(JObject jsonObj, HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
        {
            if (jsonObj == null)//跳入失败页面
            {
                dialog.jsonNull();
                return;
            }

            int rtn = jsonObj.GetValue<int>("rtn", -1);
            String debug = jsonObj.GetValue<String>("debug", "");

            if (rtn != 0) //不是正确的email
            {
                // This debug text gets the five-minute resend warning instead of the generic
                // failure message.
                if (debug == "ignore request")
                {
                    dialog.Msg1btn(Properties.Resources.com_warning,
                        Properties.Resources.login_sendcode_5min);
                }
                else //未知原因
                {
                    dialog.Msg1btn(Properties.Resources.login_sendcode_fail,
                    Properties.Resources.login_tryagainlater);
                }
                return;
            }

            //cache the password and email for allow the username and password got setup after email verify
            serverInfoManager.instance.claim_device_email = serverInfoManager.instance.login_email;
            serverInfoManager.instance.claim_device_password = serverInfoManager.instance.login_password;

            navCodeVerifyPage2();
        }

        private void img_raid1Info_MouseEnter(object sender, MouseEventArgs e)
        {
            // Closing an already open popup before opening it makes it show again on each hover.
            if (popupRaid1Info.IsOpen)
            {
                popupRaid1Info.IsOpen = false;
            }
            popupRaid1Info.IsOpen = true;
        }

        private void img_raid0Info_MouseEnter(object sender, MouseEventArgs e)
        {
            if (popupRaid0Info.IsOpen)
            {
                popupRaid0Info.IsOpen = false;
            }
            popupRaid0Info.IsOpen = true;
        }

        private void navBack()
        {
            // Does nothing when there is no back entry in the journal.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (this.NavigationService.CanGoBack)
                {
                    this.NavigationService.GoBack();
                }
            }));
        }

        private void navCreateAccountPage()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                this.NavigationService.Navigate(new agreementPage());
            }));
        }

        private void navCodeVerifyPage2()
        {
            // The busy indicator is hidden in the same UI-thread action that navigates, so it
            // stays visible until the new page is requested.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                mainWindowHelper.instance.hideBusyIndicator();
                this.NavigationService.Navigate(new codeVerifyPage2());
            }));
        }
    }
}
