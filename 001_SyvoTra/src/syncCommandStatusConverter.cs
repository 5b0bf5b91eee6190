/*
 * Converts a bound status string into another resource string for WPF binding: the paused and
 * sync-done texts both become the paused-or-sync pair's counterpart, the sync text becomes the
 * paused text, and anything unmatched yields an empty string.
 */
using System;
using System.Windows.Data;


namespace SyvoTra
{
    public class syncCommandStatusConverter : IValueConverter
    {
        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {

            // The cast throws if the bound value is not a string, while a null value matches
            // nothing and yields the empty string.
            string source = (string)value;
            if(source==Properties.Resources.more_paused)
            {
                return Properties.Resources.com_sync ;
            }
            else if (source == Properties.Resources.com_sync)
            {
                return Properties.Resources.more_paused;
            }
            else if(source==Properties.Resources.more_sync_done)
            {
                return Properties.Resources.more_paused;
            }
            return "";
        }
        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {

            return "xxx";
        }
    }
}
