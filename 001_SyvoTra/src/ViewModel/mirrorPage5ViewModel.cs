/*
 * Holds the mirror peer's alias, serial number, connection state and firmware version for display,
 * and runs the request that breaks a mirror pair. updateMirrorPeerInfo asks the active server for
 * its peer list and takes the serial number from the entry whose id matches a known device's
 * macAddr. It takes the alias and firmware from the device table entry in the "Standby" role that
 * shares the active server's mirrorID. performBreakMirror queues the busy indicator and sends the
 * break request. On success it clears the mirror role and ID on both the standby entry and the
 * active server, then raises refreshDeviceList and navMirrorPage0 on the UI dispatcher.
 */
using SyvoTra.Helpers;
using SyvoTra.Model;
using SyvoTra.Module.Dialog;
using SyvoTra.Module.httpAPI;
using SyvoTra.Properties;
using SyvoTra.View.dialog;
using CommonClass;
using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Windows;

namespace SyvoTra.ViewModel
{
    class mirrorPage5ViewModel:INotifyPropertyChanged
    {
        /// <summary>
        /// Created again on every break-mirror reply and used only to show the failure message.
        /// </summary>
        private Dialog dialog;
        #region Event handlers
        public event PropertyChangedEventHandler PropertyChanged;
        private void RaisePropertyChanged(string propertyName)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        public event navMirrorPage0Handler navMirrorPage0EventHandler;
        public delegate void navMirrorPage0Handler();

        public event refreshDeviceListHandler refreshDeviceListEventHandler;
        public delegate void refreshDeviceListHandler();
        #endregion

        public FCInfo unclaimFCInfo;

        //MirrorPeerInfo Page
        private string mirrorAliasName;
        private string mirrorSerialNumber;
        private string mirrorConnStatus;
        private string mirrorFWVersion;
        /// <summary>
        /// These getters have no setters; updateMirrorPeerInfo writes the backing fields directly
        /// and raises no PropertyChanged, so a bound view sees new values only when it reads them
        /// again.
        /// </summary>
        public string MirrorAliasName
        {
            get
            {
                return mirrorAliasName;
            }
        }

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

        public string MirrorFWVersion
        {
            get
            {
                return mirrorFWVersion;
            }
        }

        /// <summary>
        /// All four values show the loading text until the first peer-info reply replaces them.
        /// </summary>
        public mirrorPage5ViewModel()
        {
            mirrorAliasName = Properties.Resources.com_loading;
            mirrorSerialNumber = Properties.Resources.com_loading;
            mirrorConnStatus = Properties.Resources.com_loading;
            mirrorFWVersion = Properties.Resources.com_loading;
        }

