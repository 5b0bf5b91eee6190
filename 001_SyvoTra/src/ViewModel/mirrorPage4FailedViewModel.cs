/*
 * Backs the page shown after mirroring fails, and undoes the mirror relation. performStopMirror
 * asks the server to break the active server's mirror relation. On success, or when the server
 * reports there is no relationship, the callback refreshes the device table fetched by the owner's
 * email. Each returned device is merged into serverInfoManager and the connection manager. The
 * standby partner's role and alias are then reset, and refresh and done events are raised on the
 * UI thread. The busy indicator is shown when each request goes out and hidden in its callback.
 * changeMirrorStatus separately clears the replicating flag on the live active server.
 */
using System.Windows;

using System.ComponentModel;
using Newtonsoft.Json.Linq;
using System.Net.Http.Headers;
using System;
using System.Collections.Generic;
using CommonClass;
using SyvoTra.Model;
using SyvoTra.Module.httpAPI;
using SyvoTra.Helpers;
using SyvoTra.Module;
using SyvoTra.Module.Dialog;
using SyvoTra.Module.ConnectionMgr;
using System.Net;


namespace SyvoTra.ViewModel
{
    class mirrorPage4FailedViewModel : INotifyPropertyChanged
    {
        //=========Event=========
        public event PropertyChangedEventHandler PropertyChanged;
        //=======================
        private SyvoTra.Module.Dialog.Dialog dialog;

        //*===============Event===============*//
        public event breakMirrorDoneHandler breakMirrorDoneEventHandler;
        public delegate void breakMirrorDoneHandler();

        public event refreshDeviceListHandler refreshDeviceListEventHandler;
        public delegate void refreshDeviceListHandler();


        private const int PROGRESS_UPDATE_DURATION = 5000;
        public mirrorPage4FailedViewModel()
        {
        }

