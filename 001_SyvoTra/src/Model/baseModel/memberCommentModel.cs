/*
 * Loads comments left by members on files and albums, and exposes each file comment as a bindable
 * item for a chat-style view. memberCommentManager is a lazily created singleton that asks the
 * server for the full comment list. On an "ok" reply it clears its indexes and rebuilds them: one
 * dictionary maps each user to the paths or albums they commented on, and another maps each path
 * or album to its comments. When the callback finishes, one of two events fires, chosen by the
 * UpdateType passed in. Items read the server registry and member registry on every property read,
 * so their output follows whatever those hold at that moment.
 */
using SyvoTra.Helpers;
using CommonClass;
using SyvoTra.Module.httpAPI;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace SyvoTra.Model.baseModel
{
    public class memberCommentItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public void RaisePropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public String ServerUid { get; set; }
        public String ownerPath { get; set; }
        public bool isdir { get; set; }
        public long uid { get; set; }
        public String mesg { get; set; }
        public Int64 time { get; set; }
        public String userId { get; set; }

        /// <summary>
        /// A cached file counts only when it exists and is larger than 1024 bytes. Anything smaller
        /// makes the getter start a download and return the default image for now. Each read that
        /// finds no usable cache starts another download.
        /// </summary>
        public String profileImage
        {
            get
            {
                if (ServerUid == null || "" == ServerUid)
                    return null;
                if (!serverInfoManager.instance.serverDic.ContainsKey(ServerUid))
                    return null;
                FCInfo info = serverInfoManager.instance.serverDic[ServerUid].shallowCopy();
                string cachePath = imageCacheHelper.instance.getProfileImageCachePath(info, userId.ToString());
                if(System.IO.File.Exists(cachePath) && new ZetaLongPaths.ZlpFileInfo(cachePath).Length > 1024)
                {
                    return cachePath;
                }

                imageCacheHelper.instance.downloadProfileImage(info, userId.ToString(), (jObj, headers, wcHeaders) =>
                {
                    string isSuccess = wcHeaders["X-Status-Code"];
                    // Re-raising "profileImage" makes bindings read the getter again. That second
                    // read finds the cached file and returns its path. The notification is skipped
                    // when the status header is missing or not "OK", or when the file is still too
                    // small.
                    if (isSuccess != null && "OK" == isSuccess && System.IO.File.Exists(cachePath) && new ZetaLongPaths.ZlpFileInfo(cachePath).Length > 1024)
                    {
                        RaisePropertyChanged("profileImage");
                    }
                });

                return imageCacheHelper.instance.getDefaultProfileImagePath();
            }
        }

        public String UserAlias
        {
            get
            {
                // This falls back to the raw user id when the member is unknown, so the view
                // always has some text to show.
                if(!memberInfoManager.Instance.MembersDic.ContainsKey(userId.ToString()))
                    return userId.ToString();
                else
                    return memberInfoManager.Instance.MembersDic[userId.ToString()].Name;
            }
        }

        /// <summary>
        /// The current user's own comments hide the avatar. Comments from unknown servers, or with
        /// no server id, show it.
        /// </summary>
        public Boolean isShowProfileImage
        {
            get
            {
                if (ServerUid == null || "" == ServerUid)
                    return false;
                if (!serverInfoManager.instance.serverDic.ContainsKey(ServerUid))
                    return false;

                if( serverInfoManager.instance.serverDic[ServerUid].username == userId.ToString())
                    return false;
                else
                    return true;
            }
        }

        /// <summary>
        /// Own messages sit on the right; every other case, including an unknown server, sits on
        /// the left.
        /// </summary>
        public HorizontalAlignment MesgHorAlignment
        {
            get
            {
                if (ServerUid == null || "" == ServerUid)
                    return HorizontalAlignment.Left;
                if (!serverInfoManager.instance.serverDic.ContainsKey(ServerUid))
                    return HorizontalAlignment.Left;

                if (serverInfoManager.instance.serverDic[ServerUid].username == userId.ToString())
                    return HorizontalAlignment.Right;
                else
                    return HorizontalAlignment.Left;
            }
        }

        /// <summary>
        /// Own messages get a light blue brush created on each read; all others use the shared
        /// white brush.
        /// </summary>
        public Brush MesgBackground
        {
            get
            {
                if (ServerUid == null || "" == ServerUid)
                    return Brushes.White;
                if (!serverInfoManager.instance.serverDic.ContainsKey(ServerUid))
                    return Brushes.White;

                if (serverInfoManager.instance.serverDic[ServerUid].username == userId.ToString())
                    return new SolidColorBrush(Color.FromRgb(204,237,254)); //bright sky blue(hsl=scope in wiki)
                else
                    return Brushes.White;
            }
        }

        public String TimeAgo
        {
            get
            {
                // A time of 0 is the default when the reply had no "time" field.
                if (time == 0)
                    return "long ago";

                // Examples: a difference of 90 minutes gives TotalHours 1.5, which shows as 1
                // hour. A difference of 30 hours exceeds 24 and shows as 1 day. Exactly 24 hours
                // is not greater than 24, so it shows as 24 hours.
                TimeSpan diff = (DateTime.Now - TimeStamp.UnixTimeStampUTCMS_DataTime(time.ToString()));
                if(diff.TotalHours > 24)
                {
                    return String.Format(Properties.Resources.time_daysago, Math.Floor(diff.TotalDays).ToString());
                }
                else if(diff.TotalHours < 1)
                {
                    // A negative difference means the stored time is later than the local clock.
                    // It is shown as one minute ago rather than a negative count.
                    if(diff.TotalMinutes < 0) //fastest speed has enter db
                        return Properties.Resources.time_1minuteago;
                    else
                        return String.Format(Properties.Resources.time_minutesago, Math.Floor(diff.TotalMinutes).ToString());
                }
                else
                {
                    return String.Format(Properties.Resources.time_hoursago, Math.Floor(diff.TotalHours).ToString());
                }
            }
        }

        public memberCommentItem()
        {
            ownerPath = "";
            isdir = false;
            uid = 0;
            mesg = "";
            time = 0;
            userId = "";
        }

        /// <summary>
        /// Each missing JSON field takes the default given here, so a sparse object still yields a
        /// usable item.
        /// </summary>
        public static memberCommentItem getItemFromResponse(string sid, JObject obj, bool isGen2 = false)
        {
            memberCommentItem mcItem = new memberCommentItem();
            mcItem.ServerUid = sid;
            mcItem.ownerPath = obj.GetValue<string>("owner_path", "");
            mcItem.isdir = obj.GetValue<bool>("is_dir", false);
            mcItem.uid = obj.GetValue<long>("uid", 0);
            mcItem.mesg = obj.GetValue<string>("mesg", "");
            mcItem.time = obj.GetValue<long>("time", 0);
            if(isGen2)
            {
                // Gen2 servers send seconds, so 5 becomes 5000. This keeps TimeAgo and any other
                // millisecond reader consistent across server models.
                mcItem.time *= 1000; //second to ms
            }
            mcItem.userId = obj.GetValue<string>("user", "");

            return mcItem;
        }
    }

    public class memberCommentManager
    {
        /// <summary>
        /// Created on the first read of Instance. The check and assignment are not locked.
        /// </summary>
        private static memberCommentManager _instance = null;

        //user to files
        private object fileLock;
        /// <summary>
        /// userToFilesDic uses a set, so a user who comments several times on one path lists that
        /// path once. fileToCommentDic keeps every comment, in reply order.
        /// </summary>
        public Dictionary<String, HashSet<String>> userToFilesDic;
        //file to commentList(ownerPath)
        public Dictionary<String, List<memberCommentItem>> fileToCommentDic;

        //user to albums
        private object albumLock;
        public Dictionary<String, HashSet<String>> userToAlbumDic;
        //album to commentList(id)
        public Dictionary<String, List<memberAlbumCommentItem>> albumToCommentDic;

        public static memberCommentManager Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new memberCommentManager();
                return _instance;
            }
        }

        public memberCommentManager()
        {
            userToFilesDic = new Dictionary<string, HashSet<string>>();
            fileToCommentDic = new Dictionary<string, List<memberCommentItem>>();

            userToAlbumDic = new Dictionary<string, HashSet<string>>();
            albumToCommentDic = new Dictionary<string, List<memberAlbumCommentItem>>();

            fileLock = new object();
            albumLock = new object();
        }

        /// <summary>
        /// Selects which event fires after a refresh; the fetch and rebuild are identical for both.
        /// </summary>
        public enum UpdateType
        {
            UPDATEDATA,
            UPDATECOMMENT
        }

        public delegate void DataUpdatedEvent();
        public event DataUpdatedEvent DataUpdatedEventHandler;
        public delegate void CommentUpdatedEvent();
        public event CommentUpdatedEvent CommentUpdatedEventHandler;

        public delegate void AlbumDataUpdatedEvent();
        public event AlbumDataUpdatedEvent AlbumDataUpdatedEventHandler;
        public delegate void AlbumCommentUpdatedEvent();
        public event AlbumCommentUpdatedEvent AlbumCommentUpdatedEventHandler;

        /// <summary>
        /// An unknown server id returns without a request and without any event. Otherwise the work
        /// happens in the API callback, not before this method returns.
        /// </summary>
        public void updateData(String serverUid, UpdateType type)
        {
            if (!serverInfoManager.instance.serverDic.ContainsKey(serverUid))
                return;
            FCInfo info = serverInfoManager.instance.serverDic[serverUid].shallowCopy();
            ZendafenAPI.getSMBCommentList(info, "", (jObj, fcheaders, wcHeaders) =>
            {
                Console.WriteLine(jObj.ToString());
                int rtn = jObj.GetValue<int>("rtn", -1);
                string status = jObj.GetValue<string>("status", "");
                if (rtn == 0 && "ok" == status)
                {
                    //rebuild
                    this.clearData();
                    JToken cjTk = jObj.GetValue("comments");
                    // A successful reply without "comments" returns here after the clear, so the
                    // indexes are left empty and no event fires.
                    if (cjTk == null)
                        return;
                    foreach (JObject cjObj in cjTk)
                    {
                        // Model 2 servers are treated as Gen2, so their second-based times are
                        // scaled to milliseconds.
                        memberCommentItem mcItem = memberCommentItem.getItemFromResponse(info.uuid, cjObj, info.modelID == 2);
                     
                        // The lock is taken per comment, so another thread holding fileLock can
                        // see a partly rebuilt index between comments.
                        lock (fileLock)
                        {
                            if (!userToFilesDic.ContainsKey(mcItem.userId.ToString()))
                            {
                                userToFilesDic[mcItem.userId.ToString()] = new HashSet<String>();
                            }
                            userToFilesDic[mcItem.userId.ToString()].Add(mcItem.ownerPath);

                            if (!fileToCommentDic.ContainsKey(mcItem.ownerPath))
                            {
                                fileToCommentDic[mcItem.ownerPath] = new List<memberCommentItem>();
                            }
                            fileToCommentDic[mcItem.ownerPath].Add(mcItem);
                        }
                    }
                }

                // This runs for failed replies too, so listeners get notified even when nothing
                // changed.
                if (type == UpdateType.UPDATEDATA)
                {
                    if (DataUpdatedEventHandler != null)
                        DataUpdatedEventHandler();
                }
                else if (type == UpdateType.UPDATECOMMENT)
                {
                    if (CommentUpdatedEventHandler != null)
                        CommentUpdatedEventHandler();
                }
            });
        }

        public void updateAlbumData(String serverUid, UpdateType type)
        {
            if (!serverInfoManager.instance.serverDic.ContainsKey(serverUid))
                return;

            // The album fetch uses the registry's FCInfo object directly, whereas the file fetch
            // uses a shallow copy.
            FCInfo info = serverInfoManager.instance.serverDic[serverUid];
            ZendafenAPI.getAlbumCommentList(info, "", (jObj, headers, wcHeaders) =>
            {
                Console.WriteLine(jObj.ToString());
                int rtn = jObj.GetValue<int>("rtn", -1);
                string status = jObj.GetValue<string>("status", "");
                if (rtn == 0 && "ok" == status)
                {
                    //rebuild
                    this.clearAlbumData();
                    JToken cjTk = jObj.GetValue("comments");
                    if (cjTk == null)
                        return;

                    // Unlike the file rebuild, the whole album rebuild runs under one lock, so
                    // readers holding albumLock see either the cleared state or the finished
                    // index.
                    lock (albumLock)
                    {
                        foreach (JObject cjObj in cjTk)
                        {
                            memberAlbumCommentItem mcaItem = memberAlbumCommentItem.getItemFromResponse(info.uuid, cjObj);

                            if (!userToAlbumDic.ContainsKey(mcaItem.userId.ToString()))
                            {
                                userToAlbumDic[mcaItem.userId] = new HashSet<String>();
                            }
                            userToAlbumDic[mcaItem.userId].Add(mcaItem.albumId);

                            if (!albumToCommentDic.ContainsKey(mcaItem.albumId))
                            {
                                albumToCommentDic[mcaItem.albumId] = new List<memberAlbumCommentItem>();
                            }
                            albumToCommentDic[mcaItem.albumId].Add(mcaItem);
                        }
                    }
                }

                if (type == UpdateType.UPDATEDATA)
                {
                    if (AlbumDataUpdatedEventHandler != null)
                        AlbumDataUpdatedEventHandler();
                }
                else if (type == UpdateType.UPDATECOMMENT)
                {
                    if (AlbumCommentUpdatedEventHandler != null)
                        AlbumCommentUpdatedEventHandler();
                }
            });
        }

        /// <summary>
        /// Clears in place and keeps the same dictionary objects, so references held elsewhere stay
        /// valid and appear empty.
        /// </summary>
        private void clearData()
        {
            lock (fileLock)
            {
                if (userToFilesDic != null)
                    userToFilesDic.Clear();
                if (fileToCommentDic != null)
                    fileToCommentDic.Clear();
            }
        }

        private void clearAlbumData()
        {
            lock (albumLock)
            {
                if (userToAlbumDic != null)
                    userToAlbumDic.Clear();
                if (albumToCommentDic != null)
                    albumToCommentDic.Clear();
            }
        }
    }
}
