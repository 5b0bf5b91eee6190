namespace SyvoTra.Helpers
{
    /// <summary>
    /// Carries messages between view models that do not hold each other. The file list view
    /// models register themselves (FilesPageVM, FavoriteVM) and send through their vmColleague
    /// base; the receivers (main page, detail panel) subscribe to messageEventHandler.
    /// </summary>
    public class vmMediator
    {
        public static readonly vmMediator Instance = new vmMediator();

        public delegate void messageEvent(vmMediatorConstant.MSG_TYPE msgType, object data, vmColleague sender);
        public event messageEvent messageEventHandler;

        public vmColleague FilesPageVM { get; set; }
        public vmColleague FavoriteVM { get; set; }

        private vmMediator()
        {
        }

        public void Send(vmMediatorConstant.MSG_TYPE msgType, object data, vmColleague sender)
        {
            messageEventHandler?.Invoke(msgType, data, sender);
        }
    }
}
