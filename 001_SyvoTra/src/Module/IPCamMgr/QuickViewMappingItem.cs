using CommonClass;
using Newtonsoft.Json.Linq;

namespace SyvoTra.Module.IPCamMgr
{
    /// <summary>
    /// One recording as it shows in a day brief (/cam/quickviewrecords with QVIndex): it starts at
    /// frame frameSum of the brief's clip, and the recording itself (LinkItemId) starts at
    /// StartTime (Unix time, s).
    /// </summary>
    public class QuickViewMappingItem
    {
        public string LinkItemId { get; set; }
        public long StartTime { get; set; }
        public long frameSum { get; set; }

        /// <summary>
        /// An entry without a LinkItemId gives null.
        /// </summary>
        public static QuickViewMappingItem factory(JToken item)
        {
            string linkId = item.GetValue<string>("LinkItemId", "");
            if (linkId == "")
                return null;
            return new QuickViewMappingItem()
            {
                LinkItemId = linkId,
                StartTime = item.GetValue<long>("StartTime", 0),
                frameSum = item.GetValue<long>("frameSum", 0)
            };
        }
    }
}
