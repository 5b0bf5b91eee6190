using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace CommonClass
{
    /// <summary>
    /// One storage device as this client reaches it: the account on it, the device's own data from
    /// the connection table, and the local ports of the tunnel (or the LAN address) that lead to it.
    /// </summary>
    public class FCInfo
    {
        public const string OWNER = "owner";
        /// <summary>
        /// Gen1 paths carry the team prefix in front of the home folders; the member name follows.
        /// </summary>
        public const string BASEROOT = "/team/zendafen_team/home_";
        public const string USBROOT = "/mnt/extUSB";
        /// <summary>
        /// Firmware 0.02.0001.00 in the form of release; from it on the event list takes timestamps.
        /// </summary>
        public const int FW_VER_TSEVENT_API = 2000100;

        public class TutkInfo
        {
            public string username;
            public string password;
            public string ip;
            public TutkMode mode;
            public int augustPort;
            public int webPort;
            public int httpPort;
            public int webdavPort;
            /// <summary>
            /// Two remote camera ports; 0 until known.
            /// </summary>
            public List<int> ipcamRemotePort = new List<int>() { 0, 0 };
        }

        public TutkInfo tutk = new TutkInfo();

        public string uuid;
        public string ownerId;
        public string username;
        public string password;
        public string userAlias;
        public string deviceAlias;
        public string deviceVer;
        public string deviceSN;
        public string macAddr;
        public string lanIP;
        /// <summary>
        /// "online" or "offline" as the connection table says; null when not known.
        /// </summary>
        public string online;
        public int modelID;
        public string mirrorID = "";
        public string mirrorRole = "";
        public bool mirrorReplicating;
        public string capacity;
        /// <summary>
        /// Bytes; -1 while not known.
        /// </summary>
        public long totalSize = -1;
        public long useSize = -1;

        public string hostname;
        public int zendafenPort;
        public int webport;
        public int httpPort;
        public int webdavPort;
        public string relay_ip;
        public string relay_ip_alias;
        public bool accessible;

        public string zendafenToken = "";
        public string authToken;

        public string rootFolder
        {
            get { return getRootFolder(); }
        }

        public string displayName
        {
            get { return String.IsNullOrEmpty(userAlias) ? username : userAlias; }
        }

        /// <summary>
        /// deviceVer as one number: "0.02.0001.11" gives 2000111; 0 when there is none.
        /// </summary>
        public int release
        {
            get
            {
                int value = 0;
                if (deviceVer != null)
                {
                    int.TryParse(deviceVer.Replace(".", ""), out value);
                }
                return value;
            }
        }

        public string getRootFolder()
        {
            return "/home_" + username;
        }

        public bool isOwner()
        {
            return username == OWNER;
        }

        public bool isMirror()
        {
            return !String.IsNullOrEmpty(mirrorID);
        }

        /// <summary>
        /// True when the device is reached at its LAN address rather than through the tunnel.
        /// </summary>
        public bool isLanMode()
        {
            return !String.IsNullOrEmpty(lanIP) && hostname == lanIP;
        }

        public FCInfo shallowCopy()
        {
            return (FCInfo)this.MemberwiseClone();
        }

        /// <summary>
        /// Reads one euid_list entry of the account cloud's connection table. Fields read:
        /// euid (the device uid, encrypted with the account password as AESCryptHelper.encrypt does,
        /// then zendafenEncoder), owner, user, user_alias, devname, model_id (default 1), fwver,
        /// online, lanip, mac, sn, mirror_id, mirror_role, total_size, used_size (bytes).
        /// The tunnel signs in with the account's user name and password. A uid that does not
        /// decrypt with the password leaves uuid empty.
        /// </summary>
        public static FCInfo getInfoFromObject(JObject item, string password)
        {
            FCInfo info = new FCInfo();
            string euid = item.GetValue("euid", "");
            info.uuid = AESCryptHelper.decrypt(AESCryptHelper.zendafenDecoder(euid), password).Replace("\n", "");
            info.password = password;
            info.ownerId = item.GetValue("owner", "");
            info.username = item.GetValue("user", "");
            info.userAlias = item.GetValue("user_alias", "");
            info.deviceAlias = item.GetValue("devname", "");
            info.modelID = item.GetValue("model_id", 1);
            info.deviceVer = item.GetValue("fwver", "");
            info.online = item.GetValue<string>("online", null);
            info.lanIP = item.GetValue("lanip", "");
            info.macAddr = item.GetValue("mac", "");
            info.deviceSN = item.GetValue("sn", "");
            info.mirrorID = item.GetValue("mirror_id", "");
            info.mirrorRole = item.GetValue("mirror_role", "");
            info.totalSize = item.GetValue("total_size", -1L);
            info.useSize = item.GetValue("used_size", -1L);
            info.tutk.username = info.username;
            info.tutk.password = password;
            return info;
        }
    }
}
