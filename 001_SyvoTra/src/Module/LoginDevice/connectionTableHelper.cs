using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using CommonClass;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SyvoTra.Module.DataBase;

namespace SyvoTra.Module.LoginDevice
{
    /// <summary>
    /// Keeps the account's last connection table (its boxes and the encstr of the reply) in the
    /// common database, so sign-in can go on when the account server cannot be reached. The
    /// account password and the boxes' tokens are not stored; fillTutkInfo puts the password back.
    /// </summary>
    public class connectionTableHelper
    {
        private static connectionTableHelper _instance = null;
        private static object _lock = new object();

        public static connectionTableHelper instance
        {
            get
            {
                lock (_lock)
                {
                    if (_instance == null)
                        _instance = new connectionTableHelper();
                    return _instance;
                }
            }
        }

        private connectionTableHelper()
        {
        }

        private string prepareDB()
        {
            string dbpath = DBHelper.Instance.getCommonDBPath();
            if (!File.Exists(dbpath))
                DBHelper.Instance.createSqliteDB(dbpath);
            if (!DBHelper.Instance.isTableExists(dbpath, "conntable"))
                DBHelper.Instance.createSqliteTable(dbpath, DBHelper.CREATE_CONNTABLE_TABLE);
            if (!DBHelper.Instance.isTableExists(dbpath, "connencstr"))
                DBHelper.Instance.createSqliteTable(dbpath, DBHelper.CREATE_CONNENCSTR_TABLE);
            return dbpath;
        }

        public void deleteConnectionItemsFromDB(string email)
        {
            string dbpath = prepareDB();
            SQLiteCommand cmd = new SQLiteCommand("DELETE FROM conntable WHERE Email=@email");
            cmd.Parameters.AddWithValue("@email", (email ?? "").ToLower());
            DBHelper.Instance.OperationDB(dbpath, cmd);
        }

        public void saveConnectionItemToDB(string email, List<FCInfo> items)
        {
            if (items == null)
                return;
            string dbpath = prepareDB();
            int index = 0;
            foreach (FCInfo info in items)
            {
                JObject item = JObject.FromObject(info);
                item.Remove("password");
                item.Remove("zendafenToken");
                item.Remove("authToken");
                ((JObject)item["tutk"]).Remove("password");
                SQLiteCommand cmd = new SQLiteCommand("INSERT OR REPLACE INTO conntable (Email,Idx,Item) VALUES (@email,@idx,@item)");
                cmd.Parameters.AddWithValue("@email", (email ?? "").ToLower());
                cmd.Parameters.AddWithValue("@idx", index++);
                cmd.Parameters.AddWithValue("@item", item.ToString(Formatting.None));
                DBHelper.Instance.OperationDB(dbpath, cmd);
            }
        }

        /// <summary>
        /// The boxes in the order they were saved; an empty list when none are stored.
        /// </summary>
        public List<FCInfo> getConnectionItemsFromDB(string email)
        {
            List<FCInfo> items = new List<FCInfo>();
            string dbpath = DBHelper.Instance.getCommonDBPath();
            if (!DBHelper.Instance.isTableExists(dbpath, "conntable"))
                return items;
            using (SQLiteConnection conn = DBHelper.Instance.openSqliteDB(dbpath))
            {
                SQLiteCommand cmd = new SQLiteCommand("SELECT Item FROM conntable WHERE Email=@email ORDER BY Idx", conn);
                cmd.Parameters.AddWithValue("@email", (email ?? "").ToLower());
                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        items.Add(JsonConvert.DeserializeObject<FCInfo>(reader.GetString(0)));
                    }
                }
            }
            return items;
        }

        /// <summary>
        /// Gives a box read from the cache the password the user signed in with, for the box and
        /// for its tunnel (as FCInfo.getInfoFromObject does).
        /// </summary>
        public void fillTutkInfo(FCInfo info, string password)
        {
            info.password = password;
            info.tutk.username = info.username;
            info.tutk.password = password;
        }

        public void saveEncStringToDB(string email, string encstr)
        {
            string dbpath = prepareDB();
            SQLiteCommand cmd = new SQLiteCommand("INSERT OR REPLACE INTO connencstr (Email,EncStr) VALUES (@email,@encstr)");
            cmd.Parameters.AddWithValue("@email", (email ?? "").ToLower());
            cmd.Parameters.AddWithValue("@encstr", encstr ?? "");
            DBHelper.Instance.OperationDB(dbpath, cmd);
        }

        /// <summary>
        /// Returns "" when nothing is stored for this e-mail.
        /// </summary>
        public string getEncStringFromDB(string email)
        {
            string dbpath = DBHelper.Instance.getCommonDBPath();
            if (!DBHelper.Instance.isTableExists(dbpath, "connencstr"))
                return "";
            using (SQLiteConnection conn = DBHelper.Instance.openSqliteDB(dbpath))
            {
                SQLiteCommand cmd = new SQLiteCommand("SELECT EncStr FROM connencstr WHERE Email=@email", conn);
                cmd.Parameters.AddWithValue("@email", (email ?? "").ToLower());
                object value = cmd.ExecuteScalar();
                return (value == null || value is DBNull) ? "" : value.ToString();
            }
        }
    }
}
