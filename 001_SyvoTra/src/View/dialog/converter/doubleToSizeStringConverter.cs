/*
 * A binding converter that turns a double byte count into a size string with a unit, using
 * Utilities.convertByteUnit.
 */
using SyvoTra.Helpers;
using System;
using System.Windows.Data;

namespace SyvoTra.View.dialog.converter
{
    public class doubleToSizeStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The value is unboxed straight to double, so a boxed int or a null throws here.
            return Utilities.convertByteUnit((double)value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Always returns null, so it only fits bindings that run from source to target.
            return null;
        }
    }
}
