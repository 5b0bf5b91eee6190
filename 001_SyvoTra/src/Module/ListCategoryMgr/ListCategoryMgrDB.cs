/*
 * Saves and loads per-list category manager rows in a SQLite database whose path comes from an MD5
 * hash of the logged-in email, with one table per list. setManagerData creates the database file
 * and the table when they are missing, then writes the items over a connection it opens and closes
 * itself. getManagerData creates nothing and returns null when the file, the table or any rows are
 * missing. Both methods shorten the uuid in the same way, so they address the same table.
 */
using SyvoTra.Helpers;
using SyvoTra.Model;
using SyvoTra.Module.DataBase;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Windows;

namespace SyvoTra.Module.ListCategoryMgr
{
    class ListCategoryMgrDB
    {
        public static void setManagerData(String uuid, List<ListCategoryMgrData> items )
        {
            String id = Utilities.getMd5tring(serverInfoManager.instance.login_email);
            String dbpath = DBHelper.Instance.getListCategoryMgrDBPath(id);
            if (!File.Exists(dbpath))
            {
                DBHelper.Instance.createSqliteDB(dbpath);
            }
            // For example, "a1b2c3d4e5f6" becomes "a1b2c3d4", giving the table
            // categoryManagerData_a1b2c3d4; two uuids that share their first eight characters map
            // to the same table.
            if( uuid.Length > 8)
            {
                uuid = uuid.Substring(0, 8);
            }

            String tablename = "categoryManagerData_" +uuid;
            if (!DBHelper.Instance.isTableExists(dbpath, tablename))
            {
                // Every occurrence of UUID in the template is replaced by the shortened uuid.
                String createtablesql = DBHelper.CREATE_LISTCATEGORY_MANAGER_TABLE.Replace("UUID", uuid);
                DBHelper.Instance.createSqliteTable(dbpath, createtablesql);
            }

            SQLiteConnection cnn = DBHelper.Instance.openSqliteDB(dbpath);

            String sql = "";
            DBHelper.Instance.addItems<ListCategoryMgrData>(cnn, sql, items);

            if (cnn.State == System.Data.ConnectionState.Open)
            {
                cnn.Close();
            }
        }

        public static List< ListCategoryMgrData > getManagerData(String uuid)
        {
            String id = Utilities.getMd5tring(serverInfoManager.instance.login_email);
            String dbpath = DBHelper.Instance.getListCategoryMgrDBPath(id);
            if ( !File.Exists(dbpath) )
            {
                return null;
            }

            // This must match the shortening in setManagerData, or the table lookup misses.
            if( uuid.Length > 8)
            {
                uuid = uuid.Substring(0, 8);
            }
            String tablename = "categoryManagerData_" +uuid;
            if (!DBHelper.Instance.isTableExists(dbpath, tablename))
            {
                return null;
            }

            String sql = "";
            DataTable data = DBHelper.Instance.GetDataTable(dbpath, sql);
            if (data != null)
            {
                // An empty table also yields null, so callers cannot tell it apart from missing
                // storage.
                if (data.Rows.Count <= 0)
                {
                    return null;
                }

                List< ListCategoryMgrData > items = new List<ListCategoryMgrData>();
                for (int i = 0; i < data.Rows.Count; i++)
                {
                    // Only the Type column is read; its text goes through
                    // ListCategoryMgr.getTypeName before the item is built.
                    ListCategoryMgrData item = new ListCategoryMgrData( ListCategoryMgr.getTypeName( data.Rows[i]["Type"].ToString() ) );
                    items.Add(item);
                }

                return items;
            }
            return null;
        }
    }
}
