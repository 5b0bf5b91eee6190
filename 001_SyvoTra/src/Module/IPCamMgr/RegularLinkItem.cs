using CommonClass;
using Newtonsoft.Json.Linq;

namespace SyvoTra.Module.IPCamMgr
{
    /// <summary>
    /// One recorded segment of a day (/cam/regularrecords): its link under /ipcam99/ and its start
    /// and end as Unix time (s).
    /// </summary>
    public class RegularLinkItem
    {
        public string LinkID { get; set; }
        public string STime { get; set; }
        public string Etime { get; set; }

        /// <summary>
        /// An entry without a LinkID gives null.
        /// </summary>
        public static RegularLinkItem factory(JToken item)
        {
            string linkId = item.GetValue<string>("LinkID", "");
            if (linkId == "")
                return null;
            return new RegularLinkItem()
            {
                LinkID = linkId,
                STime = item.GetValue<string>("STime", "0"),
                Etime = item.GetValue<string>("Etime", "0")
            };
        }
    }
}
