/*
 * Holds one cached file entry: the server it came from, its remote path, its local copy's path and
 * a modification time. The four-argument constructor sets all four values, while the empty
 * constructor leaves the strings empty and the time at 0.
 */
namespace SyvoTra.Module.FileCacheMgr
{
    public class FileCacheItem
    {
        public FileCacheItem() { }
        /// <summary>
        /// The arguments go straight to the properties, with no checks on null or on path format.
        /// </summary>
        public FileCacheItem(string uuid, string remote, string local, long mtime)
        {
            this.serverUid = uuid;
            this.remotePath = remote;
            this.localPath = local;
            this.modifiedTime = mtime;
        }

        private string _serverUid = "";        // 記錄Server Uid: ex. 172.16.1.254:5100
		public string serverUid
		{
			get { return _serverUid; }
			set { _serverUid = value; }
		}

		private string _remotePath = "";        // 記錄遠端路徑: /photolog/a.jpg
		public string remotePath
		{
			get { return _remotePath; }
			set { _remotePath = value; }
		}

		private string _localPath = "";          // 記錄本地路徑: c:\Tmp\FileCache\172_16_1_254_5100\photolog\a.jpg
		public string localPath
		{
			get { return _localPath; }
			set { _localPath = value; }
		}

		private long _modifiedTime = 0;         // 記錄修改日期
		public long modifiedTime
		{
			get { return _modifiedTime; }
			set { _modifiedTime = value; }
		}


	}
}
