/*
 * Stores login settings as key/value rows in a "settings" table of the common SQLite database
 * through DBHelper, and reads a legacy "local_setting" table for migration. Each getter reads only
 * the first matching row. When the database file, the table or the row is missing, a getter
 * returns null, or false for the flags. Each setter first creates the file and the table if
 * needed, then writes with INSERT OR REPLACE. Passwords are AES-encrypted and then passed through
 * zendafenEncoder on the way in, and the reverse pair runs on the way out. The key is derived from
 * hex text in configuration.
 */
using SyvoTra.Module.DataBase;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Data;
using System.Data.SQLite;
using CommonClass;

namespace SyvoTra.Module.LoginDevice {
    /// <summary>
    /// Every member is static and keeps no state between calls; each call resolves the database
    /// path again, and each use of hexpassword reads configuration again.
    /// </summary>
    public class LoginDeviceDB {
        // The key comes from the LoginPasswordKey setting of App.config; the placeholder is the default.
        private static String hexpassword { get { return System.Configuration.ConfigurationManager.AppSettings["LoginPasswordKey"] ?? "<AES_KEY_HEX>"; } }
        // settings
        public static String get_login_email() {
            string dbpath = DBHelper.Instance.getCommonDBPath();
            if(!File.Exists(dbpath)) { return null; }
            if(!DBHelper.Instance.isTableExists(dbpath, "settings")) { return null; }

            string sql = String.Format("SELECT * FROM {0} WHERE {1}=\"{2}\"",
                    "settings", "key",
                    "account");

            DataTable dt = DBHelper.Instance.GetDataTable(dbpath, sql);
            if(dt != null && dt.Rows.Count > 0) {
                return dt.Rows[0]["value"].ToString().ToLower();
            } else {
                return null;
            }
        }

        /// <summary>
        /// email must not be null, since ToLower is called on it. An empty string leaves an
        /// "account" row with an empty value rather than removing the row.
        /// </summary>
        public static void set_login_email(String email) {
            string dbpath = DBHelper.Instance.getCommonDBPath();
            if(!File.Exists(dbpath)) {
                DBHelper.Instance.createSqliteDB(dbpath);
            }
            if(!DBHelper.Instance.isTableExists(dbpath, "settings")) {
                DBHelper.Instance.createSqliteTable(dbpath, DBHelper.CREATE_SETTING_TABLE);
            }

            email = email.ToLower();
            // Only the constant key is formatted into the SQL text. The email goes in through the
            // @value parameter, so quotes in it are stored as ordinary text.
            SQLiteCommand command = new SQLiteCommand(string.Format(
                    @"INSERT OR REPLACE INTO {0} ({1},{2}) VALUES (""{3}"",@value)",
                    "settings", "key", "value",
                    "account"));
            command.Parameters.AddWithValue("@value", email);
            DBHelper.Instance.OperationDB(dbpath, command);
        }

        /// <summary>
        /// Returns the "openwebdav" value lowercased, or null if it is absent. set_openwebdavwindow
        /// writes "1", and no method here clears it.
        /// </summary>
        public static String get_openwebdavwindow() {
            string dbpath = DBHelper.Instance.getCommonDBPath();
            if(!File.Exists(dbpath)) { return null; }
            if(!DBHelper.Instance.isTableExists(dbpath, "settings")) { return null; }

            string sql = String.Format("SELECT * FROM {0} WHERE {1}=\"{2}\"",
                    "settings", "key",
                    "openwebdav");

            DataTable dt = DBHelper.Instance.GetDataTable(dbpath, sql);
            if(dt != null && dt.Rows.Count > 0) {
                return dt.Rows[0]["value"].ToString().ToLower();
            } else {
                return null;
            }
        }

        /// <summary>
        /// Both key and value are literals formatted into the SQL text, so no parameter is bound.
        /// </summary>
        public static void set_openwebdavwindow() {
            string dbpath = DBHelper.Instance.getCommonDBPath();
            if(!File.Exists(dbpath)) {
                DBHelper.Instance.createSqliteDB(dbpath);
            }
            if(!DBHelper.Instance.isTableExists(dbpath, "settings")) {
                DBHelper.Instance.createSqliteTable(dbpath, DBHelper.CREATE_SETTING_TABLE);
            }

            SQLiteCommand command = new SQLiteCommand(string.Format(
                    @"INSERT OR REPLACE INTO {0} ({1},{2}) VALUES (""{3}"",""{4}"")",
                    "settings", "key", "value",
                    "openwebdav","1"));
            DBHelper.Instance.OperationDB(dbpath, command);
        }

