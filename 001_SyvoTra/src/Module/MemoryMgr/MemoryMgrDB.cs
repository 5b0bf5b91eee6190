using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SQLite;
using System.IO;
using Newtonsoft.Json;
using SyvoTra.Helpers;
using SyvoTra.Model;
using SyvoTra.Model.baseModel;
using SyvoTra.Module.DataBase;
using SyvoTra.Module.SettingMgr;

namespace SyvoTra.Module.MemoryMgr
{
    /// <summary>
    /// The memories cache of the signed-in account: albums, album photos, photos, videos and
    /// pending operations of each box, one "memory" row per item (kind, keys, the refresh key it
    /// was stored with, the item as JSON). A refresh stores its items with a new key, then
    /// del_*_list removes the rows an older refresh left.
    /// </summary>
    public class MemoryMgrDB
    {
        private static readonly JsonSerializerSettings jsonSettings = new JsonSerializerSettings
        {
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            Error = (s, e) => { e.ErrorContext.Handled = true; }
        };

        private static string prepareDB()
        {
            string dbpath = DBHelper.Instance.getMemoryDBPath(Utilities.getMd5tring(serverInfoManager.instance.login_email ?? ""));
            if (!File.Exists(dbpath))
                DBHelper.Instance.createSqliteDB(dbpath);
            if (!DBHelper.Instance.isTableExists(dbpath, "memory"))
                DBHelper.Instance.createSqliteTable(dbpath, DBHelper.CREATE_MEMORY_TABLE);
            return dbpath;
        }

        private static void store<T>(string uuid, string kind, IEnumerable<T> items, Func<T, string> key1, Func<T, string> key2, Func<T, string> name, Func<T, int> updateKey, Func<T, double> sort)
        {
            if (items == null)
                return;
            using (SQLiteConnection conn = DBHelper.Instance.openSqliteDB(prepareDB()))
            {
                using (SQLiteTransaction tr = conn.BeginTransaction())
                {
                    foreach (T item in items)
                    {
                        SQLiteCommand cmd = new SQLiteCommand("INSERT OR REPLACE INTO memory (Uuid,Kind,Key1,Key2,Name,UpdateKey,Sort,Item) VALUES (@uuid,@kind,@key1,@key2,@name,@updatekey,@sort,@item)", conn, tr);
                        cmd.Parameters.AddWithValue("@uuid", uuid ?? "");
                        cmd.Parameters.AddWithValue("@kind", kind);
                        cmd.Parameters.AddWithValue("@key1", key1(item) ?? "");
                        cmd.Parameters.AddWithValue("@key2", key2(item) ?? "");
                        cmd.Parameters.AddWithValue("@name", name(item) ?? "");
                        cmd.Parameters.AddWithValue("@updatekey", updateKey(item));
                        cmd.Parameters.AddWithValue("@sort", sort(item));
                        cmd.Parameters.AddWithValue("@item", JsonConvert.SerializeObject(item, jsonSettings));
                        cmd.ExecuteNonQuery();
                    }
                    tr.Commit();
                }
            }
        }

