using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using CommonClass;
using SyvoTra.Helpers;
using SyvoTra.Model;
using SyvoTra.Module.Dialog;
using SyvoTra.Module.DownloadMgr;
using SyvoTra.Module.IPCamMgr;
using SyvoTra.Module.LoginDevice;
using SyvoTra.Module.MusicMgr;
using SyvoTra.Module.UploadMgr;

namespace SyvoTra.ViewModel
{
    /// <summary>
    /// View model of mainPage2, set as its DataContext in the xaml. It holds the sidebar device
    /// list, the task panels and the events through which the page navigates its frame.
    /// </summary>
    public class mainPageViewModel : INotifyPropertyChanged
    {
        public static mainPageViewModel instance;
        public filesPageViewModel filesPageVM;
        public Dialog dialog;

        private Timer _refreshTimer;

        public event PropertyChangedEventHandler PropertyChanged;
        public void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        public delegate void navToPrevEvent();
        public event navToPrevEvent navToPrevEventHandler;

        public delegate void invokeMediaViewer();
        public event invokeMediaViewer invokeMediaViewerHnadler;

        public delegate void invokeFullScreen(bool full);
        public event invokeFullScreen fullScreenHandler;

        /// <summary>
        /// A page playing video in full screen has the side bar hidden (and shown again).
        /// </summary>
        public void fullScreen(bool full)
        {
            fullScreenHandler?.Invoke(full);
        }

        public delegate void reloadFrame(bool isNavCam);
        public event reloadFrame reloadFrameHandler;

        public delegate void firmwareTooOldEvent();
        public event firmwareTooOldEvent fwTooOldHandler;

        public mainPageViewModel()
        {
            instance = this;
            dialog = new Dialog();
            // A photo or video opened in the files or favourites list opens the media viewer.
            vmMediator.Instance.messageEventHandler += (msgType, data, sender) =>
            {
                if (msgType == vmMediatorConstant.MSG_TYPE.INVOKE_MEDIA_VIEWER && invokeMediaViewerHnadler != null)
                    invokeMediaViewerHnadler();
            };
            MusicMgr.instance.trackOpenedHandler += musicTrackOpened;
        }

        private ObservableCollection<DeviceItem> _device_cam_list = new ObservableCollection<DeviceItem>();
        public ObservableCollection<DeviceItem> device_cam_list
        {
            get { return _device_cam_list; }
            set
            {
                _device_cam_list = value;
                RaisePropertyChanged("device_cam_list");
            }
        }

        public string CurrentDeviceName
        {
            get
            {
                FCInfo active = serverInfoManager.instance.ActiveServer;
                if (active == null)
                    return "";
                return active.deviceAlias;
            }
        }

        /// <summary>
        /// The cached profile image of the active device's account, or the default image when none
        /// is cached.
        /// </summary>
        public string profileImage
        {
            get
            {
                if (serverInfoManager.instance.ActiveServer != null)
                {
                    string path = imageCacheHelper.instance.getProfileImageCachePath(serverInfoManager.instance.ActiveServer);
                    if (File.Exists(path))
                        return path;
                }
                return imageCacheHelper.instance.getDefaultProfileImagePath();
            }
        }

        private Visibility _showDownloadPanel = Visibility.Collapsed;
        public Visibility ShowDownloadPanel
        {
            get { return _showDownloadPanel; }
            set
            {
                _showDownloadPanel = value;
                RaisePropertyChanged("ShowDownloadPanel");
            }
        }

        private Visibility _showUploadPanel = Visibility.Collapsed;
        public Visibility ShowUploadPanel
        {
            get { return _showUploadPanel; }
            set
            {
                _showUploadPanel = value;
                RaisePropertyChanged("ShowUploadPanel");
            }
        }

        public int DownloadCount
        {
            get { return DownloadManager.Instance.DownloadItemsList.Count; }
        }

        public int UploadCount
        {
            get { return UploadManager.Instance.UploadItemsList.Count; }
        }

        public string TaskStatus
        {
            get { return DownloadManager.Instance.DownloadingCount.ToString(); }
        }

        private bool _taskEnabled = true;
        public bool TaskEnabled
        {
            get { return _taskEnabled; }
            set
            {
                _taskEnabled = value;
                RaisePropertyChanged("TaskEnabled");
            }
        }

        /// <summary>
        /// While music plays, the big player shows in a window of at least this height and the
        /// small one below it.
        /// </summary>
        private const double MUSIC_BIG_PLAYER_MIN_HEIGHT = 720;

        private bool _musicPanelOpen = false;
        public Visibility visMusicBigGD
        {
            get { return _musicPanelOpen && !isSmallWindow() ? Visibility.Visible : Visibility.Collapsed; }
        }

        public Visibility visMusicSmallGD
        {
            get { return _musicPanelOpen && isSmallWindow() ? Visibility.Visible : Visibility.Collapsed; }
        }

        private bool isSmallWindow()
        {
            return Application.Current.MainWindow.ActualHeight < MUSIC_BIG_PLAYER_MIN_HEIGHT;
        }

