/*
 * Helpers for a folder-sync agent. They parse pipe-delimited records from the sync, delta and
 * watch databases and keep per-device line-based DB files on disk under a lock object the caller
 * supplies. They also fetch remote folder metadata, create remote folders, pick conflict-free
 * local names and make JPEG thumbnails. Remote calls report through callbacks, and each one is
 * made blocking by waiting on a ManualResetEvent that the callback sets. Shared state lives in
 * SyncAgent.instance, which provides logging, the force_quit and videoPlaying flags, and
 * remove_select_folder_list. The DB files are named from the device uuid's first eight characters
 * and the login email passed through Utilities.getMd5tring.
 */
using System.IO;
using System;
using System.Collections.Generic;
using CommonClass;
using SyvoTra.Module.DataBase;
using SyvoTra.Helpers;
using System.Threading;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using SyvoTra.Module.httpAPI;
using SyvoTra.Model;
using Newtonsoft.Json.Linq;
using System.Text;
using ZetaLongPaths;
using System.Windows;
using System.Drawing;
using Microsoft.WindowsAPICodePack.Dialogs;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net;
using System.Linq;
using Newtonsoft.Json;
using ExifLib;
using SyvoTra.Module.ExifMgr;

namespace SyvoTra.Module.SyncAgent
{
    /// <summary>
    /// Stateless apart from error_object, so one instance can serve several callers. The DB file
    /// methods still rely on every caller passing the same lock object for a given file.
    /// </summary>
    public class SyncAgentUtil
    {
        /// <summary>
        /// Set only by zendafenGen1LoadMetadata when a request fails, and never cleared here. A
        /// later successful call leaves the previous failure object in place.
        /// </summary>
        public object error_object;
        /// <summary>
        /// Used only by write_db_content when dumpToLog is true.
        /// </summary>
        private SyncAgentLogger saLogger = SyncAgentLogger.Instance;

        /// <summary>
        /// Bit flags with the values of the Windows shell FOF_ file-operation constants. Combine
        /// them with bitwise OR.
        /// </summary>
        public enum FileOperationFlags : ushort
        {
            FOF_SILENT = 0x0004,
            FOF_NOCONFIRMATION = 0x0010,
            FOF_ALLOWUNDO = 0x0040,
            FOF_SIMPLEPROGRESS = 0x0100,
            FOF_NOERRORUI = 0x0400,
            FOF_WANTNUKEWARNING = 0x4000,
        }

        public SyncAgentUtil()
        {
        }

