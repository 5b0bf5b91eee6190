/*
 * Represents one album as a bindable object: factory builds it from a server JSON record, and
 * computed properties give its display values. ImagePath resolves the cover image. The placeholder
 * entry gets a bundled icon. Otherwise the getter returns a HiRes cached thumbnail larger than 512
 * bytes, or it registers the item, keyed by Path, in the shared MemoryObject dictionary and stack
 * and returns the stored fallback path. visContent and visHeader divide one list into header rows
 * and content rows by whether AlbumOwner is empty.
 */
using System;
using System.Windows;
using System.ComponentModel;
using CommonClass;
using SyvoTra.Helpers;
using Newtonsoft.Json.Linq;
using ZetaLongPaths;
using System.Collections.Generic;
using SyvoTra.Module.httpAPI;
using static SyvoTra.Helpers.imageCacheHelper;
using System.IO;

namespace SyvoTra.Model.baseModel
{
    public class AlbumItem : INotifyPropertyChanged {
        #region Property ...

        #region Local Store Value
        private string _ImagePath = "";
        /// <summary>
        /// True only for the entry whose Aid is "-1", the same entry that ImagePath answers with
        /// the add-people icon.
        /// </summary>
        public bool ReadOnlyName {
            get {
                if (Aid == "-1") { return true; }
                return false;
            }
        }
        /// <summary>
        /// visContent and visHeader are exact opposites: an empty AlbumOwner gives a content row
        /// and any other value gives a header row. Neither raises PropertyChanged, so a change to
        /// AlbumOwner reaches bindings only when they read again.
        /// </summary>
        public Visibility visContent {
            get {
                if (AlbumOwner == "") {
                    return Visibility.Visible;
                }
                return Visibility.Collapsed;
            }
        }
        public Visibility visHeader {
            get {
                if (AlbumOwner != "") {
                    return Visibility.Visible;
                }
                return Visibility.Collapsed;
            }
        }
        /// <summary>
        /// factory never sets this, so it stays "" from the constructor and every factory-built
        /// album shows as a content row until a caller fills it.
        /// </summary>
        public string AlbumOwner { get; set; }

        #endregion
        // API Value
        public string Aid { get; set; }
        public string Type { get; set; }
        public string Owner { get; set; }
        public string Name { get; set; }
        public int Count { get; set; }
        public string Union2 { get; set; }
        public string Hide { get; set; }
        public string Path { get; set; }
        public string Perm { get; set; }
        public string Cache { get; set; }
        private bool _share;
        /// <summary>
        /// Unlike the other API values, Share raises PropertyChanged, so a toggle after binding
        /// updates the view.
        /// </summary>
        public bool Share {
            get {
                return _share;
            }
            set {
                _share = value;
                RaisePropertyChanged("Share");
            }
        }
        public int UpdateKey { get; set; }
        public bool isSelect { get; set; }
        public string Fid { get; set; }
        public double Date { get; set; }
        public double UpdateDate { get; set; }
        public int Comment { get; set; }
        public string Country { get; set; }
        public string City { get; set; }
        public string District { get; set; }
        public string Latitude { get; set; }
        public string Longitude { get; set; }
        // Local Source
        public string ImagePath {
            get {
                // 없는 경우 해당 이미지를 받아오도록...
                if (Name == "Add people" || Aid == "-1") {
                    System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
                    if (null == assembly) {
                        assembly = System.Reflection.Assembly.GetCallingAssembly();
                    }
                    // The pack URI needs the assembly short name as its component prefix, so the
                    // icon resolves inside this assembly's resources.
                    return @"pack://application:,,,/" + assembly.GetName().Name + @";component/resource/image/filesPage/ico-add-people@3x.png";
                }
                // Without an active server there is no uuid to key the cache, so the getter
                // returns an empty string rather than the fallback icon.
                if (serverInfoManager.instance.ActiveServer == null) {
                    return "";
                }
                // The cache file path comes from the server uuid, the album Path and Cache;
                // factory sets Cache to the MD5 of Path.
                string image = imageCacheHelper.instance.getImageCachePath2(serverInfoManager.instance.ActiveServer.uuid, Path, Cache, ThumbnailType.HiRes);
                if (System.IO.File.Exists(image)) {
                    var fi = new ZlpFileInfo(image);
                    // Files of 512 bytes or less are not used. For example, a 300-byte file falls
                    // through to the queueing step, while a 2048-byte file is returned at once.
                    if (fi.Length > 512) {
                        return image;
                    }
                }
                // Creates the shared dictionary the first time any album needs a thumbnail.
                if (MemoryObject.memory_album_thumb_view_dic == null) {
                    MemoryObject.memory_album_thumb_view_dic = new Dictionary<string, AlbumItem>();
                }
                // The lock covers both the dictionary check and the stack push, so each Path is
                // registered at most once. The first item read for a Path is kept, and later items
                // with the same Path are neither added nor pushed.
                lock (MemoryObject.memory_album_thumb_view_dic) {
                    if (!MemoryObject.memory_album_thumb_view_dic.ContainsKey(Path)) {
                        // Stamps the item with the server it was queued for, overwriting the uuid
                        // that factory copied from info.
                        uuid = serverInfoManager.instance.ActiveServer.uuid;
                        MemoryObject.memory_album_thumb_view_dic.Add(Path, this);
                        MemoryObject.memory_album_thumb_view_stack.Push(this);
                    }
                }
                // Returns the stored path: the constructor's generic image icon unless the setter
                // has replaced it.
                return _ImagePath;
            }
            set {
                _ImagePath = value;
                RaisePropertyChanged("ImagePath");
            }
        }
        public String DateYM {
            get {
                // Date holds Unix seconds as a double and is passed in its string form to the UTC
                // conversion before formatting. factory fills Date from file_date, or 0 when that
                // value is missing.
                return DateUtil.getDispDateTime(TimeStamp.UnixTimeStampUTC_DataTime(Date.ToString(),true),false);
            }
        }
        public String UpdateDateYM {
            get {
                return DateUtil.getDispDateTime(TimeStamp.UnixTimeStampUTC_DataTime(UpdateDate.ToString(),true), false);
            }
        }

