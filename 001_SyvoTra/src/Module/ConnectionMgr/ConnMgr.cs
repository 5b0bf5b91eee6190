using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Threading;
using CommonClass;
using Newtonsoft.Json.Linq;
using SyvoTra.Model;
using SyvoTra.Module.httpAPI;
using TutkBridge;

namespace SyvoTra.Module.ConnectionMgr
{
    /// <summary>
    /// Makes each box of the account reachable: directly on its LAN address when the connection
    /// table gives one and the box answers there, else through the P2P tunnel (tutkBridge); then
    /// signs in to it and marks it accessible in serverInfoManager. Boxes that are not reachable
    /// are tried again every 30 seconds.
    /// </summary>
    public class ConnMgr
    {
        private static ConnMgr _instance = null;
        private static object _lock = new object();

        public static ConnMgr instance
        {
            get
            {
                lock (_lock)
                {
                    if (_instance == null)
                        _instance = new ConnMgr();
                    return _instance;
                }
            }
        }

        public Dictionary<string, ConnTbl> conn_dic = new Dictionary<string, ConnTbl>();
        public bool all_quit = false;
        public bool force_quit = false;

        private const int RETRY_PERIOD = 30000;
        private int baseport = 50000;
        private Timer retryTimer;

        private ConnMgr()
        {
            retryTimer = new Timer(retryCB, null, RETRY_PERIOD, RETRY_PERIOD);
        }

        /// <summary>
        /// Registers a box (again, with its new info) and connects it in the background, unless
        /// it is reachable now.
        /// is_ezlink marks a box added from an apollo:// link or a claim, before sign-in.
        /// </summary>
        public void add_fcinfo(FCInfo info, bool is_ezlink)
        {
            if (info == null || string.IsNullOrEmpty(info.uuid))
                return;
            ConnTbl tbl;
            FCInfo connected = null;
            lock (conn_dic)
            {
                if (conn_dic.ContainsKey(info.uuid))
                {
                    tbl = conn_dic[info.uuid];
                    if (tbl.fc.accessible)
                        connected = tbl.fc;
                    tbl.fc = info;
                }
                else
                {
                    tbl = new ConnTbl(info, baseport);
                    baseport += 10;
                    conn_dic[info.uuid] = tbl;
                }
            }
            // the new entry takes up the connection; the retry timer connects the others
            if (connected != null)
            {
                publish(connected);
                return;
            }
            ThreadPool.QueueUserWorkItem(o => connect(tbl));
        }

        /// <summary>
        /// Connects the box again; with force also when it is reachable now. A new entry that
        /// serverInfoManager holds for the box (a claim puts one) is taken up and connected.
        /// </summary>
        public void refresh_p2p_conn(string uuid, bool force)
        {
            ConnTbl tbl = getTbl(uuid);
            if (tbl == null)
                return;
            FCInfo info;
            lock (serverInfoManager.instance.serverDic)
            {
                serverInfoManager.instance.serverDic.TryGetValue(uuid, out info);
            }
            if (info != null && info != tbl.fc)
                tbl.fc = info;
            else if (!force && tbl.fc.accessible)
                return;
            ThreadPool.QueueUserWorkItem(o => connect(tbl));
        }

        /// <summary>
        /// Signs in to the box again for new tokens (a request was refused as Unauthorized, or
        /// the box's credentials changed, as by a claim).
        /// </summary>
        public void refresh_all_token(string uuid)
        {
            ConnTbl tbl = getTbl(uuid);
            if (tbl == null)
                return;
            // several refused requests at once need one new sign-in
            if (tbl.token_time != null && (DateTime.Now - tbl.token_time.Value).TotalSeconds < 5)
                return;
            tbl.token_time = DateTime.Now;
            ThreadPool.QueueUserWorkItem(o => signIn(tbl));
        }

        public void remove_all_fcinfo()
        {
            bool had_p2p;
            lock (conn_dic)
            {
                had_p2p = conn_dic.Values.Any(t => t.is_p2p_ok);
                conn_dic.Clear();
            }
            if (had_p2p)
                stopP2P();
        }

        public void quit()
        {
            all_quit = true;
            force_quit = true;
            retryTimer.Change(Timeout.Infinite, Timeout.Infinite);
            remove_all_fcinfo();
        }

        /// <summary>
        /// A status text sent to the main window by a P2P helper process; the tunnel runs in this
        /// process, so it is only logged.
        /// </summary>
        public void p2p_cb_test2(string msg)
        {
            Console.WriteLine("p2p message : " + msg);
        }

        private ConnTbl getTbl(string uuid)
        {
            if (uuid == null)
                return null;
            lock (conn_dic)
            {
                return conn_dic.ContainsKey(uuid) ? conn_dic[uuid] : null;
            }
        }

        private void retryCB(object state)
        {
            if (all_quit)
                return;
            List<ConnTbl> list;
            lock (conn_dic)
            {
                list = conn_dic.Values.Where(t => !t.fc.accessible).ToList();
            }
            foreach (ConnTbl tbl in list)
            {
                connect(tbl);
            }
        }

