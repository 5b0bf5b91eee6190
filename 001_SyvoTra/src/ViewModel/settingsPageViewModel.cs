using SyvoTra.Helpers;
using SyvoTra.Model;
using baseModel = SyvoTra.Model.baseModel;
using SyvoTra.Module.ConnectionMgr;
using SyvoTra.Module.DataBase;
using SyvoTra.Module.Dialog;
using SyvoTra.Module.httpAPI;
using SyvoTra.Module.LoginDevice;
using SyvoTra.Module.NotificationMgr;
using SyvoTra.Module.SettingMgr;
using SyvoTra.Module.SyncAgent;
using SyvoTra.Module.Webdav;
using SyvoTra.View;
using SyvoTra.View.dialog;
using CommonClass;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net.Http.Headers;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
 
namespace SyvoTra.ViewModel
{

    /// <summary>
    /// Bindings find properties by the name string passed to RaisePropertyChanged, so renaming a
    /// property means updating every string that refers to it, including those raised from other
    /// setters and callbacks.
    /// </summary>
    class settingsPageViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Also used to make WPF re-read computed getters such as FWAvailable, RAIDLevel and
        /// SelectedBrtIndex whose values change without their own setter running.
        /// </summary>
        public void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #region private or temp variable.
        //apollo update info
        private bool isFwProcessing = false;
        /// <summary>
        /// Set to false in the constructor; no other member of this class reads or writes it.
        /// </summary>
        private bool isFetchingFwProgress = false;
        /// <summary>
        /// Created on the first call to activateFwProgressTimer and reused afterwards; its period
        /// is Infinite, so each tick fires once and must be re-armed explicitly.
        /// </summary>
        private System.Threading.Timer fwRefreshTimer = null;
        /// <summary>
        /// Index read by RAIDLevel: 0 none, 1 stripe, 2 raid1, 3 linear. The initial 2 makes the
        /// page show raid1 until the local store or the device reports a level.
        /// </summary>
        private int _selectedRaid = 2;
        /// <summary>
        /// Shared by most message calls; SelectedBrtIndex replaces it with a new Dialog before
        /// showing its warning.
        /// </summary>
        private Dialog dialog;
        /// <summary>
        /// Source of the random step added to the simulated firmware progress on each tick.
        /// </summary>
        private Random rnd = new Random();
        //for FW upgrade
        private const int PROGRESS_UPDATE_DURATION = 10000; //10 sec
        /// <summary>
        /// Counts consecutive progress replies whose percentage is "100"; any other percentage
        /// resets it to 0.
        /// </summary>
        private int finishedCount = 0;
        /// <summary>
        /// Counts consecutive polls that found no token or got an FC-Timeout reply; above 2 it asks
        /// ConnMgr to refresh the connection, above 20 it gives up. A successful reply under 100 or
        /// a non-timeout error resets it.
        /// </summary>
        private int timeoutCount = 0;
        /// <summary>
        /// Set when progress polling has given up, so the current tick does not re-arm the timer.
        /// </summary>
        private bool fwPollingStopped = false;
        /// <summary>
        /// Receives the server copy when the device accepts an upgrade request.
        /// </summary>
        private FCInfo upFWInfo;
        #endregion private or temp variable

        #region NavRelatedEvent
        /// <summary>
        /// The argument is passed as true after the device is reset and false after the user leaves
        /// membership.
        /// </summary>
        public delegate void navMainPageHandler(bool clearMail = false);
        /// <summary>
        /// Raised from API callbacks once logout has run, so subscribers may be called off the UI
        /// thread.
        /// </summary>
        public event navMainPageHandler navMainPageEventHandler;
        #endregion NavRelatedEvent

