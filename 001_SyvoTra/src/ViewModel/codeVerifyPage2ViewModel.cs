/*
 * Backs the second code verification page: it holds the entered code, enables Verify once a code
 * is typed, resends the validation email and raises navigation and toast events for the view. It
 * also follows a firmware upgrade. upgradeFwVersion asks the server to start one, then a one-shot
 * timer fires, polls the progress, shows an estimated percentage and is re-armed from the poll's
 * outcome. Polling ends after three consecutive 100% reports for model 1 or 2, or after more than
 * 20 consecutive misses; both outcomes raise navMainPageEventHandler. upFWInfo, timeoutCount and
 * finishedCount are shared between timer ticks and request callbacks.
 */
using SyvoTra.Helpers;
using SyvoTra.Model;
using SyvoTra.Module;
using SyvoTra.Module.ConnectionMgr;
using SyvoTra.Module.Dialog;
using SyvoTra.Module.httpAPI;
using SyvoTra.Properties;
using SyvoTra.View.dialog;
using CommonClass;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net.Http.Headers;
using System.Net;
using System.Threading;
using System.Windows;

namespace SyvoTra.ViewModel
{
    public class codeVerifyPage2ViewModel  : INotifyPropertyChanged 
    {
        private SyvoTra.Module.Dialog.Dialog dlg;

        /// <summary>
        /// Delay in milliseconds before each poll. Because the timer is one-shot, each poll waits
        /// this long after the timer is re-armed.
        /// </summary>
        private const int PROGRESS_UPDATE_DURATION = 10000;

        private Module.Dialog.Dialog dialog;
        private FCInfo upFWInfo;
        private System.Threading.Timer fwRefreshTimer;
        private Random rnd = new Random();
        public String fwVersion = "";

        /// <summary>
        /// Holds "Visible" or "Hidden". It becomes Visible when an upgrade starts and goes back to
        /// Hidden when the upgrade finishes or fails.
        /// </summary>
        private string fwUpgrading = "Hidden";

        public event PropertyChangedEventHandler PropertyChanged;
        private void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public RelayCommand cmdNavBack { get; set; }
        public RelayCommand cmdSendAgain { get; set; }
        public RelayCommand cmdNavVerifyCode { get; set; }
        public delegate void navSendAgainHandler();
        public event navSendAgainHandler navSendAgainEventHandler;

        public delegate void navVerifyHandler();
        public event navVerifyHandler navVerifyEventHandler;

        public delegate void navBackHandler();
        public event navBackHandler navBackEventHandler;

        public delegate void showToast();
        public event showToast showToastEventHandler;

        public delegate void navMainPageHandler(bool isClaimedDevice);
        public event navMainPageHandler navMainPageEventHandler;

        public codeVerifyPage2ViewModel()
        {
            cmdSendAgain = new RelayCommand(navSendAgain);
            cmdNavVerifyCode = new RelayCommand(navNavVerifyCode);
            cmdNavBack = new RelayCommand(navBack);

            this.dlg = new Module.Dialog.Dialog();
            this.fwUpgradeProgress = "0";

            this.dialog = new Module.Dialog.Dialog();
        }
       
        public string FWUpgrading
        {
            get { return fwUpgrading; }
            set
            {
                fwUpgrading = value;
                RaisePropertyChanged("FWUpgrading");
            }
        }

        private string txtFWUpgradeProgress;

        /// <summary>
        /// Joins the localized updating text with the current progress, so "57" appears as that
        /// text followed by "57%". It has no setter, and bindings learn of changes only through the
        /// notification raised by FWUpgradeProgress.
        /// </summary>
        public string TxtFWUpgradeProgress
        {
            get { return string.Format("{0} {1}%", SyvoTra.Properties.Resources.more_updatingfw, fwUpgradeProgress); }
        }

