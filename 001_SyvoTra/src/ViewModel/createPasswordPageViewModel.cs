/*
 * A view model for a page where the user enters a new password twice, which also tracks a firmware
 * upgrade on the active server. Each password setter checks the symbols with LoginDeviceUtil. The
 * first setter re-runs the second one, so the match flag and the Next button state are both
 * rebuilt in compare_password. For the firmware path, upgradeFwVersion starts the upgrade and arms
 * a one-shot timer. Each tick polls the device, moves the shown percentage forward and re-arms
 * itself while isFwProcessing holds. Polling ends once the device reports 100% under its model's
 * rule, or after more than 20 timeouts; either way the flag is cleared and the progress display is
 * hidden.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using SyvoTra.Helpers;
using static SyvoTra.Helpers.Utilities;
using SyvoTra.Module;
using SyvoTra.Module.httpAPI;
using SyvoTra.Module.SettingMgr;
using SyvoTra.Model;
using Newtonsoft.Json.Linq;
using System.Net.Http.Headers;
using System.Net;
using SyvoTra.Module.ConnectionMgr;
using SyvoTra.Module.Dialog;
using System.Threading;
using CommonClass;
using SyvoTra.Module.LoginDevice;

namespace SyvoTra.ViewModel
{
    public class createPasswordPageViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// navNextEventHandler is raised after the second entry is stored, navBackEventHandler
        /// raised as is, and navMainPageEventHandler raised after a finished firmware upgrade.
        /// </summary>
        public delegate void navNextHandler();
        public event navNextHandler navNextEventHandler;

        public delegate void navBackHandler();
        public event navBackHandler navBackEventHandler;

        public delegate void navMainPageHandler();
        public event navMainPageHandler navMainPageEventHandler;

        public RelayCommand cmdNavBack { get; set; }
        public RelayCommand cmdNavNext { get; set; }

        Dialog dialog;
        private Random rnd = new Random();
        /// <summary>
        /// Holds the visibility words "Visible" or "Hidden" for the progress area, not a bool.
        /// </summary>
        private string fwUpgrading = "Hidden";
        FCInfo upFWInfo;
        /// <summary>
        /// Used as the due time with a Timeout.Infinite period, so each arming yields exactly one
        /// tick.
        /// </summary>
        private const int PROGRESS_UPDATE_DURATION = 10000; // 10 秒
        /// <summary>
        /// True from the accepted upgrade request until it finishes or fails; only a tick that sees
        /// it true re-arms the timer.
        /// </summary>
        private bool isFwProcessing;
        private bool isFetchingFwProgress;
        private Timer fwRefreshTimer;
        private string fwVersion;
        private string txtFWUpgradeProgress;
        /// <summary>
        /// Whole-number percentage kept as a string; the tick parses it with Convert2.ToInt32 to
        /// add its step.
        /// </summary>
        private string fwUpgradeProgress;


        private string _password = "";
        private string _password2 = "";
        /// <summary>
        /// 0.5 draws the Next button dimmed; 1 draws it at full strength.
        /// </summary>
        private double _opaNext = 0.5;
        private bool _enbNext = false;
        private bool _visPassword = false;
        private bool _visPassword2 = false;
        /// <summary>
        /// Counts consecutive polls that report 100%; a poll below 100 resets it.
        /// </summary>
        private int finishedCount = 0;
        /// <summary>
        /// Counts polls with no token or with an FC-Timeout reply; a poll below 100% or a
        /// non-timeout error resets it.
        /// </summary>
        private int timeoutCount = 0;

        public createPasswordPageViewModel()
        {
            cmdNavNext = new RelayCommand(navNext);
            cmdNavBack = new RelayCommand(navBack);
            isFwProcessing = false;
            isFetchingFwProgress = false;
            fwUpgradeProgress = "0";
            dialog = new Dialog();

        }
        public string FWVersion
        {
            get { return this.fwVersion; }
            set
            {
                fwVersion = value;
                RaisePropertyChanged("FWVersion");
            }
        }
        /// <summary>
        /// Reading this getter has a side effect: when new firmware exists it also raises
        /// FWVerBtnStr, so the button text is read again along with the visibility.
        /// </summary>
        public string FWAvailable
        {
            get
            {
                if(SettingMgrUtil.isNewFW())
                {
                    RaisePropertyChanged("FWVerBtnStr");
                    return "Visible";
                }
                else return "Collapsed";
            }
        }
        public string FWVerBtnStr { get { return Properties.Resources.more_update; } }

        public string FWUpgrading
        {
            get { return this.fwUpgrading; }
            set
            {
                this.fwUpgrading = value;
                RaisePropertyChanged("FWUpgrading");
            }
        }

        /// <summary>
        /// Built from fwUpgradeProgress on every read, so the FWUpgradeProgress setter raises this
        /// name as well.
        /// </summary>
        public string TxtFWUpgradeProgress => $"{Properties.Resources.more_updatingfw} {fwUpgradeProgress}%";
        public string FWUpgradeProgress
        {
            get { return fwUpgradeProgress; }
            set
            {
                // Notifies only on a real change; the direct field writes that reset it to "0"
                // raise nothing.
                if (fwUpgradeProgress != value)
                {
                    fwUpgradeProgress = value;
                    txtFWUpgradeProgress = $"{fwUpgradeProgress}%";
                    RaisePropertyChanged("FWUpgradeProgress");
                    RaisePropertyChanged("TxtFWUpgradeProgress");
                }

            }
        }
     
        public string strPassword
        {
            get { return this._password; }
            set
            {
                _password = value;
                // The validity of the first entry alone sets visPassword; matching is checked in
                // strPassword2.
                if(LoginDeviceUtil.check_valid_password_symbol(_password))
                {
                    _visPassword = true;
                }
                else
                {
                    _visPassword = false;
                }

                // Raised by name because the field is written directly, not through the
                // visPassword setter.
                RaisePropertyChanged("visPassword");
                // The second entry's setter checks the match again and ends in compare_password.
                strPassword2 = _password2;
            }
        }

        public string strPassword2
        {
            get { return this._password2; }
            set
            {
                _password2 = value;

                // This match check runs again when the first entry changes, so an edit there
                // clears a match that no longer holds.
                _visPassword2 = false;
                if (LoginDeviceUtil.check_valid_password_symbol(_password2)
                    && _password == _password2)
                {
                    _visPassword2 = true;
                }
                RaisePropertyChanged("visPassword2");
                compare_password();
            }
        }

        public double opaNext
        {
            get { return this._opaNext; }
            set
            {
                _opaNext = value;
            }
        }
        public bool enbNext { 
            get
            {
                return this._enbNext;
            }
            set
            {
                _enbNext = value;
            }
        }
        public bool visPassword {
            get
            {
                return this._visPassword;
            }
            set
            {
                _visPassword = value;
            }
        }
        public bool visPassword2
        {
            get
            {
                return this._visPassword2;
            }
            set
            {
                _visPassword2 = value;
            }
        }
        /// <summary>
        /// Next is enabled only when the first entry is valid and equal to a valid second entry;
        /// with _visPassword true, the equality test needs _visPassword2 true too. Example: valid
        /// "abc1" against "abc2" gives true and false, so opacity stays 0.5 and Next stays
        /// disabled.
        /// </summary>
        void compare_password()
        {

            this.opaNext = 0.5;
            this._enbNext = false;



            if(_visPassword && _visPassword == _visPassword2)
            {
                opaNext = 1;
                _enbNext = true;
            }
            RaisePropertyChanged("opaNext");
              RaisePropertyChanged("enbNext");

           
        }

        /// <summary>
        /// _password2 equals _password whenever Next is enabled, so either one could be stored.
        /// </summary>
        void navNext(object obj)
        {
            serverInfoManager.instance.claim_device_password = _password2;
            navNextEventHandler?.Invoke();
        }
        void navBack(object obj)
        {
            navBackEventHandler?.Invoke();
        }




        /// <summary>
        /// Returns without doing anything when there is no active server. The shallow copy taken
        /// here is kept as upFWInfo and later used for every progress poll.
        /// </summary>
        public void upgradeFwVersion()
        {
            if (serverInfoManager.instance.ActiveServer == null)
            {
                return;
            }
            FCInfo info = serverInfoManager.instance.ActiveServer.shallowCopy();
            ZendafenAPI.fwUpgrade(info, (JObject jObj, HttpResponseHeaders headers, WebHeaderCollection wcHeaders) =>
            {
                var status = jObj.GetValue("status", "");
                var rtn = jObj.GetValue("rtn", -1);
                if (rtn == 0 && status == "ok")
                {
                    upFWInfo = info;
                    // Raising FWAvailable makes the bound view read the getter again, which checks
                    // SettingMgrUtil.isNewFW once more.
                    RaisePropertyChanged("FWAvailable");
                    FWUpgrading = "Visible";
                    FWVersion = SettingMgrUtil.FwVersion;
                    // The first tick comes PROGRESS_UPDATE_DURATION later and checks
                    // isFwProcessing before it re-arms.
                    this.activateFwProgressTimer();
                    this.isFwProcessing = true;
                    serverInfoManager.instance.ActiveServer.deviceVer = this.fwVersion;
                }
            });
        }
        /// <summary>
        /// The timer is created once, and later calls only re-arm it. Period Timeout.Infinite keeps
        /// every arming to one shot.
        /// </summary>
        public void activateFwProgressTimer()
        {
            if (fwRefreshTimer == null)
            {
                fwRefreshTimer = new Timer(this.cbRefreshFWUpgradingProgress, null, PROGRESS_UPDATE_DURATION, Timeout.Infinite); // 第二個參數是啟動後的時間，第三參數是表間隔多久時間執行一次
            }
            else
            {
                fwRefreshTimer.Change(PROGRESS_UPDATE_DURATION, Timeout.Infinite);
            }
        }
        /// <summary>
        /// Change(-1, -1) stops the timer but keeps it so activateFwProgressTimer can re-arm it
        /// with Change.
        /// </summary>
        public void deactivateFwProgressTimer()
        {
            if (fwRefreshTimer != null)
            {
                fwRefreshTimer.Change(-1, -1);
            }
        }
        /// <summary>
        /// Stops the timer first so a slow poll cannot overlap the next tick. The displayed value
        /// is an estimate that moves ahead on its own while the real result comes back through the
        /// poll callback.
        /// </summary>
        private void cbRefreshFWUpgradingProgress(object stateInfo)
        {
            this.deactivateFwProgressTimer();

            this.retrieveFwProgress();

            int futureFwUpgradeProgress = 0;
            // rnd.Next(6, 9) returns 6, 7 or 8. Example: "40" becomes 46 to 48, and 95 + 8 = 103
            // is capped to 99 below, so only the final poll can show 100.
            futureFwUpgradeProgress = Convert2.ToInt32(this.fwUpgradeProgress) + rnd.Next(6, 9);
            if (futureFwUpgradeProgress >= 100)
            {
                futureFwUpgradeProgress = 99;
            }
            // Re-armed only while the upgrade is followed; a finished or failed upgrade has
            // stopped it.
            if (futureFwUpgradeProgress < 100 && this.isFwProcessing)
            {
                this.FWUpgradeProgress = futureFwUpgradeProgress.ToString();

                Console.WriteLine("FWUpgradeProgress = {0}", this.FWUpgradeProgress);
                this.activateFwProgressTimer();
            }
        }
        private void retrieveFwProgress()
        {
            // 先決條件的判斷。
            if (serverInfoManager.instance.ActiveServer == null)
            {
                return;
            }
            FCInfo info = serverInfoManager.instance.ActiveServer.shallowCopy();

            // A missing auth token or an empty zendafen token counts as a timeout without any
            // request being sent.
            if (info.authToken == null || info.zendafenToken == "")
            {
                this.timeoutCount += 1;
                // On polls 3 through 20 the P2P connection is refreshed and polling goes on; the
                // 21st timeout ends with the failure dialog.
                if (this.timeoutCount > 20)
                {
                    dialog.Msg(Properties.Resources.com_warning, Properties.Resources.more_updatefw_fail);
                    this.isFwProcessing = false;
                    this.deactivateFwProgressTimer();
                    // Blocks the calling thread for three seconds before the progress area is
                    // hidden.
                    Thread.Sleep(3000);
                    this.FWUpgrading = "Hidden";
                    this.fwUpgradeProgress = "0";
                }
                else
                {
                    if (this.timeoutCount > 2)
                    {
                        Console.WriteLine("{0} retrieveFwProgress ask to refresh token", DateTime.Now);
                        ConnMgr.instance.refresh_p2p_conn(info.uuid, true);
                    }
                }
                return;
            }

            // 主執行。
            ZendafenAPI.fwProgress(upFWInfo, (JObject jObj, HttpResponseHeaders headers, WebHeaderCollection wcHeaders) =>
            {
                int rtn = jObj.GetValue("rtn", -1);
                if (rtn == 0)
                {
                    string strStatus = jObj.GetValue("status", "");
                    // Keeps the text before the first percent sign, so a status of "57%" gives
                    // "57".
                    var strProgress = strStatus.Remove(strStatus.IndexOf("%")); //只取%前的數字
                    // Any value other than exactly "100" clears both counters and leaves the
                    // estimate running.
                    if (strProgress != "100")
                    {
                        finishedCount = 0;
                        this.timeoutCount = 0;
                        return;
                    }
                    else
                    {
                        finishedCount += 1;
                        // Model 1 must report 100% on three polls in a row, and model 2 finishes
                        // on the first one. Other models keep polling until the timeout limit.
                        if ((3 <= finishedCount && info.modelID == 1) || info.modelID == 2)
                        {
                            this.FWUpgradeProgress = "100";
                            this.isFwProcessing = false;
                            this.deactivateFwProgressTimer();
                            Thread.Sleep(3000);
                            this.FWUpgrading = "Hidden";
                            this.fwUpgradeProgress = "0";
                            // Other listeners are told about the updated firmware before the page
                            // moves to the main page.
                            serverInfoManager.instance.raiseFirmwareUpdated(info.uuid);
                            navMainPageEventHandler?.Invoke();
                            return;
                        }
                    }
                }
                else
                {
                    // The FC-Timeout flag separates timeouts, which count toward the limit, from
                    // other errors, which reset the count.
                    var isTimeout = jObj.GetValue("FC-Timeout", false);
                    if (isTimeout)
                    {
                        this.timeoutCount += 1;
                        if (this.timeoutCount > 20)
                        {
                            dialog.Msg(Properties.Resources.com_warning, Properties.Resources.more_updatefw_fail);
                            this.isFwProcessing = false;
                            this.deactivateFwProgressTimer();
                            Thread.Sleep(3000);
                            this.FWUpgrading = "Hidden";
                            this.fwUpgradeProgress = "0";
                        }
                        else
                        {
                            if (this.timeoutCount > 2)
                            {
                                Console.WriteLine("{0} retrieveFwProgress ask to refresh token", DateTime.Now);
                                ConnMgr.instance.refresh_p2p_conn(info.uuid, true);
                            }
                        }
                        return;
                    }
                    else
                    {
                        this.timeoutCount = 0;
                    }
                }
            }, 10);
        }
    }

}
