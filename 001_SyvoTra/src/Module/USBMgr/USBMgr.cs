using System;
using System.Threading;
using CommonClass;
using Newtonsoft.Json.Linq;
using SyvoTra.Model;
using SyvoTra.Module.httpAPI;

namespace SyvoTra.Module.USBMgr
{
    /// <summary>
    /// Whether a USB disk is plugged into the active box, and whether it is writable. While a
    /// page asks for updates (setUpdater), the box is asked again every 10 seconds; listeners hear
    /// of every answer through USBChangedEventHandler.
    /// </summary>
    public class USBMgr
    {
        private static USBMgr _instance = null;
        private static object _lock = new object();

        public static USBMgr instance
        {
            get
            {
                lock (_lock)
                {
                    if (_instance == null)
                        _instance = new USBMgr();
                    return _instance;
                }
            }
        }

        public delegate void USBChangedEvent();
        public event USBChangedEvent USBChangedEventHandler;

        private const int UPDATE_PERIOD = 10000;
        private Timer updateTimer;
        private int updaterCount = 0;

        public bool HasUSBDevice { get; private set; }
        public bool HasWritableUSBDevice { get; private set; }
        public string NameUSBDevice { get; set; }

        private USBMgr()
        {
            updateTimer = new Timer(o => updateUSBstatus(), null, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Asks the active box (model 2) for its USB disk; the answer comes back on another thread.
        /// </summary>
        public void updateUSBstatus()
        {
            FCInfo info = serverInfoManager.instance.ActiveServer;
            if (info == null || info.modelID != 2)
            {
                setStatus(false, false, null);
                return;
            }
            ZendafenAPI.checkUSBStatus(info.shallowCopy(), (jObj, headers, wcHeaders) =>
            {
                if (jObj == null || jObj.GetValue<int>("rtn", -1) != 0)
                    return;
                bool found = jObj.GetValue<string>("status", "") == "usb found";
                setStatus(found, found && jObj.GetValue<string>("perm", "") != "ro", found ? jObj.GetValue<string>("usb name", "") : null);
            });
        }

        /// <summary>
        /// enable asks for the 10 second updates, disable ends the request; the updates run while
        /// any page asks.
        /// </summary>
        public void setUpdater(bool enable)
        {
            lock (_lock)
            {
                updaterCount = Math.Max(0, updaterCount + (enable ? 1 : -1));
                updateTimer.Change(updaterCount > 0 ? UPDATE_PERIOD : Timeout.Infinite, updaterCount > 0 ? UPDATE_PERIOD : Timeout.Infinite);
            }
        }

        private void setStatus(bool found, bool writable, string name)
        {
            HasUSBDevice = found;
            HasWritableUSBDevice = writable;
            if (name != null)
                NameUSBDevice = name;
            USBChangedEvent handler = USBChangedEventHandler;
            if (handler != null)
                handler();
        }
    }
}
