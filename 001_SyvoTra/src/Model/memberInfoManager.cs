using SyvoTra.Model.baseModel;
using SyvoTra.Module.httpAPI;
using CommonClass;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace SyvoTra.Model
{
    /// <summary>
    /// The members of the active box, as a list and keyed by member id. A refresh replaces both at
    /// once when the reply arrives, so readers see the old members until then.
    /// </summary>
    public class memberInfoManager
    {
        //---------data---------
        private static memberInfoManager _instance;
        public List<memberItem> Members;
        public Dictionary<string, memberItem> MembersDic;

        public static memberInfoManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new memberInfoManager();
                }
                return _instance;
            }
        }

        public memberInfoManager()
        {
            Members = new List<memberItem>();
            MembersDic = new Dictionary<string, memberItem>();
        }

        /// <summary>
        /// Asks the active box for its members. The reply's list holds id, alias, email, quota and
        /// used_size per member; a failed reply keeps the old members.
        /// </summary>
        public void updateData()
        {
            if (serverInfoManager.instance.ActiveServer == null)
                return;

            FCInfo info = serverInfoManager.instance.ActiveServer.shallowCopy();
            ZendafenAPI.userList3(info, delegate (JObject jObj, System.Net.Http.Headers.HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
            {
                int rtn = jObj.GetValue<int>("rtn", -1);
                string status = jObj.GetValue<string>("status", "");
                JToken list = jObj.GetValue("list");
                if (rtn != 0 || "ok" != status || list == null)
                    return;

                List<memberItem> members = new List<memberItem>();
                Dictionary<string, memberItem> membersDic = new Dictionary<string, memberItem>();
                foreach (JObject item in list)
                {
                    memberItem mi = new memberItem()
                    {
                        ServerUID = info.uuid,
                        MemberID = item.GetValue<string>("id", ""),
                        Name = item.GetValue<string>("alias", ""),
                        Email = item.GetValue<string>("email", ""),
                        UserQuota = item.GetValue<long>("quota", 0),
                        UsedSize = item.GetValue<long>("used_size", 0)
                    };
                    members.Add(mi);
                    membersDic[mi.MemberID] = mi;
                }
                Members = members;
                MembersDic = membersDic;
            });
        }
    }
}
