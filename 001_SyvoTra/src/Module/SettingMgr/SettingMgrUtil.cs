using System;
using System.Reflection;
using Microsoft.Win32;
using SyvoTra.Model;

namespace SyvoTra.Module.SettingMgr
{
    /// <summary>
    /// Version rules of box firmware and of this program, and the entry that starts the program
    /// at Windows sign-in.
    /// </summary>
    public class SettingMgrUtil
    {
        public delegate void newFirmwareEvent(string serverUid, string fwVer);
        public static event newFirmwareEvent newFirmwareEventHandler;

        private const string RUN_KEY = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        private const string RUN_VALUE = "SyvoTra";

        /// <summary>
        /// The newest firmware a box reported as available (set by newFirmwareFound).
        /// </summary>
        public static string FwVersion = null;

        /// <summary>
        /// The newest version of this program known to be downloaded (common setting
        /// "lastswver").
        /// </summary>
        public static string SwVersion
        {
            get { return SettingMgrDB.get_common_setting_fromDB("lastswver"); }
        }

        /// <summary>
        /// Compares firmware versions such as "0.02.0001.11" part by part as numbers: below 0 when
        /// a is older than b, 0 when equal, above 0 when newer. A missing part counts as 0, so
        /// "0.02" equals "0.02.0000.00"; a null or empty version is older than any other; a part
        /// that is not a number counts as 0.
        /// </summary>
        public static int FWverComp(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
            {
                return (string.IsNullOrEmpty(a) ? 0 : 1) - (string.IsNullOrEmpty(b) ? 0 : 1);
            }
            string[] pa = a.Trim().Split('.');
            string[] pb = b.Trim().Split('.');
            for (int i = 0; i < Math.Max(pa.Length, pb.Length); i++)
            {
                long va = 0, vb = 0;
                if (i < pa.Length) long.TryParse(pa[i], out va);
                if (i < pb.Length) long.TryParse(pb[i], out vb);
                if (va != vb)
                {
                    return va < vb ? -1 : 1;
                }
            }
            return 0;
        }

        /// <summary>
        /// True when the published version pub is newer than the running version cur.
        /// </summary>
        public static bool PubSWverComp(string pub, string cur)
        {
            return FWverComp(pub, cur) > 0;
        }

        /// <summary>
        /// True when a newer firmware than the active box runs is known.
        /// </summary>
        public static bool isNewFW()
        {
            if (serverInfoManager.instance.ActiveServer == null || FwVersion == null)
                return false;
            return FWverComp(serverInfoManager.instance.ActiveServer.deviceVer, FwVersion) < 0;
        }

        public static bool isNewSW()
        {
            return PubSWverComp(SwVersion, Assembly.GetExecutingAssembly().GetName().Version.ToString());
        }

        /// <summary>
        /// Records a box's report of available firmware and tells the listeners.
        /// </summary>
        public static void newFirmwareFound(string serverUid, string fwVer)
        {
            FwVersion = fwVer;
            newFirmwareEvent handler = newFirmwareEventHandler;
            if (handler != null)
                handler(serverUid, fwVer);
        }

        public static bool getStartupApollo()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RUN_KEY, false))
                {
                    return key != null && key.GetValue(RUN_VALUE) != null;
                }
            }
            catch
            {
                return false;
            }
        }

        public static bool setStartupApollo()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RUN_KEY))
                {
                    key.SetValue(RUN_VALUE, "\"" + Assembly.GetEntryAssembly().Location + "\"");
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static bool rmStartupApollo()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RUN_KEY, true))
                {
                    if (key != null && key.GetValue(RUN_VALUE) != null)
                        key.DeleteValue(RUN_VALUE);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
