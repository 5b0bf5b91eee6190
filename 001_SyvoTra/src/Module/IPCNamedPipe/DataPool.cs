/*
 * Holds an in-memory list of timestamped messages, each with its sender, shared through the one
 * instance that Instance returns. AddData stamps entries with the local time, GetNewData filters
 * by that stamp, and GetAllDatas returns copies; each of the three takes the same lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace SyvoTra.Module.IPCNamedPipe
{
    public class DataPool
    {
        private  volatile List<DataUnit> _datas = new List<DataUnit>();

        private static object _syncRoot = new object();

        private static DataPool _instance = null;

        private DataPool()
        {
           
        }

        public  List<DataUnit> GetNewData(DateTime oldDt)
        {
            lock (_syncRoot)
            {
                var datas =_datas.Where(p => p.DateTime > oldDt);
                // Only strictly later entries match: with entries at 10:00:00 and 10:00:05 and
                // oldDt 10:00:00, just the second returns; no match gives null, not an empty list.
                if (datas != null && datas.Count() > 0) return datas.ToList();
                return null;
            }
        }
        public List<DataUnit> GetAllDatas()
        {
            lock (_syncRoot)
            {
                var target = new List<DataUnit>();
                foreach (var item in _datas)
                {
                    // Copies each entry so callers can't alter the stored items.
                    target.Add(new DataUnit()
                    {
                        DateTime = item.DateTime,
                        Message = item.Message,
                        Sender = item.Sender,
                    });
                }

                return target;
             }
        }
        public  void AddData(string message,string sender)
        {
            lock (_syncRoot)
            {
                _datas.Add(new DataUnit() {  DateTime=DateTime.Now, Message =message, Sender=sender});
            }
        }

        public static DataPool Instance()
        {
            if(_instance==null)
            {
                _instance = new DataPool();
            }
            return _instance;
        }

    }
}
