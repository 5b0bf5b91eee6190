using System;
using System.Globalization;
using System.Windows.Data;
using static SyvoTra.Helpers.Utilities;

namespace SyvoTra.Helpers.Converter
{
    /// <summary>
    /// The download progress of a tile, in percent, to true while the download runs (started,
    /// not finished): the tile's progress slice is then drawn in place. One way only.
    /// </summary>
    public class LiveDriveConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            double percent = Convert2.ToDouble(value);
            return percent > 0 && percent < 100;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
