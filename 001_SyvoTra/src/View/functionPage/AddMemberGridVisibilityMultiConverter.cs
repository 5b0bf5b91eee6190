/*
 * Turns a bool and an int from a multi-binding into a grid's Visibility. The int limit depends on
 * the bool: when the bool is true the grid shows for values up to 1, and when it is false only for
 * values up to 0.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace SyvoTra.View.functionPage
{
    public class AddMemberGridVisibilityMultiConverter : IMultiValueConverter
    {
        public object Convert(object[] value, Type targetType, object parameter, CultureInfo culture)
        {
            // Until both sources supply a bool and an int, no visibility is produced.
            if (!(value[0] is bool) || !(value[1] is int))
            {
                return DependencyProperty.UnsetValue;
            }
            bool isFolder = (bool)value[0];
            int selecteditem = (int)value[1];

            if (isFolder)
            {
                // With isFolder true, a value of 1 stays Visible, and 2 or more collapses the
                // grid.
                if (selecteditem > 1)
                {
                    return Visibility.Collapsed;
                }
                else
                {
                    return Visibility.Visible;
                }
            }
            else
            {
                // Without a folder, any value above zero collapses the grid.
                if (selecteditem > 0)
                {
                    return Visibility.Collapsed;
                }
                else
                {
                    return Visibility.Visible;
                }
            }
        }

        public object[] ConvertBack(object value, Type[] targetType, object parameter, CultureInfo culture)
        {
            // Conversion runs one way only, and no source values are produced back.
            return null;
        }
    }
}