        private string fwUpgradeProgress;
        /// <summary>
        /// Raises notifications for this property and TxtFWUpgradeProgress, and only when the value
        /// differs. The reset paths write fwUpgradeProgress directly and raise nothing.
        /// </summary>
        public string FWUpgradeProgress
        {
            get { return fwUpgradeProgress; }
            set
            {
                if (fwUpgradeProgress != value)
                {
                    fwUpgradeProgress = value;
                    txtFWUpgradeProgress = string.Format("{0}%", fwUpgradeProgress); 
                    RaisePropertyChanged("FWUpgradeProgress");
                    RaisePropertyChanged("TxtFWUpgradeProgress");
                }
            }
        }

        private string _strCode = "";
        private double _opaVerify = 0.5;
        private bool _enbVerify;
        private bool _enbSendAgain = true;
        private bool _enbSendAgain2 = true;
        private bool _visSent;
        private double _opaSent;

        /// <summary>
        /// Any non-empty code enables Verify at full opacity, and an empty one disables it at 0.5.
        /// The backing fields are written here and then announced, because the enbVerify and
        /// opaVerify setters store without notifying.
        /// </summary>
        public string strCode
        {
            get
            {
                return _strCode;
            }
            set
            {
                _strCode = value;
                if (_strCode == "")
                {
                    _enbVerify = false;
                    _opaVerify = 0.5;
                }
                else
                {
                    _enbVerify = true;
                    _opaVerify = 1.0;
                }
                RaisePropertyChanged("enbVerify");
                RaisePropertyChanged("opaVerify");
            }
        }

        public bool enbVerify
        {
            get
            {
                return _enbVerify;
            }
            set
            {
                _enbVerify = value;
            }
        }

        public double opaVerify
        {
            get
            {
                return _opaVerify;
            }
            set
            {
                _opaVerify = value;
            }
        }

        /// <summary>
        /// This setter and the ones below only store the value. The class changes the fields itself
        /// and then raises the notifications.
        /// </summary>
        public bool enbSendAgain
        {
            get
            {
                return _enbSendAgain;
            }
            set
            {
                _enbSendAgain = value;
            }
        }

        public bool enbSendAgain2
        {
            get
            {
                return _enbSendAgain2;
            }
            set
            {
                _enbSendAgain2 = value;
            }
        }
       

        public bool visSent
        {
            get
            {
                return _visSent;
            }
            set
            {
                _visSent = value;
            }
        }

        public double opaSent
        {
            get
            {
                return _opaSent;
            }
            set
            {
                _opaSent = value;
            }
        }

        /// <summary>
        /// finishedCount counts consecutive 100% progress reports. timeoutCount counts consecutive
        /// misses, meaning a missing token or an FC-Timeout reply.
        /// </summary>
        private int finishedCount = 0, timeoutCount = 0;

        private void navNavVerifyCode(object obj)
        {
            // The code goes into the shared server info before the event fires, so a handler
            // reading it there sees the new value.
            serverInfoManager.instance.claim_validation_code = strCode;
            if (navVerifyEventHandler != null)
                navVerifyEventHandler();
        }

        /// <summary>
        /// Does nothing when no claim email is stored. Otherwise both send-again buttons stay
        /// disabled until CBapi reports back.
        /// </summary>
        private void navSendAgain(object obj)
        {
            string email = serverInfoManager.instance.claim_device_email;
            if (email == "")
                return;

            PubAPI.sendValidateEmail(email, CBapi);

            _enbSendAgain = false;
            _enbSendAgain2 = false;
            RaisePropertyChanged("enbSendAgain");
            RaisePropertyChanged("enbSendAgain2");
        }

        /// <summary>
        /// The send-again buttons are re-enabled before any check, so every outcome releases them,
        /// a null reply included. A nonzero rtn shows the login_sendcode_5min warning when debug is
        /// "ignore request", and the send-fail notice otherwise. An rtn of 0 shows the toast.
        /// </summary>
        public void CBapi(JObject jsonObj, HttpResponseHeaders headers, WebHeaderCollection wcHeaders)
        {
            _enbSendAgain = true;
            _enbSendAgain2 = true;
            RaisePropertyChanged("enbSendAgain");
            RaisePropertyChanged("enbSendAgain2");

            if (jsonObj == null)
            {
                dlg.jsonNull();
                return;
            }

            int rtn = (int)jsonObj.GetValue("rtn", -1);
            string debug = (string)jsonObj.GetValue("debug", "");
            if (rtn != 0)
            {
                if (debug == "ignore request")
                {
                    dlg.Msg1btn(Resources.com_warning, Resources.login_sendcode_5min);
                }
                else
                {
                    dlg.Msg1btn(Resources.com_notice, Resources.login_sendcode_fail);
                }

            }
            else
            {
                toastMsg();
            }
            
        }

