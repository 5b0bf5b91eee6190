/*
 * Keeps one server's public links in memory, folders and files in one list indexed by path and
 * albums in another indexed by objPath, and mirrors them in the account's publicShare SQLite
 * table. updateList first loads the unexpired cached links, then asks the server for all anonymous
 * links; the callback rebuilds the lists from the reply, replaces the server's cached rows when
 * the reply has any, and raises DataUpdatedEventHandler. Links with no expiry are also counted per
 * kind. Each dictionary is locked together with its list, and listLock stops two reply callbacks
 * from clearing and refilling at once.
 */
using SyvoTra.Helpers;
using SyvoTra.Module.DataBase;
using SyvoTra.Module.httpAPI;
using SyvoTra.Properties;
using CommonClass;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Linq;

namespace SyvoTra.Model
{
    public class publicSharedDataManager
    {
        //---------data---------
        private static publicSharedDataManager _instance;
        /// <summary>
        /// Taken only by the reply callback around its clear and refill; the cache load and
        /// clearData rely on the per-dictionary locks.
        /// </summary>
        private object listLock;

        private List<publicSharedData> _publicSharedFolders;
        private List<publicSharedData> _publicSharedAlbums;

        /// <summary>
        /// Path of a shared folder or file to its link; a later link with the same path replaces
        /// the entry here while both stay in PublicSharedFolders.
        /// </summary>
        public Dictionary<string, publicSharedData> pathToObjDic;
        public Dictionary<string, publicSharedData> albumIdToObjDic;
        /// <summary>
        /// Counts folder and file links whose expireDate is 0, which marks a link with no expiry;
        /// only clearData resets it.
        /// </summary>
        public int unlimitedFolderCount;
        public int unlimitedAlbumCount;

