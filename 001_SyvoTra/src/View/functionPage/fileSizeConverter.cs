using SyvoTra.Helpers;
using SyvoTra.Model.baseModel;
using System;
using System.Globalization;
using System.Windows.Data;

namespace SyvoTra.View.functionPage
{
    /// <summary>
    /// The size column of the files list: a file's size in units, nothing for a folder. Bound to
    /// the whole FileItem; one way only.
    /// </summary>
    public class fileSizeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            FileItem fi = value as FileItem;
            if (fi == null || fi.IsDir)
                return "";
            return Utilities.convertByteUnit(fi.FileSize);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
