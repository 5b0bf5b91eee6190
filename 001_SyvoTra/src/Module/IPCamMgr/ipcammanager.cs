/*
 * Keeps per-server camera lists keyed by server uuid, and exposes the active server's list through
 * IPCamList. refreshAddedCamList asks a server for its added cameras and builds items from the
 * reply. On the WPF dispatcher it then swaps those items into the dictionary, re-points activeCam
 * and raises updateMainPageEventHandler. updateCamList does the same swap for a list the caller
 * supplies. The shared instance comes from Instance, which is also the lock object around the
 * dictionary swaps.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using SyvoTra.Model;
using SyvoTra.Module.httpAPI;
using CommonClass;
using Newtonsoft.Json.Linq;

namespace SyvoTra.Module.IPCamMgr {
    public class IPCamManager : INotifyPropertyChanged {
        /// <summary>
        /// Maps a server uuid to that server's camera items, with one collection per server.
        /// </summary>
        private Dictionary<string, ObservableCollection<IPCamDeviceItem>> _IPCamDic;
        private ObservableCollection<IPCamDeviceItem> _unbindedCamList;

        #region //attribute
        #region
        public event PropertyChangedEventHandler PropertyChanged;
        private void RaisePropertyChanged(string propertyName) {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        public ObservableCollection<IPCamDeviceItem> IPCamList {
            // Yields null when there is no active server, no dictionary, or no entry for the
            // active server's uuid, so callers must test for null.
            get => (serverInfoManager.instance.ActiveServer == null) ? null : ((IPCamDic == null) ? null : ((!IPCamDic.ContainsKey(serverInfoManager.instance.ActiveServer.uuid)) ? null : IPCamDic[serverInfoManager.instance.ActiveServer.uuid]));
            set {
                // With no active server the assigned list is dropped and nothing is stored.
                if (serverInfoManager.instance.ActiveServer == null) return;
                if (IPCamDic == null) IPCamDic = new Dictionary<string, ObservableCollection<IPCamDeviceItem>>();
                IPCamDic[serverInfoManager.instance.ActiveServer.uuid] = value;
            }
        }

        public Dictionary<string, ObservableCollection<IPCamDeviceItem>> IPCamDic {
            get => _IPCamDic;
            set {
                _IPCamDic = value;
                RaisePropertyChanged("IPCamDic");
            }
        }

        public ObservableCollection<IPCamDeviceItem> UnbindedCamList {
            get => _unbindedCamList;
            set {
                _unbindedCamList = value;
                RaisePropertyChanged("UnbindedCamList");
            }
        }

        //当前正在处理的device
        public IPCamDeviceItem activeCam { get; set; }

        public IPCamDeviceItem activeUnbindedCam { get; set; }
        private static IPCamManager _instance;

        public static IPCamManager Instance {
            get {
                // Created lazily on first access.
                if (_instance == null) _instance = new IPCamManager();
                return _instance;
            }
        }
        #endregion

        #region //function
        public IPCamManager() {
            _IPCamDic = new Dictionary<string, ObservableCollection<IPCamDeviceItem>>();
        }

        public void setActiveCamDevice(int index) {
            // index + 1 > Count is the same test as index >= Count, so with 3 cameras an index of
            // 3 clears activeCam.
            if (IPCamList == null || index + 1 > IPCamList.Count) {
                activeCam = null;
            }
            else {
                activeCam = IPCamList[index];
            }
        }

        public void setActiveCamDevice(string camUid) {
            if (IPCamList == null) return;
            foreach (var d in IPCamList) {
                // The loop has no break, so the last item with a matching UID wins. With no match,
                // activeCam keeps its old value.
                if (d.UID == camUid) activeCam = d;
            }
        }

        public void clearActiveCamDevice() {
            activeCam = null;
            activeUnbindedCam = null;
        }

        public void refreshAddedCamList() {
            if (serverInfoManager.instance.ActiveServer == null) return;
            refreshAddedCamList(serverInfoManager.instance.ActiveServer.uuid);
        }

        public void refreshAddedCamList(string deviceUuid) {
            if (serverInfoManager.instance.serverDic == null) return;
            if (!serverInfoManager.instance.serverDic.ContainsKey(deviceUuid))
                return;

            // The reply handler reads uuid from this copy, not from the live dictionary entry.
            var info = serverInfoManager.instance.serverDic[deviceUuid].shallowCopy();
            ZendafenAPI.getAddedCamList(info, (jObj, fcheaders, wcHeaders) => {
                // Missing fields default to -1 and "", so only a reply with rtn 0 and status "ok"
                // is used.
                var rtn = jObj.GetValue("rtn", -1);
                var status = jObj.GetValue("status", "");
                if (rtn == 0 && "ok" == status) {
                    int timeOffset = jObj.GetValue<int>("time_offset", 0);
                    var array = jObj.GetValue("cam_list");
                    if (array != null) {
                        var devices = new ObservableCollection<IPCamDeviceItem>();
                        var index = 0;
                        foreach (var value in array) {
                            // index counts every array entry, including entries that factory
                            // rejects. If the second entry yields null, the third item still gets
                            // index 2.
                            var d = IPCamDeviceItem.factory((JObject) value, info.uuid, index, timeOffset);
                            if (d != null) {
                                devices.Add(d);
                                // The existing unbinded camera object is kept, and only its
                                // BitRate is refreshed from the matching new item.
                                if (activeUnbindedCam != null && activeUnbindedCam.UID == d.UID) {
                                    activeUnbindedCam.BitRate = d.BitRate;
                                }
                            }

                            index++;
                        }

                        // The dictionary swap, activeCam update and notification all run on the UI
                        // thread.
                        System.Windows.Application.Current.Dispatcher.BeginInvoke((Action) delegate {
                            lock (Instance) {
                                if (IPCamDic == null)
                                    IPCamDic = new Dictionary<string, ObservableCollection<IPCamDeviceItem>>();
                                // Remove comes before Add because Add throws on an existing key.
                                // Replacing an entry does not call the IPCamDic setter, so no
                                // PropertyChanged is raised, and listeners learn of the change
                                // through updateMainPageEventHandler below.
                                IPCamDic.Remove(info.uuid);
                                IPCamDic.Add(info.uuid, devices);
                            }

                            // The active camera is pointed at its new item, so its pages read the
                            // fresh state (a re-sign-in's status, for one).
                            if (activeCam != null && activeCam.ServerUid == info.uuid)
                                setActiveCamDevice(activeCam.UID);

                            updateMainPageEventHandler?.Invoke();
                        });
                    }
                }
            });
        }

        /// <summary>
        /// Returns null when there is no dictionary or no list stored for uuid.
        /// </summary>
        public ObservableCollection<IPCamDeviceItem> getIPCamList(string uuid) {
            if (IPCamDic == null) return null;
            return IPCamDic.ContainsKey(uuid) ? IPCamDic[uuid] : null;
        }

        public delegate void updateMainPageEvent();

        public event updateMainPageEvent updateMainPageEventHandler;

        public void updateMainPageCamInfo() {
            updateMainPageEventHandler?.Invoke();
        }

        /// <summary>
        /// Replaces the stored list for uuid under the same lock that refreshAddedCamList uses. It
        /// then notifies listeners on the caller's thread rather than through the dispatcher.
        /// </summary>
        public void updateCamList(ObservableCollection<IPCamDeviceItem> camlist, string uuid) {
            lock (Instance) {
                if (IPCamDic == null)
                    IPCamDic = new Dictionary<string, ObservableCollection<IPCamDeviceItem>>();
                IPCamDic.Remove(uuid);
                IPCamDic.Add(uuid, camlist);
            }

            updateMainPageEventHandler?.Invoke();
        }
        #endregion
    }
}
