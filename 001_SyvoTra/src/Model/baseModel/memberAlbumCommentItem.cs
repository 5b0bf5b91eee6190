/*
 * Builds an album comment from a JSON response object. It copies album, author, message, time and
 * cover fields onto a comment item tagged with the given server id. The parameterless constructor
 * seeds empty or zero defaults.
 */
namespace SyvoTra.Model.baseModel
{
    using static SyvoTra.Helpers.Utilities;
    using CommonClass;
    using Newtonsoft.Json.Linq;

    public class memberAlbumCommentItem : memberCommentItem
    {
        public string albumId { get; set; }
        public string coverPath { get; set; }
        public string albumName { get;set; }

        /// <summary>
        /// coverPath is left unset here, so it stays null until getItemFromResponse or a caller
        /// assigns it.
        /// </summary>
        public memberAlbumCommentItem()
        {
            this.albumId = "";
            this.albumName = "";
            this.uid = 0L;
            this.mesg = "";
            this.time = 0L;
            this.userId = "";
        }

        public static memberAlbumCommentItem getItemFromResponse(string sid, JObject obj)
        {
            memberAlbumCommentItem item = new memberAlbumCommentItem {
                ServerUid = sid
            };
            int num = obj.GetValue<int>("album_id", 0);
            // The album id is read as an integer and then turned into text, so a fallback 0 gives
            // "0", not the constructor's empty string.
            item.albumId = num.ToString();
            item.albumName = obj.GetValue<string>("album_name", "");
            string str = obj.GetValue<string>("uid", "");
            // Null and empty text both map to 0 before Convert2.ToInt64 is tried.
            item.uid = ((str == null) || ("" == str)) ? 0L : Convert2.ToInt64(str);
            item.mesg = obj.GetValue<string>("mesg", "");
            // Time follows the same rule as uid: null or empty text gives 0. Album comments come
            // in seconds, like the other album times, and TimeAgo reads milliseconds.
            string timeStr = obj.GetValue<string>("time", "");
            item.time = ((timeStr == null) || ("" == timeStr)) ? 0L : Convert2.ToInt64(timeStr) * 1000;
            item.userId = obj.GetValue<string>("user", "");
            item.coverPath = obj.GetValue<string>("file_path", "");
            return item;
        }
    }
}
