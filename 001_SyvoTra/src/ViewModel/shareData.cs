using SyvoTra.Model.baseModel;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace SyvoTra.ViewModel
{
    /// <summary>
    /// The lists and the selected items that the files, favourite and detail pages share: the
    /// files page writes them, the detail panel shows the selected item.
    /// </summary>
    public class shareData : INotifyPropertyChanged
    {
        private static readonly shareData _instance = new shareData();
        public static shareData Instance
        {
            get { return _instance; }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private ObservableCollection<FileItem> _curFileItems = new ObservableCollection<FileItem>();
        private FileItem _curItem;
        private FileItem _curShareItem;
        private FileItem _curItemFav;

        private shareData()
        {
        }

        public filesPageViewModel filesVM { get; set; }

        /// <summary>
        /// The listing of the files view. Replacing it first copies the selected item into
        /// lastSelectedItem, so updateLastSelectItem can select it again in the new list.
        /// </summary>
        public ObservableCollection<FileItem> CurFileItems
        {
            get { return _curFileItems; }
            set
            {
                if (_curItem != null)
                    lastSelectedItem = _curItem.shallowCopy();
                _curFileItems = value;
                RaisePropertyChanged("CurFileItems");
            }
        }

        /// <summary>
        /// The selected item of the files, recent or search view.
        /// </summary>
        public FileItem CurItem
        {
            get { return _curItem; }
            set { _curItem = value; RaisePropertyChanged("CurItem"); }
        }

        /// <summary>
        /// The selected item of the shared view.
        /// </summary>
        public FileItem CurShareItem
        {
            get { return _curShareItem; }
            set { _curShareItem = value; RaisePropertyChanged("CurShareItem"); }
        }

        public FileItem lastSelectedItem { get; set; }

        public ObservableCollection<FileItem> CurImageItems { get; set; }
        public FileItem ActiveImageItem { get; set; }
        public ObservableCollection<FileItem> CurVideoItems { get; set; }
        public FileItem ActiveVideoItem { get; set; }

        /// <summary>
        /// The favourites list and its selected item (favourite page).
        /// </summary>
        public ObservableCollection<FileItem> FavoriteItems { get; set; }
        public FileItem CurItemFav
        {
            get { return _curItemFav; }
            set { _curItemFav = value; RaisePropertyChanged("CurItemFav"); }
        }

        /// <summary>
        /// After the files list was replaced: the item of the new list with the folder and name of
        /// lastSelectedItem becomes the selected item again.
        /// </summary>
        public void updateLastSelectItem()
        {
            FileItem found = findItem(_curFileItems, lastSelectedItem);
            if (found != null)
                CurItem = found;
        }

        /// <summary>
        /// The same for the shared view, whose list the files page holds.
        /// </summary>
        public void updateLastSelectShareItem()
        {
            if (filesVM == null)
                return;
            FileItem found = findItem(filesVM.SharedItems, lastSelectedItem);
            if (found != null)
                CurShareItem = found;
        }

        private static FileItem findItem(ObservableCollection<FileItem> items, FileItem target)
        {
            if (items == null || target == null)
                return null;
            foreach (FileItem i in items)
            {
                if (i.FolderPath == target.FolderPath && i.Name == target.Name)
                    return i;
            }
            return null;
        }
    }
}
