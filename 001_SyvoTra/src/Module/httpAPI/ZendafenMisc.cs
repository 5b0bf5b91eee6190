/*
 * Static helpers for the Zendafen HTTP calls: they rewrite request paths and URLs according to the
 * device model in FCInfo.modelID, and classify responses by looking for marker strings in download
 * headers or JSON bodies. getZendafenURL calls isFileBaseOP, so the gen1 MetaData rewrite happens
 * only when the path matches the Apollo Anywhere pattern. The only shared state is a public static
 * flag. The other helpers append one file to another, test reserved folder names and build a fixed
 * separator string.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Net;
using System.IO;
using CommonClass;
using Newtonsoft.Json.Linq;

namespace SyvoTra.Module.httpAPI
{
    public class ZendafenMisc
    {
        public static bool no_uuid_authorize = false;

        /// <summary>
        /// The path goes through up to three steps in order: the marker text is stripped,
        /// "/shared/" paths return early, and then a gen1 team prefix and a camera-roll folder
        /// rename may be applied. A null info returns the path untouched, without stripping the
        /// marker.
        /// </summary>
        public static string getZendafenPath(CommonClass.FCInfo info, string path, bool gen1_team_header = true)
        {
            if (info == null) return path;
            // The marker is removed before any check, so a marked "/shared/..." path still takes
            // the early return below.
            path = path.Replace("<*S\\H/A?R|E>", "");

            string new_path = path;

            string simple_path_string = new_path;

            // Shared paths skip both the team prefix and the camera-roll rename.
            if (simple_path_string.StartsWith("/shared/"))
            {
                return new_path;
            }

            // For example, on a gen1 device "/home_a/docs" becomes
            // "/team/zendafen_team/home_a/docs". Passing gen1_team_header as false turns this
            // prefix off.
            if (new_path.StartsWith("/home_") && info.modelID == (int)UnificationClass.model.gen1 && gen1_team_header)
            {
                new_path = "/team/zendafen_team" + new_path;
            }            

            // The resource text is escaped, so it matches literally. Group 1 holds the "home_xxx/"
            // part, up to the first slash.
            Regex regImage = new Regex(@"\/(home_.+?\/)(" + Regex.Escape(SyvoTra.Properties.Resources.more_camerarolls) + ")");
            Match mImage = regImage.Match(new_path);
            if (mImage.Success)
            {
                //匹配到 /home_****/Camera Roll，將其替換為/home_****/Camera_Upload
                new_path = new_path.Replace(mImage.Groups[1].Value + mImage.Groups[2].Value, mImage.Groups[1].Value+ "Camera_Upload");
            }
            return new_path;
        }

        /// <summary>
        /// Only the "fcuser" segment is rewritten, and it is replaced at every place it occurs in
        /// the URL. A null info, or a model other than the two handled here, returns the URL
        /// unchanged.
        /// </summary>
        public static string getZendafenURL(CommonClass.FCInfo info, string url, string path)
        {
            string new_url = url;
            if (info == null) return new_url;

            // On vCluster every URL is rewritten. For example, ".../fcuser/MetaData" becomes
            // ".../fbfileop/MetaData", and any other call becomes ".../fbuser/...".
            if (info.modelID == (int)UnificationClass.model.vCluster)
            {
                if (url.IndexOf("MetaData") >= 0
                    || url.IndexOf("UploadHiResThumbnail") >= 0)
                {
                    new_url = url.Replace("fcuser", "fbfileop");
                }
                else
                {
                    new_url = url.Replace("fcuser", "fbuser");
                }
                return new_url;
            }
            else if (info.modelID == (int)UnificationClass.model.gen1
                && isFileBaseOP(info, path)
                && url.IndexOf("MetaData") > 0)
            {
                new_url = url.Replace("fcuser", "fbfileop");
                return new_url;
            }

            return new_url;
        }

        public static bool isGen1SMBShare(CommonClass.FCInfo info, string path)
        {
            return false;
        }

        public static bool isAnyWherePath(string path)
        {
            if (path == null) return false;
            Regex regAW = new Regex(@"\/home_.+?\/Apollo Anywhere");
            Match mAW = regAW.Match(path);
            if (mAW.Success)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true for any non-null path on vCluster. On other models it uses the same pattern
        /// as isAnyWherePath. A null info or path gives false.
        /// </summary>
        public static bool isFileBaseOP(CommonClass.FCInfo info, string path)
        {
            if (info == null || path == null) return false;
            if (info.modelID == (int)UnificationClass.model.vCluster) return true;

            Regex regAW = new Regex(@"\/home_.+?\/Apollo Anywhere");
            Match mAW = regAW.Match(path);
            if (mAW.Success)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true only when at least one of the two download headers is present and
        /// non-empty, and neither header equals "Fault". A null collection, or one with neither
        /// header, gives false.
        /// </summary>
        public static bool isDownloadSuccess(WebHeaderCollection wcHeaders)
        {
            string FCDownload = "";
            string SMBDownload = "";

            if (wcHeaders == null) return false;

            if (wcHeaders.AllKeys.Contains("X-FC-Download"))
            {
                FCDownload = string.Concat(wcHeaders.GetValues("X-FC-Download"));
            }

            if (wcHeaders.AllKeys.Contains("X-SMB-Download"))
            {
                SMBDownload = string.Concat(wcHeaders.GetValues("X-SMB-Download"));
            }

            bool no_xheader = true;
            if (FCDownload == "" && SMBDownload == "") no_xheader = false;

            if (FCDownload == "Fault" || SMBDownload == "Fault") no_xheader = false;

            return no_xheader;
        }

        

        /// <summary>
        /// Uses the same rule as the download check, but a non-empty "store_bytes" also counts as
        /// present. Only the two upload fields are compared with "Fault". Each field is read with
        /// "" as the fallback that is passed in.
        /// </summary>
        public static bool isUploadSuccess(JObject jObj)
        {
            string FCUpload = "";
            string SMBUpload = "";
            string Stored = "";

            if (jObj == null) return false;

            FCUpload = jObj.GetValue<string>("X-FC-Upload", "");
            SMBUpload = jObj.GetValue<string>("X-SMB-Upload", "");
            Stored = jObj.GetValue<string>("store_bytes", "");

            bool no_xheader = true;
            if (FCUpload == "" && SMBUpload == "" && Stored == "") no_xheader = false;

            if (FCUpload == "Fault" || SMBUpload == "Fault") no_xheader = false;

            return no_xheader;
        }

        public static bool isAuthFail(JObject jObj)
        {
            if (jObj == null) return false;

            try
            {
                // ToString serializes the whole object, so the marker is found whether it is a key
                // or a value, at any depth. Any exception is reported as false.
                if (jObj.ToString().IndexOf("X-Auth-Fail") >= 0) return true; else return false;
            }
            catch
            {
                return false;
            }
        }

        public static bool isNoPermission(JObject jObj)
        {
            if (jObj == null) return false;

            try
            {
                string msg = jObj.ToString();
                if (msg.IndexOf("X-FC-NoPerm") >= 0) return true;  // gen1 FC share var
                if (msg.IndexOf("not have permission") >= 0) return true;  // gen2
                return false;
            }
            catch
            {
                return false;
            }
        }

        public static bool isOverQuota(JObject jObj)
        {
            if (jObj == null) return false;

            try
            {
                string msg = jObj.ToString();
                if (msg.IndexOf("X-FC-OverQuota") >= 0) return true;  // gen1 FC share var
                if (msg.IndexOf("Exceed quota limit") >= 0) return true;  // gen2
                return false;
            }
            catch
            {
                return false;
            }
        }

        public static bool isNotAuthorized(JObject jObj)
        {
            if (jObj == null) return false;
            try
            {
                string msg = jObj.ToString();
                // Both substrings must appear, but they are matched independently anywhere in the
                // serialized text, not as one key/value pair.
                if (msg.IndexOf("X-Status-Code") >= 0 && msg.IndexOf("Unauthorized") >= 0) return true;
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Decodes a fixed three-byte sequence as UTF-8, and each call returns a new string.
        /// </summary>
        public static string getConcateString()
        {
            byte[] hex_seq = { 0x04, 0x7c, 0x04 };
            string hex_str = Encoding.UTF8.GetString(hex_seq, 0, hex_seq.Length);
            return hex_str;
        }

        public static bool isReservedFolder(string folder)
        {
            if (folder == null) return false;
            // Names are compared exactly and case-sensitively. One entry is the resource
            // camera-roll name that getZendafenPath also rewrites.
            if (folder == "Camera_Upload"
                || folder == SyvoTra.Properties.Resources.more_camerarolls
                || folder == "Apollo Sync Folder"
                || folder == "videos"
                || folder == "::ALBUMS"
                || folder == "Dropbox"
                || folder == "Google Drive"
            ) return true;
            else return false;
        }

        /// <summary>
        /// Copies the source onto the end of the destination in 8192-byte chunks. FileMode.Append
        /// creates the destination if it does not exist. Any exception returns false, and bytes
        /// already written before the failure stay in the destination.
        /// </summary>
        public static bool appendFile(string src_file, string dest_file)
        {
            try
            {
                using (Stream input = new FileStream(src_file, FileMode.Open))
                using (Stream output = new FileStream(dest_file, FileMode.Append))
                {
                    byte[] bytes = new byte[8192];
                    int n;
                    while ((n = input.Read(bytes, 0, bytes.Length)) > 0)
                    {
                        output.Write(bytes, 0, n);
                    }
                }

                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
