using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using static SyvoTra.Helpers.Utilities;

namespace SyvoTra.Helpers.Converter
{
    /// <summary>
    /// The download progress of a tile, in percent, as the filled part of its 22-pixel progress
    /// circle: a slice from the top, clockwise, ending where percentageToEndPoint puts the end
    /// and with the large arc past 50 as percentageToLargeArc does; 100 fills the circle. One way
    /// only.
    /// </summary>
    public class loadingDataConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            double percent = Convert2.ToDouble(value);
            Point center = new Point(11, 11);
            if (percent >= 100)
                return new EllipseGeometry(center, 11, 11);

            double angle = (360 * percent / 100 - 90) * Math.PI / 180;
            PathFigure slice = new PathFigure() { StartPoint = center, IsClosed = true };
            slice.Segments.Add(new LineSegment(new Point(11, 0), true));
            slice.Segments.Add(new ArcSegment(new Point(center.X + 11 * Math.Cos(angle), center.Y + 11 * Math.Sin(angle)),
                new Size(11, 11), 0, percent > 50, SweepDirection.Clockwise, true));
            return new PathGeometry(new PathFigure[] { slice });
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