        private void connect(ConnTbl tbl)
        {
            lock (tbl)
            {
                if (all_quit)
                    return;
                FCInfo fc = tbl.fc;
                fc.accessible = false;
                tbl.is_lan_mode = false;

                // direct: the box's own address and ports
                if (!string.IsNullOrEmpty(fc.lanIP))
                {
                    fc.hostname = fc.lanIP;
                    fc.zendafenPort = directPort("DirectZendafenPort", tutkBridge.Constants.ZENDAFEN_PORT);
                    fc.webport = directPort("DirectFileCruiserPort", tutkBridge.Constants.FILE_CRUISER_PORT);
                    fc.httpPort = directPort("DirectHttpPort", tutkBridge.Constants.HTTP_PORT);
                    fc.webdavPort = directPort("DirectWebdavPort", tutkBridge.Constants.WEBDAV_PORT);
                    tbl.lan_checked_time = DateTime.Now;
                    tbl.is_lan_ok = signIn(tbl);
                    tbl.is_lan_mode = tbl.is_lan_ok;
                    if (tbl.is_lan_ok)
                        return;
                }

                // P2P tunnel: local ports mapped to the box's; one tunnel at a time, so the
                // previous one is stopped first
                stopP2P();
                tbl.p2p_checked_time = DateTime.Now;
                try
                {
                    tutkBridge.startP2P(fc);
                    // up when the port that sign-in goes to is mapped
                    tbl.is_p2p_ok = (fc.modelID == 1 ? tutkBridge.file_cruiser_portmap : tutkBridge.zendafen_portmap) > 0;
                }
                catch (Exception e)
                {
                    // no tunnel library on this machine
                    Console.WriteLine("P2P connect failed " + fc.uuid + " : " + e.Message);
                    tbl.is_p2p_ok = false;
                }
                // the other ports this try mapped are closed again
                if (!tbl.is_p2p_ok)
                    stopP2P();
                if (tbl.is_p2p_ok && signIn(tbl))
                {
                    tbl.p2p_fail_retry = 0;
                    return;
                }
                tbl.p2p_fail_retry++;
                tbl.error_cnt++;
            }
        }

        /// <summary>
        /// The port of a box's service on its LAN address: the one App.config sets under key,
        /// else the box's default.
        /// </summary>
        internal static int directPort(string key, uint port)
        {
            int value;
            if (int.TryParse(System.Configuration.ConfigurationManager.AppSettings[key], out value))
                return value;
            return (int)port;
        }

        private static void stopP2P()
        {
            try
            {
                tutkBridge.stopP2P();
            }
            catch (Exception e)
            {
                Console.WriteLine("P2P stop failed : " + e.Message);
            }
        }

        /// <summary>
        /// Gets the box's tokens (model 2: its own API, then the file API; model 1: the file API)
        /// and publishes the result; true when the box can be used.
        /// </summary>
        private bool signIn(ConnTbl tbl)
        {
            FCInfo fc = tbl.fc;
            bool ok = true;
            if (fc.modelID != 1)
            {
                string token = null;
                wait(delegate (ManualResetEvent done)
                {
                    ZendafenAPI.getAccessToken(fc, Helpers.Utilities.getMd5tring(Environment.MachineName), Environment.MachineName,
                        delegate (JObject jObj, HttpResponseHeaders headers, WebHeaderCollection wcHeaders)
                        {
                            if (jObj != null && jObj.GetValue<int>("rtn", -1) == 0)
                                token = jObj.GetValue<string>("token", null);
                            done.Set();
                        });
                });
                ok = !string.IsNullOrEmpty(token);
                if (ok)
                {
                    fc.zendafenToken = token;
                    tbl.zendafen_token_time = DateTime.Now;
                }
            }
            if (ok && fc.webport > 0)
            {
                string authToken = null;
                wait(delegate (ManualResetEvent done)
                {
                    FileCruiserAPI.authenticateUser(fc,
                        delegate (JObject jObj, HttpResponseHeaders headers, WebHeaderCollection wcHeaders)
                        {
                            IEnumerable<string> values;
                            if (headers != null && headers.TryGetValues("X-Subject-Token", out values))
                                authToken = values.FirstOrDefault();
                            done.Set();
                        });
                });
                if (authToken != null)
                {
                    fc.authToken = authToken;
                    tbl.filecruiser_token_time = DateTime.Now;
                }
                else if (fc.modelID == 1)
                {
                    ok = false;
                }
            }
            fc.accessible = ok;
            publish(fc);
            return ok;
        }

        /// <summary>
        /// Copies the connection of a box into its entry of serverInfoManager.
        /// </summary>
        private static void publish(FCInfo fc)
        {
            lock (serverInfoManager.instance.serverDic)
            {
                if (!serverInfoManager.instance.serverDic.ContainsKey(fc.uuid))
                    return;
                FCInfo info = serverInfoManager.instance.serverDic[fc.uuid];
                info.hostname = fc.hostname;
                info.zendafenPort = fc.zendafenPort;
                info.webport = fc.webport;
                info.httpPort = fc.httpPort;
                info.webdavPort = fc.webdavPort;
                info.zendafenToken = fc.zendafenToken;
                info.authToken = fc.authToken;
                info.accessible = fc.accessible;
                if (serverInfoManager.instance.ActiveServer != null && serverInfoManager.instance.ActiveServer.uuid == fc.uuid)
                {
                    serverInfoManager.instance.ActiveServer.zendafenToken = fc.zendafenToken;
                    serverInfoManager.instance.ActiveServer.authToken = fc.authToken;
                }
            }
        }

        /// <summary>
        /// Runs a request and waits for its callback, at most 30 seconds. The event is left to
        /// the collector, as a late callback still sets it.
        /// </summary>
        private static void wait(Action<ManualResetEvent> request)
        {
            ManualResetEvent done = new ManualResetEvent(false);
            try
            {
                request(done);
                done.WaitOne(30000);
            }
            catch (Exception e)
            {
                Console.WriteLine("sign-in request failed : " + e.Message);
            }
        }
    }
}