        public void toastMsg()
        {
            if (showToastEventHandler != null)
                showToastEventHandler();
        }

        private void navBack(object obj)
        {
            if (navBackEventHandler != null)
                navBackEventHandler();
        }

        /// <summary>
        /// Needs an active server. The request uses the object returned by shallowCopy, and that
        /// same object becomes upFWInfo for later polls. Only rtn 0 together with status "ok"
        /// starts polling.
        /// </summary>
        public void upgradeFwVersion()
        {
            if(serverInfoManager.instance.ActiveServer == null)
            {
                return;
            }

            FCInfo copyInfo = serverInfoManager.instance.ActiveServer.shallowCopy();
            ZendafenAPI.fwUpgrade(copyInfo, (jObj2, headers2, wcHeaders2) =>
            {
                string status = (string)jObj2.GetValue("status", "");
                int rtn = (int)jObj2.GetValue("rtn", -1);
                if ((rtn == 0) && "ok" == status)
                {
                    upFWInfo = copyInfo;
                    FWUpgrading = "Visible";
                    activateFwProgressTimer();
                }
            });

        }

        /// <summary>
        /// Creates the timer on first use and only re-arms it afterwards. A period of Infinite
        /// makes each arming fire once, so polling continues only while something calls this method
        /// again.
        /// </summary>
        public void activateFwProgressTimer()
        {
            if (fwRefreshTimer == null)
                fwRefreshTimer = new Timer(new TimerCallback(cbRefreshFWUpgradingProgress), null, PROGRESS_UPDATE_DURATION, System.Threading.Timeout.Infinite);
            else
                fwRefreshTimer.Change(PROGRESS_UPDATE_DURATION, System.Threading.Timeout.Infinite);
        }

        /// <summary>
        /// Cancels a pending tick without disposing the timer, so activateFwProgressTimer can
        /// re-arm it.
        /// </summary>
        public void deactivateFwProgressTimer()
        {
            if (fwRefreshTimer != null)
                fwRefreshTimer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
        }

        /// <summary>
        /// System.Threading.Timer runs this on a thread-pool thread. The timer is stopped first,
        /// and retrieveFwProgress or its callback re-arms it. The percentage shown is an estimate:
        /// each tick adds 6 to 8, because Next's upper bound is exclusive, and caps the result at
        /// 99. For example, 40 plus 7 gives 47, and 95 plus 6 gives 99.
        /// </summary>
        private void cbRefreshFWUpgradingProgress(object stateInfo)
        {
            deactivateFwProgressTimer();
            retrieveFwProgress();
            
            int fakeProgressNum = 0;
            
                fakeProgressNum = Helpers.Utilities.Convert2.ToInt32(fwUpgradeProgress) + rnd.Next(6, 9);
                if (fakeProgressNum >= 100)
                {
                    fakeProgressNum = 99;
                }
            FWUpgradeProgress = fakeProgressNum.ToString();
        }

