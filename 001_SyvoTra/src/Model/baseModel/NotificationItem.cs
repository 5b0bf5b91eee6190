/*
 * Builds notification entries from JSON log records and works out display values for them,
 * including a member picture that may be fetched later. getNotificationItem is the only code shown
 * that fills serverUID and evntSubjMbrId. It turns the record's date text into Mtime and splits
 * the parameter field, and for share-type patterns it also cuts a member id out of the message
 * text. NotiMemberImage calls getMemImage on every read, which picks a system icon, a profile
 * placeholder or a cached profile picture. When the picture is not cached, it asks
 * imageCacheHelper to download it and raises PropertyChanged for NotiMemberImage on success.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using CommonClass;
using System.ComponentModel;
using ZetaLongPaths;
using SyvoTra.Module.NotificationMgr;
using SyvoTra.Helpers;
using static SyvoTra.Helpers.Utilities;
using SyvoTra.Module.httpAPI;

namespace SyvoTra.Model.baseModel
{
    public class NotificationItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// None of the auto-property setters call this, so a bound view refreshes only when code
        /// passes a property name, as the image download callback does for NotiMemberImage.
        /// </summary>
        public void RaisePropertyChanged(String propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public String Name { set; get; }
        /// <summary>
        /// Derived from MtimeS by getNotificationTimeST; stays 0 when the date text is empty or
        /// lacks the expected shape.
        /// </summary>
        public Int32 Mtime { set; get; }
        public String MtimeS { set; get; }
        public String Level { set; get; }
        public bool isRead { set; get; }
        /// <summary>
        /// Recomputed from Mtime through the TimeStamp helper on every read, formatted as
        /// year/month/day.
        /// </summary>
        public String Date
        {
            get
            {
                DateTime dt = TimeStamp.UnixTimeStampUTC_DataTime(Mtime.ToString(), true);
                return dt.ToString("yyyy/MM/dd");
            }
        }
         
        public String PatternID { set; get; }
        public String MessageID { set; get; }
        public String AlbumID { set; get; }
        /// <summary>
        /// Null only when the raw field is the literal "(null)"; getMemImage reads it to choose
        /// whose picture to show.
        /// </summary>
        public String[] ParameterEvent { set; get; }
        /// <summary>
        /// Set only for share-type patterns, from the start of Name.
        /// </summary>
        private String evntSubjMbrId { set; get; }
        private String serverUID { set; get; }

        public String NotiMemberImage
        {
            get
            {
                return getMemImage();
            }
        }

        public NotificationItem()
        {
            Name = "";
            Mtime = 0;
            MtimeS = "";
            Level = "Info";
            isRead = false;
            PatternID = "";
            MessageID = "";
            AlbumID = "";
            ParameterEvent = null;
            evntSubjMbrId = "";
            serverUID = "";
        }

        #region [public function]
        /// <summary>
        /// Returns null when log_msg is missing or empty, so callers must skip such records.
        /// </summary>
        public static NotificationItem getNotificationItem(JToken json,string uid)
        {
            NotificationItem item = new NotificationItem();
            item.Name = json.GetValue("log_msg", "");
            if (item.Name == "")
            {
                return null;
            }
            item.Level = json.GetValue("log_lvl", "");
            item.MtimeS = json.GetValue("log_date", "");
            item.Mtime = getNotificationTimeST(item.MtimeS);
            // A missing read field or the value "0" means unread; any other text counts as read.
            item.isRead = json.GetValue<String>("read", "0") == "0" ? false : true;
            item.PatternID = json.GetValue("pattern_id", "");
            item.MessageID = json.GetValue("msg_id", "");
            item.AlbumID = json.GetValue("album_id", "");
            String parameter = json.GetValue("parameter", "");
            // A missing parameter field yields an empty string, which Split turns into a
            // one-element array holding "", not null.
            if(parameter != "(null)")
            {
                item.ParameterEvent = parameter.Split(new string[] { "\u0004|\u0004" }, StringSplitOptions.None);
            }
            // For share-type patterns the member id sits in parentheses at the start of the
            // message: a Name of "(m42) shared an album" gives "m42" after dropping the first
            // character and cutting at the first ")".
            if (item.PatternID != "" && NotificaitonMgr.instance.SYS_SHARE_EVENT.Contains(Convert2.ToInt32(item.PatternID)))
            {
                item.evntSubjMbrId = string.Copy(item.Name);
                item.evntSubjMbrId = item.evntSubjMbrId.Substring(1);
                item.evntSubjMbrId = item.evntSubjMbrId.Remove(item.evntSubjMbrId.IndexOf(")"));
            }
            item.serverUID = uid;
            return item;
        }
        #endregion

        #region [private function]
        /// <summary>
        /// Returns 0 for null or empty text and for text with no digits-digits-digits
        /// digits:digits:digits run. Otherwise the whole string is parsed with the current culture
        /// as UTC and passed through the TimeStamp helper. The pattern is not anchored, so a match
        /// anywhere lets the full string reach DateTime.Parse.
        /// </summary>
        private static Int32 getNotificationTimeST(String notification_time)
        {
            do {
                if (notification_time == "" || notification_time == null)
                {
                    break;
                }
                var rg = new System.Text.RegularExpressions.Regex(@"(\d+)-(\d+)-(\d+) (\d+):(\d+):(\d+)", System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                var match = rg.Match(notification_time);
                if (!match.Success)
                {
                    break;
                }
                return Convert2.ToInt32(TimeStamp.DateTime_UnixTimeStampUTC(DateTime.Parse(notification_time, CultureInfo.CurrentCulture, DateTimeStyles.AssumeUniversal)));
            } while (false);
            return 0;
        }
        /// <summary>
        /// The system icon is returned when the notification lacks a pattern, a server or
        /// parameters, or when its pattern is neither the DMZ request nor a share event. Past those
        /// checks, the profile placeholder becomes the fallback.
        /// </summary>
        private String getMemImage()
        {
            String defaultImage = imageCacheHelper.instance.getDefaultSysIconPath();

            if (this.PatternID == "" || this.serverUID == "")
            {
                return defaultImage;
            }
            Int32 pid = Convert2.ToInt32(this.PatternID);
            FCInfo info = null;
            // A uid absent from the dictionary leaves info null but still allows the cache lookup;
            // a present entry that is not an FCInfo ends with the system icon.
            if (serverInfoManager.instance.serverDic.ContainsKey(this.serverUID))
            {
                info = serverInfoManager.instance.serverDic[this.serverUID] as FCInfo;
                if (info == null)
                {
                    return defaultImage;
                }
            }
            if (pid != NotificationEvent.EVENT_DMZ_REQ 
                && !NotificaitonMgr.instance.SYS_SHARE_EVENT.Contains(pid))
            {
                return defaultImage;
            }
            if(ParameterEvent == null)
            {
                return defaultImage;
            }

            defaultImage = imageCacheHelper.instance.getDefaultProfileImagePath();

            String target;
            // DMZ requests name the member in the second parameter piece, so fewer than two pieces
            // give the placeholder; share events use the id cut from Name.
            if (pid == NotificationEvent.EVENT_DMZ_REQ)
            {
                if (this.ParameterEvent.Length < 2)
                {
                    return defaultImage;
                }
                target = this.ParameterEvent[1];
            }
            else
            {
                target = this.evntSubjMbrId;
            }
            string imgPath = imageCacheHelper.instance.getProfileImageCachePath(
                info,
                target);
            // An empty file is not returned as the picture.
            if (File.Exists(imgPath) && new ZlpFileInfo(imgPath).Length > 0)
            {
                return imgPath;
            }
            // Without server info no download starts and the placeholder stays. With it, the
            // callback raises NotiMemberImage only when the status header equals X_STATUS_OK, so
            // the view reads this getter again and finds the cached file; until then the
            // placeholder is returned.
            if (info != null)
            {
                imageCacheHelper.instance.downloadProfileImage(
                    info,
                    target,
                    (jObj, headers, wcHeaders) =>
                    {
                        if (wcHeaders[httpBaseRequest.HEADER_STATUS] != null &&
                        XI86APIContent.X_STATUS_OK == wcHeaders[httpBaseRequest.HEADER_STATUS])
                        {
                            RaisePropertyChanged("NotiMemberImage");
                        }
                    });
            }
            return defaultImage;
        }
        private void anc(
            Newtonsoft.Json.Linq.JObject jObj,
            System.Net.Http.Headers.HttpResponseHeaders headers,
            System.Net.WebHeaderCollection wcHeaders)
        {
            if (wcHeaders["X-Status-Code"] != null &&
            "OK" == wcHeaders["X-Status-Code"])
            {
                RaisePropertyChanged("NotiMemberImage");
            }
        }
        #endregion
    }
}
