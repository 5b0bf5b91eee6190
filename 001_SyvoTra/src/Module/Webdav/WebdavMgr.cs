using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using CommonClass;
using SyvoTra.Model;

namespace SyvoTra.Module.Webdav
{
    /// <summary>
    /// Keeps the WebDAV drives of the signed-in account as WebdavDB says: mounted drives are
    /// mapped to their box's current address, the others removed.
    /// </summary>
    public class WebdavMgr
    {
        private static WebdavMgr _instance = null;
        private static object _lock = new object();

        public static WebdavMgr instance
        {
            get
            {
                lock (_lock)
                {
                    if (_instance == null)
                        _instance = new WebdavMgr();
                    return _instance;
                }
            }
        }

        public delegate void mountStatusChangedEvent(string uuid);
        public event mountStatusChangedEvent mountStatusChangedHandler;

        private Timer loginTimer;
        private Dictionary<string, string> mounted = new Dictionary<string, string>();

        private WebdavMgr()
        {
        }

        /// <summary>
        /// Applies the drives once the account is signed in and its boxes are reachable.
        /// </summary>
        public void init()
        {
            loginTimer = new Timer(o =>
            {
                if (serverInfoManager.instance.isLogin() && serverInfoManager.instance.ActiveServer != null && serverInfoManager.instance.ActiveServer.accessible)
                {
                    loginTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    update_webdav_config();
                }
            }, null, 3000, 3000);
        }

        /// <summary>
        /// After sign-out: the drives of the account are removed.
        /// </summary>
        public void update_webdav()
        {
            ThreadPool.QueueUserWorkItem(o =>
            {
                List<KeyValuePair<string, string>> list;
                lock (mounted)
                {
                    list = mounted.ToList();
                    mounted.Clear();
                }
                foreach (KeyValuePair<string, string> kv in list)
                {
                    WebdavUtil.unmount(kv.Value);
                    raise(kv.Key);
                }
                if (loginTimer != null)
                    loginTimer.Change(3000, 3000);
            });
        }

        /// <summary>
        /// A box was renamed or reconnected: its drive is mapped again.
        /// </summary>
        public void update_webdav_item(string uuid)
        {
            ThreadPool.QueueUserWorkItem(o => apply(uuid, true));
        }

        public void update_webdav_config()
        {
            ThreadPool.QueueUserWorkItem(o => apply(null, false));
        }

        private void apply(string only_uuid, bool remount)
        {
            string email = serverInfoManager.instance.login_email;
            if (string.IsNullOrEmpty(email))
                return;
            DataTable dt = WebdavDB.get_webdav_data(email);
            foreach (DataRow row in dt.Rows)
            {
                string uuid = row["Uuid"].ToString();
                string drive = row["Drive"].ToString();
                bool mount = Convert.ToInt32(row["Mount"]) == 1;
                if ((only_uuid != null && uuid != only_uuid) || drive == "")
                    continue;
                FCInfo fc = null;
                lock (serverInfoManager.instance.serverDic)
                {
                    if (serverInfoManager.instance.serverDic.ContainsKey(uuid))
                        fc = serverInfoManager.instance.serverDic[uuid].shallowCopy();
                }
                bool is_mounted;
                lock (mounted)
                {
                    is_mounted = mounted.ContainsKey(uuid);
                }
                if (is_mounted && (!mount || remount))
                {
                    WebdavUtil.unmount(drive);
                    lock (mounted)
                    {
                        mounted.Remove(uuid);
                    }
                    is_mounted = false;
                }
                if (mount && !is_mounted && fc != null && fc.accessible)
                {
                    if (WebdavUtil.mount(drive, fc.hostname, fc.webdavPort, fc.username, fc.password))
                    {
                        lock (mounted)
                        {
                            mounted[uuid] = drive;
                        }
                    }
                }
                raise(uuid);
            }
        }

        private void raise(string uuid)
        {
            mountStatusChangedEvent handler = mountStatusChangedHandler;
            if (handler != null)
                handler(uuid);
        }
    }
}