        /// <summary>
        /// The length of the track playing, in seconds: the range of the seek sliders.
        /// </summary>
        public double MusicLength { get; private set; }

        /// <summary>
        /// A track that starts playing opens the music panel.
        /// </summary>
        private void musicTrackOpened(double seconds)
        {
            _musicPanelOpen = true;
            MusicLength = seconds;
            RaisePropertyChanged("MusicLength");
            RaisePropertyChanged("visMusicBigGD");
            RaisePropertyChanged("visMusicSmallGD");
        }

        public void MusicClosePannel(object obj)
        {
            MusicMgr.instance.stop();
            _musicPanelOpen = false;
            RaisePropertyChanged("visMusicBigGD");
            RaisePropertyChanged("visMusicSmallGD");
        }

        /// <summary>
        /// Follows the download manager's task status while the page is loaded.
        /// </summary>
        public void addEvent(bool add)
        {
            if (add)
                DownloadManager.Instance.PropertyChanged += Manager_PropertyChanged;
            else
                DownloadManager.Instance.PropertyChanged -= Manager_PropertyChanged;
        }

        private void Manager_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            RaisePropertyChanged(e.PropertyName);
        }

        /// <summary>
        /// Called after sign-in, claim and logout: rebuilds the sidebar, refreshes the header and
        /// shows the dashboard of the active device.
        /// </summary>
        public void UpdateServerInfo()
        {
            UpdateDeviceList();
            RaisePropertyChanged("CurrentDeviceName");
            RaisePropertyChanged("profileImage");

            if (serverInfoManager.instance.ActiveServer == null)
                return;

            IPCamManager.Instance.refreshAddedCamList();
            if (reloadFrameHandler != null)
                reloadFrameHandler(false);
        }

        /// <summary>
        /// One entry per device in serverDic, then the "add device" entry. The selection follows
        /// activeUID; an open camera list stays open.
        /// </summary>
        public void UpdateDeviceList()
        {
            List<string> openCamLists = new List<string>();
            foreach (DeviceItem item in device_cam_list)
            {
                if (item.isShowCamList)
                    openCamLists.Add(item.deviceUuid);
            }

            ObservableCollection<DeviceItem> list = new ObservableCollection<DeviceItem>();
            lock (serverInfoManager.instance.serverDic)
            {
                foreach (string uuid in serverInfoManager.instance.serverDic.Keys.ToList())
                {
                    DeviceItem item = new DeviceItem();
                    item.deviceUuid = uuid;
                    item.deviceSelected = (uuid == serverInfoManager.instance.activeUID);
                    item.isShowCamList = openCamLists.Contains(uuid);
                    list.Add(item);
                }
            }

            DeviceItem addItem = new DeviceItem();
            addItem.deviceUuid = "add device";
            list.Add(addItem);

            device_cam_list = list;
        }

        /// <summary>
        /// Makes uuid the active device (kept for the next sign-in) and shows its dashboard, or the
        /// camera camUid when one is given.
        /// </summary>
        public void UpdateSelectDevice(string uuid, string camUid)
        {
            serverInfoManager.instance.activeUID = uuid;
            LoginDeviceDB.set_active_uuid(uuid);

            if (camUid == "")
            {
                IPCamManager.Instance.clearActiveCamDevice();
                if (reloadFrameHandler != null)
                    reloadFrameHandler(false);
                return;
            }

            IPCamManager.Instance.setActiveCamDevice(camUid);
            if (reloadFrameHandler != null)
                reloadFrameHandler(true);
        }

        /// <summary>
        /// While signed in, the sidebar is rebuilt every minute so that it follows serverDic.
        /// </summary>
        public void ResetTimer()
        {
            StopTimer();
            _refreshTimer = new Timer(CBrefresh, null, 60000, 60000);
        }

        public void StopTimer()
        {
            if (_refreshTimer != null)
            {
                _refreshTimer.Dispose();
                _refreshTimer = null;
            }
        }

        private void CBrefresh(object stateInfo)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                UpdateDeviceList();
            }));
        }

        /// <summary>
        /// One sidebar entry: a device (deviceUuid "add device" marks the add button) and the
        /// cameras IPCamManager lists for it.
        /// </summary>
        public class DeviceItem : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler PropertyChanged;
            public void RaisePropertyChanged(string propertyName)
            {
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }

            public string deviceUuid { get; set; }
            public bool deviceSelected { get; set; }
            public bool isFocusOnCam { get; set; }
            public bool isShowCamList { get; set; }

            public ObservableCollection<IPCamDeviceItem> CamList
            {
                get { return IPCamManager.Instance.getIPCamList(deviceUuid); }
            }

            public Brush BackgroundColor
            {
                get
                {
                    if (deviceSelected && !isFocusOnCam)
                        return new SolidColorBrush(Color.FromRgb(13, 88, 122));
                    return new SolidColorBrush(Colors.Transparent);
                }
            }
        }
    }
}
