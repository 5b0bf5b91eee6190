using System;
using System.Globalization;
using System.Windows.Data;
using static SyvoTra.Helpers.Utilities;
namespace SyvoTra.View
{
	public class percentageToLargeArc : IValueConverter
	{
		#region IValueConverter Members

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (Convert2.ToDouble(value) > 50) return true;

			return false;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return null;
		}

		#endregion
	}
}
