/*
 * Keeps the current user's folder shares for one server in memory, split into shares the user made
 * and shares made to the user, and mirrors them in a per-account SQLite table named memberShare.
 * updateData first fills the collections from the cached rows for that server, then calls
 * updateDataWithAPI, whose callback clears the collections, refills them from the reply, replaces
 * the server's cached rows and raises DataUpdatedEventHandler. Every fill follows one order:
 * addFolderItem or a plain list add for each item, then applyPermissionListToFolderItem, then
 * appendModifyNodeToAllItem. The collections are public and have no locking, so readers see
 * whatever state the latest fill left.
 */
using SyvoTra.Helpers;
using SyvoTra.Module.DataBase;
using SyvoTra.Module.httpAPI;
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
    /// <summary>
    /// All state lives in public collections that the update methods fill; Instance is created on
    /// first access, and the public constructor also allows separate instances.
    /// </summary>
    public class memberSharedDataManager
    {
        //---------data---------
        private static memberSharedDataManager _instance;
        /// <summary>
        /// Shares whose FromUserId is the server's username, added only through addFolderItem.
        /// </summary>
        public List<baseModel.sharedFolderItem> shareFolderList;
        /// <summary>
        /// Shares whose ToUserId is the server's username; these get no index entries and no
        /// permission list.
        /// </summary>
        public List<baseModel.sharedFolderItem> shareToMeFolderList;
        /// <summary>
        /// FullPath to every owned share of that path, one entry per recipient, so a folder shared
        /// to three members has a list of three.
        /// </summary>
        public Dictionary<string, List<baseModel.sharedFolderItem>> pathToFolderItemDic;
        /// <summary>
        /// FullPath to one permission entry per owned share; its keys always match
        /// pathToFolderItemDic because addFolderItem adds to both.
        /// </summary>
        public Dictionary<string, List<folderPermissionItem>> pathToPermissionList;
        /// <summary>
        /// ToUserId to the owned shares given to that member.
        /// </summary>
        public Dictionary<string, List<baseModel.sharedFolderItem>> memberIdToFolderItemDic;

        public static memberSharedDataManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new memberSharedDataManager();
                }
                return _instance;
            }
        }

        public memberSharedDataManager()
        {
            shareFolderList = new List<baseModel.sharedFolderItem>();
            shareToMeFolderList = new List<baseModel.sharedFolderItem>();
            pathToFolderItemDic = new Dictionary<string, List<baseModel.sharedFolderItem>>();
            pathToPermissionList = new Dictionary<string, List<folderPermissionItem>>();
            memberIdToFolderItemDic = new Dictionary<string, List<baseModel.sharedFolderItem>>();
        }

        public delegate void DataUpdatedEvent();

        public event DataUpdatedEvent DataUpdatedEventHandler;

        /// <summary>
        /// Removes every cached memberShare row whose ServerUid equals uuid; a missing file or
        /// table means nothing is cached, so it returns without creating either.
        /// </summary>
        private void deleteDataFromDB(string mail, string uuid)
        {
            string mdstr = Utilities.getMd5tring(mail);
            string dbPath = DBHelper.Instance.getShareDBPath(mdstr);

            if (!File.Exists(dbPath))
                return;

            if (!DBHelper.Instance.isTableExists(dbPath, "memberShare"))
                return;

            string cmdStr = string.Format("DELETE FROM {0} WHERE {1}=@uuid",
                        "memberShare", "ServerUid");

            using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + dbPath))
            {
                conn.Open();
                DbCommand command = conn.CreateCommand();
                command.CommandText = cmdStr;
                DbParameter uuidParam = command.CreateParameter();
                uuidParam.ParameterName = "@uuid";
                // A null uuid is bound as an empty string, which matches only rows stored with an
                // empty ServerUid.
                uuidParam.Value = uuid ?? "";
                command.Parameters.Add(uuidParam);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Writes items to the account's share database, creating the file and the memberShare
        /// table first when they are absent; the callers delete the server's rows just before, so
        /// the cache holds only the latest list.
        /// </summary>
        private void updateDataToDB(string mail, List<baseModel.sharedFolderItem> items)
        {
            string mdstr = Utilities.getMd5tring(mail);
            string dbPath = DBHelper.Instance.getShareDBPath(mdstr);

            if (!File.Exists(dbPath))
            {
                DBHelper.Instance.createSqliteDB(dbPath);
            }

            if (!DBHelper.Instance.isTableExists(dbPath, "memberShare"))
            {
                DBHelper.Instance.createSqliteTable(dbPath, DBHelper.CREATE_MEMBER_SHARE_TABLE);
            }

            DBHelper.Instance.updateMemberShareFolderToDB(mdstr, items);
        }

        /// <summary>
        /// Returns the cached shares for serverId, or null when the database file or table does not
        /// exist yet; an existing table with no matching rows gives an empty list.
        /// </summary>
        private List<baseModel.sharedFolderItem> getDataFromDB(string mail, string serverId)
        {
            string mdstr = Utilities.getMd5tring(mail);
            string dbPath = DBHelper.Instance.getShareDBPath(mdstr);

            if (!File.Exists(dbPath))
                return null;

            if (!DBHelper.Instance.isTableExists(dbPath, "memberShare"))
                return null;

            // Single quotes in serverId are doubled so the value stays one SQL string literal;
            // null becomes an empty string.
            string cmdStr = string.Format("SELECT * FROM {0} WHERE {1}='{2}'", "memberShare", "ServerUid", (serverId ?? "").Replace("'", "''"));
            SQLiteConnection connection = DBHelper.Instance.openSqliteDB(dbPath);
            var _list = DBHelper.Instance.getItems<baseModel.sharedFolderItem>(connection, cmdStr);
            return _list.ToList();
        }

        /// <summary>
        /// modelID 2 reads share_list and checks rtn/status; modelID 1 reads list. Any other
        /// modelID does nothing. Both branches delete the server's cached rows before writing.
        /// </summary>
        public void updateDataWithAPI(FCInfo info, string serverUid)
        {
            // modelID 2 and 1 call different APIs and parse items with different factory methods,
            // but route and store the items the same way.
            if (2 == info.modelID)
            {
                ZendafenAPI.getSharedFromList(info, delegate (JObject jObj, System.Net.Http.Headers.HttpResponseHeaders fcheaders, System.Net.WebHeaderCollection wcHeaders)
                {
                    // Clearing happens only when the reply arrives, so entries loaded from the
                    // cache by updateData stay visible until then; a null reply leaves the
                    // collections empty without raising DataUpdatedEventHandler.
                    Instance.clearData();

                    if (jObj == null)
                        return;

                    // A missing rtn reads as -1 and a missing status as empty, so a reply lacking
                    // either counts as failed; a failed reply still raises the event below, with
                    // empty collections.
                    int rtn = jObj.GetValue<int>("rtn", -1);
                    string status = jObj.GetValue<string>("status", "");
                    if (rtn == 0 && "ok" == status)
                    {
                        List<baseModel.sharedFolderItem> writeToDBList = new List<baseModel.sharedFolderItem>();
                        var shareList = jObj.GetValue("share_list");
                        if (shareList == null)
                            return;

                        // Every parsed item goes to the cache, but only items sent from or to the
                        // server's username reach the collections; any other item stays only in
                        // the cache.
                        foreach (JToken item in shareList)
                        {
                            baseModel.sharedFolderItem sfi = baseModel.sharedFolderItem.getSharedFolderItemFromGen2Response((JObject)item, info.uuid);
                            writeToDBList.Add(sfi);

                            // Because of the else, an item whose sender and recipient are both the
                            // user is kept once, as an owned share.
                            if (info.username == sfi.FromUserId)
                            {
                                Instance.addFolderItem(sfi);
                            }
                            else if (info.username == sfi.ToUserId)
                            {
                                Instance.shareToMeFolderList.Add(sfi);
                            }
                        }

                        // An empty list keeps the previous cached rows, so the next updateData
                        // still loads them before the reply arrives.
                        if (writeToDBList.Count > 0)
                        {
                            this.deleteDataFromDB(serverInfoManager.instance.login_email, info.uuid);
                            this.updateDataToDB(serverInfoManager.instance.login_email, writeToDBList);
                        }
                        // Permissions are applied only after every owned item is added, because
                        // each item receives all permission entries of its path.
                        Instance.applyPermissionListToFolderItem();
                        Instance.appendModifyNodeToAllItem();
                    }

                    DataUpdatedEventHandler?.Invoke();
                });
            }
            else if (1 == info.modelID)
            {
                FileCruiserAPI.getShareFileList(info, FileCruiserAPI.ZENDAFEN_TEAMNAME, delegate (JObject jObj, System.Net.Http.Headers.HttpResponseHeaders fcheaders, System.Net.WebHeaderCollection wcHeaders)
                {
                    Instance.clearData();

                    if (jObj == null)
                        return;

                    // Unlike modelID 2, this reply has no rtn or status check; a missing list
                    // returns without raising the event.
                    var list = jObj.GetValue("list");
                    if (list == null)
                        return;

                    List<baseModel.sharedFolderItem> writeToDBList = new List<baseModel.sharedFolderItem>();
                    foreach (JToken item in list)
                    {
                        baseModel.sharedFolderItem sfi = baseModel.sharedFolderItem.getSharedFolderItemFromResponse((JObject)item, info.uuid);
                        writeToDBList.Add(sfi);

                        if (info.username == sfi.FromUserId)
                        {
                            Instance.addFolderItem(sfi);
                        }
                        else if (info.username == sfi.ToUserId)
                        {
                            Instance.shareToMeFolderList.Add(sfi);
                        }
                    }

                    if (writeToDBList.Count > 0)
                    {
                        this.deleteDataFromDB(serverInfoManager.instance.login_email, info.uuid);
                        this.updateDataToDB(serverInfoManager.instance.login_email, writeToDBList);
                    }
                    Instance.applyPermissionListToFolderItem();
                    Instance.appendModifyNodeToAllItem();
                    DataUpdatedEventHandler?.Invoke();
                });
            }
        }

        /// <summary>
        /// Does the same work as updateDataWithAPI but blocks the calling thread until the callback
        /// has finished; for a modelID other than 1 or 2 it returns at once without a request.
        /// </summary>
        public void updateDataWithAPISync(FCInfo info, string serverUid)
        {
            // Starts unsignaled and only the callback signals it; WaitOne below has no timeout, so
            // a callback that never runs keeps the caller blocked.
            System.Threading.ManualResetEvent manualEvent = new System.Threading.ManualResetEvent(false);
            if (2 == info.modelID)
            {
                ZendafenAPI.getSharedFromList(info, delegate (JObject jObj, System.Net.Http.Headers.HttpResponseHeaders fcheaders, System.Net.WebHeaderCollection wcHeaders)
                {
                    Instance.clearData();

                    if (jObj == null)
                    {
                        // Each early return signals before leaving, otherwise WaitOne below would
                        // never return.
                        Utilities.safeSetManualEvent(ref manualEvent);
                        return;
                    }

                    int rtn = jObj.GetValue<int>("rtn", -1);
                    string status = jObj.GetValue<string>("status", "");
                    if (rtn == 0 && "ok" == status)
                    {
                        List<baseModel.sharedFolderItem> writeToDBList = new List<baseModel.sharedFolderItem>();
                        var shareList = jObj.GetValue("share_list");
                        if (shareList == null)
                        {
                            Utilities.safeSetManualEvent(ref manualEvent);
                            return;
                        }

                        foreach (JToken item in shareList)
                        {
                            baseModel.sharedFolderItem sfi = baseModel.sharedFolderItem.getSharedFolderItemFromGen2Response((JObject)item, info.uuid);
                            writeToDBList.Add(sfi);

                            if (info.username == sfi.FromUserId)
                            {
                                Instance.addFolderItem(sfi);
                            }
                            else if (info.username == sfi.ToUserId)
                            {
                                Instance.shareToMeFolderList.Add(sfi);
                            }
                        }

                        if (writeToDBList.Count > 0)
                        {
                            this.deleteDataFromDB(serverInfoManager.instance.login_email, info.uuid);
                            this.updateDataToDB(serverInfoManager.instance.login_email, writeToDBList);
                        }
                        Instance.applyPermissionListToFolderItem();
                        Instance.appendModifyNodeToAllItem();
                    }

                    // Raised before signaling, so handlers have run before the blocked caller
                    // resumes.
                    DataUpdatedEventHandler?.Invoke();

                    Utilities.safeSetManualEvent(ref manualEvent);
                });

                // Disposed only after the wait returns, once the callback has signaled.
                manualEvent.WaitOne();
                manualEvent.Dispose();
            }
            else if (1 == info.modelID)
            {
                FileCruiserAPI.getShareFileList(info, FileCruiserAPI.ZENDAFEN_TEAMNAME, delegate (JObject jObj, System.Net.Http.Headers.HttpResponseHeaders fcheaders, System.Net.WebHeaderCollection wcHeaders)
                {
                    Instance.clearData();

                    if (jObj == null)
                    {
                        Utilities.safeSetManualEvent(ref manualEvent);
                        return;
                    }

                    var list = jObj.GetValue("list");
                    if (list == null)
                    {
                        Utilities.safeSetManualEvent(ref manualEvent);
                        return;
                    }

                    List<baseModel.sharedFolderItem> writeToDBList = new List<baseModel.sharedFolderItem>();
                    foreach (JToken item in list)
                    {
                        baseModel.sharedFolderItem sfi = baseModel.sharedFolderItem.getSharedFolderItemFromResponse((JObject)item, info.uuid);
                        writeToDBList.Add(sfi);

                        if (info.username == sfi.FromUserId)
                        {
                            Instance.addFolderItem(sfi);
                        }
                        else if (info.username == sfi.ToUserId)
                        {
                            Instance.shareToMeFolderList.Add(sfi);
                        }
                    }

                    if (writeToDBList.Count > 0)
                    {
                        this.deleteDataFromDB(serverInfoManager.instance.login_email, info.uuid);
                        this.updateDataToDB(serverInfoManager.instance.login_email, writeToDBList);
                    }
                    Instance.applyPermissionListToFolderItem();
                    Instance.appendModifyNodeToAllItem();
                    DataUpdatedEventHandler?.Invoke();

                    Utilities.safeSetManualEvent(ref manualEvent);
                });

                manualEvent.WaitOne();
                manualEvent.Dispose();
            }
        }

        /// <summary>
        /// A null or empty serverUid returns with the collections untouched, while an unknown one
        /// clears them and returns before any request.
        /// </summary>
        public void updateData(string serverUid)
        {
            if (serverUid == null || "" == serverUid)
                return;

            this.clearData();
            if (!serverInfoManager.instance.serverDic.ContainsKey(serverUid))
                return;

            // A shallow copy of the server entry is used for the cache lookup and passed to the
            // API request.
            FCInfo info = serverInfoManager.instance.serverDic[serverUid].shallowCopy();
            List<baseModel.sharedFolderItem> items = this.getDataFromDB(serverInfoManager.instance.login_email, info.uuid);

            // Uses the same routing as the reply callbacks; the permission passes run only when
            // cached rows were found.
            if (items != null && items.Count > 0)
            {
                foreach (baseModel.sharedFolderItem sfi in items)
                {
                    if (info.username == sfi.FromUserId)
                    {
                        Instance.addFolderItem(sfi);
                    }
                    else if (info.username == sfi.ToUserId)
                    {
                        Instance.shareToMeFolderList.Add(sfi);
                    }
                }
                Instance.applyPermissionListToFolderItem();
                Instance.appendModifyNodeToAllItem();
            }

            // Runs even when nothing was cached; its callback clears what was loaded here and
            // refills from the reply.
            this.updateDataWithAPI(info, serverUid);
        }

        /// <summary>
        /// Empties the lists and indexes in memory; the cached database rows are left as they are.
        /// </summary>
        public void clearData()
        {
            shareFolderList.Clear();
            shareToMeFolderList.Clear();
            pathToFolderItemDic.Clear();
            pathToPermissionList.Clear();
            memberIdToFolderItemDic.Clear();
        }

        /// <summary>
        /// Records one share owned by the user under three indexes. Example: "/A" shared to u1 and
        /// u2 gives pathToFolderItemDic["/A"] two items, memberIdToFolderItemDic["u1"] and ["u2"]
        /// one item each, and pathToPermissionList["/A"] two permission entries.
        /// </summary>
        public void addFolderItem(baseModel.sharedFolderItem sfi)
        {
            shareFolderList.Add(sfi);

            if (!pathToFolderItemDic.ContainsKey(sfi.FullPath))
            {
                pathToFolderItemDic[sfi.FullPath] = new List<baseModel.sharedFolderItem>();
            }
            pathToFolderItemDic[sfi.FullPath].Add(sfi);

            if (!memberIdToFolderItemDic.ContainsKey(sfi.ToUserId))
            {
                memberIdToFolderItemDic[sfi.ToUserId] = new List<baseModel.sharedFolderItem>();
            }
            memberIdToFolderItemDic[sfi.ToUserId].Add(sfi);

            // One permission entry per share, carrying its server, path, recipient and CanWrite.
            folderPermissionItem fpi = new folderPermissionItem(sfi.ServerUid, sfi.FullPath, sfi.ToUserId, sfi.CanWrite);
            if (!pathToPermissionList.ContainsKey(sfi.FullPath))
            {
                pathToPermissionList[sfi.FullPath] = new List<folderPermissionItem>();
            }

            pathToPermissionList[sfi.FullPath].Add(fpi);
        }

        /// <summary>
        /// Copies every permission entry of a path into each item of that path; in the "/A" example
        /// each of the two items gains both entries. It appends without checking what is already
        /// there, so it runs once per fill.
        /// </summary>
        public void applyPermissionListToFolderItem()
        {
            if (pathToFolderItemDic == null)
                return;

            foreach (var item in pathToFolderItemDic)
            {
                string key = item.Key;
                foreach (baseModel.sharedFolderItem sfi in item.Value)
                {
                    if (sfi != null)
                    {
                        // This key is always present because addFolderItem fills both dictionaries
                        // together; a missing key would throw KeyNotFoundException.
                        foreach (folderPermissionItem fpi in pathToPermissionList[key])
                        {
                            sfi.PermissionList.Add(fpi);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Ends each owned share's permission list with a Modify entry unless it already ends with
        /// one; shares made to the user are not touched.
        /// </summary>
        public void appendModifyNodeToAllItem()
        {
            if (shareFolderList == null)
                return;

            foreach (var item in shareFolderList)
            {
                // Last() throws on an empty list; applyPermissionListToFolderItem runs first and
                // gives every owned item at least its own permission entry.
                if (item.PermissionList.Last() != null && item.PermissionList.Last().Type != folderPermissionItem.ItemType.Modify)
                {
                    item.PermissionList.Add(folderPermissionItem.getModifyItem(item.ServerUid, item.FullPath));
                }
            }
        }
    }
}
