using System;
using System.IO;
using SyvoTra.Module.DataBase;

namespace SyvoTra.Module.SyncAgent
{
    /// <summary>
    /// The sync agent's log: one time-stamped line per entry in syncagent.log beside the local
    /// databases. Write errors are ignored.
    /// </summary>
    public class SyncAgentLogger
    {
        private static SyncAgentLogger _instance = null;
        private static object _lock = new object();

        public static SyncAgentLogger Instance
        {
            get
            {
                lock (_lock)
                {
                    if (_instance == null)
                        _instance = new SyncAgentLogger();
                    return _instance;
                }
            }
        }

        private SyncAgentLogger()
        {
        }

        public void WriteLine(string text)
        {
            lock (_lock)
            {
                try
                {
                    string path = Path.Combine(DBHelper.Instance.getBaseFolder(), "syncagent.log");
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + text + Environment.NewLine);
                }
                catch
                {
                }
            }
        }
    }
}
