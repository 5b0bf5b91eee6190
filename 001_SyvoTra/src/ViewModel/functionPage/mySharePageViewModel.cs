using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;

using SyvoTra.Model;
using SyvoTra.Model.baseModel;
using SyvoTra.Properties;

namespace SyvoTra.ViewModel.functionPage
{
    /// <summary>
    /// View model of the my-share page: the folders this account shares with members and the
    /// public links it made, both on the active box. The lists follow memberSharedDataManager and
    /// publicSharedDataManager: each of their updates rebuilds the rows.
    /// </summary>
    public class mySharePageViewModel : INotifyPropertyChanged
    {
        #region events
        public event PropertyChangedEventHandler PropertyChanged;
        private void RaisePropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        public delegate void publicItemsActivedEvent();
        /// <summary>
        /// Raised when a public link row becomes the active one.
        /// </summary>
        public event publicItemsActivedEvent publicItemsActivedHandler;
        #endregion

        /// <summary>
        /// The recent view shows this many of the newest shares of each list.
        /// </summary>
        public const int RECENT_COUNT = 10;

        /// <summary>
        /// The page creates this view model on the UI thread; the managers report from other
        /// threads, so the rows are rebuilt through this context (at once when there is none).
        /// </summary>
        private SynchronizationContext _uiContext;

        public mySharePageViewModel()
        {
            _uiContext = SynchronizationContext.Current;
            memberSharedDataManager.Instance.DataUpdatedEventHandler += () => runOnUI(updateMemberShareItems);
            publicSharedDataManager.Instance.DataUpdatedEventHandler += () => runOnUI(updatePublicShareItems);
        }

        #region properties
        private ObservableCollection<memberShareGUIItem> _memberShareItems = new ObservableCollection<memberShareGUIItem>();
        public ObservableCollection<memberShareGUIItem> MemberShareItems
        {
            get { return _memberShareItems; }
            set
            {
                _memberShareItems = value;
                RaisePropertyChanged("MemberShareItems");
                RaisePropertyChanged("statusString");
            }
        }

        private ObservableCollection<publicShareGUIItem> _publicShareItems = new ObservableCollection<publicShareGUIItem>();
        public ObservableCollection<publicShareGUIItem> PublicShareItems
        {
            get { return _publicShareItems; }
            set
            {
                _publicShareItems = value;
                RaisePropertyChanged("PublicShareItems");
                RaisePropertyChanged("statusString");
            }
        }

        /// <summary>
        /// Recent shows the newest RECENT_COUNT shares of each list, newest first: links by their
        /// date, member shares (which carry no time) by the order the box lists them, oldest
        /// first. All shows every share by name.
        /// </summary>
        private bool _showRecent = true;
        public bool ShowRecent
        {
            get { return _showRecent; }
            set
            {
                if (_showRecent == value)
                    return;
                _showRecent = value;
                RaisePropertyChanged("ShowRecent");
                RaisePropertyChanged("ShowAll");
                updateMemberShareItems();
                updatePublicShareItems();
            }
        }

        public bool ShowAll
        {
            get { return !_showRecent; }
            set { ShowRecent = !value; }
        }

        private memberShareGUIItem _activeMemberShareItem;
        public memberShareGUIItem ActiveMemberShareItem
        {
            get { return _activeMemberShareItem; }
            set
            {
                _activeMemberShareItem = value;
                RaisePropertyChanged("ActiveMemberShareItem");
            }
        }

        private publicShareGUIItem _activePublicShareItem;
        public publicShareGUIItem ActivePublicShareItem
        {
            get { return _activePublicShareItem; }
            set
            {
                _activePublicShareItem = value;
                RaisePropertyChanged("ActivePublicShareItem");
            }
        }

        /// <summary>
        /// The detail page of the member-share list; the page hands it over once built.
        /// </summary>
        public memberShareDetailPageViewModel DetailViewModel { get; set; }

        private int _memberLinkSelectCount = 0;
        public int memberLinkSelectCount
        {
            get { return _memberLinkSelectCount; }
            set
            {
                _memberLinkSelectCount = value;
                RaisePropertyChanged("memberLinkSelectCount");
                RaisePropertyChanged("statusString");
            }
        }

