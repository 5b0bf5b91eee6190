/*
 * Turns one share record from a server JSON response into a publicSharedData, using one of two
 * factories for two response layouts. Both copy the token, object path, password, size and url,
 * and tag the record with the given server id. Both return null for a share whose expiry time has
 * already passed, so callers must handle null. Both store date and expireDate in milliseconds.
 */
using System;

using CommonClass;
using Newtonsoft.Json.Linq;

using static SyvoTra.Helpers.Utilities;

namespace SyvoTra.Model
{
    public class publicSharedData
    {
        public enum DataType
        {
            FOLDER,
            FILE,
            ALBUM
        }
        
        public DataType dataType { get; set; }

        public string serverUid { get; set; }

        public string token { get; set; }

        public string objPath { get; set; }

        public string uuid { get; set; }

        public string pwd { get; set; }

        public long date { get; set; }

        public long expireDate { get; set; }

        public bool isDir { get; set; }

        public string url { get; set; }

        public long size { get; set; }


        /// <summary>
        /// Being private, this constructor leaves the two static factories as the only way to
        /// create instances.
        /// </summary>
        private publicSharedData()
        {

        }

        #region get data

        public static publicSharedData getDataFromResponseForGen2(string serverId, JObject jObj)
        {
            var data = new publicSharedData();

            data.isDir = false;
            data.serverUid = serverId;

            // A missing type counts as "folder"; any other unmatched string leaves dataType at its
            // default, FOLDER, while isDir stays false.
            string type = jObj.GetValue("type", "folder");

            if ("album" == type)
            {
                data.dataType = publicSharedData.DataType.ALBUM;
            }
            else if ("folder" == type)
            {
                data.dataType = publicSharedData.DataType.FOLDER;
                data.isDir = true;
            }
            else if ("file" == type)
            {
                data.dataType = publicSharedData.DataType.FILE;
            }

            data.token = jObj.GetValue("token", "");

            data.objPath = jObj.GetValue("object", "");

            // For albums the object value doubles as the uuid; other types leave uuid null.
            if(data.dataType == publicSharedData.DataType.ALBUM)
            {
                data.uuid = data.objPath;
            }

            data.pwd = jObj.GetValue("pwd", "");

            data.size = jObj.GetValue<long>("size", 0);

            string strDate = jObj.GetValue("date", "");
            // A missing date becomes 0; otherwise the string is parsed as a whole number of
            // seconds.
            data.date = strDate == "" ? 0 : Convert2.ToInt64(strDate);

            string strExpireDate = jObj.GetValue("exp", "");
           
            var expDateTime = TimeStamp.UnixTimeStampUTC_DataTime(strExpireDate, true);

            // An exp of "0" skips the expiry check, so such a share is always kept; any other
            // expiry earlier than the local current time drops the record.
            if(strExpireDate != "0" && DateTime.Compare(expDateTime, DateTime.Now) < 0)
            {
                return null; 
            }
            data.expireDate = TimeStamp.DateTimeToUnixTimeStamp(expDateTime);

            // ms
            data.date *= 1000;
            // Both timestamps go from seconds to milliseconds here, so a date of 120 becomes
            // 120000.
            data.expireDate *= 1000;

            data.url = jObj.GetValue("url", "");

            return data;
        }

        public static publicSharedData getDataFromResponse(string serverId, JObject jObj)
        {
            var data = new publicSharedData();

            data.serverUid = serverId;

            // A missing is_dir flag makes the record a FILE rather than a FOLDER.
            data.isDir = jObj.GetValue("is_dir", false);

            if (data.isDir)
            {
                data.dataType = publicSharedData.DataType.FOLDER;
            }
            else
            {
                data.dataType = publicSharedData.DataType.FILE;
            }

            data.token = jObj.GetValue("token", "");
            // String.Replace rewrites every occurrence of the team home prefix, so a path under it
            // becomes one under "/home".
            data.objPath = jObj.GetValue("object", "").Replace("/team/zendafen_team/home", "/home");
            data.pwd = jObj.GetValue("pwd", "");

            data.size = jObj.GetValue<long>("size", 0);

            string strDate = jObj.GetValue("date", "");
            data.date = strDate == "" ? 0 : Convert2.ToInt64(strDate);

            string strExpireDate = jObj.GetValue("exp", "");

            var expDateTime = TimeStamp.UnixTimeStampUTC_DataTime(strExpireDate,true);

            if (strExpireDate != "0" && DateTime.Compare(expDateTime, DateTime.Now) < 0)
            {
                return null;
            }
            data.expireDate = TimeStamp.DateTimeToUnixTimeStamp(expDateTime);

            // ms
            data.date *= 1000;
            data.expireDate *= 1000;

            data.url = jObj.GetValue("url", "");

            return data;
        }

        #endregion
    }
}
