using CommonClass;
using Newtonsoft.Json.Linq;
using SyvoTra.Model;
using SyvoTra.Model.baseModel;
using SyvoTra.Module.httpAPI;
using SyvoTra.ViewModel;
using System;
using System.Collections.Generic;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace SyvoTra.Module.FileOpMgr
{
    /// <summary>
    /// Runs the move, copy, delete and trash operations queued by the pages, one at a time in the
    /// order queued, on one background worker. Each operation waits for the device to finish it:
    /// the batch calls poll the device's file-operation result before they answer. When a
    /// move or delete ends well, the files page that queued it drops the item from its list.
    /// </summary>
    public class FileOpMgr
    {
        public static readonly FileOpMgr instance = new FileOpMgr();

        /// <summary>
        /// Trash operations still queued or running, per device uuid; the trash page reads it to
        /// keep its buttons locked while some are left.
        /// </summary>
        public Dictionary<string, List<FileOpFileItem>> trash_server_list_dic = new Dictionary<string, List<FileOpFileItem>>();

        private Queue<FileOpFileItem> _queue = new Queue<FileOpFileItem>();
        private bool _running;

        private FileOpMgr()
        {
        }

        /// <summary>
        /// key is "source->target" (the target is the item's new full path), dest the target
        /// folder.
        /// </summary>
        public void add_move_task(string key, string type, string dest, FileItem fi, object vm)
        {
            add_task(new FileOpFileItem(key, type, dest, fi, vm));
        }

        public void add_copy_task(string key, string type, string dest, FileItem fi, object vm)
        {
            add_task(new FileOpFileItem(key, type, dest, fi, vm));
        }

        /// <summary>
        /// key is the full path of the item to delete.
        /// </summary>
        public void add_delete_task(string key, string type, FileItem fi, object vm)
        {
            add_task(new FileOpFileItem(key, type, "", fi, vm));
        }

        /// <summary>
        /// id is the trash id of the item; type is "del" (delete for good) or "restore".
        /// </summary>
        public void add_trash_task(string id, string type, trashFileItem tfi, object vm)
        {
            FileOpFileItem item = new FileOpFileItem(id, type, "", tfi, vm);
            item.uuid = activeUuid();
            lock (_queue)
            {
                if (!trash_server_list_dic.ContainsKey(item.uuid))
                    trash_server_list_dic[item.uuid] = new List<FileOpFileItem>();
                trash_server_list_dic[item.uuid].Add(item);
            }
            add_task(item);
        }

        private string activeUuid()
        {
            FCInfo active = serverInfoManager.instance.ActiveServer;
            return active == null ? "" : active.uuid;
        }

        private void add_task(FileOpFileItem item)
        {
            if (item.uuid == "")
                item.uuid = activeUuid();

            lock (_queue)
            {
                _queue.Enqueue(item);
                if (_running)
                    return;
                _running = true;
            }
            Task.Run(() => { worker(); });
        }

        private void worker()
        {
            while (true)
            {
                FileOpFileItem item;
                lock (_queue)
                {
                    if (_queue.Count == 0)
                    {
                        _running = false;
                        return;
                    }
                    item = _queue.Dequeue();
                }

                try
                {
                    execute(item);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("FileOpMgr {0} {1}: {2}", item.type, item.key, ex.Message);
                }

                if (item.tfi != null)
                {
                    lock (_queue)
                    {
                        if (trash_server_list_dic.ContainsKey(item.uuid))
                            trash_server_list_dic[item.uuid].Remove(item);
                    }
                }
            }
        }

        /// <summary>
        /// Runs one operation and waits for its reply. A reply without the client's fault mark
        /// counts as done.
        /// </summary>
        private void execute(FileOpFileItem item)
        {
            if (serverInfoManager.instance.serverDic == null || !serverInfoManager.instance.serverDic.ContainsKey(item.uuid))
            {
                onTaskFailed(item);
                return;
            }
            FCInfo info = serverInfoManager.instance.serverDic[item.uuid].shallowCopy();

            bool isOK = false;
            ManualResetEvent manualEvent = new ManualResetEvent(false);
            httpBaseRequest.requestHandler callback = delegate (JObject jObj, HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
            {
                // The file-based trash calls answer a failure with rtn 1 and no fault mark.
                isOK = jObj != null && "True" != jObj.GetValue<string>("FC-Fault", "") && jObj.GetValue<int>("rtn", 0) == 0;
                Helpers.Utilities.safeSetManualEvent(ref manualEvent);
            };

            string source = item.key;
            string target = "";
            int split = item.key.IndexOf("->");
            if (split >= 0)
            {
                source = item.key.Substring(0, split);
                target = item.key.Substring(split + 2);
            }

            httpBaseRequest req = null;
            switch (item.type)
            {
                case "movefile":
                    req = FileCruiserAPI.movePath(source, target, info, callback);
                    break;
                case "copyfile":
                    req = FileCruiserAPI.copyPath(source, target, info, callback);
                    break;
                case "delfile":
                    req = FileCruiserAPI.deletePath(source, info, callback);
                    break;
                case "del":
                    req = FileCruiserAPI.trashDelete(info, item.key, "", callback);
                    break;
                case "restore":
                    req = FileCruiserAPI.trashRestore(info, item.key, "", callback);
                    break;
            }
            if (req != null)
                manualEvent.WaitOne();
            manualEvent.Dispose();

            if (isOK)
                onTaskDone(item, source);
            else
                onTaskFailed(item);
        }

        /// <summary>
        /// A moved or deleted item leaves the list of the files page that queued it; a copy or
        /// move into the folder it shows reloads that folder.
        /// </summary>
        private void onTaskDone(FileOpFileItem item, string source)
        {
            // A trash task tells the trash page that queued it.
            if (item.vm is trashPageViewModel)
            {
                ((trashPageViewModel)item.vm).trashTaskDone(item, true);
                return;
            }
            filesPageViewModel vm = item.vm as filesPageViewModel;
            if (vm == null)
                return;

            if (item.type == "movefile" || item.type == "delfile")
                vm.itemRemovedHandler(source);
            if ((item.type == "movefile" || item.type == "copyfile") && vm.CurrentPath == item.dest)
                vm.browsePath(item.dest, true);
        }

        private void onTaskFailed(FileOpFileItem item)
        {
            if (item.vm is trashPageViewModel)
            {
                ((trashPageViewModel)item.vm).trashTaskDone(item, false);
            }
            string name = item.fi != null ? item.fi.Name : (item.tfi != null ? item.tfi.Name : item.key);
            string msg = "";
            switch (item.type)
            {
                case "movefile":
                    msg = Properties.Resources.files_movefail;
                    break;
                case "copyfile":
                    msg = Properties.Resources.files_copyfail;
                    break;
                default:
                    msg = Properties.Resources.mem_delete_fail;
                    break;
            }
            NotificationMgr.NotificaitonMgr.instance.addTrayMessage(name + " " + msg);
        }
    }
}
