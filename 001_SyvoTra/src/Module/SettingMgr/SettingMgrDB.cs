using System;
using System.Data;
using System.Data.SQLite;
using System.IO;
using SyvoTra.Module.DataBase;

namespace SyvoTra.Module.SettingMgr
{
    /// <summary>
    /// Settings kept per box (by its uuid) in the "devsettings" table, and the common settings of
    /// the program in the "settings" table, both in the common database file.
    /// </summary>
    public class SettingMgrDB
    {
        /// <summary>
        /// Returns "" when the file, the table or the row is absent.
        /// </summary>
        public static string get_setting_fromDB(string uuid, string key)
        {
            string dbpath = DBHelper.Instance.getCommonDBPath();
            if (!File.Exists(dbpath))
                return "";
            if (!DBHelper.Instance.isTableExists(dbpath, "devsettings"))
                return "";

            using (SQLiteConnection conn = DBHelper.Instance.openSqliteDB(dbpath))
            {
                SQLiteCommand cmd = new SQLiteCommand("SELECT value FROM devsettings WHERE uuid=@uuid AND key=@key", conn);
                cmd.Parameters.AddWithValue("@uuid", uuid ?? "");
                cmd.Parameters.AddWithValue("@key", key ?? "");
                object value = cmd.ExecuteScalar();
                return (value == null || value is DBNull) ? "" : value.ToString();
            }
        }

        public static void set_setting_toDB(string uuid, string key, string value)
        {
            string dbpath = DBHelper.Instance.getCommonDBPath();
            if (!File.Exists(dbpath))
                DBHelper.Instance.createSqliteDB(dbpath);
            if (!DBHelper.Instance.isTableExists(dbpath, "devsettings"))
                DBHelper.Instance.createSqliteTable(dbpath, DBHelper.CREATE_DEVSETTING_TABLE);

            SQLiteCommand cmd = new SQLiteCommand("INSERT OR REPLACE INTO devsettings (uuid,key,value) VALUES (@uuid,@key,@value)");
            cmd.Parameters.AddWithValue("@uuid", uuid ?? "");
            cmd.Parameters.AddWithValue("@key", key ?? "");
            cmd.Parameters.AddWithValue("@value", value ?? "");
            DBHelper.Instance.OperationDB(dbpath, cmd);
        }

        /// <summary>
        /// Returns null when the value was never stored (see CommonDBHelper.get_value).
        /// </summary>
        public static string get_common_setting_fromDB(string key)
        {
            return CommonDBHelper.get_value(key);
        }

        public static void set_common_setting_toDB(string key, string value)
        {
            CommonDBHelper.set_value(key, value);
        }
    }
}
