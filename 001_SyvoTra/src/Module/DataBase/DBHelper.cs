using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace SyvoTra.Module.DataBase
{
    /// <summary>
    /// The local SQLite files of the program: where they are, and the plain operations the
    /// database classes of the modules run on them.
    /// </summary>
    public class DBHelper
    {
        private static DBHelper _instance = null;
        private static object _lock = new object();

        public static DBHelper Instance
        {
            get
            {
                lock (_lock)
                {
                    if (_instance == null)
                    {
                        _instance = new DBHelper();
                    }
                    return _instance;
                }
            }
        }

        private DBHelper()
        {
        }

        // common database: one row per key
        public const string CREATE_SETTING_TABLE = "CREATE TABLE settings (key TEXT PRIMARY KEY, value TEXT)";
        // common database: settings of one box
        public const string CREATE_DEVSETTING_TABLE = "CREATE TABLE devsettings (uuid TEXT, key TEXT, value TEXT, primary key (uuid , key))";

        // common database: the account's last connection table
        public const string CREATE_CONNTABLE_TABLE = "CREATE TABLE conntable (Email TEXT, Idx INTEGER, Item TEXT, primary key (Email , Idx))";
        public const string CREATE_CONNENCSTR_TABLE = "CREATE TABLE connencstr (Email TEXT PRIMARY KEY, EncStr TEXT)";

        // common database: WebDAV drives of the boxes
        public const string CREATE_WEBDAV_TABLE = "CREATE TABLE webdav (Email TEXT, Uuid TEXT, Drive TEXT, Port TEXT, Mount INTEGER, primary key (Email , Uuid))";

        // sync agent database
        public const string CREATE_SYNCAGENT_TABLE = "CREATE TABLE syncagent (id TEXT PRIMARY KEY, Email TEXT, Uuid TEXT, Cursor TEXT)";
        public const string CREATE_SELSYNC_TABLE = "CREATE TABLE selectsync (Email TEXT, Uuid TEXT, Folder TEXT, primary key (Email , Uuid , Folder))";
        public const string CREATE_DEVNAME_TABLE = "CREATE TABLE devname (Email TEXT, Uuid TEXT, LocalDevName TEXT, primary key (Email , Uuid))";

        // per account databases
        public const string CREATE_MEMBER_SHARE_TABLE = "CREATE TABLE memberShare (ServerUid TEXT, Name TEXT, FullPath TEXT, SharePath TEXT, FromUserId TEXT, ToUserId TEXT, CanWrite INTEGER, primary key (ServerUid , FullPath , ToUserId))";
        public const string CREATE_PUBLIC_SHARE_TABLE = "CREATE TABLE publicShare (serverUid TEXT, dataType INTEGER, token TEXT, objPath TEXT, uuid TEXT, pwd TEXT, date INTEGER, expireDate INTEGER, isDir INTEGER, url TEXT, size INTEGER, primary key (serverUid , token))";
        public const string CREATE_METADATA_TABLE = "CREATE TABLE metadata (ServerUid TEXT, FolderPath TEXT, Name TEXT, FullPath TEXT, IsDir INTEGER, FileSize INTEGER, ModifiedTime INTEGER, Favorite INTEGER, IsShared INTEGER, canWrite INTEGER, OwnerStr TEXT, Revision TEXT, primary key (FolderPath , Name))";
        public const string CREATE_LISTCATEGORY_MANAGER_TABLE = "CREATE TABLE categoryManagerData_UUID (Type TEXT PRIMARY KEY, currentIndex INTEGER, updateKey INTEGER, lastCompletelyUpdateKey INTEGER, isLastIndex INTEGER)";
        public const string CREATE_DOWNLOADGUIITEM_TABLE = "CREATE TABLE DownloadGuiItem (ItemUID TEXT PRIMARY KEY, ServerUID TEXT, SourcePath TEXT, Name TEXT, DestinationFolder TEXT, IsDir INTEGER, FileSize INTEGER, DownloadedSize INTEGER, Revision TEXT, FileMtimeSt TEXT, Status INTEGER)";
        public const string CREATE_DOWNLOADTASKITEM_TABLE = "CREATE TABLE DownloadTaskItem (OwnerUID TEXT, ServerUID TEXT, SourcePath TEXT, DestinationPath TEXT, Revision TEXT, FileSize INTEGER, Progress INTEGER, Status INTEGER, FileMtimeSt TEXT, primary key (OwnerUID , SourcePath))";

        public const string CREATE_MEMORY_TABLE = "CREATE TABLE memory (Uuid TEXT, Kind TEXT, Key1 TEXT, Key2 TEXT, Name TEXT, UpdateKey INTEGER, Sort REAL, Item TEXT, primary key (Uuid , Kind , Key1 , Key2))";

        // The inserts of the domain writes below; every name is a column of the table above.
        private const string INSERT_METADATA = "INSERT OR REPLACE INTO metadata (ServerUid,FolderPath,Name,FullPath,IsDir,FileSize,ModifiedTime,Favorite,IsShared,canWrite,OwnerStr,Revision) VALUES (@ServerUid,@FolderPath,@Name,@FullPath,@IsDir,@FileSize,@ModifiedTime,@Favorite,@IsShared,@canWrite,@OwnerStr,@Revision)";
        private const string DELETE_METADATA = "DELETE FROM metadata WHERE FolderPath=@FolderPath AND Name=@Name";
        private const string INSERT_MEMBER_SHARE = "INSERT OR REPLACE INTO memberShare (ServerUid,Name,FullPath,SharePath,FromUserId,ToUserId,CanWrite) VALUES (@ServerUid,@Name,@FullPath,@SharePath,@FromUserId,@ToUserId,@CanWrite)";
        private const string INSERT_PUBLIC_SHARE = "INSERT OR REPLACE INTO publicShare (serverUid,dataType,token,objPath,uuid,pwd,date,expireDate,isDir,url,size) VALUES (@serverUid,@dataType,@token,@objPath,@uuid,@pwd,@date,@expireDate,@isDir,@url,@size)";
        private const string INSERT_DOWNLOADGUIITEM = "INSERT OR REPLACE INTO DownloadGuiItem (ItemUID,ServerUID,SourcePath,Name,DestinationFolder,IsDir,FileSize,DownloadedSize,Revision,FileMtimeSt,Status) VALUES (@ItemUID,@ServerUID,@SourcePath,@Name,@DestinationFolder,@IsDir,@FileSize,@DownloadedSize,@Revision,@FileMtimeSt,@Status)";
        private const string INSERT_DOWNLOADTASKITEM = "INSERT OR REPLACE INTO DownloadTaskItem (OwnerUID,ServerUID,SourcePath,DestinationPath,Revision,FileSize,Progress,Status,FileMtimeSt) VALUES (@OwnerUID,@ServerUID,@SourcePath,@DestinationPath,@Revision,@FileSize,@Progress,@Status,@FileMtimeSt)";

        // paths

        /// <summary>
        /// The folder of all local databases: the DataFolder setting when given, else SyvoTra
        /// under the user's application data.
        /// </summary>
        public string getBaseFolder()
        {
            string folder = System.Configuration.ConfigurationManager.AppSettings["DataFolder"];
            if (string.IsNullOrEmpty(folder))
            {
                folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SyvoTra");
            }
            return folder;
        }

        public string getCommonDBPath()
        {
            return Path.Combine(getBaseFolder(), "common.db");
        }

        public string getSyncAgentDBPath()
        {
            return Path.Combine(getBaseFolder(), "syncagent.db");
        }

        /// <summary>
        /// The folder of the sync agent's text state files; it holds nothing else, as
        /// SyncAgentUtil.ClearAllDB deletes it whole.
        /// </summary>
        public string getSyncAgentDBFolder()
        {
            return Path.Combine(getBaseFolder(), "syncagent");
        }

        public string getSyncAgentDB(string type, string devname, string email)
        {
            return Path.Combine(getSyncAgentDBFolder(), string.Format("{0}_{1}_{2}.txt", devname, email, type));
        }

        public string getShareDBPath(string md5)
        {
            return Path.Combine(getBaseFolder(), md5, "share.db");
        }

        public string getDownloadDBPath(string md5)
        {
            return Path.Combine(getBaseFolder(), md5, "download.db");
        }

        public string getMetadataDBPath(string md5, string uuid)
        {
            return Path.Combine(getBaseFolder(), md5, "metadata_" + uuid + ".db");
        }

        public string getListCategoryMgrDBPath(string md5)
        {
            return Path.Combine(getBaseFolder(), md5, "listcategory.db");
        }

        public string getMembersDBPath(string md5)
        {
            return Path.Combine(getBaseFolder(), md5, "members.db");
        }

        public string getMemoryDBPath(string md5)
        {
            return Path.Combine(getBaseFolder(), md5, "memory.db");
        }

        // the older client's databases, read once to carry its settings over
        public string getGen1SettingDBPath()
        {
            return Path.Combine(getBaseFolder(), "gen1", "setting.db");
        }

        public string getGen1SelectFolderDBPath()
        {
            return Path.Combine(getBaseFolder(), "gen1", "select_folder.db");
        }

        public string getGen1DevFolderDBPath()
        {
            return Path.Combine(getBaseFolder(), "gen1", "folder.db");
        }

        // files and tables

        public void createSqliteDB(string db)
        {
            string folder = Path.GetDirectoryName(db);
            if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }
            if (!File.Exists(db))
            {
                SQLiteConnection.CreateFile(db);
            }
        }

        /// <summary>
        /// Runs any statement that returns no rows; the callers use it for CREATE, ALTER, DROP and
        /// INSERT ... SELECT.
        /// </summary>
        public void createSqliteTable(string db, string sql)
        {
            using (SQLiteConnection conn = openSqliteDB(db))
            {
                using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// A missing file has no tables; it is not created here.
        /// </summary>
        public bool isTableExists(string db, string table)
        {
            if (!File.Exists(db))
            {
                return false;
            }
            using (SQLiteConnection conn = openSqliteDB(db))
            {
                using (SQLiteCommand cmd = new SQLiteCommand("SELECT count(*) FROM sqlite_master WHERE type='table' AND name=@name", conn))
                {
                    cmd.Parameters.AddWithValue("@name", table);
                    return Convert.ToInt64(cmd.ExecuteScalar()) > 0;
                }
            }
        }

        public SQLiteConnection openSqliteDB(string db)
        {
            SQLiteConnection conn = new SQLiteConnection("Data Source=" + db);
            conn.Open();
            return conn;
        }

        public DataTable GetDataTable(string db, string sql)
        {
            DataTable dt = new DataTable();
            using (SQLiteConnection conn = openSqliteDB(db))
            {
                using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                {
                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        dt.Load(reader);
                    }
                }
            }
            return dt;
        }

        /// <summary>
        /// Runs the caller's command with its parameters on its own connection and returns the
        /// number of rows changed.
        /// </summary>
        public int OperationDB(string db, SQLiteCommand cmd)
        {
            using (SQLiteConnection conn = openSqliteDB(db))
            {
                cmd.Connection = conn;
                int rows = cmd.ExecuteNonQuery();
                cmd.Connection = null;
                return rows;
            }
        }

        // rows as objects

        /// <summary>
        /// One T per row: each column is set on the writable property or field of the same name
        /// (case ignored); columns with no such member are skipped. T may have a private
        /// parameterless constructor. A closed connection is opened and closed again; an open one
        /// stays open.
        /// </summary>
        public IEnumerable<T> getItems<T>(SQLiteConnection conn, string sql)
        {
            List<T> items = new List<T>();
            bool opened = openIfClosed(conn);
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                {
                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            T item = (T)Activator.CreateInstance(typeof(T), true);
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                setMember(item, reader.GetName(i), reader.IsDBNull(i) ? null : reader.GetValue(i));
                            }
                            items.Add(item);
                        }
                    }
                }
            }
            finally
            {
                if (opened)
                {
                    conn.Close();
                }
            }
            return items;
        }

        /// <summary>
        /// Runs sql once per item in one transaction; each @name in sql takes the item's property
        /// or field of that name (null when it has none). Returns the number of rows changed.
        /// </summary>
        public int addItems<T>(SQLiteConnection conn, string sql, IEnumerable<T> items)
        {
            int rows = 0;
            if (items == null || string.IsNullOrEmpty(sql))
            {
                return rows;
            }
            List<string> names = Regex.Matches(sql, @"[@:$](\w+)").Cast<Match>().Select(m => m.Groups[1].Value).Distinct().ToList();
            bool opened = openIfClosed(conn);
            try
            {
                using (SQLiteTransaction tr = conn.BeginTransaction())
                {
                    foreach (T item in items)
                    {
                        using (SQLiteCommand cmd = new SQLiteCommand(sql, conn, tr))
                        {
                            foreach (string name in names)
                            {
                                cmd.Parameters.AddWithValue("@" + name, getMember(item, name) ?? DBNull.Value);
                            }
                            rows += cmd.ExecuteNonQuery();
                        }
                    }
                    tr.Commit();
                }
            }
            finally
            {
                if (opened)
                {
                    conn.Close();
                }
            }
            return rows;
        }

        // domain writes: the tables are made on first use

        /// <summary>
        /// Stores file rows in the metadata cache of this account (md5 of its e-mail) and device,
        /// replacing a row of the same folder and name.
        /// </summary>
        public void addItemsToDB<T>(IEnumerable<T> items, string md5, string uuid)
        {
            writeItems(getMetadataDBPath(md5, uuid), "metadata", CREATE_METADATA_TABLE, INSERT_METADATA, items);
        }

        public void deleteItemsToDB<T>(IEnumerable<T> items, string md5, string uuid)
        {
            writeItems(getMetadataDBPath(md5, uuid), "metadata", CREATE_METADATA_TABLE, DELETE_METADATA, items);
        }

        /// <summary>
        /// Makes the cached rows of a folder (dbItems) those of a new listing (items): cached rows
        /// the listing no longer has are deleted, the listing's rows are stored.
        /// </summary>
        public void mergeItemsToDB<T>(IEnumerable<T> items, IEnumerable<T> dbItems, string md5, string uuid)
        {
            HashSet<string> keys = new HashSet<string>(items.Select(it => getMember(it, "FolderPath") + "/" + getMember(it, "Name")));
            List<T> gone = dbItems.Where(it => !keys.Contains(getMember(it, "FolderPath") + "/" + getMember(it, "Name"))).ToList();
            deleteItemsToDB(gone, md5, uuid);
            addItemsToDB(items, md5, uuid);
        }

        public void updateMemberShareFolderToDB<T>(string md5, IEnumerable<T> items)
        {
            writeItems(getShareDBPath(md5), "memberShare", CREATE_MEMBER_SHARE_TABLE, INSERT_MEMBER_SHARE, items);
        }

        public void updatePublicShareItemsToDB<T>(string md5, IEnumerable<T> items)
        {
            writeItems(getShareDBPath(md5), "publicShare", CREATE_PUBLIC_SHARE_TABLE, INSERT_PUBLIC_SHARE, items);
        }

        public void updateDLGUIItemsToDB<T>(string md5, IEnumerable<T> items)
        {
            writeItems(getDownloadDBPath(md5), "DownloadGuiItem", CREATE_DOWNLOADGUIITEM_TABLE, INSERT_DOWNLOADGUIITEM, items);
        }

        public void updateDLTaskItemsToDB<T>(string md5, IEnumerable<T> items)
        {
            writeItems(getDownloadDBPath(md5), "DownloadTaskItem", CREATE_DOWNLOADTASKITEM_TABLE, INSERT_DOWNLOADTASKITEM, items);
        }

        /// <summary>
        /// Stores items in a table of a database, making the file and the table on first use.
        /// </summary>
        public void writeItems<T>(string db, string table, string createSql, string sql, IEnumerable<T> items)
        {
            if (!File.Exists(db))
            {
                createSqliteDB(db);
            }
            if (!isTableExists(db, table))
            {
                createSqliteTable(db, createSql);
            }
            using (SQLiteConnection conn = openSqliteDB(db))
            {
                addItems<T>(conn, sql, items);
            }
        }

        private static bool openIfClosed(SQLiteConnection conn)
        {
            if (conn.State == ConnectionState.Open)
            {
                return false;
            }
            conn.Open();
            return true;
        }

        private static object getMember(object item, string name)
        {
            const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.IgnoreCase;
            PropertyInfo p = item.GetType().GetProperty(name, flags);
            object value = null;
            if (p != null && p.CanRead && p.GetIndexParameters().Length == 0)
            {
                value = p.GetValue(item, null);
            }
            else
            {
                FieldInfo f = item.GetType().GetField(name, flags);
                if (f == null)
                {
                    return null;
                }
                value = f.GetValue(item);
            }
            // enums are stored as their number, as the tables declare them INTEGER
            if (value is Enum)
            {
                return Convert.ToInt64(value);
            }
            return value;
        }

        private static void setMember(object item, string name, object value)
        {
            const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.IgnoreCase;
            PropertyInfo p = item.GetType().GetProperty(name, flags);
            if (p != null && p.CanWrite && p.GetIndexParameters().Length == 0)
            {
                p.SetValue(item, convertTo(value, p.PropertyType), null);
                return;
            }
            FieldInfo f = item.GetType().GetField(name, flags);
            if (f != null && !f.IsInitOnly)
            {
                f.SetValue(item, convertTo(value, f.FieldType));
            }
        }

        private static object convertTo(object value, Type type)
        {
            Type target = Nullable.GetUnderlyingType(type) ?? type;
            if (value == null)
            {
                return target.IsValueType && target == type ? Activator.CreateInstance(type) : null;
            }
            if (target.IsInstanceOfType(value))
            {
                return value;
            }
            if (target.IsEnum)
            {
                if (value is string)
                {
                    return Enum.Parse(target, (string)value, true);
                }
                return Enum.ToObject(target, Convert.ToInt64(value));
            }
            if (target == typeof(bool) && value is string)
            {
                string s = (string)value;
                return s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase);
            }
            return Convert.ChangeType(value, target, System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
