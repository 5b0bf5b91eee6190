/*
 * Plays back a camera's recorded history as one continuous timeline, built from the link items the
 * view model supplies, in an embedded VLC player. When the view model reports a new item list,
 * regularItemsUpdatedHandler picks the starting item, rebuilds offsetList and totalLength, and
 * starts playback. VLC time events are turned into timeline seconds through offsetList. Slider and
 * button seeks go the other way through getIndexOfPlayItemByLength and displayPosition, and
 * EndReached chains to the next item. A day list with month labels picks the day, and a popup
 * control panel opens, closes and auto-hides with window, activation and full-screen state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using SyvoTra.ViewModel.IPCamPage;
using Vlc.DotNet.Core;
using SyvoTra.Helpers;
using SyvoTra.Model;
using SyvoTra.Helpers.customControl;
using SyvoTra.Module.MemoryMgr;
using SyvoTra.Module.IPCamMgr;
using System.ComponentModel;
using SyvoTra.Module.httpAPI;
using System.Windows.Data;

namespace SyvoTra.View.IPCamPage
{
	/// <summary>
	/// IPCamHistoryPage.xaml 的互動邏輯
	/// </summary>
	public partial class IPCamHistoryPage : Page, INotifyPropertyChanged
	{
		/// <summary>
		/// fastBtn_Click adds 1.0 per press starting from 1.0, so the reachable rates are 2, 3 and
		/// 4. A step to 5 would exceed this limit and is refused.
		/// </summary>
		private const double MAXIMUM_PLAY_RATE = 4.1;
		/// <summary>
		/// TimeLabelMargin subtracts this width from the slider's ActualWidth to get the distance
		/// the thumb centre can travel, and uses it again to centre the label on the thumb.
		/// </summary>
		private const double SEEK_SLIDER_THUMB_WIDTH = 16;

		public event PropertyChangedEventHandler PropertyChanged;
		/// <summary>
		/// Several properties below are computed and have no setter (timeLabelStr, TimeLabelMargin,
		/// VLCMargin). Other members call this with those names so that bindings read them again.
		/// </summary>
		public void RaisePropertyChanged(string propertyName)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}
		/// <summary>
		/// VLCMargin returns one of these two margins, depending on _isFullScreen.
		/// </summary>
		Thickness normalVideoMargin = new Thickness(0, 20, 0, 20);
		Thickness fullScreenMargin = new Thickness(0, 0, 0, 0);
		private double _totalLength;
		/// <summary>
		/// Sum of all item durations in seconds, written only by calculateTotalDurationOfPlayItems;
		/// it is 0 when the item list is empty.
		/// </summary>
		public double totalLength
		{
			get
			{
				return _totalLength;
			}
			set
			{
				_totalLength = value;
				RaisePropertyChanged("totalLength");
			}
		}

		private bool _isPlaying;
		/// <summary>
		/// Reads true only when playback is flagged and the rate is exactly 1.0, so during fast
		/// playback it reads false. The PlayRate setter raises IsPlaying as well, so bindings
		/// refresh whenever the rate changes.
		/// </summary>
		public bool IsPlaying
		{
			get
			{
				return (1.0 == _playRate && _isPlaying);
			}
			set
			{
				_isPlaying = value;
				RaisePropertyChanged("IsPlaying");
			}
		}

		private bool _isFullScreen;
		public bool IsFullScreen
		{
			get
			{
				return _isFullScreen;
			}
			set
			{
				_isFullScreen = value;
				RaisePropertyChanged("IsFullScreen");
			}
		}

		private double _position;
		/// <summary>
		/// Timeline position in seconds across all items: the current item's start in offsetList
		/// plus VLC's item-local time, as set in MediaPlayer_TimeChanged.
		/// </summary>
		public double Position
		{
			get
			{
				return _position;
			}
			set
			{
				_position = value;
				RaisePropertyChanged("Position");
			}
		}

		private double _playRate = 1.0;
		public double PlayRate
		{
			get
			{
				return _playRate;
			}
			set
			{
				_playRate = value;

				// The rate is pushed to VLC immediately. Any exception is written to the console,
				// and the stored value and both notifications still go out.
				try
				{
					vlcPlayer.MediaPlayer.Rate = (float)_playRate;
				}
				catch(System.Exception ex)
				{
					Console.WriteLine(ex.Message);
				}
				RaisePropertyChanged("PlayRate");
				RaisePropertyChanged("IsPlaying");
			}
		}

		public Thickness VLCMargin
		{
			get
			{
				if (_isFullScreen)
				{
					return fullScreenMargin;
				}
				return normalVideoMargin;
			}
		}

		private SyvoTra.ViewModel.IPCamPage.IPCamHistoryPageViewModel vm;
		/// <summary>
		/// Null until the view model exists; timeLabelStr checks for that before indexing.
		/// </summary>
		public List<RegularLinkItem> regularItemList
		{
			get
			{
				if (vm == null) return null;
				return vm.CurrentPlayLinkItemList;
			}
		}

		/// <summary>
		/// Centres the time label over the slider thumb: left = Value * (ActualWidth - 16) / range
		/// - (labelWidth - 16) / 2 + play/pause panel width. Example: range 100, Value 50, slider
		/// 416, label 56 and panel 40 wide give 50 * 400 / 100 - 20 + 40 = 220. With a zero range
		/// it takes the thumb's rightmost travel instead of dividing by zero.
		/// </summary>
		public Thickness TimeLabelMargin
		{
			get
			{
				if (seekSlider == null)
				{
					return new Thickness(0, 0, 0, 0);
				}
				double value = seekSlider.Maximum - seekSlider.Minimum;
				if (0 == value)
				{
					return new Thickness(seekSlider.ActualWidth - SEEK_SLIDER_THUMB_WIDTH - (timeLabelBorder.ActualWidth - SEEK_SLIDER_THUMB_WIDTH) / 2 + sp_PlayPause.ActualWidth, 0, 0, 0);
				}
				return new Thickness((seekSlider.Value) * (seekSlider.ActualWidth - SEEK_SLIDER_THUMB_WIDTH) / value - (timeLabelBorder.ActualWidth - SEEK_SLIDER_THUMB_WIDTH) / 2 + sp_PlayPause.ActualWidth, 0, 0, 0);
			}
		}

		/// <summary>
		/// Wall-clock "HH:mm" of the frame now playing: the item's STime converted from a Unix
		/// timestamp, plus the camera's timeOffset seconds, plus VLC's millisecond time divided by
		/// 1000. That integer division drops the milliseconds. Example: STime 08:00:00, offset 3600
		/// and Time 125500 give 08:00 + 1 h + 125 s = 09:02. Returns an empty string when there is
		/// no active camera or the index is out of range.
		/// </summary>
		public string timeLabelStr
		{
			get
			{
				if (IPCamManager.Instance.activeCam == null)
				{
					return "";
				}
				if (null != regularItemList && currentPlayItemIdx >= 0 && currentPlayItemIdx < regularItemList.Count)
				{
					DateTime startTime = CommonClass.TimeStamp.UnixTimeStampUTC_DataTime(regularItemList[currentPlayItemIdx].STime, false);
					startTime = startTime.AddSeconds(IPCamManager.Instance.activeCam.timeOffset);
					startTime = startTime.AddSeconds(vlcPlayer.MediaPlayer.Time / 1000);
					string startTimeStr = startTime.ToString("HH:mm");
					return startTimeStr;
				}
				return "";
			}
		}

		/// <summary>
		/// Left margin of the right-hand month label, recomputed by calculateRightDateTextPosition
		/// while the day list scrolls.
		/// </summary>
		private Thickness _rightDateMargin = new Thickness(30, 3, 0, 0);
		public Thickness RightDateMargin
		{
			get
			{
				return _rightDateMargin;
			}
			set
			{
				_rightDateMargin = value;
				RaisePropertyChanged("RightDateMargin");
			}
		}

		/// <summary>
		/// The DataContext has to exist once InitializeComponent returns; otherwise vm stays null
		/// and the view model's two callbacks are never attached. The library-directory handler and
		/// the player event handlers are attached before EndInit, which is where the VLC control
		/// resolves its native library folder. The auto-hide timer is created here with a 3-second
		/// interval and only runs in full screen.
		/// </summary>
		public IPCamHistoryPage()
		{
			InitializeComponent();
			offsetList = new List<double>();
			bDragStart = false;
			vm = (SyvoTra.ViewModel.IPCamPage.IPCamHistoryPageViewModel)this.DataContext;
			if(null != vm)
			{
				vm.regularItemsUpdatedHandler += regularItemsUpdatedHandler;
				vm.selectLastItemHandler += selectLastItemHandler;
			}
			vlcPlayer.MediaPlayer.VlcLibDirectoryNeeded += OnVlcControlNeedsLibDirectory;
			registerVlcEventHanders();
			vlcPlayer.MediaPlayer.EndInit();
			controlAutoHideTimer = new System.Windows.Threading.DispatcherTimer();
			controlAutoHideTimer.Interval = new System.TimeSpan(0, 0, 0, 0, 3000);
			controlAutoHideTimer.Tick += autoHideTimerTick;

			// These application and main-window notifications drive controlPopup.IsOpen through
			// the handlers in the cloud-head region.
			applicationHelper.instance.applicationActivatedHandler += applicationActivatedHandler;
			applicationHelper.instance.applicationDeactivatedHandler += applicationDeactivatedHandler;
			mainWindowHelper.instance.mainWindowStateChangedHandler += windowsMinHandler;
			mainWindowHelper.instance.mainWindowHideHandler += mainWindowHideHandler;
			mainWindowHelper.instance.mainWindowShowHandler += mainWindowShowHandler;
		}

		/// <summary>
		/// Points VLC at lib\x64 or lib\x86 under the entry assembly's folder, matching the process
		/// bitness. If the folder can't be determined, the event arguments are left unset.
		/// </summary>
		private void OnVlcControlNeedsLibDirectory(object sender, Vlc.DotNet.Forms.VlcLibDirectoryNeededEventArgs e)
		{
			var currentAssembly = Assembly.GetEntryAssembly();
			var currentDirectory = new ZetaLongPaths.ZlpFileInfo(currentAssembly.Location).DirectoryName;
			if (currentDirectory == null)
				return;
			if (Environment.Is64BitProcess)
				e.VlcLibDirectory = new DirectoryInfo(System.IO.Path.Combine(currentDirectory, @".\lib\x64\"));
			else
				e.VlcLibDirectory = new DirectoryInfo(System.IO.Path.Combine(currentDirectory, @".\lib\x86\"));
		}

		/// <summary>
		/// Apart from EndReached and TimeChanged, the handlers attached here only write to the
		/// console, and only when outputVLCLog is set.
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

		#region Vlc Event Handler
		/// <summary>
		/// False, so the logging handlers below produce no output.
		/// </summary>
		bool outputVLCLog = false;
		/// <summary>
		/// Index of the item now loaded in VLC. It indexes both vm.CurrentPlayLinkItemList and
		/// offsetList, where entry i is that item's start on the timeline.
		/// </summary>
		int currentPlayItemIdx = 0;
		/// <summary>
		/// Holds one more entry than there are items; the last entry is totalLength (see
		/// calculateTotalDurationOfPlayItems).
		/// </summary>
		List<double> offsetList;
		System.Windows.Threading.DispatcherTimer controlAutoHideTimer;
		private void MediaPlayer_VideoOutChanged(object sender, Vlc.DotNet.Core.VlcMediaPlayerVideoOutChangedEventArgs e)
		{

		}

		private void MediaPlayer_TitleChanged(object sender, Vlc.DotNet.Core.VlcMediaPlayerTitleChangedEventArgs e)
		{
			if (outputVLCLog)
			{
				Console.WriteLine("=======MediaPlayer_TitleChanged : {0}============", e.NewTitle);
			}
		}

		private void MediaPlayer_Stopped(object sender, Vlc.DotNet.Core.VlcMediaPlayerStoppedEventArgs e)
		{
			if (outputVLCLog)
			{
				Console.WriteLine("=======MediaPlayer_Stopped============");
			}
		}

		private void MediaPlayer_SnapshotTaken(object sender, Vlc.DotNet.Core.VlcMediaPlayerSnapshotTakenEventArgs e)
		{
			if (outputVLCLog)
			{
				Console.WriteLine("=======MediaPlayer_SnapshotTaken : {0}============", e.FileName);
			}
		}

		private void MediaPlayer_ScrambledChanged(object sender, Vlc.DotNet.Core.VlcMediaPlayerScrambledChangedEventArgs e)
		{
			if (outputVLCLog)
			{
				Console.WriteLine("=======MediaPlayer_ScrambledChanged : {0} ============", e.NewScrambled);
			}
		}

		private void MediaPlayer_PositionChanged(object sender, Vlc.DotNet.Core.VlcMediaPlayerPositionChangedEventArgs e)
		{
			if (outputVLCLog)
			{
				Console.WriteLine("=======MediaPlayer_PositionChanged : {0} ============", e.NewPosition);
			}
		}

		private void MediaPlayer_Playing(object sender, Vlc.DotNet.Core.VlcMediaPlayerPlayingEventArgs e)
		{
			if (outputVLCLog)
			{
				Console.WriteLine("=======MediaPlayer_Playing============");
			}
		}

		private void MediaPlayer_Paused(object sender, Vlc.DotNet.Core.VlcMediaPlayerPausedEventArgs e)
		{
			if (outputVLCLog)
			{
				Console.WriteLine("=======MediaPlayer_Paused============");
			}
		}

		private void MediaPlayer_PausableChanged(object sender, Vlc.DotNet.Core.VlcMediaPlayerPausableChangedEventArgs e)
		{
			if (outputVLCLog)
			{
				Console.WriteLine("=======MediaPlayer_PausableChanged============");
			}
		}

		private void MediaPlayer_Opening(object sender, Vlc.DotNet.Core.VlcMediaPlayerOpeningEventArgs e)
		{
			if (outputVLCLog)
			{
				Console.WriteLine("=======MediaPlayer_Opening============");
			}
		}

		private void MediaPlayer_Forward(object sender, Vlc.DotNet.Core.VlcMediaPlayerForwardEventArgs e)
		{
			if (outputVLCLog)
			{
				Console.WriteLine("=======MediaPlayer_Forward============");
			}
		}

		/// <summary>
		/// Chains playback: if a next item exists, the index is advanced here and the posted action
		/// plays that item's URL. Otherwise IsPlaying is cleared and the player is stopped. The
		/// Play and Stop calls are posted to the application dispatcher instead of being made
		/// inside the player's own event callback. An empty URL leaves the index advanced with
		/// nothing playing.
		/// </summary>
		private void MediaPlayer_EndReached(object sender, Vlc.DotNet.Core.VlcMediaPlayerEndReachedEventArgs e)
		{
			if (outputVLCLog)
			{
				Console.WriteLine("=======MediaPlayer_EndReached============");
			}
			if (currentPlayItemIdx + 1 < vm.CurrentPlayLinkItemList.Count)
			{
				currentPlayItemIdx++;
				Application.Current.Dispatcher.BeginInvoke(new Action(() =>
				{
					string strTargetURL = ZendafenAPI.getURLOfRegularLinkID(vm.CurrentPlayLinkItemList[currentPlayItemIdx].LinkID);
					if (strTargetURL != "")
					{
						vlcPlayer.MediaPlayer.Play(new Uri(strTargetURL));
					}
				}));
			}
			else
			{
				IsPlaying = false;
				Application.Current.Dispatcher.BeginInvoke(new Action(() =>
				{
					vlcPlayer.MediaPlayer.Stop();
				}));
			}
		}

		private void MediaPlayer_EncounteredError(object sender, Vlc.DotNet.Core.VlcMediaPlayerEncounteredErrorEventArgs e)
		{
			if (outputVLCLog)
			{
				Console.WriteLine("=======MediaPlayer_EncounteredError============");
			}
		}

		private void MediaPlayer_Buffering(object sender, Vlc.DotNet.Core.VlcMediaPlayerBufferingEventArgs e)
		{
			if (outputVLCLog)
			{
				Console.WriteLine("=======MediaPlayer_Buffering : {0}============", e.NewCache);
			}
		}

		private void MediaPlayer_Backward(object sender, Vlc.DotNet.Core.VlcMediaPlayerBackwardEventArgs e)
		{
			if (outputVLCLog)
			{
				Console.WriteLine("=======MediaPlayer_Backward============");
			}
		}

		private void MediaPlayer_SeekableChanged(object sender, Vlc.DotNet.Core.VlcMediaPlayerSeekableChangedEventArgs e)
		{
			if (outputVLCLog)
			{
				Console.WriteLine("=======MediaPlayer_SeekableChanged : {0}============", e.NewSeekable);
			}
		}

		private void MediaPlayer_MediaChanged(object sender, Vlc.DotNet.Core.VlcMediaPlayerMediaChangedEventArgs e)
		{
			if (outputVLCLog)
			{
				Console.WriteLine("=======MediaPlayer_MediaChanged============");
			}
		}

		bool bDragStart = false;
		/// <summary>
		/// Ignored while the slider is being dragged, so incoming time updates don't pull the thumb
		/// away from the user. NewTime is in milliseconds and integer division drops the fraction.
		/// Example: offsets [0, 60, 105], index 1 and NewTime 12500 give Position 60 + 12 = 72.
		/// </summary>
		private void MediaPlayer_TimeChanged(object sender, Vlc.DotNet.Core.VlcMediaPlayerTimeChangedEventArgs e)
		{
			if (bDragStart)
			{
				return;
			}
			double offset = getOffsetValue(currentPlayItemIdx);
			Position = offset + e.NewTime / 1000;
			RaisePropertyChanged("timeLabelStr");
		}

		private void MediaPlayer_LengthChanged(object sender, Vlc.DotNet.Core.VlcMediaPlayerLengthChangedEventArgs e)
		{
		}
		#endregion
		#region interact with cloud head
		/// <summary>
		/// Called by the view model when a new item list arrives. If a mapping item was set through
		/// setMappingInfo, playback starts at the item whose LinkID equals its LinkItemId;
		/// otherwise it starts at item 0. The mapping is used once and then cleared. Offsets are
		/// rebuilt before playback starts, so TimeChanged maps the new item correctly.
		/// </summary>
		private void regularItemsUpdatedHandler()
		{
			currentPlayItemIdx = 0;
			if (mappingItem != null)
			{
				foreach (RegularLinkItem item in vm.CurrentPlayLinkItemList)
				{
					if (item.LinkID == mappingItem.LinkItemId)
					{
						currentPlayItemIdx = vm.CurrentPlayLinkItemList.IndexOf(item);
						break;
					}
				}
				mappingItem = null;
			}
			calculateTotalDurationOfPlayItems();
			Application.Current.Dispatcher.BeginInvoke(new Action(() =>
			{
				// Any running playback is stopped first. An empty list then returns with nothing
				// playing.
				if (vlcPlayer.MediaPlayer.IsPlaying)
				{
					vlcPlayer.MediaPlayer.Stop();
				}
				if (null == vm || null == vm.CurrentPlayLinkItemList || 0 == vm.CurrentPlayLinkItemList.Count)
				{
					return;
				}
				string strTargetURL = ZendafenAPI.getURLOfRegularLinkID(vm.CurrentPlayLinkItemList[currentPlayItemIdx].LinkID);
				if (strTargetURL != "")
				{
					vlcPlayer.MediaPlayer.Play(new Uri(strTargetURL));
					IsPlaying = true;
				}
			}));
		}

		/// <summary>
		/// A WPF Popup is its own window, so the control panel is closed explicitly whenever the
		/// application is inactive, minimized or hidden, and reopened when it returns.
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
		#endregion

		#region UIEvent
		/// <summary>
		/// Disabled days are unselected at once and load nothing. A valid pick becomes the current
		/// day and its history is requested. ScrollIntoView is queued at Loaded priority so it runs
		/// after the list has laid out.
		/// </summary>
		private void lvDay_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (sender is ListView)
			{
				ListView lv = (ListView)sender;
				if (lv.SelectedItem != null)
				{
					var item = (IPCamDayItem)lv.SelectedItem;
					if (item != null)
					{
						if (!item.isEnable)
						{
							lv.UnselectAll();
							return;
						}
						vm.CurrentDayItem = item;
						vm.UpdateCamHistory();
						Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
						{
							lv.ScrollIntoView(lv.SelectedItem);
						}));
					}
				}
			}
		}

		private void comboCam_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Another camera chosen here becomes the active one, and its days are shown.
			IPCamDeviceItem cam = comboCam.SelectedItem as IPCamDeviceItem;
			// Returns when the chosen camera is already active. This makes pageRoot_Loaded's
			// programmatic selection of the active camera a no-op here, since Loaded fetches the
			// day list itself.
			if (cam == null || cam == IPCamManager.Instance.activeCam)
			{
				return;
			}
			IPCamManager.Instance.setActiveCamDevice(cam.UID);
			vm.CurrentIPCamDevice = cam;
			vm.getDayList(true);
		}

		#endregion

		#region image navigator
		/// <summary>
		/// Hit-tests 10 px inside the list's top-left corner to find the leftmost visible day,
		/// whose month becomes LeftMonth. The right label shows the month that starts at the first
		/// visible month boundary, and is hidden when there is no boundary or it matches the left
		/// month.
		/// </summary>
		private void lvDay_ScrollChanged(object sender, RoutedEventArgs e)
		{
			var r = VisualTreeHelper.HitTest(lvDay, new Point(10, 10));
			if (r == null)
			{
				return;
			}
			ListViewItem lvi = null;
			IPCamDayItem topItem = null;
			if (r != null)
			{
				lvi = MemoryMgrUtil.GetListViewItemFromEvent<ListViewItem>(null, r.VisualHit, lvDay);
			}
			if (lvDay.Items.Count > 0 && lvi != null)
			{
				topItem = (IPCamDayItem)lvi.Content;
				if (vm.LeftMonth != topItem.YearMonth)
				{
					vm.LeftMonth = topItem.YearMonth;
				}
				textLeftMonth.Visibility = Visibility.Visible;
			}
			else
			{
				textLeftMonth.Visibility = Visibility.Collapsed;
			}

			var newMonthDayItem = getFirstNewMonthDayItem();
			if (newMonthDayItem != null)
			{
				IPCamDayItem item = (IPCamDayItem)newMonthDayItem.Content;
				if (topItem != null && item.YearMonth == topItem.YearMonth)
				{
					textRightMonth.Visibility = Visibility.Collapsed;
				}
				else
				{
					vm.RightMonth = item.YearMonth;
					textRightMonth.Visibility = Visibility.Visible;
				}
			}
			else
			{
				textRightMonth.Visibility = Visibility.Collapsed;
			}

			calculateRightDateTextPosition(newMonthDayItem);
		}

		private void btnDayPrev_Click(object sender, RoutedEventArgs e)
		{
			// Scrolls left by 2 horizontal units; ListViewScrollToHorizontalOffset clamps at 0.
			ListViewScrollToHorizontalOffset(lvDay, -2);
		}

		private void btnDayNext_Click(object sender, RoutedEventArgs e)
		{
			ListViewScrollToHorizontalOffset(lvDay, 2);
		}

		/// <summary>
		/// Walks the default ListView template (a Decorator whose first child is the ScrollViewer).
		/// If the template differs, it returns without scrolling, and any exception is swallowed.
		/// Only negative targets are clamped here; the ScrollViewer coerces offsets past its
		/// extent.
		/// </summary>
		private void ListViewScrollToHorizontalOffset(ListView view, double offset)
		{
			try
			{
				Decorator border = VisualTreeHelper.GetChild(view, 0) as Decorator;
				if (border == null)
				{
					return;
				}
				ScrollViewer scrollViewer = VisualTreeHelper.GetChild(border, 0) as ScrollViewer;
				if (scrollViewer == null)
				{
					return;
				}
				double toOffset = scrollViewer.HorizontalOffset + offset;
				if (toOffset < 0)
				{
					toOffset = 0;
				}
				scrollViewer.ScrollToHorizontalOffset(toOffset);
			}
			catch
			{
			}
		}

		private void lvDay_SourceUpdated(object sender, DataTransferEventArgs e)
		{

		}
	   
		#endregion
		#region player
		private void seekSlider_DragStarted(object sender, RoutedEventArgs e)
		{
			// Set for the whole drag so MediaPlayer_TimeChanged stops writing Position.
			bDragStart = true;
		}

		private void seekSlider_DragCompleted(object sender, RoutedEventArgs e)
		{
			// Seeks to the released thumb value (timeline seconds), then allows time updates
			// again.
			double targetPos = ((Slider)sender).Value;
			displayPosition(targetPos);
			bDragStart = false;
		}

		private void prevBtn_Click(object sender, RoutedEventArgs e)
		{
			// Steps back 10 timeline seconds, clamped at 0. Example: Value 7 gives 0; Value 75
			// gives 65, which may land in the previous item.
			double targetPos = seekSlider.Value > 10.0 ? seekSlider.Value - 10 : 0.0;
			displayPosition(targetPos);
		}

		private void playBtn_Click(object sender, RoutedEventArgs e)
		{
			// Does nothing until some media has been loaded. When stopped or paused it resumes;
			// when already playing at a different rate it returns to 1.0.
			if (vlcPlayer.MediaPlayer.GetCurrentMedia() == null)
			{
				return;
			}
			if (!vlcPlayer.MediaPlayer.IsPlaying)
			{
				vlcPlayer.MediaPlayer.Play();
				IsPlaying = true;
			}
			else if (1.0 != PlayRate)
			{
				PlayRate = 1.0;
				IsPlaying = true;
			}
		}

		private void pauseBtn_Click(object sender, RoutedEventArgs e)
		{
			vlcPlayer.MediaPlayer.Pause();
			IsPlaying = false;
		}

		private void fastBtn_Click(object sender, RoutedEventArgs e)
		{
			// Adds 1.0 only while the result stays within MAXIMUM_PLAY_RATE, so the rate goes 1 →
			// 2 → 3 → 4 and then stays.
			if ((_playRate + 1) <= MAXIMUM_PLAY_RATE)
			{
				PlayRate += 1.0;
			}
		}

		private void pageRoot_Loaded(object sender, RoutedEventArgs e)
		{
			// Window move and resize events keep the popup aligned with the player, and are
			// detached in pageRoot_Unloaded. The combo is set to the active camera by reference,
			// the day list is fetched, and the rate is reset to 1.0 on every load.
			Window w = Window.GetWindow(vlcContainer);
			if (w != null)
			{
				w.LocationChanged += playerContainerLocationChanged;
				w.SizeChanged += playerContainerSizeChanged;
			}
			controlPopup.IsOpen = true;
			foreach (object dev in comboCam.Items)
			{
				if (dev == (object)IPCamManager.Instance.activeCam)
				{
					comboCam.SelectedValue = dev;
					break;
				}
			}
			vm.CurrentIPCamDevice = IPCamManager.Instance.activeCam;
			vm.getDayList(true);
			PlayRate = 1.0;
		}

		/// <summary>
		/// Called by the view model after the day list loads. Selecting a day here fires
		/// lvDay_SelectionChanged, which loads that day's history. With no mapping, the last day is
		/// chosen. With a mapping, idx ends on the last day whose timestamp is not after the
		/// mapping's StartTime. Example: days at 100, 200, 300 and StartTime 250 give idx 1. If the
		/// first day is already later, idx stays -1 and nothing is selected. mappingItem is kept so
		/// regularItemsUpdatedHandler can use it.
		/// </summary>
		private void selectLastItemHandler()
		{
			if (null != lvDay.Items && lvDay.Items.Count > 0)
			{
				if (null == mappingItem)
				{
					lvDay.SelectedItem = lvDay.Items[lvDay.Items.Count -1];
				}
				else
				{
					int idx = -1;
					foreach (object dayObj in lvDay.Items)
					{
						IPCamDayItem dayItem = dayObj as IPCamDayItem;
						if (dayItem != null)
						{
							if (Utilities.Convert2.ToDouble(dayItem.Timesstamps) > mappingItem.StartTime)
							{
								break;
							}
							idx++;
						}
					}
					if (idx >= 0 && idx < lvDay.Items.Count)
					{
						lvDay.SelectedItem = lvDay.Items[idx];
					}
				}
				lvDay.UpdateLayout();
			}
		}

		private void pageRoot_Unloaded(object sender, RoutedEventArgs e)
		{
			Window w = Window.GetWindow(vlcContainer);
			if (w != null)
			{
				w.LocationChanged -= playerContainerLocationChanged;
				w.SizeChanged -= playerContainerSizeChanged;
			}
			controlPopup.IsOpen = false;
			if(vlcPlayer.MediaPlayer.IsPlaying)
			{
				Application.Current.Dispatcher.BeginInvoke(new Action(() =>
				{
					vlcPlayer.MediaPlayer.Stop();
					IsPlaying = false;
				}));
			}
			// Cleared so the next visit starts from the default item instead of a stale mapping.
			mappingItem = null;
		}

		private void playerContainerLocationChanged(object sender, EventArgs e)
		{
			calControlPanelPos();
		}

		private void playerContainerSizeChanged(object sender, SizeChangedEventArgs e)
		{
			calControlPanelPos();
		}

		private void screenBtn_Click(object sender, RoutedEventArgs e)
		{
			fullScreenStatusChange();
		}

		private void vlcContainer_MouseMove(object sender, MouseEventArgs e)
		{
			// In full screen, each mouse move shows the panel and restarts the 3-second countdown
			// that autoHideTimerTick uses to hide it.
			if (IsFullScreen)
			{
				if (null != controlAutoHideTimer)
				{
					controlAutoHideTimer.Stop();
				}
				controlPopup.IsOpen = true;
				controlAutoHideTimer.Start();
			}
		}

		private void seekSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			// The label follows the thumb, so its margin is re-read whenever the value or the
			// slider's size changes.
			RaisePropertyChanged("TimeLabelMargin");
		}

		private void seekSlider_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			RaisePropertyChanged("TimeLabelMargin");
		}

		private void map2DaybriefBtn_Click(object sender, RoutedEventArgs e)
		{
			// Passes the item now playing, or null when the index is out of range, to the view
			// model's day-brief mapping.
			RegularLinkItem currentLinkItem = null;
			if (currentPlayItemIdx >= 0 && currentPlayItemIdx < vm.CurrentPlayLinkItemList.Count)
			{
				currentLinkItem = vm.CurrentPlayLinkItemList[currentPlayItemIdx];
			}
			if (vm != null)
			{
				vm.mappingToDayBrief(currentLinkItem);
			}
		}
		/// <summary>
		/// Set from outside through setMappingInfo; the as-cast leaves it null for any other type.
		/// selectLastItemHandler reads it to pick the day, regularItemsUpdatedHandler reads it to
		/// pick the item and then clears it, and Unloaded also clears it.
		/// </summary>
		QuickViewMappingItem mappingItem;
		public void setMappingInfo(object mapItem)
		{
			mappingItem = mapItem as QuickViewMappingItem;
		}

		/// <summary>
		/// Builds offsetList as the running start of each item in seconds, with one more entry than
		/// there are items; the final entry is the total. Example: items of 60 s and 45 s give [0,
		/// 60, 105] and a totalLength of 105. The list always keeps at least [0], even when there
		/// are no items, so getOffsetValue can fall back to Count - 1; totalLength is then 0.
		/// </summary>
		private void calculateTotalDurationOfPlayItems()
		{
			totalLength = 0;
			if (offsetList == null)
			{
				offsetList = new List<double>();
			}
			offsetList.Clear();
			double cumulativeLength = 0.0;
			offsetList.Add(0.0);
			if (vm == null || vm.CurrentPlayLinkItemList == null || vm.CurrentPlayLinkItemList.Count == 0)
			{
				return;
			}
			foreach (RegularLinkItem item in vm.CurrentPlayLinkItemList)
			{
				cumulativeLength += Utilities.Convert2.ToDouble(item.Etime) - Utilities.Convert2.ToDouble(item.STime);
				offsetList.Add(cumulativeLength);
			}
			totalLength = cumulativeLength;
		}

		/// <summary>
		/// Start of item index on the timeline. An index past the end returns the last entry (the
		/// total), and a negative index returns 0.
		/// </summary>
		private double getOffsetValue(int index)
		{
			if (index >= 0 && index < offsetList.Count)
			{
				return offsetList[index];
			}
			else if (index >= offsetList.Count)
			{
				return offsetList[offsetList.Count - 1];
			}
			return 0;
		}

		/// <summary>
		/// Maps a timeline second to an item index. It starts from pos / 60 as a first guess, caps
		/// that at the last item, then walks down or up until offsetList brackets pos. Bounds are
		/// inclusive, so a position exactly on a boundary goes to the earlier item. Example:
		/// offsets [0, 60, 105] and pos 72 give 1. pos 200 walks to 2 == big and returns 1, the
		/// last item. Negative positions return 0.
		/// </summary>
		private int getIndexOfPlayItemByLength(double pos)
		{
			int seekIdx = (int)(pos / 60);
			if (offsetList.Count < 2)
			{
				return 0;
			}
			int small = 0;
			int big = offsetList.Count - 1;
			seekIdx = Math.Min(seekIdx, big - 1);
			while (true)
			{
				if (seekIdx < small)
				{
					return small;
				}
				if (big == seekIdx)
				{
					if (seekIdx <= 1)
					{
						return 0;
					}
					return seekIdx - 1;
				}
				double range1 = offsetList[seekIdx];
				double range2 = offsetList[seekIdx + 1];
				if (pos >= range1 && pos <= range2)
				{
					break;
				}
				else if (range1 > pos)
				{
					seekIdx--;
				}
				else if (pos > range2)
				{
					seekIdx++;
				}
			}
			return seekIdx;
		}

		private void calControlPanelPos()
		{
			// Skipped until the panel has a width, meaning it has been laid out.
			if (0 == sp_control.ActualWidth)
			{
				return;
			}
			double horizontalOffset = 0;
			// Assigning an unchanged offset does not move an open popup, so each offset is nudged
			// by 1 and set back to force the popup to re-place itself after the window moves or
			// resizes. The vertical offset lifts the panel by its own height.
			controlPopup.HorizontalOffset = horizontalOffset;
			controlPopup.HorizontalOffset += 1;
			controlPopup.HorizontalOffset = horizontalOffset;

			double verticalOffset = -sp_control.ActualHeight;
			controlPopup.VerticalOffset = verticalOffset;
			controlPopup.VerticalOffset += 1;
			controlPopup.VerticalOffset = verticalOffset;
		}

		/// <summary>
		/// Splits a timeline second into an item index and an item-local second, and plays that
		/// item with VLC's start-time option. Invariant culture keeps the decimal point as '.'.
		/// Example: offsets [0, 60, 105] and target 72.5 play item 1 from 12.5. The index is
		/// checked against the list on the dispatcher, and IsPlaying is set even when the URL is
		/// empty.
		/// </summary>
		private void displayPosition(double targetPos)
		{
			int targetItemIdx = getIndexOfPlayItemByLength(targetPos);
			double seekPos = targetPos - getOffsetValue(targetItemIdx);
			string offsetStr = string.Format(System.Globalization.CultureInfo.InvariantCulture, "start-time={0}", seekPos);
			Application.Current.Dispatcher.BeginInvoke(new Action(() =>
			{
				if (null == vm || null == vm.CurrentPlayLinkItemList || targetItemIdx >= vm.CurrentPlayLinkItemList.Count)
				{
					return;
				}
				currentPlayItemIdx = targetItemIdx;
				string strTargetURL = ZendafenAPI.getURLOfRegularLinkID(vm.CurrentPlayLinkItemList[currentPlayItemIdx].LinkID);
				if (strTargetURL != "")
				{
					vlcPlayer.MediaPlayer.Play(new Uri(strTargetURL), offsetStr);
				}
				IsPlaying = true;
			}));
		}

		private void fullScreenStatusChange()
		{
			// Entering full screen starts the auto-hide timer and hides the day list. Leaving
			// stops the timer and reopens the panel. The view model is told the new state, and
			// VLCMargin is re-read to drop or restore the video margins.
			IsFullScreen = !IsFullScreen;
			if (IsFullScreen)
			{
				mainWindowHelper.instance.enterFullScreen();
				if (null != controlAutoHideTimer)
				{
					controlAutoHideTimer.Start();
				}
			}
			else
			{
				mainWindowHelper.instance.leaveFullScreen();
				if (null != controlAutoHideTimer)
				{
					controlAutoHideTimer.Stop();
				}
				controlPopup.IsOpen = true;
			}
			if (IsFullScreen)
			{
				dayListGrid.Visibility = Visibility.Collapsed;
			}
			else
			{
				dayListGrid.Visibility = Visibility.Visible;
			}
			vm.fullScreen(IsFullScreen);
			RaisePropertyChanged("VLCMargin");
		}

		private void autoHideTimerTick(object sender, EventArgs e)
		{
			// One-shot: the timer stops itself and hides the panel until the next mouse move
			// restarts it.
			if (null != controlAutoHideTimer)
			{
				controlAutoHideTimer.Stop();
			}
			controlPopup.IsOpen = false;
		}

		/// <summary>
		/// Scans adjacent days for the first change of YearMonth and returns the container of the
		/// new month's first day, but only if that container is visible in lvDay. Later boundaries
		/// are never considered, and null comes back when there is no boundary, a non-day item is
		/// met, or the first boundary is off screen.
		/// </summary>
		private ListViewItem getFirstNewMonthDayItem()
		{
			if (lvDay == null || lvDay.Items == null || lvDay.Items.Count == 0)
			{
				return null;
			}
			int loopCnt = lvDay.Items.Count - 1;
			for (int i = 0; i < loopCnt; i++)
			{
				IPCamDayItem item = lvDay.Items[i] as IPCamDayItem;
				IPCamDayItem nextItem = lvDay.Items[i + 1] as IPCamDayItem;
				if (item == null || nextItem == null)
				{
					return null;
				}

				if (item.YearMonth != nextItem.YearMonth)
				{
					ListViewItem nextLvi = lvDay.ItemContainerGenerator.ContainerFromItem(nextItem) as ListViewItem;
					if (!Utilities.IsUserVisible(nextLvi, lvDay))
					{
						return null;
					}
					return nextLvi;
				}
			}
			return null;
		}

		private void calculateRightDateTextPosition(ListViewItem it)
		{
			if(it == null)
			{
				return;
			}
			// The label's left edge is the list's offset inside dayListGrid plus the item's offset
			// inside the list, both measured from their top-left corners.
			Point pt1 = lvDay.TranslatePoint(new Point(0, 0), dayListGrid);
			Point pt2 = it.TranslatePoint(new Point(0, 0), lvDay);
			RightDateMargin = new Thickness(pt1.X + pt2.X, 3, 0, 0);
		}
		#endregion
	}
}
