using CommonClass;
using Newtonsoft.Json.Linq;
using SyvoTra.Helpers;
using SyvoTra.Model;
using SyvoTra.Model.baseModel;
using SyvoTra.Module.httpAPI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net.Http.Headers;
using System.Windows;

namespace SyvoTra.ViewModel
{
    /// <summary>
    /// The dashboard: the storage used on the active box (a ring and its percentage), the members
    /// with their usage, the box's notifications, and the ways to the settings and the support
    /// report.
    /// </summary>
    public class homePageViewModel : INotifyPropertyChanged
    {
        public delegate void navSettingHandler();
        public delegate void navSupportHandler();
        public event navSettingHandler navSettingEventHandler;
        public event navSupportHandler navSupportEventHandler;

        public event PropertyChangedEventHandler PropertyChanged;
        public void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Radius of the capacity ring, in pixels.
        /// </summary>
        private const double RING_RADIUS = 80;

        /// <summary>
        /// Centre of the capacity ring; the page keeps X at half the width of the ring's area.
        /// </summary>
        public Point center = new Point(RING_RADIUS + 10, RING_RADIUS + 10);

        private double _usedPercent;
        private ObservableCollection<memberItem> _memberlist1 = new ObservableCollection<memberItem>();
        private ObservableCollection<memberItem> _memberlist2 = new ObservableCollection<memberItem>();
        private Visibility _visMoreMember1 = Visibility.Collapsed;
        private Visibility _visMoreMember2 = Visibility.Collapsed;
        private notificationPageViewModel _notiVM = new notificationPageViewModel();

        public RelayCommand cmdSetting { get; set; }
        public RelayCommand cmdSupport { get; set; }

        public homePageViewModel()
        {
            cmdSetting = new RelayCommand(o => navSettingEventHandler?.Invoke());
            cmdSupport = new RelayCommand(o => navSupportEventHandler?.Invoke());
        }

        /// <summary>
        /// The members of a box of modelID 1 (memberlist1) or 2 (memberlist2); the page shows the
        /// strip of the active box's model.
        /// </summary>
        public ObservableCollection<memberItem> memberlist1
        {
            get { return _memberlist1; }
        }
        public ObservableCollection<memberItem> memberlist2
        {
            get { return _memberlist2; }
        }

        public Visibility visMoreMember1
        {
            get { return _visMoreMember1; }
            set { _visMoreMember1 = value; RaisePropertyChanged("visMoreMember1"); }
        }
        public Visibility visMoreMember2
        {
            get { return _visMoreMember2; }
            set { _visMoreMember2 = value; RaisePropertyChanged("visMoreMember2"); }
        }

        public Visibility visGD2Member
        {
            get
            {
                if (serverInfoManager.instance.ActiveServer != null && serverInfoManager.instance.ActiveServer.modelID == 2)
                    return Visibility.Visible;
                return Visibility.Collapsed;
            }
        }
        public Visibility visGD1Member
        {
            get { return visGD2Member == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible; }
        }

        /// <summary>
        /// The box's notifications, as the notification page lists them.
        /// </summary>
        public notificationPageViewModel notiVM
        {
            get { return _notiVM; }
        }

        public double UsedPercent
        {
            get { return _usedPercent; }
        }

        /// <summary>
        /// For example "75.0% used".
        /// </summary>
        public string UsedText
        {
            get { return (_usedPercent / 100).ToString("0.0%") + " " + Properties.Resources.home_used; }
        }

        public Point capacityCenter
        {
            get { return center; }
        }

        public Point capacityStartPoint
        {
            get { return new Point(center.X, center.Y - RING_RADIUS); }
        }

        /// <summary>
        /// End of the used arc, clockwise from the top; a full ring stops just short of the start,
        /// as an arc cannot end where it begins.
        /// </summary>
        public Point capacityEndPoint
        {
            get
            {
                double angle = 360 * Math.Min(_usedPercent, 99.99) / 100 - 90;
                return new Point(center.X + RING_RADIUS * Math.Cos(angle * Math.PI / 180), center.Y + RING_RADIUS * Math.Sin(angle * Math.PI / 180));
            }
        }

        public bool capacityLargeArc
        {
            get { return _usedPercent > 50; }
        }

        public Size capacityRadius
        {
            get { return new Size(RING_RADIUS, RING_RADIUS); }
        }

        /// <summary>
        /// Subscribes to the box changes while the page is shown.
        /// </summary>
        public void addEvent(bool enable)
        {
            if (enable)
                serverInfoManager.instance.serverInfoUpdatedEventHandler += serverInfoUpdated;
            else
                serverInfoManager.instance.serverInfoUpdatedEventHandler -= serverInfoUpdated;
        }

        private void serverInfoUpdated(object sender, serverInfoUpdateEventArgs e)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() => { reloadPage(); }));
        }

        /// <summary>
        /// Asks the active box for the usage of its users, and lists its notifications. The ring
        /// shows the signed-in user's usage of their quota, or of the box when they have none.
        /// </summary>
        public void reloadPage()
        {
            RaisePropertyChanged("visGD2Member");
            RaisePropertyChanged("visGD1Member");
            if (serverInfoManager.instance.ActiveServer == null)
                return;

            FCInfo info = serverInfoManager.instance.ActiveServer.shallowCopy();
            memberInfoManager.Instance.updateData();
            _notiVM.showNotification();

            ZendafenAPI.getUserUsedSize(info, delegate (JObject jObj, HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
            {
                if (jObj == null || jObj.GetValue("size_list") == null)
                    return;

                List<memberItem> members = new List<memberItem>();
                double percent = -1;
                foreach (JObject item in jObj.GetValue("size_list"))
                {
                    userCapacityInfo cap = userCapacityInfo.factory(item, info.uuid);
                    memberItem mi = new memberItem()
                    {
                        ServerUID = info.uuid,
                        MemberID = cap.userId,
                        Name = memberInfoManager.Instance.MembersDic.ContainsKey(cap.userId) ? memberInfoManager.Instance.MembersDic[cap.userId].Name : cap.userId,
                        UserQuota = cap.quota,
                        UsedSize = cap.used_size
                    };
                    members.Add(mi);
                    if (cap.userId == info.username)
                    {
                        long total = cap.quota > 0 ? cap.quota : info.totalSize;
                        percent = total > 0 ? Math.Min(100.0, cap.used_size * 100.0 / total) : 0;
                    }
                }

                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (serverInfoManager.instance.ActiveServer == null || serverInfoManager.instance.ActiveServer.uuid != info.uuid)
                        return;
                    ObservableCollection<memberItem> list = (info.modelID == 2) ? _memberlist2 : _memberlist1;
                    list.Clear();
                    foreach (memberItem mi in members)
                        list.Add(mi);
                    if (percent >= 0)
                        _usedPercent = percent;
                    updateCapacityUI();
                }));
            });
        }

        /// <summary>
        /// Redraws the ring around center with the last known usage.
        /// </summary>
        public void updateCapacityUI()
        {
            RaisePropertyChanged("UsedPercent");
            RaisePropertyChanged("UsedText");
            RaisePropertyChanged("capacityCenter");
            RaisePropertyChanged("capacityStartPoint");
            RaisePropertyChanged("capacityEndPoint");
            RaisePropertyChanged("capacityLargeArc");
        }
    }
}
