/*
 * Holds a bindable member entry: name, type, quota, usage, and a profile image. Its MemberImage
 * getter either returns a cached image file or starts a one-time check per instance and falls back
 * to a default image. Instances waiting for the same member's image are kept in a shared static
 * list keyed by member id. When the check completes, or when a read finds the cache already
 * filled, the list entry is removed and each waiting instance raises a MemberImage change.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using CommonClass;
using SyvoTra.Helpers;
using ZetaLongPaths;
using System;

namespace SyvoTra.Model.baseModel
{
    public class memberItem: INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        void RaisePropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public enum MemberType
        {
            ADD_MEMBER = 0,
            PENDING_MEMBER = 1,
            NORMAL_MEMBER = 2
        }

        public String ServerUID { get; set; }
        public String MemberID { get; set; }
        private String _name;
        public String Name { get { return _name; } set { _name = value; RaisePropertyChanged("Name"); } }
        private MemberType _type;
        /// <summary>
        /// Setting Type raises no notification, so bindings only pick it up on their next read.
        /// </summary>
        public MemberType Type { get { return _type; } set { _type = value; } }


        private Int64 _maxQuota;
        private Int64 _userQuota;
        private Int64 _usedSize;

        public Int64 MaxQuota { get { return _maxQuota; } set { _maxQuota = value; } }
        public Int64 UserQuota
        {
            get { return _userQuota; }
            set
            {
                _userQuota = value;
                // Quota and usage setters both notify "CapacityInfo", because that combined string
                // is the value shown. The percentage and the two size strings get no notification
                // under their own names.
                RaisePropertyChanged("CapacityInfo");
            }
        }
        public String UserQuotaStr
        {
            get
            {
                // A quota of 0 with an active server displays the server's total size instead of
                // "0".
                if(serverInfoManager.instance.ActiveServer != null && _userQuota == 0)
                    return Utilities.convertByteUnit(serverInfoManager.instance.ActiveServer.totalSize);
                return Utilities.convertByteUnit(_userQuota);
            }
        }
        public Int64 UsedSize
        {
            get { return _usedSize; }
            set
            {
                _usedSize = value;
                RaisePropertyChanged("CapacityInfo");
            }
        }
        public String UsedSizeStr { get { return Utilities.convertByteUnit(_usedSize); } }

        public String CapacityInfo { get { return String.Format("{0}/{1}", UsedSizeStr, UserQuotaStr); } }
        /// <summary>
        /// For 250 used of a 1000 quota, the result is 250 * 100.0 / 1000 = 25.0. Usage at or above
        /// quota is capped at 99.99. A quota of 0 yields 0, even though the quota string then shows
        /// the server's total size.
        /// </summary>
        public Double UsedPercentage { get {
                if (_userQuota == 0)
                    return 0;
                else if (_usedSize >= _userQuota)
                    return 99.99;
                return _usedSize * 100.0 / _userQuota;
            }
        }

        public String Email { get; set; }

        public String MemberImage {
            get
            {
                return getImage();
            }
        }

        public Boolean imageUpdated { get; set; }

        public memberItem()
        {
            _type = MemberType.NORMAL_MEMBER;
            _maxQuota = 0;
            _userQuota = 0;
            _usedSize = 0;
            this.Email = "";
            imageUpdated = false;
        }


        /// <summary>
        /// Creates a placeholder entry whose ids and name are all "add member". getImage returns
        /// the default image for it unless a server is registered under that key.
        /// </summary>
        public static memberItem getAddMemberItem()
        {
            return new memberItem()
            {
                ServerUID = "add member",
                MemberID = "add member",
                Name = "add member",
                _type = MemberType.ADD_MEMBER,
                imageUpdated = false
            };
        }

        //record the image in list
        static Object downloadDicLock = new Object();
        /// <summary>
        /// Maps a member id to every instance waiting for that member's image, so a single finished
        /// check can refresh all of them.
        /// </summary>
        public static ConcurrentDictionary<String, List<memberItem>> downloadingList = new ConcurrentDictionary<string, List<memberItem>>();
        private void addItemToDic(FCInfo info, String memberId)
        {
            //有暂存就不加入dic
            String path = imageCacheHelper.instance.getProfileImageCachePath(info, this.MemberID);
            lock (downloadDicLock)
            {
                // A non-empty cached file means nothing needs to wait, so the instance is not
                // registered.
                if (System.IO.File.Exists(path) && new ZlpFileInfo(path).Length != 0)
                    return;

                if (downloadingList.Keys.Contains(memberId))
                    downloadingList[memberId].Add(this);
                else
                {
                    List<memberItem> memberList = new List<memberItem>();
                    memberList.Add(this);
                    downloadingList[memberId] = memberList;
                }
            }
        }
        private void removeItemDic(FCInfo info, String memberId)
        {
            List<memberItem> toNotify = null;
            lock (downloadDicLock)
            {
                if (downloadingList != null && downloadingList.Keys.Contains(memberId)
                    && downloadingList[memberId] != null && downloadingList[memberId].Count > 0)
                {
                    // The list is copied and removed while the lock is held, but the notifications
                    // are raised after the lock is released. This keeps handlers, which read
                    // MemberImage again, from running inside the lock.
                    toNotify = new List<memberItem>(downloadingList[memberId]);
                    downloadingList[memberId].Clear();
                    List<memberItem> removeOne;
                    downloadingList.TryRemove(memberId, out removeOne);
                }
            }
            if (toNotify != null)
            {
                foreach (memberItem pt in toNotify)
                {
                    pt.RaisePropertyChanged("MemberImage");
                }
            }
        }

        private String getImage()
        {
            String defaultImage = imageCacheHelper.instance.getDefaultProfileImagePath();
            if(this.ServerUID == null || ServerUID == "")
                return defaultImage;

            FCInfo info = null;
            if (serverInfoManager.instance.serverDic.ContainsKey(this.ServerUID))
            {
                info = serverInfoManager.instance.serverDic[this.ServerUID];
            }
            if (info == null)
                return defaultImage;
            String cacheImage = imageCacheHelper.instance.getProfileImageCachePath(info, this.MemberID);

            // imageUpdated means each instance starts at most one check. Later reads only register
            // the instance as waiting and check the cache.
            lock (this)
            {
                this.addItemToDic(info, this.MemberID);
                if (!this.imageUpdated)
                {
                    imageCacheHelper.instance.checkProfileImage(info, this.MemberID, (jsonObj, headers, wcHeaders) =>
                    {
                        // Removing the entry notifies every waiter. Raising again on this instance
                        // refreshes it even if it was already removed from the list.
                        this.removeItemDic(info, this.MemberID);
                        this.RaisePropertyChanged("MemberImage");
                    });
                    this.imageUpdated = true;
                }
            }

            // When the cache is filled, waiters are released here. Their re-reads reach this same
            // branch, but addItemToDic now returns early and there is no entry left, so no further
            // notifications follow.
            if (System.IO.File.Exists(cacheImage)
                && (new ZlpFileInfo(cacheImage).Length != 0))
            {
                this.removeItemDic(info, this.MemberID);
                return cacheImage;
            }
            else
            {
                return defaultImage;
            }
        }
    }

}
