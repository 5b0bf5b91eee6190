/*
 * Code-behind for a WPF page that plays a camera's day recording in an embedded VLC player. The
 * page has a horizontal day list, a seek slider, slow-play and full-screen controls, and a control
 * bar hosted in a popup. When the page loads, it syncs the camera combo box with IPCamManager's
 * active camera and asks the view model for the day list. The view model's selectLastItem event
 * picks a day, and choosing a day hands it back to the view model. The view model's
 * daybriefItemsUpdated event then starts that day's stream. VLC time and length events feed
 * Position and totalLength. A RegularLinkItem passed to setMappingInfo picks both the day to
 * select and the frame to jump to. The popup is opened and closed to follow the application's and
 * main window's state.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Vlc.DotNet.Core;
using Vlc.DotNet.Forms;
using Vlc.DotNet.Wpf;
using static SyvoTra.Helpers.Utilities;
using SyvoTra.ViewModel;
using SyvoTra.ViewModel.IPCamPage;
using System.ComponentModel;
using ZetaLongPaths;
using System.Windows.Threading;
using static SyvoTra.Helpers.mainWindowHelper;
using static SyvoTra.Helpers.applicationHelper;
using System.Windows.Controls.Primitives;
using SyvoTra.Model;
using SyvoTra.Module.IPCamMgr;
using System.Threading;
using Microsoft.WindowsAPICodePack.Dialogs;
using SyvoTra.Helpers.customControl;
using SyvoTra.Module.httpAPI;
using System.IO;
using SyvoTra.Module.MemoryMgr;
using SyvoTra.Helpers;

namespace SyvoTra.View.IPCamPage
{
    /// <summary>
    /// IPCamDayBriefPage.xaml 的互動邏輯
    /// </summary>
    public partial class IPCamDayBriefPage : Page, INotifyPropertyChanged
    {
        #region 變數宣告
        /// <summary>
        /// View model read from the page's DataContext in the constructor; it stays null if no
        /// DataContext is set, and many handlers check for that.
        /// </summary>
        IPCamDayBriefPageViewModel vm;
        /// <summary>
        /// Gates the console tracing in the VLC event handlers; nothing in this page sets it, so it
        /// keeps its default of false.
        /// </summary>
        bool outputVLCLog;
        
        /// <summary>
        /// True between the seek slider's DragStarted and DragCompleted; while it is set, player
        /// time updates are ignored and seeks are debounced through frameUpdateTimer.
        /// </summary>
        bool bDragStart;
        /// <summary>
        /// Closes the control popup 3 seconds after the last mouse move while in full screen.
        /// </summary>
        private DispatcherTimer controlAutoHideTimer;
        /// <summary>
        /// One-shot timer, created disabled, that applies seekerValue to the player 300 ms after
        /// the slider stops moving during a drag; its callback runs on a thread-pool thread.
        /// </summary>
        System.Threading.Timer frameUpdateTimer;
        /// <summary>
        /// Latest slider value in milliseconds captured during a drag, read by videoFrameUpdater.
        /// </summary>
        long seekerValue;
        private Thickness normalVideoMargin = new Thickness(0, 20, 0, 20);
        private Thickness fullScreenMargin = new Thickness(0, 0, 0, 0);
        /// <summary>
        /// Set by setMappingInfo and cleared on Unloaded; when set, it steers day selection and the
        /// start frame of playback.
        /// </summary>
        private RegularLinkItem mappingRegularItem;
        #endregion

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged for the bindings that read this page's own properties, such as
        /// IsPlaying, Position and TimeLabelMargin.
        /// </summary>
        public void RaisePropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #region constructor

        /// <summary>
        /// The view model is read only after InitializeComponent, because that is where the
        /// markup's DataContext is applied.
        /// </summary>
        public IPCamDayBriefPage()
        {
            InitializeComponent();

            bDragStart = false;
            vm = (IPCamDayBriefPageViewModel)this.DataContext;
            if (vm != null)
            {
                vm.daybriefItemsUpdatedHandler += new IPCamDayBriefPageViewModel.daybriefItemsUpdatedEvent(daybreifItemsUpdatedHandler);
                vm.selectLastItemHandler += new IPCamDayBriefPageViewModel.selectLastItemEvent(selectLastItemHandler);
            }

            // The library-directory handler must be attached before EndInit, because EndInit is
            // where Vlc.DotNet resolves and loads libvlc.
            vlcPlayer.MediaPlayer.VlcLibDirectoryNeeded += OnVlcControlNeedsLibDirectory;

            registerVlcEventHanders();
            vlcPlayer.MediaPlayer.EndInit();

            controlAutoHideTimer = new DispatcherTimer();
            controlAutoHideTimer.Interval = new TimeSpan(0, 0, 0, 0, 3000);
            controlAutoHideTimer.Tick += new EventHandler(autoHideTimerTick);

            // Created with both due time and period set to Infinite, so it stays idle until
            // seekSlider_ValueChanged arms it.
            frameUpdateTimer = new System.Threading.Timer(videoFrameUpdater, null, Timeout.Infinite, Timeout.Infinite);

            // These subscriptions are removed and re-added in pageRoot_Loaded, so each handler is
            // attached only once even when the page loads several times.
            applicationHelper.instance.applicationActivatedHandler += new applicationActivated(applicationActivatedHandler);
            applicationHelper.instance.applicationDeactivatedHandler += new applicationDeactivated(applicationDeactivatedHandler);

            mainWindowHelper.instance.mainWindowStateChangedHandler += new mainWindowStateChangedEvent(windowsMinHandler);
            mainWindowHelper.instance.mainWindowHideHandler += new mainWindowHideEvent(mainWindowHideHandler);
            mainWindowHelper.instance.mainWindowShowHandler += new mainWindowHideEvent(mainWindowShowHandler);
        }

        #endregion

        #region properties
        private double _totalLength;
        /// <summary>
        /// Clip length in milliseconds as reported by VLC's LengthChanged; EndReached also copies
        /// it into Position.
        /// </summary>
        public double totalLength
        {
            get { return this._totalLength; }
            set
            {
                this._totalLength = value;
                this.RaisePropertyChanged("totalLength");
            }
        }

        private bool _isPlaying = false;
        /// <summary>
        /// Reports true only when playback is flagged and the rate is exactly 1. With PlayRate at
        /// 0.5, for example, it reads false even while the video runs.
        /// </summary>
        public bool IsPlaying
        {
            get
            {
                return (1 == _playRate) && (_isPlaying);
            }
            set
            {
                this._isPlaying = value;
                this.RaisePropertyChanged("IsPlaying");
            }
        }

        private bool _isFullScreen = false;
        public bool IsFullScreen
        {
            get { return _isFullScreen; }
            set
            {
                this._isFullScreen = value;
                this.RaisePropertyChanged("IsFullScreen");
            }
        }

        private double _position = 0;
        public double Position
        {
            get { return _position; }
            set
            {
                this._position = value;
                this.RaisePropertyChanged("Position");
            }
        }

        private double _playRate = 1;
        /// <summary>
        /// Applies the rate to the player straight away. A failure is only written to the console
        /// and the stored rate still changes. IsPlaying is raised too, because its getter depends
        /// on the rate.
        /// </summary>
        public double PlayRate
        {
            get { return _playRate; }
            set
            {
                this._playRate = value;
                try
                {
                    vlcPlayer.MediaPlayer.Rate = (float)this._playRate;
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine(ex.Message);
                }

                this.RaisePropertyChanged("PlayRate");
                this.RaisePropertyChanged("IsPlaying");
            }
        }

        private bool _isSlowPlay = false;
        public bool IsSlowPlay
        {
            get { return _isSlowPlay; }
            set
            {
                this._isSlowPlay = value;
                this.RaisePropertyChanged("IsSlowPlay");
            }
        }

        private const float SLOW_PLAY_RATE = 0.1f;
        private const float NORMAL_PLAY_RATE = 1;
        private const double SEEK_SLIDER_THUMB_WIDTH = 16;

        /// <summary>
        /// Computed from _isFullScreen, so fullScreenStatusChange raises VLCMargin by hand after
        /// toggling.
        /// </summary>
        public Thickness VLCMargin
        {
            get
            {
                if (!_isFullScreen)
                    return normalVideoMargin;
                else
                    return fullScreenMargin;
            }
        }

        private Thickness _rightDateMargin = new Thickness(30, 3, 0, 0);
        public Thickness RightDateMargin
        {
            get { return this._rightDateMargin; }
            set
            {
                this._rightDateMargin = value;
                this.RaisePropertyChanged("RightDateMargin");
            }
        }

        /// <summary>
        /// Left offset that centres the time label over the slider thumb, shifted right by the
        /// play/pause panel's width. Example: Minimum 0, Maximum 10000, Value 5000, slider width
        /// 416, label 56 wide, panel 40 wide. That gives 5000*(416-16)/10000 = 200, minus (56-16)/2
        /// = 20, plus 40, which is 220. When the range is zero, the label sits at the slider's
        /// right end.
        /// </summary>
        public Thickness TimeLabelMargin
        {
            get
            {
                if (seekSlider == null)
                    return new Thickness(0, 0, 0, 0);
                double range = seekSlider.Maximum - seekSlider.Minimum;
                if (range == 0)
                    return new Thickness(seekSlider.ActualWidth - SEEK_SLIDER_THUMB_WIDTH - (timeLabelBorder.ActualWidth - SEEK_SLIDER_THUMB_WIDTH) / 2 + sp_PlayPause.ActualWidth, 0, 0, 0);
                else
                    return new Thickness(seekSlider.Value * (seekSlider.ActualWidth - SEEK_SLIDER_THUMB_WIDTH) / range - (timeLabelBorder.ActualWidth - SEEK_SLIDER_THUMB_WIDTH) / 2 + sp_PlayPause.ActualWidth, 0, 0, 0);
            }
        }
        #endregion

        #region private methods
        /// <summary>
        /// Points VLC at lib\x64 or lib\x86 beside the entry assembly, matching the process
        /// bitness, because a 64-bit process cannot load 32-bit native libraries.
        /// </summary>
        private void OnVlcControlNeedsLibDirectory(object sender, VlcLibDirectoryNeededEventArgs e)
        {
            var currentAssembly = Assembly.GetEntryAssembly();
            var currentDirectory = new ZlpFileInfo(currentAssembly.Location).DirectoryName;
            if (currentDirectory == null) return;
            if (Environment.Is64BitProcess)
                e.VlcLibDirectory = new DirectoryInfo(System.IO.Path.Combine(currentDirectory, @".\lib\x64\"));
            else
                e.VlcLibDirectory = new DirectoryInfo(System.IO.Path.Combine(currentDirectory, @".\lib\x86\"));
        }
        #endregion

        #region Vlc Event Handlers
        /// <summary>
        /// Attaches every player event; most handlers only trace, while TimeChanged, LengthChanged,
        /// EndReached and VideoOutChanged drive the page's state.
        /// </summary>
        private void registerVlcEventHanders()
        {
            if (vlcPlayer.MediaPlayer != null)
            {
                vlcPlayer.MediaPlayer.Backward += MediaPlayer_Backward;
                vlcPlayer.MediaPlayer.Buffering += MediaPlayer_Buffering;
                vlcPlayer.MediaPlayer.EncounteredError += MediaPlayer_EncounteredError;
                vlcPlayer.MediaPlayer.EndReached += MediaPlayer_EndReached;
                vlcPlayer.MediaPlayer.Forward += MediaPlayer_Forward;
                vlcPlayer.MediaPlayer.LengthChanged += MediaPlayer_LengthChanged;
                vlcPlayer.MediaPlayer.MediaChanged += MediaPlayer_MediaChanged;
                vlcPlayer.MediaPlayer.Opening += MediaPlayer_Opening;
                vlcPlayer.MediaPlayer.PausableChanged += MediaPlayer_PausableChanged;
                vlcPlayer.MediaPlayer.Paused += MediaPlayer_Paused;
                vlcPlayer.MediaPlayer.Playing += MediaPlayer_Playing;
                vlcPlayer.MediaPlayer.PositionChanged += MediaPlayer_PositionChanged;
                vlcPlayer.MediaPlayer.ScrambledChanged += MediaPlayer_ScrambledChanged;
                vlcPlayer.MediaPlayer.SeekableChanged += MediaPlayer_SeekableChanged;
                vlcPlayer.MediaPlayer.SnapshotTaken += MediaPlayer_SnapshotTaken;
                vlcPlayer.MediaPlayer.Stopped += MediaPlayer_Stopped;
                vlcPlayer.MediaPlayer.TimeChanged += MediaPlayer_TimeChanged;
                vlcPlayer.MediaPlayer.TitleChanged += MediaPlayer_TitleChanged;
                vlcPlayer.MediaPlayer.VideoOutChanged += MediaPlayer_VideoOutChanged;
            }

        }
        /// <summary>
        /// When a mapping item is set, this looks up its QuickViewMappingItem in the current day
        /// and seeks to that frame. The time is frameSum divided by the day's FPS, times 1000 ms.
        /// For example, 300 frames at 15 fps gives 20000 ms.
        /// </summary>
        private void MediaPlayer_VideoOutChanged(object sender, VlcMediaPlayerVideoOutChangedEventArgs e)
        {
            if (outputVLCLog)
                System.Console.WriteLine("=======MediaPlayer_VideoOutChanged :　{0} ============", e.NewCount);
            if(mappingRegularItem!=null)
            {
                QuickViewMappingItem mi = null;
                if(this.vm.CurrentDayItem.QuickViewMappingList!=null)
                foreach(var it in this.vm.CurrentDayItem.QuickViewMappingList)
                {
                    if(it.LinkItemId==this.mappingRegularItem.LinkID)
                    {
                        mi = it;
                        break;
                    }
                }
                if(mi!=null)
                {
                    // The seek is posted to the application dispatcher rather than run inside the
                    // VLC callback, and any exception from it is swallowed.
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(
                        new Action(() =>
                        {
                            try
                            {
                                vlcPlayer.MediaPlayer.Time = (long)((mi.frameSum / ((IPCamDayItem)this.vm.CurrentDayItem).FPS) * 1000);
                            }
                            catch { }                          
                        })
                    );
                }
            }
        }

        private void MediaPlayer_TitleChanged(object sender, VlcMediaPlayerTitleChangedEventArgs e)
        {
            if (outputVLCLog)
                System.Console.WriteLine("=======MediaPlayer_TitleChanged : {0}============", e.NewTitle);
        }

        private void MediaPlayer_Stopped(object sender, VlcMediaPlayerStoppedEventArgs e)
        {
            if (outputVLCLog)
                System.Console.WriteLine("=======MediaPlayer_Stopped============");
        }

        private void MediaPlayer_SnapshotTaken(object sender, VlcMediaPlayerSnapshotTakenEventArgs e)
        {
            if (outputVLCLog)
                System.Console.WriteLine("=======MediaPlayer_SnapshotTaken : {0}============", e.FileName);
        }

        private void MediaPlayer_ScrambledChanged(object sender, VlcMediaPlayerScrambledChangedEventArgs e)
        {
            if (outputVLCLog)
                System.Console.WriteLine("=======MediaPlayer_ScrambledChanged : {0} ============", e.NewScrambled);
        }

        private void MediaPlayer_PositionChanged(object sender, VlcMediaPlayerPositionChangedEventArgs e)
        {
            if (outputVLCLog)
                System.Console.WriteLine("=======MediaPlayer_PositionChanged : {0} ============", e.NewPosition);
        }

        private void MediaPlayer_Playing(object sender, VlcMediaPlayerPlayingEventArgs e)
        {
            if (outputVLCLog)
                System.Console.WriteLine("=======MediaPlayer_Playing============");
        }

        private void MediaPlayer_Paused(object sender, VlcMediaPlayerPausedEventArgs e)
        {
            if (outputVLCLog)
                System.Console.WriteLine("=======MediaPlayer_Paused============");
        }

        private void MediaPlayer_PausableChanged(object sender, VlcMediaPlayerPausableChangedEventArgs e)
        {
            if (outputVLCLog)
                System.Console.WriteLine("=======MediaPlayer_PausableChanged============");
        }

        private void MediaPlayer_Opening(object sender, VlcMediaPlayerOpeningEventArgs e)
        {
            if (outputVLCLog)
                System.Console.WriteLine("=======MediaPlayer_Opening============");
        }

        private void MediaPlayer_Forward(object sender, VlcMediaPlayerForwardEventArgs e)
        {
            if (outputVLCLog)
                System.Console.WriteLine("=======MediaPlayer_Forward============");
        }

        /// <summary>
        /// Marks playback finished and pins Position to the clip's end. Stop is posted through the
        /// dispatcher, because calling back into libvlc from inside its own event callback can
        /// deadlock.
        /// </summary>
        private void MediaPlayer_EndReached(object sender, VlcMediaPlayerEndReachedEventArgs e)
        {
            if (outputVLCLog)
                System.Console.WriteLine("=======MediaPlayer_EndReached============");
            this.IsPlaying = false;
            Position = totalLength;
            Application.Current.Dispatcher.BeginInvoke(
            new Action(() =>
            {
                vlcPlayer.MediaPlayer.Stop();
            })
            );
        }

        private void MediaPlayer_EncounteredError(object sender, VlcMediaPlayerEncounteredErrorEventArgs e)
        {
            if (outputVLCLog)
                System.Console.WriteLine("=======MediaPlayer_EncounteredError============");
        }

        private void MediaPlayer_Buffering(object sender, VlcMediaPlayerBufferingEventArgs e)
        {
            if (outputVLCLog)
                System.Console.WriteLine("=======MediaPlayer_Buffering : {0}============", e.NewCache);
        }

        private void MediaPlayer_Backward(object sender, VlcMediaPlayerBackwardEventArgs e)
        {
            if (outputVLCLog)
                System.Console.WriteLine("=======MediaPlayer_Backward============");
        }

        private void MediaPlayer_SeekableChanged(object sender, VlcMediaPlayerSeekableChangedEventArgs e)
        {
            if (outputVLCLog)
                System.Console.WriteLine("=======MediaPlayer_SeekableChanged : {0}============", e.NewSeekable);
        }

        private void MediaPlayer_MediaChanged(object sender, VlcMediaPlayerMediaChangedEventArgs e)
        {
            if (outputVLCLog)
                System.Console.WriteLine("=======MediaPlayer_MediaChanged============");
        }

        /// <summary>
        /// While the user drags the slider, player time is ignored, so Position does not fight the
        /// drag. Otherwise Position and the time label follow the player, in milliseconds.
        /// </summary>
        private void MediaPlayer_TimeChanged(object sender, VlcMediaPlayerTimeChangedEventArgs e)
        {
            if (bDragStart)
                return;

            Position = e.NewTime;

            if (vm != null)
                vm.updateTimeLabel(Position);
        }

        private void MediaPlayer_LengthChanged(object sender, VlcMediaPlayerLengthChangedEventArgs e)
        {
            // totalLength is in ms, as Position (the player's time) is, so the slider spans the clip.
            totalLength = e.NewLength;
        }
        #endregion

        #region 相關Event Handlers
        /// <summary>
        /// Restarts playback for the view model's current day. Any running stream is stopped first,
        /// then the URL for the day's Linkid is played. It runs through the dispatcher because the
        /// view model may raise the event from another thread.
        /// </summary>
        private void daybreifItemsUpdatedHandler()
        {
            System.Windows.Application.Current.Dispatcher.BeginInvoke(
            new Action(() =>
            {
                if (vlcPlayer.MediaPlayer.IsPlaying)
                    vlcPlayer.MediaPlayer.Stop();

                if (vm == null || vm.CurrentDayItem == null)
                    return;

                string uri = ZendafenAPI.getURLOfRegularLinkID(vm.CurrentDayItem.Linkid);
                // An empty URL starts nothing.
                if (uri != "")
                {
                    vlcPlayer.MediaPlayer.Play(new Uri(uri));
                    this.IsPlaying = true;
                }
            })
            );

        }

        /// <summary>
        /// The control bar is a Popup, which WPF shows as its own top-level window. It is therefore
        /// opened and closed to follow the application's activation and the main window's state,
        /// rather than floating over other programs.
        /// </summary>
        private void applicationActivatedHandler()
        {
            controlPopup.IsOpen = true;
        }

        private void applicationDeactivatedHandler()
        {
            controlPopup.IsOpen = false;
        }

        private void windowsMinHandler(WindowState state)
        {
            if (state == WindowState.Minimized)
            {
                controlPopup.IsOpen = false;
            }
            else
            {
                controlPopup.IsOpen = true;
            }
        }

        private void mainWindowShowHandler()
        {
            controlPopup.IsOpen = true;
        }

        private void mainWindowHideHandler()
        {
            controlPopup.IsOpen = false;
        }

        /// <summary>
        /// Attaches window move and resize handlers so the popup can be repositioned; a Popup does
        /// not follow its placement target on its own.
        /// </summary>
        private void pageRoot_Loaded(object sender, RoutedEventArgs e)
        {
            Window w = Window.GetWindow(this.vlcContainer);
            if (w != null)
            {
                w.LocationChanged += playerContainerLocationChanged;
                w.SizeChanged += playerContainerSizeChanged;
            }

            controlPopup.IsOpen = true;

            // Removing before adding keeps exactly one subscription per handler, whether the
            // constructor or an earlier Loaded already attached them.
            applicationHelper.instance.applicationActivatedHandler -= new applicationActivated(applicationActivatedHandler);
            applicationHelper.instance.applicationDeactivatedHandler -= new applicationDeactivated(applicationDeactivatedHandler);
            mainWindowHelper.instance.mainWindowStateChangedHandler -= new mainWindowStateChangedEvent(windowsMinHandler);
            mainWindowHelper.instance.mainWindowHideHandler -= new mainWindowHideEvent(mainWindowHideHandler);
            mainWindowHelper.instance.mainWindowShowHandler -= new mainWindowHideEvent(mainWindowShowHandler);
            applicationHelper.instance.applicationActivatedHandler += new applicationActivated(applicationActivatedHandler);
            applicationHelper.instance.applicationDeactivatedHandler += new applicationDeactivated(applicationDeactivatedHandler);
            mainWindowHelper.instance.mainWindowStateChangedHandler += new mainWindowStateChangedEvent(windowsMinHandler);
            mainWindowHelper.instance.mainWindowHideHandler += new mainWindowHideEvent(mainWindowHideHandler);
            mainWindowHelper.instance.mainWindowShowHandler += new mainWindowHideEvent(mainWindowShowHandler);

            //Sync Camera selection.
            foreach (var it in this.comboCam.Items)
            {
                if (it == IPCamManager.Instance.activeCam)
                {
                    this.comboCam.SelectedValue = it;
                    break;
                }
            }

            this.vm.CurrentIPCamDevice = IPCamManager.Instance.activeCam;
            
            // Loads the day list for the active camera; the view model's selectLastItem event
            // later picks which day to show.
            vm.getDayList(true);
        }

        /// <summary>
        /// Reverses Loaded: it detaches the window and helper events and closes the popup. It also
        /// resets the rate to 1 before stopping, and disarms the seek timer. The mapping item is
        /// cleared, so the next load selects the last day again.
        /// </summary>
        private void pageRoot_Unloaded(object sender, RoutedEventArgs e)
        {
            Window w = Window.GetWindow(this.vlcContainer);
            if (w != null)
            {
                w.LocationChanged -= playerContainerLocationChanged;
                w.SizeChanged -= playerContainerSizeChanged;
            }

            controlPopup.IsOpen = false;

            applicationHelper.instance.applicationActivatedHandler -= new applicationActivated(applicationActivatedHandler);
            applicationHelper.instance.applicationDeactivatedHandler -= new applicationDeactivated(applicationDeactivatedHandler);
            mainWindowHelper.instance.mainWindowStateChangedHandler -= new mainWindowStateChangedEvent(windowsMinHandler);
            mainWindowHelper.instance.mainWindowHideHandler -= new mainWindowHideEvent(mainWindowHideHandler);
            mainWindowHelper.instance.mainWindowShowHandler -= new mainWindowHideEvent(mainWindowShowHandler);

            IsSlowPlay = false;

            if (vlcPlayer.MediaPlayer.IsPlaying)
            {
                System.Windows.Application.Current.Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    vlcPlayer.MediaPlayer.Rate = 1.0f;
                    vlcPlayer.MediaPlayer.Stop();
                    IsPlaying = false;
                })
                );
            }

            frameUpdateTimer.Change(Timeout.Infinite, Timeout.Infinite);

            mappingRegularItem = null;
        }

        /// <summary>
        /// Without a mapping item, the newest (last) day is selected. With one, i counts the days
        /// whose timestamp is earlier than the item's STime, which assumes the list is in ascending
        /// timestamp order. An exact match adds one more and stops there.
        /// </summary>
        private void selectLastItemHandler()
        {
            if (this.lvDay.Items == null || this.lvDay.Items.Count <= 0)
                return;
            if(mappingRegularItem==null)
                lvDay.SelectedItem = lvDay.Items[lvDay.Items.Count - 1];
            else
            {
                // Trace with days 100, 200 and 300. STime 200 gives i = 1, the exact day. STime
                // 250 also gives i = 1, the last day starting before it. STime 50 leaves i at -1,
                // so nothing is selected.
                int i = -1;
                foreach(var it in this.lvDay.Items)
                {
                    IPCamDayItem item = it as IPCamDayItem;
                    if(item!=null)
                    {
                        if (Convert2.ToDouble(item.Timesstamps) == Convert2.ToDouble(mappingRegularItem.STime))
                        {
                            i++;
                            break;
                        }
                        else if (Convert2.ToDouble(item.Timesstamps) >= Convert2.ToDouble(mappingRegularItem.STime))
                        {
                            break;
                        }
                        else
                        {
                            i++;
                        }
                    }
                }
                
                if(i>=0 && i<this.lvDay.Items.Count)
                {
                    lvDay.SelectedItem = lvDay.Items[i];
                }
            }
            lvDay.UpdateLayout();
        }

        /// <summary>
        /// Disabled days are deselected instead of shown. UnselectAll raises this handler again
        /// with a null SelectedItem, which the null check ignores. An enabled day becomes the view
        /// model's current day and its brief is rebuilt.
        /// </summary>
        private void lvDay_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if(sender is ListView)
            {
                ListView view = (ListView)sender;
                if(view.SelectedItem!=null)
                {
                    IPCamDayItem item = (IPCamDayItem)view.SelectedItem;
                    if (item != null)
                    {
                        if(!item.isEnable)
                        {
                            view.UnselectAll();
                            return;
                        }
                        vm.CurrentDayItem = item;
                        vm.UpdateCamDayBrief();
                    }
                }
            }
        }

        /// <summary>
        /// Ignores a null selection and a re-selection of the active camera; this also absorbs the
        /// selection made in pageRoot_Loaded.
        /// </summary>
        private void comboCam_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Another camera chosen here becomes the active one, and its days are shown.
            IPCamDeviceItem cam = this.comboCam.SelectedItem as IPCamDeviceItem;
            if (cam == null || cam == IPCamManager.Instance.activeCam)
                return;

            IPCamManager.Instance.setActiveCamDevice(cam.UID);
            this.vm.CurrentIPCamDevice = cam;
            vm.getDayList(true);
        }

        /// <summary>
        /// Hit-tests 10 px inside the list's top-left corner to find the leftmost visible day, and
        /// shows its YearMonth in the left label. A right-hand month label is placed at the first
        /// day of a new month, but only when that day is on screen and its month differs from the
        /// left one.
        /// </summary>
        private void lvDay_ScrollChanged(object sender, RoutedEventArgs e)
        {
            System.Windows.Media.HitTestResult hitResult = System.Windows.Media.VisualTreeHelper
                .HitTest(this.lvDay, new System.Windows.Point(10, 10));

            if (hitResult == null)
                return;

            System.Windows.Controls.ListViewItem listViewCurrentItem = null;
            IPCamDayItem currentCamDayItem = null;
            if (hitResult != null)
                listViewCurrentItem = MemoryMgrUtil.GetListViewItemFromEvent<ListViewItem>(null, hitResult.VisualHit, lvDay);

            if (lvDay.Items.Count > 0 && listViewCurrentItem != null)
            {
                currentCamDayItem = (IPCamDayItem)listViewCurrentItem.Content;

                if (vm.LeftMonth != currentCamDayItem.YearMonth)
                    vm.LeftMonth = currentCamDayItem.YearMonth;
                textLeftMonth.Visibility = Visibility.Visible;
            }
            else textLeftMonth.Visibility = Visibility.Hidden;

            System.Windows.Controls.ListViewItem nextNewItem = getFirstNewMonthDayItem();
            if (nextNewItem != null)
            {
                IPCamDayItem nextNewCamDayItem = (IPCamDayItem)nextNewItem.Content;
                if (currentCamDayItem != null && nextNewCamDayItem.YearMonth == currentCamDayItem.YearMonth)
                {
                    textRightMonth.Visibility = Visibility.Hidden;
                }
                else
                {
                    vm.RightMonth = nextNewCamDayItem.YearMonth;
                    textRightMonth.Visibility = Visibility.Visible;
                }
            }
            else
            {
                textRightMonth.Visibility = Visibility.Hidden;
            }

            calculateRightDateTextPosition(nextNewItem);
        }

        /// <summary>
        /// Scrolls by 2 in the ScrollViewer's own horizontal units; btnDayNext_Click uses +2.
        /// </summary>
        private void btnDayPrev_Click(object sender, RoutedEventArgs e)
        {
            ListViewScrollToHorizontalOffset(this.lvDay, -2);
        }

        private void btnDayNext_Click(object sender, RoutedEventArgs e)
        {
            ListViewScrollToHorizontalOffset(this.lvDay, 2);
        }

        /// <summary>
        /// Reaches the ScrollViewer through the ListView template's first two visual children,
        /// Decorator and then ScrollViewer. It does nothing if the template differs, clamps the
        /// target at 0, and swallows any exception.
        /// </summary>
        private void ListViewScrollToHorizontalOffset(ListView view, double offset)
        {
            try
            {
                Decorator border = VisualTreeHelper.GetChild(view, 0) as Decorator;
                if (border == null)
                    return;

                ScrollViewer scrollViewer = VisualTreeHelper.GetChild(border, 0) as ScrollViewer;
                if (scrollViewer == null)
                    return;

                double targetOffset = scrollViewer.HorizontalOffset + offset;
                if (targetOffset < 0) targetOffset = 0;
                scrollViewer.ScrollToHorizontalOffset(targetOffset);
            }
            catch { }
        }

        private void lvDay_SourceUpdated(object sender, DataTransferEventArgs e)
        {
        }

        private void prevBtn_Click(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Does nothing when no media is loaded or the player is already running; it resumes the
        /// current media rather than reloading the day.
        /// </summary>
        private void playBtn_Click(object sender, RoutedEventArgs e)
        {
            if (vlcPlayer.MediaPlayer.GetCurrentMedia() == null)
                return;

            if (!vlcPlayer.MediaPlayer.IsPlaying)
            {
                vlcPlayer.MediaPlayer.Play();
                IsPlaying = true;
            }
        }

        /// <summary>
        /// Pauses, then seeks the player to the slider's value in milliseconds, so the paused frame
        /// lines up with the slider.
        /// </summary>
        private void pauseBtn_Click(object sender, RoutedEventArgs e)
        {
            vlcPlayer.MediaPlayer.Pause();
                
            double value = seekSlider.Value;
            vlcPlayer.MediaPlayer.Time = (long)value;

            this.IsPlaying = false;
        }

        private void fastBtn_Click(object sender, RoutedEventArgs e)
        {
            
        }

        private void seekSlider_DragStarted(object sender, RoutedEventArgs e)
        {
            bDragStart = true;
        }

        /// <summary>
        /// Applies the exact final slider value in milliseconds, which may differ from the last
        /// debounced seek done by videoFrameUpdater.
        /// </summary>
        private void seekSlider_DragCompleted(object sender, RoutedEventArgs e)
        {            
            double value = ((Slider)sender).Value;
            
            bDragStart = false;
            vlcPlayer.MediaPlayer.Time = (long)value;
            if (vm != null)
                vm.updateTimeLabel(value);
        }

        private void screenBtn_Click(object sender, RoutedEventArgs e)
        {
            fullScreenStatusChange();
        }

        /// <summary>
        /// Sets the player rate directly to 0.1, not through PlayRate, so PlayRate and IsPlaying
        /// keep their values while slow play is on.
        /// </summary>
        private void slowToggleBtn_Checked(object sender, RoutedEventArgs e)
        {
            System.Windows.Application.Current.Dispatcher.BeginInvoke(
            new Action(() =>
            {
                vlcPlayer.MediaPlayer.Rate = SLOW_PLAY_RATE;
            })
            );
        }

        private void slowToggleBtn_Unchecked(object sender, RoutedEventArgs e)
        {
            System.Windows.Application.Current.Dispatcher.BeginInvoke(
            new Action(() =>
            {
                vlcPlayer.MediaPlayer.Rate = NORMAL_PLAY_RATE;
            })
            );
        }

        /// <summary>
        /// In full screen, every mouse move shows the controls and restarts the 3-second countdown,
        /// so the controls hide 3 s after the mouse stops.
        /// </summary>
        private void vlcContainer_MouseMove(object sender, MouseEventArgs e)
        {
            if (IsFullScreen)
            {
                if (controlAutoHideTimer != null)
                    controlAutoHideTimer.Stop();

                controlPopup.IsOpen = true;
                controlAutoHideTimer.Start();
            }
        }

        /// <summary>
        /// During a drag, each move cancels the pending timer and re-arms it for 300 ms. The player
        /// therefore seeks only once the thumb has rested for 300 ms, while the time label follows
        /// every move.
        /// </summary>
        private void seekSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (bDragStart)
            {
                frameUpdateTimer.Change(Timeout.Infinite, Timeout.Infinite);
                frameUpdateTimer.Change(300, Timeout.Infinite);

                if (vm != null)
                    vm.updateTimeLabel(e.NewValue);
                seekerValue = (long)e.NewValue;
            }

            // TimeLabelMargin is computed from the slider, so it is re-raised on every value
            // change and resize.
            this.RaisePropertyChanged("TimeLabelMargin");
        }

        private void seekSlider_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            this.RaisePropertyChanged("TimeLabelMargin");
        }

        /// <summary>
        /// Hands the player's current time in milliseconds to the view model.
        /// </summary>
        private void map2HistoryBtn_Click(object sender, RoutedEventArgs e)
        {
            if (vm != null)
                vm.mappingToHistory(vlcPlayer.MediaPlayer.Time);
        }

        /// <summary>
        /// Anything other than a RegularLinkItem, including null, clears the mapping. Call it
        /// before the page loads so selectLastItemHandler can use it.
        /// </summary>
        public void setMappingInfo(object mapInfo)
        {
            mappingRegularItem = mapInfo as RegularLinkItem;
        }
        #endregion



        /// <summary>
        /// Toggles full screen through the main window helper and starts or stops the auto-hide
        /// timer. On leaving full screen, the controls are reopened. The day list is collapsed
        /// while in full screen.
        /// </summary>
        private void fullScreenStatusChange()
        {
            IsFullScreen = !IsFullScreen;
            if (IsFullScreen)
            {
                mainWindowHelper.instance.enterFullScreen();
                if (controlAutoHideTimer != null)
                    controlAutoHideTimer.Start();
            }
            else
            {
                mainWindowHelper.instance.leaveFullScreen();
                if (controlAutoHideTimer != null)
                    controlAutoHideTimer.Stop();

                controlPopup.IsOpen = true;
            }
            dayListGrid.Visibility = IsFullScreen ? Visibility.Collapsed : Visibility.Visible;
            vm.fullScreen(IsFullScreen);
            
            this.RaisePropertyChanged("VLCMargin");
        }

        #region AutoHide part

        /// <summary>
        /// Single-shot: stops itself and hides the controls until the next mouse move restarts it.
        /// </summary>
        private void autoHideTimerTick(object sender, EventArgs e)
        {
            if (controlAutoHideTimer != null)
                controlAutoHideTimer.Stop();
            controlPopup.IsOpen = false;
        }

        private void playerContainerLocationChanged(object sender, EventArgs e)
        {
            calControlPanelPos();
        }

        private void playerContainerSizeChanged(object sender, SizeChangedEventArgs e)
        {
            calControlPanelPos();
        }

        /// <summary>
        /// Skips work until the control bar has been laid out. Setting an offset to its current
        /// value does not move an open Popup, so each offset is nudged by 1 and set back to force a
        /// reposition. The vertical offset lifts the popup by the control bar's height.
        /// </summary>
        private void calControlPanelPos()
        {
            if (this.sp_control.ActualWidth == 0)
                return;
            double x = 0;            
            controlPopup.HorizontalOffset = x;
            controlPopup.HorizontalOffset += 1;
            controlPopup.HorizontalOffset = x;

            double y = -sp_control.ActualHeight;          
            controlPopup.VerticalOffset = y;
            controlPopup.VerticalOffset += 1;
            controlPopup.VerticalOffset = y;
        }
        #endregion

        public void saveCurrentDayItem()
        {
            if (vm != null)
                vm.saveCurrentDayItem();
        }

        public void shareCurrentDayItem()
        {
            if (vm != null)
                vm.shareCurrentDayItem();
        }

        /// <summary>
        /// Runs on a thread-pool thread from frameUpdateTimer and seeks to the last value captured
        /// during the drag.
        /// </summary>
        private void videoFrameUpdater(Object state)
        {
            vlcPlayer.MediaPlayer.Time = seekerValue;
        }

        /// <summary>
        /// Walks adjacent pairs from the start of the list; stopping at Count - 1 keeps i + 1 in
        /// range, so a one-item list returns null. The first month change found decides the result,
        /// and a non-day item also returns null.
        /// </summary>
        private System.Windows.Controls.ListViewItem getFirstNewMonthDayItem()
        {
            if (lvDay == null || lvDay.Items == null || lvDay.Items.Count == 0)
                return null;

            int count = lvDay.Items.Count - 1;

            for (int i = 0; i < count; i++)
            {
                IPCamDayItem itemPrev = lvDay.Items[i] as IPCamDayItem;
                IPCamDayItem itemNext = lvDay.Items[i + 1] as IPCamDayItem;

                if (itemPrev == null || itemNext == null)
                    return null;

                if (itemPrev.YearMonth != itemNext.YearMonth)
                {
                    System.Windows.Controls.ListViewItem newItem = lvDay.ItemContainerGenerator.ContainerFromItem(itemNext) as System.Windows.Controls.ListViewItem;

                    // The panel virtualizes, so a day scrolled out of view has no container.
                    if (newItem == null || newItem.IsUserVisible(lvDay) == false)
                        return null;

                    return newItem;
                }
            }

            return null;
        }

        /// <summary>
        /// Places the right month label at the item's left edge in dayListGrid coordinates. For
        /// example, if the list sits at X 40 and the item at X 120 within it, the margin is 160.
        /// </summary>
        private void calculateRightDateTextPosition(System.Windows.Controls.ListViewItem it)
        {
            if (it == null)
                return;

            Point globalPos = lvDay.TranslatePoint(new Point(0, 0), dayListGrid);
            Point localPos = it.TranslatePoint(new Point(0, 0), lvDay);
            RightDateMargin = new Thickness(globalPos.X + localPos.X, 3, 0, 0);
        }
    }
}
