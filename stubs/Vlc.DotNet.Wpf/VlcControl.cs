// Stand-in for Vlc.DotNet.Wpf.VlcControl (Vlc.DotNet is not served by any registry): a plain WPF
// control that holds the player object SyvoTra drives. It shows no video.
using System.Windows;

namespace Vlc.DotNet.Wpf
{
    public class VlcControl : FrameworkElement
    {
        public VlcControl()
        {
            MediaPlayer = new Forms.VlcControl();
        }

        public Forms.VlcControl MediaPlayer { get; private set; }
    }
}
