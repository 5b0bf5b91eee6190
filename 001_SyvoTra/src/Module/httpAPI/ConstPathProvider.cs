namespace SyvoTra.Module.httpAPI
{
    /// <summary>
    /// Fixed first path segments of the server's URLs.
    /// </summary>
    public class ConstPathProvider
    {
        /// <summary>
        /// The segment under which the backup service's FC_Zendafen calls sit.
        /// </summary>
        public static string getBackupPath()
        {
            return "backup";
        }
    }
}
