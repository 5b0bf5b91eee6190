using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CommonClass;
using Newtonsoft.Json.Linq;
using SyvoTra.Helpers;
using SyvoTra.Model;
using SyvoTra.Model.baseModel;
using SyvoTra.Module.DataBase;
using SyvoTra.Module.httpAPI;
using SyvoTra.Properties;

namespace SyvoTra.Module.SyncAgent
{
    /// <summary>
    /// Brings the folders chosen on each box (SyncAgentDB selections) into the local sync folder,
    /// under one folder per box named after it: new and changed files are downloaded, every 5
    /// minutes while signed in and not paused. The tray hears of each change of state.
    /// </summary>
    public class SyncAgent
    {
        private static SyncAgent _instance = null;
        private static object _lock = new object();

        public static SyncAgent instance
        {
            get
            {
                lock (_lock)
                {
                    if (_instance == null)
                        _instance = new SyncAgent();
                    return _instance;
                }
            }
        }

        public enum SyncStatus
        {
            synced,
            syncing,
            syncpause,
            syncstop
        }

        public delegate void trayIconEvent(SyncStatus status);
        public event trayIconEvent trayIconEventHanlder;

        /// <summary>
        /// One line of a change list: action, file or folder, its path, time and size.
        /// </summary>
        public class DeltaItem
        {
            public string action;
            public bool is_dir;
            public string path;
            public string mtime;
            public string size;
            public string move_from;
        }

        public SyncAgentUtil SyncUtilComm = new SyncAgentUtil();
        public bool force_quit = false;
        public bool videoPlaying = false;
        public List<string> remove_select_folder_list = new List<string>();

        /// <summary>
        /// The state as the tray shows it: more_paused, more_syncing or more_sync_done.
        /// </summary>
        public string syncStatus { get; set; }

        private const int SYNC_PERIOD = 300000;
        private Timer syncTimer;
        private object dblock = new object();
        private int running = 0;

        private SyncAgent()
        {
            syncStatus = Resources.more_paused;
        }

        public void init()
        {
            syncTimer = new Timer(o => syncPass(), null, Timeout.Infinite, Timeout.Infinite);
            if (CommonDBHelper.get_value("syncpause") == "1")
                setStatus(SyncStatus.syncpause);
            else
                syncTimer.Change(10000, SYNC_PERIOD);
        }

        public void sync()
        {
            CommonDBHelper.set_value("syncpause", "0");
            if (syncTimer != null)
                syncTimer.Change(0, SYNC_PERIOD);
        }

        public void pause()
        {
            CommonDBHelper.set_value("syncpause", "1");
            if (syncTimer != null)
                syncTimer.Change(Timeout.Infinite, Timeout.Infinite);
            setStatus(SyncStatus.syncpause);
        }

