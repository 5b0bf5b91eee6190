/*
 * Represents one file in a listing as a bindable object. Setting Path derives Name from the last
 * path segment and sets IsImage and IsVideo from the path. A non-empty DateTitle turns the same
 * object into a date header row by switching visHeader on and visContent off. Favorite and
 * DuplicatedNum drive computed display properties that are rebuilt on each read but never
 * announced.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using SyvoTra.Helpers;
using SyvoTra.Module.httpAPI;

namespace SyvoTra.Model.baseModel
{
    public class CategoryItem : INotifyPropertyChanged {
        #region Property ...

        // File Path
        private string _Path = "";
        public string Path {
            get {
                return _Path;
            }
            set {
                // An empty value is ignored completely, so Name, IsImage and IsVideo keep whatever
                // values they already had.
                if (value == "") {
                    return;
                }
                _Path = value;
                Name = "";
                // The greedy pattern takes the text after the last slash: "/photo/2020/a.jpg"
                // gives "a.jpg". It needs at least one character before that slash, so "/photo"
                // fails here, and "/photo/" also fails because nothing follows its last slash.
                Match match = new Regex(@".+\/(.+)", RegexOptions.IgnoreCase).Match(_Path);
                if (match.Success) {
                    Name = match.Groups[1].Value;
                }
                else {
                    // The fallback takes the first segment after a slash: "/photo" and "/photo/"
                    // both give "photo". A path with no slash at all leaves Name as "".
                    match = new Regex(@"\/([^\/]+)", RegexOptions.IgnoreCase).Match(_Path);
                    if (match.Success) {
                        Name = match.Groups[1].Value;
                    }
                }
                // Both flags go through their setters, so each raises its own change after Name
                // has been set.
                IsImage = Utilities.isImage(_Path);
                IsVideo = Utilities.isVideo(_Path);
            }
        }
        // Date Header
        public Visibility visContent {
            get {
                if (DateTitle == "") {
                    return Visibility.Visible;
                }
                return Visibility.Collapsed;
            }
        }
        public Visibility visHeader {
            get {
                if (DateTitle != "") {
                    return Visibility.Visible;
                }
                return Visibility.Collapsed;
            }
        }
        // Album Pick Cover
        private Visibility _coverVis = Visibility.Hidden;
        public Visibility coverVis {
            get {
                return _coverVis;
            }
            set {
                _coverVis = value;
                RaisePropertyChanged("coverVis");
            }
        }
        /// <summary>
        /// This is the inverse of ZendafenMisc.isAnyWherePath for the current Path.
        /// </summary>
        public bool EnableNonAnyWherePath {
            get {
                if (ZendafenMisc.isAnyWherePath(Path)) {
                    return false;
                }
                return true;
            }
        }
        public double Exif { get; set; }
        public double ExifSort { get; set; }
        public double Mtime { get; set; }
        public int ExifOK { get; set; }
        public long Size { get; set; }
        public bool Thumb { get; set; }
        public bool ThumbQV { get; set; }
        public bool ThumbHQ { get; set; }
        public bool Favorite { get; set; }
        public int Comment { get; set; }
        public int UpdateKey { get; set; }
        public string Cache { get; set; }
        public string DateTitle { get; set; }
        public string Duration { get; set; }
        public string Fid { get; set; }
        public string Aid { get; set; }
        public string BinUuid { get; set; }
        public bool Transcode { get; set; }
        public string GPSLatitude { get; set; }
        public string GPSLongitude { get; set; }
        public int DuplicatedNum { get; set; }
        /// <summary>
        /// True for any positive count; 0 or a negative count gives false.
        /// </summary>
        public bool DuplicatedVis {
            get {
                if (DuplicatedNum > 0) {
                    return true;
                }
                return false;
            }
        }
        /// <summary>
        /// Rebuilt on every read. Favorite raises no change, so FavImage and FavVis refresh in
        /// bindings only when they read again.
        /// </summary>
        public string FavImage {
            get {
                System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
                if (null == assembly) {
                    assembly = System.Reflection.Assembly.GetCallingAssembly();
                }
                string path = @"pack://application:,,,/" + assembly.GetName().Name + @";component/resource/image/filesPage/ico-img-fav-n.png";
                if (Favorite) {
                    path = @"pack://application:,,,/" + assembly.GetName().Name + @";component/resource/image/filesPage/ico-img-fav.png";
                }
                return path;
            }
        }
        public Visibility FavVis {
            get {
                if (Favorite) {
                    return Visibility.Visible;
                }
                return Visibility.Collapsed;
            }
        }
        // Status ...
        private bool _isSelect;
        public bool isSelect {
            get {
                return _isSelect;
            }
            set {
                _isSelect = value;
                RaisePropertyChanged("isSelect");
            }
        }
        // UI Store
        private string _Name;
        /// <summary>
        /// Raising IsImage and IsVideo here means the Path setter announces them once with their
        /// old values and again, from their own setters, with the new values.
        /// </summary>
        public string Name {
            get {
                return _Name;
            }
            set {
                _Name = value;
                RaisePropertyChanged("Name");
                RaisePropertyChanged("IsImage");
                RaisePropertyChanged("IsVideo");
            }
        }
        public string uuid;
        private bool _isImage;
        public bool IsImage {
            get {
                return _isImage;
            }
            set {
                _isImage = value;
                RaisePropertyChanged("IsImage");
            }
        }
        private bool _isVideo;
        public bool IsVideo {
            get {
                return _isVideo;
            }
            set {
                _isVideo = value;
                RaisePropertyChanged("IsVideo");
            }
        }
        /// <summary>
        /// Starts null from the constructor, so readers must check it before use.
        /// </summary>
        public List<CategoryItem> dupList;
        // Permission...
        public bool FilePermission { get; set; }
        public bool AlbumPermission { get; set; }

        #endregion
        /// <summary>
        /// Path = "" is a no-op through the setter, so Name stays null until a non-empty Path
        /// arrives, and IsImage true and IsVideo false stand as the defaults.
        /// </summary>
        public CategoryItem() {
            Path = "";
            Exif = 0;
            ExifOK = 0;
            Mtime = 0;
            Size = 0;
            Thumb = false;
            ThumbQV = false;
            ThumbHQ = false;
            Favorite = false;
            Comment = 0;
            UpdateKey = 0;
            DateTitle = "";
            Cache = "";
            Duration = "";
            isSelect = false;
            BinUuid = "";
            DuplicatedNum = 0;
            uuid = "";
            dupList = null;
            IsImage = true;
            IsVideo = false;
            FilePermission = true;
            AlbumPermission = true;
            GPSLatitude = "0";
            // The GPS values are strings, and they default to "0" rather than "".
            GPSLongitude = "0";
            Transcode = false;
        }

        public CategoryItem shallowCopy() {
            // The copy shares dupList and the PropertyChanged handlers with the original, because
            // MemberwiseClone copies only references.
            return (CategoryItem)this.MemberwiseClone();
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public void RaisePropertyChanged(string propertyName) {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
