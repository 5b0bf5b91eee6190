/*
 * Hosts the app's sidebar and a navigation frame (WorkingAreaContainer) that shows one content
 * page at a time. Sidebar clicks call navigate helpers, which fetch cached pages from the
 * pageManager singleton and navigate the frame. After each navigation, the new page's class name
 * picks which of six highlight flags is true, and PropertyChanged pushes the change to bindings.
 * The view model is taken from DataContext when the page is constructed; its events drive back
 * navigation, the media viewer, full screen, frame reloads and the firmware warning. Device and
 * camera buttons change the selection flags on the items in vm.device_cam_list.
 */
using SyvoTra.ViewModel;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using System.ComponentModel;
using System.Windows.Media.Animation;
using SyvoTra.View.functionPage;
using SyvoTra.View.Preferences;
using SyvoTra.Properties;
using SyvoTra.ViewModel.Preferences;
using SyvoTra.Module.UploadMgr;
using SyvoTra.Module.DownloadMgr;
using SyvoTra.ViewModel.functionPage;
using SyvoTra.Model;
using System.ServiceModel;
using SyvoTra.Module.Dialog;
using SyvoTra.Module.ConnectionMgr;
using System.Collections.ObjectModel;
using SyvoTra.View.IPCamPage;
using SyvoTra.Module.IPCamMgr;
using SyvoTra.ViewModel;
using SyvoTra.Module.MusicMgr;
using SyvoTra.Module.NotificationMgr;

namespace SyvoTra.View
{
    /// <summary>
    /// Interaction logic for mainPage2.xaml
    /// </summary>
    public partial class mainPage2 : Page, INotifyPropertyChanged
    {
        /// <summary>
        /// Raised only by the six sidebar highlight properties below; the view model raises its own
        /// notifications separately.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        public void RaisePropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Set to true at the end of initialize whether or not a view model was found; the
        /// constructor tests it on a fresh instance, where it is still false.
        /// </summary>
        private bool bInit = false;
        /// <summary>
        /// Cast from DataContext in initialize and null if DataContext was null then; most handlers
        /// below use it without a null check, so the view model has to be in place at construction.
        /// </summary>
        mainPageViewModel vm;
        /// <summary>
        /// Created in initialize and used only by updateFwHandler to show the firmware warning.
        /// </summary>
        Module.Dialog.Dialog dlg;

        public mainPage2()
        {
            // InitializeComponent runs before initialize so that a DataContext assigned in the
            // XAML is already in place when initialize reads it.
            InitializeComponent();
            
            if (!bInit)
            {
                this.initialize();
            }

            // These gestures live on the static NavigationCommands, so clearing them affects the
            // whole application: keyboard and mouse shortcuts for back and forward stop working,
            // and the frame changes pages only through this page's own controls.
            NavigationCommands.BrowseBack.InputGestures.Clear();
            NavigationCommands.BrowseForward.InputGestures.Clear();
        }

        /// <summary>
        /// Each of the six flags marks one sidebar entry; updateUIByActivePage sets them together,
        /// so at most one is true after it runs.
        /// </summary>
        bool _dashboardActive = false;
        /// <summary>
        /// The setter raises PropertyChanged on every assignment, even when the value does not
        /// change.
        /// </summary>
        public bool dashboardActive
        {
            get { return _dashboardActive; }
            set {
                _dashboardActive = value; RaisePropertyChanged("dashboardActive");
            }
        }

        bool _filesActive = false;
        public bool filesActive
        {
            get { return _filesActive; }
            set
            {
                _filesActive = value; RaisePropertyChanged("filesActive");
            }
        }

        bool _memoryActive = false;
        public bool memoryActive
        {
            get { return _memoryActive; }
            set
            {
                _memoryActive = value; RaisePropertyChanged("memoryActive");
            }
        }

        bool _myShareActive = false;
        public bool myShareActive
        {
            get { return _myShareActive; }
            set
            {
                _myShareActive = value; RaisePropertyChanged("myShareActive");
            }
        }

