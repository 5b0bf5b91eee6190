/*
 * Builds and manages the notification list for the active device. It merges three asynchronous
 * sources into one observable collection that is bound as soon as it is created: a firmware check,
 * a software version file and the device's event log. Each raw JSON event becomes an EventItem,
 * which turns a numeric pattern and separator-joined parameters into a localized message, button
 * visibility and a member avatar. Deleting selected items copies the selection into handlingList
 * and sends one request at a time, with each response starting the next. Every source and every
 * deletion ends by re-checking the list count on the UI dispatcher.
 */
using SyvoTra.Helpers;
using static SyvoTra.Helpers.Utilities;
using SyvoTra.Model;
using SyvoTra.Model.baseModel;
using SyvoTra.Module;
using SyvoTra.Module.Dialog;
using SyvoTra.Module.httpAPI;
using SyvoTra.Module.NotificationMgr;
using SyvoTra.Module.SettingMgr;
using SyvoTra.Properties;
using CommonClass;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;
using ZetaLongPaths;

namespace SyvoTra.ViewModel
{
    /// <summary>
    /// View model for the notification page; list changes and the empty-state flag are reported
    /// through PropertyChanged, and navigation is delegated to the four nav and no-notification
    /// events.
    /// </summary>
    public class notificationPageViewModel : vmColleague, INotifyPropertyChanged
    {
        /// <summary>
        /// One row of the notification list, built either from a locally generated message or from
        /// a device event JSON object; raises PropertyChanged only for the three button-visibility
        /// properties and NotiMemberImage.
        /// </summary>
        public class EventItem : INotifyPropertyChanged
        {
            /// <summary>
            /// The three button fields hold the text "Hidden" or "Visible" rather than a bool, and
            /// all start as "Hidden" until a constructor decides otherwise.
            /// </summary>
            private string rBtnAvailable = "Hidden";

            private string lBtnAvailable = "Hidden";

            private string dBtnAvailable = "Hidden";

            /// <summary>
            /// Uuid of the device the event came from; left empty for locally generated items and
            /// for events read with a generation value of 1 or lower, which makes getMemImage fall
            /// back to the system icon.
            /// </summary>
            private string serverUID;

            public string LogDate
            {
                get;
                set;
            }

            /// <summary>
            /// Event time as whole seconds since the Unix epoch in UTC; 0 means the log date was
            /// missing or did not match the expected pattern, and the list is sorted newest first
            /// on this value.
            /// </summary>
            public int Mtime
            {
                get;
                set;
            }

            /// <summary>
            /// Read-only in effect: the setter discards its value, so the text is always recomputed
            /// from Mtime.
            /// </summary>
            public string EventDate
            {
                get
                {
                    // A zero Mtime gets a fixed placeholder instead of being shown as the epoch
                    // start.
                    if (Mtime == 0)
                    {
                        return "???? ?? ??";
                    }
                    return DateUtil.getDispDateTime(TimeStamp.UnixTimeStampUTC_DataTime(Mtime.ToString(), true), true);
                }
                set
                {
                }
            }

            public string LogMsg
            {
                get;
                set;
            }

            public string LogLvl
            {
                get;
                set;
            }

            public int HasRead
            {
                get;
                set;
            }

            public int MsgNum
            {
                get;
                set;
            }

            public int AlbumId
            {
                get;
                set;
            }

            public string DevStr
            {
                get;
                set;
            }

            public int PatternNum
            {
                get;
                set;
            }

            /// <summary>
            /// Parameters of the event split on the separator; stays null when the event carried
            /// the literal "(null)" parameter or came from the local constructor, and every reader
            /// checks for null first.
            /// </summary>
            public string[] AddInfoAry
            {
                get;
                set;
            }

            /// <summary>
            /// Member id taken from the log message of share events, used by getMemImage to load
            /// that member's avatar.
            /// </summary>
            private string evntSubjMbrId
            {
                get;
                set;
            }

            /// <summary>
            /// Set only for pattern 49 events, from the first two parameters.
            /// </summary>
            public string cloudType
            {
                get;
                set;
            }

            public string cloudAccount
            {
                get;
                set;
            }

            public string RightBtnAvailable
            {
                get
                {
                    return rBtnAvailable;
                }
                set
                {
                    rBtnAvailable = value;
                    RaisePropertyChanged("RightBtnAvailable");
                }
            }

            public string LeftBtnAvailable
            {
                get
                {
                    return lBtnAvailable;
                }
                set
                {
                    lBtnAvailable = value;
                    RaisePropertyChanged("LeftBtnAvailable");
                }
            }

            public string DeleteBtnAvailable
            {
                get
                {
                    return dBtnAvailable;
                }
                set
                {
                    dBtnAvailable = value;
                    RaisePropertyChanged("DeleteBtnAvailable");
                }
            }

            /// <summary>
            /// Label of the right button: the same four pattern values that make the button visible
            /// in the JSON constructor get the "open" text, while every other item, including
            /// locally generated ones whose PatternNum is -1, gets the "update" text.
            /// </summary>
            public string RightBtnStr
            {
                get
                {
                    if (PatternNum == 200 || PatternNum == 201 || PatternNum == 203 || PatternNum == 49)
                    {
                        return Resources.com_open;
                    }
                    return Resources.more_update;
                }
            }

