/*
 * Shows modal message dialogs on the UI thread by queuing each one to the dispatcher of the
 * application captured in the constructor. Because BeginInvoke only queues the work, the public
 * methods return at once and can be called from any thread. Each queued action opens the dialog
 * centered on the main window and waits for the user to close it. It then hides the main window's
 * busy indicator.
 */
using System.Windows;

namespace SyvoTra.Module.Dialog
{
    public class Dialog
    {
        private Application _app;

        public Dialog()
        {
            _app = Application.Current;
        }

        /// <summary>
        /// Shows a fixed dialog whose title and text come from the login_nonetwork and
        /// login_tryagainlater resource strings.
        /// </summary>
        public void jsonNull()
        {
            _app.Dispatcher.BeginInvoke(new System.Action (() =>
            {
                var messageDialog = new SyvoTra.View.dialog.messageDialog (SyvoTra.Properties.Resources.login_nonetwork, SyvoTra.Properties.Resources.login_tryagainlater)
                {
                    Owner = _app.MainWindow,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                messageDialog.ShowDialog ();
                SyvoTra.Helpers.mainWindowHelper.instance.hideBusyIndicator();
            }));
        }

        public void Msg(string title, string data)
        {
            _app.Dispatcher.BeginInvoke(new System.Action (() =>
            {
                var messageDialog = new SyvoTra.View.dialog.messageDialog (title, data)
                {
                    Owner = _app.MainWindow,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                messageDialog.ShowDialog ();
                SyvoTra.Helpers.mainWindowHelper.instance.hideBusyIndicator();
            }));
        }

        /// <summary>
        /// Passes false as the third dialog argument, which is the slot the four-argument Msg fills
        /// from showCancel.
        /// </summary>
        public void Msg1btn(string wTitle,string wContent)
        {
            _app.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                var messageDialog = new SyvoTra.View.dialog.messageDialog(wTitle, wContent, false)
                {
                    Owner = System.Windows.Application.Current.MainWindow,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                messageDialog.ShowDialog();
                SyvoTra.Helpers.mainWindowHelper.instance.hideBusyIndicator();
            }));
        }

        public void Msg(string title, string data, bool showCancel, MessageCallback callback = null)
        {
            _app.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                var messageDialog = new SyvoTra.View.dialog.messageDialog(title, data, showCancel)
                {
                    Owner = _app.MainWindow,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                messageDialog.ShowDialog();
                // Runs only after ShowDialog returns, once the user has closed the dialog, and
                // before the busy indicator is hidden. A null callback is skipped, and the
                // delegate takes no arguments.
                callback?.Invoke();
                SyvoTra.Helpers.mainWindowHelper.instance.hideBusyIndicator();
            }));
        }

        public delegate void MessageCallback();
    }
}
