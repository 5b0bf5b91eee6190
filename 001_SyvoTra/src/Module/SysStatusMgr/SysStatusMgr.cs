using CommonClass;
using Newtonsoft.Json.Linq;
using SyvoTra.Model;
using SyvoTra.Model.baseModel;
using SyvoTra.Module.httpAPI;

namespace SyvoTra.Module.SysStatusMgr
{
    /// <summary>
    /// The state the active box reports (sys_status): asked for on each visit of the preferences
    /// page and kept in sysStatus.
    /// </summary>
    public class SysStatusMgr
    {
        private static SysStatusMgr _instance = null;
        private static object _lock = new object();

        public static SysStatusMgr instance
        {
            get
            {
                lock (_lock)
                {
                    if (_instance == null)
                        _instance = new SysStatusMgr();
                    return _instance;
                }
            }
        }

        /// <summary>
        /// The last answer of the active box; null until one came, or when it named no state.
        /// </summary>
        public SysStatusItem sysStatus { get; private set; }

        private SysStatusMgr()
        {
        }

        /// <summary>
        /// Asks the active box for its state; the answer comes back on another thread.
        /// </summary>
        public void getSysStatus()
        {
            FCInfo info = serverInfoManager.instance.ActiveServer;
            if (info == null)
                return;
            ZendafenAPI.getSysStatus(info.shallowCopy(), (jObj, headers, wcHeaders) =>
            {
                if (jObj == null || jObj.GetValue<int>("rtn", -1) != 0)
                    return;
                sysStatus = SysStatusItem.getSysStatusItem(jObj);
            });
        }
    }
}