        //check file is locked or not , if locked return true
        public bool is_file_locked(string sFilename)
        {
            // Returns true whenever opening the file throws, for any reason. A missing file counts
            // as not locked, and a file that opens for shared reading returns false whatever its
            // length.
            try
            {
                if (ZlpIOHelper.FileExists(sFilename) == false)
                    return false;
                // FileShare.ReadWrite lets the open succeed while another process holds the file
                // for writing. Only an exclusive or otherwise conflicting lock makes it throw.
                using (FileStream inputStream = new FileStream(sFilename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    if (inputStream.Length > 0)
                    {
                        return false;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return true;
            }
        }

        public bool check_in_select_sync_folder(List<string> inlist, string check_folder)
        {
            // Both sides get a trailing backslash so an entry "C:\Sync" matches "C:\Sync" and
            // "C:\Sync\a" but not "C:\Sync2". Returns on the first entry that is a path prefix.
            string cfolder = check_folder + "\\";
            foreach (string store_item in inlist)
            {
                if (cfolder.IndexOf(store_item + "\\") == 0)
                {
                    return true;
                }
            }
            return false;
        }

        //get the remote file mtime
        public string getFCmtime(string timest)
        {
            // Cuts at the first "#" only when it sits at index 8 or later. Then anything longer
            // than 10 characters loses its last 3, e.g. "1424088215123#x" becomes "1424088215123"
            // and then "1424088215".
            int point = timest.IndexOf("#");
            if (point >= 8)
            {
                timest = timest.Substring(0, point);
            }
            if (timest.Length > 10)
            {
                timest = timest.Substring(0, timest.Length - 3);
            }
            return timest;
        }

        public bool parse_syncdb(string line, ref string filename, ref string filemtime, ref string filesize)
        {
            // Splits from the right, so a filename that itself contains "|" stays whole. For
            // "a|b.txt|1424088215|5987" this gives size "5987", mtime "1424088215" and name
            // "a|b.txt".
            int point = line.LastIndexOf("|");
            if (point < 0)
            {
                SyncAgent.instance.sync_log("data content is wrong => " + line);
                return false;
            }
            // Before the second check, filesize is already assigned, so a false return can leave
            // that ref changed.
            string tmpstr = line.Substring(0, point);
            filesize = line.Substring(point + 1, (line.Length - point - 1));
            point = tmpstr.LastIndexOf("|");
            if (point < 0)
            {
                SyncAgent.instance.sync_log("data content is wrong => " + line);
                return false;
            }
            filename = tmpstr.Substring(0, point);
            filemtime = tmpstr.Substring(point + 1, (tmpstr.Length - point - 1));
            return true;
        }

        public bool parse_deltadb(string line, ref string action, ref bool is_dir, ref string filename, ref string filemtime, ref string filesize, ref string move_from_filename)
        {
            //update|file|boy6.jpg|1424088215|5987453
            //move|folder|boy_folder|boy6_folder|1424088215
            int point = line.IndexOf("|");
            if (point < 0)
            {
                SyncAgent.instance.sync_log("data content is wrong => " + line);
                return false;
            }

            // Fields are cut left to right. The fifth value is everything after the fourth "|", so
            // a line with extra "|" puts the surplus into col5.
            action = line.Substring(0, point);
            string tmpstr = line.Substring(point + 1, (line.Length - point - 1));
            point = tmpstr.IndexOf("|");
            if (point < 0)
            {
                SyncAgent.instance.sync_log("data content is wrong => " + line);
                return false;
            }

            string filetype = tmpstr.Substring(0, point);
            tmpstr = tmpstr.Substring(point + 1, (tmpstr.Length - point - 1));
            point = tmpstr.IndexOf("|");
            if (point < 0)
            {
                SyncAgent.instance.sync_log("data content is wrong => " + line);
                return false;
            }
            string col3 = tmpstr.Substring(0, point);

            tmpstr = tmpstr.Substring(point + 1, (tmpstr.Length - point - 1));
            point = tmpstr.IndexOf("|");
            if (point < 0)
            {
                SyncAgent.instance.sync_log("data content is wrong => " + line);
                return false;
            }

            string col4 = tmpstr.Substring(0, point);
            string col5 = tmpstr.Substring(point + 1, (tmpstr.Length - point - 1));
            // Any type text other than "folder" counts as a file.
            is_dir = (filetype == "folder") ? true : false;

            // For "move|folder|boy_folder|boy6_folder|1424088215" the target name is boy6_folder,
            // the source is boy_folder and the mtime is 1424088215. Moves carry no size, so
            // filesize is null.
            if (action == "move")
            {
                filename = col4;
                filesize = null;
                filemtime = col5;
                move_from_filename = col3;
            }
            else
            {
                filename = col3;
                filemtime = col4;
                filesize = col5;
                move_from_filename = null;
            }

            return true;
        }

        public int parse_watchdb(string line, ref string action, ref bool is_dir, ref string devname, ref string filename, ref string filemtime, ref string filesize, ref string fullpath, ref string move_from_filename, ref string move_from_fullpath, ref string watchpath)
        {
            // The first three groups are lazy, so they end at the first three "|" characters. The
            // fourth is greedy and takes the rest of the line as the move source path, which may
            // be empty only if the line ends right after the third "|"; otherwise the match fails.
            string reg = @"(.+?)\|(.+?)\|(.+?)\|(.+)";
            string path_reg = @"(.+)\\(.+)";

            var match = (new Regex(reg, RegexOptions.IgnoreCase)).Match(line);
            if (!match.Success)
            {
                // Return codes: 0 parsed, 1 the line does not match or the action is unknown, 2
                // the path is gone for a non-delete action.
                return 1;
            }

            action = match.Groups[1].Value;
            fullpath = match.Groups[2].Value;
            watchpath = match.Groups[3].Value;
            // Replace removes every occurrence of watchpath, not just the prefix. The result
            // usually keeps a leading backslash.
            filename = fullpath.Replace(watchpath, "");
            move_from_fullpath = match.Groups[4].Value;

            // The greedy first group makes devname the last backslash-separated segment, e.g.
            // "D:\Sync\DevA" yields "DevA". A watchpath with no backslash gives null.
            match = (new Regex(path_reg, RegexOptions.IgnoreCase)).Match(watchpath);
            if (match.Success)
            {
                devname = match.Groups[2].Value;
            }
            else
            {
                devname = null;
            }

            // The action, path, filename and devname refs are already assigned when this returns
            // 2.
            if (!ZlpIOHelper.FileExists(fullpath) && !ZlpIOHelper.DirectoryExists(fullpath) && action != "del" && action != "del2")
            {
                return 2;//file is changed or removed
            }

            if (action == "move")
            {
                // get_file_info leaves is_dir, filemtime and filesize unchanged if the path
                // vanishes between the check above and this call.
                get_file_info(fullpath, ref is_dir, ref filemtime, ref filesize);
                move_from_filename = move_from_fullpath.Replace(watchpath, "");
                return 0;
            }
            else if (action == "add" || action == "add2")
            {
                get_file_info(fullpath, ref is_dir, ref filemtime, ref filesize);
                move_from_filename = null;
                return 0;
            }
            else if (action == "del" || action == "del2")
            {
                // Delete events get zeroed mtime and size. is_dir and move_from_filename keep
                // whatever the caller passed in.
                filemtime = "0";
                filesize = "0";
                return 0;
            }
            return 1;
        }

        public bool check_is_folder(string fullpath)
        {
            if (ZlpIOHelper.DirectoryExists(fullpath))
            {
                return true;
            }

            return false;
        }

        public void get_file_info(string fullpath, ref bool is_dir, ref string filemtime, ref string filesize)
        {
            DateTime dt;

            if (!ZlpIOHelper.FileExists(fullpath) && !ZlpIOHelper.DirectoryExists(fullpath))//this is check for oh my god , maybe the file is already be removed.
            {
                return;
            }

            // Folders report "0" for both mtime and size, like delete records.
            is_dir = check_is_folder(fullpath);
            if (is_dir)
            {
                filemtime = "0";
                filesize = "0";
                return;
            }
            ZlpFileInfo finfo = new ZlpFileInfo(fullpath);
            filesize = finfo.Length.ToString();
            dt = finfo.LastWriteTime;
            
            // The file's last write time is passed to
            // CommonClass.TimeStamp.DateTime_UnixTimeStampUTCMS and stored as text.
            filemtime = CommonClass.TimeStamp.DateTime_UnixTimeStampUTCMS(dt);
        }

        //input "file(1).txt" , find next no conflict ##filename(conflict-1)
        public string get_hyphen_name(string folder, string filename)
        {
            if (!ZlpIOHelper.DirectoryExists(folder))
            {
                // An empty string means either the folder is missing or all 99999 candidates
                // exist, so callers must treat "" as failure.
                return "";
            }

            if (!ZlpIOHelper.FileExists(folder + "\\" + filename))
            {
                return filename;
            }

            // Only a dot after the first character splits off an extension. ".bashrc" and "README"
            // keep their whole name as the basename.
            var p = filename.LastIndexOf(".");
            string basename, filetype;
            if (p > 0)
            {
                basename = filename.Substring(0, p);//file(1)
                filetype = filename.Substring(p, filename.Length - p);
            }
            else
            {
                basename = filename;
                filetype = "";
            }

            // An existing "(conflict-N)" suffix is stripped before numbering, so names do not
            // nest. For "file(conflict-1).txt" with that file present, the base is "file" and the
            // first free name among "file(conflict-1).txt", "file(conflict-2).txt" and so on is
            // returned.
            p = basename.LastIndexOf("(conflict-");
            if (p >= 0)
            {
                basename = basename.Substring(0, p);
            }

            for (int i = 1; i < 100000; i++)
            {
                string newname = basename + "(conflict-" + i.ToString() + ")" + filetype;
                if (!ZlpIOHelper.FileExists(folder + "\\" + newname))
                {
                    return newname;
                }
            }

            return "";
        }

        /// <summary>
        /// Pages through a remote folder listing 1000 entries at a time. It returns every
        /// successful page as a JObject, or null on logout, force_quit or any request failure. Each
        /// pass blocks until the callback sets the event, and the flags the callback sets decide
        /// whether the loop continues.
        /// </summary>
        public List<JObject> zendafenLoadMetadata(string folder, CommonClass.FCInfo info)
        {
            string unix_filepath;
            ManualResetEvent manualEvent;
            bool get_meta = true;
            bool queryEnd = false;
            List<JObject> json_list = new List<JObject>();

            int from = 0;
            while (!queryEnd)
            {
                // Checked before every page, so logging out or closing the UI drops pages already
                // collected and returns null.
                if (SyvoTra.Model.serverInfoManager.instance.isLogin() == false)
                {
                    return null;
                }
                if (SyncAgent.instance.force_quit)//UI is closed
                {
                    return null;
                }

                // While video is playing the loop polls every 2 seconds without sending a request
                // or advancing the page number.
                if (SyncAgent.instance.videoPlaying)
                {
                    Thread.Sleep(2000);
                    continue;
                }

                // Ranges are 1-based and inclusive: from 0 asks for 1..1000, from 1 asks for
                // 1001..2000.
                int min = (from * 1000) + 1;
                int max = (from + 1) * 1000;
                manualEvent = new ManualResetEvent(false);
                // Backslashes become slashes. Paths not already under "/shared/" get
                // info.rootFolder prepended, e.g. "\docs" becomes rootFolder + "/docs".
                unix_filepath = folder.Replace("\\", "/");
                if (!unix_filepath.StartsWith("/shared/"))
                {
                    unix_filepath = info.rootFolder + unix_filepath;
                }
                // Every branch of the callback sets the event before returning. That is what
                // releases the WaitOne below.
                ZendafenAPI.zendafenLoadMetadata(info, unix_filepath, true, min, max, 0, true, false, delegate (JObject jObj, HttpResponseHeaders headers, WebHeaderCollection wcHeaders)
                {
                    if (jObj != null)
                    {
                        string rtn = jObj.GetValue<string>("rtn", "-1");
                        string status = jObj.GetValue<string>("status", "");

                        if (rtn == "1")
                        {
                            // For this case get_meta stays true, so the method returns the pages
                            // gathered so far, possibly an empty list, and the folder is queued
                            // for removal. rtn "1" with any other status falls through to the
                            // failure branch.
                            if (status.IndexOf("match owner path pattern") >= 0 || status.IndexOf("target path not found") >= 0) //this folder is shared to second account
                            {
                                SyncAgent.instance.remove_select_folder_list.Add(folder);
                                queryEnd = true;
                                if (manualEvent != null && !manualEvent.SafeWaitHandle.IsInvalid && !manualEvent.SafeWaitHandle.IsClosed)
                                {
                                    manualEvent.Set();
                                }
                                SyncAgent.instance.sync_log(" get metadata failed 2 , path = " + unix_filepath + "\n" + jObj.ToString());
                                return;
                            }
                        }

                        // Only rtn "0" with status "ok" counts as success. Any other combination
                        // sets get_meta false and makes the whole call return null.
                        if (rtn == "0" && status == "ok")
                        {
                            var getlist = jObj.GetValue("list");
                            if (getlist == null)
                            {
                                if (manualEvent != null && !manualEvent.SafeWaitHandle.IsInvalid && !manualEvent.SafeWaitHandle.IsClosed)
                                {
                                    manualEvent.Set();
                                }
                                SyncAgent.instance.sync_log(" get empty metadata 3 , path = " + unix_filepath + "\n" + jObj.ToString());
                                // A missing list after earlier pages is not a failure: the earlier
                                // pages are kept and returned.
                                if (json_list.Count == 0)
                                {
                                    get_meta = false;
                                }
                                queryEnd = true;
                                return;
                            }

                            // A page with fewer or more than 1000 entries is taken as the last
                            // one. A folder holding an exact multiple of 1000 costs one more
                            // request, which ends the loop through the empty-list branch.
                            if (getlist.Count() != 1000)
                            {
                                queryEnd = true;
                            }

                            json_list.Add(jObj);
                        }
                        else
                        {
                            if (manualEvent != null && !manualEvent.SafeWaitHandle.IsInvalid && !manualEvent.SafeWaitHandle.IsClosed)
                            {
                                manualEvent.Set();
                            }
                            SyncAgent.instance.sync_log(" get metadata failed 4 , path = " + unix_filepath + "\n" + jObj.ToString());
                            get_meta = false;
                            queryEnd = true;
                        }
                    }
                    else
                    {
                        if (manualEvent != null && !manualEvent.SafeWaitHandle.IsInvalid && !manualEvent.SafeWaitHandle.IsClosed)
                        {
                            manualEvent.Set();
                        }
                        SyncAgent.instance.sync_log(" get metata failed 1 , path = " + unix_filepath + "\n");
                        get_meta = false;
                        queryEnd = true;
                        return;
                    }
                    if (manualEvent != null && !manualEvent.SafeWaitHandle.IsInvalid && !manualEvent.SafeWaitHandle.IsClosed)
                    {
                        manualEvent.Set();
                    }

                });

                // Blocks the calling thread until the callback runs. The event is disposed right
                // after, so each page gets a fresh one.
                manualEvent.WaitOne();
                manualEvent.Dispose();

                from++;
            }

            // get_meta false discards every page already added to json_list.
            if (!get_meta)
            {
                return null;
            }

            return json_list;
        }

        /// <summary>
        /// Fetches a folder's metadata in one request, with no paging, and blocks until the
        /// callback fires. It returns a one-item list on success or null on failure.
        /// </summary>
        public List<JObject> zendafenGen1LoadMetadata(string folder, CommonClass.FCInfo info)
        {
            string unix_filepath;
            ManualResetEvent manualEvent;
            bool get_meta = true;
            List<JObject> json_list = new List<JObject>();

            manualEvent = new ManualResetEvent(false);
            unix_filepath = folder.Replace("\\", "/");
            if (!unix_filepath.StartsWith("/shared/"))
            {
                unix_filepath = info.rootFolder + unix_filepath;
            }

            // Uses the same local-to-remote path mapping as zendafenLoadMetadata.
            FileCruiserAPI.loadMetadata(unix_filepath, null, true, info, 0, -1, delegate (JObject jObj, HttpResponseHeaders fcheaders, WebHeaderCollection wcHeaders)
            {
                // A response counts as good only if it exists and its "FC-Fault" value is missing
                // or false.
                if (jObj != null && !jObj.GetValue<bool>("FC-Fault", false))
                {
                    json_list.Add(jObj);
                }
                else
                {
                    error_object = jObj;//最上層的FC發生錯誤，需要區分是服務端的問題，還是客戶端的問題
                    if (manualEvent != null && !manualEvent.SafeWaitHandle.IsInvalid && !manualEvent.SafeWaitHandle.IsClosed)
                    {
                        manualEvent.Set();
                    }
                    SyncAgent.instance.sync_log(" get metata failed 7 , path = " + unix_filepath + "\n" + (jObj != null ? jObj.ToString() : ""));
                    get_meta = false;
                    return;
                }

                if (manualEvent != null && !manualEvent.SafeWaitHandle.IsInvalid && !manualEvent.SafeWaitHandle.IsClosed)
                {
                    manualEvent.Set();
                }
            });

            manualEvent.WaitOne();
            manualEvent.Dispose();

            // On failure the caller gets null and can inspect error_object for the response that
            // caused it.
            if (!get_meta)
            {
                return null;
            }

            return json_list;
        }

        /// <summary>
        /// Returns true when the folder already exists or was created. A creation error is logged
        /// and gives false.
        /// </summary>
        public bool mkdir(string folder)
        {
            if (!ZlpIOHelper.DirectoryExists(folder))
            {
                try
                {
                    ZlpIOHelper.CreateDirectory(folder);
                }
                catch
                {
                    SyncAgent.instance.sync_log("can not create folder => " + folder);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Creates a remote folder and blocks until the callback answers. An "already exists" reply
        /// counts as success.
        /// </summary>
        public bool createFolder(string unix_filepath, FCInfo fc)
        {
            bool create_fail = false;
            ManualResetEvent manualEvent = new ManualResetEvent(false);

            create_fail = false;
            // When the API call returns null, the callback is not waited for and create_fail stays
            // false, so the method reports success.
            if (FileCruiserAPI.createFolder(unix_filepath, fc, delegate (JObject jObj, HttpResponseHeaders fcheaders, WebHeaderCollection wcHeaders)
            {

                if (jObj != null)
                {
                    // Any "FC-Fault" key marks failure, but a reply whose text contains "File
                    // Exist" is treated as success. A null reply also counts as success.
                    if (jObj.GetValue("FC-Fault") != null)
                    {
                        create_fail = true;
                    }
                    string recived_content = jObj.ToString();
                    if (recived_content.IndexOf("File Exist") > 0)
                    {
                        create_fail = false;
                    }
                }
                if (manualEvent != null && !manualEvent.SafeWaitHandle.IsInvalid && !manualEvent.SafeWaitHandle.IsClosed)
                {
                    manualEvent.Set();
                }
            }) != null)
            {
                manualEvent.WaitOne();
            }
            manualEvent.Dispose();

            if (!create_fail)
            {
                return true;
            }
            return false;
        }

        public string getDeviceAliasWindowsName(FCInfo fc)
        {
            // Strips every character Windows forbids in file names, e.g. "Office/NAS" becomes
            // "OfficeNAS".
            Regex reg = new Regex(string.Format("[{0}]", Regex.Escape(new string(Path.GetInvalidFileNameChars()))), RegexOptions.Compiled);
            string folder_device_name = null;
            try
            {
                // A null deviceAlias makes Replace throw, and the catch leaves folder_device_name
                // null. The uuid fallback below is then not used.
                folder_device_name = reg.Replace(fc.deviceAlias, "");
            }
            catch { }

            // An alias made only of forbidden characters falls back to the uuid's first eight
            // characters.
            if (folder_device_name == "")
            {
                folder_device_name = fc.uuid.Substring(0, 8);
            }

            // For the active side of a mirror a trailing "-M" is dropped, so "NAS-M" becomes
            // "NAS".
            if (fc.mirrorRole == "Active")
            {
                if (folder_device_name.Substring(folder_device_name.Length - 2) == "-M")
                {
                    folder_device_name = folder_device_name.Remove(folder_device_name.Length - 2);
                }
            }
            return folder_device_name;
        }

        /// <summary>
        /// Splits a remote path into owner, path and parent folder. Returns false for any shape it
        /// does not recognise; the refs set before that point keep their new values.
        /// </summary>
        public bool parse_filepath(string instr, ref string user, ref string filepath, ref string folderpath)
        {
            if (instr.IndexOf("/shared/") < 0)
            {
                // After removing this segment, "/home_u1/docs/a.txt" gives user "u1", filepath
                // "/docs/a.txt" and folderpath "/docs". "/home_u1/a.txt" has no "/" from index 2
                // on, so its folderpath is "/".
                instr = instr.Replace("/team/zendafen_team", "");
                string reg = @"^/home_(.+?)(/.+)";
                var match = (new Regex(reg, RegexOptions.IgnoreCase)).Match(instr);
                if (match.Success)
                {
                    user = match.Groups[1].Value;
                    filepath = match.Groups[2].Value;
                    // Searching from index 2 skips the leading slash and the first name character,
                    // so only a deeper separator counts.
                    var find_pos = filepath.IndexOf("/", 2);

                    if (find_pos >= 0)
                    {
                        reg = @"^(/.+)/(.+)";
                        match = (new Regex(reg, RegexOptions.IgnoreCase)).Match(filepath);
                        if (match.Success)
                        {
                            folderpath = match.Groups[1].Value;
                            return true;
                        }
                        return false;
                    }
                    else
                    {
                        folderpath = "/";
                        return true;
                    }
                }
                return false;
            }
            else if (instr.IndexOf("/shared/") == 0)
            {
                // "/shared/X/y/z" gives folderpath "/shared/X" and the whole input as filepath.
                // "/shared/X" with no slash after the share name does not match.
                string reg = @"^(\/shared\/[^\/]+)\/";
                var match = (new Regex(reg, RegexOptions.IgnoreCase)).Match(instr);
                if (match.Success)
                {
                    folderpath = match.Groups[1].Value;
                    filepath = instr;
                    user = "";
                    return true;
                }
                return false;
            }
            return false;
        }

        /// <summary>
        /// Linear search that returns the first item whose path equals name exactly, or null.
        /// </summary>
        public SyncAgent.DeltaItem get_data_byname(List<SyncAgent.DeltaItem> inlist, string name)
        {
            for (int i = 0; i < inlist.Count; i++)
            {
                if (inlist[i].path == name)
                {
                    return inlist[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Mutates the list in place and returns the same instance. Only the first matching entry
        /// is replaced.
        /// </summary>
        public List<string> update_list_byname(List<string> inlist, string name, string data)
        {
            for (int i = 0; i < inlist.Count; i++)
            {
                // This matches "name|" at the start of the entry. When nothing matches, a new
                // entry is added.
                if (inlist[i].IndexOf(name + "|") == 0)
                {
                    inlist[i] = name + "|" + data;
                    return inlist;
                }
            }

            //can not found in the list must add
            inlist.Add(name + "|" + data);
            return inlist;
        }

        public List<string> remove_list_byname(List<string> inlist, string name)
        {
            // Walks backwards so RemoveAt does not shift unvisited entries. Every entry starting
            // with "name|" is removed, not only the first.
            for (int i = inlist.Count - 1; i >= 0; i--)
            {
                if (inlist[i].IndexOf(name + "|") == 0)
                {
                    inlist.RemoveAt(i);
                }
            }
            return inlist;
        }

        //FolderList remove both "file(1).txt" and "file(1).txt\AAA"
        public List<string> remove_folderlist_byname(List<string> inlist, string name)
        {
            for (int i = inlist.Count - 1; i >= 0; i--)
            {
                if (inlist[i].IndexOf(name + "|") == 0)
                {
                    inlist.RemoveAt(i);
                }
                else if (inlist[i].IndexOf(name + "\\") == 0)
                {
                    inlist.RemoveAt(i);
                }
            }
            return inlist;
        }

        public FCInfo get_fcinfo_from_devicename(string save_folder, List<FCInfo> fclist)
        {
            Regex reg = new Regex(string.Format("[{0}]", Regex.Escape(new string(Path.GetInvalidFileNameChars()))), RegexOptions.Compiled);
            foreach (FCInfo fc in fclist)
            {
                try
                {
                    string folder_device_name = reg.Replace(fc.deviceAlias, "");
                    // Plain substring test on the sanitised alias, so the first device whose alias
                    // appears anywhere in save_folder wins. An alias that sanitises to "" matches
                    // any folder.
                    if (save_folder.IndexOf(folder_device_name) >= 0)
                    {
                        return fc;
                    }
                }
                catch { }
            }
            return null;
        }

        public List<string> read_db_content(ref Object dblock, string type, FCInfo fc)
        {
            // The file name combines type, the uuid's first eight characters and the value
            // Utilities.getMd5tring returns for the login email. A different login therefore reads
            // a different file.
            string email = Utilities.getMd5tring(serverInfoManager.instance.login_email);
            string devname = DBHelper.Instance.getSyncAgentDB(type, fc.uuid.Substring(0, 8), email);
            List<string> newReadlist = new List<string>();

            if (!ZlpIOHelper.FileExists(devname))
            {
                return newReadlist;
            }
            // Lines read before an exception stay in the list, so a failed read can return a
            // partial list instead of an error.
            lock (dblock)
            {
                try
                {
                    using (StreamReader sr = File.OpenText(devname))
                    {
                        string s = "";
                        while ((s = sr.ReadLine()) != null)
                        {
                            newReadlist.Add(s);
                        }
                    }
                }
                catch
                {
                }
            }
            return newReadlist;
        }

        public bool write_db_content(ref Object dblock, string type, List<string> data, FCInfo fc, bool append, bool dumpToLog = false)
        {
            if (data == null)
            {
                return false;
            }
            // Resolves the same file name as read_db_content, so both must use the same type and
            // fc.
            string email = Utilities.getMd5tring(serverInfoManager.instance.login_email);
            string devname = DBHelper.Instance.getSyncAgentDB(type, fc.uuid.Substring(0, 8), email);
            string folder = ZlpPathHelper.GetDirectoryPathNameFromFilePath(devname);

            if (!mkdir(folder))
            {
                return false;
            }

            // The dump happens outside the lock and before writing, and only when there is at
            // least one line.
            if (dumpToLog && 0 < data.Count)
            {
                saLogger.WriteLine("start to dump " + type + " contents");
                saLogger.WriteLine("===============================================================");
                foreach (string logText in data)
                {
                    saLogger.WriteLine(logText);
                }
                saLogger.WriteLine("===============================================================");
                saLogger.WriteLine("end to dump " + type + " contents");
            }

            // append adds lines to the end; otherwise the file is replaced. Write errors are
            // swallowed inside the lock.
            lock (dblock)
            {
                try
                {
                    if (append)
                    {
                        using (StreamWriter sw = File.AppendText(devname))
                        {
                            foreach (string filemeta in data)
                            {
                                sw.WriteLine(filemeta);
                            }
                        }
                    }
                    else
                    {
                        using (StreamWriter sw = File.CreateText(devname))
                        {
                            foreach (string filemeta in data)
                            {
                                sw.WriteLine(filemeta);
                            }
                        }
                    }
                }
                catch
                {
                }
            }

            // True here only means data was non-null and the folder existed or was made. It does
            // not mean the write itself succeeded.
            return true;
        }

        public void ClearDeviceDB(string uuid)
        {
            string folderpath = DBHelper.Instance.getSyncAgentDBFolder();
            // Runs before the try, so a uuid shorter than eight characters throws to the caller.
            string devname = uuid.Substring(0, 8);
            try
            {
                if (ZlpIOHelper.DirectoryExists(folderpath))
                {
                    foreach (ZlpFileInfo f in ZlpIOHelper.GetFiles(folderpath, "*.*"))
                    {
                        // Deletes every file in the DB folder whose name contains the uuid prefix
                        // anywhere. Failures on single files are ignored and the rest are still
                        // tried.
                        if (f.Name.IndexOf(devname) >= 0)
                        {
                            try
                            {
                                f.Delete();
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }
            catch
            {
            }
        }

        public void ClearAllDB()
        {
            string folderpath = DBHelper.Instance.getSyncAgentDBFolder();

            if (ZlpIOHelper.DirectoryExists(folderpath))
            {
                try
                {
                    // Deletes the folder recursively, then recreates it empty. Nothing happens if
                    // the folder did not exist.
                    ZlpIOHelper.DeleteDirectory(folderpath, true);
                }
                catch
                {
                }

                try
                {
                    ZlpIOHelper.CreateDirectory(folderpath);
                }
                catch
                {
                }
            }
        }

        public bool isDBExists(List<string> db, string pat)
        {
            if (db == null)
            {
                return false;
            }

            foreach (string data in db)
            {
                // Same "name|" prefix rule as update_list_byname. A null list gives false.
                if (data.IndexOf(pat + "|") == 0)
                {
                    return true;
                }
            }
            return false;
        }

        public void updateOverlayFolder(string data)
        {
            string folderpath = DBHelper.Instance.getSyncAgentDBFolder();
            //如果还不存在
            if (!ZlpIOHelper.DirectoryExists(folderpath))
            {
                try
                {
                    ZlpIOHelper.CreateDirectory(folderpath);
                }
                catch
                {
                    return;
                }
            }

            // The whole file is overwritten with data on each call. Errors are ignored.
            string tempPath = folderpath + "\\_sync_folder.txt";
            try
            {
                File.WriteAllText(tempPath, data);
            }
            catch { }
        }

        public void updateOverlayStatus(SyncAgent.SyncStatus st)
        {
            string folderpath = DBHelper.Instance.getSyncAgentDBFolder();
            //如果还不存在
            if (!ZlpIOHelper.DirectoryExists(folderpath))
            {
                try
                {
                    ZlpIOHelper.CreateDirectory(folderpath);
                }
                catch
                {
                    return;
                }
            }

            // Overwrites the file with the status's ToString text on each call.
            string tempPath = folderpath + "\\_sync_status.txt";
            try
            {
                File.WriteAllText(tempPath, st.ToString());
            }
            catch { }
        }

        public long GetTotalFreeSpace(string driveName)
        {
            // Looks for the first ":\". "c:\Users\x" becomes "C:\USERS\X" and then "C:\", which
            // matches DriveInfo.Name. A path without ":\", such as a UNC path, returns 0.
            driveName = driveName.ToUpper();
            int point = driveName.IndexOf(":\\");
            if (point >= 1)
            {
                driveName = driveName.Substring(point - 1, 3);
            }
            else
            {
                return 0;
            }

            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                if (drive.IsReady && drive.Name == driveName)
                {
                    return drive.TotalFreeSpace;
                }
            }
            // -1 means no ready drive has that root, which is distinct from the 0 returned for an
            // unparsable path.
            return -1;
        }

        public void checkContentDBVersion(ref object dblock, List<FCInfo> fcList)
        {
            string[] DBType = new string[]{
                "save",
                "up",
                "down",
                "dell",
                "delr",
                "rename",
                "remote",
                "local",
                "failed"
            };

            string email = Utilities.getMd5tring(serverInfoManager.instance.login_email);
            foreach (FCInfo fc in fcList)
            {
                string devname = fc.uuid.Substring(0, 8);
                for (int i = 0; i < DBType.Length; i++)
                {
                    // The old layout is "{folder}\{device}_{type}.txt". The new path also depends
                    // on the login email, so each login migrates into its own file.
                    string oldDBFilePath = string.Format("{0}\\{1}_{2}.txt", DBHelper.Instance.getSyncAgentDBFolder(), devname, DBType[i]);
                    string newDBfilepath = DBHelper.Instance.getSyncAgentDB(DBType[i], devname, email);

                    // Each old file is copied only when it has lines and is then deleted, even
                    // when empty. An existing new file is overwritten.
                    if (ZlpIOHelper.FileExists(oldDBFilePath))
                    {
                        lock (dblock)
                        {
                            try
                            {
                                List<string> oldDBData = new List<string>();
                                using (StreamReader sr = File.OpenText(oldDBFilePath))
                                {
                                    string s = "";
                                    while ((s = sr.ReadLine()) != null)
                                    {
                                        oldDBData.Add(s);
                                    }
                                }
                                if (oldDBData.Count > 0)
                                {
                                    using (StreamWriter sw = File.CreateText(newDBfilepath))
                                    {
                                        foreach (string filemeta in oldDBData)
                                        {
                                            sw.WriteLine(filemeta);
                                        }
                                    }
                                }
                                // If any step above throws, the catch skips this delete and the
                                // old file stays for the next run.
                                ZlpIOHelper.DeleteFile(oldDBFilePath);
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }
        }

        public bool isImageType(string filename)
        {
            if (filename == null || filename == "")
            {
                return false;
            }
            // Case-insensitive extension check that needs at least one character before the dot,
            // so ".jpg" alone is rejected.
            string reg = @".+\.(jpg|jpeg|png|bmp|tif|tiff)$";
            var match = (new Regex(reg, RegexOptions.IgnoreCase)).Match(filename);
            if (match.Success)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Makes a 320x320 centre-cropped JPEG in the temp folder and returns its path, or "" when
        /// the file is missing, too small or anything throws. Deleting the temp file is left to the
        /// caller.
        /// </summary>
        public string makeResizeImage(string source)
        {
            if (!File.Exists(source))
            {
                return "";
            }
            try
            {
                System.Drawing.Bitmap rotateBmp;
                string orientation = "0";
                Int32 imageSize = 320;
                // The EXIF rotation lookup is skipped for files of 50000 bytes or less, so their
                // orientation stays "0".
                if (new ZlpFileInfo(source).Length > 50000)
                {
                    orientation = ExifMgr.ExifMgr.GetImageExifRotate(source);
                }

                using (FileStream fs = File.Open(source, FileMode.Open))
                {
                    Image image = Image.FromStream(fs, false, false);
                    var thumbnailSize = new System.Drawing.Size(0, 0);

                    // The shorter side is scaled to 320 and aspect is kept, e.g. 4000x3000 gives
                    // 426x320. If the shorter side is 320 or less, thumbnailSize stays zero and ""
                    // is returned.
                    if (image.Width >= image.Height && image.Height > imageSize)
                    {
                        thumbnailSize = new System.Drawing.Size(image.Width * imageSize / image.Height, imageSize);
                    }
                    if (image.Width < image.Height && image.Width > imageSize)
                    {
                        thumbnailSize = new System.Drawing.Size(imageSize, image.Height * imageSize / image.Width);
                    }

                    if(thumbnailSize.Width != 0)
                    {
                        rotateBmp = new Bitmap(image, thumbnailSize);
                        // EXIF rotation is only read for files over 50000 bytes, so smaller files
                        // are never rotated. Turning 90 or 270 degrees swaps width and height,
                        // so the crop offsets below use the rotated size.
                        if (orientation == "90")
                        {
                            rotateBmp.RotateFlip(System.Drawing.RotateFlipType.Rotate270FlipNone);
                        }
                        if (orientation == "180")
                        {
                            rotateBmp.RotateFlip(System.Drawing.RotateFlipType.Rotate180FlipNone);
                        }
                        if (orientation == "270")
                        {
                            rotateBmp.RotateFlip(System.Drawing.RotateFlipType.Rotate90FlipNone);
                        }
                        // DrawImage takes the destination rectangle first. srcRect, at (0,0), is
                        // where the pixels land on the thumbnail, and destRect is the centred
                        // square read from rotateBmp. For 426x320 its origin is (53,0).
                        Rectangle srcRect = new Rectangle(0, 0, imageSize, imageSize);
                        Rectangle destRect = new Rectangle((rotateBmp.Width - imageSize) / 2,
                           (rotateBmp.Height - imageSize) / 2, imageSize, imageSize);
                        
                        Bitmap thumbnail = new System.Drawing.Bitmap(imageSize, imageSize);
                        using (System.Drawing.Graphics g =
                          System.Drawing.Graphics.FromImage(thumbnail))
                        {
                          g.DrawImage(rotateBmp, srcRect, destRect,
                            System.Drawing.GraphicsUnit.Pixel);
                        }
                        // The name is a random number below 2000000 plus ".jpg" in the temp
                        // folder, with no check for an existing file of that name.
                        Random random = new Random(Guid.NewGuid().GetHashCode());
                        string thumbnailPath = Path.GetTempPath() + random.Next(2000000).ToString() + ".jpg";
                        var myEncoder = System.Drawing.Imaging.Encoder.Quality;
                        using (System.Drawing.Imaging.EncoderParameters myEncoderParameters = new System.Drawing.Imaging.EncoderParameters(1))
                        {
                            using (System.Drawing.Imaging.EncoderParameter myEncoderParameter = new System.Drawing.Imaging.EncoderParameter(myEncoder, 75L))
                            {
                                myEncoderParameters.Param[0] = myEncoderParameter;
                                System.Drawing.Imaging.ImageCodecInfo jpgEncoder = GetEncoder(System.Drawing.Imaging.ImageFormat.Jpeg);
                                thumbnail.Save(thumbnailPath, jpgEncoder, myEncoderParameters);
                            }
                        }
                        rotateBmp.Dispose();
                        thumbnail.Dispose();
                        image.Dispose();
                        // The bitmaps are disposed only on this success path. Any exception skips
                        // the disposals and is swallowed by the catch below.
                        return thumbnailPath;
                    }
                }
            }
            catch { }

            return "";
        }

        private System.Drawing.Imaging.ImageCodecInfo GetEncoder(System.Drawing.Imaging.ImageFormat format)
        {
            // Searches the decoder list for a codec whose FormatID equals the format's Guid.
            // Returns null if none matches, which would leave thumbnail.Save without an encoder.
            System.Drawing.Imaging.ImageCodecInfo[] codecs = System.Drawing.Imaging.ImageCodecInfo.GetImageDecoders();
            foreach (System.Drawing.Imaging.ImageCodecInfo codec in codecs)
            {
                if (codec.FormatID == format.Guid)
                {
                    return codec;
                }
            }
            return null;
        }

        /// <summary>
        /// Turns the wrapper's false result into an exception. Callers must catch it.
        /// </summary>
        public static void DeleteFileToRecycleBin(string save_filepath)
        {
            if (FileOperationAPIWrapper.MoveToRecycleBin(save_filepath) == false)
            {
                throw new Exception("delete file failed");
            }
        }
    }
}
