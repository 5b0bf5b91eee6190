using CommonClass;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace SyvoTra.Model.baseModel
{
    /// <summary>
    /// A folder of the selective-sync tree, also a row of the selectsync table (Email, Uuid,
    /// Folder). Folder is the path below the root folder in backslash form, e.g. "\Camera_Upload\Phone".
    /// The selectsync readers look rows up by the lowercased e-mail and the first 8 characters of
    /// the uuid, so rows are made that way.
    /// </summary>
    public class syncFolderItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public void RaisePropertyChanged(String propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private bool _isSelected = false;

        public String Email { get; set; }
        public String Uuid { get; set; }
        public String Folder { get; set; }
        public String Name { get; set; }
        public Boolean isReadonly { get; set; }
        public syncFolderItem parent { get; set; }
        /// <summary>
        /// The page view model that shows the tree.
        /// </summary>
        public object parentVM { get; set; }
        public ObservableCollection<syncFolderItem> ChildFolders { get; set; }
        public Boolean IsSelected
        {
            get { return _isSelected; }
            set { _isSelected = value; RaisePropertyChanged("IsSelected"); }
        }

        public syncFolderItem()
        {
            Email = "";
            Uuid = "";
            Folder = "";
            Name = "";
            isReadonly = false;
            ChildFolders = new ObservableCollection<syncFolderItem>();
        }

        /// <summary>
        /// A null children list starts empty.
        /// </summary>
        public syncFolderItem(bool isSelected, string name, string folder, ObservableCollection<syncFolderItem> children, bool readOnly, syncFolderItem parentItem) : this()
        {
            _isSelected = isSelected;
            Name = name;
            Folder = folder;
            if (children != null)
            {
                ChildFolders = children;
            }
            isReadonly = readOnly;
            parent = parentItem;
        }

        /// <summary>
        /// A root folder from a MetaData list entry (n is its name), for the signed-in account.
        /// An entry without a name gives null. Entries read alike for every model.
        /// </summary>
        public static syncFolderItem factoryViaMedata(JObject item, string uuid, bool isGen1)
        {
            string name = item.GetValue<string>("n", "");
            if (name == "")
            {
                return null;
            }
            syncFolderItem sfi = new syncFolderItem(false, name, "\\" + name, null, false, null);
            sfi.Email = serverInfoManager.instance.login_email.ToLower();
            sfi.Uuid = (uuid.Length > 8) ? uuid.Substring(0, 8) : uuid;
            return sfi;
        }

        /// <summary>
        /// A selected folder stands for its whole subtree; otherwise the selected folders below it.
        /// </summary>
        public List<syncFolderItem> getSelectedList()
        {
            List<syncFolderItem> list = new List<syncFolderItem>();
            if (IsSelected)
            {
                list.Add(this);
                return list;
            }
            foreach (syncFolderItem child in ChildFolders)
            {
                list.AddRange(child.getSelectedList());
            }
            return list;
        }
    }
}
