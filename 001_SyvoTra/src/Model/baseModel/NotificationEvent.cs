namespace SyvoTra.Model.baseModel
{
    /// <summary>
    /// Pattern ids of the box's event log that NotificationItem treats apart.
    /// </summary>
    public class NotificationEvent
    {
        /// <summary>
        /// The comment event; its second parameter is the member who wrote it (pattern 0, as in
        /// notificationPageViewModel).
        /// </summary>
        public const int EVENT_DMZ_REQ = 0;
    }
}