        bool _favoriteActive = false;
        public bool favoriteActive
        {
            get { return _favoriteActive; }
            set
            {
                _favoriteActive = value; RaisePropertyChanged("favoriteActive");
            }
        }

        bool _trashActive = false;
        public bool trashActive
        {
            get { return _trashActive; }
            set
            {
                _trashActive = value; RaisePropertyChanged("trashActive");
            }
        }

        /// <summary>
        /// Casts DataContext to the view model and subscribes page handlers to its events.
        /// IPCamManager's updateMainPageEvent is routed to updateCamInfo.
        /// </summary>
        private void initialize()
        {
            if (DataContext != null)
            {
                // Throws InvalidCastException if DataContext holds anything other than a
                // mainPageViewModel.
                this.vm = (mainPageViewModel)DataContext;
                vm.navToPrevEventHandler += new mainPageViewModel.navToPrevEvent(this.navigatePrevPage);
                vm.invokeMediaViewerHnadler += new mainPageViewModel.invokeMediaViewer(this.invokeMediaViewer);
                vm.fullScreenHandler += new mainPageViewModel.invokeFullScreen(this.fullScreenHandler);
                vm.reloadFrameHandler += new mainPageViewModel.reloadFrame(this.reloadFramePage);
                vm.fwTooOldHandler += new mainPageViewModel.firmwareTooOldEvent(updateFwHandler);
                IPCamManager.Instance.updateMainPageEventHandler += new IPCamManager.updateMainPageEvent(updateCamInfo);
            }
            bInit = true;

            // The dialog is created even when no view model was found.
            dlg = new Module.Dialog.Dialog();
        }

        public void reset_profileImage()
        {
        }

        /// <summary>
        /// Paired with Page_UnLoaded: addEvent(true) here and addEvent(false) there. Both task
        /// panels start hidden each time the page loads.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            vm.addEvent(true);

            vm.ShowDownloadPanel = Visibility.Collapsed;
            vm.ShowUploadPanel = Visibility.Collapsed;

            // Re-raised after the panel visibilities change so that bindings read TaskStatus
            // again.
            vm.RaisePropertyChanged("TaskStatus");
        }

        /// <summary>
        /// This method and the three after it only forward to the view model, so other code that
        /// holds this page can trigger those actions.
        /// </summary>
        public void UpdateServerInfo()
        {
            vm.UpdateServerInfo();
        }

        public void UpdateDeviceList()
        {
            vm.UpdateDeviceList();
        }

        public void ResetTimer()
        {
            vm.ResetTimer();
        }

        public void StopTimer()
        {
            vm.StopTimer();
        }

        /// <summary>
        /// Opens each task panel only if it is hidden and has work in it. For example,
        /// DownloadCount 3 with UploadCount 0 opens only the download panel. Both calls go through
        /// showDownload and showUpload, which refuse to open a panel while a video is playing.
        /// </summary>
        private void taskOpen(object sender, RoutedEventArgs e)
        {
            // Checks DataContext rather than vm; the two are assigned together only in initialize.
            if (DataContext == null) return;

           

            if ( vm.ShowDownloadPanel == Visibility.Collapsed && vm.DownloadCount > 0)
            {
                showDownload(Visibility.Visible);
            }

            if ( vm.ShowUploadPanel == Visibility.Collapsed && vm.UploadCount > 0)
            {
                showUpload(Visibility.Visible);
            }

            vm.RaisePropertyChanged("TaskStatus");
        }

