using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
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
    /// Keeps the folders chosen on each box (SyncAgentDB selections) and the local sync folder
    /// alike, under one folder per box named after it: new and changed files go either way and a
    /// deletion on one side is carried to the other, every 5 minutes while signed in and not
    /// paused. The tray hears of each change of state.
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
        private static readonly string[] QUEUES = { "delr", "dell", "up", "down" };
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
        /// The box was renamed: its local folder takes the new name. Returns the folder name the
        /// box now has, or null when its old folder stands and could not be taken over (a folder
        /// of the new name stands already, or the move failed); the old name then stays recorded.
        /// </summary>
        public string ChangeDeviceName(string uuid)
        {
            FCInfo fc = getServer(uuid);
            string root = SyncAgentDB.get_local_syncfolder();
            string email = serverInfoManager.instance.login_email;
            if (fc == null || root == "" || string.IsNullOrEmpty(email))
                return null;
            string oldName = SyncAgentDB.get_devname(email, uuid);
            string newName = SyncUtilComm.getDeviceAliasWindowsName(fc);
            try
            {
                if (oldName != null && oldName != newName && Directory.Exists(Path.Combine(root, oldName)))
                {
                    if (Directory.Exists(Path.Combine(root, newName)))
                    {
                        sync_log("rename device folder failed : " + newName + " exists");
                        return null;
                    }
                    Directory.Move(Path.Combine(root, oldName), Path.Combine(root, newName));
                }
                SyncAgentDB.set_devname(email, uuid, newName);
                return newName;
            }
            catch (Exception e)
            {
                sync_log("rename device folder failed : " + e.Message);
                return null;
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
                List<FCInfo> servers = new List<FCInfo>();
                lock (serverInfoManager.instance.serverDic)
                {
                    foreach (FCInfo f in serverInfoManager.instance.serverDic.Values)
                    {
                        if (f.accessible && f.mirrorRole != "Standby")
                            servers.Add(f.shallowCopy());
                    }
                }
                SyncUtilComm.checkContentDBVersion(ref dblock, servers);
                foreach (FCInfo fc in servers)
                {
                    List<string> folders = SyncAgentDB.get_select_sync(email, fc.uuid);
                    if (folders == null || folders.Count == 0)
                        continue;
                    // A box renamed since the last pass takes its old folder over first; one whose
                    // old folder could not be taken over waits for the next pass.
                    string devName = ChangeDeviceName(fc.uuid);
                    if (devName == null)
                        continue;
                    string localRoot = Path.Combine(root, devName);
                    List<string> save = SyncUtilComm.read_db_content(ref dblock, "save", fc);
                    List<string> saved = new List<string>();
                    List<string> todo = new List<string>();
                    remove_select_folder_list.Clear();
                    foreach (string folder in folders)
                    {
                        syncFolder(fc, localRoot, folder, save, saved, todo);
                    }
                    foreach (string folder in remove_select_folder_list)
                    {
                        SyncAgentDB.delete_select_sync_folder(email, fc.uuid, folder);
                    }
                    List<string> failed = new List<string>();
                    foreach (string type in QUEUES)
                    {
                        foreach (string line in todo)
                        {
                            string name = "", mtime = "", size = "";
                            if (!line.StartsWith(type + "|"))
                                continue;
                            if (!SyncUtilComm.parse_syncdb(line.Substring(type.Length + 1), ref name, ref mtime, ref size) || !apply(fc, localRoot, type, name, mtime, size, save, saved))
                                failed.Add(line);
                        }
                    }
                    SyncUtilComm.write_db_content(ref dblock, "failed", failed, fc, false);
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
        /// Compares one box folder ("\docs\a"), its local copy and the last pass's "save" list
        /// (name|mtime|size, mtime in whole seconds as the box keeps it), goes into its sub-folders
        /// and queues each difference as "type|name|mtime|size": a file deleted on one side since
        /// the last pass is deleted on the other ("delr" on the box, "dell" to the Recycle Bin), a
        /// new or changed local file goes up, and a new or changed box file comes down. A file
        /// changed on both sides is first kept here as name(conflict-N), which goes up.
        /// </summary>
        private void syncFolder(FCInfo fc, string localRoot, string folder, List<string> save, List<string> saved, List<string> todo)
        {
            if (force_quit || CommonDBHelper.get_value("syncpause") == "1")
                return;
            string localFolder = localRoot + folder.Replace('\\', Path.DirectorySeparatorChar);
            if (!SyncUtilComm.mkdir(localFolder))
                return;
            List<JObject> pages = fc.modelID == 2 ? SyncUtilComm.zendafenLoadMetadata(folder, fc) : SyncUtilComm.zendafenGen1LoadMetadata(folder, fc);
            string parent = folder.TrimEnd('\\');
            if (pages == null || remove_select_folder_list.Contains(folder))
            {
                keep(save, saved, parent);
                return;
            }
            string remoteFolder = remotePath(fc, folder);
            List<string> seen = new List<string>();
            foreach (JObject page in pages)
            {
                JToken list = page.GetValue("list");
                if (list == null)
                    continue;
                foreach (JObject jItem in list)
                {
                    FileItem fi = FileItem.FileItemByMetadataResponse(jItem, fc.uuid, remoteFolder, fc.modelID == 2);
                    string sub = parent + "\\" + fi.Name;
                    string localPath = Path.Combine(localFolder, fi.Name);
                    seen.Add(fi.Name);
                    if (fi.IsDir)
                    {
                        if (!Directory.Exists(localPath) && keep(save, saved, sub))
                            todo.Add("delr|" + sub + "|0|0");
                        else
                            syncFolder(fc, localRoot, sub, save, saved, todo);
                        continue;
                    }
                    string entry = sub + "|" + fi.ModifiedTime / 1000 + "|" + fi.FileSize;
                    string local = localEntry(sub, localPath);
                    saved.Add(entry);
                    if (!File.Exists(localPath) && save.Contains(entry))
                        todo.Add("delr|" + entry);
                    else if (!File.Exists(localPath))
                        todo.Add("down|" + entry);
                    else if (local != entry && save.Contains(entry))
                        todo.Add("up|" + local);
                    else if (local != entry)
                    {
                        // Changed here as well: the local copy keeps a conflict name and goes up.
                        if (!save.Contains(local))
                            File.Move(localPath, Path.Combine(localFolder, SyncUtilComm.get_hyphen_name(localFolder, fi.Name)));
                        todo.Add("down|" + entry);
                    }
                }
            }
            foreach (string path in Directory.GetFileSystemEntries(localFolder))
            {
                string sub = parent + "\\" + Path.GetFileName(path);
                if (seen.Contains(Path.GetFileName(path)))
                    continue;
                if (keep(save, saved, sub))
                {
                    todo.Add("dell|" + sub + "|0|0");
                    continue;
                }
                todo.Add("up|" + localEntry(sub, path));
                if (!Directory.Exists(path))
                    continue;
                foreach (string p in Directory.GetFileSystemEntries(path, "*", SearchOption.AllDirectories))
                {
                    todo.Add("up|" + localEntry(sub + p.Substring(path.Length).Replace(Path.DirectorySeparatorChar, '\\'), p));
                }
            }
        }

        /// <summary>
        /// Carries out one queued entry; a failure leaves "saved" so that the next pass tries again.
        /// </summary>
        private bool apply(FCInfo fc, string localRoot, string type, string name, string mtime, string size, List<string> save, List<string> saved)
        {
            string localPath = localRoot + name.Replace('\\', Path.DirectorySeparatorChar);
            string remote = remotePath(fc, name);
            bool ok = false;
            JObject reply = null;
            WebHeaderCollection replyHeaders = null;
            ManualResetEvent done = new ManualResetEvent(false);
            httpBaseRequest.requestHandler handler = delegate (JObject jObj, HttpResponseHeaders headers, WebHeaderCollection wcHeaders)
            {
                reply = jObj;
                replyHeaders = wcHeaders;
                done.Set();
            };
            if (type == "down")
            {
                if (FileCruiserAPI.loadFile(remote, "", localPath, long.Parse(size), fc, null, handler) != null)
                    done.WaitOne();
                ok = ZendafenMisc.isDownloadSuccess(replyHeaders);
                if (ok)
                    File.SetLastWriteTime(localPath, TimeStamp.UnixTimeStampUTC_DataTime(mtime));
                else
                    keep(save, SyncUtilComm.remove_list_byname(saved, name), name);
            }
            else if (type == "up" && Directory.Exists(localPath))
            {
                ok = SyncUtilComm.createFolder(remote, fc);
            }
            else if (type == "up" && !SyncUtilComm.is_file_locked(localPath))
            {
                if (FileCruiserAPI.uploadFile(Path.GetFileName(localPath), remote.Substring(0, remote.LastIndexOf('/')), null, localPath, fc, null, handler) != null)
                    done.WaitOne();
                ok = ZendafenMisc.isUploadSuccess(reply);
                if (ok)
                    SyncUtilComm.remove_list_byname(saved, name).Add(name + "|" + mtime + "|" + size);
            }
            else if (type == "delr")
            {
                if (FileCruiserAPI.deletePath(remote, fc, handler) != null)
                    done.WaitOne();
                ok = reply != null && !reply.ContainsKey("FC-Fault");
            }
            else if (type == "dell")
            {
                try
                {
                    SyncAgentUtil.DeleteFileToRecycleBin(localPath);
                    ok = true;
                }
                catch
                {
                }
            }
            if (ok && (type == "delr" || type == "dell"))
                SyncUtilComm.remove_folderlist_byname(saved, name);
            sync_log(type + (ok ? " done " : " failed ") + remote);
            return ok;
        }

        /// <summary>
        /// Copies the last pass's lines of a file or folder (name| or name\) to this pass's list;
        /// false when it has none.
        /// </summary>
        private static bool keep(List<string> save, List<string> saved, string name)
        {
            bool found = false;
            foreach (string line in save)
            {
                if (line.StartsWith(name + "|") || line.StartsWith(name + "\\"))
                {
                    saved.Add(line);
                    found = true;
                }
            }
            return found;
        }

        private string localEntry(string sub, string localPath)
        {
            bool isDir = false;
            string mtime = "0", size = "0";
            SyncUtilComm.get_file_info(localPath, ref isDir, ref mtime, ref size);
            return sub + "|" + SyncUtilComm.getFCmtime(mtime) + "|" + size;
        }

        private static string remotePath(FCInfo fc, string sub)
        {
            string path = sub.Replace("\\", "/");
            return path.StartsWith("/shared/") ? path : fc.rootFolder + path;
        }
    }
}
