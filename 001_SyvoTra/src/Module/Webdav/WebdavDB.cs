using System;
using System.Data;
using System.Data.SQLite;
using System.IO;
using SyvoTra.Module.DataBase;

namespace SyvoTra.Module.Webdav
{
    /// <summary>
    /// The WebDAV drives of each account's boxes (drive letter, port, mounted or not) in the
    /// "webdav" table of the common database, and the boxes whose drives the last sign-in knew.
    /// </summary>
    public class WebdavDB
    {
        private static string prepareDB()
        {
            string dbpath = DBHelper.Instance.getCommonDBPath();
            if (!File.Exists(dbpath))
                DBHelper.Instance.createSqliteDB(dbpath);
            if (!DBHelper.Instance.isTableExists(dbpath, "webdav"))
                DBHelper.Instance.createSqliteTable(dbpath, DBHelper.CREATE_WEBDAV_TABLE);
            return dbpath;
        }

        public static void set_webdav_data(string email, string uuid, string drive, string port, bool mount)
        {
            string dbpath = prepareDB();
            SQLiteCommand cmd = new SQLiteCommand("INSERT OR REPLACE INTO webdav (Email,Uuid,Drive,Port,Mount) VALUES (@email,@uuid,@drive,@port,@mount)");
            cmd.Parameters.AddWithValue("@email", (email ?? "").ToLower());
            cmd.Parameters.AddWithValue("@uuid", uuid ?? "");
            cmd.Parameters.AddWithValue("@drive", drive ?? "");
            cmd.Parameters.AddWithValue("@port", port ?? "");
            cmd.Parameters.AddWithValue("@mount", mount ? 1 : 0);
            DBHelper.Instance.OperationDB(dbpath, cmd);
        }

        /// <summary>
        /// The rows of an account: columns Uuid, Drive, Port, Mount (1 or 0).
        /// </summary>
        public static DataTable get_webdav_data(string email)
        {
            string dbpath = prepareDB();
            using (SQLiteConnection conn = DBHelper.Instance.openSqliteDB(dbpath))
            {
                SQLiteCommand cmd = new SQLiteCommand("SELECT Uuid,Drive,Port,Mount FROM webdav WHERE Email=@email", conn);
                cmd.Parameters.AddWithValue("@email", (email ?? "").ToLower());
                DataTable dt = new DataTable();
                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    dt.Load(reader);
                }
                return dt;
            }
        }

        /// <summary>
        /// The boxes of the last sign-in, as "uuid1,uuid2," (common setting "webdavport").
        /// </summary>
        public static void set_webdav_port_data(string data)
        {
            CommonDBHelper.set_value("webdavport", data);
        }

        public static string get_webdav_port_data()
        {
            return CommonDBHelper.get_value("webdavport") ?? "";
        }
    }
}