        /// <summary>
        /// Hides the download panel and refreshes TaskStatus; closeUploadBtn_Click does the same
        /// for the upload panel.
        /// </summary>
        private void closeDownloadBtn_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext == null) return;

            vm.ShowDownloadPanel = Visibility.Collapsed;
            vm.RaisePropertyChanged("TaskStatus");
        }

        private void closeUploadBtn_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext == null) return;

            vm.ShowUploadPanel = Visibility.Collapsed;
            vm.RaisePropertyChanged("TaskStatus");
        }

        /// <summary>
        /// Any requested value is overridden with Collapsed while the frame shows a media viewer
        /// that reports a video. In that case TaskStatus is re-raised and the method returns early.
        /// </summary>
        public void showUpload(Visibility value)
        {
            // The frame content is checked by type, but isVideo is asked of the instance
            // pageManager returns for MEDIAVIEWER, not of the frame content itself.
            if (WorkingAreaContainer.NavigationService.Content is mediaViewerPage &&
                ((mediaViewerPage)pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.MEDIAVIEWER)).isVideo())
            {
                vm.ShowUploadPanel = Visibility.Collapsed;
                vm.RaisePropertyChanged("TaskStatus");

                return;
            }

            vm.ShowUploadPanel = value;
        }

        /// <summary>
        /// Assigns a new ObservableCollection holding the same items to device_cam_list, so code
        /// that watches that property gets a new collection to enumerate. btnCamHeader_Click uses
        /// this after toggling isShowCamList.
        /// </summary>
        private void updateCamInfo()
        {
            if (vm != null && vm.device_cam_list != null)
            {
                vm.device_cam_list = new ObservableCollection<mainPageViewModel.DeviceItem>(vm.device_cam_list);
            }
        }

        /// <summary>
        /// Same rule as showUpload: while a video is showing in the media viewer, the download
        /// panel is forced to Collapsed.
        /// </summary>
        public void showDownload(Visibility value)
        {
            if (WorkingAreaContainer.NavigationService.Content is mediaViewerPage && 
                ((mediaViewerPage)pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.MEDIAVIEWER)).isVideo())
            {
                vm.ShowDownloadPanel = Visibility.Collapsed;
                vm.RaisePropertyChanged("TaskStatus");

                return;
            }

            vm.ShowDownloadPanel = value;
        }

        public void setTaskEnabled(bool value)
        {
            vm.TaskEnabled = value;
        }

        /// <summary>
        /// Raises profileImage on the view model so bindings fetch the image again.
        /// </summary>
        public void reloadProfileImage()
        {
            vm.RaisePropertyChanged("profileImage");
        }

        public void SelectDevice(string devname)
        {

        }

        /// <summary>
        /// Handles the view model's back request; when the frame's journal is empty it does
        /// nothing.
        /// </summary>
        private void navigatePrevPage()
        {
            if (WorkingAreaContainer.NavigationService.CanGoBack)
            {
                WorkingAreaContainer.NavigationService.GoBack();
            }
        }

        /// <summary>
        /// The home page is reloaded before the already-showing check, so clicking home while on
        /// home still refreshes it.
        /// </summary>
        private void navigateHomePage()
        {
            Page pageObj = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.HOME);
            ((homePage)pageObj).reloadPage();

            if (WorkingAreaContainer.NavigationService.Content is homePage)
            {
                return;
            }

            WorkingAreaContainer.NavigationService.Navigate(pageObj);
        }

        /// <summary>
        /// If files is already on screen, the visible instance is reloaded and no navigation
        /// happens. Otherwise the cached page is reloaded first, and only when it really is a
        /// filesPage.
        /// </summary>
        private void navigateFilesPage()
        {
            if (WorkingAreaContainer.NavigationService.Content is filesPage)
            {
                ((filesPage)WorkingAreaContainer.NavigationService.Content).reloadPage();
                return;
            }

            Page pageObj = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.FILES);
            if (pageObj is filesPage)
            {
                ((filesPage)pageObj).reloadPage();
            }
            WorkingAreaContainer.NavigationService.Navigate(pageObj);
        }

        /// <summary>
        /// When already on memoryPhotoPage this returns without reloading. Otherwise it navigates
        /// first and reloads afterwards, the reverse of the files order.
        /// </summary>
        private void navigateMemoryPhotoPage()
        {
            if (WorkingAreaContainer.NavigationService.Content is memoryPhotoPage)
            {
                return;
            }

            Page pageObj = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.MEMORIESPHOTO);

            WorkingAreaContainer.NavigationService.Navigate(pageObj);
            ((memoryPhotoPage)pageObj).reloadPage();
        }

        /// <summary>
        /// Unlike the other navigate helpers, this one has no already-showing check; it always
        /// navigates to the cached viewer page.
        /// </summary>
        private void invokeMediaViewer()
        {
            Page pageObj = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.MEDIAVIEWER);

            WorkingAreaContainer.NavigationService.Navigate(pageObj);
        }

        /// <summary>
        /// The notification, help, members, favorite, trash, myShare and preferences helpers share
        /// one pattern: if that page type is on screen, return; otherwise navigate to pageManager's
        /// cached page, with no reload.
        /// </summary>
        private void navigateNotificationPage()
        {
            if (WorkingAreaContainer.NavigationService.Content is notificationPage)
            {
                return;
            }

            Page pageObj = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.NOTIFICATION);

            WorkingAreaContainer.NavigationService.Navigate(pageObj);
        }



        private void navigateHelpPage()
        {
            if (WorkingAreaContainer.NavigationService.Content is helpPage)
            {
                return;
            }

            Page pageObj = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.HELP);

            WorkingAreaContainer.NavigationService.Navigate(pageObj);
        }

        private void navigateMembersPage()
        {
            if (WorkingAreaContainer.NavigationService.Content is membersPage)
            {
                return;
            }

            Page pageObj = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.MEMBERS);

            WorkingAreaContainer.NavigationService.Navigate(pageObj);
        }

        /// <summary>
        /// The profile page is reloaded after navigation, and only when it was not already showing.
        /// </summary>
        private void navigateProfilePage()
        {
            if (WorkingAreaContainer.NavigationService.Content is profilePage)
            {
                return;
            }

            Page pageObj = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.PROFILE);

            WorkingAreaContainer.NavigationService.Navigate(pageObj);
            ((profilePage)pageObj).reloadPage();
        }

        private void navigateFavoritePage()
        {
            if (WorkingAreaContainer.NavigationService.Content is favoritePage)
            {
                return;
            }

            Page pageObj = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.FAVORITE);

            WorkingAreaContainer.NavigationService.Navigate(pageObj);
        }

        private void navigateTrashPage()
        {
            if (WorkingAreaContainer.NavigationService.Content is trashPage)
            {
                return;
            }

            Page pageObj = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.TRASH);

            WorkingAreaContainer.NavigationService.Navigate(pageObj);
        }

        private void navigateMySharePage()
        {
            if (WorkingAreaContainer.NavigationService.Content is mySharePage)
            {
                return;
            }

            Page pageObj = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.MYSHARE);

            WorkingAreaContainer.NavigationService.Navigate(pageObj);
        }

        private void navigatePreferencePage()
        {
            if (WorkingAreaContainer.NavigationService.Content is preferencesPage)
            {
                return;
            }

            Page pageObj = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.PREFERENCES);

            WorkingAreaContainer.NavigationService.Navigate(pageObj);
        }

        /// <summary>
        /// Public, so other code can open settings. It turns off enablePrev on the settings page
        /// before navigating and has no already-showing check. The cast throws if PERF_SETTINGS
        /// returns another page type.
        /// </summary>
        public void navigateSettingPage() {
            settingsPage pageObj = (settingsPage)pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.PERF_SETTINGS);
            pageObj.enablePrev = false;

            WorkingAreaContainer.NavigationService.Navigate(pageObj);
        }

        /// <summary>
        /// Handles the view model's full-screen event: true collapses the sidebar, false shows it
        /// again.
        /// </summary>
        private void fullScreenHandler(bool full)
        {
            if (full == true)
            {
                sp_sideBar.Visibility = Visibility.Collapsed;
            }
            else
            {
                sp_sideBar.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Each sidebar button handler maps one-to-one to a navigate helper.
        /// </summary>
        private void homeBtn_Click(object sender, RoutedEventArgs e)
        {
            navigateHomePage();
        }

        private void filesBtn_Click(object sender, RoutedEventArgs e)
        {
            navigateFilesPage();
        }

        private void memoryBtn_Click(object sender, RoutedEventArgs e)
        {
            navigateMemoryPhotoPage();
        }

        private void notifyBtn_Click(object sender, RoutedEventArgs e)
        {
            navigateNotificationPage();
        }

        private void membersBtn_Click(object sender, RoutedEventArgs e)
        {
            navigateMembersPage();
        }

        private void profileBtn_Click(object sender, RoutedEventArgs e)
        {
            navigateProfilePage();
        }

        private void favoriteBtn_Click(object sender, RoutedEventArgs e)
        {
            navigateFavoritePage();
        }

        private void trashBtn_Click(object sender, RoutedEventArgs e)
        {
            navigateTrashPage();
        }

        private void myShareBtn_Click(object sender, RoutedEventArgs e)
        {
            navigateMySharePage();
        }

        private void preferencesBtn_Click(object sender, RoutedEventArgs e)
        {
            navigatePreferencePage();
        }

        /// <summary>
        /// When isNavCam is false, this is the same as going home. When it is true, the home list
        /// is still reloaded, but the frame ends on the IP camera container instead of home.
        /// </summary>
        private void reloadFramePage(bool isNavCam) {
            if (!isNavCam)
            {
                navigateHomePage();
                return;
            }

            //如果是IPCam的話，導向首頁後，刷新IPCamContainer頁面

            //先呼叫ＨomePage刷新列表
            Page pageObj = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.HOME);
            ((homePage)pageObj).reloadPage();

            //切換到ＩＰＣａｍＣａｎｔａｉｎｅｒＰａｇｅ頁面
            //刪掉殘存的ＩＰＣａｍＣａｎｔａｉｎｅｒＰａｇｅ頁面
            //讓他重Ｒｅｌｏａｄ
            if (WorkingAreaContainer.NavigationService.Content is IPCamContainerPage)
            {
                // The cached container is removed only when it is the page on screen; cs is not
                // used afterwards.
                IPCamContainerPage cs = (IPCamContainerPage)WorkingAreaContainer.NavigationService.Content;
                pageManager.Instance.removePage(pageManager.PAGE_TYPE.IPCAM_CONTAINER);
            }
            // If the container was not on screen, no removal happened and pageManager returns the
            // instance it already holds.
            pageObj = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.IPCAM_CONTAINER);
            WorkingAreaContainer.NavigationService.Navigate(pageObj);

            
        }
        /// <summary>
        /// Shows the firmware warning through dlg, then opens settings with its back option
        /// disabled.
        /// </summary>
        private void updateFwHandler()
        {
            this.dlg.Msg(SyvoTra.Properties.Resources.com_warning, SyvoTra.Properties.Resources.more_mirror_upgradefw);
            navigateSettingPage();
        }
        /// <summary>
        /// Builds a new findApolloPage each time instead of taking one from pageManager.
        /// </summary>
        private void findApollo()
        {
            findApolloPage pageObj = new findApolloPage();
            WorkingAreaContainer.NavigationService.Navigate(pageObj);
        }
        /// <summary>
        /// Raises the two music panel visibility properties so that bindings reread them for the
        /// new page size.
        /// </summary>
        private void Page_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            vm.RaisePropertyChanged("visMusicBigGD");
            vm.RaisePropertyChanged("visMusicSmallGD");
        }

        /// <summary>
        /// Paired with seekSlider_DragCompleted: MusicMgr is told when a drag starts and is given
        /// the final position when it ends.
        /// </summary>
        private void seekSlider_DragStarted(object sender, RoutedEventArgs e)
        {
            MusicMgr.instance.seekStart();
        }

        private void seekSlider_DragCompleted(object sender, RoutedEventArgs e)
        {
            //seekEnd use slider.Value as input
            Slider slider = (Slider)sender;
            MusicMgr.instance.seekEnd(slider.Value);
        }

        /// <summary>
        /// Reverses Page_Loaded: detaches view model events with addEvent(false), closes the music
        /// panel and hides both task panels.
        /// </summary>
        private void Page_UnLoaded(object sender, RoutedEventArgs e)
        {
            vm.addEvent(false);
            vm.MusicClosePannel(null);
            vm.ShowDownloadPanel = Visibility.Collapsed;
            vm.ShowUploadPanel = Visibility.Collapsed;
        }

        /// <summary>
        /// Selects a device from the sidebar. The "add device" entry opens the device search page
        /// instead. A click on the device that is already selected, and not focused on a camera,
        /// does nothing. An offline device shows a message and triggers a P2P refresh without
        /// changing the selection.
        /// </summary>
        private void btnDevice_Click(object sender, RoutedEventArgs e)
        {
            if (((Button)sender).DataContext == null || vm.device_cam_list == null)
                return;

            mainPageViewModel.DeviceItem uiData;
            String deviceUuid;

            //選中的項目
            uiData = (mainPageViewModel.DeviceItem)((Button)sender).DataContext;
            deviceUuid = uiData.deviceUuid;

            // Items without a uuid are ignored.
            if (deviceUuid == null)
                return;

            //如果是新增鍵
            if (deviceUuid == "add device")
            {
                findApolloPage pageObj = new findApolloPage();
                WorkingAreaContainer.NavigationService.Navigate(pageObj);
                return;
            }

            //目前已經是這個選項
            foreach (var eachItem in vm.device_cam_list)
            {
                // Example: device A is selected with isFocusOnCam false. Clicking A again returns
                // here. If A was selected through one of its cameras (isFocusOnCam true), the
                // click falls through and reselects A as a whole device.
                if (eachItem.deviceUuid == deviceUuid && eachItem.deviceSelected && !eachItem.isFocusOnCam)
                    return;
                    
            }

            //如果不能連線
            if (serverInfoManager.instance.serverDic != null &&
                serverInfoManager.instance.serverDic.ContainsKey(deviceUuid) &&
                !serverInfoManager.instance.serverDic[deviceUuid].accessible )
            {
                vm.dialog.Msg1btn(SyvoTra.Properties.Resources.com_deviceoffline, SyvoTra.Properties.Resources.login_checkwifi);
                ConnMgr.instance.refresh_p2p_conn(deviceUuid, false);
                return;
            }

            //選中某選項
            foreach (var eachItem in vm.device_cam_list)
            {
                if (eachItem.deviceUuid == deviceUuid && eachItem.deviceSelected && !eachItem.isFocusOnCam)
                {
                }
                else if (eachItem.deviceUuid == deviceUuid && !eachItem.deviceSelected || 
                        (eachItem.deviceUuid == deviceUuid && eachItem.deviceSelected && eachItem.isFocusOnCam) )
                {
                    //選中目前選項
                    eachItem.isFocusOnCam = false;
                    eachItem.deviceSelected = true;
                    eachItem.RaisePropertyChanged("BackgroundColor");
                    
                    // The empty string is passed as the camera argument, whereas btnCam_Click
                    // passes the camera UID for the same call.
                    vm.UpdateSelectDevice(deviceUuid, "");
                    
                    vm.RaisePropertyChanged("CurrentDeviceName");
                }
                else if (eachItem.deviceUuid != deviceUuid && eachItem.deviceSelected)
                {
                    //解除前一選項的選中狀態
                    eachItem.deviceSelected = false;
                    eachItem.isFocusOnCam = false;
                    eachItem.RaisePropertyChanged("BackgroundColor");
                }
                else
                {
                    // Items that are neither clicked nor previously selected only lose their
                    // camera focus flag.
                    eachItem.isFocusOnCam = false;
                }

                // Runs for every device, so after a device click no camera anywhere in the list
                // stays highlighted.
                if( eachItem.CamList != null ) {
                    foreach( IPCamDeviceItem eachItem2 in eachItem.CamList ) {
                        if( eachItem2.isCamSelected ) {
                            eachItem2.isCamSelected = false;
                            eachItem2.RaisePropertyChanged("BackgroundColor");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs after every frame navigation, including back navigation, and updates the sidebar
        /// highlight for the new content.
        /// </summary>
        private void WorkingAreaContainer_Navigated(object sender, NavigationEventArgs e)
        {
            // The match is on the simple class name string, so a renamed page class falls through
            // to Keep.
            activePageType pageType = getPageType(e.Content.GetType().Name);
            updateUIByActivePage(pageType);
        }

        /// <summary>
        /// Keep and IPCam leave the current highlight as it is; Clear turns every highlight off.
        /// </summary>
        enum activePageType
        {
            DashBoard,
            Files,
            Memory,
            MyShare,
            Favorite,
            Trash,
            IPCam,
            Keep,
            Clear
        }

        /// <summary>
        /// Example: memoryVideoPage maps to Memory, and profilePage maps to Clear. settingsPage,
        /// mediaViewerPage and findApolloPage are not listed, so they return Keep.
        /// </summary>
        private activePageType getPageType(String pageName)
        {
            switch (pageName)
            {
                case "homePage":
                    return activePageType.DashBoard;
                case "filesPage":
                    return activePageType.Files;
                case "memoryAlbumDetailPage":
                case "memoryAlbumPage":
                case "memoryAlbumSelectPage":
                case "memoryAlbumSelectVideoPage":
                case "memoryFavoritePage":
                case "memoryGPSPage":
                case "memoryPeoplePage":
                case "memoryPhotoPage":
                case "memoryPhotoViewerPage":
                case "memorySmartAlbumPage":
                case "memoryVideoPage":
                case "memoryVideoViewerPage":
                    return activePageType.Memory;
                case "mySharePage":
                    return activePageType.MyShare;
                case "favoritePage":
                    return activePageType.Favorite;
                case "trashPage":
                    return activePageType.Trash;
                case "preferencesPage":
                case "notificationPage":
                case "membersPage":
                case "profilePage":
                    return activePageType.Clear;
                case "IPCamContainerPage":
                    return activePageType.IPCam;
                default:
                    return activePageType.Keep;
            }
        }

        /// <summary>
        /// Lets other code turn off every sidebar highlight without navigating.
        /// </summary>
        public void clearMainPageActiveBG() {
            updateUIByActivePage(activePageType.Clear);
        }

        /// <summary>
        /// For each of the six sidebar cases, exactly one flag ends true; Clear sets all six false;
        /// IPCam and Keep change nothing. Example: navigating from files to mediaViewerPage gives
        /// Keep, so filesActive stays true.
        /// </summary>
        private void updateUIByActivePage(activePageType pt)
        {
            switch (pt)
            {
                case activePageType.DashBoard:
                    dashboardActive = true;
                    filesActive = false;
                    memoryActive = false;
                    myShareActive = false;
                    favoriteActive = false;
                    trashActive = false;
                    break;
                case activePageType.Files:
                    dashboardActive = false;
                    filesActive = true;
                    memoryActive = false;
                    myShareActive = false;
                    favoriteActive = false;
                    trashActive = false;
                    break;
                case activePageType.Memory:
                    dashboardActive = false;
                    filesActive = false;
                    memoryActive = true;
                    myShareActive = false;
                    favoriteActive = false;
                    trashActive = false;
                    break;
                case activePageType.MyShare:
                    dashboardActive = false;
                    filesActive = false;
                    memoryActive = false;
                    myShareActive = true;
                    favoriteActive = false;
                    trashActive = false;
                    break;
                case activePageType.Favorite:
                    dashboardActive = false;
                    filesActive = false;
                    memoryActive = false;
                    myShareActive = false;
                    favoriteActive = true;
                    trashActive = false;
                    break;
                case activePageType.Trash:
                    dashboardActive = false;
                    filesActive = false;
                    memoryActive = false;
                    myShareActive = false;
                    favoriteActive = false;
                    trashActive = true;
                    break;
                case activePageType.Clear:
                    dashboardActive = false;
                    filesActive = false;
                    memoryActive = false;
                    myShareActive = false;
                    favoriteActive = false;
                    trashActive = false;
                    break;
                case activePageType.IPCam:
                case activePageType.Keep:
                    break;
            }
        }

        private void profileImg_Click(object sender, RoutedEventArgs e)
        { 
            navigateProfilePage();
        }

        private void lv_device_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        /// <summary>
        /// Expands or collapses the camera list under a device: isShowCamList is flipped on each
        /// item whose uuid matches the clicked one. The collection is refreshed through
        /// updateCamInfo only if at least one item matched.
        /// </summary>
        private void btnCamHeader_Click(object sender, RoutedEventArgs e)
        {
            if (((Button)sender).DataContext == null || vm.device_cam_list == null)
                return;

            mainPageViewModel.DeviceItem uiData;
            String deviceUuid;

            //選中的項目
            uiData = (mainPageViewModel.DeviceItem)((Button)sender).DataContext;
            deviceUuid = uiData.deviceUuid;

            if (deviceUuid == null)
                return;

            bool isDeviceListChanged = false;
            foreach (var eachItem in vm.device_cam_list)
            {
                //選中目前選項
                if (eachItem.deviceUuid == deviceUuid)
                {
                    if (eachItem.isShowCamList)
                        eachItem.isShowCamList = false;
                    else
                        eachItem.isShowCamList = true;

                    isDeviceListChanged = true;
                }
            }

            if (isDeviceListChanged)
                updateCamInfo();
        }

        /// <summary>
        /// Selects a camera. Every device that is currently selected is first deselected, then the
        /// loop looks for the clicked camera by both its UID and its parent ServerUid. Any other
        /// camera that was selected is unhighlighted.
        /// </summary>
        private void btnCam_Click(object sender, RoutedEventArgs e)
        {
            if (((Button)sender).DataContext == null || vm.device_cam_list == null)
                return;

            IPCamDeviceItem uiData;
            // Uses as, so a DataContext that is not an IPCamDeviceItem ends the click quietly.
            uiData = ((Button)sender).DataContext as IPCamDeviceItem ;
            if (uiData == null)
                return;

            foreach (var eachItem in vm.device_cam_list)
            {
                if (eachItem.deviceSelected)
                {
                    //解除前一選項的選中狀態
                    eachItem.deviceSelected = false;
                    eachItem.RaisePropertyChanged("BackgroundColor");
                    eachItem.isFocusOnCam = false;
                }

                if (eachItem.CamList != null )
                {
                    foreach (IPCamDeviceItem eachItem2 in eachItem.CamList )
                    {
                        // Both checks are needed because a camera UID is matched only inside the
                        // device whose uuid equals the camera's ServerUid.
                        if (eachItem2.UID == uiData.UID && eachItem.deviceUuid == uiData.ServerUid)
                        {
                            // Reads the frame's current content, so clicking an already selected
                            // camera while another page is showing still runs the selection again.
                            activePageType pageType = getPageType(WorkingAreaContainer.Content.GetType().Name);

                            //選中目前選項
                            if (!eachItem2.isCamSelected || pageType != activePageType.IPCam )
                            {
                                // Marks the parent device selected and focused on a camera;
                                // btnDevice_Click reads isFocusOnCam to tell this state apart from
                                // a plain device selection.
                                eachItem.deviceSelected = true;
                                vm.UpdateSelectDevice(uiData.ServerUid, uiData.UID);
                                vm.RaisePropertyChanged("CurrentDeviceName");
                                eachItem2.isCamSelected = true;
                                eachItem2.RaisePropertyChanged("BackgroundColor");
                                eachItem.isFocusOnCam = true;
                            }
                        }
                        else if (eachItem2.isCamSelected)
                        {
                            //解除前一選項的選中狀態
                            eachItem2.isCamSelected = false;
                            eachItem2.RaisePropertyChanged("BackgroundColor");
                        }
                    }
                }
            }
        }
    }
}
