using CommonClass;
using System;
using System.Globalization;
using System.Windows.Data;

namespace SyvoTra.Helpers.Converter
{
    /// <summary>
    /// A date as the pages show dates (DateUtil, yyyy/MM/dd, no time). One way only.
    /// </summary>
    public class DateConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is DateTime))
                return "";
            return DateUtil.getDispDateTime((DateTime)value, false);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
