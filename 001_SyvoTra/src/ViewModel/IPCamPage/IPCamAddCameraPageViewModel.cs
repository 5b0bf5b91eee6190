/*
 * Lists the cameras that the active server discovers but that are not yet bound, for a page that
 * picks one to add. getUnbindedDevices empties the list and asks the server for its camera list.
 * It then drops every entry whose UID is already in IPCamManager's IPCamList, and either refills
 * the list through the dispatcher or shows a no-camera notice. The list is IPCamManager's
 * UnbindedCamList itself, so this view model and the manager share one collection.
 */
using SyvoTra.Helpers;
using SyvoTra.Model;
using SyvoTra.Module.Dialog;
using SyvoTra.Module.httpAPI;
using SyvoTra.Module.IPCamMgr;
using SyvoTra.Module.SettingMgr;
using SyvoTra.Properties;
using CommonClass;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Windows;

namespace SyvoTra.ViewModel.IPCamPage
{
    public class IPCamAddCameraPageViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public void RaisePropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        Dialog dialog;
        bool _nextBtnEnable;

        public IPCamAddCameraPageViewModel()
        {
            // Assigning through Devices replaces IPCamManager's UnbindedCamList with a new empty
            // collection, so creating this view model drops the manager's previous list.
            Devices = new System.Collections.ObjectModel.ObservableCollection<SyvoTra.Model.IPCamDeviceItem>();
            dialog = new Dialog();
        }

        /// <summary>
        /// Visible only when a server is active, its modelID isn't 1, and FWverComp rates its
        /// deviceVer above the given version string; a result of 0 or below keeps the button
        /// collapsed.
        /// </summary>
        public Visibility visManualFindBtn
        {
            get
            {
                if (serverInfoManager.instance.ActiveServer == null)
                {
                    return Visibility.Collapsed;
                }

                if (serverInfoManager.instance.ActiveServer.modelID == 1)
                {
                    return Visibility.Collapsed;
                }

                if (SettingMgrUtil.FWverComp(serverInfoManager.instance.ActiveServer.deviceVer, "0.02.0001.32") > 0)
                {
                    return Visibility.Visible;
                }

                return Visibility.Collapsed;
            }
        }
        
        public System.Collections.ObjectModel.ObservableCollection<IPCamDeviceItem> Devices
        {
            get
            {
                return IPCamManager.Instance.UnbindedCamList;
            }
            set
            {
                IPCamManager.Instance.UnbindedCamList = value;
                RaisePropertyChanged("Devices");
            }
        }

        /// <summary>
        /// Reads false whenever the list is empty, whatever was last set; the stored flag only
        /// matters once Devices has entries.
        /// </summary>
        public bool nextBtnEnable
        {
            get
            {
                if (Devices.Count <= 0)
                    return false;

                return _nextBtnEnable;
            }
            set
            {
                _nextBtnEnable = value;
                RaisePropertyChanged("nextBtnEnable");
            }
        }

        public void getUnbindedDevices()
        {
            if (serverInfoManager.instance.ActiveServer == null)
            {
                return;
            }

            // info supplies the uuid that the callback passes for each discovered device.
            FCInfo info = serverInfoManager.instance.ActiveServer.shallowCopy();

            // Cleared before the request, so the page shows an empty list and a disabled next
            // button while the busy indicator runs.
            Devices.Clear();
            RaisePropertyChanged("Devices");
            RaisePropertyChanged("nextBtnEnable");

            mainWindowHelper.instance.showBusyIndicator();
            ZendafenAPI.getCamList(info, (JObject jObj, HttpResponseHeaders fcheaders, WebHeaderCollection wcHeaders) =>
            {
                mainWindowHelper.instance.hideBusyIndicator();

                // A null reply only hides the indicator; no notice is shown and the list stays
                // empty.
                if(jObj == null)
                {
                    return;
                }
                 
                JToken jtoken = jObj.GetValue("Devices");
                if (jtoken != null)
                {
                    List<IPCamDeviceItem> jcolls = new List<IPCamDeviceItem>();
                    foreach (var item in jtoken)
                    {
                        // Entries that factoryByDiscover can't turn into a device come back null
                        // and are skipped.
                        IPCamDeviceItem device = IPCamDeviceItem.factoryByDiscover((JObject)item, info.uuid);
                        if (device != null)
                        {
                            bool isAdded = false;
                            if (IPCamManager.Instance.IPCamList != null)
                            {
                                // Linear scan by UID: with 5 discovered and 2 of them already in
                                // IPCamList, 3 reach jcolls.
                                foreach (IPCamDeviceItem db in IPCamManager.Instance.IPCamList)
                                {
                                    if (db.UID == device.UID)
                                    {
                                        isAdded = true;
                                        break;
                                    }
                                }
                            }

                            if (!isAdded)
                            {
                                jcolls.Add(device);
                            }
                        }
                    }

                    if (jcolls.Count > 0)
                    {
                        // The bound collection is changed through the application's dispatcher,
                        // where it is cleared again and refilled before both bindings are raised.
                        Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                        {
                            if (Devices == null)
                                Devices = new System.Collections.ObjectModel.ObservableCollection<IPCamDeviceItem>();

                            Devices.Clear();
                            foreach (IPCamDeviceItem jc in jcolls)
                            {
                                Devices.Add(jc);
                            }

                            RaisePropertyChanged("Devices");
                            RaisePropertyChanged("nextBtnEnable");
                        }));
                        return;
                    }
                }

                // Reached when the reply has no Devices token, or when every entry was null or
                // already bound.
                dialog.Msg(Resources.com_notice, Resources.more_nocamerafound, false, null);

            });
        }
    }
}