        public void quit()
        {
            force_quit = true;
            if (syncTimer != null)
                syncTimer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        public void sync_log(string text)
        {
            SyncAgentLogger.Instance.WriteLine(text);
        }

        /// <summary>
        /// The box was renamed: its local folder takes the new name.
        /// </summary>
        public void ChangeDeviceName(string uuid)
        {
            FCInfo fc = getServer(uuid);
            string root = SyncAgentDB.get_local_syncfolder();
            string email = serverInfoManager.instance.login_email;
            if (fc == null || root == "" || string.IsNullOrEmpty(email))
                return;
            string oldName = SyncAgentDB.get_devname(email, uuid);
            string newName = SyncUtilComm.getDeviceAliasWindowsName(fc);
            try
            {
                if (oldName != null && oldName != newName && Directory.Exists(Path.Combine(root, oldName)) && !Directory.Exists(Path.Combine(root, newName)))
                    Directory.Move(Path.Combine(root, oldName), Path.Combine(root, newName));
                SyncAgentDB.set_devname(email, uuid, newName);
            }
            catch (Exception e)
            {
                sync_log("rename device folder failed : " + e.Message);
            }
        }

        /// <summary>
        /// A new local sync folder: the state files of the old one are dropped and a pass starts.
        /// </summary>
        public void change_local_sync_folder(string path)
        {
            SyncUtilComm.ClearAllDB();
            SyncUtilComm.updateOverlayFolder(path);
            if (CommonDBHelper.get_value("syncpause") != "1")
                sync();
        }

        private void setStatus(SyncStatus status)
        {
            if (status == SyncStatus.syncing)
                syncStatus = Resources.more_syncing;
            else if (status == SyncStatus.synced)
                syncStatus = Resources.more_sync_done;
            else
                syncStatus = Resources.more_paused;
            SyncUtilComm.updateOverlayStatus(status);
            trayIconEvent handler = trayIconEventHanlder;
            if (handler != null)
                handler(status);
        }

        private static FCInfo getServer(string uuid)
        {
            lock (serverInfoManager.instance.serverDic)
            {
                return serverInfoManager.instance.serverDic.ContainsKey(uuid) ? serverInfoManager.instance.serverDic[uuid].shallowCopy() : null;
            }
        }

        private void syncPass()
        {
            if (Interlocked.Exchange(ref running, 1) == 1)
                return;
            try
            {
                string root = SyncAgentDB.get_local_syncfolder();
                string email = serverInfoManager.instance.login_email;
                if (force_quit || root == "" || !serverInfoManager.instance.isLogin() || string.IsNullOrEmpty(email))
                    return;
                setStatus(SyncStatus.syncing);
                List<FCInfo> servers;
                lock (serverInfoManager.instance.serverDic)
                {
                    servers = serverInfoManager.instance.serverDic.Values.Where(f => f.accessible && f.mirrorRole != "Standby").Select(f => f.shallowCopy()).ToList();
                }
                foreach (FCInfo fc in servers)
                {
                    List<string> folders = SyncAgentDB.get_select_sync(email, fc.uuid);
                    if (folders == null || folders.Count == 0)
                        continue;
                    string devname = SyncUtilComm.getDeviceAliasWindowsName(fc);
                    SyncAgentDB.set_devname(email, fc.uuid, devname);
                    List<string> saved = new List<string>();
                    remove_select_folder_list.Clear();
                    foreach (string folder in folders)
                    {
                        syncFolder(fc, Path.Combine(root, devname), folder, saved);
                    }
                    foreach (string folder in remove_select_folder_list)
                    {
                        SyncAgentDB.delete_select_sync_folder(email, fc.uuid, folder);
                    }
                    SyncUtilComm.write_db_content(ref dblock, "save", saved, fc, false);
                }
                if (!force_quit && CommonDBHelper.get_value("syncpause") != "1")
                    setStatus(SyncStatus.synced);
            }
            catch (Exception e)
            {
                sync_log("sync pass failed : " + e.Message);
            }
            finally
            {
                Interlocked.Exchange(ref running, 0);
            }
        }

        /// <summary>
        /// Downloads the files of one box folder ("\docs\a") that are missing locally or differ
        /// in size or time, and goes into its sub-folders.
        /// </summary>
        private void syncFolder(FCInfo fc, string localRoot, string folder, List<string> saved)
        {
            if (force_quit || CommonDBHelper.get_value("syncpause") == "1")
                return;
            string localFolder = localRoot + folder.Replace('\\', Path.DirectorySeparatorChar);
            if (!SyncUtilComm.mkdir(localFolder))
                return;
            List<JObject> pages = fc.modelID == 2 ? SyncUtilComm.zendafenLoadMetadata(folder, fc) : SyncUtilComm.zendafenGen1LoadMetadata(folder, fc);
            if (pages == null)
                return;
            string remoteFolder = folder.Replace("\\", "/");
            if (!remoteFolder.StartsWith("/shared/"))
                remoteFolder = fc.rootFolder + remoteFolder;
            foreach (JObject page in pages)
            {
                JToken list = page.GetValue("list");
                if (list == null)
                    continue;
                foreach (JObject jItem in list)
                {
                    FileItem fi = FileItem.FileItemByMetadataResponse(jItem, fc.uuid, remoteFolder, fc.modelID == 2);
                    string sub = folder.TrimEnd('\\') + "\\" + fi.Name;
                    if (fi.IsDir)
                    {
                        syncFolder(fc, localRoot, sub, saved);
                        continue;
                    }
                    string localPath = Path.Combine(localFolder, fi.Name);
                    long size = (long)fi.FileSize;
                    long mtime = (long)fi.ModifiedTime;
                    saved.Add(sub + "|" + mtime + "|" + size);
                    FileInfo local = new FileInfo(localPath);
                    if (local.Exists && local.Length == size && CommonClass.TimeStamp.DateTime_UnixTimeStampUTCMS(local.LastWriteTime) == mtime.ToString())
                        continue;
                    download(fc, remoteFolder + "/" + fi.Name, localPath, size, mtime);
                }
            }
        }

        private void download(FCInfo fc, string remotePath, string localPath, long size, long mtime)
        {
            ManualResetEvent done = new ManualResetEvent(false);
            bool ok = false;
            FileCruiserAPI.loadFile(remotePath, "", localPath, size, fc, null, delegate (JObject jObj, System.Net.Http.Headers.HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
            {
                ok = ZendafenMisc.isDownloadSuccess(wcHeaders);
                done.Set();
            });
            done.WaitOne();
            if (ok)
            {
                File.SetLastWriteTime(localPath, CommonClass.TimeStamp.UnixTimeStampUTCMS_DataTime(mtime.ToString()));
                sync_log("downloaded " + remotePath);
            }
            else
            {
                sync_log("download failed " + remotePath);
            }
        }
    }
}
