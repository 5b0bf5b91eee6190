using System;

namespace CommonClass
{
    /// <summary>
    /// Unix time stamps (seconds or milliseconds since 1970-01-01 UTC) to and from DateTime.
    /// </summary>
    public class TimeStamp
    {
        private static readonly DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Seconds to a DateTime, in local time when toLocal is set, else in UTC.
        /// </summary>
        public static DateTime UnixTimeStampUTC_DataTime(string unixTimeStamp, bool toLocal = true)
        {
            DateTime dt = epoch.AddSeconds(Convert.ToDouble(unixTimeStamp));
            return toLocal ? dt.ToLocalTime() : dt;
        }

        /// <summary>
        /// Milliseconds to a local DateTime.
        /// </summary>
        public static DateTime UnixTimeStampUTCMS_DataTime(string unixTimeStampMS)
        {
            return epoch.AddMilliseconds(Convert.ToDouble(unixTimeStampMS)).ToLocalTime();
        }

        public static long DateTimeToUnixTimeStamp(DateTime dt)
        {
            return (long)(dt.ToUniversalTime() - epoch).TotalSeconds;
        }

        public static string DateTime_UnixTimeStampUTC(DateTime dt)
        {
            return DateTimeToUnixTimeStamp(dt).ToString();
        }

        public static long DateTime_UnixTimeStampUTCMS_FC(DateTime dt)
        {
            return (long)(dt.ToUniversalTime() - epoch).TotalMilliseconds;
        }

        public static string DateTime_UnixTimeStampUTCMS(DateTime dt)
        {
            return DateTime_UnixTimeStampUTCMS_FC(dt).ToString();
        }
    }
}
