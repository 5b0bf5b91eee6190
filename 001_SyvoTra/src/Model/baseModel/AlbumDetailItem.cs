/*
 * Holds the details of one file within an album as a bindable object. The constructor gives every
 * string an empty value and every number zero, and both permission flags start true. coverVis is
 * the only property whose setter raises PropertyChanged; the other properties are plain
 * auto-properties, so a binding sees later changes to them only if it reads them again.
 */
using CommonClass;
using System.ComponentModel;
using System.Windows;

namespace SyvoTra.Model.baseModel
{
    public class AlbumDetailItem : INotifyPropertyChanged {
        public AlbumDetailItem() {
            Aid = "";
            Fid = "";
            Path = "";
            Size = 0;
            Cache = "";
            Updatekey = 0;
            Favorite = false;
            Comment = 0;
            Exif = 0;
            Mtime = 0;
            Thumb = false;
            ThumbHQ = false;
            ThumbQV = false;
            // Both permission flags default to true rather than false, so an item built without
            // permission data starts with both allowed.
            FilePermission = true;
            AlbumPermission = true;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public void RaisePropertyChanged(string propertyName) {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// Starts Hidden rather than Collapsed, so the cover marker stays invisible but still takes
        /// its layout space until a caller changes it.
        /// </summary>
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

        public string Aid { get; set; }
        public string Fid { get; set; }
        public string Path { get; set; }
        public long Size { get; set; }
        public string Cache { get; set; }
        public bool Favorite { get; set; }
        public int Comment { get; set; }
        public int Updatekey { get; set; }
        public double Exif { get; set; }
        public double Mtime { get; set; }
        public bool Thumb { get; set; }
        public bool ThumbHQ { get; set; }
        public bool ThumbQV { get; set; }
        public bool FilePermission { get; set; }
        public bool AlbumPermission { get; set; }
    }
}
