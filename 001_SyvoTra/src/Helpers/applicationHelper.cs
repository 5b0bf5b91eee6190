namespace SyvoTra.Helpers
{
    /// <summary>
    /// Passes the application's Activated and Deactivated events (raised by App) on to pages that
    /// are not windows, such as the IP camera players.
    /// </summary>
    public class applicationHelper
    {
        public static readonly applicationHelper instance = new applicationHelper();

        public delegate void applicationActivated();
        public delegate void applicationDeactivated();

        public event applicationActivated applicationActivatedHandler;
        public event applicationDeactivated applicationDeactivatedHandler;

        private applicationHelper()
        {
        }

        public void raiseApplicationActivated()
        {
            applicationActivatedHandler?.Invoke();
        }

        public void raiseApplicationDeactivated()
        {
            applicationDeactivatedHandler?.Invoke();
        }
    }
}