        private int _publicLinkSelectCount = 0;
        public int publicLinkSelectCount
        {
            get { return _publicLinkSelectCount; }
            set
            {
                _publicLinkSelectCount = value;
                RaisePropertyChanged("publicLinkSelectCount");
                RaisePropertyChanged("statusString");
            }
        }

        public string statusString
        {
            get
            {
                int selected = _memberLinkSelectCount + _publicLinkSelectCount;
                string status = string.Format(Resources.files_items, (MemberShareItems.Count + PublicShareItems.Count).ToString());
                if (selected > 0)
                {
                    status += "   ";
                    status += (selected == 1) ? Resources.files_select1item : string.Format(Resources.files_select2items, selected.ToString());
                }
                return status;
            }
        }
        #endregion

        /// <summary>
        /// Shows the cached shares of the active box at once and asks the box for both lists;
        /// the replies rebuild the rows.
        /// </summary>
        public void reloadData()
        {
            if (serverInfoManager.instance.ActiveServer == null)
            {
                MemberShareItems = new ObservableCollection<memberShareGUIItem>();
                PublicShareItems = new ObservableCollection<publicShareGUIItem>();
                return;
            }
            string uid = serverInfoManager.instance.ActiveServer.uuid;
            memberInfoManager.Instance.updateData();
            memberSharedDataManager.Instance.updateData(uid);
            publicSharedDataManager.Instance.updateList(uid);
            updateMemberShareItems();
            updatePublicShareItems();
        }

        public void activeMemberShareItemChanged(object item)
        {
            ActiveMemberShareItem = item as memberShareGUIItem;
            if (DetailViewModel != null)
            {
                DetailViewModel.ActiveShare = ActiveMemberShareItem;
            }
        }

        public void activePublicShareItemChanged(object item)
        {
            ActivePublicShareItem = item as publicShareGUIItem;
            if (ActivePublicShareItem != null && publicItemsActivedHandler != null)
            {
                publicItemsActivedHandler();
            }
        }

        /// <summary>
        /// One row per shared folder, with every member it is shared to.
        /// </summary>
        private void updateMemberShareItems()
        {
            List<memberShareGUIItem> rows = new List<memberShareGUIItem>();
            memberSharedDataManager mgr = memberSharedDataManager.Instance;
            foreach (sharedFolderItem sfi in mgr.shareFolderList.ToList())
            {
                if (rows.Any(r => r.FullPath == sfi.FullPath))
                    continue;
                rows.Add(new memberShareGUIItem(sfi.FullPath, mgr.shareFolderList.Where(s => s.FullPath == sfi.FullPath).ToList()));
            }
            if (_showRecent)
            {
                rows = rows.Skip(Math.Max(0, rows.Count - RECENT_COUNT)).Reverse().ToList();
            }
            else
            {
                rows = rows.OrderBy(r => r.Name).ToList();
            }
            MemberShareItems = new ObservableCollection<memberShareGUIItem>(rows);
            // The detail page keeps showing the active folder while it is still shared.
            if (ActiveMemberShareItem != null)
            {
                activeMemberShareItemChanged(rows.FirstOrDefault(r => r.FullPath == ActiveMemberShareItem.FullPath));
            }
        }

        private void updatePublicShareItems()
        {
            List<publicSharedData> links = new List<publicSharedData>();
            publicSharedDataManager mgr = publicSharedDataManager.Instance;
            lock (mgr.pathToObjDic)
            {
                links.AddRange(mgr.PublicSharedFolders);
            }
            lock (mgr.albumIdToObjDic)
            {
                links.AddRange(mgr.PublicSharedAlbums);
            }
            List<publicShareGUIItem> rows;
            if (_showRecent)
            {
                rows = links.OrderBy(l => l.date).Skip(Math.Max(0, links.Count - RECENT_COUNT)).Reverse().Select(l => new publicShareGUIItem(l)).ToList();
            }
            else
            {
                rows = links.Select(l => new publicShareGUIItem(l)).OrderBy(r => r.Name).ToList();
            }
            PublicShareItems = new ObservableCollection<publicShareGUIItem>(rows);
        }

        private void runOnUI(Action action)
        {
            if (_uiContext == null)
            {
                action();
                return;
            }
            _uiContext.Post(state => action(), null);
        }
    }
}
