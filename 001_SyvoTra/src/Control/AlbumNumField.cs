using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SyvoTra.Control
{
    /// <summary>
    /// A round badge with a number, on the corner of the people tile of the album page. It shows
    /// nothing while Number is 0.
    /// </summary>
    public class AlbumNumField : Border
    {
        public static readonly DependencyProperty NumberProperty = DependencyProperty.Register("Number", typeof(int), typeof(AlbumNumField),
            new PropertyMetadata(0, (d, e) => ((AlbumNumField)d).update()));

        private TextBlock text = new TextBlock();

        public int Number
        {
            get { return (int)GetValue(NumberProperty); }
            set { SetValue(NumberProperty, value); }
        }

        public AlbumNumField()
        {
            CornerRadius = new CornerRadius(13.5);
            MinWidth = 27;
            Padding = new Thickness(6, 0, 6, 0);
            Background = new SolidColorBrush(Color.FromRgb(0x00, 0x7A, 0xCB));
            HorizontalAlignment = HorizontalAlignment.Left;
            VerticalAlignment = VerticalAlignment.Top;
            text.Foreground = Brushes.White;
            text.HorizontalAlignment = HorizontalAlignment.Center;
            text.VerticalAlignment = VerticalAlignment.Center;
            Child = text;
            update();
        }

        private void update()
        {
            text.Text = Number.ToString();
            Opacity = Number > 0 ? 1 : 0;
        }
    }
}