        /// <summary>
        /// Does nothing without an active server; the reply is handled inside the callback passed
        /// to getMirrorPeerInfo.
        /// </summary>
        public void updateMirrorPeerInfo()
        {
            if (serverInfoManager.instance.ActiveServer == null)
            {
                return;
            }

            // The request gets the result of shallowCopy rather than the live ActiveServer object.
            ZendafenAPI.getMirrorPeerInfo(serverInfoManager.instance.ActiveServer.shallowCopy(), (JObject jObj, HttpResponseHeaders headers, WebHeaderCollection wcHeaders) => {
                if (jObj != null)
                {
                    Console.WriteLine(jObj.ToString());
                }

                // Missing keys fall back to -1 and "", so a reply without rtn or status takes the
                // offline branch.
                int rtn = jObj.GetValue<int>("rtn", -1);
                string status = jObj.GetValue<string>("status", "");

                // Only rtn 0 together with status "ok" counts as online; any other pair shows
                // offline.
                if (rtn == 0 && status == "ok")
                {
                    mirrorConnStatus = Resources.more_online;
                    JToken re = jObj.GetValue("list");
                    if (re == null)
                    {
                        // Returning here, or on a null device table below, also skips the alias
                        // and firmware lookup at the end.
                        return;
                    }

                    // Every list entry is checked against every device's macAddr, and break leaves
                    // only the inner loop, so when two entries match, the serial number from the
                    // later one is kept.
                    foreach (JObject singleObj in re)
                    {
                        if (serverInfoManager.instance.serverDic == null)
                        {
                            return;
                        }

                        foreach (string serverKey in serverInfoManager.instance.serverDic.Keys)
                        {
                            if(singleObj.GetValue<string>("id", "") == serverInfoManager.instance.serverDic[serverKey].macAddr)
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

                // This lookup runs after both online and offline replies, as long as the device
                // table exists.
                if (serverInfoManager.instance.serverDic != null)
                {
                    lock (serverInfoManager.instance.serverDic)
                    {
                        // Iterates a ToList snapshot taken under the table lock and keeps the
                        // first "Standby" entry whose mirrorID equals the active server's.
                        foreach (FCInfo mirrorPeerInfo in serverInfoManager.instance.serverDic.Values.ToList())
                        {
                            if (mirrorPeerInfo.mirrorRole == "Standby" && mirrorPeerInfo.mirrorID == serverInfoManager.instance.ActiveServer.mirrorID)
                            {
                                mirrorAliasName = mirrorPeerInfo.deviceAlias;
                                mirrorFWVersion = mirrorPeerInfo.deviceVer;
                                break;
                            }
                        }
                    }
                }
            });
        }

        /// <summary>
        /// The busy indicator is queued after the request is sent, and the reply callback queues
        /// its removal.
        /// </summary>
        public void performBreakMirror()
        {
            if (serverInfoManager.instance.ActiveServer == null)
            {
                return;
            }

            // Kept in a local so the callback can read the alias, mirrorID and macAddr it had when
            // the request was sent.
            FCInfo unmirrorCloud = serverInfoManager.instance.ActiveServer.shallowCopy();

            ZendafenAPI.breakMirrorRelation(unmirrorCloud,
                    (JObject jObj, HttpResponseHeaders headers, WebHeaderCollection wcHeaders) =>
                    {
                        // The indicator is hidden whatever the outcome, before the reply is
                        // examined.
                        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            mainWindowHelper.instance.hideBusyIndicator();
                        })); 

                        this.dialog = new Dialog();
                        // Handle response
                        Console.WriteLine("[performStopMirror5]" + jObj?.ToString());
                        string status = jObj.GetValue<string>("status", "");
                        int rtn = jObj.GetValue<int>("rtn", -1);
                        if (rtn == 0 && "ok" == status)
                        {
                            if (serverInfoManager.instance.serverDic != null)
                            {
                                // When the copy has no mirrorID, it is taken from the device table
                                // entry with the same macAddr.
                                string mirrorID = string.Copy(unmirrorCloud.mirrorID);
                                if (mirrorID == string.Empty)
                                {
                                    foreach (FCInfo server in serverInfoManager.instance.serverDic.Values)
                                    {
                                        if (server.macAddr == unmirrorCloud.macAddr)
                                        {
                                            mirrorID = string.Copy(server.mirrorID);
                                            break;
                                        }
                                    }
                                }

                                // Finds the "Standby" partner with that mirrorID and clears the
                                // role and ID on it and on ActiveServer; the local copy
                                // unmirrorCloud is left unchanged.
                                foreach (FCInfo server in serverInfoManager.instance.serverDic.Values)
                                {
                                    if (string.Copy(server.mirrorID) == mirrorID && server.mirrorRole == "Standby")
                                    {
                                        server.mirrorRole = "";
                                        server.mirrorID = "";
                                        serverInfoManager.instance.ActiveServer.mirrorRole = "";
                                        serverInfoManager.instance.ActiveServer.mirrorID = "";
                                        // Example: if the active alias is "Office", the standby
                                        // entry is renamed "Office-M" unless it is already called
                                        // that.
                                        if (server.deviceAlias + "-M" != unmirrorCloud.deviceAlias)
                                        {
                                            server.deviceAlias = string.Format(unmirrorCloud.deviceAlias + "-M");
                                        }
                                        break;
                                    }
                                }
                            }

                            // Both handlers run on the UI thread, and the device list is refreshed
                            // before navigating back to page 0.
                            Application.Current.Dispatcher.BeginInvoke(new Action(() => {
                                this.refreshDeviceListEventHandler?.Invoke();
                                this.navMirrorPage0EventHandler?.Invoke();
                            }));
                        }
                        else
                        {
                            Console.WriteLine("rtn == 1, status = {0}", status);
                            // Shown for every reply that is not rtn 0 with status "ok".
                            this.dialog.Msg1btn(Resources.more_breakmirror_fail, Resources.login_tryagainlater);
                        }

                    });

            Application.Current.Dispatcher.BeginInvoke(new Action(() => {
                mainWindowHelper.instance.showBusyIndicator();
            }));
        }

        /// <summary>
        /// Clears the replicating flag on the active server; does nothing when there is none.
        /// </summary>
        public void changeMirrorStatus()
        {
            if (serverInfoManager.instance.ActiveServer != null)
            {
                serverInfoManager.instance.ActiveServer.mirrorReplicating = false;
            }
        }

        private void prePage(object obj)
        {
        }
    }
}
