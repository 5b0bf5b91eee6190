using CommonClass;
using System;
using System.Collections.Generic;

namespace SyvoTra.Model
{
    /// <summary>
    /// Holds the boxes of the signed-in account, keyed by uuid, and which one is active. The
    /// active box is the serverDic entry whose key is activeUID, so replacing that entry or
    /// changing activeUID changes ActiveServer at once. Callers lock serverDic itself.
    /// </summary>
    public class serverInfoManager
    {
        //---------data---------
        public static serverInfoManager instance = new serverInfoManager();

        public Dictionary<string, FCInfo> serverDic;

        /// <summary>
        /// Full uuid of the active box; the stored value read at sign-in may be only its first 8
        /// characters until the landing page matches it.
        /// </summary>
        public string activeUID;

        public string login_email;
        public string login_password;

        public string ezlink_action;
        public string ezlink_user;
        public string ezlink_pass;
        public string ezlink_owner;
        public string ezlink_tkuid;
        public string ezlink_tkuser;
        public string ezlink_tkpass;
        public string ezlink_modelID;

        public string claim_device_email;
        public string claim_device_password;
        public string claim_device_tkuid;
        public string claim_device_tkuser;
        public string claim_device_tkpass;
        public string claim_device_name;
        public string claim_device_lanip;
        public string claim_device_modelID;
        public string claim_validation_code;
        public string claim_raid_type;

        public string forgetpwd_email;
        public string forgetpwd_code;
        public string forgetpwd_pass;

        public bool is_member_join;

        /// <summary>
        /// Raised by raiseFirmwareUpdated when a box has finished a firmware update.
        /// </summary>
        public event EventHandler<serverInfoUpdateEventArgs> serverInfoUpdatedEventHandler;

        public serverInfoManager()
        {
            serverDic = new Dictionary<string, FCInfo>();
            activeUID = "";
            login_email = "";
            login_password = "";
            ezlink_action = "";
            ezlink_user = "";
            ezlink_pass = "";
            ezlink_owner = "";
            ezlink_tkuid = "";
            ezlink_tkuser = "";
            ezlink_tkpass = "";
            ezlink_modelID = "";
            claim_device_email = "";
            claim_device_password = "";
            claim_device_tkuid = "";
            claim_device_tkuser = "";
            claim_device_tkpass = "";
            claim_device_name = "";
            claim_device_lanip = "";
            claim_device_modelID = "";
            claim_validation_code = "";
            claim_raid_type = "";
            forgetpwd_email = "";
            forgetpwd_code = "";
            forgetpwd_pass = "";
            is_member_join = false;
        }

        /// <summary>
        /// Null when no box is active or the active uuid has no entry. Setting a box makes its
        /// uuid the active one and stores the box under it.
        /// </summary>
        public FCInfo ActiveServer
        {
            get
            {
                lock (serverDic)
                {
                    if (activeUID == null || !serverDic.ContainsKey(activeUID))
                        return null;
                    return serverDic[activeUID];
                }
            }
            set
            {
                if (value == null)
                {
                    activeUID = "";
                    return;
                }
                lock (serverDic)
                {
                    serverDic[value.uuid] = value;
                }
                activeUID = value.uuid;
            }
        }

        /// <summary>
        /// Signed in means a password is held; logout clears it.
        /// </summary>
        public bool isLogin()
        {
            return login_password != null && login_password != "";
        }

        /// <summary>
        /// Adds the box, or replaces the entry of the same uuid. A new entry for a connected box
        /// keeps its host, ports and tokens until ConnMgr has connected the new one.
        /// </summary>
        public void updateServerInfo(KeyValuePair<string, FCInfo> info)
        {
            lock (serverDic)
            {
                FCInfo old;
                if (serverDic.TryGetValue(info.Key, out old) && old.accessible && info.Value != null)
                {
                    info.Value.hostname = old.hostname;
                    info.Value.zendafenPort = old.zendafenPort;
                    info.Value.webport = old.webport;
                    info.Value.httpPort = old.httpPort;
                    info.Value.webdavPort = old.webdavPort;
                    info.Value.zendafenToken = old.zendafenToken;
                    info.Value.authToken = old.authToken;
                }
                serverDic[info.Key] = info.Value;
            }
        }

        /// <summary>
        /// Forgets every box; activeUID is kept, so the next sign-in can choose the same box again.
        /// </summary>
        public void removeAllServerInfo()
        {
            lock (serverDic)
            {
                serverDic.Clear();
            }
        }

        public void raiseFirmwareUpdated(string uuid)
        {
            serverInfoUpdatedEventHandler?.Invoke(this, new serverInfoUpdateEventArgs(serverInfoUpdateEventArgs.ServerInfoType.Firmware, uuid));
        }
    }
}
