/*
 * Holds one user's storage figures on a server: total used bytes, usage per category (video,
 * photo, music, other) and the quota. Two static factories build it from a JSON object, and the
 * server id comes from the caller rather than from the JSON.
 */
using System;
using System.Collections.Concurrent;
using CommonClass;
using Newtonsoft.Json.Linq;
namespace SyvoTra.Model
{
    public class userCapacityInfo
    {
        public String serverUid { get; set; }

        public String userId { get; set; }

        public long used_size { get; set; }

        public long video { get; set; }

        public long photo { get; set; }

        public long music { get; set; }

        public long other { get; set; }

        public long quota { get; set; }


        /// <summary>
        /// Empty strings and zeros are the defaults, so any field a factory leaves unset reads as 0
        /// or "" and never as null.
        /// </summary>
        public userCapacityInfo()
        {
            serverUid = "";
            userId = "";
            used_size = 0;
            video = 0;
            photo = 0;
            music = 0;
            other = 0;
            quota = 0;

        }

        /// <summary>
        /// Older reply shape: only user, used_size and quota are read, so video, photo, music and
        /// other stay 0.
        /// </summary>
        public static userCapacityInfo factoryGen1(JObject jObj, String sid = "")
        {
            userCapacityInfo info = new userCapacityInfo()
            {
                serverUid = sid,
                userId = jObj.GetValue("user", ""),
                used_size = jObj.GetValue<long>("used_size", 0),
                quota = jObj.GetValue<long>("quota", 0)
            };
            return info;
        }
        /// <summary>
        /// Full reply shape: each read passes 0 or an empty string as the fallback for its key.
        /// </summary>
        public static userCapacityInfo factory(JObject jObj, String sid = "")
        {
            userCapacityInfo info = new userCapacityInfo()
            {
                serverUid = sid,
                userId = jObj.GetValue("user", ""),
                used_size = jObj.GetValue<long>("used_size", 0),
                video = jObj.GetValue<long>("video", 0),
                photo = jObj.GetValue<long>("photo", 0),
                music = jObj.GetValue<long>("music", 0),
                other = jObj.GetValue<long>("other", 0),
                quota = jObj.GetValue<long>("quota", 0)
            };
            return info;
        }
    }
}
