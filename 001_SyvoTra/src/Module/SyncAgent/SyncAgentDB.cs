/*
 * Stores sync-agent state in local SQLite files reached through DBHelper: the sync folder setting
 * in a common database, and per-account, per-device cursors, selected folders and device names in
 * a sync-agent database. It also carries data over from older "gen1" databases. Each method
 * resolves its own file path, then checks that the file and table exist. Writers create what is
 * missing; readers return a sentinel such as "", null or "-1". The per-account methods lowercase
 * the email and cut the uuid to its first 8 characters, so a row written by one method is found by
 * another only when both apply that same normalisation.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Data.SqlClient;
using System.Linq;
using SyvoTra.Model.baseModel;
using SyvoTra.Module.DataBase;


namespace SyvoTra.Module.SyncAgent
{
    /// <summary>
    /// Holds no fields and every member is static, so no call depends on an earlier one; readers
    /// called before any writer just return their sentinel.
    /// </summary>
    public class SyncAgentDB
    {
        /// <summary>
        /// Returns "" when the file, the settings table or the row is missing, and
        /// set_local_syncfolder stores null as "", so callers cannot tell an unset folder from an
        /// empty one.
        /// </summary>
        public static string get_local_syncfolder()
        {
            string db_filepath = DBHelper.Instance.getCommonDBPath();
            if (false == System.IO.File.Exists(db_filepath))
                return "";
            if (false == DBHelper.Instance.isTableExists(db_filepath, "settings"))
                return "";
            string query = string.Format("SELECT * FROM {0} WHERE {1}=\"{2}\"", "settings", "key", "syncfolder");
            DataTable dt = DBHelper.Instance.GetDataTable(db_filepath, query);

            if (null != dt && dt.Rows.Count > 0)
            {
                // If several rows matched, only the first one's value column is used.
                return dt.Rows[0]["value"].ToString();
            }
            return "";
        }

        /// <summary>
        /// Unlike get_local_syncfolder, this returns null rather than "" when anything is missing,
        /// and lowercases the stored location, e.g. "D:\Sync" comes back as "d:\sync".
        /// </summary>
        public static string get_local_syncfolder_gen1()
        {
            string db_filepath = DBHelper.Instance.getGen1SettingDBPath();
            if (false == System.IO.File.Exists(db_filepath))
                return null;
            if (false == DBHelper.Instance.isTableExists(db_filepath, "local_setting"))
                return null;
            string query = string.Format("SELECT * FROM {0} WHERE {1}=\"{2}\"", "local_setting", "param_name", "location");
            DataTable dt = DBHelper.Instance.GetDataTable(db_filepath, query);

            if (null != dt && dt.Rows.Count > 0)
            {
                return dt.Rows[0]["param_value"].ToString().ToLower();
            }
            return null;
        }

        /// <summary>
        /// Creates the database file and the settings table on first use, so it can run before any
        /// reader. Whether INSERT OR REPLACE overwrites an earlier syncfolder row depends on the
        /// key that CREATE_SETTING_TABLE defines.
        /// </summary>
        public static void set_local_syncfolder(string sync_folder)
        {
            string db_filepath = DBHelper.Instance.getCommonDBPath();
            if (false == System.IO.File.Exists(db_filepath))
                DBHelper.Instance.createSqliteDB(db_filepath);
            if (false == DBHelper.Instance.isTableExists(db_filepath, "settings"))
                DBHelper.Instance.createSqliteTable(db_filepath, DBHelper.CREATE_SETTING_TABLE);
            // The folder path is bound as a parameter, so quotes or backslashes in it do not
            // change the statement; only the fixed key is written into the SQL text.
            SQLiteCommand insertSQL = new SQLiteCommand(String.Format("INSERT OR REPLACE INTO {0} ({1},{2}) VALUES (\"{3}\",@value)", "settings", "key", "value", "syncfolder"));
            insertSQL.Parameters.AddWithValue("@value", sync_folder ?? "");
            DBHelper.Instance.OperationDB(db_filepath, insertSQL);
        }

        /// <summary>
        /// Returns false only for an empty email or path, a missing local_path directory, or a
        /// missing gen1 database or folder table. Otherwise it returns true even if every row was
        /// skipped or failed, so true means "scanned", not "moved".
        /// </summary>
        public static bool move_gen1_folder(string email, string local_path)
        {
            if (null == email || null == local_path || "" == email || "" == local_path)
                return false;
            if (false == ZetaLongPaths.ZlpIOHelper.DirectoryExists(local_path))
                return false;
            string db_filepath = DBHelper.Instance.getGen1DevFolderDBPath();
            if (false == System.IO.File.Exists(db_filepath))
                return false;
            if (false == DBHelper.Instance.isTableExists(db_filepath, "folder"))
            {
                return false;
            }

            string query = string.Format("SELECT * FROM {0}", "folder");
            DataTable dt = DBHelper.Instance.GetDataTable(db_filepath, query);

            if(null != dt)
            {
                if(dt.Rows.Count > 0)
                {
                    for(int i = 0; i < dt.Rows.Count; i++)
                    {
                        try
                        {
                            string sub_folder = dt.Rows[i]["local_path"].ToString().Replace("/", "\\");
                            Console.WriteLine(" find gen1 local device path = " + sub_folder);

                            // The per-user folder is created before the source is checked, so it
                            // can exist afterwards even when no row's source was found.
                            string dest_user_path = local_path + "\\" + email;
                            if (false == ZetaLongPaths.ZlpIOHelper.DirectoryExists(dest_user_path))
                                ZetaLongPaths.ZlpIOHelper.CreateDirectory(dest_user_path);

                            string src_path = local_path + sub_folder;
                            if (false == ZetaLongPaths.ZlpIOHelper.DirectoryExists(src_path))
                            {
                                Console.WriteLine("can not find gen1 sync folder " + src_path);
                                continue;
                            }

                            // Re-checked because CreateDirectory above may not have produced the
                            // folder; without it the move below would target a missing parent.
                            if (false == ZetaLongPaths.ZlpIOHelper.DirectoryExists(dest_user_path))
                            {
                                Console.WriteLine("can not move gen1 sync folder to gen2 , " + dest_user_path + " can not be created");
                                continue;
                            }

                            string dest_path = dest_user_path + sub_folder;
                            // An existing destination is never merged or overwritten; that row is
                            // left in place.
                            if (true == ZetaLongPaths.ZlpIOHelper.DirectoryExists(dest_path))
                            {
                                Console.WriteLine("can not move gen1 sync folder to gen2 , " + dest_path + " exists");
                                continue;
                            }

                            // move folder
                            ZetaLongPaths.ZlpIOHelper.MoveDirectory(src_path, dest_path);
                        }
                        catch
                        {
                            // Any exception, for example from the move, skips only this row;
                            // remaining rows are still processed.
                            continue;
                        }
                    }
                }
                // A null table and a table with rows both reach a true result.
                return true;
            }

            return true;
        }

        /// <summary>
        /// Copies gen1 folder selections into the selectsync table through set_select_sync. That
        /// method does the lowercasing, so the email is passed here as given. Rows that fail or
        /// resolve to an empty folder are skipped silently.
        /// </summary>
        public static void move_gen1_select_folder_db(string email)
        {
            if (null == email || "" == email)
                return;

            string db_filepath = DBHelper.Instance.getGen1SelectFolderDBPath();
            if (false == System.IO.File.Exists(db_filepath))
                return;
            if (false == DBHelper.Instance.isTableExists(db_filepath, "select_folder"))
            {
                return;
            }

            string query = string.Format("SELECT * FROM {0}", "select_folder");
            DataTable dt = DBHelper.Instance.GetDataTable(db_filepath, query);

            if (null != dt)
            {
                if (dt.Rows.Count > 0)
                {
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        try
                        {
                            // Truncated to 8 characters here as well, matching the uuid key used
                            // by the other selectsync methods.
                            string server_uuid = dt.Rows[i]["server_uid"].ToString();
                            if (server_uuid.Length > 8)
                                server_uuid = server_uuid.Substring(0, 8);

                            string sub_folder = dt.Rows[i]["server_path"].ToString();

                            // Paths starting exactly with "/shared/" are kept whole. Any other
                            // path keeps only the part after its "/home_..." segment.
                            if (0 != sub_folder.IndexOf("/shared/"))
                            {
                                // Example: "/x/home_abc/docs/a" gives group 1 "/docs/a", stored as
                                // "\docs\a". Because ".+" needs at least one character before
                                // "/home_", a path such as "/home_abc/docs" does not match and is
                                // skipped.
                                System.Text.RegularExpressions.Regex _reg = new System.Text.RegularExpressions.Regex(@".+\/home_.+?(\/.+)");
                                var _m = _reg.Match(sub_folder);
                                if (_m.Success)
                                    sub_folder = _m.Groups[1].Value;
                                else
                                    sub_folder = "";
                            }

                            if (sub_folder == "")
                                continue;
                            SyncAgentDB.set_select_sync(email, server_uuid, sub_folder.Replace("/", "\\"));
                            Console.WriteLine("add gen1 select folder = " + sub_folder + " , uuid = " + server_uuid + " , email = " + email);
                        }
                        catch
                        {
                            continue;
                        }
                    }
                }
            }
        }

        public static void set_sync_cursor(string email, string uuid, string cursor)
        {
            string db_filepath = DBHelper.Instance.getSyncAgentDBPath();
            if (false == System.IO.File.Exists(db_filepath))
                DBHelper.Instance.createSqliteDB(db_filepath);
            if (false == DBHelper.Instance.isTableExists(db_filepath, "syncagent"))
                DBHelper.Instance.createSqliteTable(db_filepath, DBHelper.CREATE_SYNCAGENT_TABLE);
            email = email.ToLower();

            if (uuid.Length > 8)
                uuid = uuid.Substring(0, 8);

            SQLiteCommand insertSQL = new SQLiteCommand(String.Format("INSERT OR REPLACE INTO {0} (id,{1},{2},{3}) VALUES (@id,@email,@uuid,@cursor)", "syncagent", "Email", "Uuid", "Cursor"));
            insertSQL.Parameters.AddWithValue("@id", email + uuid);
            insertSQL.Parameters.AddWithValue("@email", email);
            insertSQL.Parameters.AddWithValue("@uuid", uuid);
            insertSQL.Parameters.AddWithValue("@cursor", cursor ?? "");
            DBHelper.Instance.OperationDB(db_filepath, insertSQL);
        }

        /// <summary>
        /// "-1" is the sentinel for "no cursor", returned when the file, the table or the row is
        /// missing. The uuid is truncated before the file check, so a null uuid throws even when no
        /// database exists.
        /// </summary>
        public static string get_sync_cursor(string email, string uuid)
        {
            string db_filepath = DBHelper.Instance.getSyncAgentDBPath();
            if (uuid.Length > 8)
                uuid = uuid.Substring(0, 8);
            if (false == System.IO.File.Exists(db_filepath))
                return "-1";
            if (false == DBHelper.Instance.isTableExists(db_filepath, "syncagent"))
                return "-1";
            email = email.ToLower();

            // Embedded double quotes are doubled so each value stays inside its quoted token.
            string query = string.Format("SELECT * FROM {0} WHERE {1}=\"{2}\" AND {3}=\"{4}\"", "syncagent", "Email", email.Replace("\"", "\"\""), "Uuid", uuid.Replace("\"", "\"\""));
            DataTable dt = DBHelper.Instance.GetDataTable(db_filepath, query);

            if (null != dt && dt.Rows.Count > 0)
            {
                return dt.Rows[0]["Cursor"].ToString();
            }
            return "-1";

        }

        /// <summary>
        /// Under the older primary key (Email, Uuid) that get_old_selectsync_schema looks for, a
        /// second folder for the same email and uuid would replace the first. Storing several
        /// folders per pair depends on the current CREATE_SELSYNC_TABLE key.
        /// </summary>
        public static void set_select_sync(string email, string uuid, string folder)
        {
            string db_filepath = DBHelper.Instance.getSyncAgentDBPath();
            if (false == System.IO.File.Exists(db_filepath))
                DBHelper.Instance.createSqliteDB(db_filepath);
            if (false == DBHelper.Instance.isTableExists(db_filepath, "selectsync"))
                DBHelper.Instance.createSqliteTable(db_filepath, DBHelper.CREATE_SELSYNC_TABLE);
            email = email.ToLower();

            // resolve multi life cycle uuid
            if (uuid.Length > 8)
                uuid = uuid.Substring(0, 8);

            SQLiteCommand insertSQL = new SQLiteCommand(String.Format("INSERT OR REPLACE INTO {0} ({1},{2},{3}) VALUES (@email,@uuid,@folder)", "selectsync", "Email", "Uuid", "Folder"));
            insertSQL.Parameters.AddWithValue("@email", email);
            insertSQL.Parameters.AddWithValue("@uuid", uuid);
            insertSQL.Parameters.AddWithValue("@folder", folder ?? "");
            DBHelper.Instance.OperationDB(db_filepath, insertSQL);
        }

        /// <summary>
        /// Creates the database file if needed but not the table. It returns null when the table is
        /// absent and an empty list when no rows match, so callers must handle both.
        /// </summary>
        public static List<string> get_select_sync(string email, string uuid)
        {
            string db_filepath = DBHelper.Instance.getSyncAgentDBPath();
            if (false == System.IO.File.Exists(db_filepath))
                DBHelper.Instance.createSqliteDB(db_filepath);
            if (false == DBHelper.Instance.isTableExists(db_filepath, "selectsync"))
            {
                return null;
            }
            email = email.ToLower();

            if (uuid.Length > 8)
                uuid = uuid.Substring(0, 8);

            string query = string.Format("SELECT * FROM {0} WHERE {1}=\"{2}\" AND {3}=\"{4}\"", "selectsync", "Email", email.Replace("\"", "\"\""), "Uuid", uuid.Replace("\"", "\"\""));
            DataTable dt = DBHelper.Instance.GetDataTable(db_filepath, query);
            List<string> result = new List<string>();
            if (null != dt)
            {
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    result.Add(dt.Rows[i]["Folder"].ToString());
                }
            }
            return result;
        }

        /// <summary>
        /// Same lookup as get_select_sync, but each row is mapped to a syncFolderItem by
        /// DBHelper.getItems instead of returning only the folder text.
        /// </summary>
        public static List<SyvoTra.Model.baseModel.syncFolderItem> get_multi_select_sync(string email, string uuid)
        {
            string db_filepath = DBHelper.Instance.getSyncAgentDBPath();
            if (false == System.IO.File.Exists(db_filepath))
                DBHelper.Instance.createSqliteDB(db_filepath);
            if (false == DBHelper.Instance.isTableExists(db_filepath, "selectsync"))
            {
                return null;
            }

            email = email.ToLower();
            if (uuid.Length > 8)
                uuid = uuid.Substring(0, 8);

            string query = string.Format("SELECT * FROM {0} WHERE {1}=\"{2}\" AND {3}=\"{4}\"", "selectsync", "Email", email.Replace("\"", "\"\""), "Uuid", uuid.Replace("\"", "\"\""));
            SQLiteConnection conn = DBHelper.Instance.openSqliteDB(db_filepath);
            return DBHelper.Instance.getItems<syncFolderItem>(conn, query).ToList();
        }

        /// <summary>
        /// Detects the older selectsync schema and rebuilds the table under the current definition.
        /// The return value reports detection, not whether the rebuild succeeded, because errors
        /// during the rebuild are swallowed.
        /// </summary>
        public static bool get_old_selectsync_schema()
        {
            string db_filepath = DBHelper.Instance.getSyncAgentDBPath();
            if (false == System.IO.File.Exists(db_filepath))
                DBHelper.Instance.createSqliteDB(db_filepath);

            if (false == DBHelper.Instance.isTableExists(db_filepath, "selectsync"))
                DBHelper.Instance.createSqliteTable(db_filepath, DBHelper.CREATE_SELSYNC_TABLE);

            SQLiteConnection conn = DBHelper.Instance.openSqliteDB(db_filepath);

            // Each row of the "Tables" schema describes one table; its columns are scanned for the
            // table name and its definition text.
            DataTable dt = conn.GetSchema("Tables");

            bool is_drop_unique = false;

            foreach (DataRow row in dt.Rows)
            {
                bool is_contain_selectsync_table = false;
                foreach (DataColumn col in dt.Columns)
                {
                    if (row[col].ToString() == "selectsync")
                        is_contain_selectsync_table = true;
                    // The flag is set while columns are walked in order, so TABLE_DEFINITION is
                    // only examined if the column holding "selectsync" comes before it. The
                    // substring must match exactly, including case and the spaces around the
                    // comma.
                    if (is_contain_selectsync_table && col.ColumnName == "TABLE_DEFINITION" && row[col].ToString().IndexOf("primary key (Email , Uuid)") >= 0)
                    {
                        is_drop_unique = true;
                    }
                }
            }

            // Closed before the rebuild, which goes through DBHelper by file path rather than
            // through this connection.
            if (conn.State == System.Data.ConnectionState.Open)
                conn.Close();
            // exist , drop it
            if (is_drop_unique)
            {
                try
                {
                    // a quick move of  table
                    DBHelper.Instance.createSqliteTable(db_filepath, "ALTER TABLE selectsync RENAME TO selectsync_drop");
                    DBHelper.Instance.createSqliteTable(db_filepath, DBHelper.CREATE_SELSYNC_TABLE);
                    // Copies only Email, Uuid and Folder. Rows that clash under the new table's
                    // constraints collapse into one because of INSERT OR REPLACE.
                    string query_sql_table = string.Format("INSERT OR REPLACE INTO {0} ({1} , {2} , {3}) SELECT {4} , {5} , {6} FROM {7}_drop", "selectsync", "Email", "Uuid", "Folder", "Email", "Uuid", "Folder", "selectsync");
                    DBHelper.Instance.createSqliteTable(db_filepath, query_sql_table);
                    DBHelper.Instance.createSqliteTable(db_filepath, "DROP TABLE selectsync_drop");
                }
                catch
                {
                }
            }

            return is_drop_unique;
        }

        /// <summary>
        /// Does nothing for a null or empty list. The email and uuid are neither lowercased nor
        /// truncated here, so items must already be normalised or get_select_sync will not find
        /// them.
        /// </summary>
        public static void set_multi_select_sync(List<syncFolderItem> items)
        {
            if (null == items || items.Count == 0)
                return;

            string db_filepath = DBHelper.Instance.getSyncAgentDBPath();
            if (false == System.IO.File.Exists(db_filepath))
                DBHelper.Instance.createSqliteDB(db_filepath);

            if (false == DBHelper.Instance.isTableExists(db_filepath, "selectsync"))
                DBHelper.Instance.createSqliteTable(db_filepath, DBHelper.CREATE_SELSYNC_TABLE);

            SQLiteConnection conn = DBHelper.Instance.openSqliteDB(db_filepath);
            // Has no column list, so values bind by position and assume selectsync has exactly the
            // columns Email, Uuid and Folder, in that order. The named parameters are filled per
            // item by addItems.
            string insertString = string.Format("INSERT OR REPLACE INTO {0} VALUES (@{1},@{2},@{3})",
                "selectsync", "Email", "Uuid", "Folder");
            DBHelper.Instance.addItems<syncFolderItem>(conn, insertString, items);

            if (conn.State == ConnectionState.Open)
                conn.Close();
        }

        /// <summary>
        /// Removes every folder for the email and uuid pair. On a fresh install it creates an empty
        /// database file and then returns, because the table is absent.
        /// </summary>
        public static void delete_select_sync(string email, string uuid)
        {
            string db_filepath = DBHelper.Instance.getSyncAgentDBPath();
            if (false == System.IO.File.Exists(db_filepath))
                DBHelper.Instance.createSqliteDB(db_filepath);
            if (false == DBHelper.Instance.isTableExists(db_filepath, "selectsync"))
            {
                return;
            }
            email = email.ToLower();

            if (uuid.Length > 8)
                uuid = uuid.Substring(0, 8);

            SQLiteCommand insertSQL = new SQLiteCommand(String.Format("DELETE FROM {0} WHERE {1}=@email AND {2}=@uuid", "selectsync", "Email", "Uuid"));
            insertSQL.Parameters.AddWithValue("@email", email);
            insertSQL.Parameters.AddWithValue("@uuid", uuid);
            DBHelper.Instance.OperationDB(db_filepath, insertSQL);
        }

        /// <summary>
        /// Removes one exact folder. A null folder matches rows stored as "", which is how
        /// set_select_sync saves a null folder.
        /// </summary>
        public static void delete_select_sync_folder(string email, string uuid, string folder)
        {
            string db_filepath = DBHelper.Instance.getSyncAgentDBPath();
            if (false == System.IO.File.Exists(db_filepath))
                DBHelper.Instance.createSqliteDB(db_filepath);
            if (false == DBHelper.Instance.isTableExists(db_filepath, "selectsync"))
            {
                return;
            }
            email = email.ToLower();

            if (uuid.Length > 8)
                uuid = uuid.Substring(0, 8);

            SQLiteCommand insertSQL = new SQLiteCommand(String.Format("DELETE FROM {0} WHERE {1}=@email AND {2}=@uuid AND {3}=@folder",
                "selectsync", "Email", "Uuid", "Folder"));
            insertSQL.Parameters.AddWithValue("@email", email);
            insertSQL.Parameters.AddWithValue("@uuid", uuid);
            insertSQL.Parameters.AddWithValue("@folder", folder ?? "");
            DBHelper.Instance.OperationDB(db_filepath, insertSQL);
        }

        /// <summary>
        /// Creates the devname table on first use; a null device name is stored as "". Replacement
        /// of an earlier name depends on the key in CREATE_DEVNAME_TABLE.
        /// </summary>
        public static void set_devname(string email, string uuid, string devname)
        {
            string db_filepath = DBHelper.Instance.getSyncAgentDBPath();
            if (false == System.IO.File.Exists(db_filepath))
                DBHelper.Instance.createSqliteDB(db_filepath);
            if (false == DBHelper.Instance.isTableExists(db_filepath, "devname"))
                DBHelper.Instance.createSqliteTable(db_filepath, DBHelper.CREATE_DEVNAME_TABLE);
            email = email.ToLower();
            // resolve multi life cycle uuid
            if (uuid.Length > 8)
                uuid = uuid.Substring(0, 8);

            SQLiteCommand insertSQL = new SQLiteCommand(String.Format("INSERT OR REPLACE INTO {0} ({1},{2},{3}) VALUES (@email,@uuid,@devname)", "devname", "Email", "Uuid", "LocalDevName"));
            insertSQL.Parameters.AddWithValue("@email", email);
            insertSQL.Parameters.AddWithValue("@uuid", uuid);
            insertSQL.Parameters.AddWithValue("@devname", devname ?? "");
            DBHelper.Instance.OperationDB(db_filepath, insertSQL);
        }
        /// <summary>
        /// Returns null when the file, the table or the row is missing, unlike get_sync_cursor,
        /// which returns "-1". Unlike the selectsync readers, it never creates the database file.
        /// </summary>
        public static string get_devname(string email, string uuid)
        {
            string db_filepath = DBHelper.Instance.getSyncAgentDBPath();
            if (false == System.IO.File.Exists(db_filepath))
                return null;
            if (false == DBHelper.Instance.isTableExists(db_filepath, "devname"))
            {
                return null;
            }
            email = email.ToLower();

            if (uuid.Length > 8)
                uuid = uuid.Substring(0, 8);

            string query = string.Format("SELECT * FROM {0} WHERE {1}=\"{2}\" AND {3}=\"{4}\"", "devname", "Email", email.Replace("\"", "\"\""), "Uuid", uuid.Replace("\"", "\"\""));
            DataTable dt = DBHelper.Instance.GetDataTable(db_filepath, query);
            if (null != dt && dt.Rows.Count > 0)
            {
                return dt.Rows[0]["LocalDevName"].ToString();
            }
            return null;
        }
    }
}
