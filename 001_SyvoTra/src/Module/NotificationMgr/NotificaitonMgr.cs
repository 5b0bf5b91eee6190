using System;
using System.Collections.Generic;
using System.Threading;
using CommonClass;
using Newtonsoft.Json.Linq;
using SyvoTra.Model;
using SyvoTra.Module.httpAPI;
using SyvoTra.Module.SettingMgr;
using SyvoTra.Properties;

namespace SyvoTra.Module.NotificationMgr
{
    /// <summary>
    /// Tray messages of the program, and the periodic check of the active box for new firmware.
    /// </summary>
    public class NotificaitonMgr
    {
        private static NotificaitonMgr _instance = null;
        private static object _lock = new object();

        public static NotificaitonMgr instance
        {
            get
            {
                lock (_lock)
                {
                    if (_instance == null)
                        _instance = new NotificaitonMgr();
                    return _instance;
                }
            }
        }

        public delegate void trayMessageEvent(string msg);
        public event trayMessageEvent trayMessageEventHandler;

        /// <summary>
        /// Event patterns about sharing; their log_msg starts with "(member id)".
        /// </summary>
        public readonly List<int> SYS_SHARE_EVENT = new List<int> { 200, 201, 202, 203, 204 };

        /// <summary>
        /// Unread notices of new firmware and of a new version of this program.
        /// </summary>
        public int eventReadCntFw = 0;
        public int eventReadCntSw = 0;

        private const int EVENT_PERIOD = 600000;
        private Timer eventTimer;

        private NotificaitonMgr()
        {
            eventTimer = new Timer(o => checkEvents(), null, 60000, EVENT_PERIOD);
        }

        /// <summary>
        /// The common setting "popupmessage"; on until it is turned off.
        /// </summary>
        public bool isEnablePopupMsg
        {
            get { return SettingMgrDB.get_common_setting_fromDB("popupmessage") != "0"; }
            set { SettingMgrDB.set_common_setting_toDB("popupmessage", value ? "1" : "0"); }
        }

        /// <summary>
        /// Shows msg as a tray balloon when popup messages are on.
        /// </summary>
        public void addTrayMessage(string msg)
        {
            trayMessageEvent handler = trayMessageEventHandler;
            if (handler != null && isEnablePopupMsg)
                handler(msg);
        }

        /// <summary>
        /// Starts the periodic check again from now (a sign-out forgets what was seen).
        /// </summary>
        public void activateEventTimer()
        {
            eventReadCntFw = 0;
            eventReadCntSw = 0;
            eventTimer.Change(60000, EVENT_PERIOD);
        }

        /// <summary>
        /// Checks again now, as the notices were read.
        /// </summary>
        public void updateList()
        {
            ThreadPool.QueueUserWorkItem(o => checkEvents());
        }

        private void checkEvents()
        {
            FCInfo info = serverInfoManager.instance.ActiveServer;
            if (!serverInfoManager.instance.isLogin() || info == null || !info.accessible || info.modelID != 2)
                return;
            info = info.shallowCopy();
            ZendafenAPI.fwCheckNew(info, delegate (JObject jObj, System.Net.Http.Headers.HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
            {
                if (jObj == null || jObj.GetValue<int>("rtn", -1) != 0)
                    return;
                string status = jObj.GetValue<string>("status", "");
                const string NEW_FW = "new firmware available = ";
                if (!status.StartsWith(NEW_FW))
                    return;
                string fwVer = status.Substring(NEW_FW.Length);
                if (fwVer != SettingMgrUtil.FwVersion)
                {
                    eventReadCntFw = 1;
                    addTrayMessage(string.Format(Resources.notify_newfwfound, fwVer));
                }
                SettingMgrUtil.newFirmwareFound(info.uuid, fwVer);
            });
        }
    }
}
