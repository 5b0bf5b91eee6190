using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows;
using static SyvoTra.Helpers.Utilities;
namespace SyvoTra.View
{
    public class percentageToEndPoint : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            double input = Convert2.ToDouble(value);
            double angle = 360 * input / 100;
            angle -= 90;

            return CalculateCircleCoordinates(new Point(46, 44), 42, angle);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }

        private Point CalculateCircleCoordinates(Point center, double radius, double angle)
        {
            return new Point
                       {
                           X = center.X + radius * Math.Cos((angle * Math.PI) / 180),
                           Y = center.Y + radius * Math.Sin((angle * Math.PI) / 180)
                       };
        }
    }
}