        /// <summary>
        /// Reverses set_login_password by decoding with zendafenDecoder and then decrypting with
        /// the same derived key. An empty stored value and an empty decryption both give null. So
        /// the encrypted empty password that logout writes reads back as null, just like a missing
        /// row.
        /// </summary>
        public static String get_login_password() {
            string dbpath = DBHelper.Instance.getCommonDBPath();
            if(!File.Exists(dbpath)) { return null; }
            if(!DBHelper.Instance.isTableExists(dbpath, "settings")) { return null; }

            string sql = String.Format("SELECT * FROM {0} WHERE {1}=\"{2}\"",
                    "settings", "key",
                    "password");

            DataTable dt = DBHelper.Instance.GetDataTable(dbpath, sql);
            if(dt != null && dt.Rows.Count > 0) {
                string str = dt.Rows[0]["value"].ToString();
                if(str != "") {
                    // The key is the hexpassword text turned into bytes by StringToByteArray, then
                    // into a string by ASCII decoding, one character per byte. Any byte above 0x7F
                    // becomes '?'. set_login_password derives it the same way, which the round
                    // trip depends on.
                    byte[] data = AESCryptHelper.StringToByteArray(hexpassword);
                    string aes_key = System.Text.Encoding.ASCII.GetString(data);
                    string decryptstr = AESCryptHelper.decrypt(AESCryptHelper.zendafenDecoder(str), aes_key);
                    if (decryptstr == "")
                        decryptstr = null;
                    return decryptstr;
                } else {
                    return null;
                }

            } else {
                return null;
            }
        }

        public static void set_login_password(String password_cleartext) {
            string dbpath = DBHelper.Instance.getCommonDBPath();
            if(!File.Exists(dbpath)) {
                DBHelper.Instance.createSqliteDB(dbpath);
            }
            if(!DBHelper.Instance.isTableExists(dbpath, "settings")) {
                DBHelper.Instance.createSqliteTable(dbpath, DBHelper.CREATE_SETTING_TABLE);
            }

            byte[] data = AESCryptHelper.StringToByteArray(hexpassword);
            string aes_key = System.Text.Encoding.ASCII.GetString(data);
            string encryptpassword = AESCryptHelper.zendafenEncoder(AESCryptHelper.encrypt(password_cleartext, aes_key) );
            SQLiteCommand command = new SQLiteCommand(string.Format(
                    @"INSERT OR REPLACE INTO {0} ({1},{2}) VALUES (""{3}"",@value)",
                    "settings", "key", "value",
                    "password"));
            command.Parameters.AddWithValue("@value", encryptpassword);
            DBHelper.Instance.OperationDB(dbpath, command);
        }

        /// <summary>
        /// Returns the "activeuid" value as stored, not lowercased. Values written by
        /// set_active_uuid are at most 8 characters long, so the result is a prefix of a uuid
        /// rather than the whole one.
        /// </summary>
        public static String get_active_uuid() {
            string dbpath = DBHelper.Instance.getCommonDBPath();
            if(!DBHelper.Instance.isTableExists(dbpath, "settings")) { return null; }

            string sql = String.Format("SELECT * FROM {0} WHERE {1}=\"{2}\"",
                    "settings", "key",
                    "activeuid");

            DataTable dt = DBHelper.Instance.GetDataTable(dbpath, sql);
            if(dt != null && dt.Rows.Count > 0) {
                return dt.Rows[0]["value"].ToString();
            } else {
                return null;
            }
        }

        public static void set_active_uuid(string uuid) {
            string dbpath = DBHelper.Instance.getCommonDBPath();
            if(!File.Exists(dbpath)) {
                DBHelper.Instance.createSqliteDB(dbpath);
            }
            if(!DBHelper.Instance.isTableExists(dbpath, "settings")) {
                DBHelper.Instance.createSqliteTable(dbpath, DBHelper.CREATE_SETTING_TABLE);
            }

            // Only the first 8 characters are kept: "1a2b3c4d-5e6f-..." is stored as "1a2b3c4d",
            // while a shorter value such as "" is stored unchanged. A null uuid throws here on
            // Length.
            if(uuid.Length > 8)
                uuid = uuid.Substring(0, 8);
            SQLiteCommand command = new SQLiteCommand(string.Format(
                    @"INSERT OR REPLACE INTO {0} ({1},{2}) VALUES (""{3}"",@value)",
                    "settings", "key", "value",
                    "activeuid"));
            command.Parameters.AddWithValue("@value", uuid);
            DBHelper.Instance.OperationDB(dbpath, command);
        }

        /// <summary>
        /// When the row exists, the stored text is parsed by Convert2.ToBoolean; a missing file,
        /// table or row gives false.
        /// </summary>
        public static Boolean get_restore_flag() {
            string dbpath = DBHelper.Instance.getCommonDBPath();
            if(!File.Exists(dbpath)) { return false; }
            if(!DBHelper.Instance.isTableExists(dbpath, "settings")) { return false; }

            string sql = String.Format("SELECT * FROM {0} WHERE {1}=\"{2}\"",
                    "settings", "key",
                    "restored");

            DataTable dt = DBHelper.Instance.GetDataTable(dbpath, sql);
            if(dt != null && dt.Rows.Count > 0) {
                return Helpers.Utilities.Convert2.ToBoolean(dt.Rows[0]["value"].ToString());
            } else {
                return false;
            }
        }

