using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using CommonClass;
using SyvoTra.Model;
using SyvoTra.Model.baseModel;
using SyvoTra.Module.httpAPI;

namespace SyvoTra.Module.FileCacheMgr
{
    /// <summary>
    /// Opens a file of a box with its Windows program: the file is downloaded once into a local
    /// cache folder (again when the box has a newer copy) and the cached copy is opened.
    /// </summary>
    public class FileCacheMgr
    {
        private static FileCacheMgr _instance = null;
        private static object _lock = new object();

        public static FileCacheMgr instance
        {
            get
            {
                lock (_lock)
                {
                    if (_instance == null)
                        _instance = new FileCacheMgr();
                    return _instance;
                }
            }
        }

        private Dictionary<string, FileCacheItem> cacheDic = new Dictionary<string, FileCacheItem>();

        private FileCacheMgr()
        {
        }

        /// <summary>
        /// The cache folder: FileCache under the temporary folder.
        /// </summary>
        public string getCacheFolder()
        {
            return Path.Combine(Path.GetTempPath(), "FileCache");
        }

        public void downloadAndOpen(FileItem item)
        {
            FCInfo info;
            lock (serverInfoManager.instance.serverDic)
            {
                if (!serverInfoManager.instance.serverDic.ContainsKey(item.ServerUid))
                    return;
                info = serverInfoManager.instance.serverDic[item.ServerUid].shallowCopy();
            }
            string remotePath = item.FolderPath + "/" + item.Name;
            string key = item.ServerUid + remotePath;
            string localPath = Path.Combine(getCacheFolder(), item.ServerUid.Substring(0, Math.Min(8, item.ServerUid.Length)),
                remotePath.TrimStart('/').Replace('/', Path.DirectorySeparatorChar));

            lock (cacheDic)
            {
                if (cacheDic.ContainsKey(key) && cacheDic[key].modifiedTime == item.ModifiedTime && File.Exists(localPath))
                {
                    open(localPath);
                    return;
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(localPath));
            Helpers.mainWindowHelper.instance.showBusyIndicator();
            FileCruiserAPI.loadFile(remotePath, "", localPath, (long)item.FileSize, info, null, delegate (Newtonsoft.Json.Linq.JObject jObj, System.Net.Http.Headers.HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
            {
                Helpers.mainWindowHelper.instance.hideBusyIndicator();
                if (!ZendafenMisc.isDownloadSuccess(wcHeaders))
                    return;
                lock (cacheDic)
                {
                    cacheDic[key] = new FileCacheItem(item.ServerUid, remotePath, localPath, item.ModifiedTime);
                }
                open(localPath);
            });
        }

        private static void open(string localPath)
        {
            try
            {
                Process.Start(localPath);
            }
            catch (Exception e)
            {
                Console.WriteLine("open cached file failed : " + e.Message);
            }
        }
    }
}