        /// <summary>
        /// Items of a kind in the order stored (or by Sort, newest first), read as T. where adds
        /// a condition on the columns, with its values as parameters.
        /// </summary>
        private static ObservableCollection<T> load<T>(string uuid, string kind, string where, Dictionary<string, object> values, string order, int count = -1, int offset = 0)
        {
            ObservableCollection<T> list = new ObservableCollection<T>();
            using (SQLiteConnection conn = DBHelper.Instance.openSqliteDB(prepareDB()))
            {
                SQLiteCommand cmd = new SQLiteCommand("SELECT Item FROM memory WHERE Uuid=@uuid AND Kind=@kind" + where + " ORDER BY " + order + " LIMIT @count OFFSET @offset", conn);
                cmd.Parameters.AddWithValue("@uuid", uuid ?? "");
                cmd.Parameters.AddWithValue("@kind", kind);
                cmd.Parameters.AddWithValue("@count", count);
                cmd.Parameters.AddWithValue("@offset", offset);
                if (values != null)
                    foreach (KeyValuePair<string, object> kv in values)
                        cmd.Parameters.AddWithValue(kv.Key, kv.Value);
                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        T item = JsonConvert.DeserializeObject<T>(reader.GetString(0), jsonSettings);
                        if (item != null)
                            list.Add(item);
                    }
                }
            }
            return list;
        }

        private static void remove(string uuid, string kind, string where, Dictionary<string, object> values)
        {
            SQLiteCommand cmd = new SQLiteCommand("DELETE FROM memory WHERE Uuid=@uuid AND Kind=@kind" + where);
            cmd.Parameters.AddWithValue("@uuid", uuid ?? "");
            cmd.Parameters.AddWithValue("@kind", kind);
            foreach (KeyValuePair<string, object> kv in values)
                cmd.Parameters.AddWithValue(kv.Key, kv.Value);
            DBHelper.Instance.OperationDB(prepareDB(), cmd);
        }

        // albums: Key1 = album id, Key2 = album type ("1" places, "2" people, "3" own, "9" shared)

        public static void update_album_list(string uuid, ObservableCollection<AlbumItem> list)
        {
            store(uuid, "album", list, a => a.Aid, a => a.Type, a => a.Name, a => a.UpdateKey, a => 0);
        }

        /// <summary>
        /// The albums of the given types, types as "3,9".
        /// </summary>
        public static ObservableCollection<AlbumItem> get_album_list(string uuid, string types)
        {
            ObservableCollection<AlbumItem> list = load<AlbumItem>(uuid, "album", "", null, "rowid");
            List<string> wanted = new List<string>(types.Split(','));
            for (int i = list.Count - 1; i >= 0; i--)
            {
                if (!wanted.Contains(list[i].Type))
                    list.RemoveAt(i);
            }
            return list;
        }

        /// <summary>
        /// Removes the albums (of one type, or all with "") not stored by the refresh updateKey.
        /// </summary>
        public static void del_album_list(string uuid, int updateKey, string type)
        {
            remove(uuid, "album", " AND UpdateKey<>@key" + (type == "" ? "" : " AND Key2=@type"), new Dictionary<string, object> { { "@key", updateKey }, { "@type", type } });
        }

        // album photos: Key1 = album id, Key2 = path

        public static void update_albumdetail_list(string uuid, ObservableCollection<AlbumDetailItem> list)
        {
            store(uuid, "albumdetail", list, a => a.Aid, a => a.Path, a => a.Path, a => a.Updatekey, a => a.Exif);
        }

        public static ObservableCollection<PhotoItem> get_albumdetail_list(string uuid, string aid)
        {
            return load<PhotoItem>(uuid, "albumdetail", " AND Key1=@aid", new Dictionary<string, object> { { "@aid", aid } }, "rowid");
        }

        public static void del_albumdetail_list(string uuid, int updateKey, string aid)
        {
            remove(uuid, "albumdetail", " AND UpdateKey<>@key AND Key1=@aid", new Dictionary<string, object> { { "@key", updateKey }, { "@aid", aid } });
        }

        // photos and videos: Key1 = path, Sort = EXIF time

        public static void update_photo_list(string uuid, ObservableCollection<PhotoItem> list, bool isFavorite = false)
        {
            store(uuid, "photo", list, p => p.Path, p => "", p => p.Path, p => p.UpdateKey, p => p.Exif);
        }

        /// <summary>
        /// count photos from offset, newest EXIF time first.
        /// </summary>
        public static ObservableCollection<PhotoItem> get_photo_list_with_index(string uuid, bool isFavorite, int count, int offset)
        {
            return load<PhotoItem>(uuid, "photo", "", null, "Sort DESC", count, offset);
        }

        public static void del_photo_list(string uuid, int updateKey, bool isFavorite)
        {
            remove(uuid, "photo", " AND UpdateKey<>@key", new Dictionary<string, object> { { "@key", updateKey } });
        }

        public static void update_video_list(string uuid, ObservableCollection<VideoItem> list)
        {
            store(uuid, "video", list, v => v.Path, v => "", v => v.Path, v => v.UpdateKey, v => v.Exif);
        }

        public static ObservableCollection<VideoItem> get_video_list(string uuid)
        {
            return load<VideoItem>(uuid, "video", "", null, "Sort DESC");
        }

        public static void del_video_list(string uuid, int updateKey)
        {
            remove(uuid, "video", " AND UpdateKey<>@key", new Dictionary<string, object> { { "@key", updateKey } });
        }

        /// <summary>
        /// Removes one album (by name) or one photo (by path).
        /// </summary>
        public static void del_memory_db(string uuid, string kind, string name)
        {
            remove(uuid, kind, " AND Name=@name", new Dictionary<string, object> { { "@name", name ?? "" } });
        }

        // operations waiting for the box: Key1 = type ("delete", "download"), Key2 = their paths

        public static void update_op_list(string uuid, ObservableCollection<OPItem> list, string type)
        {
            store(uuid, "op", list, o => type, o => o.Path1 + "|" + o.Path2 + "|" + o.Local, o => o.Path1, o => 0, o => 0);
        }

        /// <summary>
        /// The operations of one type in the order stored (MemoryDelMgr reads "delete").
        /// </summary>
        public static ObservableCollection<OPItem> get_op_list(string uuid, string type)
        {
            return load<OPItem>(uuid, "op", " AND Key1=@type", new Dictionary<string, object> { { "@type", type } }, "rowid");
        }

        public static void del_op_list(string uuid, string path1, string path2, string local, string type)
        {
            remove(uuid, "op", " AND Key1=@type AND Key2=@paths", new Dictionary<string, object> { { "@type", type }, { "@paths", path1 + "|" + path2 + "|" + local } });
        }

        /// <summary>
        /// The common setting "duplicatedphoto": "1" shows duplicated photos.
        /// </summary>
        public static bool getShowDuplicatedPhoto()
        {
            return SettingMgrDB.get_common_setting_fromDB("duplicatedphoto") == "1";
        }
    }
}
