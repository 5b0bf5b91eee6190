using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace SyvoTra.View
{
    public class activeBackgroundConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null || !(value is Boolean)) return null;

            var active = (Boolean) value;

            if (!active)
                return new SolidColorBrush(Colors.Transparent);

            return new SolidColorBrush(Color.FromRgb(13, 88, 122));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
