using System;
using System.ComponentModel;
using CommonClass;

namespace SyvoTra.Model.baseModel
{
    /// <summary>
    /// The item the info panel of a memories page shows: one selected photo, video or album. obj is
    /// the list item it was made from (PhotoItem or AlbumItem). time is the item's date: seconds for
    /// an album (AlbumItem.UpdateDate), milliseconds for a photo or video (Exif).
    /// </summary>
    public class FileInfoItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// What the panel shows under the date; the album's owner for an album.
        /// </summary>
        public class ImageData
        {
            public string Phototaker { get; set; }
        }

        public string Path { get; set; }
        public string Aid { get; set; }
        public long Size { get; set; }
        public double Time { get; set; }
        public bool HasComment { get; set; }
        public bool IsShared { get; set; }
        public int DuplicatedNum { get; set; }
        public bool Favorite { get; set; }
        public bool ExifOK { get; set; }
        public object obj { get; set; }
        public ImageData imageData { get; set; }

        private string _name = "";
        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                RaisePropertyChanged("Name");
            }
        }

        /// <summary>
        /// The folder of Path: "/home_u/pics/a.jpg" gives "/home_u/pics".
        /// </summary>
        public string Folder
        {
            get
            {
                int idx = Path.LastIndexOf('/');
                return idx > 0 ? Path.Substring(0, idx) : "";
            }
        }

        /// <summary>
        /// The item's date in local time.
        /// </summary>
        public DateTime Update
        {
            get
            {
                if (obj is AlbumItem)
                    return TimeStamp.UnixTimeStampUTC_DataTime(Time.ToString(), true);
                return TimeStamp.UnixTimeStampUTCMS_DataTime(Time.ToString());
            }
        }

        public FileInfoItem(string path, long size, double time, bool hasComment, bool isShared, int dupNum, bool favorite, object obj, bool exifOK = false)
        {
            Path = path ?? "";
            Aid = "";
            Size = size;
            Time = time;
            HasComment = hasComment;
            IsShared = isShared;
            DuplicatedNum = dupNum;
            Favorite = favorite;
            this.obj = obj;
            ExifOK = exifOK;
            int idx = Path.LastIndexOf('/');
            _name = idx >= 0 ? Path.Substring(idx + 1) : Path;
            imageData = new ImageData() { Phototaker = "" };
            AlbumItem album = obj as AlbumItem;
            if (album != null)
            {
                imageData.Phototaker = album.Owner;
                if (memberInfoManager.Instance.MembersDic.ContainsKey(album.Owner))
                    imageData.Phototaker = memberInfoManager.Instance.MembersDic[album.Owner].Name;
            }
        }
    }
}