        private void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Does nothing when there is no active server; otherwise the request is built from a
        /// shallowCopy of it.
        /// </summary>
        public void performStopMirror()
        {
            if (serverInfoManager.instance.ActiveServer == null)
            {
                return;
            }
            ZendafenAPI.breakMirrorRelation(serverInfoManager.instance.ActiveServer.shallowCopy(), cbStopMirror);
            Application.Current.Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    mainWindowHelper.instance.showBusyIndicator();
                }));
        }

        /// <summary>
        /// Two replies lead to the refresh: rtn 0 with status "ok", and rtn 1 with the exact text
        /// "There is no mirror relationship.", meaning the relation is already gone. Anything else,
        /// including missing fields read as rtn -1 and status "", shows the failure dialog. For
        /// example, {"rtn":1,"status":"busy"} is logged and reported as a failure.
        /// </summary>
        private void cbStopMirror(JObject jObj, HttpResponseHeaders headers, WebHeaderCollection wcHeaders)
        {
            Application.Current.Dispatcher.BeginInvoke(
                    new Action(() =>
                    {
                        mainWindowHelper.instance.hideBusyIndicator();
                    }));

            dialog = new SyvoTra.Module.Dialog.Dialog();
            if (jObj == null)
            {
                dialog.Msg1btn(Properties.Resources.more_breakmirror_fail, Properties.Resources.login_tryagainlater);
                return;
            }
            Console.WriteLine("[performStopMirror4]" + jObj.ToString());
            string status = jObj.GetValue<string>("status", "");
            int rtn = jObj.GetValue<int>("rtn", -1);
            if (rtn == 0 && "ok" == status)
            {
                //Write these code to renew the server info
                renewServerInfo();
                return;
            }
            else if ( 1 == rtn && "There is no mirror relationship." == status)
            {
                renewServerInfo();

                return;
            }
                      
            else
            {
                Console.WriteLine("rtn == 1, status = {0}", status);
                dialog.Msg1btn(Properties.Resources.more_breakmirror_fail, Properties.Resources.login_tryagainlater);
                return;
            }
        }

        /// <summary>
        /// Starts the second request of the break sequence; CBConnTable2Step1 continues it.
        /// </summary>
        private void renewServerInfo()
        {
            if (serverInfoManager.instance.ActiveServer == null)
            {
                return;
            }
            PubAPI.getMapConnTableFromEmail(serverInfoManager.instance.ActiveServer.shallowCopy().ownerId, CBConnTable2Step1);
            Application.Current.Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    mainWindowHelper.instance.showBusyIndicator();
                }));
        }

        /// <summary>
        /// Each entry of euid_list is parsed with the active server's password. Entries without a
        /// uuid are skipped, and the rest are stored in serverInfoManager keyed by uuid and passed
        /// to ConnMgr. A missing euid_list counts as empty. A null reply or a non-zero rtn skips
        /// the merge, but the indicator is still hidden and the standby reset and events still run.
        /// </summary>
        private void CBConnTable2Step1(JObject jsonObj, HttpResponseHeaders headers, WebHeaderCollection wcHeaders)
        {
            if (jsonObj != null)
            {
                int rtn = jsonObj.GetValue<int>("rtn", -1);
                if (rtn == 0)
                {
                    JToken euid_list = jsonObj.GetValue("euid_list");
                    if (euid_list == null)
                    {
                        euid_list = new JArray();
                    }
                    foreach (JObject json_v in euid_list)
                    {
                        // Stops merging if the active server disappears partway through the list.
                        if (serverInfoManager.instance.ActiveServer == null)
                        {
                            break;
                        }
                        FCInfo fc = serverInfoManager.instance.ActiveServer.shallowCopy();
                        FCInfo cInfo = FCInfo.getInfoFromObject(json_v, fc.password);

                        if (cInfo.uuid != null && cInfo.uuid != "")
                        {
                            KeyValuePair<string, FCInfo> kvPair = new KeyValuePair<string, FCInfo>(cInfo.uuid, cInfo);
                            serverInfoManager.instance.updateServerInfo(kvPair);
                            ConnMgr.instance.add_fcinfo(kvPair.Value, false);
                           
                        }
                       
                    }
                }
            }
            Application.Current.Dispatcher.BeginInvoke(
                    new Action(() =>
                    {
                        mainWindowHelper.instance.hideBusyIndicator();
                    }));

            //Change the status(in CBClose) about the standby device which was paired with this device
            if (serverInfoManager.instance.serverDic != null)
            {
                if (serverInfoManager.instance.ActiveServer == null)
                {
                    return;
                }
                FCInfo fc = serverInfoManager.instance.ActiveServer.shallowCopy();
                string mirrorID = string.Copy(fc.mirrorID);
                // After the break, the active server's copy may carry no mirror ID. In that case
                // the ID is taken from the serverDic entry with the same macAddr. For example, the
                // copy has "" and the dictionary entry has "m1", so the standby with "m1" is
                // searched next.
                if (mirrorID == string.Empty)
                {
                    //Remove the mirror relationship of standby device
                    foreach (FCInfo activeFC in serverInfoManager.instance.serverDic.Values)
                    {
                        if (activeFC.macAddr == fc.macAddr)
                        {
                            mirrorID = string.Copy(activeFC.mirrorID);
                            break;
                        }
                    }
                }
                // Only the first entry whose mirrorID matches and whose role is "Standby" is
                // changed: its role is cleared and its alias becomes the active alias plus "-M",
                // so "Office" gives "Office-M". An empty mirrorID ends the loop at once and
                // nothing changes.
                foreach (FCInfo activeFC in serverInfoManager.instance.serverDic.Values)
                {
                    //if we got no device, do nothing
                    if (mirrorID == "")
                        break;
                    //update standby device mirror relationship
                    if (string.Copy(activeFC.mirrorID) == mirrorID
                        && activeFC.mirrorRole == "Standby")
                    {
                        activeFC.mirrorRole = "";
                        activeFC.deviceAlias = string.Format("{0}-M", fc.deviceAlias);
                        break;
                    }
                } //end foreach
            }
            // The device list refresh is raised before the done event, both on the UI thread.
            Application.Current.Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    refreshDeviceListEventHandler?.Invoke();
                    breakMirrorDoneEventHandler?.Invoke();
                }));
        }

        /// <summary>
        /// Changes the live ActiveServer, not a copy, so other code that reads the flag sees
        /// mirroring as stopped.
        /// </summary>
        public void changeMirrorStatus()
        {
            if (serverInfoManager.instance.ActiveServer != null)
            {
                serverInfoManager.instance.ActiveServer.mirrorReplicating = false;
            }
        }
    }
}