        # endregion
        /// <summary>
        /// factory sets this from info.uuid, and the ImagePath getter overwrites it when it queues
        /// the item.
        /// </summary>
        public string uuid;

        /// <summary>
        /// Every string starts non-null and Hide starts as "0". ImagePath is assigned through its
        /// setter, which raises PropertyChanged before any handler can be attached.
        /// </summary>
        public AlbumItem() {
            Aid = "";
            Type = "";
            Owner = "";
            Name = "";
            Count = 0;
            Union2 = "";
            Hide = "0";
            Path = "";
            Perm = "";
            Cache = "";
            Share = false;
            Fid = "";
            UpdateKey = 0;
            isSelect = false;
            Date = 0;
            UpdateDate = 0;
            Comment = 0;
            Country = "";
            City = "";
            District = "";
            Latitude = "";
            Longitude = "";
            uuid = "";
            AlbumOwner = "";

            System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
            if (null == assembly) {
                assembly = System.Reflection.Assembly.GetCallingAssembly();
            }
            ImagePath = @"pack://application:,,,/" + assembly.GetName().Name + @";component/resource/image/fileTypes/96/ico-filetype-image.png";
        }

        public AlbumItem shallowCopy() {
            // MemberwiseClone copies fields only, so the copy also keeps the same PropertyChanged
            // handlers, because the event's delegate field is copied with the rest.
            return (AlbumItem)this.MemberwiseClone();
        }

        /// <summary>
        /// Returns null when album_id is missing or empty, so callers must check the result before
        /// using it.
        /// </summary>
        public static AlbumItem factory(FCInfo info, JObject item) {
            string aid = item.GetValue<string>("album_id", "");
            if (aid == null || aid == "") {
                return null;
            }
            // shared and comment default to "True" when absent, giving Share true and Comment 1.
            // The comparison is exact, so "true" or "1" gives false and 0.
            var album = new AlbumItem() {
                Aid = aid,
                Type = item.GetValue<string>("album_type", ""),
                Owner = item.GetValue<string>("album_owner", ""),
                Name = item.GetValue<string>("album_name", ""),
                Share = (item.GetValue<string>("shared", "True") == "True"),
                Count = 0,
                Union2 = item.GetValue<string>("album_union", ""),
                Hide = item.GetValue<string>("album_hide", ""),
                Path = item.GetValue<string>("file_path", ""),
                Perm = item.GetValue<string>("permission", ""),
                Date = 0,
                UpdateDate = 0,
                Comment = (item.GetValue<string>("comment", "True") == "True" ? 1 : 0),
                Country = item.GetValue<string>("country", ""),
                City = item.GetValue<string>("city", ""),
                District = item.GetValue<string>("district", ""),
                Latitude = item.GetValue<string>("latitude", ""),
                Longitude = item.GetValue<string>("longitude", "")
            };
            // Count, Date and UpdateDate are read as strings and converted only when non-empty.
            // For example, album_count "12" gives 12, and a missing key gives 0.
            string countStr = item.GetValue<string>("album_count", "");
            album.Count = (countStr == "") ? 0 : Utilities.Convert2.ToInt32(countStr);
            string dateStr = item.GetValue<string>("file_date", "");
            album.Date = (dateStr == "") ? 0 : Utilities.Convert2.ToInt32(dateStr);
            string upDateStr = item.GetValue<string>("album_update", "");
            album.UpdateDate = (upDateStr == "") ? 0 : Utilities.Convert2.ToInt32(upDateStr);
            album.uuid = info.uuid;
            // This MD5 of Path is the cache key that ImagePath passes to the thumbnail cache
            // lookup.
            album.Cache = imageCacheHelper.getMD5(album.Path);
            return album;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public void RaisePropertyChanged(string propertyName) {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
