using CommonClass;
using System;
using System.Globalization;
using System.Windows.Data;

namespace SyvoTra.View.functionPage
{
    /// <summary>
    /// The modified column of the files list: FileItem.ModifiedTime (ms since 1970, UTC) as a
    /// local date and time; nothing when unknown (0). One way only.
    /// </summary>
    public class fileTimeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            long ms = (value is long) ? (long)value : 0;
            if (ms <= 0)
                return "";
            return TimeStamp.UnixTimeStampUTCMS_DataTime(ms.ToString()).ToString("g", culture);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
