using CommonClass;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace SyvoTra.Module.IPCamMgr
{
    /// <summary>
    /// One day of a camera in the day strip: a day brief (quick view) of /cam/quickviewrecords or a
    /// recorded day of /cam/regulardate. Timesstamps is the Unix time (s) of the day's first recording;
    /// YearMonth and DayStr are that time on the box's clock (UTC plus its time offset).
    /// </summary>
    public class IPCamDayItem
    {
        public string Timesstamps { get; set; }
        public string YearMonth { get; set; }
        public string DayStr { get; set; }
        /// <summary>
        /// The day brief's clip, or the day's first recording.
        /// </summary>
        public string Linkid { get; set; }
        public double FPS { get; set; }
        /// <summary>
        /// A day without a clip cannot be chosen.
        /// </summary>
        public bool isEnable { get; set; }
        /// <summary>
        /// The day brief's index, which asks the box for the brief's mapping list.
        /// </summary>
        public string QVIndex { get; set; }
        /// <summary>
        /// The box's name of a recorded day, which asks the box for the day's recordings.
        /// </summary>
        public string RegularDate { get; set; }
        /// <summary>
        /// Where each recording shows in the day brief; null until the brief is loaded.
        /// </summary>
        public List<QuickViewMappingItem> QuickViewMappingList { get; set; }

        public IPCamDayItem(string timestamp, double fps, string linkid, int timeOffset)
        {
            Timesstamps = timestamp;
            FPS = fps;
            Linkid = linkid;
            isEnable = !String.IsNullOrEmpty(linkid);
            DateTime day = TimeStamp.UnixTimeStampUTC_DataTime(timestamp, false).AddSeconds(timeOffset);
            YearMonth = day.ToString("yyyy/MM");
            DayStr = day.ToString("ddd dd");
        }

        /// <summary>
        /// A list entry of /cam/quickviewrecords: QVIndex, LinkID, StartTime, FPS. An entry without a
        /// start time gives null.
        /// </summary>
        public static IPCamDayItem factoryByQuickView(JToken item, int timeOffset)
        {
            string startTime = item.GetValue<string>("StartTime", "");
            if (startTime == "")
                return null;
            IPCamDayItem d = new IPCamDayItem(startTime, item.GetValue<double>("FPS", 0), item.GetValue<string>("LinkID", ""), timeOffset);
            d.QVIndex = item.GetValue<string>("QVIndex", "");
            return d;
        }

        /// <summary>
        /// A list entry of /cam/regulardate: DateTime, Timestamp, LinkID, FPS. An entry without a
        /// time stamp gives null.
        /// </summary>
        public static IPCamDayItem factoryByRegularDate(JToken item, int timeOffset)
        {
            string timestamp = item.GetValue<string>("Timestamp", "");
            if (timestamp == "")
                return null;
            IPCamDayItem d = new IPCamDayItem(timestamp, item.GetValue<double>("FPS", 0), item.GetValue<string>("LinkID", ""), timeOffset);
            d.RegularDate = item.GetValue<string>("DateTime", "");
            return d;
        }
    }
}
