/*
 * Helpers for claiming a device. They check that a password decrypts the ids in a connection reply
 * and find a device's LAN address and name by decrypting each listed id and matching it. They also
 * register a placeholder "unclaim" entry for the device being claimed, open or refresh its p2p
 * connection, and poll until its hard drive reports idle. The lookup and polling methods wrap
 * callback APIs with a ManualResetEvent, so the calling thread blocks until each reply arrives.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using SyvoTra.Module.httpAPI;
using System.Threading;
using SyvoTra.Module.ConnectionMgr;
using CommonClass;
using Newtonsoft.Json.Linq;
using SyvoTra.Model;
using SyvoTra.Module;
using static SyvoTra.Helpers.Utilities;
using System.Runtime.CompilerServices;
using System.Net.Http.Headers;
namespace SyvoTra.Module.ClaimDevice
{
    public class ClaimDeviceUtil
    {
        /// <summary>
        /// Unwraps the esn with zendafenDecoder, AES-decrypts it with the password and strips
        /// newlines from the result.
        /// </summary>
        public static string decrypt_conn(string esn, string password)
        {
            string decoder = AESCryptHelper.zendafenDecoder(esn);
            string str = AESCryptHelper.decrypt(decoder, password);
            string result = str.Replace("\n", "");
            return result;
        }

        /// <summary>
        /// Passes only when the reply has rtn 0 and an id decrypts to a non-empty string. A
        /// non-empty encstr decides alone. Otherwise only the first euid_list entry with a
        /// non-empty euid is tried, and an empty or missing list gives false.
        /// </summary>
        public static bool check_conn_passowrd(Object obj, string password)
        {
  
            JObject jObj = (JObject)obj;
            if (jObj == null)
            {
                return false;
            }
            // The fallback is -1, so a reply without rtn counts as a failure.
            int rtn = jObj.GetValue("rtn", -1);
            if (rtn != 0)
            {
                return false;
            }
            String encstr = jObj.GetValue("encstr", "");
            if (encstr != "")
            {
                String str = decrypt_conn(encstr, password);
                if ((str == null) || (str == ""))
                {
                    return false;
                }
                return true;
            }
            JToken eles = jObj.GetValue("euid_list");
            if (eles == null)
            {
                return false;
            }
            foreach (JToken ele in eles)
            {

                String euid = ((JObject)ele).GetValue("euid", "");
                if (euid != "")
                {
                    String str = decrypt_conn(euid, password);
                    if ((str == null) || (str == ""))
                    {
                        return false;
                    }
                    return true;
                }

            }
            return false;
        }

        /// <summary>
        /// Queries the connection table for the owner and user, then decrypts each listed euid with
        /// pass. It takes lanip, devname and model_id from entries whose plaintext equals uid2, and
        /// if several match, the last one wins. Returns null when there is no reply, no euid list
        /// or no match, because lanIP then stays unset.
        /// </summary>
        public static CommonClass.FCInfo get_device_info(String owner, String user, String pass, String uid2)
        {
            FCInfo info = new FCInfo();
            info.ownerId = owner;
            info.username = user;
            ManualResetEvent manualEvent = new ManualResetEvent(false);
            JObject json = null;
            PubAPI.getConnectionTable(info, delegate(JObject jObj, HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
            {
                if (jObj != null)
                {
                    json = jObj;
                }
                // The handle checks keep Set from being called on an event that has already been
                // closed.
                if ((manualEvent != null) && !manualEvent.SafeWaitHandle.IsInvalid && !manualEvent.SafeWaitHandle.IsClosed)
                {
                    manualEvent.Set();
                }
            });
            // Blocks with no timeout until the callback fires, so json is read only after the
            // callback has had its chance to store it.
            manualEvent.WaitOne();//wait for query
            manualEvent.Dispose();
            if (json == null)
            {
                return null;
            }
            
            JToken euid_list = json.GetValue("euid");
            if (euid_list == null)
            {
                return null;
            }
            foreach (JToken euid in euid_list)
            {
                String id = euid.GetValue("euid", "");
                if (id == "")
                {
                    continue;
                }
                String str = AESCryptHelper.decrypt(AESCryptHelper.zendafenDecoder(id), pass);
                String result = str.Replace("\n", "");
                if (result == "")
                {
                    continue;
                }
                if (result== null)
                {
                    continue;
                }
                if (result != uid2) //not the same device
                {
                    continue;
                }
                info.lanIP = euid.GetValue("lanip", "");
                info.deviceAlias = euid.GetValue("devname", "");
                // model_id falls back to 1, the value that wait_claim_device_is_ready treats as a
                // slave and does not poll.
                info.modelID = euid.GetValue("model_id", 1);
            }
            
            if ((info.lanIP == "") || (info.lanIP == null))
            {
                return null;
            }
            return info;
        }

        public static void set_unclaim_device_p2p()
        {
            FCInfo info = new FCInfo();
            info.uuid = serverInfoManager.instance.claim_device_tkuid;
            info.tutk.username = serverInfoManager.instance.claim_device_tkuser;
            info.tutk.password = serverInfoManager.instance.claim_device_tkpass;
            info.deviceAlias = serverInfoManager.instance.claim_device_name;
            info.lanIP = serverInfoManager.instance.claim_device_lanip;
            try
            {
                // If the conversion throws, the model id becomes -1 and registration still goes
                // ahead.
                info.modelID = Convert2.ToInt32(serverInfoManager.instance.claim_device_modelID);
            }
            catch
            {
                info.modelID = -1;
            }
            info.hostname = "127.0.0.1";
            info.username = "unclaim";
            info.password  = "unclaim";
            KeyValuePair<String, FCInfo> kv = new KeyValuePair<string, FCInfo>(info.uuid, info);
            serverInfoManager.instance.updateServerInfo(kv);
            Boolean have_unclaim_p2p_conn = false;
            if ((ConnMgr.instance.conn_dic != null) && (ConnMgr.instance.conn_dic.ContainsKey(info.uuid)))
            {
                ConnMgr.instance.refresh_p2p_conn(info.uuid, false);
                have_unclaim_p2p_conn = true;
            }
            if (!have_unclaim_p2p_conn)
            {
                ConnMgr.instance.add_fcinfo(kv.Value, true);
            }
        }

        /// <summary>
        /// Returns at once for an unknown uuid or for modelID 1. Otherwise it polls the HDD format
        /// status every 5 seconds until a reply marks the drive idle, with no limit on attempts.
        /// </summary>
        public static void wait_claim_device_is_ready(String uuid)
        {
            if (!serverInfoManager.instance.serverDic.ContainsKey(uuid))
            {
                return;
            }
            FCInfo info = serverInfoManager.instance.serverDic[uuid].shallowCopy();
            if(info.modelID == 1)
            {
                //slave machine do not check
                return;
            }
            Boolean is_idle = false;
            while(true)
            {
                ManualResetEvent ev = new ManualResetEvent(false);
                ZendafenAPI.getHDDformatStatus(info, delegate(JObject jObj, HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
                {
                    
                    if (jObj != null)
                    {
                        // Any non-zero rtn ends the wait, including a missing one through the
                        // fallback of 1, just as the idle message does. A null reply sets nothing,
                        // so polling continues.
                        if (jObj.GetValue("rtn", 1) != 0)
                        {
                            is_idle = true;
                        }
                        if (jObj.GetValue("msg", "n/a").IndexOf("Hard drive is idle")>=0)
                        {
                            is_idle = true;
                        }
                    }
                    if ((ev != null) && !ev.SafeWaitHandle.IsInvalid && !ev.SafeWaitHandle.IsClosed)
                    {
                        ev.Set();
                    }
                    
                });
                ev.WaitOne();
                ev.Dispose();
                if(is_idle)
                {
                    break;
                }
                // Waits 5000 ms between polls. Each round creates a new event because the previous
                // one has been disposed.
                Thread.Sleep(5000);
            }
        }
    }
}
