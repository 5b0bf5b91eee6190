using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using SyvoTra.Model;
using SyvoTra.Model.baseModel;
using SyvoTra.Module.httpAPI;
using CommonClass;
using Newtonsoft.Json.Linq;

namespace SyvoTra.Module.MemoryMgr
{
    /// <summary>
    /// Deletes on the box what the memories pages removed. A page stores one "delete" operation
    /// per photo (MemoryMgrDB.update_op_list) and sets action; a background thread then sends the
    /// paths of the active box's operations in one delete and drops the operations the box has
    /// done. A failed delete keeps them for the next time action is set.
    /// </summary>
    public class MemoryDelMgr
    {
        public static readonly MemoryDelMgr instance = new MemoryDelMgr();

        private Thread worker = null;
        private object workerLock = new object();
        private bool pending = false;

        public bool action
        {
            get { return pending; }
            set
            {
                if (!value)
                {
                    return;
                }
                lock (workerLock)
                {
                    pending = true;
                    if (worker != null && worker.IsAlive)
                    {
                        return;
                    }
                    worker = new Thread(run);
                    worker.IsBackground = true;
                    worker.Start();
                }
            }
        }

        private MemoryDelMgr()
        {
        }

        private void run()
        {
            while (true)
            {
                lock (workerLock)
                {
                    // Operations stored while a delete ran are taken by one more pass.
                    if (!pending)
                    {
                        worker = null;
                        return;
                    }
                    pending = false;
                }
                deleteOnBox();
            }
        }

        private void deleteOnBox()
        {
            if (serverInfoManager.instance.ActiveServer == null)
            {
                return;
            }
            FCInfo info = serverInfoManager.instance.ActiveServer.shallowCopy();
            ObservableCollection<OPItem> list = MemoryMgrDB.get_op_list(info.uuid, "delete");
            if (list.Count == 0)
            {
                return;
            }
            List<string> paths = new List<string>();
            foreach (OPItem item in list)
            {
                paths.Add(item.Path1);
            }
            bool isOK = false;
            ManualResetEvent manualEvent = new ManualResetEvent(false);
            ZendafenAPI.deleteBatch(info, paths, (JObject jObj, System.Net.Http.Headers.HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders) =>
            {
                isOK = jObj.GetValue<int>("rtn", -1) == 0;
                manualEvent.Set();
            });
            manualEvent.WaitOne();
            manualEvent.Dispose();
            if (!isOK)
            {
                return;
            }
            foreach (OPItem item in list)
            {
                MemoryMgrDB.del_op_list(info.uuid, item.Path1, item.Path2, item.Local, "delete");
            }
        }
    }
}