        public static publicSharedDataManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new publicSharedDataManager();
                }
                return _instance;
            }
        }

        public publicSharedDataManager()
        {
            listLock = new object();
            _publicSharedFolders = new List<publicSharedData>();
            _publicSharedAlbums = new List<publicSharedData>();
            pathToObjDic = new Dictionary<string, publicSharedData>();
            albumIdToObjDic = new Dictionary<string, publicSharedData>();
        }

        /// <summary>
        /// The setter swaps the list without taking the pathToObjDic lock that guards Clear and Add
        /// on it.
        /// </summary>
        public List<publicSharedData> PublicSharedFolders
        {
            get { return _publicSharedFolders; }
            set { _publicSharedFolders = value; }
        }

        public List<publicSharedData> PublicSharedAlbums
        {
            get { return _publicSharedAlbums; }
            set { _publicSharedAlbums = value; }
        }

        public delegate void DataUpdatedEvent();

        public event DataUpdatedEvent DataUpdatedEventHandler;

        /// <summary>
        /// A null or empty serverUid returns with everything untouched, while an unknown one clears
        /// the lists and returns before any request.
        /// </summary>
        public void updateList(string serverUid)
        {
            if (serverUid == null || "" == serverUid)
                return;

            this.clearData();
            if (!serverInfoManager.instance.serverDic.ContainsKey(serverUid))
                return;

            FCInfo info = serverInfoManager.instance.serverDic[serverUid];
            List<publicSharedData> psdList = this.getDataFromDB(serverInfoManager.instance.login_email, info.uuid);

            if (psdList != null && psdList.Count > 0)
            {
                // Taken once, so every cached link is compared against the same instant.
                long now = TimeStamp.DateTime_UnixTimeStampUTCMS_FC(DateTime.Now);
                foreach (publicSharedData psd in psdList)
                {
                    // A cached link that has expired since it was stored is not shown.
                    if (0 != psd.expireDate && psd.expireDate < now)
                        continue;
                    if (publicSharedData.DataType.FOLDER == psd.dataType || publicSharedData.DataType.FILE == psd.dataType)
                    {
                        lock (pathToObjDic)
                        {
                            if (0 == psd.expireDate)
                            {
                                unlimitedFolderCount++;
                            }
                            pathToObjDic[psd.objPath] = psd;
                            PublicSharedFolders.Add(psd);
                        }
                    }
                    else if (publicSharedData.DataType.ALBUM == psd.dataType)
                    {
                        lock (albumIdToObjDic)
                        {
                            if (0 == psd.expireDate)
                            {
                                unlimitedAlbumCount++;
                            }
                            albumIdToObjDic[psd.objPath] = psd;
                            PublicSharedAlbums.Add(psd);
                        }
                    }
                }
            }

            // Requested even when the cache supplied links; the cached entries stay visible until
            // a successful reply clears them.
            ZendafenAPI.getAllAnonymousSharedLink(info, delegate (JObject jObj, System.Net.Http.Headers.HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
            {
                // A missing rtn reads as -1; a reply without share returns without raising the
                // event, and a failed status raises it with the cached entries still loaded.
                int rtn = jObj.GetValue<int>("rtn", -1);
                string status = jObj.GetValue<string>("status", "");
                var list = jObj.GetValue("share");
                if (list == null)
                    return;
                if (rtn == 0 && "ok" == status)
                {
                    List<publicSharedData> responseList = new List<publicSharedData>();
                    lock (listLock)
                    {
                        // Clearing inside listLock drops the entries loaded from the cache just
                        // before they are refilled from the reply.
                        this.clearData();
                        foreach (JObject jItem in list)
                        {
                            publicSharedData psd = null;
                            // modelID 2 replies use their own parser and any other modelID uses
                            // the default one; a null result skips the item.
                            if (2 == info.modelID)
                            {
                                psd = publicSharedData.getDataFromResponseForGen2(info.uuid, jItem);
                            }
                            else
                            {
                                psd = publicSharedData.getDataFromResponse(info.uuid, jItem);
                            }
                            if (psd != null)
                            {
                                // The "/Camera_Upload/" segment is replaced with the localized
                                // name from Resources before the path is indexed or cached. Unlike
                                // the cache load, reply links are not filtered by expireDate.
                                psd.objPath = psd.objPath.Replace("/Camera_Upload/", "/" + Resources.more_camerarolls + "/");

                                responseList.Add(psd);
                                if (publicSharedData.DataType.FOLDER == psd.dataType || publicSharedData.DataType.FILE == psd.dataType)
                                {
                                    lock (pathToObjDic)
                                    {
                                        if (0 == psd.expireDate)
                                        {
                                            unlimitedFolderCount++;
                                        }
                                        pathToObjDic[psd.objPath] = psd;
                                        PublicSharedFolders.Add(psd);
                                    }
                                }
                                else if (publicSharedData.DataType.ALBUM == psd.dataType)
                                {
                                    lock (albumIdToObjDic)
                                    {
                                        if (0 == psd.expireDate)
                                        {
                                            unlimitedAlbumCount++;
                                        }
                                        albumIdToObjDic[psd.objPath] = psd;
                                        PublicSharedAlbums.Add(psd);
                                    }
                                }
                            }
                        }
                    }
                    // An empty response leaves the old cache rows in place. Otherwise the
                    // server's rows are replaced, so revoked links leave the cache.
                    if (responseList.Count > 0)
                    {
                        this.deleteDataFromDB(serverInfoManager.instance.login_email, info.uuid);
                        this.updateDataToDB(serverInfoManager.instance.login_email, responseList);
                    }
                }

                DataUpdatedEventHandler?.Invoke();
            });
        }

        /// <summary>
        /// True while the folder or file at path has a public link.
        /// </summary>
        public bool hasLink(string path)
        {
            lock (pathToObjDic)
            {
                return pathToObjDic.ContainsKey(path);
            }
        }

        /// <summary>
        /// Ends the public link of the folder or file at path, then reloads the links of its box.
        /// </summary>
        public void deleteLink(FCInfo info, string path)
        {
            // path must already have an entry (see hasLink); the indexer throws
            // KeyNotFoundException otherwise.
            publicSharedData link;
            lock (pathToObjDic)
            {
                link = pathToObjDic[path];
            }
            // The list reloads when the delete call answers, whatever its reply says, with
            // info.uuid used as the server key.
            ZendafenAPI.deleteAnonymousSharedLink(info, link.token, (jObj, headers, wcHeaders) => updateList(info.uuid));
        }

        /// <summary>
        /// The counters are reset outside the locks, then each dictionary is cleared together with
        /// its list under that dictionary's lock.
        /// </summary>
        public void clearData()
        {
            unlimitedAlbumCount = 0;
            unlimitedFolderCount = 0;
            lock (pathToObjDic)
            {
                pathToObjDic.Clear();
                PublicSharedFolders.Clear();
            }
            lock (albumIdToObjDic)
            {
                albumIdToObjDic.Clear();
                PublicSharedAlbums.Clear();
            }
        }

        /// <summary>
        /// Removes the server's cached public links; an absent table means nothing to delete, and
        /// unlike the write it never creates the database.
        /// </summary>
        private void deleteDataFromDB(string mail, string serverId)
        {
            string dbPath = DBHelper.Instance.getShareDBPath(Utilities.getMd5tring(mail));
            if (!DBHelper.Instance.isTableExists(dbPath, "publicShare"))
                return;

            SQLiteCommand command = new SQLiteCommand("DELETE FROM publicShare WHERE serverUid=@uuid");
            command.Parameters.AddWithValue("@uuid", serverId);
            DBHelper.Instance.OperationDB(dbPath, command);
        }

        /// <summary>
        /// Creates the database file and the publicShare table on first use, then hands the hashed
        /// mail and the items to the helper.
        /// </summary>
        private void updateDataToDB(string mail, List<publicSharedData> items)
        {
            string mdstr = Utilities.getMd5tring(mail);
            string dbPath = DBHelper.Instance.getShareDBPath(mdstr);

            if (!File.Exists(dbPath))
            {
                DBHelper.Instance.createSqliteDB(dbPath);
            }

            if (!DBHelper.Instance.isTableExists(dbPath, "publicShare"))
            {
                DBHelper.Instance.createSqliteTable(dbPath, DBHelper.CREATE_PUBLIC_SHARE_TABLE);
            }

            DBHelper.Instance.updatePublicShareItemsToDB(mdstr, items);
        }

        /// <summary>
        /// Returns null when the file or table is missing and an empty list when no row matches;
        /// expired rows are returned too, and updateList filters them out.
        /// </summary>
        private List<publicSharedData> getDataFromDB(string mail, string serverId)
        {
            string mdstr = Utilities.getMd5tring(mail);
            string dbPath = DBHelper.Instance.getShareDBPath(mdstr);

            if (!File.Exists(dbPath))
                return null;

            if (!DBHelper.Instance.isTableExists(dbPath, "publicShare"))
                return null;

            // Single quotes in serverId are doubled so it stays one SQL string literal; null
            // becomes an empty string.
            string cmdStr = string.Format("SELECT * FROM {0} WHERE {1}='{2}'", "publicShare", "serverUid", (serverId ?? "").Replace("'", "''"));
            SQLiteConnection connection = DBHelper.Instance.openSqliteDB(dbPath);
            var _list = DBHelper.Instance.getItems<publicSharedData>(connection, cmdStr);
            return _list.ToList();
        }
    }
}
