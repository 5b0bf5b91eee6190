/*
 * Tracks one transfer operation for display: its request, its paths, its progress and its failure
 * state. Progress drives isCancelable and DownloadIcon. Setting isFault forces progress to 100 and
 * adds " (failed)" to Name. ImagePath returns a cached Normal thumbnail for Path1 when one larger
 * than 512 bytes exists. Otherwise it starts a download and returns the fallback icon, and
 * thumbnailDownloadHandler raises ImagePath so the binding reads again once the file is usable.
 */
using System;
using System.ComponentModel;
using SyvoTra.Helpers;
using SyvoTra.Module.httpAPI;
using ZetaLongPaths;
using static SyvoTra.Helpers.imageCacheHelper;
using System.IO;
using System.Windows;
using System.Text.RegularExpressions;

namespace SyvoTra.Model.baseModel
{
    public class OPItem : INotifyPropertyChanged {
        public httpBaseRequest request { get; set; }
        public string Aid { get; set; }
        public string Fid { get; set; }
        public string Path1 { get; set; }
        public string Path2 { get; set; }
        public string Local { get; set; }
        public long Size { get; set; }
        public string Cache { get; set; }
        public bool Done { get; set; }
        public string Type { get; set; }
        public bool isCancelable {
            get {
                // For example, 99 is cancelable and 100 is not, and a failed item stops being
                // cancelable because isFault sets progress to 100.
                if (Progress < 100) {
                    return true;
                }
                return false;
            }
        }
        #region UI ...
        public string Name {
            get {
                if (Path1 != "") {
                    // Unlike CategoryItem, there is no fallback pattern, so "/a.jpg" gives ""
                    // because nothing precedes its only slash. Name is announced only by the
                    // isFault setter, not when Path1 changes.
                    Match match = new Regex(@".+\/(.+)", RegexOptions.IgnoreCase).Match(Path1);
                    if (match.Success) {
                        return match.Groups[1].Value + ((_isFault) ? " (failed)" : "");
                    }
                }
                return "";
            }
        }
        public string DownloadIcon {
            get {
                System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
                if (null == assembly) {
                    assembly = System.Reflection.Assembly.GetCallingAssembly();
                }
                // Below 100 shows the delete icon; 100 or above shows the finished icon.
                if (Progress < 100) {
                    return @"pack://application:,,,/" + assembly.GetName().Name + @";component/resource/image/filesPage/filesTransfer/ico-pop-del.png";
                }
                else {
                    return @"pack://application:,,,/" + assembly.GetName().Name + @";component/resource/image/filesPage/filesTransfer/ico-pop-ok.png";
                }
            }
        }
        private bool _isFault;
        public bool isFault {
            get {
                return _isFault;
            }
            set {
                _isFault = value;
                // Writes the backing field directly, so the isCancelable notification in the
                // Progress setter does not fire. Clearing isFault later leaves progress at 100.
                if (_isFault == true) {
                    _Progress = 100;
                }
                RaisePropertyChanged("DownloadIcon");
                RaisePropertyChanged("Progress");
                RaisePropertyChanged("Name");
            }
        }
        private int _Progress;
        public int Progress {
            get {
                return _Progress;
            }
            set {
                _Progress = value;
                RaisePropertyChanged("isCancelable");
                RaisePropertyChanged("DownloadIcon");
                RaisePropertyChanged("Progress");
            }
        }
        private string _ImagePath = "";
        public string ImagePath {
            get {
                if (serverInfoManager.instance.ActiveServer == null) {
                    return "";
                }
                string image = imageCacheHelper.instance.getImageCachePath2(serverInfoManager.instance.ActiveServer.uuid, Path1, Cache, ThumbnailType.Normal);
                if (System.IO.File.Exists(image)) {
                    var fi = new ZlpFileInfo(image);
                    if (fi.Length > 512) {
                        return image;
                    }
                }
                var appInfo = serverInfoManager.instance.ActiveServer;
                if (appInfo != null) {
                    // Every read that finds no usable file requests the download again, with
                    // thumbnailDownloadHandler as the callback.
                    imageCacheHelper.instance.downloadImageThumbnail(appInfo, Path1, image, ThumbnailType.Normal, thumbnailDownloadHandler);
                }

                // Returns the icon set by the constructor unless a caller has replaced it.
                return _ImagePath;
            }
            // Unlike AlbumItem, this setter raises no change.
            set {
                _ImagePath = value;
            }
        }

        #endregion 
        public OPItem() {
            request = null;
            Aid = "";
            Fid = "";
            Path1 = "";
            Path2 = "";
            Local = "";
            Size = 0;
            Cache = "";
            Done = false;
            Type = "";
            Progress = 0;
            // Sets the field directly so the constructor does not run the isFault setter's
            // notifications.
            _isFault = false;

            System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
            if (null == assembly) {
                assembly = System.Reflection.Assembly.GetCallingAssembly();
            }
            ImagePath = @"pack://application:,,,/" + assembly.GetName().Name + @";component/resource/image/ico-noti-apollo.png";
        }
        public OPItem shallowCopy() {
            return this.MemberwiseClone() as OPItem;
        }
        public void progressCallbackHandler(int pg) {
            // Routing the reported value through Progress fires its three notifications, so the
            // bar, the icon and the cancel state update together.
            this.Progress = pg;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public void RaisePropertyChanged(string propertyName) {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// ImagePath is raised only when X-Status-Code joins to exactly "OK" and the cached file
        /// exceeds 512 bytes, so bindings re-read and find the cached file. Two "OK" values join
        /// to "OKOK" and do nothing, as do null
        /// headers.
        /// </summary>
        private void thumbnailDownloadHandler(Newtonsoft.Json.Linq.JObject jObj, System.Net.Http.Headers.HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders) {
            if (headers != null) {
                // HttpHeaders.GetValues throws InvalidOperationException when the response has no
                // X-Status-Code header.
                string xHeader = string.Concat(headers.GetValues("X-Status-Code"));
                if (xHeader != null && "OK" == xHeader && hasUsableThumbnail()) {
                    RaisePropertyChanged("ImagePath");
                }
            }
        }
        /// <summary>
        /// Derives the same Normal cache path as ImagePath and applies the same rule of more than
        /// 512 bytes. It returns false when no server is active.
        /// </summary>
        private bool hasUsableThumbnail() {
            var appInfo = serverInfoManager.instance.ActiveServer;
            if (appInfo == null) {
                return false;
            }
            string image = imageCacheHelper.instance.getImageCachePath2(appInfo.uuid, Path1, Cache, ThumbnailType.Normal);
            return System.IO.File.Exists(image) && new ZlpFileInfo(image).Length > 512;
        }
    }
}
