/*
 * Reads and writes string settings as key/value rows in the settings table of the common SQLite
 * database whose path DBHelper supplies. Reads create nothing and return null when the file, the
 * table or the row is missing. Writes first create the file and the table when needed.
 */
using System;
using System.Data;
using System.IO;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using SyvoTra.Module.DataBase;
namespace SyvoTra.Module.DataBase
{
    public class CommonDBHelper
    {
        public static string get_value(string key)
        {
            string dbFileName = DBHelper.Instance.getCommonDBPath();
            if (!File.Exists(dbFileName))
            {
                return (null);
            }
            if (!DBHelper.Instance.isTableExists(dbFileName, "settings"))
            {
                return (null);
            }
            // Quotes in the key are doubled for the SQL literal, so O'Brien becomes 'O''Brien'. A
            // null key is looked up as an empty string.
            string cmd = string.Format("SELECT * FROM {0} WHERE {1}='{2}'",
                "settings",
                "key",
                (key ?? "").Replace("'", "''"));
            DataTable dt = DBHelper.Instance.GetDataTable(dbFileName, cmd);
            if ((dt != null) && (dt.Rows.Count > 0))
            {
                return (dt.Rows[0]["value"].ToString());
            }
            return (null);
        }
        public static void set_value(string key, string value)
        {
            string dbFileName = DBHelper.Instance.getCommonDBPath();
            if (!File.Exists(dbFileName))
            {
                DBHelper.Instance.createSqliteDB(dbFileName);
            }
            if (!DBHelper.Instance.isTableExists(dbFileName, "settings"))
            {
                DBHelper.Instance.createSqliteTable(dbFileName, DBHelper.CREATE_SETTING_TABLE);
            }
            // INSERT OR REPLACE overwrites an existing row only when the insert hits a uniqueness
            // constraint. A null key or value is stored as an empty string, so get_value then
            // returns "" rather than null.
            System.Data.SQLite.SQLiteCommand cmd = new System.Data.SQLite.SQLiteCommand(String.Format("INSERT OR REPLACE INTO {0} ({1},{2}) VALUES (@key,@value)",
                "settings", "key","value"));
            cmd.Parameters.AddWithValue("@key", key ?? "");
            cmd.Parameters.AddWithValue("@value", value ?? "");
            DBHelper.Instance.OperationDB(dbFileName, cmd);
        }
    }
}