        /// <summary>
        /// Returns without re-arming when no upgrade is active, which ends polling. A missing auth
        /// or zendafen token counts as a miss. From the third miss on, ConnMgr is asked to refresh
        /// the connection, and on the 21st the progress is hidden and the failure dialog is shown.
        /// </summary>
        private void retrieveFwProgress()
        {
            if (upFWInfo == null)
            {
                return;
            }
            else if (upFWInfo.authToken == null || "" == upFWInfo.zendafenToken)
            {
                timeoutCount++;
                if (timeoutCount > 20)
                {
                    FWUpgrading = "Hidden";
                    fwUpgradeProgress = "0";
                    // Runs on the main window's dispatcher because the caller is off the UI
                    // thread. The dialog is modal, so navigation with false happens only after it
                    // is closed.
                    Application.Current.MainWindow.Dispatcher.BeginInvoke(new Action(
                    () =>
                    {
                        new View.dialog.messageDialog(
                            Resources.com_warning,
                            Resources.more_updatefw_fail, false) { Owner = Application.Current.MainWindow, WindowStartupLocation = WindowStartupLocation.CenterOwner }.ShowDialog();
                        if (navMainPageEventHandler != null)
                            navMainPageEventHandler(false);
                    }));
                }
                else if (timeoutCount > 2)
                {
                    Console.WriteLine("{0} retrieveFwProgress ask to refresh token", DateTime.Now);
                    ConnMgr.instance.refresh_p2p_conn(upFWInfo.uuid, true);
                }

                // Polling goes on after a miss, so the refresh and the failure above are reached.
                if (timeoutCount <= 20)
                {
                    activateFwProgressTimer();
                }
                return;
            }

            // When the text before the first % is not exactly "100", or there is no %, both
            // counters reset. A "100" reading counts toward finishing. After three in a row, and
            // only for modelID 1 or 2, progress is set to 100, polling stops and the update is
            // announced; other models keep polling.
            ZendafenAPI.fwProgress(upFWInfo, (jObj, headers, wcHeaders) =>
            {
                int rtn = (int)jObj.GetValue("rtn", -1);
                if (rtn == 0)
                {
                    string status = (string)jObj.GetValue("status", "");
                    int percentIndex = status.IndexOf("%");

                    if (percentIndex < 0 || !status.Remove(percentIndex).Equals("100"))
                    {
                        finishedCount = 0;
                        timeoutCount = 0;
                    }
                    else
                    {
                        finishedCount++;
                        if (finishedCount >= 3 &&( 1 == upFWInfo.modelID || 2 == upFWInfo.modelID))
                        {
                            FWUpgradeProgress = "100";
                            deactivateFwProgressTimer();
                            FWUpgrading = "Hidden";
                            fwUpgradeProgress = "0";
                            serverInfoManager.instance.raiseFirmwareUpdated(upFWInfo.uuid);
                            if (navMainPageEventHandler != null)
                                navMainPageEventHandler(true);
                            return;
                        }
                    }
                    activateFwProgressTimer();
                }
                else
                {
                // A failed reply flagged FC-Timeout counts as a miss with the same thresholds as
                // the token check. The refresh starts from the third miss, and failure comes on
                // the 21st after a three-second pause on this thread. A failure without the flag
                // clears the miss count and polling goes on.
                bool bTimeOut = (bool)jObj.GetValue("FC-Timeout", false);
                    if (bTimeOut)
                    {
                        timeoutCount++;
                        if (timeoutCount > 20)
                        {
                            deactivateFwProgressTimer();
                            System.Threading.Thread.Sleep(3000);
                            FWUpgrading = "Hidden";
                            fwUpgradeProgress = "0";
                            Application.Current.MainWindow.Dispatcher.BeginInvoke(new Action(
                            () =>
                            {
                                new View.dialog.messageDialog(
                                    Resources.com_warning,
                                    Resources.more_updatefw_fail,false) { Owner = Application.Current.MainWindow, WindowStartupLocation = WindowStartupLocation.CenterOwner }.ShowDialog();
                                if (navMainPageEventHandler != null)
                                    navMainPageEventHandler(false);
                            }));
                            return;
                        }
                        else if (timeoutCount > 2)
                        {
                            Console.WriteLine("{0} retrieveFwProgress ask to refresh token", DateTime.Now);
                            ConnMgr.instance.refresh_p2p_conn(upFWInfo.uuid, true);
                        }
                    }//end of fc-timout
                    else
                    {
                        timeoutCount = 0;
                    }
                    activateFwProgressTimer();
                }
            }, 10);

        }
    }

    
}
