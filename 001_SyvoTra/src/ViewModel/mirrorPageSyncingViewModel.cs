/*
 * Polls the active server's mirror status while a sync runs and shows the mirror peer's details in
 * a dialog. activateProgressTimer arms a one-shot timer that fires after five seconds. The
 * callback disarms the timer, queries the status and updates the status and detail text. It then
 * raises navMirrorPage5 when the status is "ok", raises navMirrorPage4Failed when there is no
 * active server, no reply or rtn is 1, and otherwise re-arms the timer. preeInfo fetches the peer
 * list, finds the serial number, connection state, alias and firmware, and opens deviceInfoDialog
 * on the UI thread.
 */
using SyvoTra.Helpers;
using SyvoTra.Module;
using SyvoTra.Module.httpAPI;
using SyvoTra.View.dialog;
using CommonClass;
using System;
using System.ComponentModel;
using System.Threading;
using Newtonsoft.Json.Linq;
using System.Net;
using System.Net.Http.Headers;
using SyvoTra.Model;
using SyvoTra.Module.Dialog;
using SyvoTra.Properties;
using System.Windows;
using System.Linq;
using SyvoTra.View;

namespace SyvoTra.ViewModel
{
    internal class mirrorPageSyncingViewModel : INotifyPropertyChanged
    {
        #region Event handlers
        public event PropertyChangedEventHandler PropertyChanged;
        private void RaisePropertyChanged(string propertyName)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The failed event is raised directly on the timer or API callback thread, not through the
        /// dispatcher.
        /// </summary>
        public event navMirrorPage4FailedHandler navMirrorPage4FailedEventHandler;
        public delegate void navMirrorPage4FailedHandler();

        public event navMirrorPage5Handler navMirrorPage5EventHandler;
        public delegate void navMirrorPage5Handler();
        #endregion

        /// <summary>
        /// Created lazily with period -1, so each tick fires once and the next poll must re-arm the
        /// timer explicitly.
        /// </summary>
        private Timer refreshTimer;

        public FCInfo unclaimFCInfo;

        private string txtMirStatus;
        public string TxtMirStatus
        {
            get
            {
                return txtMirStatus;
            }
            set
            {
                if (txtMirStatus != value)
                {
                    txtMirStatus = value;
                    RaisePropertyChanged("TxtMirStatus");
                }
            }
        }

        /// <summary>
        /// Unlike TxtMirStatus, this setter raises PropertyChanged even when the value is
        /// unchanged.
        /// </summary>
        private string _TxtSyncDetail;
        public string TxtSyncDetail
        {
            get
            {
                return _TxtSyncDetail;
            }
            set
            {
                _TxtSyncDetail = value;
                RaisePropertyChanged("TxtSyncDetail");
            }
        }
        /// <summary>
        /// While true, an "ok" status does not navigate and polling goes on.
        /// </summary>
        private bool breakingMirror;

        //MirrorPeerInfo Page
        private string mirrorSerialNumber;
        private string mirrorConnStatus;
        /// <summary>
        /// Delay in milliseconds before each status poll.
        /// </summary>
        private const int PROGRESS_UPDATE_DURATION = 5000;
        public string MirrorSerialNo
        {
            get
            {
                return mirrorSerialNumber;
            }
        }

        public string MirrorConnStatus
        {
            get
            {
                return mirrorConnStatus;
            }
        }

        public mirrorPageSyncingViewModel()
        {
            this.txtMirStatus = Resources.more_syncing;
            mirrorSerialNumber = Properties.Resources.com_loading;
            mirrorConnStatus = Properties.Resources.com_loading;
            breakingMirror = false;
        }

        /// <summary>
        /// If the timer already exists, Change restarts the five-second wait, so calling this twice
        /// only delays the next poll.
        /// </summary>
        public void activateProgressTimer()
        {
            if (refreshTimer == null)
            {
                refreshTimer = new Timer(cbRefreshMirrorProgress, null, PROGRESS_UPDATE_DURATION, -1);
            }
            else
            {
                refreshTimer.Change(PROGRESS_UPDATE_DURATION, -1);
            }
        }

        /// <summary>
        /// A due time of -1 stops further ticks; the timer object is kept so activateProgressTimer
        /// can re-arm it later.
        /// </summary>
        public void deactivateProgressTimer()
        {
            if (refreshTimer != null)
            {
                refreshTimer.Change(-1, -1);
            }
        }

