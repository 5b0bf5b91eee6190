// Stand-in for Hardcodet.Wpf.TaskbarNotification.TaskbarIcon (Hardcodet.NotifyIcon.Wpf is not
// served by any registry): a plain WPF element with the members and events SyvoTra uses. It keeps
// the icon it is given; it puts nothing in the tray, shows no balloon and raises no tray events.
using System.Drawing;
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://www.hardcodet.net/taskbar", "Hardcodet.Wpf.TaskbarNotification")]

namespace Hardcodet.Wpf.TaskbarNotification
{
    public class TaskbarIcon : FrameworkElement
    {
        public event RoutedEventHandler TrayMouseDoubleClick;
        public event RoutedEventHandler TrayContextMenuOpen;
        public event RoutedEventHandler TrayLeftMouseDown;

        public Icon Icon { get; set; }

        public void ShowBalloonTip(string title, string message, Icon customIcon, bool largeIcon)
        {
        }
    }
}
