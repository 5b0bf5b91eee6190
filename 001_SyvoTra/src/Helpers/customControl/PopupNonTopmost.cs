using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;

namespace SyvoTra.Helpers.customControl
{
    /// <summary>
    /// A Popup that is not topmost: WPF opens popups above every window on the desktop, so a hint
    /// or a player's control bar would stay over other programs. This one sits just above its own
    /// window and is brought back above it each time that window is activated.
    /// </summary>
    public class PopupNonTopmost : Popup
    {
        private static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
        private static readonly IntPtr HWND_NOTOPMOST = new IntPtr(-2);
        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_NOMOVE = 0x0002;
        private const uint SWP_NOACTIVATE = 0x0010;

        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

        private Window _hostWindow;

        protected override void OnOpened(EventArgs e)
        {
            base.OnOpened(e);

            Window window = Window.GetWindow(this.PlacementTarget ?? this);
            if (window != _hostWindow)
            {
                if (_hostWindow != null)
                    _hostWindow.Activated -= hostWindow_Activated;
                _hostWindow = window;
                if (_hostWindow != null)
                    _hostWindow.Activated += hostWindow_Activated;
            }

            bringAboveHostWindow();
        }

        protected override void OnClosed(EventArgs e)
        {
            if (_hostWindow != null)
            {
                _hostWindow.Activated -= hostWindow_Activated;
                _hostWindow = null;
            }

            base.OnClosed(e);
        }

        private void hostWindow_Activated(object sender, EventArgs e)
        {
            bringAboveHostWindow();
        }

        /// <summary>
        /// Topmost and then not topmost again puts the popup at the top of the normal windows,
        /// just above the active host window, without leaving it topmost.
        /// </summary>
        private void bringAboveHostWindow()
        {
            if (this.Child == null)
                return;

            HwndSource source = PresentationSource.FromVisual(this.Child) as HwndSource;
            if (source == null)
                return;

            SetWindowPos(source.Handle, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
            SetWindowPos(source.Handle, HWND_NOTOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
        }
    }
}