            /// <summary>
            /// Computed on every read, so each binding refresh re-runs the cache lookup and may
            /// start a download.
            /// </summary>
            public string NotiMemberImage
            {
                get
                {
                    return getMemImage();
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;

            private void RaisePropertyChanged(string propertyName)
            {
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            /// <summary>
            /// Builds a locally generated message such as a firmware or software notice; MsgNum and
            /// PatternNum stay -1 and serverUID empty, so it never maps through msgMapper and
            /// always shows the system icon.
            /// </summary>
            public EventItem(string rightBtnVisible, string sysEvent)
            {
                // Current UTC time in whole seconds since the epoch, truncated to int, so the item
                // sorts as the newest at creation.
                Mtime = (int)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
                LogMsg = sysEvent;
                MsgNum = -1;
                PatternNum = -1;
                serverUID = string.Empty;
                RightBtnAvailable = rightBtnVisible;
                // Deletion is offered unless the active device reports modelID 1, matching the
                // JSON constructor, which hides it for generation 1 or lower.
                if (serverInfoManager.instance.ActiveServer.modelID != 1)
                {
                    DeleteBtnAvailable = "Visible";
                }
                else
                {
                    DeleteBtnAvailable = "Hidden";
                }
            }

            /// <summary>
            /// Builds an item from one device event; apolloGen is the device's model id and decides
            /// between using the raw log message (1) and decoding pattern and parameters (above 1).
            /// </summary>
            public EventItem(JObject jsonObject, int apolloGen, string uid)
            {
                LogDate = JObjectExt.GetValue(jsonObject, "log_date", "");
                Mtime = getNotificationTimeST(LogDate);
                LogLvl = JObjectExt.GetValue(jsonObject, "log_lvl", "");
                // Only generation 1 takes log_msg as is; for values below 1 LogMsg is never set.
                if (apolloGen == 1)
                {
                    LogMsg = JObjectExt.GetValue(jsonObject, "log_msg", "");
                }
                HasRead = JObjectExt.GetValue(jsonObject, "read", -1);
                MsgNum = -1;
                PatternNum = -1;
                serverUID = string.Empty;
                // From here on the event is decoded; MsgNum and PatternNum keep -1 when the JSON
                // lacks them.
                if (apolloGen > 1)
                {
                    MsgNum = JObjectExt.GetValue(jsonObject, "msg_id", -1);
                    // When msg_id is missing, comment events carry their id in comment_uid
                    // instead; album comments also need album_id, because deleteEvent sends both
                    // ids for them.
                    if (MsgNum == -1)
                    {
                        if (LogLvl == "(Comment)")
                        {
                            MsgNum = JObjectExt.GetValue(jsonObject, "comment_uid", -1);
                        }
                        else if (LogLvl == "(ALBUM_Comment)")
                        {
                            AlbumId = JObjectExt.GetValue(jsonObject, "album_id", -1);
                            MsgNum = JObjectExt.GetValue(jsonObject, "comment_uid", -1);
                        }
                    }
                    DevStr = JObjectExt.GetValue(jsonObject, "device_id", "");
                    PatternNum = JObjectExt.GetValue(jsonObject, "pattern_id", -1);
                    string parameter = JObjectExt.GetValue(jsonObject, "parameter", "");
                    // The literal text "(null)" marks an event without parameters, leaving
                    // AddInfoAry null.
                    if (parameter != "(null)")
                    {
                        parameterParser(PatternNum, parameter);
                    }
                    // serverUID must be set before msgMapper runs, because the comment case looks
                    // the device up by it to shorten home paths.
                    serverUID = uid;
                    // Share events carry the subject member in parentheses at the start of
                    // log_msg: "(m42) rest" gives "m42" after dropping the first character and
                    // cutting at the first ")". The message must hold a ")" after its first
                    // character, otherwise Remove receives -1 and throws.
                    if (NotificaitonMgr.instance.SYS_SHARE_EVENT.Contains(PatternNum))
                    {
                        evntSubjMbrId = string.Copy(JObjectExt.GetValue(jsonObject, "log_msg", ""));
                        evntSubjMbrId = evntSubjMbrId.Substring(1);
                        evntSubjMbrId = evntSubjMbrId.Remove(evntSubjMbrId.IndexOf(")"));
                    }
                    // The raw log_msg is passed along so msgMapper can fall back to it for unknown
                    // patterns or empty results.
                    LogMsg = msgMapper(PatternNum, AddInfoAry, LogLvl, JObjectExt.GetValue(jsonObject, "log_msg", ""));
                    // These pattern values show the right button; the same values give it the
                    // "open" label in RightBtnStr.
                    if (PatternNum == 200 || PatternNum == 201 || PatternNum == 203)
                    {
                        RightBtnAvailable = "Visible";
                    }
                    if (PatternNum == 49)
                    {
                        RightBtnAvailable = "Visible";
                        // Pattern 49 also stores the cloud type and account from the first two
                        // parameters, which needs at least two entries once the parameters are
                        // present.
                        if (AddInfoAry != null)
                        {
                            cloudType = AddInfoAry[0];
                            cloudAccount = AddInfoAry[1];
                        }
                    }
                    // Every decoded device event can be deleted, whatever its pattern.
                    DeleteBtnAvailable = "Visible";
                }
                else
                {
                    DeleteBtnAvailable = "Hidden";
                }
            }

            /// <summary>
            /// Converts a "digits-digits-digits digits:digits:digits" log date to Unix seconds,
            /// treating the text as UTC; empty, null or non-matching input gives 0, which EventDate
            /// shows as the placeholder.
            /// </summary>
            private static int getNotificationTimeST(string notification_time)
            {
                if (notification_time == "" || notification_time == null)
                {
                    return 0;
                }
                // The regex is not anchored, so a string that merely contains this shape also
                // passes and is then handed whole to DateTime.Parse with the current culture.
                if (new Regex("(\\d+)-(\\d+)-(\\d+) (\\d+):(\\d+):(\\d+)", RegexOptions.IgnoreCase).Match(notification_time).Success)
                {
                    return Convert2.ToInt32(TimeStamp.DateTime_UnixTimeStampUTC(DateTime.Parse(notification_time, CultureInfo.CurrentCulture, DateTimeStyles.AssumeUniversal)));
                }
                return 0;
            }

            /// <summary>
            /// Turns a pattern value plus its parameters into the text shown in the list, mostly by
            /// filling localized resource formats; values without a case, and any case that ends
            /// with an empty string, return the raw log message unchanged.
            /// </summary>
            private string msgMapper(int pNumber, string[] extraPara, string logLv, string roughMsg)
            {
                string arg = roughMsg;
                switch (pNumber)
                {
                    // Pattern 0 is a comment notice: parameter 0 is the file path and parameter 1
                    // the commenting member's id, shown as the member's name when
                    // memberInfoManager knows the id.
                    case 0:
                        arg = roughMsg;
                        // Without exactly two parameters the raw message is kept.
                        if (extraPara != null && extraPara.Length == 2)
                        {
                            arg = extraPara[1] + " commented " + roughMsg + " on " + extraPara[0];
                            string arg2 = (!memberInfoManager.Instance.MembersDic.ContainsKey(extraPara[1])) ? extraPara[1] : memberInfoManager.Instance.MembersDic[extraPara[1]].Name;
                            // For file comments on a known device, a path under "/home_<username>"
                            // is shown with the device alias in place of that prefix: username
                            // "u1", alias "Box" and "/home_u1/docs/a.txt" give "Box/docs/a.txt".
                            if (logLv == "(Comment)")
                            {
                                FCInfo fCInfo = null;
                                if (serverInfoManager.instance.serverDic.ContainsKey(serverUID))
                                {
                                    fCInfo = serverInfoManager.instance.serverDic[serverUID];
                                    if (fCInfo != null)
                                    {
                                        string homeFolder = $"/home_{fCInfo.username}";
                                        if (extraPara[0].StartsWith(homeFolder))
                                        {
                                            string shownPath = string.Copy(extraPara[0]);
                                            shownPath = shownPath.Substring(homeFolder.Length);
                                            shownPath = fCInfo.deviceAlias + shownPath;
                                            arg = string.Format(Resources.notify_getcomment, arg2, shownPath);
                                            // This break leaves the whole switch, so the shortened
                                            // path is not overwritten by the generic format below.
                                            break;
                                        }
                                    }
                                }
                            }
                            // Reached for album comments, unknown devices and paths outside the
                            // home folder; the path is shown exactly as sent.
                            arg = string.Format(Resources.notify_getcomment, arg2, extraPara[0]);
                        }
                        break;
                    case 1:
                        arg = Resources.notify_usbisinserted;
                        break;
                    // Cases that take one parameter only fill the format when exactly one is
                    // present; otherwise the resource text is returned with its placeholder
                    // unfilled.
                    case 3:
                        arg = Resources.notify_fwupdate_done;
                        if (extraPara != null && extraPara.Length == 1)
                        {
                            arg = string.Format(arg, extraPara[0]);
                        }
                        break;
                    case 4:
                        arg = Resources.notify_startusbbackup;
                        break;
                    case 5:
                        arg = Resources.notify_startusbrestore;
                        break;
                    case 6:
                        arg = Resources.notify_backup_done;
                        if (extraPara != null && extraPara.Length == 1)
                        {
                            arg = string.Format(arg, extraPara[0]);
                        }
                        break;
                    case 7:
                        arg = Resources.notify_backup_fail_insufficient;
                        if (extraPara != null && extraPara.Length == 1)
                        {
                            arg = string.Format(arg, extraPara[0]);
                        }
                        break;
                    case 8:
                        arg = Resources.notify_backup_fail;
                        if (extraPara != null && extraPara.Length == 1)
                        {
                            arg = string.Format(arg, extraPara[0]);
                        }
                        break;
                    case 9:
                        arg = Resources.notify_restore_done;
                        if (extraPara != null && extraPara.Length == 1)
                        {
                            arg = string.Format(arg, extraPara[0]);
                        }
                        break;
                    case 10:
                        arg = Resources.more_rebooting;
                        break;
                    case 11:
                        arg = Resources.more_usbtransferring;
                        break;
                    case 13:
                        arg = Resources.more_usbtransfer_done;
                        break;
                    case 14:
                        arg = Resources.more_usbtransfer_fail_apollofull;
                        break;
                    case 15:
                        arg = Resources.notify_usbtransfer_fail;
                        break;
                    case 16:
                        arg = Resources.notify_usbtransfer_fail;
                        break;
                    case 19:
                        arg = Resources.notify_downloadtousb_start;
                        break;
                    case 20:
                        arg = Resources.files_usbreadonly;
                        break;
                    case 21:
                        arg = Resources.notify_downloadtousb_done;
                        break;
                    case 22:
                        arg = Resources.files_usbfull;
                        break;
                    case 23:
                        arg = Resources.files_downloadtousb_fail;
                        break;
                    case 25:
                        arg = Resources.files_downloadtousb_fail;
                        break;
                    case 26:
                        arg = Resources.notify_mirror_done;
                        break;
                    case 27:
                        arg = Resources.notify_mirror_fail1;
                        break;
                    case 28:
                        arg = Resources.notify_mirror_fail2;
                        break;
                    case 29:
                        arg = Resources.notify_mirror_fail3;
                        break;
                    case 30:
                        arg = Resources.notify_usbisremoved;
                        break;
                    case 31:
                        arg = Resources.notify_securitylogin;
                        // Parameter 2 is a Unix timestamp string, converted and shown as
                        // year/month/day beside the first two parameters.
                        if (extraPara != null && extraPara.Length == 3)
                        {
                            DateTime date = TimeStamp.UnixTimeStampUTC_DataTime(extraPara[2], true);
                            string arg3 = date.ToString("yyyy/MM/dd");
                            arg = string.Format(arg, extraPara[0], extraPara[1], arg3);
                        }
                        break;
                    case 32:
                        arg = Resources.notify_disconnectmember;
                        if (extraPara != null && extraPara.Length == 1)
                        {
                            arg = string.Format(arg, extraPara[0]);
                        }
                        break;
                    case 36:
                        arg = Resources.notify_backup_fail_readonly;
                        break;
                    case 37:
                        arg = Resources.notify_backup_fail_readonly;
                        break;
                    case 38:
                        arg = Resources.notify_backup_fail_dup;
                        break;
                    case 39:
                        arg = Resources.notify_sendreport_done;
                        break;
                    case 40:
                        arg = Resources.notify_emergencymode;
                        break;
                    case 41:
                        arg = Resources.notify_memberjoinapollo;
                        if (extraPara != null && extraPara.Length == 2)
                        {
                            arg = string.Format(arg, extraPara[0], extraPara[1]);
                        }
                        break;
                    case 42:
                        arg = Resources.notify_apolloless5;
                        if (extraPara != null && extraPara.Length == 1)
                        {
                            arg = string.Format(arg, extraPara[0]);
                        }
                        break;
                    case 43:
                        arg = Resources.notify_breakmirror_done;
                        break;
                    case 44:
                        arg = Resources.notify_replicatefail;
                        break;
                    case 45:
                        arg = Resources.notify_replicatedone;
                        break;
                    case 46:
                        arg = Resources.notify_rebuildraid1;
                        break;
                    // Patterns 47 to 49 start from an empty string, so a null parameter array ends
                    // in the raw-message fallback at the end of the method.
                    case 47:
                        arg = "";
                        if (extraPara != null)
                        {
                            arg = string.Format(Resources.notify_publiccloud_error, extraPara[0], extraPara[1]);
                        }
                        break;
                    case 48:
                        arg = "";
                        if (extraPara != null)
                        {
                            arg = string.Format(Resources.notify_publiccloud_overquota, extraPara[0], extraPara[1]);
                        }
                        break;
                    case 49:
                        arg = "";
                        if (extraPara != null)
                        {
                            arg = string.Format(Resources.notify_publiccloud_reauth, extraPara[0], extraPara[1]);
                        }
                        break;
                    // Patterns 200 to 202 resolve parameter 0 from member id to name when possible
                    // and show parameter 1 as given.
                    case 200:
                        arg = Resources.notify_getinvitation;
                        if (extraPara != null && extraPara.Length == 2)
                        {
                            string arg4 = (!memberInfoManager.Instance.MembersDic.ContainsKey(extraPara[0])) ? extraPara[0] : memberInfoManager.Instance.MembersDic[extraPara[0]].Name;
                            arg = string.Format(arg, arg4, extraPara[1]);
                        }
                        break;
                    case 201:
                        arg = Resources.notify_changepermission;
                        if (extraPara != null && extraPara.Length == 2)
                        {
                            string arg5 = (!memberInfoManager.Instance.MembersDic.ContainsKey(extraPara[0])) ? extraPara[0] : memberInfoManager.Instance.MembersDic[extraPara[0]].Name;
                            arg = string.Format(arg, arg5, extraPara[1]);
                        }
                        break;
                    case 202:
                        arg = Resources.notify_disconnectsharedfolder;
                        if (extraPara != null && extraPara.Length == 2)
                        {
                            string arg6 = (!memberInfoManager.Instance.MembersDic.ContainsKey(extraPara[0])) ? extraPara[0] : memberInfoManager.Instance.MembersDic[extraPara[0]].Name;
                            arg = string.Format(arg, arg6, extraPara[1]);
                        }
                        break;
                    // Album patterns carry three parameters: member id, album name and album id;
                    // the locally known album name for the id is preferred, falling back to the
                    // name sent with the event.
                    case 203:
                        arg = Resources.notify_getinvitation_album;
                        if (extraPara != null && extraPara.Length == 3)
                        {
                            string memberName = (!memberInfoManager.Instance.MembersDic.ContainsKey(extraPara[0])) ? extraPara[0] : memberInfoManager.Instance.MembersDic[extraPara[0]].Name;
                            string arg7 = (!sharedAlbumManager.Instance.albumIdToSharedAlbumDic.ContainsKey(extraPara[2])) ? extraPara[1] : sharedAlbumManager.Instance.albumIdToSharedAlbumDic[extraPara[2]].albumName;
                            arg = string.Format(arg, memberName, arg7);
                        }
                        break;
                    case 204:
                        arg = Resources.notify_disconnectsharedalbum;
                        if (extraPara != null && extraPara.Length == 3)
                        {
                            string arg8 = (!memberInfoManager.Instance.MembersDic.ContainsKey(extraPara[0])) ? extraPara[0] : memberInfoManager.Instance.MembersDic[extraPara[0]].Name;
                            string arg9 = (!sharedAlbumManager.Instance.albumIdToSharedAlbumDic.ContainsKey(extraPara[2])) ? extraPara[1] : sharedAlbumManager.Instance.albumIdToSharedAlbumDic[extraPara[2]].albumName;
                            arg = string.Format(arg, arg8, arg9);
                        }
                        break;
                    default:
                        arg = roughMsg;
                        break;
                }
                // Catches every case that produced an empty string, so a row never shows blank
                // text when the device sent a message.
                if (arg == "")
                {
                    arg = roughMsg;
                }
                return arg;
            }

            /// <summary>
            /// Splits the parameter string on the separator with StringSplitOptions.None, so empty
            /// fields keep their positions; "a&lt;sep&gt;&lt;sep&gt;b" yields three entries and a
            /// string without the separator yields one. pNumber does not affect the result.
            /// </summary>
            private void parameterParser(int pNumber, string pString)
            {
                string[] collection = pString.Split(new string[1]
                {
                    "\u0004|\u0004"
                }, StringSplitOptions.None);
                AddInfoAry = collection.ToArray();
            }

            /// <summary>
            /// Picks the avatar path: the system icon for non-member events, a cached profile image
            /// when one exists, or the default profile image while a download is started in the
            /// background.
            /// </summary>
            private string getMemImage()
            {
                string defaultSysIconPath = imageCacheHelper.instance.getDefaultSysIconPath();
                // Locally generated items and items read with a generation value of 1 or lower end
                // here.
                if (PatternNum == -1 || serverUID == "")
                {
                    return defaultSysIconPath;
                }
                FCInfo fCInfo = null;
                // A uuid not found in serverDic leaves fCInfo null without returning; the cache
                // path is then asked for with a null device and no download is started.
                if (serverInfoManager.instance.serverDic.ContainsKey(serverUID))
                {
                    fCInfo = serverInfoManager.instance.serverDic[serverUID];
                    if (fCInfo == null)
                    {
                        return defaultSysIconPath;
                    }
                }
                // Only comment events (pattern 0) and share events have a member to show.
                if (PatternNum != 0 && !NotificaitonMgr.instance.SYS_SHARE_EVENT.Contains(PatternNum))
                {
                    return defaultSysIconPath;
                }
                if (AddInfoAry == null)
                {
                    return defaultSysIconPath;
                }
                defaultSysIconPath = imageCacheHelper.instance.getDefaultProfileImagePath();
                // Comment events name the member in parameter 1; share events use the id cut from
                // the log message in the constructor.
                string memberId = (PatternNum == 0) ? AddInfoAry[1] : evntSubjMbrId;
                string profileImageCachePath = imageCacheHelper.instance.getProfileImageCachePath(fCInfo, memberId);
                // A zero-length cache file counts as missing, so an empty file left by a failed
                // download is not shown.
                if (File.Exists(profileImageCachePath) && new ZlpFileInfo(profileImageCachePath).Length != 0L)
                {
                    return profileImageCachePath;
                }
                if (fCInfo != null)
                {
                    // When the device answers with an X-Status-Code of "OK", NotiMemberImage is
                    // raised so the binding reads this getter again and can pick up the cached
                    // file.
                    imageCacheHelper.instance.downloadProfileImage(fCInfo, memberId, delegate (JObject jObj, HttpResponseHeaders headers, WebHeaderCollection wcHeaders)
                    {
                        string statusCode = wcHeaders["X-Status-Code"];
                        if (statusCode != null && "OK" == statusCode)
                        {
                            RaisePropertyChanged("NotiMemberImage");
                        }
                    });
                }
                return defaultSysIconPath;
            }

            /// <summary>
            /// Same handling as the inline callback in getMemImage: a header of exactly "OK"
            /// refreshes NotiMemberImage; any other value or a missing header leaves the image
            /// unchanged.
            /// </summary>
            private void onProfileImageDownloaded(JObject jObj, HttpResponseHeaders headers, WebHeaderCollection wcHeaders)
            {
                string statusCode = wcHeaders["X-Status-Code"];
                if (statusCode != null && "OK" == statusCode)
                {
                    RaisePropertyChanged("NotiMemberImage");
                }
            }
        }

        public delegate void navFilesHandler(EventItem evnt);

        public delegate void navAlbumHandler(EventItem evnt);

        public delegate void navSharedHandler(EventItem evnt);

        public delegate void gotNoNotiHandler();

        /// <summary>
        /// Replaced by a new dialog on every per-item delete response, and used only to report that
        /// the device could not be reached.
        /// </summary>
        private Module.Dialog.Dialog dialog;

        /// <summary>
        /// Assigned once per showNotification call and then filled by the asynchronous callbacks;
        /// all changes to it are posted to the UI dispatcher.
        /// </summary>
        private ObservableCollection<EventItem> _eventList;

        /// <summary>
        /// Starts true, so EnableBtn is false until checkEventCount finds at least one item.
        /// </summary>
        private bool _isNoEvent = true;

        /// <summary>
        /// Items picked for deletion, keyed by MsgNum; insertSelectedItem throws on a key that is
        /// already present, so callers check isDupSelectedItem first.
        /// </summary>
        private Dictionary<int, EventItem> selectedList;

        /// <summary>
        /// Working copy of the selection for an ongoing deletion; each finished item is removed,
        /// and the chain ends when it is empty.
        /// </summary>
        private Dictionary<int, EventItem> handlingList;

        /// <summary>
        /// Set when a deletion starts and cleared when the device confirms a deletion; isOprating
        /// exposes it to callers.
        /// </summary>
        private bool oparating;

        public RelayCommand removeSelectedCommand
        {
            get;
            set;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void RaisePropertyChanged(string propertyName)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public event navFilesHandler navFilesEventHandler;

        public event navAlbumHandler navAlbumEventHandler;

        public event navSharedHandler navSharedEventHandler;

        public event gotNoNotiHandler gotNoNotiEventHandler;


        /// <summary>
        /// The remove command runs deletedMsg; both dictionaries exist from construction, so the
        /// selection methods never meet a null collection.
        /// </summary>
        public notificationPageViewModel()
        {
            removeSelectedCommand = new RelayCommand(deletedMsg);
            selectedList = new Dictionary<int, EventItem>();
            handlingList = new Dictionary<int, EventItem>();
            oparating = false;
        }

        public ObservableCollection<EventItem> EventList
        {
            get
            {
                return _eventList;
            }
            set
            {
                _eventList = value;
                RaisePropertyChanged("EventList");
            }
        }

        /// <summary>
        /// The setter reports EnableBtn, the value that is derived from this flag.
        /// </summary>
        public bool IsNoEvent
        {
            get
            {
                return _isNoEvent;
            }
            set
            {
                _isNoEvent = value;
                RaisePropertyChanged("EnableBtn");
            }
        }

        /// <summary>
        /// Negation of the empty-state flag.
        /// </summary>
        public bool EnableBtn => !_isNoEvent;

        /// <summary>
        /// Starts the firmware check, the software version fetch and the event list request without
        /// waiting for any of them; their callbacks fill allEvents in whatever order they arrive
        /// and each ends with checkEventCount.
        /// </summary>
        public void showNotification()
        {
            if (serverInfoManager.instance.ActiveServer == null)
            {
                return;
            }
            // A shallow copy of the active device is taken so the event callback can compare its
            // uuid and drop a response if the user has switched devices meanwhile.
            FCInfo info = serverInfoManager.instance.ActiveServer.shallowCopy();
            // Shared by all three callbacks; firmware and software notices are inserted at index
            // 0, device events are appended after them.
            ObservableCollection<EventItem> allEvents = new ObservableCollection<EventItem>();
            ZendafenAPI.fwCheckNew(info, delegate (JObject jObj, HttpResponseHeaders headers, WebHeaderCollection wcHeaders)
            {
                if (jObj == null)
                {
                    return;
                }
                Console.WriteLine(jObj);
                string status = JObjectExt.GetValue(jObj, "status", "");
                int rtn = JObjectExt.GetValue(jObj, "rtn", -1);
                if (rtn == 0)
                {
                    // The firmware version is the remainder of the status text after the fixed
                    // prefix and is filled into the notice text.
                    if (status.StartsWith("new firmware available = "))
                    {
                        string fwVersion = status.Substring("new firmware available = ".Length);
                        // Collection changes are posted to the dispatcher because the callback may
                        // run off the UI thread and the collection is already bound.
                        Application.Current.Dispatcher.BeginInvoke(new Action(delegate
                        {
                            string logMsg = string.Format(Resources.notify_newfwfound, fwVersion);
                            EventItem item = new EventItem("Visible", logMsg);
                            allEvents.Insert(0, item);
                        }));
                    }
                    else
                    {
                        _ = status == "up-to-date firmware";
                    }
                }
                // Runs for every non-null response, including failures and up-to-date results, so
                // the empty state is refreshed whichever request finishes last.
                checkEventCount();
            });
            // Version of the running assembly, compared with the published version below.
            string curVer = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            Random random = new Random(Guid.NewGuid().GetHashCode());
            // A random suffix from 0 to 998, seeded from a new Guid, gives the downloaded version
            // file its temporary name.
            string tmpfile = Path.GetTempPath() + "\\swver" + random.Next(0, 999);
            PubAPI.getSWversion(tmpfile, delegate (JObject jObj, HttpResponseHeaders headers, WebHeaderCollection wcHeaders)
            {
                if (File.Exists(tmpfile))
                {
                    try
                    {
                        string input = File.ReadAllText(tmpfile);
                        // Looks for 32 characters, then any text, then "_a.b.c.d.exe", and takes
                        // the four numbers as the published version.
                        Regex regex = new Regex("(.{32}).+?_(\\d+)\\.(\\d+)\\.(\\d+)\\.(\\d+)\\.exe", RegexOptions.IgnoreCase);
                        Match match = regex.Match(input);
                        if (match.Success)
                        {
                            string swVersion = "";
                            try
                            {
                                swVersion = Convert2.ToInt32(match.Groups[2].Value) + "." + Convert2.ToInt32(match.Groups[3].Value) + "." + Convert2.ToInt32(match.Groups[4].Value) + "." + Convert2.ToInt32(match.Groups[5].Value);
                                Console.WriteLine("sw version is " + swVersion);
                            }
                            catch
                            {
                                // When a part cannot be parsed, the raw digit groups are joined as
                                // they were captured.
                                swVersion = match.Groups[2].Value + "." + match.Groups[3].Value + "." + match.Groups[4].Value + "." + match.Groups[5].Value;
                                Console.WriteLine("corrected sw version is " + swVersion);
                            }
                            // A new-software notice is added only when PubSWverComp returns true
                            // for the published and current versions; any exception while reading
                            // or matching the file is swallowed and no notice is added.
                            if (SettingMgrUtil.PubSWverComp(swVersion, curVer))
                            {
                                Application.Current.Dispatcher.BeginInvoke(new Action(delegate
                                {
                                    Console.WriteLine("curVer = " + curVer);
                                    string logMsg2 = string.Format(Resources.notify_newswfound);
                                    EventItem item2 = new EventItem("Visible", logMsg2);
                                    allEvents.Insert(0, item2);
                                }));
                            }
                        }
                    }
                    catch
                    {
                    }
                }
                checkEventCount();
            });
            // Filled and sorted on the callback's thread, then copied into allEvents on the
            // dispatcher.
            List<EventItem> sortEvents = new List<EventItem>();
            ZendafenAPI.getEventListNotify(info, delegate (JObject jObj, HttpResponseHeaders headers, WebHeaderCollection wcHeaders)
            {
                if (jObj == null)
                {
                    return;
                }
                // The response is dropped if no device is active any more or the active device is
                // not the one the request was sent to.
                if (serverInfoManager.instance.ActiveServer == null)
                {
                    return;
                }
                if (info.uuid != serverInfoManager.instance.ActiveServer.uuid)
                {
                    return;
                }
                int rtn = JObjectExt.GetValue(jObj, "rtn", -1);
                string status = JObjectExt.GetValue(jObj, "status", "");
                if (rtn == 0 && "ok" == status)
                {
                    JToken token = jObj.GetValue("event");
                    if (token == null)
                    {
                        return;
                    }
                    // Each event gets the device's model id, which the EventItem constructor uses
                    // to choose between raw and decoded messages.
                    foreach (JToken eventJson in token)
                    {
                        EventItem eventItem = new EventItem((JObject)eventJson, info.modelID, info.uuid);
                        // Events with pattern 10 are left out of the list.
                        if (eventItem != null && eventItem.PatternNum != 10)
                        {
                            sortEvents.Add(eventItem);
                        }
                    }
                    // Descending Mtime puts the newest first; events whose date could not be
                    // parsed have Mtime 0 and end up last.
                    sortEvents.Sort((EventItem s1, EventItem s2) => s2.Mtime.CompareTo(s1.Mtime));
                    Application.Current.Dispatcher.BeginInvoke(new Action(delegate
                    {
                        foreach (EventItem item in sortEvents)
                        {
                            allEvents.Add(item);
                        }
                    }));
                }
                checkEventCount();
            });
            // The collection is bound before any callback fills it, so the page shows items as
            // each response arrives.
            EventList = allEvents;
        }

        /// <summary>
        /// Posted to the dispatcher after any insert the same callback posted, so the count already
        /// includes that insert before the empty state and gotNoNotiEventHandler are updated.
        /// </summary>
        private void checkEventCount()
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(delegate
            {
                if (EventList.Count > 0)
                {
                    IsNoEvent = false;
                }
                else
                {
                    IsNoEvent = true;
                }
                this.gotNoNotiEventHandler?.Invoke();
            }));
        }

        /// <summary>
        /// Resets both read counters and stores "0" for the firmware and software notification
        /// settings of this device, then moves the device's event cursor.
        /// </summary>
        public void setMsgAllRead(FCInfo info)
        {
            NotificaitonMgr.instance.eventReadCntFw = 0;
            NotificaitonMgr.instance.eventReadCntSw = 0;
            SettingMgrDB.set_setting_toDB(info.uuid, "lastfwnotification", "0");
            SettingMgrDB.set_setting_toDB(info.uuid, "lastswnotification", "0");
            setEventCursor(info);
        }

        /// <summary>
        /// Passing null to deleteEvent asks the device to delete all messages; the list is cleared
        /// only if the device replies rtn 0 with status "ok".
        /// </summary>
        public void clearAllMsgThread()
        {
            Console.WriteLine("ClearAllMsg");
            oparating = true;
            deleteEvent(null);
        }

        /// <summary>
        /// Deletes a single item directly, without going through the selection lists.
        /// </summary>
        public void delMsgThread(EventItem seletedItem)
        {
            deleteEvent(seletedItem);
        }

        public bool isOprating()
        {
            return oparating;
        }

        public void resetSelectedList()
        {
            selectedList.Clear();
        }

        /// <summary>
        /// Matches on MsgNum, the same key insertSelectedItem uses, so two different items with the
        /// same id count as duplicates.
        /// </summary>
        public bool isDupSelectedItem(EventItem ei)
        {
            Dictionary<int, EventItem>.KeyCollection keys = selectedList.Keys;
            foreach (int item in keys)
            {
                if (item == ei.MsgNum)
                {
                    return true;
                }
            }
            return false;
        }

        public void insertSelectedItem(EventItem ei)
        {
            selectedList.Add(ei.MsgNum, ei);
        }

        /// <summary>
        /// Handler of removeSelectedCommand: snapshots the selection into handlingList and sends
        /// only its first item; each response then starts the next through deleteNextItem.
        /// selectedList is not cleared here.
        /// </summary>
        private void deletedMsg(object obj)
        {
            if (selectedList.Count == 0)
            {
                Console.WriteLine("[INFO] No item is selected to DELELTE");
                return;
            }
            // Raised before the first request and cleared by the first confirmed deletion.
            oparating = true;
            lock (selectedList)
            {
                processSelectedList();
            }
            // Null only when the snapshot is empty, which the count check above already excludes.
            EventItem takingItem = getTakingItem();
            if (takingItem != null)
            {
                deleteEvent(takingItem);
            }
        }

        /// <summary>
        /// A tap on a row navigates only for file comments and album comments; other kinds of item
        /// do nothing.
        /// </summary>
        public void eventItemTriggered(object item)
        {
            if (item is EventItem)
            {
                EventItem eventItem = (EventItem)item;
                Console.WriteLine("pressing: " + eventItem.LogMsg);
                if (eventItem.LogLvl == "(Comment)")
                {
                    this.navFilesEventHandler?.Invoke(eventItem);
                }
                else if (eventItem.LogLvl == "(ALBUM_Comment)")
                {
                    this.navAlbumEventHandler?.Invoke(eventItem);
                }
            }
        }

        /// <summary>
        /// The check button reacts only when LogLvl is exactly "(Share) " including the trailing
        /// space.
        /// </summary>
        public void checkBtnTriggered(EventItem item)
        {
            EventItem eventItem = item;
            Console.WriteLine("pressing: " + eventItem.LogMsg);
            if (eventItem.LogLvl == "(Share) ")
            {
                this.navSharedEventHandler?.Invoke(eventItem);
            }
        }

        /// <summary>
        /// Replaces handlingList with a copy of the current selection under its lock, so changes to
        /// selectedList after this do not alter the ongoing chain.
        /// </summary>
        private void processSelectedList()
        {
            lock (handlingList)
            {
                handlingList.Clear();
                foreach (KeyValuePair<int, EventItem> selected in selectedList)
                {
                    handlingList.Add(selected.Key, selected.Value);
                }
            }
        }

        private EventItem getTakingItem()
        {
            EventItem value;
            lock (handlingList)
            {
                // On an empty dictionary FirstOrDefault gives a default pair whose Value is null,
                // which ends the deletion chain.
                value = handlingList.FirstOrDefault().Value;
            }
            return value;
        }

        /// <summary>
        /// Sends one delete request for eItem, or a delete-all request when eItem is null; nothing
        /// is sent when no device is active.
        /// </summary>
        private void deleteEvent(EventItem eItem)
        {
            if (serverInfoManager.instance.ActiveServer == null)
            {
                return;
            }
            FCInfo info = serverInfoManager.instance.ActiveServer.shallowCopy();
            if (eItem == null)
            {
                Console.WriteLine("all msg will be deleted");
                ZendafenAPI.delAllEventMsg(info, delegate (JObject jObj, HttpResponseHeaders headers, WebHeaderCollection wcHeaders)
                {
                    if (jObj == null)
                    {
                        return;
                    }
                    Console.WriteLine(jObj);
                    int rtn = JObjectExt.GetValue(jObj, "rtn", -1);
                    string status = JObjectExt.GetValue(jObj, "status", "");
                    if (rtn == 0 && "ok" == status)
                    {
                        Application.Current.Dispatcher.BeginInvoke(new Action(delegate
                        {
                            EventList.Clear();
                        }));
                        checkEventCount();
                        oparating = false;
                    }
                });
            }
            else
            {
                Console.WriteLine("{0}: {1} will be deleted", eItem.LogLvl, eItem.LogMsg);
                // Album comments are deleted by album id and comment id, both read in the
                // EventItem constructor.
                if (eItem.LogLvl == "(ALBUM_Comment)")
                {
                    ZendafenAPI.delAlbumMsgByID(info, eItem.AlbumId.ToString(), eItem.MsgNum.ToString(), delegate (JObject jObj, HttpResponseHeaders headers, WebHeaderCollection wcHeaders)
                    {
                        // A null response means no answer from the device and is reported in a
                        // dialog; a reply that is not rtn 0 with "ok" is not reported and the item
                        // stays in the list.
                        dialog = new Module.Dialog.Dialog();
                        if (jObj == null)
                        {
                            dialog.Msg(Resources.login_cantconnectserver, Resources.login_tryagainlater);
                        }
                        else
                        {
                            int rtn = JObjectExt.GetValue(jObj, "rtn", -1);
                            string status = JObjectExt.GetValue(jObj, "status", "");
                            if (rtn == 0 && "ok" == status)
                            {
                                Application.Current.Dispatcher.BeginInvoke(new Action(delegate
                                {
                                    EventList.Remove(eItem);
                                    if (EventList.Count > 0)
                                    {
                                        IsNoEvent = false;
                                    }
                                    else
                                    {
                                        IsNoEvent = true;
                                    }
                                    this.gotNoNotiEventHandler?.Invoke();
                                }));
                                // Cleared on the callback thread right after posting the removal,
                                // which may run before the row actually leaves the list.
                                oparating = false;
                            }
                        }
                        // Called whatever the outcome, so one failed item does not stop the rest
                        // of the selection from being sent.
                        deleteNextItem(eItem);
                    });
                    return;
                }
                // The id field name matches where the constructor read MsgNum: comment_uid for
                // "(Comment)" items, msg_id for all others.
                string param = (!(eItem.LogLvl == "(Comment)")) ? "msg_id" : "comment_uid";
                ZendafenAPI.delEventMsgByID(info, param, eItem.MsgNum.ToString(), delegate (JObject jObj, HttpResponseHeaders headers, WebHeaderCollection wcHeaders)
                {
                    dialog = new Module.Dialog.Dialog();
                    if (jObj == null)
                    {
                        dialog.Msg(Resources.login_cantconnectserver, Resources.login_tryagainlater);
                    }
                    else
                    {
                        int rtn = JObjectExt.GetValue(jObj, "rtn", -1);
                        string status = JObjectExt.GetValue(jObj, "status", "");
                        if (rtn == 0 && "ok" == status)
                        {
                            Application.Current.Dispatcher.BeginInvoke(new Action(delegate
                            {
                                EventList.Remove(eItem);
                                if (EventList.Count > 0)
                                {
                                    IsNoEvent = false;
                                }
                                else
                                {
                                    IsNoEvent = true;
                                }
                                this.gotNoNotiEventHandler?.Invoke();
                            }));
                            oparating = false;
                        }
                    }
                    // Same as the album branch: the chain continues after success, failure or no
                    // answer.
                    deleteNextItem(eItem);
                });
            }
        }

        /// <summary>
        /// deletedMsg sends the first selected item only; once the device has answered for an
        /// item, it leaves handlingList and the next one is sent, so every selected item is
        /// deleted and a later selection can hold the same ids again.
        /// </summary>
        private void deleteNextItem(EventItem done)
        {
            // handlingList is keyed by MsgNum, and the lock matches the one taken by
            // processSelectedList and getTakingItem.
            lock (handlingList)
            {
                handlingList.Remove(done.MsgNum);
            }
            // Each call sends at most one new request, so requests go to the device one after
            // another, never in parallel.
            EventItem next = getTakingItem();
            if (next != null)
            {
                deleteEvent(next);
            }
        }

        /// <summary>
        /// Asks the device to move its event cursor; only a reply of rtn 0 with status "ok"
        /// refreshes the notification manager's list, and other replies are only logged.
        /// </summary>
        private void setEventCursor(FCInfo info)
        {
            Console.WriteLine(info.deviceAlias + " perform: " + MethodBase.GetCurrentMethod().Name);
            ZendafenAPI.setCursor(info, delegate (JObject jObj, HttpResponseHeaders headers, WebHeaderCollection wcHeaders)
            {
                if (jObj != null)
                {
                    Console.WriteLine("callback event setCursor: " + jObj);
                    int rtn = JObjectExt.GetValue(jObj, "rtn", -1);
                    string status = JObjectExt.GetValue(jObj, "status", "");
                    if (rtn == 0 && "ok" == status)
                    {
                        NotificaitonMgr.instance.updateList();
                    }
                }
            });
        }
    }
}
