using System;
using System.Windows;
using SyvoTra.ViewModel;

namespace SyvoTra.Helpers
{
    /// <summary>
    /// Lets pages and view models reach the main window: the busy indicator (the window's
    /// MainWindowViewModel.ShowBusy), full screen, and the window's show, hide, state and location
    /// changes, which MainWindow raises here for pages that hold video players.
    /// </summary>
    public class mainWindowHelper
    {
        public static readonly mainWindowHelper instance = new mainWindowHelper();

        public delegate void mainWindowStateChangedEvent(WindowState state);
        public delegate void mainWindowHideEvent();
        public delegate void mainWindowLocationChangedEvent(double left, double top, double width, double height);

        public event mainWindowStateChangedEvent mainWindowStateChangedHandler;
        public event mainWindowHideEvent mainWindowHideHandler;
        public event mainWindowHideEvent mainWindowShowHandler;
        public event mainWindowLocationChangedEvent mainWindowLocationChangedHandler;

        private WindowStyle _styleBeforeFullScreen = WindowStyle.SingleBorderWindow;
        private WindowState _stateBeforeFullScreen = WindowState.Normal;
        private bool _isFullScreen = false;

        private mainWindowHelper()
        {
        }

        /// <summary>
        /// Callable from any thread: the flag is set on the UI thread. Before the main window
        /// exists (or after it is gone) nothing happens.
        /// </summary>
        public void showBusyIndicator()
        {
            setBusy(true);
        }

        public void hideBusyIndicator()
        {
            setBusy(false);
        }

        private void setBusy(bool isBusy)
        {
            if (Application.Current == null)
                return;

            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                Window mainWindow = Application.Current.MainWindow;
                if (mainWindow == null)
                    return;

                MainWindowViewModel vm = mainWindow.DataContext as MainWindowViewModel;
                if (vm != null)
                    vm.ShowBusy = isBusy;
            }));
        }

        /// <summary>
        /// The main window covers the screen without border; leaveFullScreen puts back the style
        /// and state it had before.
        /// </summary>
        public void enterFullScreen()
        {
            Window mainWindow = Application.Current.MainWindow;
            if (mainWindow == null || _isFullScreen)
                return;

            _styleBeforeFullScreen = mainWindow.WindowStyle;
            _stateBeforeFullScreen = mainWindow.WindowState;
            _isFullScreen = true;

            // A window that is already maximized keeps the taskbar free; it is set back to
            // normal first so the borderless maximize covers the whole screen.
            mainWindow.WindowState = WindowState.Normal;
            mainWindow.WindowStyle = WindowStyle.None;
            mainWindow.WindowState = WindowState.Maximized;
        }

        public void leaveFullScreen()
        {
            Window mainWindow = Application.Current.MainWindow;
            if (mainWindow == null || !_isFullScreen)
                return;

            _isFullScreen = false;
            mainWindow.WindowStyle = _styleBeforeFullScreen;
            mainWindow.WindowState = _stateBeforeFullScreen;
        }

        public void raiseMainWindowShow()
        {
            mainWindowShowHandler?.Invoke();
        }

        public void raiseMainWindowHide()
        {
            mainWindowHideHandler?.Invoke();
        }

        public void raiseMainWindowStateChanged(WindowState state)
        {
            mainWindowStateChangedHandler?.Invoke(state);
        }

        public void raiseMainWindowLocationChanged(double left, double top, double width, double height)
        {
            mainWindowLocationChangedHandler?.Invoke(left, top, width, height);
        }
    }
}