        public static void set_restore_flag() {
            string dbpath = DBHelper.Instance.getCommonDBPath();
            if(!File.Exists(dbpath)) {
                DBHelper.Instance.createSqliteDB(dbpath);
            }
            if(!DBHelper.Instance.isTableExists(dbpath, "settings")) {
                DBHelper.Instance.createSqliteTable(dbpath, DBHelper.CREATE_SETTING_TABLE);
            }

            // The bool true is formatted into the SQL as the text "True" by Boolean.ToString, and
            // no method here stores false.
            SQLiteCommand command = new SQLiteCommand(string.Format(
                    @"INSERT OR REPLACE INTO {0} ({1},{2}) VALUES (""{3}"",""{4}"")",
                    "settings", "key", "value",
                    "restored", true));
            DBHelper.Instance.OperationDB(dbpath, command);
        }

        /// <summary>
        /// Same lookup as get_restore_flag but for the separate "ssyncrestored" key, so the two
        /// flags are set and read independently.
        /// </summary>
        public static Boolean get_restore_select_sync_flag() {
            string dbpath = DBHelper.Instance.getCommonDBPath();
            if(!File.Exists(dbpath)) { return false; }
            if(!DBHelper.Instance.isTableExists(dbpath, "settings")) { return false; }

            string sql = String.Format("SELECT * FROM {0} WHERE {1}=\"{2}\"",
                    "settings", "key",
                    "ssyncrestored");

            DataTable dt = DBHelper.Instance.GetDataTable(dbpath, sql);
            if(dt != null && dt.Rows.Count > 0) {
                return Helpers.Utilities.Convert2.ToBoolean(dt.Rows[0]["value"].ToString());
            } else {
                return false;
            }
        }

        /// <summary>
        /// Stores "True" under "ssyncrestored"; calling it again rewrites the same value.
        /// </summary>
        public static void set_restore_select_sync_flag() {
            string dbpath = DBHelper.Instance.getCommonDBPath();
            if(!File.Exists(dbpath)) {
                DBHelper.Instance.createSqliteDB(dbpath);
            }
            if(!DBHelper.Instance.isTableExists(dbpath, "settings")) {
                DBHelper.Instance.createSqliteTable(dbpath, DBHelper.CREATE_SETTING_TABLE);
            }
            SQLiteCommand command = new SQLiteCommand(string.Format(
                    @"INSERT OR REPLACE INTO {0} ({1},{2}) VALUES (""{3}"",""{4}"")",
                    "settings", "key", "value",
                    "ssyncrestored", true));
            DBHelper.Instance.OperationDB(dbpath, command);
        }

        // for gen1 to gen2

        public static String get_gen1_login_email() {
            // Reads the legacy database from getGen1SettingDBPath. Its local_setting table uses
            // param_name and param_value columns instead of key and value. The "account_email"
            // value is lowercased like the result of get_login_email.
            string dbpath = DBHelper.Instance.getGen1SettingDBPath();
            if(!File.Exists(dbpath)) { return null; }
            if(!DBHelper.Instance.isTableExists(dbpath, "local_setting")) { return null; }

            string sql = String.Format("SELECT * FROM {0} WHERE {1}=\"{2}\"",
                    "local_setting", "param_name",
                    "account_email");

            DataTable dt = DBHelper.Instance.GetDataTable(dbpath, sql);
            if(dt != null && dt.Rows.Count > 0) {
                return dt.Rows[0]["param_value"].ToString().ToLower();
            } else {
                return null;
            }
        }

        public static String get_gen1_login_password() {
            string dbpath = DBHelper.Instance.getGen1SettingDBPath();
            if(!File.Exists(dbpath)) { return null; }
            if(!DBHelper.Instance.isTableExists(dbpath, "local_setting")) { return null; }

            string sql = String.Format("SELECT * FROM {0} WHERE {1}=\"{2}\"",
                    "local_setting", "param_name",
                    "aes_pass");

            DataTable dt = DBHelper.Instance.GetDataTable(dbpath, sql);
            if(dt != null && dt.Rows.Count > 0) {
                string str = dt.Rows[0]["param_value"].ToString();
                if(str != "") {
                    // The legacy key comes from the Gen1PasswordKey setting rather than
                    // LoginPasswordKey, and is derived the same hex-to-ASCII way. A password read
                    // here and passed to set_login_password is re-encrypted under the current key.
                    string key_string_old = System.Configuration.ConfigurationManager.AppSettings["Gen1PasswordKey"] ?? "<OLD_AES_KEY_HEX>";
                    byte[] data_old = AESCryptHelper.StringToByteArray(key_string_old);
                    string aes_key_old = System.Text.Encoding.ASCII.GetString(data_old);

                    string decryptstr = AESCryptHelper.decrypt(AESCryptHelper.zendafenDecoder(str), aes_key_old);
                    if (decryptstr == "")
                        decryptstr = null;
                    return decryptstr;
                } else {
                    return null;
                }

            } else {
                return null;
            }
        }
    }
}
