using SyvoTra.Model;
using SyvoTra.Model.baseModel;
using CommonClass;
using Newtonsoft.Json.Linq;
using System;
using System.Windows;
using System.ComponentModel;

namespace SyvoTra.ViewModel
{
    // pathItem interface
    public class pathItem : INotifyPropertyChanged
    {
        #region implement Interface INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;

        public void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        #region Public Interface

        public enum PathType
        {
            /// <summary>
            /// UNKNOWN is the default before a constructor assigns a type. ROOT is 0, and the later
            /// members take 1 to 6 in order. STARTUP is the folder picker's first level, USB a
            /// folder of the box's USB drive.
            /// </summary>
            UNKNOWN = -1,
            ROOT = 0,
            PATH,
            SHAREROOT,
            SHAREPATH,
            RECENT,
            // The path selector dialog's first list (the places to choose from) and the folders
            // of the box's USB drive.
            STARTUP,
            USB,
        }

        public string FolderPath
        {
            get
            {
                return _folderPath;
            }

            set
            {
                _folderPath = value;
            }
        }
        public PathType Type
        {
            get
            {
                return _type;
            }

            set
            {
                _type = value;
            }
        }

        /// <summary>
        /// Only folders can be opened in the path selector; entries are folders unless their
        /// listing says otherwise.
        /// </summary>
        public bool IsDir
        {
            get
            {
                return _isDir;
            }

            set
            {
                _isDir = value;
            }
        }

        public string DisplayName
        {
            get
            {
                return _displayName;
            }

            set
            {
                _displayName = value;
            }
        }

        /// <summary>
        /// Root-like entries (ROOT, SHAREROOT, RECENT) show no separator. Every other type shows
        /// one, UNKNOWN included.
        /// </summary>
        public Visibility visSeparation
        {
            get
            {
                if (_type == PathType.ROOT || _type == PathType.SHAREROOT || _type == PathType.RECENT)
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }
        /// <summary>
        /// The pack URI uses the executing assembly's name, so the image resolves inside this
        /// assembly. Root-like entries get the app icon, and all others get the folder icon.
        /// </summary>
        public string ImagePath
        {
            get
            {
                string imgPath = "";
                System.Reflection.Assembly curAssem = System.Reflection.Assembly.GetExecutingAssembly();

                if (_type == PathType.ROOT || _type == PathType.SHAREROOT || _type == PathType.RECENT)
                {
                    imgPath = @"pack://application:,,,/" + curAssem.GetName().Name + ";component/resource/image/filesPage/ico-path-apollo.png";
                }
                else
                {
                    imgPath = @"pack://application:,,,/" + curAssem.GetName().Name + ";component/resource/image/fileTypes/16/ico-path-folder.png";

                }

                return imgPath;
            }
        }

        #endregion

        #region Private function
        /// <summary>
        /// Private, so callers must give a type, path and name.
        /// </summary>
        private pathItem()
        {

        }

        #endregion
        #region private Data
        public string _folderPath = "";
        private PathType _type = PathType.UNKNOWN;
        private string _displayName = "";
        private bool _isDir = true;

        #endregion

        #region Public Data
        public pathItem(PathType t, string fp, string n)
        {
            _type = t;
            _folderPath = fp;
            _displayName = n;
        }

        /// <summary>
        /// The path is built from the parent query path plus the "n" field. For example, "/docs"
        /// and "a" give "/docs/a", and an empty query path gives "/a".
        /// </summary>
        public pathItem(PathType t, JObject obj, string queryPath)
        {
            _type = t;
            string name = obj.GetValue<string>("n", "");
            _folderPath = queryPath + "/"+ name;
            _displayName = name;
        }

        /// <summary>
        /// An entry of a folder listing with its folder flag "is_dir". A MetaData entry
        /// (isContents false) names itself in "n", as above; an entry of the FileCruiser listing's
        /// "contents" carries its whole path in "path". For example "/shared/a/b" gives "b".
        /// </summary>
        public pathItem(PathType t, JObject obj, string queryPath, bool isContents)
        {
            _type = t;
            if (isContents)
            {
                _folderPath = obj.GetValue<string>("path", "");
                _displayName = PathHelper.GetFileName(_folderPath);
            }
            else
            {
                _displayName = obj.GetValue<string>("n", "");
                _folderPath = queryPath + "/" + _displayName;
            }
            _isDir = obj.GetValue<bool>("is_dir", true);
        }
        #endregion
    }
}