        #region Visibility on GUI
        /// <summary>
        /// Visible only when an active server exists and its username is exactly "owner"; any other
        /// user or no server gives Collapsed.
        /// </summary>
        public Visibility visOwner
        {
            get
            {
                if (serverInfoManager.instance.ActiveServer == null) return Visibility.Collapsed;

                return (serverInfoManager.instance.ActiveServer.username != "owner") ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        /// <summary>
        /// Visible only when the active server reports modelID 1.
        /// </summary>
        public Visibility visGen1
        {
            get
            {
                if (serverInfoManager.instance.ActiveServer == null) return Visibility.Collapsed;

                return (serverInfoManager.instance.ActiveServer.modelID == 1) ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        /// <summary>
        /// Visible only when the active server reports modelID 2; visSmartAlbum uses the same test.
        /// </summary>
        public Visibility visGen2
        {
            get
            {
                if (serverInfoManager.instance.ActiveServer == null) return Visibility.Collapsed;

                return (serverInfoManager.instance.ActiveServer.modelID == 2) ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Combines the two checks: modelID 2 with username "owner" gives visGen2Owner Visible and
        /// visGen2Member Collapsed; modelID 2 with any other username gives the reverse; any other
        /// model collapses both.
        /// </summary>
        public Visibility visGen2Owner { get { return (visGen2 == Visibility.Visible && visOwner == Visibility.Visible) ? Visibility.Visible : Visibility.Collapsed; } }
        public Visibility visGen2Member { get { return (visGen2 == Visibility.Visible && visOwner != Visibility.Visible) ? Visibility.Visible : Visibility.Collapsed; } }

        /// <summary>
        /// Same condition as visGen2, kept as a separate name so the smart album control can bind
        /// to it.
        /// </summary>
        public Visibility visSmartAlbum
        {
            get
            {
                if (serverInfoManager.instance.ActiveServer == null) return Visibility.Collapsed;
                return (serverInfoManager.instance.ActiveServer.modelID != 2) ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        /// <summary>
        /// False with no active server or while the server copy reports mirrorReplicating, so the
        /// reset control stays disabled during replication.
        /// </summary>
        public bool resetEnable
        {
            get
            {
                if (serverInfoManager.instance.ActiveServer == null) return false;
                return !serverInfoManager.instance.ActiveServer.shallowCopy().mirrorReplicating;
            }
        }
        #endregion Visibility on GUI

        #region GUI related
        //Apollo info
        private string deviceAliasName;
        /// <summary>
        /// The setter raises the change even when the value is unchanged; several callbacks rely on
        /// this to push a name to the page.
        /// </summary>
        public string DeviceAliasName
        {
            get { return deviceAliasName; }
            set { deviceAliasName = value; this.RaisePropertyChanged("DeviceAliasName"); }
        }

        private string deviceSerialNumber;
        public string DeviceSerialNo
        {
            get { return deviceSerialNumber; }
            set { deviceSerialNumber = value; this.RaisePropertyChanged("DeviceSerialNo"); }
        }

        private string deviceConnStatus;
        public string DeviceConnStatus
        {
            get { return deviceConnStatus; }
            set { deviceConnStatus = value; this.RaisePropertyChanged("DeviceConnStatus"); }
        }

        private string storageData;
        public string StorageData
        {
            get { return storageData; }
            set { storageData = value; this.RaisePropertyChanged("StorageData"); }
        }

        /// <summary>
        /// Built on first read and then reused; its order must match the index mapping in
        /// SelectedBrtIndex and updateInfoFromLocal (0 darker, 1 normal, 2 off).
        /// </summary>
        private List<string> ledBrightness;
        public List<string> LEDBrightness
        {
            get
            {
                if (this.ledBrightness == null)
                {
                    this.ledBrightness = new List<string>();
                    this.ledBrightness.Add(Properties.Resources.more_soft);
                    this.ledBrightness.Add(Properties.Resources.more_bright);
                    this.ledBrightness.Add(Properties.Resources.com_off);
                }

                return this.ledBrightness;
            }
        }

        private int _selectedBrt;
        /// <summary>
        /// The getter returns the stored index; the setter turns a new index into a device LED
        /// request, so a change from the UI costs one network round trip.
        /// </summary>
        public int SelectedBrtIndex
        {
            get { return _selectedBrt; }
            set
            {
                // Assigning the current value does nothing, which also keeps
                // RaisePropertyChanged("SelectedBrtIndex") from looping back into a request.
                if (_selectedBrt != value)
                {
                    // With no active server the new value is not stored and no request is sent.
                    if (serverInfoManager.instance.ActiveServer == null) return;

                    FCInfo _info = serverInfoManager.instance.ActiveServer.shallowCopy();

                    // for Case PLEX-2687, GS1 should alert LED dimming is not support
                    if (_info.mirrorReplicating && _info.modelID == 1)   // GS1
                    {
                        this.dialog = new Dialog();
                        this.dialog.Msg1btn(Properties.Resources.com_warning, Properties.Resources.more_led_mirror);
                        this.RaisePropertyChanged("SelectedBrtIndex");
                        return;
                    }
                
                    // Stored before the device answers; setLedMode persists the mode to the store
                    // only when the reply reports success.
                    _selectedBrt = value;

                    string mode;
                    // Any index other than 0 or 1, including 2, maps to "off".
                    if (value == 0)
                        mode = "darker";
                    else if (value == 1)
                        mode = "normal";
                    else
                        mode = "off";

                    setLedMode(mode);
                }
            }
        }

        /// <summary>
        /// Turns _selectedRaid into display text; index 3 shows "--", and 0 or any unknown index
        /// shows the "none" resource.
        /// </summary>
        public String RAIDLevel
        {
            get
            {
                switch (this._selectedRaid)
                {
                    case 0:
                        return Properties.Resources.com_none;
                    case 1:
                        return Properties.Resources.login_raid0;
                    case 2:
                        return Properties.Resources.login_raid1;
                    case 3:
                        return "--";
                    default:
                        return Properties.Resources.com_none;
                }
            }
        }

        //More Setting
        private bool hasPopup;
        /// <summary>
        /// Mirrors the "popupmessage" common setting; allowPopupMessages writes both this and the
        /// store.
        /// </summary>
        public bool HasPopup
        {
            get { return hasPopup; }
            set { hasPopup = value; this.RaisePropertyChanged("HasPopup"); }
        }

        private bool hasStartup;
        /// <summary>
        /// Mirrors whether the start-at-login entry exists; set by startApolloBooting and
        /// updateInfoFromLocal.
        /// </summary>
        public bool HasStartup
        {
            get { return hasStartup; }
            set { hasStartup = value; this.RaisePropertyChanged("HasStartup"); }
        }

        private bool hasAutoUpgrade;
        /// <summary>
        /// Filled from the local "fwautoupgrade" setting and then from the device reply in
        /// fetchLatestInfo.
        /// </summary>
        public bool HasAutoUpgrade
        {
            get { return hasAutoUpgrade; }
            set { hasAutoUpgrade = value; this.RaisePropertyChanged("HasAutoUpgrade"); }
        }

        //version number
        private string swVersion;
        /// <summary>
        /// updateInfoFromLocal sets this to the running assembly's version.
        /// </summary>
        public string SWVersion
        {
            get { return swVersion; }
            set { swVersion = value; this.RaisePropertyChanged("SWVersion"); }
        }

        /// <summary>
        /// Returns the strings "Visible" or "Hidden" for a Visibility binding. When a newer version
        /// exists it also overwrites the swVersion backing field with SettingMgrUtil.SwVersion
        /// without raising SWVersion.
        /// </summary>
        public string SWAvailable
        {
            get
            {
                if (Module.SettingMgr.SettingMgrUtil.isNewSW()) //assume we refresh when it's necessary
                {
                    swVersion = SettingMgrUtil.SwVersion;
                    this.RaisePropertyChanged("SWVerBtnStr");
                    return "Visible";
                }
                else return "Hidden";
            }
        }

        /// <summary>
        /// Button label resource; does not depend on state.
        /// </summary>
        public string SWVerBtnStr
        {
            get
            {
                return Properties.Resources.more_update;
            }
        }

        /// <summary>
        /// Starts as "Hidden"; bound as a Visibility string.
        /// </summary>
        private string swUpgrading = "Hidden";
        public string SWUpgrading
        {
            get { return swUpgrading; }
            set { swUpgrading = value; this.RaisePropertyChanged("SWUpgrading"); }
        }

        /// <summary>
        /// Written by the SWUpgradeProgress setter, while the TxtSWUpgradeProgress getter formats
        /// swUpgradeProgress directly.
        /// </summary>
        private string txtSWUpgradeProgress;
        public string TxtSWUpgradeProgress
        {
            get
            {
                return string.Format("{0}%", swUpgradeProgress);
            }
        }

        private string swUpgradeProgress;
        /// <summary>
        /// Holds a whole percentage as text; the setter only notifies on a real change and raises
        /// both the raw and the "%" text, e.g. "35" shows "35%".
        /// </summary>
        public string SWUpgradeProgress
        {
            get { return swUpgradeProgress; }
            set
            {
                if (swUpgradeProgress != value)
                {
                    swUpgradeProgress = value;
                    txtSWUpgradeProgress = String.Format("{0}%", swUpgradeProgress);
                    this.RaisePropertyChanged("SWUpgradeProgress");
                    this.RaisePropertyChanged("TxtSWUpgradeProgress");
                }
            }
        }

        private string fwVersion;
        /// <summary>
        /// Raising FWAvailable with FWVersion makes the update button next to the version
        /// re-evaluate whenever the version text changes.
        /// </summary>
        public string FWVersion
        {
            get { return fwVersion; }
            set
            {
                fwVersion = value;
                this.RaisePropertyChanged("FWVersion");
                this.RaisePropertyChanged("FWAvailable");   // make sure the button, on the right of FW version, enable or not
            }
        }

        /// <summary>
        /// Asks SettingMgrUtil.isNewFW on each read; uses "Collapsed" rather than "Hidden" so the
        /// button takes no layout space when there is nothing to install.
        /// </summary>
        public string FWAvailable
        {
            get
            {
                if (Module.SettingMgr.SettingMgrUtil.isNewFW()) //assume we refresh when it's necessary
                {
                    this.RaisePropertyChanged("FWVerBtnStr");
                    return "Visible"; // it's used for the visibility of the right button of FW version 
                }
                else
                {
                    return "Collapsed"; // collape the button if it is not enable
                }
            }
        }

        /// <summary>
        /// Button label resource; does not depend on state.
        /// </summary>
        public string FWVerBtnStr
        {
            get
            {
                return Properties.Resources.more_update;
            }
        }

        /// <summary>
        /// Starts as "Hidden"; upgradeFwVersion sets it to "Visible" and the poll code sets it back
        /// to "Hidden".
        /// </summary>
        private string fwUpgrading = "Hidden";
        public string FWUpgrading
        {
            get { return fwUpgrading; }
            set { fwUpgrading = value; this.RaisePropertyChanged("FWUpgrading"); }
        }

        /// <summary>
        /// Written by the FWUpgradeProgress setter, while the TxtFWUpgradeProgress getter formats
        /// fwUpgradeProgress directly.
        /// </summary>
        private string txtFWUpgradeProgress;
        public string TxtFWUpgradeProgress
        {
            get
            {
                return string.Format("{0}%", fwUpgradeProgress);
            }
        }

        private string fwUpgradeProgress;
        /// <summary>
        /// Text holding an integer percentage that cbRefreshFWUpgradingProgress parses and
        /// increments. Code that writes the fwUpgradeProgress field directly (as the poll code does
        /// for "0") skips both notifications.
        /// </summary>
        public string FWUpgradeProgress
        {
            get { return fwUpgradeProgress; }
            set
            {
                if (fwUpgradeProgress != value)
                {
                    fwUpgradeProgress = value;
                    txtFWUpgradeProgress = String.Format("{0}%", fwUpgradeProgress);
                    this.RaisePropertyChanged("FWUpgradeProgress");
                    this.RaisePropertyChanged("TxtFWUpgradeProgress");
                }
            }
        }

        private int _duplicated_photo_index;
        /// <summary>
        /// The getter ignores the backing field and reads the store on each access; a value that
        /// fails to parse becomes 0. Reading also sets MemoryObject.isShowDuplicatedPhoto through
        /// readDuplicatedPhotoFromDB.
        /// </summary>
        public int duplicated_photo_index
        {
            get
            {
                int index = 0;

                try { index = Utilities.Convert2.ToInt32(readDuplicatedPhotoFromDB()); }
                catch { }

                return index;
            }
            set
            {
                // Saves the index as text and updates the in-memory flag through
                // writeDuplicatedPhoto2DB.
                _duplicated_photo_index = value;

                writeDuplicatedPhoto2DB(_duplicated_photo_index.ToString());

                //PLEX-665
                baseModel.MemoryObject.isReadFromDB = false; // force to reload media from DB, while entering media page
            }
        }

        private int _smart_album_index;
        /// <summary>
        /// Each read loads the stored index for the active server and then starts an asynchronous
        /// getSmartAlbum request, whose reply may change the field and raise the property again.
        /// </summary>
        public int smart_album_index
        {
            get
            {
                try { _smart_album_index = Utilities.Convert2.ToInt32(readSmartAlbumFromDB()); }
                catch { }

                getSmartAlbum();
                return _smart_album_index;
            }
            set
            {
                // Only a real change sends a request; index 1 enables the smart album and any
                // other value disables it.
                if (_smart_album_index != value)
                {
                    _smart_album_index = value;
                    setSmartAlbum(_smart_album_index == 1 ? true : false);
                }
            }
        }
        #endregion GUI related

        #region Usage functions
        /// <summary>
        /// Fills every displayed text with the "loading" resource until refreshSettingsInfo
        /// replaces it.
        /// </summary>
        public settingsPageViewModel()
        {
            this.isFwProcessing = false;
            this.isFetchingFwProgress = false;
            // Progress starts at "0" because the timer callback parses this text as an integer.
            this.fwUpgradeProgress = "0";
            this.swUpgradeProgress = "0";

            this.deviceAliasName = Properties.Resources.com_loading;
            this.deviceSerialNumber = Properties.Resources.com_loading;
            this.deviceConnStatus = Properties.Resources.com_loading;
            this.fwVersion = Properties.Resources.com_loading;
            this.swVersion = Properties.Resources.com_loading;
            this.storageData = Properties.Resources.com_loading;

            this.dialog = new Dialog();

            // The static event keeps this instance reachable for as long as the subscription
            // stands; each new firmware notice re-evaluates FWAvailable.
            Module.SettingMgr.SettingMgrUtil.newFirmwareEventHandler += this.newFWHandler;
        }

        /// <summary>
        /// Cached values go first so the page shows them at once; the device replies arrive later
        /// and overwrite them.
        /// </summary>
        public void refreshSettingsInfo()
        {
            updateInfoFromLocal();
            fetchLatestInfo();
        }

        /// <summary>
        /// Checks that no device in the account's list already uses the new name (ignoring case),
        /// then renames the active device and updates the store, the in-memory server list, sync,
        /// the main page and WebDAV.
        /// </summary>
        public void changeDevAliasName(string newDevName)
        {
            if (serverInfoManager.instance.ActiveServer == null) return;

            // The duplicate-name check needs the login email; without one nothing is sent.
            if (serverInfoManager.instance.login_email == null || serverInfoManager.instance.login_email == "") return;

            FCInfo _info = serverInfoManager.instance.ActiveServer.shallowCopy();

            //Check first if alias name is used by other Apollo.
            mainWindowHelper.instance.showBusyIndicator();
            // The busy indicator is hidden when the name check fails, or in the setDeviceName
            // callback once the rename request returns.
            PubAPI.getMapConnTableFromEmail(serverInfoManager.instance.login_email, delegate (JObject jObj2, HttpResponseHeaders headers2, System.Net.WebHeaderCollection wcHeaders2) 
            {
                // A null reply or a missing "rtn" field both count as "-1", which leads to the
                // network error message.
                string rtn2 = jObj2 == null ? "-1" : jObj2.GetValue<string>("rtn", "-1");
                JToken devList = jObj2?.GetValue("euid_list");

                if (devList == null || rtn2 != "0")
                {
                    mainWindowHelper.instance.hideBusyIndicator();
                    this.dialog.Msg(Properties.Resources.login_nonetwork, Properties.Resources.login_tryagainlater);
                }
                else
                {
                    // Compares lower-cased names, so "Home" and "home" clash; a match on any
                    // listed device, this one included, stops the rename.
                    foreach (JToken jDev in devList)
                    {
                        if (jDev.GetValue<string>("devname", "").ToLower() == newDevName.ToLower())
                        {
                            this.dialog.Msg(Properties.Resources.more_changedevicename_fail, Properties.Resources.more_changedevicename_inuse);
                            mainWindowHelper.instance.hideBusyIndicator();
                            return;
                        }
                    }

                    ZendafenAPI.setDeviceName(
                        _info,
                        newDevName,
                        delegate (JObject jObj, HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
                        {
                            mainWindowHelper.instance.hideBusyIndicator();
                            string status = jObj.GetValue<string>("status", "");
                            int rtn = jObj.GetValue<int>("rtn", -1);

                            // A rename counts only when rtn is 0 and status is "ok"; otherwise the
                            // busy indicator is hidden and nothing else changes.
                            if (rtn == 0 && "ok" == status)
                            {
                                this.DeviceAliasName = newDevName;

                                // Same "devaliasname" key that fetchLatestInfo writes when it
                                // adopts a name from the device.
                                SettingMgrDB.set_setting_toDB(_info.uuid, "devaliasname", newDevName);

                                //Save to serverInfoManager
                                if (serverInfoManager.instance.serverDic != null && serverInfoManager.instance.serverDic.ContainsKey(_info.uuid))
                                {
                                    lock (serverInfoManager.instance.serverDic)
                                    {
                                        serverInfoManager.instance.serverDic[_info.uuid].deviceAlias = newDevName;
                                    }

                                    #region callback
                                    SyncAgent.instance.ChangeDeviceName(_info.uuid);
                                    // Main page and WebDAV updates are posted to the UI dispatcher
                                    // because this callback may run on another thread.
                                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                                    {
                                        Page _mainPage = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.MAINPAGE);
                                        ((mainPage2)_mainPage).UpdateServerInfo();
                                        ((mainPage2)_mainPage).SelectDevice(newDevName);

                                        WebdavMgr.instance.update_webdav_item(_info.uuid);
                                    }), null);

                                    #endregion callback
                                }
                            }
                        }
                    );
                } 
            });
        }

        /// <summary>
        /// A null argument counts as false; the choice is stored as "1" or "0" and pushed to the
        /// notification manager at once.
        /// </summary>
        public void allowPopupMessages(bool? yes)
        {
            if (serverInfoManager.instance.ActiveServer == null) return;

            if (yes == true)
            {
                this.HasPopup = true;

                SettingMgrDB.set_common_setting_toDB("popupmessage", "1");
                NotificaitonMgr.instance.isEnablePopupMsg = true;
            }
            else
            {
                this.HasPopup = false;

                SettingMgrDB.set_common_setting_toDB("popupmessage", "0");
                NotificaitonMgr.instance.isEnablePopupMsg = false;
            }
        }

        /// <summary>
        /// The store and HasStartup change only if SettingMgrUtil reports that the start-up entry
        /// was added or removed; a null argument means remove.
        /// </summary>
        public void startApolloBooting(bool? yes)
        {
            if (serverInfoManager.instance.ActiveServer == null) return;

            if (yes == true)
            {
                if (SettingMgrUtil.setStartupApollo())
                {
                    SettingMgrDB.set_common_setting_toDB("startupapollo", "1");
                    this.HasStartup = true;
                }
            }
            else
            {
                if (SettingMgrUtil.rmStartupApollo())
                {
                    SettingMgrDB.set_common_setting_toDB("startupapollo", "0");
                    this.HasStartup = false;
                }
            }
        }

        /// <summary>
        /// Stores "1" or "0" only after the device accepts it; HasAutoUpgrade is left for the
        /// binding or the next refresh to change.
        /// </summary>
        public void fwAutoUpgrade(bool yes)
        {
            if (serverInfoManager.instance.ActiveServer == null) return;

            FCInfo _info = serverInfoManager.instance.ActiveServer.shallowCopy();

            mainWindowHelper.instance.showBusyIndicator();
            ZendafenAPI.fwSetAutoUpgrade(_info, yes ? "1" : "0",
                 delegate (JObject jObj, HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
                 {
                     // A null reply only hides the busy indicator.
                     if (jObj == null)
                     {
                         mainWindowHelper.instance.hideBusyIndicator();
                         return;
                     }

                     string status = jObj.GetValue<string>("status", "");
                     int rtn = jObj.GetValue<int>("rtn", -1);

                     if (rtn == 0 && "ok" == status)
                     {
                         SettingMgrDB.set_setting_toDB(_info.uuid, "fwautoupgrade", yes ? "1" : "0");
                     }
                     mainWindowHelper.instance.hideBusyIndicator();
                 }
             );
        }

        //When user click on the button for downloading SW upgrade file.
        public void upgradeSwVersion()
        {
            // Uses the last known software version from the store; an empty value means no
            // download is known and nothing happens.
            string newVer = SettingMgrDB.get_common_setting_fromDB("lastswver");
            if (newVer == "") return;

            string swUpgradeFolder = Utilities.SW_UPGRADE_FOLDER;

            // For version text V the expected file is the upgrade folder plus
            // "\\apollo_cloud_sw_V.exe"; the folder is opened in the shell only if that file
            // exists, and any failure to open it is ignored.
            string swPath = swUpgradeFolder + "\\apollo_cloud_sw_" + newVer + ".exe";
            if (File.Exists(swPath))
            {
                try { System.Diagnostics.Process.Start(swUpgradeFolder); }
                catch { }
            }
        }

        /// <summary>
        /// Two steps: first asks the device whether a USB restore is running, then requests the
        /// upgrade and starts progress polling.
        /// </summary>
        public void upgradeFwVersion()
        {
            if (serverInfoManager.instance.ActiveServer == null) return;

            FCInfo _info = serverInfoManager.instance.ActiveServer.shallowCopy();
            mainWindowHelper.instance.showBusyIndicator();

            //fw upgrade, take a middle step to see it's restoring usb or not
            ZendafenAPI.getUSBProgress(
                _info,
                delegate (JObject jObj, HttpResponseHeaders fcheaders, System.Net.WebHeaderCollection wcHeaders)
                {
                    // A null reply to the USB check skips the check and goes on to the upgrade
                    // request.
                    if (jObj != null)
                    {
                        string rtn = jObj.GetValue<string>("rtn", "-1");
                        string result = jObj.GetValue<string>("result", "");
                        string progress = jObj.GetValue<string>("progress", "");
                        string job = jObj.GetValue<string>("job", "");

                        // Refuses only when rtn is "0", job is "USB restore" and result does not
                        // yet contain "finish".
                        if (rtn == "0" && result.IndexOf("finish") < 0 && job == "USB restore")
                        {
                            this.dialog.Msg(Properties.Resources.more_updatefw_fail, Properties.Resources.more_usbrestoring, false, null);
                            mainWindowHelper.instance.hideBusyIndicator();
                            return;
                        }
                    }

                    //real fw upgrade
                    ZendafenAPI.fwUpgrade(
                        _info,
                        delegate (JObject jObj2, HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders2)
                        {
                            // A null reply to the upgrade request hides the busy indicator and
                            // leaves the progress view unchanged.
                            if (jObj2 == null)
                            {
                                mainWindowHelper.instance.hideBusyIndicator();
                                return;
                            }
                            string status = jObj2.GetValue<string>("status", "");
                            int rtn = jObj2.GetValue<int>("rtn", -1);

                            // On acceptance the progress row is shown and the first poll is
                            // scheduled 10 seconds later.
                            if (rtn == 0 && "ok" == status)
                            {
                                this.upFWInfo = _info;

                                this.RaisePropertyChanged("FWAvailable");

                                this.FWUpgrading = "Visible";
                                // Shows SettingMgrUtil.FwVersion; the FWVersion setter also
                                // re-evaluates FWAvailable.
                                this.FWVersion = SettingMgrUtil.FwVersion;
                                this.activateFwProgressTimer();
                                this.isFwProcessing = true;

                                // for fwProcessing/upgrading visibility control
                                serverInfoManager.instance.ActiveServer.deviceVer = fwVersion;

                            }
                            mainWindowHelper.instance.hideBusyIndicator();
                        }
                    );
                }
            );
        }

        //come from resetApollo Or breakMembership
        private void removeLocalData()
        {
            // Deletes only the cached profile image for the active server; a failed delete is
            // logged and ignored.
            if (serverInfoManager.instance.ActiveServer == null) return;

            string profilePhoto = imageCacheHelper.instance.getProfileImageCachePath(serverInfoManager.instance.ActiveServer);
            if (File.Exists(profilePhoto))
            {
                try
                {
                    File.Delete(profilePhoto);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("delete local profile image data failed. exception message: {0}", ex.Message);
                }
            }
        }

        /// <summary>
        /// Deletes the per-server metadata database file and this server's rows in the account's
        /// members database.
        /// </summary>
        private void removeRelativeDatabase(string email, string serverUid)
        {
            deleteMetadataDB(email, serverUid);
            deleteMemberDataFromDB(email, serverUid);
        }

        private void deleteMetadataDB(string mail, string uuid)
        {
            // Both database paths are keyed by the MD5 of the email; the metadata file is also
            // keyed by the server uuid.
            string emailMd5str = Utilities.getMd5tring(mail);
            string dbPath = DBHelper.Instance.getMetadataDBPath(emailMd5str, uuid);

            if (!File.Exists(dbPath))
                return;

            try
            {
                File.Delete(dbPath);
            }
            catch (Exception e)
            {
                Console.WriteLine("delete metadataDB exception : {0}", e.Message);
            }
        }

        private void deleteMemberDataFromDB(string mail, string uuid)
        {
            string emailMd5str = Utilities.getMd5tring(mail);
            // The members database is one file per account shared by all its servers, so only the
            // rows whose ServerUID equals uuid are removed.
            string dbPath = DBHelper.Instance.getMembersDBPath(emailMd5str);

            if (!File.Exists(dbPath))
                return;

            // A missing file or missing table returns quietly.
            if (!DBHelper.Instance.isTableExists(dbPath, "members"))
                return;

            // Table and column names are constants formatted into the text; the uuid goes in as a
            // parameter.
            System.Data.SQLite.SQLiteCommand cmd = new System.Data.SQLite.SQLiteCommand(String.Format("DELETE FROM {0} WHERE {1}=@uuid", "members", "ServerUID"));
            cmd.Parameters.AddWithValue("@uuid", uuid);
            DBHelper.Instance.OperationDB(dbPath, cmd);
        }

        /// <summary>
        /// Asks the device to unclaim; on success removes local files and databases, logs out and
        /// asks for navigation with clearMail true. Any other reply only hides the busy indicator.
        /// </summary>
        public void resetApollo()
        {
            if (serverInfoManager.instance.ActiveServer == null) return;

            FCInfo _info = serverInfoManager.instance.ActiveServer.shallowCopy();
            mainWindowHelper.instance.showBusyIndicator();
            ZendafenAPI.unclaim(
                _info,
                delegate (JObject jObj, HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
                {
                    mainWindowHelper.instance.hideBusyIndicator();
                    if (jObj != null)
                    {
                        Console.WriteLine(jObj.ToString());
                        string status = jObj.GetValue<string>("status", "");
                        int rtn = jObj.GetValue<int>("rtn", -1);

                        if (rtn == 0 && "ok" == status)
                        {
                            // removeLocalData looks up ActiveServer itself, whereas the database
                            // cleanup uses the uuid captured in _info and the login email.
                            removeLocalData();
                            removeRelativeDatabase(serverInfoManager.instance.login_email, _info.uuid);

                            Console.WriteLine("reset apollo successfully, auto logout and navigate to Landing/Main page");

                            LoginDeviceUtil.logout(false);

                            // for directed to main  page
                            if (navMainPageEventHandler != null)
                                navMainPageEventHandler(true);
                        }
                    }
                }
            );
        }

        /// <summary>
        /// Deletes the current user from the device; on success removes the cached profile image
        /// (not the databases, unlike resetApollo), logs out and navigates with clearMail false.
        /// </summary>
        public void breakMembership()
        {
            if (serverInfoManager.instance.ActiveServer == null) return;

            FCInfo _info = serverInfoManager.instance.ActiveServer.shallowCopy();
            // The user to delete is the one logged in to this server.
            string username = _info.username;

            ZendafenAPI.userDelete(
                _info,
                username,
                delegate (JObject jObj, HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
                {
                    mainWindowHelper.instance.hideBusyIndicator();
                    if (jObj != null)
                    {
                        Console.WriteLine(jObj.ToString());
                        string status = jObj.GetValue<string>("status", "");
                        int rtn = jObj.GetValue<int>("rtn", -1);

                        if (rtn == 0 && "ok" == status)
                        {
                            removeLocalData();

                            Console.WriteLine("leaving apollo successfully, auto logout and navigate to Landing/Main page");
                            LoginDeviceUtil.logout(false);

                            // directed to main  page
                            if (navMainPageEventHandler != null)
                                navMainPageEventHandler(false);
                        }
                        else
                        {
                            // A failure reply shows a modal dialog, posted to the UI dispatcher
                            // because the callback may run elsewhere.
                            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                messageDialog _messageBox = new messageDialog(
                                    string.Format(Properties.Resources.more_breakoff + " Failed"),
                                    Properties.Resources.login_tryagainlater,
                                    false) { Owner = Application.Current.MainWindow, WindowStartupLocation = WindowStartupLocation.CenterOwner };
                                _messageBox.ShowDialog();
                            }), null);
                        }
                    }
                }
            );
            mainWindowHelper.instance.showBusyIndicator();
        }

        #region APIs
        /// <summary>
        /// Creates the one-shot timer on first use, otherwise re-arms it; each arming schedules one
        /// tick 10 seconds out.
        /// </summary>
        public void activateFwProgressTimer()
        {
            if (this.fwRefreshTimer == null)
            {
                this.fwRefreshTimer = new System.Threading.Timer(this.cbRefreshFWUpgradingProgress, null, PROGRESS_UPDATE_DURATION, System.Threading.Timeout.Infinite);
            }
            else
            {
                this.fwRefreshTimer.Change(PROGRESS_UPDATE_DURATION, System.Threading.Timeout.Infinite);
            }
        }

        /// <summary>
        /// Disarms without disposing so the same timer can be armed again for a later upgrade; does
        /// nothing before the first arming.
        /// </summary>
        public void deactivateFwProgressTimer()
        {
            if (this.fwRefreshTimer != null)
            {
                this.fwRefreshTimer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread. It disarms first so a slow poll cannot overlap another
        /// tick, starts a poll, and only then decides whether to re-arm.
        /// </summary>
        private void cbRefreshFWUpgradingProgress(object stateInfo)
        {
            deactivateFwProgressTimer();
            retrieveFwProgress();
            // fwPollingStopped is set synchronously by retrieveFwProgress when the missing-token
            // count passes 20; the flag is cleared here and the timer stays off.
            if (this.fwPollingStopped)
            {
                this.fwPollingStopped = false;
                return;
            }

            // Simulate progress.
            int progress = 0;
            // Adds 6, 7 or 8 (Next excludes 9) to the shown value, e.g. "40" becomes 46 to 48.
            progress = Utilities.Convert2.ToInt32(this.fwUpgradeProgress) + rnd.Next(6, 9);
            // Capped at 99 so the simulation never shows completion; only a device reply of "100"
            // sets 100, e.g. 95 + 7 = 102 is shown as 99.
            if (progress >= 100)
            {
                progress = 99;
            }

            // After the cap this holds on every tick that reaches here, so the timer is re-armed
            // each time.
            if (progress < 100)
            {
                this.FWUpgradeProgress = progress.ToString();
                Console.WriteLine("FWUpgradeProgress = {0}", this.FWUpgradeProgress);
                activateFwProgressTimer();
            }
        }

        /// <summary>
        /// Polls the device once. Without a token it counts a timeout instead of sending; otherwise
        /// its callback updates the counters and finishes the upgrade once the device reports 100.
        /// </summary>
        private void retrieveFwProgress()
        {
            if (serverInfoManager.instance.ActiveServer == null) return;

            FCInfo _info = serverInfoManager.instance.ActiveServer.shallowCopy();
            // A missing or empty token counts as a timeout: the 3rd to 20th in a row ask ConnMgr
            // to refresh the connection, and the 21st gives up.
            if (_info.zendafenToken == null || "" == _info.zendafenToken)
            {
                // added for time out
                timeoutCount++;
                // Giving up shows a failure message, disarms the timer and sleeps 3 seconds on the
                // calling thread before hiding the progress row.
                if (timeoutCount > 20)
                {
                    this.dialog.Msg(Properties.Resources.com_warning, Properties.Resources.more_updatefw_fail);
                    deactivateFwProgressTimer();

                    System.Threading.Thread.Sleep(3 * 1000); /*@For testing: need 3 seconds to waiting for the GW keep loss communications.*/
                    this.FWUpgrading = "Hidden";
                    // The backing field is reset directly, so the shown percentage is not notified
                    // until the next change.
                    this.fwUpgradeProgress = "0";
                    this.timeoutCount = 0;
                    // Tells cbRefreshFWUpgradingProgress not to re-arm on this tick.
                    this.fwPollingStopped = true;
                }
                else if (timeoutCount > 2)
                {
                    Console.WriteLine("{0} retrieveFwProgress ask to refresh token", DateTime.Now);
                    ConnMgr.instance.refresh_p2p_conn(_info.uuid, true);
                }

                return;
            }

            // Polled with the fresh copy, so a token renewed by refresh_p2p_conn is used.
            ZendafenAPI.fwProgress(
                _info,
                delegate (JObject jObj, HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
                {
                    // A null reply leaves the counters and the shown progress unchanged.
                    if (jObj == null) return;
                    int rtn = jObj.GetValue<int>("rtn", -1);
                    if (rtn == 0)
                    {
                        string status = jObj.GetValue<string>("status", "");
                        // The status text carries the percentage before a "%" sign, e.g. "45%"
                        // becomes "45".
                        string FWUpgradeProgress = status.Remove(status.IndexOf("%"));
                        // Any percentage other than exactly "100" resets both counters, so
                        // finishing and timing out need consecutive replies.
                        if (FWUpgradeProgress != "100")
                        {
                            this.finishedCount = 0;
                            this.timeoutCount = 0;
                        }
                        else
                        {
                            this.finishedCount += 1;
                            // Model 1 needs three "100" replies in a row, so at least two more
                            // ticks about 10 seconds apart; model 2 finishes on the first.
                            if ((1 == _info.modelID && this.finishedCount >= 3) || 2 == _info.modelID)
                            {
                                // On completion shows 100, disarms the timer, waits 3 seconds,
                                // hides the row, resets the backing percentage and raises the
                                // firmware-updated event for this server.
                                this.FWUpgradeProgress = "100";

                                deactivateFwProgressTimer();
                                System.Threading.Thread.Sleep(3 * 1000); /*For testing: need 3 seconds to waiting for the GW restart.*/

                                this.FWUpgrading = "Hidden";
                                this.fwUpgradeProgress = "0";
                                serverInfoManager.instance.raiseFirmwareUpdated(_info.uuid);
                            }
                        }
                    }
                    else
                    {
                        // Only replies flagged FC-Timeout count towards the 2 and 20 thresholds
                        // here; any other failure resets timeoutCount.
                        if (jObj.GetValue<bool>("FC-Timeout", false))
                        {
                            // added for time out
                            timeoutCount++;
                            if (timeoutCount > 20)
                            {
                                this.dialog.Msg(Properties.Resources.com_warning, Properties.Resources.more_updatefw_fail);
                                deactivateFwProgressTimer();

                                System.Threading.Thread.Sleep(3 * 1000); /*@For testing: need 3 seconds to waiting for the GW keep loss communications.*/
                                this.FWUpgrading = "Hidden";
                                this.fwUpgradeProgress = "0";
                                this.timeoutCount = 0;
                            }
                            else if (timeoutCount > 2)
                            {
                                Console.WriteLine("{0} retrieveFwProgress ask to refresh token", DateTime.Now);
                                ConnMgr.instance.refresh_p2p_conn(_info.uuid, true);
                            }

                            return;
                        }
                        else
                        {
                            timeoutCount = 0;
                        }
                    }
                }
                , 10
            );
        }

        /// <summary>
        /// Both arguments are ignored; any new-firmware notice makes the page re-evaluate
        /// FWAvailable.
        /// </summary>
        private void newFWHandler(string serverUid, string fwVer)
        {
            this.RaisePropertyChanged("FWAvailable");
        }

        /// <summary>
        /// Model 2 only. Maps the device's "config" value "off" to 0 and any other value to 1, and
        /// stores and raises only when that differs from the current index.
        /// </summary>
        private void getSmartAlbum()
        {
            if (serverInfoManager.instance.ActiveServer == null) return;
            if (serverInfoManager.instance.ActiveServer.modelID != 2) return;       // support Zendafen only

            ZendafenAPI.getSmartAlbum(
                serverInfoManager.instance.ActiveServer.shallowCopy(),
                delegate (JObject jObj, HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
                {
                    if (jObj == null) return;

                    int rtn = jObj.GetValue<int>("rtn", 1);
                    if (rtn != 0) return;   // error

                    string cfg = jObj.GetValue<string>("config", "off");
                    int index = (cfg == "off" ? 0 : 1);

                    // The change check ends the loop with the smart_album_index getter: after the
                    // store is written the getter reads the same index, this reply matches, and
                    // nothing is raised again.
                    if (_smart_album_index != index)
                    {
                        _smart_album_index = index;
                        writeSmartAlbum2DB(_smart_album_index.ToString());

                        this.RaisePropertyChanged("smart_album_index"); // update UI
                    }
                }
            );
        }

        /// <summary>
        /// Sends the new smart album state; a null reply shows the generic null-reply message and a
        /// non-zero rtn shows a change-failed message, while success saves "1" or "0" for the
        /// active server.
        /// </summary>
        private void setSmartAlbum(bool enable_smartalbum)
        {
            if (serverInfoManager.instance.ActiveServer == null) return;

            FCInfo _info = serverInfoManager.instance.ActiveServer.shallowCopy();
            mainWindowHelper.instance.showBusyIndicator();
            ZendafenAPI.setSmartAlbum(
                _info,
                enable_smartalbum,
                delegate (JObject jObj, HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
                {
                    mainWindowHelper.instance.hideBusyIndicator();
                    if (jObj == null)
                    {
                        this.dialog.jsonNull();
                        return;
                    }

                    int rtn = jObj.GetValue<int>("rtn", 1);
                    if (rtn != 0)
                    {
                        this.dialog.Msg(Properties.Resources.com_error, Properties.Resources.more_smartalbum_changefail);
                        return;
                    }

                    mainWindowHelper.instance.hideBusyIndicator();

                    writeSmartAlbum2DB(enable_smartalbum ? "1" : "0");
                    mainWindowHelper.instance.hideBusyIndicator();
                }
          );
        }
        #endregion apis

        #region Sync related functions
        /// <summary>
        /// Fills the page from the server copy and the local store without any network call.
        /// </summary>
        private void updateInfoFromLocal()
        {
            if (serverInfoManager.instance.ActiveServer == null) return;

            FCInfo _info = serverInfoManager.instance.ActiveServer.shallowCopy();

            string s_relay = "";
            // LAN mode shows the LAN mode name and the LAN IP; otherwise the mode name, with the
            // relay alias added in relay mode.
            if (_info.isLanMode() || _info.tutk.mode == TutkMode.TCS_TUTKMODE_LAN)
            {
                s_relay = TutkMode.TCS_TUTKMODE_LAN + " , " + _info.lanIP;
            }
            else
            {
                s_relay = _info.tutk.mode.ToString();
                if (_info.tutk.mode == TutkMode.TCS_TUTKMODE_RELAY)
                    s_relay += " , " + _info.relay_ip_alias;
            }

            // The status reads online only when the copy's online value is non-null; otherwise
            // "N/A".
            if (_info.online != null)
                DeviceConnStatus = Properties.Resources.more_online + " (" + s_relay + ")";
            else DeviceConnStatus = "N/A";

            // A size of -1 counts as 0, and the storage line is updated only when the total is
            // above zero.
            double totalspace = (double)(_info==null ? 0 : (_info.totalSize == -1 ? 0 : _info.totalSize));
            double usedspace = (double)(_info == null ? 0 : (_info.useSize == -1 ? 0 : _info.useSize));
            if (totalspace > 0 && usedspace >= 0)
            {
                // "0.0%" multiplies by 100, so used 250 of total 1000 gives "25.0%"; the ratio is
                // capped at 1, and a negative free size is passed as 0.
                double p = usedspace / totalspace;
                if (p > 1.0d)
                    p = 1.0d;

                string usedStr = String.Format(p.ToString("0.0%") + " " + Properties.Resources.home_used);
                string availableStr = String.Format(Utilities.convertByteUnitToMaxGigaBytes((totalspace - usedspace) > 0 ? (totalspace - usedspace) : 0) + " " + Properties.Resources.more_available);
                StorageData = String.Format(usedStr + " - " + availableStr);
            }

            DeviceAliasName = _info.deviceAlias;

            // Serial Number
            string serialNumStr = SettingMgrDB.get_setting_fromDB(_info.uuid, "serialnumber");
            // An empty stored serial number shows "N/A" until getSerialNum answers.
            if (serialNumStr != "")
            {
                DeviceSerialNo = serialNumStr;
            }
            else
            {
                DeviceSerialNo = "N/A"; //not support or received its response
            }

            //Led mode
            string ledStr = SettingMgrDB.get_setting_fromDB(_info.uuid, "ledmode");
            // Same mapping as the device reply in fetchLatestInfo; an unknown or empty value
            // selects index 2 (off).
            if (ledStr == "darker")
                this._selectedBrt = 0;
            else if (ledStr == "normal")
                this._selectedBrt = 1;
            else
                this._selectedBrt = 2;

            this.RaisePropertyChanged("SelectedBrtIndex");

            //Raid
            string raidStr = SettingMgrDB.get_setting_fromDB(_info.uuid, "raidlevel");
            // An empty value leaves _selectedRaid as it was; "stripe", "raid1" and "linear" map to
            // 1, 2, 3 and any other text, such as "None", to 0.
            if (raidStr != "")
            {
                if (raidStr == "stripe")
                {
                    this._selectedRaid = 1;
                }
                else if (raidStr == "raid1")
                {
                    this._selectedRaid = 2;
                }
                else if (raidStr == "linear")
                {
                    this._selectedRaid = 3;
                }
                else
                {
                    this._selectedRaid = 0;
                }

                this.RaisePropertyChanged("RAIDLevel");
            }

            //talk
            string popupmsg = SettingMgrDB.get_common_setting_fromDB("popupmessage");
            // Any stored value other than "1", including an empty one, turns popups off.
            if (popupmsg != null)
            {
                if (popupmsg == "1")
                    this.HasPopup = true;
                else
                    this.HasPopup = false;
            }

            //boot
            if (SettingMgrUtil.getStartupApollo())
            {
                this.HasStartup = true;
            }
            else
            {
                this.HasStartup = false;
            }

            string autoUpgrdStr = SettingMgrDB.get_setting_fromDB(serverInfoManager.instance.ActiveServer.uuid, "fwautoupgrade");
            // Any stored value other than "1" shows auto upgrade as off.
            if (autoUpgrdStr != null)
            {
                if (autoUpgrdStr == "1")
                    this.HasAutoUpgrade = true;
                else
                    this.HasAutoUpgrade = false;
            }

            // Replaces the loading text with the running assembly's version.
            this.SWVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();

            if (_info.deviceVer != null)
            {
                string fwLocal = SettingMgrDB.get_setting_fromDB(serverInfoManager.instance.ActiveServer.uuid, "lastfwver");
                string fwVer = _info.deviceVer;
                // When the stored and reported versions differ, the store and the page are updated
                // only if FWverComp ranks the stored one lower; otherwise FWVersion keeps its
                // current text.
                if (fwLocal != fwVer)
                {
                    if (SettingMgrUtil.FWverComp(fwLocal, fwVer) < 0)
                    {
                        SettingMgrDB.set_setting_toDB(_info.uuid, "lastfwver", fwVer);
                        this.FWVersion = fwVer;
                    }
                }
                else
                {
                    this.FWVersion = fwLocal;
                }
            }
        }

        /// <summary>
        /// Sends independent device queries whose callbacks may finish in any order; each one
        /// checks rtn and updates only its own fields and store keys.
        /// </summary>
        private void fetchLatestInfo()
        {
            if (serverInfoManager.instance.ActiveServer == null) return;

            FCInfo _info = serverInfoManager.instance.ActiveServer.shallowCopy();

            //fw
            ZendafenAPI.fwVersion(
                _info,
                delegate (JObject jObj, HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
                {
                    // A null reply or non-zero rtn leaves the version as it was.
                    if (jObj == null) return;

                    int rtn = jObj.GetValue<int>("rtn", 1);
                    if (rtn != 0) return;

                    // Written to the backing field and raised at the end of this callback; a
                    // missing "current_ver" becomes "N/A" and skips the store update.
                    fwVersion = jObj.GetValue<string>("current_ver", "N/A");
                    if (fwVersion != "N/A")
                    {
                        // Locked because changeDevAliasName and the name callback below also
                        // change serverDic entries.
                        lock (serverInfoManager.instance.serverDic)
                        {
                            if (serverInfoManager.instance.serverDic.ContainsKey(_info.uuid))
                            {
                                string fwLocal = SettingMgrDB.get_setting_fromDB(serverInfoManager.instance.ActiveServer.uuid, "lastfwver");
                                if (fwLocal != fwVersion)
                                {
                                    if (SettingMgrUtil.FWverComp(fwLocal, fwVersion) < 0)
                                        SettingMgrDB.set_setting_toDB(_info.uuid, "lastfwver", fwVersion);
                                }

                                serverInfoManager.instance.serverDic[_info.uuid].deviceVer = fwVersion;
                            }
                        }
                    }

                    this.RaisePropertyChanged("FWVersion");
                    this.RaisePropertyChanged("FWAvailable");
                }
            );

            //devName
            ZendafenAPI.getDeviceName(_info,
                delegate (JObject jObj, HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
                {
                    // Hides the busy indicator even though fetchLatestInfo does not show one.
                    mainWindowHelper.instance.hideBusyIndicator();
                    if (jObj == null) return;

                    string status = jObj.GetValue<string>("status", "");
                    int rtn = jObj.GetValue<int>("rtn", -1);

                    // The reply's status field carries the device name; a name that differs from
                    // the shown one is offered to the user instead of being taken silently.
                    if (rtn == 0 && "" != status && this.deviceAliasName != status)
                    {
                        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            messageDialog _messageBox = new messageDialog(Properties.Resources.com_warning,
                                Properties.Resources.more_newapolloname,
                                false) { Owner = Application.Current.MainWindow, WindowStartupLocation = WindowStartupLocation.CenterOwner };
                            _messageBox.ShowDialog();
                            bool? _messageBoxResult = _messageBox.DialogResult;

                            // Only a confirmed dialog adopts the name, updating the store,
                            // serverDic, sync, main page and WebDAV in the same way as
                            // changeDevAliasName.
                            if (_messageBoxResult == true)
                            {
                                DeviceAliasName = status;

                                SettingMgrDB.set_setting_toDB(_info.uuid, "devaliasname", DeviceAliasName);

                                lock (serverInfoManager.instance.serverDic)
                                {
                                    if (serverInfoManager.instance.serverDic.ContainsKey(_info.uuid))
                                    {
                                        serverInfoManager.instance.serverDic[_info.uuid].deviceAlias = DeviceAliasName;
                                    }
                                }

                                SyncAgent.instance.ChangeDeviceName(_info.uuid);
                                Page _mainPage = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.MAINPAGE);
                                ((mainPage2)_mainPage).UpdateServerInfo();

                                ((mainPage2)_mainPage).SelectDevice(DeviceAliasName);

                                WebdavMgr.instance.update_webdav_item(_info.uuid);
                            }
                        }), null);
                    }
                }
            );

            //serial num
            ZendafenAPI.getSerialNum(_info,
                delegate (JObject jObj, HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
                {
                    // A null reply returns before the busy indicator is hidden.
                    if (jObj == null) return;

                    mainWindowHelper.instance.hideBusyIndicator();
                    string sn = jObj.GetValue<string>("status", "");
                    int rtn = jObj.GetValue<int>("rtn", -1);

                    if (rtn == 0 && "" != sn)
                    {
                        // Written to the backing field with an explicit raise, then saved so
                        // updateInfoFromLocal can show it next time.
                        deviceSerialNumber = sn;
                        this.RaisePropertyChanged("DeviceSerialNo");

                        SettingMgrDB.set_setting_toDB(_info.uuid, "serialnumber", sn);
                    }
                }
            );

            //ledmode
            ZendafenAPI.getLedStatus(_info,
                delegate (JObject jObj, HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
                {
                    if (jObj == null) return;

                    string ledMode = jObj.GetValue<string>("status", "");
                    int rtn = jObj.GetValue<int>("rtn", -1);

                    // The device value overrides the one read from the store and is saved under
                    // "ledmode" for the next local read.
                    if (rtn == 0 && "" != ledMode)
                    {
                        if (ledMode == "darker")
                            this._selectedBrt = 0;
                        else if (ledMode == "normal")
                            this._selectedBrt = 1;
                        else
                            this._selectedBrt = 2;

                        this.RaisePropertyChanged("SelectedBrtIndex");

                        SettingMgrDB.set_setting_toDB(_info.uuid, "ledmode", ledMode);
                    }
                }
            );

            //Raid
            if (_info.modelID == 2)   // support Zendafen only
            {
                // Model 2 only; the level is taken from "hd1_1" and saved as "raidlevel" text that
                // updateInfoFromLocal maps back to an index.
                ZendafenAPI.getRaidStatus(
                    _info,
                    delegate (JObject jObj, HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
                    {
                        if (jObj == null) return;
                        Console.WriteLine(jObj.ToString());

                        string status = jObj.GetValue<string>("status", "");
                        int rtn = jObj.GetValue<int>("rtn", -1);

                        if (rtn == 0 && "" != status)
                        {
                            string hd1_1 = jObj.GetValue<string>("hd1_1", "");
                            int hd_num = jObj.GetValue<int>("hd_num", -1);
                            // The level is the text after the first colon found at index 7 or
                            // later; with no such colon IndexOf gives -1 and the whole string is
                            // kept.
                            if (hd1_1 != "" && hd_num == 2)
                            {
                                hd1_1 = hd1_1.Substring(hd1_1.IndexOf(":", 7) + 1);
                                if (hd1_1 == "stripe")
                                {
                                    this._selectedRaid = 1;
                                }
                                else if (hd1_1 == "raid1")
                                {
                                    this._selectedRaid = 2;
                                }
                                else if (hd1_1 == "linear")
                                {
                                    this._selectedRaid = 3;
                                }
                                else
                                {
                                    // An unrecognised level with two disks shows as none and is
                                    // stored as "None", which updateInfoFromLocal also maps to 0.
                                    this._selectedRaid = 0;
                                    hd1_1 = "None";
                                }

                                this.RaisePropertyChanged("RAIDLevel");
                                SettingMgrDB.set_setting_toDB(_info.uuid, "raidlevel", hd1_1);
                            }
                            else if (hd1_1.Contains("linear") && hd_num == 1)
                            {
                                hd1_1 = hd1_1.Substring(hd1_1.IndexOf(":", 7) + 1);
                                this._selectedRaid = 3;

                                this.RaisePropertyChanged("RAIDLevel");
                                SettingMgrDB.set_setting_toDB(_info.uuid, "raidlevel", hd1_1);
                            }
                        }
                    }
                );
            }

            //FW auto upgrade
            ZendafenAPI.fwGetAutoUpgrade(
                _info,
                delegate (JObject jObj, HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
                {
                    // Sets HasAutoUpgrade from the device's "autoupgrade" field when rtn is 0 and
                    // status is "ok"; any value other than 1 means off. The store is not written
                    // here.
                    if (jObj == null) return;

                    string status = jObj.GetValue<string>("status", "");
                    int rtn = jObj.GetValue<int>("rtn", -1);

                    if (rtn == 0 && "ok" == status)
                    {
                        int autoupdate = jObj.GetValue<int>("autoupgrade", -1);
                        if (autoupdate == 1)
                        {
                            this.HasAutoUpgrade = true;
                        }
                        else
                        {
                            this.HasAutoUpgrade = false;
                        }
                    }
                }
            );

        }

        /// <summary>
        /// Sends the mode text ("darker", "normal" or "off"); on success raises SelectedBrtIndex
        /// and saves the mode under "ledmode". A failed or null reply only hides the busy
        /// indicator.
        /// </summary>
        private void setLedMode(string ledMode)
        {
            if (serverInfoManager.instance.ActiveServer == null) return;

            FCInfo _info = serverInfoManager.instance.ActiveServer.shallowCopy();

            mainWindowHelper.instance.showBusyIndicator();
            ZendafenAPI.setLedStatus(
                _info,
                ledMode,
                delegate (JObject jObj, HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
                {
                    mainWindowHelper.instance.hideBusyIndicator();
                    if (jObj == null) return;

                    string status = jObj.GetValue<string>("status", "");
                    int rtn = jObj.GetValue<int>("rtn", -1);

                    if (rtn == 0 && "ok" == status)
                    {
                        this.RaisePropertyChanged("SelectedBrtIndex");
                        SettingMgrDB.set_setting_toDB(_info.uuid, "ledmode", ledMode);
                    }
                }
            );
        }

        /// <summary>
        /// Returns "1" only when the stored value is "1", otherwise "0", and sets
        /// MemoryObject.isShowDuplicatedPhoto to match as a side effect.
        /// </summary>
        private string readDuplicatedPhotoFromDB()
        {
            string dupIndex = SettingMgrDB.get_common_setting_fromDB("duplicatedphoto");
            if (dupIndex != null)
            {
                if (dupIndex == "1")
                {
                    baseModel.MemoryObject.isShowDuplicatedPhoto = true; // set to memObj
                    return dupIndex;
                }
                else
                {
                    baseModel.MemoryObject.isShowDuplicatedPhoto = false;
                    return "0";
                }
            }
            else
            {
                baseModel.MemoryObject.isShowDuplicatedPhoto = false;
                return "0";
            }
        }

        /// <summary>
        /// Stores the index text and sets the in-memory flag, true only for "1".
        /// </summary>
        public void writeDuplicatedPhoto2DB(string index)
        {
            SettingMgrDB.set_common_setting_toDB("duplicatedphoto", index);

            if (index == "1")
                baseModel.MemoryObject.isShowDuplicatedPhoto = true; // set to memObj
            else
                baseModel.MemoryObject.isShowDuplicatedPhoto = false;
        }

        /// <summary>
        /// Per-server setting; with no active server or an empty stored value it returns "0", which
        /// shows the smart album as off.
        /// </summary>
        private string readSmartAlbumFromDB()
        {
            if (serverInfoManager.instance.ActiveServer == null) return "0";

            string index = SettingMgrDB.get_setting_fromDB(serverInfoManager.instance.ActiveServer.uuid, "smartalbum");
            if (index != "") return index;
            else return "0";
        }

        /// <summary>
        /// With no active server nothing is written, so a reply that arrives after the server is
        /// cleared is dropped.
        /// </summary>
        public void writeSmartAlbum2DB(string index)
        {
            if (serverInfoManager.instance.ActiveServer == null) return;
            SettingMgrDB.set_setting_toDB(serverInfoManager.instance.ActiveServer.uuid, "smartalbum", index);
        }
        #endregion Sync related functions
        #endregion Usage functions
    }
}