        private void cbRefreshMirrorProgress(Object stateInfo)
        {
            // Disarming first means only one poll is in flight; the timer is re-armed only at the
            // end of the reply handling.
            deactivateProgressTimer();

            if (serverInfoManager.instance.ActiveServer == null)
            {
                this.navMirrorPage4FailedEventHandler?.Invoke();
                return ;
            }

            ZendafenAPI.getMirrorStatus(serverInfoManager.instance.ActiveServer.shallowCopy(), (JObject jObj, HttpResponseHeaders headers, WebHeaderCollection wcHeaders) => {

                if (jObj == null)
                {
                    this.navMirrorPage4FailedEventHandler?.Invoke();

                    return;
                }

                int rtn = jObj.GetValue<int>("rtn", -1);
                // Only rtn 1 ends polling here; a missing rtn (-1) or any other value continues,
                // for example {"rtn":2,"status":"busy"} updates the text and re-arms the timer.
                if (rtn == 1)
                {
                    this.navMirrorPage4FailedEventHandler?.Invoke();
                    return;
                }

                string status = jObj.GetValue<string>("status", "");
                string mirrorDetailState = jObj.GetValue<string>("detail_status", "");

                TxtMirStatus = Properties.Resources.more_syncing;
                // For example, a detail_status of "12" gives the items-to-be-synced text followed
                // by " : 12".
                TxtSyncDetail = Properties.Resources.more_itemstobesynced + " : " + mirrorDetailState;

                // Navigation happens only for status "ok" while breakingMirror is false; polling
                // then ends, so page 5 is not opened again by a later reply.
                if (status == "ok" && !breakingMirror)
                {
                    Application.Current.Dispatcher.BeginInvoke(new Action(() => {
                        mainWindowHelper.instance.hideBusyIndicator();
                        this.navMirrorPage5EventHandler?.Invoke(); }));
                    return;
                }

                // Any status other than "ok", or "ok" while breakingMirror is true, polls again
                // after five seconds.
                activateProgressTimer();
            });
        }

        /// <summary>
        /// Does nothing without an active server; the dialog opens only after the peer-info reply
        /// arrives.
        /// </summary>
        public void preeInfo()
        {
            deviceInfoDialog dlg = new deviceInfoDialog();

            if (serverInfoManager.instance.ActiveServer == null)
            {
                return;
            }

            ZendafenAPI.getMirrorPeerInfo(serverInfoManager.instance.ActiveServer.shallowCopy(), (JObject jObj, HttpResponseHeaders headers, WebHeaderCollection wcHeaders) => {
                if (jObj != null)
                {
                    Console.WriteLine(jObj.ToString());
                }
                int rtn = jObj.GetValue<int>("rtn", -1);
                string status = jObj.GetValue<string>("status", "");

                if (rtn == 0 && status == "ok")
                {
                    mirrorConnStatus = Resources.more_online;
                    JToken re = jObj.GetValue("list");
                    if (re == null)
                    {
                        return;
                    }

                    foreach (JObject singleObj in re)
                    {
                        if (serverInfoManager.instance.serverDic == null)
                        {
                            return;
                        }

                        foreach (string serverKey in serverInfoManager.instance.serverDic.Keys)
                        {
                            if (singleObj.GetValue<string>("id", "") == serverInfoManager.instance.serverDic[serverKey].macAddr)
                            {
                                mirrorSerialNumber = singleObj.GetValue<string>("sn", "");
                                break;
                            }
                        }
                    }
                }
                else
                {
                    mirrorConnStatus = Resources.com_offline;
                }

                // These stay as the loading text when no "Standby" entry shares the active
                // server's mirrorID.
                string aliasName = Properties.Resources.com_loading;
                string fwVersion = Properties.Resources.com_loading;
                if (serverInfoManager.instance.serverDic != null)
                {
                    lock (serverInfoManager.instance.serverDic)
                    {
                        // Uses a ToList snapshot taken under the table lock and keeps the first
                        // matching standby entry.
                        foreach (FCInfo mirrorPeerInfo in serverInfoManager.instance.serverDic.Values.ToList())
                        {
                            if (mirrorPeerInfo.mirrorRole == "Standby" && mirrorPeerInfo.mirrorID == serverInfoManager.instance.ActiveServer.mirrorID)
                            {
                                aliasName = mirrorPeerInfo.deviceAlias;
                                fwVersion = mirrorPeerInfo.deviceVer;
                                break;
                            }
                        }
                    }
                }

                // The dialog is built on the UI thread, owned by the main window, centred on it
                // and shown modally.
                Application.Current.Dispatcher.BeginInvoke(new Action(() => {
                    // The serial number and connection state are read when this UI action runs,
                    // after the callback has written them.
                    dlg = new deviceInfoDialog(aliasName, this.MirrorSerialNo, this.MirrorConnStatus, fwVersion);
                    dlg.Owner = Application.Current.MainWindow;
                    dlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    dlg.ShowDialog();
                }));
            });
        }
    }
}
