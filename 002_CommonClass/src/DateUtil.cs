using System;

namespace CommonClass
{
    public class DateUtil
    {
        /// <summary>
        /// The date as shown in lists, with the time of day when withTime is set.
        /// </summary>
        public static string getDispDateTime(DateTime dt, bool withTime)
        {
            return withTime ? dt.ToString("yyyy/MM/dd HH:mm") : dt.ToString("yyyy/MM/dd");
        }
    }
}
