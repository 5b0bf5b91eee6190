/*
 * Shows one smart album: a VLC player at the top streams the album's slideshow video on a loop,
 * and a list below shows the album's photos, which the user can select, delete, remove from the
 * album, download, rename or make the album cover. The constructor fills the list from the local
 * database. Page_Loaded starts a worker thread whose chain of server requests fills catelist_t one
 * page of query_size items at a time. CBalbd sorts that list and publishes it through catelist and
 * the view model on the dispatcher. Selection is held in total_select_dic, keyed by photo path.
 * While the page is loaded, a one-shot timer re-arms itself every 60 seconds to poll the slideshow
 * status.
 */
using SyvoTra.Helpers;
using static SyvoTra.Helpers.Utilities;
using SyvoTra.Model;
using SyvoTra.Model.baseModel;
using SyvoTra.Module.Dialog;
using SyvoTra.Module.httpAPI;
using CommonClass;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Threading;
using SyvoTra.ViewModel;
using System.Collections.ObjectModel;
using SyvoTra.Module.MemoryMgr;
using SyvoTra.Module.DownloadMgr;
using Microsoft.WindowsAPICodePack.Dialogs;
using System.Linq;
using System.IO;
using System.Text;
using SyvoTra.View.dialog;
using ZetaLongPaths;
using System.Reflection;
using System.Windows.Media;
using SyvoTra.Helpers.customControl;
using System.Text.RegularExpressions;

namespace SyvoTra.View.functionPage
{
    /// <summary>
    /// memorySmartAlbumPage.xaml 的互動邏輯
    /// </summary>
    public partial class memorySmartAlbumPage : Page, INotifyPropertyChanged
    {
        /// <summary>
        /// Set by initialize, so the view-model events are wired only once for each page instance,
        /// even when the DataContext turned out to be null.
        /// </summary>
        private bool bInit;
        private Dialog dialog;
        public Thread photo_worker;
        /// <summary>
        /// Number of photos asked for in each server request: the first asks for items 1 to 1000,
        /// the next for 1001 to 2000, and so on.
        /// </summary>
        private int query_size = 1000;
        /// <summary>
        /// The album_count from the last reply, or -1 when the reply lacks it. Paging goes on while
        /// current_photo_idx is below it.
        /// </summary>
        private int total_photo_number;
        /// <summary>
        /// How many items have been requested so far in the current refresh. update_list_by_thread
        /// resets it to 0, and every page adds query_size.
        /// </summary>
        private int current_photo_idx;
        /// <summary>
        /// Index in vm.photolist of the last Ctrl-click or plain click. A Shift-click selects every
        /// item between this index and the clicked one.
        /// </summary>
        private int select_shift_index;
        /// <summary>
        /// Whole seconds since the Unix epoch, taken when a refresh starts. Every row written
        /// during that refresh carries it, and it is passed to del_albumdetail_list once the last
        /// page has arrived.
        /// </summary>
        private int update_key;
        /// <summary>
        /// The sorted list last given to the view model. It is null until a non-empty list has been
        /// built, which is how CBalbd tells a first load from a later one.
        /// </summary>
        private ObservableCollection<PhotoItem> catelist;
        /// <summary>
        /// Gathers the items from every server page of the current refresh. It is locked wherever
        /// it is touched, because the callbacks, the dispatcher lambdas and changeAlbumCover all
        /// use it.
        /// </summary>
        private ObservableCollection<PhotoItem> catelist_t;
        private ViewModel.memorySmartAlbumPageViewModel vm;
        /// <summary>
        /// The current selection, keyed by photo path. The delete, remove, download and cover
        /// actions all read it.
        /// </summary>
        private Dictionary<string, PhotoItem> total_select_dic;
        /// <summary>
        /// One-shot timer that holds back a single click for 250 ms, so that a double click can
        /// cancel it before the selection changes.
        /// </summary>
        private Timer mouseClickTimer;
        private AlbumItem _aitem;
        /// <summary>
        /// Server info kept in a field, so the callbacks for later pages send their requests with
        /// the same server info as the first request.
        /// </summary>
        private FCInfo fcc;
        private string old_uuid = "";
        /// <summary>
        /// Empty until the first streaming reply arrives. After that, playItem replays this link,
        /// and checkRefreshSlide empties it to force a fresh request.
        /// </summary>
        private string streamingUrl = "";
        /// <summary>
        /// Set on unload unless the page is leaving for the viewer. While it is true, CBalbd stops
        /// filling the thumbnail cache and stops asking for more pages.
        /// </summary>
        private bool page_exit;
        private Timer smartAlbumRefreshTimer;
        /// <summary>
        /// True from the start of a refresh until its last page. Page_Loaded starts no second
        /// refresh while it is set.
        /// </summary>
        private bool isThreadAlive = false;
        /// <summary>
        /// Last vertical scroll offset of the photo list. It is restored after the list is swapped,
        /// so the user keeps their place.
        /// </summary>
        private double vOffset = 0.0;
        /// <summary>
        /// Becomes true once the ScrollChanged handler is attached, so the handler is attached only
        /// once.
        /// </summary>
        private bool isInitScrollviewer = false;
        /// <summary>
        /// When this is true at unload, Page_UnLoaded leaves page_exit, the refresh state and the
        /// player alone. The next Page_Loaded skips the scroll restore once and resets the flag.
        /// </summary>
        public bool isEnterViewer = false;
        /// <summary>
        /// The extension that btnEdit_Click splits off the name being edited. It is appended again
        /// when the rename is committed.
        /// </summary>
        public string ExtName = "";
        /// <summary>
        /// The full name shown before editing began. It is put back on Escape, on an empty or
        /// invalid name, or when the server rejects the rename.
        /// </summary>
        private string rename_source = "";
        /// <summary>
        /// The new file name: the edited base name followed by ExtName.
        /// </summary>
        private string rename_det = "";

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises change notices for this page's own bindable properties, IsFullScreen and
        /// VLCMargin.
        /// </summary>
        private void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #region ThickNess Calculate
        Thickness normalMargin = new Thickness(60, 15, 60, 15);
        Thickness fullScreenMargin = new Thickness(0, 0, 0, 0);
        private bool _isFullScreen = false;
        /// <summary>
        /// Has no setter and no stored value: the margin is picked from _isFullScreen on every
        /// read. For that reason screenBtn_Click raises its change notice by hand after toggling.
        /// </summary>
        public Thickness VLCMargin
        {
            get
            {
                if (!_isFullScreen)
                    return normalMargin;
                else
                    return fullScreenMargin;
            }
        }
        public bool IsFullScreen
        {
            get { return _isFullScreen; }
            set
            {
                // Only IsFullScreen is notified here. Bindings to VLCMargin are refreshed only
                // when the caller raises VLCMargin as well.
                _isFullScreen = value;
                this.RaisePropertyChanged("IsFullScreen");
            }
        }
        #endregion

        public memorySmartAlbumPage(AlbumItem aitem)
        {
            InitializeComponent();
            // The library-folder handler is attached ahead of EndInit below, so it is already in
            // place when the player control finishes initialising.
            this.vlcPlayer.MediaPlayer.VlcLibDirectoryNeeded += OnVlcControlNeedsLibDirectory;
            registerVlcEventHanders();
            vlcPlayer.MediaPlayer.EndInit();
            // initialize takes the view model from the DataContext, which must be set by now,
            // because the next lines write to vm.
            if (!this.bInit) initialize();
            _aitem = aitem;
            vm.albumname = _aitem.Name;
            vm.ActiveAlbumItem = aitem;
            dialog = new Dialog();
            // Created before reloadPage, which clears it.
            total_select_dic = new Dictionary<string, PhotoItem>();
            // Page_Loaded starts the check (due time 0, period Infinite). checkRefreshSlide re-arms
            // the timer itself, so two checks never run at the same time.
            smartAlbumRefreshTimer = new Timer(checkRefreshSlide, null, Timeout.Infinite, Timeout.Infinite);
            MemoryDownloadMgr.instance.action = true;
            IsFullScreen = false;
            // Starts the asynchronous request for the slideshow stream link. Playback begins only
            // when the reply arrives.
            playItem();
            // Fills the list from the local database, so photos show before any server page
            // arrives.
            this.reloadPage();
        }

        private void initialize()
        {
            // The eight view-model events are routed to this page's navigation and batch-action
            // handlers. If the DataContext is null, none are wired and vm stays null.
            if (this.DataContext != null)
            {
                this.vm = (ViewModel.memorySmartAlbumPageViewModel)this.DataContext;
                if (this.vm != null)
                {
                    this.vm.navAlbumEventHandler += new ViewModel.memorySmartAlbumPageViewModel.navAlbumHandler(this.navAlbum);
                    this.vm.navVideoEventHandler += new ViewModel.memorySmartAlbumPageViewModel.navVideoHandler(this.navVideos);
                    this.vm.navGoBackEventHandler += new ViewModel.memorySmartAlbumPageViewModel.navGoBackHandler(this.navGoBack);
                    this.vm.navDelEventHandler += new ViewModel.memorySmartAlbumPageViewModel.navDelHandler(this.DelItemPrompt);
                    this.vm.navDelALBMEventHandler += new ViewModel.memorySmartAlbumPageViewModel.navDelALBMHandler(this.DelALBMItemPrompt);
                    this.vm.navAddEventHandler += new ViewModel.memorySmartAlbumPageViewModel.navAddHandler(this.AddItem);
                    this.vm.navDLEventHandler += new ViewModel.memorySmartAlbumPageViewModel.navDLHandler(this.DownloadPrompt);
                    this.vm.navDLToUSBEventHandler += new ViewModel.memorySmartAlbumPageViewModel.navDLToUSBHandler(this.DLItemToUSB);
                }
            }
            this.bInit = true;
        }

        private void update_albumdetaillist()
        {
            isThreadAlive = true;
            // The cast drops the fraction of a second. All rows saved during this refresh share
            // this one value.
            update_key = (int)DateTime.Now.ToUniversalTime().Subtract(new DateTime(1970, 1, 1)).TotalSeconds;
            if (serverInfoManager.instance.ActiveServer == null)
            {
                return;
            }
            fcc = serverInfoManager.instance.ActiveServer.shallowCopy();
            // Sends only the first page request. The worker thread ends here, and every later page
            // is requested from inside CBalbd. With current_photo_idx at 0, this asks for items 1
            // to 1000.
            ZendafenAPI.listAlbumDetail(fcc, _aitem.Aid, current_photo_idx + 1, current_photo_idx + query_size, this.CBalbd);
        }

        /// <summary>
        /// Handles one page of the album detail reply. It turns each entry into a PhotoItem for the
        /// screen and an AlbumDetailItem for the database, then appends the PhotoItems to
        /// catelist_t and saves the page. It then either publishes the list at once (first load) or
        /// asks for the next page. After the last page, it publishes the complete list unless that
        /// was already done in the same call.
        /// </summary>
        public void CBalbd(Newtonsoft.Json.Linq.JObject jsonObj, System.Net.Http.Headers.HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
        {
            if (jsonObj == null)
            {
                this.dialog.jsonNull();
                return;
            }

            // A missing rtn counts as -1. Any non-zero code shows an error and ends the paging
            // chain without asking for more pages.
            int rtncode1 = jsonObj.GetValue<int>("rtn", -1);
            if (rtncode1 != 0)
            {
                this.dialog.Msg(Properties.Resources.errorcodemsg1003, Properties.Resources.login_tryagainlater);
                return;
            }
            // A missing album_count gives -1. The check further down then fails after this first
            // page, so the refresh ends here.
            total_photo_number = jsonObj.GetValue<int>("album_count", -1);
            Newtonsoft.Json.Linq.JToken itemarr = jsonObj.GetValue("album_item");
            // A reply with no album_item array stops the chain here, before anything is saved or
            // published.
            if (itemarr == null)
            {
                return;
            }
            ObservableCollection<AlbumDetailItem> ad_arr = new ObservableCollection<AlbumDetailItem>();

            foreach (Newtonsoft.Json.Linq.JToken child in itemarr)
            {
                // Entries with no file path are dropped entirely, for both the screen list and the
                // database.
                string path = child.GetValue("file_path", "");
                if (path == null || path == "")
                    continue;
                PhotoItem nitem = new PhotoItem();
                AlbumDetailItem naditem = new AlbumDetailItem();
                // The greedy prefix makes the match start at the last "/home_" segment that has at
                // least one character before it. So "/vol/home_u/pics/a.jpg" becomes
                // "/home_u/pics/a.jpg". A path that already starts with "/home_" does not match
                // and is kept as it is.
                var m = new System.Text.RegularExpressions.Regex(@"^.+(\/home_.+?\/.+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Match(path);
                if (m.Success)
                {
                    path = m.Groups[1].Value;
                }

                nitem.Path = path;

                string str_size = child.GetValue("file_size", "0");
                // The literal "0" short-cuts to 0 without parsing. Any other text goes through
                // Convert2.
                nitem.Size = str_size == "0" ? 0L : Convert2.ToInt64(str_size);

                // The box sends seconds; the memories items hold milliseconds, as the viewer reads
                // them.
                string str_mtime = child.GetValue("file_date", "0");
                nitem.Mtime = str_mtime == "0" ? 0 : Convert2.ToInt32(str_mtime) * 1000.0;
                string str_exif = child.GetValue("exif_date", "0");
                // Same conversion as file_date, so an exif value of "1500" becomes 1500000, and
                // "0" stays 0.
                nitem.Exif = str_exif == "0"? 0: Convert2.ToInt32(str_exif) * 1000.0;
                nitem.Fid = child.GetValue("file_id", "");
                // For fv, tb, hi and qv, only the exact text "True" gives true and anything else
                // gives false. A key that is absent falls back to "True", so a missing flag counts
                // as set.
                nitem.Favorite = (child.GetValue("fv", "True") == "True" ? 1 : 0) == 1 ? true : false;
                // Comment is kept as an int: 1 for "True" (or a missing key) and 0 otherwise. The
                // info panel later treats any value above 0 as true.
                nitem.Comment = child.GetValue("cm", "True") == "True" ? 1 : 0;
                nitem.Thumb = (child.GetValue("tb", "True") == "True" ? 1 : 0) == 1 ? true : false;
                nitem.ThumbHQ = (child.GetValue("hi", "True") == "True" ? 1 : 0) == 1 ? true : false;
                nitem.ThumbQV = (child.GetValue("qv", "True") == "True" ? 1 : 0) == 1 ? true : false;
                nitem.Aid = _aitem.Aid;
                nitem.UpdateKey = update_key;
                nitem.uuid = fcc.uuid;
                // The cache key is the MD5 of the item's Name followed by its size. Two files with
                // the same name and size therefore share a cache key.
                nitem.Cache = imageCacheHelper.getMD5(nitem.Name + nitem.Size.ToString());

                // The database row copies the fields of the screen item. The two permission flags
                // are never read from the reply, so they hold whatever a new PhotoItem starts
                // with.
                naditem.Path = nitem.Path;
                naditem.Size = nitem.Size;
                naditem.Fid = nitem.Fid;
                naditem.Aid = nitem.Aid;
                naditem.Updatekey = update_key;
                naditem.Cache = nitem.Cache;
                naditem.Exif = nitem.Exif;
                naditem.Mtime = nitem.Mtime;
                naditem.Favorite = nitem.Favorite;
                naditem.Comment = nitem.Comment;
                naditem.Thumb = nitem.Thumb;
                naditem.ThumbHQ = nitem.ThumbHQ;
                naditem.ThumbQV = nitem.ThumbQV;
                naditem.FilePermission = nitem.FilePermission;
                naditem.AlbumPermission = nitem.AlbumPermission;

                ad_arr.Add(naditem);


                // update new item
                if (nitem.Aid == _aitem.Aid)
                {
                    // Locked because the dispatcher lambdas and changeAlbumCover read this same
                    // list from other threads.
                    lock (catelist_t)
                    {
                        catelist_t.Add(nitem);
                    }
                }
            }
            if (fcc == null)
                return;

            // The page is saved to the database before the page_exit check below, so rows still
            // reach the database after the user has left the page.
            MemoryMgrDB.update_albumdetail_list(fcc.uuid, ad_arr);
            if (this.page_exit)
                return;

            // cache the infomation by path
            lock (MemoryObject.memory_photo_thumb_dic)
            {
                lock (catelist_t)
                {
                    foreach (PhotoItem nitem in catelist_t)
                    {
                        // Only paths not yet in the shared dictionary are added. An earlier entry
                        // for a path is kept, and items with an empty path are skipped.
                        if (nitem.Path != null && nitem.Path != "" && !MemoryObject.memory_photo_thumb_dic.ContainsKey(nitem.Path))
                        {
                            MemoryObject.memory_photo_thumb_dic.Add(nitem.Path, nitem);
                        }
                    }
                    // show_cover_img returns a new collection holding the same item objects with
                    // their cover mark set. catelist_t now points at that new collection, while
                    // the lock held here is still on the old one.
                    this.catelist_t = this.show_cover_img(this.catelist_t);
                }
            }


            // Records that this call queued the first-load publish. If this call also turns out to
            // be the last page, the final publish is skipped.
            bool isDispatch = false;
            // catelist is still null only when nothing has been shown yet, for example when the
            // database held no rows or only slideshow files. The first server page is then shown
            // at once instead of waiting for the last page.
            if (catelist == null)
            {
                // first update
                isDispatch = true;
                this.Dispatcher.BeginInvoke((Action)(() =>
                {
                    // skip_slide_object returns null when nothing but slideshow files is left. The
                    // null check below then shows the empty placeholder.
                    catelist_t = skip_slide_object(catelist_t);
                    this.update_isselect(catelist_t);
                    if (catelist_t != null && catelist_t.Count > 0)
                    {
                        lock (catelist_t)
                        {
                            // Newest first by Mtime, the file date in milliseconds.
                            catelist = new ObservableCollection<PhotoItem>(catelist_t.OrderByDescending(f => f.Mtime));
                        }
                        stp_no_photo.Visibility = System.Windows.Visibility.Hidden;
                        lv_photo.Visibility = System.Windows.Visibility.Visible;
                        // The bound list is replaced only when it is missing or smaller, so a
                        // partial first page never shrinks a longer list already on screen.
                        if (vm.photolist == null || vm.photolist.Count < catelist.Count)
                        {
                            // Rebinding can scroll the list, and ScrollViewer_ScrollChanged would
                            // then overwrite vOffset. The value is saved and put back so
                            // initScrollView can restore the old position.
                            double OldVOffset = vOffset;
                            vm.photolist = catelist;
                            vm.RaisePropertyChanged("photolist");
                            vOffset = OldVOffset;
                            // If the list's ScrollViewer does not exist yet, initScrollView
                            // quietly does nothing. It is queued again at ContextIdle so it runs
                            // once layout has been done.
                            initScrollView();
                            if (!isInitScrollviewer)
                                this.Dispatcher.BeginInvoke((Action)(() => { initScrollView(); }), System.Windows.Threading.DispatcherPriority.ContextIdle);
                        }

                    }
                    else
                    {
                        stp_no_photo.Visibility = System.Windows.Visibility.Visible;
                        lv_photo.Visibility = System.Windows.Visibility.Hidden;
                    }
                }));
            }

            if (this.page_exit)
                return;

            // Example: with 2500 photos, the pages cover 1 to 1000, 1001 to 2000 and 2001 to 3000.
            // After the third page, 3000 is not below 2500, so the refresh finishes.
            current_photo_idx = current_photo_idx + query_size;
            if (current_photo_idx < total_photo_number)
            {
                // Each page asks for the next one from its own callback, so pages arrive one at a
                // time in order.
                ZendafenAPI.listAlbumDetail(fcc, _aitem.Aid, current_photo_idx + 1, current_photo_idx + query_size, this.CBalbd);
            }
            else
            {
                // The whole album has been read, so this refresh's update_key and the album id are
                // passed to del_albumdetail_list, and a new refresh may start.
                MemoryMgrDB.del_albumdetail_list(fcc.uuid, update_key, _aitem.Aid);
                isThreadAlive = false;
                // When the first-load publish was queued in this same call, the album fit in one
                // page, and that publish already holds the complete list.
                if (isDispatch)
                    return;

                // Unlike the first-load path, the final publish replaces the bound list whatever
                // its size, so items that vanished on the server also leave the screen.
                this.Dispatcher.BeginInvoke((Action)(() =>
                {
                    catelist_t = skip_slide_object(catelist_t);
                    this.update_isselect(catelist_t);
                    if (catelist_t != null && catelist_t.Count > 0)
                    {
                        ObservableCollection<PhotoItem> catelist_new = new ObservableCollection<PhotoItem>(catelist_t.OrderByDescending(f => f.Mtime));
                        catelist = catelist_new;
                        double OldVOffset = vOffset;
                        vm.photolist = catelist;
                        vm.RaisePropertyChanged("photolist");
                        vOffset = OldVOffset;
                        initScrollView();
                        if (!isInitScrollviewer)
                            this.Dispatcher.BeginInvoke((Action)(() => { initScrollView(); }), System.Windows.Threading.DispatcherPriority.ContextIdle);
                        stp_no_photo.Visibility = System.Windows.Visibility.Hidden;
                        lv_photo.Visibility = System.Windows.Visibility.Visible;
                    }
                    else
                    {
                        stp_no_photo.Visibility = System.Windows.Visibility.Visible;
                        lv_photo.Visibility = System.Windows.Visibility.Hidden;
                    }
                }));
            }
        }

        private void update_isselect(ObservableCollection<PhotoItem> itemlist)
        {
            // Clears every isSelect flag, then sets it again on items whose path is in
            // total_select_dic, so the selection survives a swap to a newly built list. A null
            // list is ignored.
            if (itemlist == null)
                return;
            lock (itemlist)
            {
                foreach (PhotoItem litem in itemlist)
                {
                    if (litem.isSelect) litem.isSelect = false;
                    if (total_select_dic.ContainsKey(litem.Path))
                    {
                        litem.isSelect = true;
                    }
                }
            }
        }

        public void reloadPage()
        {
            // Resets the page to the local database state. It empties the selection and the shared
            // thumbnail caches, reloads the list from the database, and aborts any running worker
            // thread. It does nothing while there is no active server.
            if (serverInfoManager.instance.ActiveServer == null)
            {
                return;
            }
            old_uuid = serverInfoManager.instance.activeUID;
            this.vm.RaisePropertyChanged("visAlbum");
            MemoryObject.initObj();
            this.total_select_dic.Clear();
            this.vm.selectCount = 0;
            // The three shared thumbnail collections are cleared together under the lock of the
            // view dictionary.
            lock (MemoryObject.memory_photo_thumb_view_dic)
            {
                MemoryObject.memory_photo_thumb_view_dic.Clear();
                MemoryObject.memory_photo_thumb_view_stack.Clear();
                MemoryObject.memory_photo_thumb_dic.Clear();
            }
            this.update_ui_by_db();
            if (photo_worker != null)
            {
                photo_worker.Abort();
            }
        }
        private void update_list_by_thread()
        {
            // The accumulator and index must be reset before the thread starts. Otherwise a new
            // refresh would append to the last one and ask for the wrong range.
            catelist_t = new ObservableCollection<PhotoItem>();
            current_photo_idx = 0;
            photo_worker = new Thread(update_albumdetaillist);
            photo_worker.Start();
        }

        public ObservableCollection<PhotoItem> show_cover_img(ObservableCollection<PhotoItem> list)
        {
            // Returns a new collection with the same item objects, marking as cover only the item
            // whose Path equals the active album's Path. A null input gives null.
            if (list == null)
                return null;
            ObservableCollection<PhotoItem> new_list = new ObservableCollection<PhotoItem>();
            lock (list)
            {
                for (int i = 0; i < list.Count; i++)
                {
                    if (list[i].Path == vm.ActiveAlbumItem.Path)
                    {
                        list[i].coverVis = System.Windows.Visibility.Visible;
                    }
                    else
                    {
                        list[i].coverVis = System.Windows.Visibility.Hidden;
                    }
                    new_list.Add(list[i]);
                }
            }
            return new_list;
        }

        private void update_ui_by_db()
        {
            if (serverInfoManager.instance.ActiveServer == null)
            {
                return;
            }
            // Database rows are shown in the order the database returns them. The newest-first
            // sort is applied only to lists built from server pages.
            catelist = MemoryMgrDB.get_albumdetail_list(serverInfoManager.instance.ActiveServer.uuid, _aitem.Aid);
            catelist = this.show_cover_img(catelist);
            catelist = skip_slide_object(catelist);
            // A null here means there were no rows or only slideshow files, so the empty
            // placeholder is shown instead.
            if (catelist != null)
            {
                stp_no_photo.Visibility = System.Windows.Visibility.Hidden;
                lv_photo.Visibility = System.Windows.Visibility.Visible;
                vm.photolist = catelist;
                total_select_dic.Clear();
            }
            else
            {
                stp_no_photo.Visibility = System.Windows.Visibility.Visible;
                lv_photo.Visibility = System.Windows.Visibility.Hidden;
            }
        }

        private void navAlbum()
        {
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                Page target = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.MEMORIESALBUM);
                NavigationService.Navigate(target);
            }));
        }
        private void navVideos()
        {
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                Page target = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.MEMORIESVIDEO);
                NavigationService.Navigate(target);
            }));
        }
        private void navGoBack()
        {
            // After going back, the album overview page is reloaded so it reflects changes made
            // here. The cast expects pageManager to return a memoryAlbumPage for this type.
            if (NavigationService.CanGoBack)
            {
                NavigationService.GoBack();
                memoryAlbumPage p = (memoryAlbumPage)pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.MEMORIESALBUM);
                p.reloadPage();
            }
        }
        /* button event handlers start */
        private void btnFav_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag holds the photo path. The local Favorite flag flips before the
            // request is sent, and the callbacks only show a message when the server reports
            // failure. Nothing is sent when there is no active server, but the flag has already
            // flipped by then.
            string path = (string)((System.Windows.Controls.Button)sender).Tag;
            foreach (PhotoItem pitem in catelist)
            {
                if (pitem.Path == path)
                {
                    if (pitem.Favorite)
                    {
                        // unfav it                        
                        pitem.Favorite = false;
                        if (serverInfoManager.instance.ActiveServer == null)
                        {
                            return;
                        }
                        FileCruiserAPI.removeFavorite(path, "", serverInfoManager.instance.ActiveServer, this.CBunfav);
                    }
                    else
                    {
                        // fav it                        
                        pitem.Favorite = true;
                        if (serverInfoManager.instance.ActiveServer == null)
                        {
                            return;
                        }
                        FileCruiserAPI.addFavorite(path, serverInfoManager.instance.ActiveServer, this.CBfav);
                    }
                    pitem.RaisePropertyChanged("FavImage");
                    pitem.RaisePropertyChanged("FavVis");
                    break;
                }
            }
        }
        private void CBfav(Newtonsoft.Json.Linq.JObject jsonObj, System.Net.Http.Headers.HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
        {
            if (jsonObj == null)
            {
                this.dialog.jsonNull();
                return;
            }
            bool result = false;
            if (headers != null)
            {
                // The server may report success through an X-Status-Code header of "Created"
                // instead of an rtn of 0. Either one is enough to avoid the failure message.
                if (String.Concat(headers.GetValues("X-Status-Code")) == "Created")
                {
                    result = true;
                }
            }
            int rtncode1 = jsonObj.GetValue<int>("rtn", -1);
            if (rtncode1 != 0 && !result)
            {
                this.dialog.Msg(Properties.Resources.files_favorite_fail, Properties.Resources.login_tryagainlater);
                return;
            }
        }
        private void CBunfav(Newtonsoft.Json.Linq.JObject jsonObj, System.Net.Http.Headers.HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
        {
            if (jsonObj == null)
            {
                this.dialog.jsonNull();
                return;
            }
            bool result = false;
            if (headers != null)
            {
                // Same rule as CBfav, except that the success header for removal is "NoContent".
                if (String.Concat(headers.GetValues("X-Status-Code")) == "NoContent")
                {
                    result = true;
                }
            }
            int unfav_rtncode = jsonObj.GetValue<int>("rtn", -1);
            if (unfav_rtncode != 0 && !result)
            {
                this.dialog.Msg(Properties.Resources.files_unfavorite_fail, Properties.Resources.login_tryagainlater);
                return;
            }
        }

        private void btnImg_Click(object sender, RoutedEventArgs e)
        {
            // Any pending click timer is dropped first, so only the latest click can fire. The
            // callback runs on a pool thread with the clicked button as its state. A period of 0
            // makes the timer fire once.
            if (mouseClickTimer != null)
            {
                mouseClickTimer.Dispose();
                mouseClickTimer = null;
            }
            mouseClickTimer = new Timer(new TimerCallback(mouseWaitTimer_Tick), sender, 250, 0);
        }

        private void DelItemPrompt()
        {
            // Nothing happens with an empty selection. Two or more items use the message with a
            // count, and one item uses the single-photo text.
            if (total_select_dic.Count == 0)
                return;
            string title = Properties.Resources.mem_deletefromapollo;
            string text = total_select_dic.Count > 1 ? string.Format(Properties.Resources.mem_deletephotos, total_select_dic.Count) : Properties.Resources.mem_delete1photo;
            View.dialog.messageDialog mDialog = new View.dialog.messageDialog(title, text)
            {
                Owner = Application.Current.MainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            mDialog.ShowDialog();
            if (mDialog.DialogResult == true)
            {
                // One read-only photo stops the whole delete, as on the other memories pages.
                foreach (PhotoItem item in total_select_dic.Values.ToList())
                {
                    // The check runs over the whole selection before any item is touched, so a
                    // refusal leaves the list and the database unchanged.
                    if (!item.FilePermission)
                    {
                        dialog.Msg(Properties.Resources.com_warning, Properties.Resources.mem_delete_fail + " (" + Properties.Resources.com_readonly + ")");
                        return;
                    }
                }
                ObservableCollection<OPItem> folderlist_t = new ObservableCollection<OPItem>();
                // For each selected photo, this builds a "photo" operation item, removes the photo
                // from catelist at once, and deletes its row from the local memory database. The
                // operations are queued together after the loop.
                foreach (string f in total_select_dic.Keys.ToList())
                {
                    OPItem folder = new OPItem();
                    folder.Path1 = total_select_dic[f].Path;
                    folder.Cache = total_select_dic[f].Cache;
                    folder.Size = total_select_dic[f].Size;
                    folder.Type = "photo";
                    RemoveByPath(ref catelist, total_select_dic[f].Path);
                    if (serverInfoManager.instance.ActiveServer == null)
                    {
                        return;
                    }
                    MemoryMgrDB.del_memory_db(serverInfoManager.instance.ActiveServer.uuid, "photo", total_select_dic[f].Path);
                    folderlist_t.Add(folder);
                }
                if (serverInfoManager.instance.ActiveServer == null)
                {
                    return;
                }
                // The queued items are recorded as "delete" operations under the active server's
                // uuid. Then the selection and its count are reset.
                MemoryMgrDB.update_op_list(serverInfoManager.instance.ActiveServer.uuid, folderlist_t, "delete");
                vm.RaisePropertyChanged("photolist");
                total_select_dic.Clear();
                vm.selectCount = 0;
                MemoryDelMgr.instance.action = true;
            }
        }

        private void DelALBMItemPrompt()
        {
            // Collects the file ids of the selected items that still have isSelect set, joined by
            // commas. For example, "12,15," is trimmed to "12,15". If there are none, the user is
            // told nothing is selected.
            if (total_select_dic.Count == 0)
                return;
            string title = Properties.Resources.mem_removefromalbum;
            string text = total_select_dic.Count > 1 ? Properties.Resources.mem_removefromalbum_items : Properties.Resources.mem_removefromalbum_1photo;
            View.dialog.messageDialog mDialog = new View.dialog.messageDialog(title, text)
            {
                Owner = Application.Current.MainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            mDialog.ShowDialog();
            if (mDialog.DialogResult == true)
            {
                string selectList_t = "";
                foreach (string f in total_select_dic.Keys.ToList())
                {
                    if (total_select_dic[f].isSelect)
                        selectList_t += total_select_dic[f].Fid + ",";
                }
                if (selectList_t.Length > 1)
                {
                    // remove last seperator
                    selectList_t = selectList_t.Substring(0, selectList_t.Length - 1);
                    if (serverInfoManager.instance.ActiveServer == null)
                    {
                        return;
                    }
                    // The busy indicator shown here is hidden again by CBeditA, which runs for
                    // this request.
                    ZendafenAPI.modifyAlbum(serverInfoManager.instance.ActiveServer, _aitem.Aid, "del", selectList_t, this.CBeditA);
                    mainWindowHelper.instance.showBusyIndicator();
                    vm.selectCount = 0;
                }
                else
                    this.dialog.Msg(Properties.Resources.files_noitemselected, "");
            }
        }

        public void CBeditA(Newtonsoft.Json.Linq.JObject jsonObj, System.Net.Http.Headers.HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
        {
            // The indicator is hidden before any check, so every reply path, including a null
            // reply, clears it.
            mainWindowHelper.instance.hideBusyIndicator();
            if (jsonObj == null)
            {
                dialog.jsonNull();
                return;
            }
            //check status
            int rtncode1 = jsonObj.GetValue<int>("rtn", -1);
            if (rtncode1 != 0)
            {
                dialog.Msg(Properties.Resources.mem_delete_fail, Properties.Resources.login_tryagainlater);
                return;
            }
            // On success, the whole album list is fetched again through the worker thread instead
            // of removing items locally.
            update_list_by_thread();
        }

        private void RemoveByPath(ref ObservableCollection<PhotoItem> list, string path)
        {
            // Walks from the end, so RemoveAt does not shift items that are still to be checked.
            // Every item with a matching path is removed, not just the first.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                if (list[i].Path == path)
                {
                    list.RemoveAt(i);
                }
            }
        }

        private void btnImg_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Only a left double click counts. Cancelling the pending click timer stops the first
            // click of the pair from also changing the selection.
            if (e.ChangedButton == MouseButton.Left)
            {
                if (mouseClickTimer != null)
                {
                    mouseClickTimer.Dispose();
                    mouseClickTimer = null;
                }
                e.Handled = true;
                Button btn = (System.Windows.Controls.Button)sender;
                // The viewer is prepared with catelist as its item list and the clicked path as
                // its start, and then the page navigates to it. Nothing happens unless the
                // button's DataContext is a CategoryItem.
                if (btn.DataContext != null && btn.DataContext is CategoryItem)
                {
                    string path = ((CategoryItem)btn.DataContext).Path;
                    mediaItemManager.Instance.prepareMediaItems(path, catelist);
                    Page target = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.MEDIAVIEWER);
                    this.NavigationService.Navigate(target);
                }
            }
        }

        private void AddItem()
        {
            if (serverInfoManager.instance.ActiveServer == null)
            {
                return;
            }
            // Adding photos is offered only when the active server's modelID is 2. For any other
            // model, this returns without doing anything.
            if (serverInfoManager.instance.ActiveServer.modelID != 2)
            {
                return;
            }
            if (_aitem == null)
            {
                Debug.Assert(false, "aitem is null");
                return;
            }
            // The target album is stored in MemoryObject's static fields before navigating, and
            // this page is passed along to the selection page.
            MemoryObject.select_album_id = _aitem.Aid;
            MemoryObject.select_album_name = _aitem.Name;
            this.NavigationService.Navigate(new memoryAlbumSelectPage(true, this));
        }

        private void btnDel_Click(object sender, RoutedEventArgs e)
        {
            popupDel.IsOpen = true;
        }

        private void DownloadPrompt()
        {
            if (total_select_dic.Count == 0)
                return;
            // This local dialog hides the field of the same name for the rest of the method.
            CommonOpenFileDialog dialog = new CommonOpenFileDialog();
            dialog.IsFolderPicker = true;
            CommonFileDialogResult result = dialog.ShowDialog();
            if (CommonFileDialogResult.Ok == result)
            {
                string path = dialog.FileName;

                if (path == "")
                    return;
                // A cancelled dialog, an empty result or a folder that does not exist ends the
                // method without queuing anything.
                if (!System.IO.Directory.Exists(path))
                    return;
                if (serverInfoManager.instance.ActiveServer == null)
                {
                    return;
                }
                FCInfo fc = serverInfoManager.instance.ActiveServer.shallowCopy();

                if (MemoryObject.downloadlist == null)
                {
                    MemoryObject.downloadlist = new ObservableCollection<OPItem>();
                }

                foreach (string f in total_select_dic.Keys.ToList())
                {
                    // The source folder is the photo path with "/" plus the item's Name taken out.
                    // If Path is "/home_u/pics/a.jpg" and Name is "a.jpg", this gives
                    // "/home_u/pics".
                    string sourcePath = total_select_dic[f].Path.Replace("/" + total_select_dic[f].Name, "");

                    DownloaderGUIItem dgitem = new DownloaderGUIItem(fc.uuid, sourcePath, total_select_dic[f].Name, path, false, total_select_dic[f].Size, "", TimeStamp.DateTime_UnixTimeStampUTC(DateTime.Now), "");

                    // One download job is queued for each selected photo, all going into the
                    // chosen local folder. Then the main page's download panel is shown.
                    DownloadManager.Instance.addDownlodGUIItem(dgitem);
                }
                mainPage2 target = (mainPage2)pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.MAINPAGE);
                target.showDownload(Visibility.Visible);



                // The selection is cleared, and the isSelect flag of every item in catelist is
                // reset to match.
                total_select_dic.Clear();
                vm.selectCount = 0;
                foreach (PhotoItem pitem in catelist)
                {
                    pitem.isSelect = false;
                }
            }
        }

        private void DLItemToUSB()
        {
            Console.WriteLine("DLItemToUSB");
            if (total_select_dic.Count == 0)
                return;

            if (serverInfoManager.instance.ActiveServer == null)
            {
                return;
            }
            // The server's USB progress is checked first. A result of "not finish" shows a warning
            // and stops. Any other reply, including a non-zero rtn, goes on to the folder picker.
            ZendafenAPI.getUSBProgress(serverInfoManager.instance.ActiveServer.shallowCopy(), (Newtonsoft.Json.Linq.JObject jObj, System.Net.Http.Headers.HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders) =>
            {
                int rtncode1 = jObj.GetValue<int>("rtn", -1);
                if (rtncode1 == 0)
                {
                    string result = jObj.GetValue<string>("result", "");

                    if (
                            result == "not finish"
                         )
                    {
                        this.dialog = new Dialog();
                        this.dialog.Msg(Properties.Resources.com_warning, Properties.Resources.notify_backup_fail_dup, false, null);
                        return;
                    }
                }

                // The reply may arrive off the UI thread, so the modal USB folder picker is opened
                // through the application dispatcher. It starts at a fixed USB mount folder.
                System.Windows.Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                {
                    string initPath = "/mnt/extUSB";
                    List<string> initExts = new List<string>();
                    apolloPathSelectorDialog pDialog = new apolloPathSelectorDialog("USB", initPath, initExts, "Download", true, true);
                    pDialog.Owner = System.Windows.Application.Current.MainWindow;
                    pDialog.setSize();
                    pDialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    pDialog.ShowDialog();
                    if (pDialog.DialogResult == false)
                    {
                        return;
                    }
                    string path = String.Copy(pDialog.resultPath);
                    if (path == "")
                        return;

                    // Every selected path is joined into one string, with the delimiter built from
                    // headString after each path. A single download job is then queued for all of
                    // them.
                    string fileName = "";
                    string headString = "047c04";
                    byte[] t = AESCryptHelper.StringToByteArray(headString);
                    string fcdelim = Encoding.ASCII.GetString(t);
                    var sb = new StringBuilder();
                    foreach (string f in total_select_dic.Keys.ToList())
                    {
                        string sourcePath = total_select_dic[f].Path; //album path
                        sb.Append(sourcePath + fcdelim);
                    }
                    fileName = sb.ToString();
                    // Drops the delimiter that follows the last path before the job is created.
                    if (fileName.Length > 1)
                    {
                        fileName = fileName.Substring(0, fileName.Length - 3);
                    }

                    DownloaderGUIItem dgitem = new DownloaderGUIItem(serverInfoManager.instance.ActiveServer.uuid, fileName, path);
                    DownloadManager.Instance.addDownlodGUIItem(dgitem);
                    total_select_dic.Clear();
                    vm.selectCount = 0;
                    mainPage2 target = (mainPage2)pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.MAINPAGE);
                    target.showDownload(Visibility.Visible);
                }));

            });
        }

        private void btnDownloadCancel_Click(object sender, RoutedEventArgs e)
        {
            string path = (string)((System.Windows.Controls.Button)sender).Tag;
            int idx = 0;
            // Finds the job in the shared download list whose Path1 equals the button's Tag. idx
            // tracks its position so it can be removed by index.
            if (MemoryObject.downloadlist == null)
                return;
            foreach (OPItem item in MemoryObject.downloadlist)
            {
                if (item.Path1 == path)
                {
                    // Jobs of type "download_to_usb" or "album_usb" are left running. The method
                    // returns without touching them.
                    if ("download_to_usb" == item.Type || "album_usb" == item.Type) //download to USB can't cancel
                        return;
                    if (item.request != null)
                    {
                        item.request.cancel();
                    }
                    lock (MemoryObject.downloadlist)
                    {
                        // The loop breaks right after this removal. That stops the foreach from
                        // going on over a list that was just changed.
                        MemoryObject.downloadlist.RemoveAt(idx);
                    }
                    if (serverInfoManager.instance.ActiveServer == null)
                    {
                        return;
                    }
                    MemoryMgrDB.del_op_list(serverInfoManager.instance.ActiveServer.uuid, item.Path1, item.Path2, item.Local, "download");
                    vm.RaisePropertyChanged("downloadlist");
                    break;
                }
                idx++;
            }
        }

        private void mouseWaitTimer_Tick(object sender)
        {
            // Runs on a pool thread when a single click was not turned into a double click. The
            // timer is disposed, and all the selection work is queued to the dispatcher.
            if (mouseClickTimer != null)
            {
                mouseClickTimer.Dispose();
                mouseClickTimer = null;
            }
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                // when edit mode 
                if (!txtboxEdit.IsReadOnly)
                {
                    KeyEventArgs info_e = new KeyEventArgs(Keyboard.PrimaryDevice, Keyboard.PrimaryDevice.ActiveSource, 0, Key.Escape);
                    txtboxEdit_KeyDown(sender, info_e);
                }
                PhotoItem pitem = (PhotoItem)((System.Windows.Controls.Button)sender).Tag;
                bool bCtrl = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);
                bool bShift = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
                if (vm.photolist == null)
                    return;
                // Ctrl toggles only the clicked item and moves the Shift anchor to it. The rest of
                // the selection is kept.
                if (bCtrl) // Ctrl Select
                {
                    if (pitem.isSelect)
                    {
                        pitem.isSelect = false;
                        total_select_dic.Remove(pitem.Path);
                    }
                    else
                    {
                        pitem.isSelect = true;
                        total_select_dic.Add(pitem.Path, pitem);
                    }
                    pitem.RaisePropertyChanged("isSelect");
                    select_shift_index = vm.photolist.IndexOf(pitem);
                }
                else if (bShift) // Shift Select
                {
                    // clear all select
                    deselectAll();
                    // Shift replaces the selection with the range between the anchor and the
                    // clicked item, inclusive, in either direction. With the anchor at 2 and a
                    // click on 5, items 2, 3, 4 and 5 are selected. Items with an empty path are
                    // skipped.
                    int idx = vm.photolist.IndexOf(pitem);
                    lock (vm.photolist)
                    {
                        for (int i = Math.Min(select_shift_index, idx); i <= Math.Max(select_shift_index, idx); i++)
                        {
                            PhotoItem t = vm.photolist[i];
                            if (t.Path == "")
                                continue;
                            t.isSelect = true;
                            total_select_dic.Add(t.Path, t);
                            t.RaisePropertyChanged("isSelect");
                        }
                    }
                }
                else // Select
                {
                    deselectAll();
                    // A plain click selects just the clicked item. Clicking again on the item
                    // already shown in the info panel (the sole selection) leaves nothing
                    // selected, because deselectAll has already cleared it.
                    if (vm.ActiveItem == null || vm.ActiveItem.Path != ((PhotoItem)pitem).Path)
                    {
                        if (!pitem.isSelect)
                        {
                            pitem.isSelect = true;
                            total_select_dic.Add(pitem.Path, pitem);
                            pitem.RaisePropertyChanged("isSelect");
                        }
                    }
                    select_shift_index = vm.photolist.IndexOf(pitem);
                }

                // set item count
                vm.updateToolBarStatus(total_select_dic.Count);

                // The info button is enabled only for exactly one selected item, and the download
                // button for one or more.
                vm.selectCount = total_select_dic.Count;
                if (total_select_dic.Count == 1)
                    vm.EnableInfoBtn = true;
                else
                    vm.EnableInfoBtn = false;
                if (total_select_dic.Count != 0)
                    vm.EnableDL = true;
                else
                    vm.EnableDL = false;

                // With anything other than one selected item, the info item is cleared and an open
                // info panel is closed.
                if (total_select_dic.Count != 1)
                {
                    vm.ActiveItem = null;
                    if (vm.isShowInfo)
                    {
                        vm.isShowInfo = false;
                        vm.RaisePropertyChanged("isShowInfo");
                    }
                }
                else
                {
                    // With one entry, Last() is that entry. The info item keeps the photo object,
                    // which the rename in txtboxEdit_KeyDown reads back through its obj.
                    var last_item = total_select_dic.Values.Last();
                    vm.ActiveItem = new FileInfoItem(last_item.Path, last_item.Size, last_item.Exif, last_item.Comment > 0 ? true : false, false, last_item.DuplicatedNum, last_item.Favorite, last_item, false);
                    vm.RaisePropertyChanged("ActiveItem");
                }
            }));
        }
        private void deselectAll()
        {
            // If the first selected item is in the current list, only the items in the dictionary
            // are cleared. Otherwise the list has been rebuilt since they were selected, so every
            // item in vm.photolist is checked. In both cases the dictionary is emptied afterwards.
            if (total_select_dic.Count <= 0)
                return;
            var first_item = total_select_dic.Values.First();
            if (first_item != null && vm.photolist.Contains(first_item))
            {
                lock (total_select_dic)
                {
                    foreach (KeyValuePair<string, PhotoItem> kvp in total_select_dic)
                    {
                        PhotoItem it = kvp.Value;
                        it.isSelect = false;
                        it.RaisePropertyChanged("isSelect");
                    }
                }
            }
            else
            {
                lock (vm.photolist)
                {
                    foreach (PhotoItem item in vm.photolist)
                    {
                        if (item.isSelect)
                        {
                            item.isSelect = false;
                            item.RaisePropertyChanged("isSelect");
                        }
                    }
                }
            }
            total_select_dic.Clear();
        }

        /// <summary>
        /// The native VLC libraries sit beside the program (the media viewer's player uses this
        /// too).
        /// </summary>
        internal static void OnVlcControlNeedsLibDirectory(object sender, Vlc.DotNet.Forms.VlcLibDirectoryNeededEventArgs e)
        {
            String libDir = new ZlpFileInfo(Assembly.GetEntryAssembly().Location).DirectoryName;
            if (libDir == null)
                return;
            // An 8-byte pointer means a 64-bit process, so the x64 library folder is used.
            // Otherwise the x86 folder is used.
            if (IntPtr.Size == 8)
                e.VlcLibDirectory = new DirectoryInfo(Path.Combine(libDir, @".\lib\x64\"));
            else
                e.VlcLibDirectory = new DirectoryInfo(Path.Combine(libDir, @".\lib\x86\"));
        }

        private void registerVlcEventHanders()
        {
            // Three player events are handled: end of media replays the slideshow, and both
            // video-out and time changes set the volume to 0.
            if (vlcPlayer.MediaPlayer != null)
            {
                vlcPlayer.MediaPlayer.EndReached += MediaPlayer_EndReached;
                vlcPlayer.MediaPlayer.VideoOutChanged += MediaPlayer_VideoOutChanged;
                vlcPlayer.MediaPlayer.TimeChanged += MediaPlayer_TimeChanged;

            }
        }

        private void MediaPlayer_EndReached(object sender, Vlc.DotNet.Core.VlcMediaPlayerEndReachedEventArgs e)
        {
            // The stop and replay are queued to the UI dispatcher instead of running inside the
            // player's own event callback. This loops the slideshow endlessly, using playItem's
            // cached link.
            System.Windows.Application.Current.Dispatcher.BeginInvoke((Action)(() =>
            {
                vlcPlayer.MediaPlayer.Stop();
                playItem();
            }));
        }

        private void MediaPlayer_VideoOutChanged(object sender, Vlc.DotNet.Core.VlcMediaPlayerVideoOutChangedEventArgs e)
        {
            vlcPlayer.MediaPlayer.Audio.Volume = 0; // fix volume bug in vlc control
        }

        private void Page_UnLoaded(object sender, RoutedEventArgs e)
        {
            // The status poll stops at every unload. Page_Loaded starts it again.
            smartAlbumRefreshTimer.Change(Timeout.Infinite, Timeout.Infinite);
            if (!isEnterViewer)
            {
                // When the page is left for anywhere but the viewer, the refresh is marked
                // finished so the next load starts a new one. The player is stopped, and any error
                // from Stop is ignored.
                page_exit = true;
                isThreadAlive = false;
                try
                {
                    vlcPlayer.MediaPlayer.Stop();
                }
                catch
                {
                }
            }
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            select_shift_index = 0;
            page_exit = false;
            Window window = Window.GetWindow(vlcContainer);
            // The player's control panel is a popup. It is opened here, and it is repositioned
            // whenever the window moves, because a popup does not follow its window by itself.
            controlPopup.IsOpen = true;
            if (window != null)
            {
                window.LocationChanged += playerContainerLocationChanged;
            }
            // Coming back from the viewer skips the scroll restore once and clears the flag. Any
            // other load restores the saved offset.
            if (!isEnterViewer)
            {
                initScrollView();
            }
            else
            {
                isEnterViewer = false;
            }
            // A new server refresh starts only when none is running. The refresh left running when
            // the page goes to the viewer is left alone.
            if (!isThreadAlive)
                update_list_by_thread();
            // Page_UnLoaded stopped the slideshow check; it runs again from now on.
            smartAlbumRefreshTimer.Change(0, Timeout.Infinite);
        }

        private void playerContainerLocationChanged(object sender, EventArgs e)
        {
            calControlPanelPos();
        }

        /* button event handlers end */
        private void btnDL_Click(object sender, RoutedEventArgs e)
        {
            // The download menu opens only when something is selected.
            if (total_select_dic.Count == 0)
                return;
            popupDL.IsOpen = true;
        }

        private void btnInfo_Click(object sender, RoutedEventArgs e)
        {
            // The info panel toggles only when exactly one item is selected.
            if (total_select_dic.Count == 1)
            {
                if (!vm.isShowInfo)
                {
                    vm.isShowInfo = true;
                }
                else
                {
                    vm.isShowInfo = false;
                }
                this.vm.RaisePropertyChanged("isShowInfo");
            }
        }

        private void delFromAPOL_Click(object sender, RoutedEventArgs e)
        {
            // Each menu click runs the command bound to its button, passing a view-model command
            // as the parameter.
            btnDelFromAPOL.Command.Execute(vm.cmdDL);
        }

        private void delFromALBUM_Click(object sender, RoutedEventArgs e)
        {
            btnDelFromALBM.Command.Execute(vm.cmdDelALBM);
        }

        private void download_Click(object sender, RoutedEventArgs e)
        {
            downloadLocalMenuBtn.Command.Execute(vm.cmdDL);
        }
        private void downloadUSB_Click(object sender, RoutedEventArgs e)
        {
            downloadUSBMenuBtn.Command.Execute(vm.cmdDownloadUSBOp);
        }
        private void btnZoom_Click(object sender, RoutedEventArgs e)
        {
            popupZoom.IsOpen = true;
        }

        private void btnEdit_Click(object sender, RoutedEventArgs e)
        {
            // An edit already in progress is cancelled first, putting its old name back, before a
            // new edit begins.
            if (!txtboxEdit.IsReadOnly)
            {
                KeyEventArgs info_e = new KeyEventArgs(Keyboard.PrimaryDevice, Keyboard.PrimaryDevice.ActiveSource, 0, Key.Escape);
                txtboxEdit_KeyDown(sender, info_e);
            }
            txtboxEdit.IsReadOnly = false;
            rename_source = txtboxEdit.Text;
            txtboxEdit.Focus();
            // Only the base name is left in the box, so the user cannot change the extension. The
            // extension is kept in ExtName, and the silver background marks edit mode.
            string name_ = "", ext_ = "";
            PathHelper.GetFileNameWithoutExtension(txtboxEdit.Text, ref name_, ref ext_, false);
            txtboxEdit.Text = name_;
            ExtName = ext_;
            txtboxEdit.SelectAll();
            txtboxEdit.Background = Brushes.Silver;
        }

        private void screenBtn_Click(object sender, RoutedEventArgs e)
        {
            if (this.DataContext == null)
                return;
            // Entering full screen hides the toolbar, the list and the status bar, sets rows 1 and
            // 2 to Auto, and raises VLCMargin so the player loses its margin. The info panel is
            // also closed. Leaving restores a star row and a 20-pixel row.
            IsFullScreen = !IsFullScreen;
            if (IsFullScreen)
            {
                Console.WriteLine("enter full screen");
                sp_toolbar.Visibility = Visibility.Hidden;
                mainGrid.RowDefinitions[1].Height = new GridLength(0, GridUnitType.Auto);
                mainGrid.RowDefinitions[2].Height = new GridLength(0, GridUnitType.Auto);

                listviewContainer.Visibility = Visibility.Hidden;
                StatusBar.Visibility = Visibility.Hidden;
                RaisePropertyChanged("VLCMargin");
                mainWindowHelper.instance.enterFullScreen();
                vm.isShowInfo = false;
                vm.fullScreen(true);
            }
            else
            {
                Console.WriteLine("leave full screen");
                sp_toolbar.Visibility = Visibility.Visible;
                mainGrid.RowDefinitions[1].Height = new GridLength(1, GridUnitType.Star);
                mainGrid.RowDefinitions[2].Height = new GridLength(20);

                listviewContainer.Visibility = Visibility.Visible;
                StatusBar.Visibility = Visibility.Visible;
                RaisePropertyChanged("VLCMargin");
                mainWindowHelper.instance.leaveFullScreen();
                vm.fullScreen(false);
            }
        }

        private void vlcContainer_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            calControlPanelPos();
        }

        private void vlcContainer_MouseMove(object sender, MouseEventArgs e)
        {
        }

        private void calControlPanelPos()
        {
            // A width of 0 means the panel has not been measured yet, so no position is set.
            if (0 == sp_control.ActualWidth)
            {
                return;
            }
            double pWidth = vlcContainer.ActualWidth;
            double childWidth = sp_control.ActualWidth;
            // Puts the panel 10 pixels in from the right edge of the player. With an 800-pixel
            // player and a 200-pixel panel, the offset is 590.
            double hCalRes = pWidth - childWidth - 10;
            controlPopup.HorizontalOffset = hCalRes;
            // A popup only moves when its offset actually changes. Nudging the value by one and
            // setting it back forces a new placement even when the result equals the old offset.
            controlPopup.HorizontalOffset += 1;
            controlPopup.HorizontalOffset = hCalRes;
            // The negative offset lifts the panel by its own height plus 10 pixels.
            double vCalRes = -sp_control.ActualHeight - 10;
            controlPopup.VerticalOffset = vCalRes;
            controlPopup.VerticalOffset += 1;
            controlPopup.VerticalOffset = vCalRes;
        }

        private void refreshSlideBtn_Click(object sender, RoutedEventArgs e)
        {
            // Asks the server to rebuild the slideshow. When that succeeds, the refresh button is
            // disabled until checkRefreshSlide sees a status of "ok".
            ZendafenAPI.changeSmartAlbumSlide(serverInfoManager.instance.ActiveServer.shallowCopy(), vm.ActiveAlbumItem.Aid, this.refreshSlideCallback);
        }

        /** http api callback **/
        private void refreshSlideCallback(Newtonsoft.Json.Linq.JObject jObj, System.Net.Http.Headers.HttpResponseHeaders fcheaders, System.Net.WebHeaderCollection wcHeaders)
        {
            if (jObj == null)
                return;
            // A missing rtn defaults to 1 and counts as failure, so the button stays as it was.
            int code = jObj.GetValue<int>("rtn", 1);
            if (code == 0)
            {
                vm.RefreshSlideEnable = false;
            }
        }

        // reg rename file
        private bool IsValidFilename(string testName)
        {
            // Builds a character class from the platform's invalid file-name characters, escaped.
            // A name with any of them, such as "a/b", is refused.
            Regex containsABadCharacter = new Regex("[" + Regex.Escape(new string(Path.GetInvalidFileNameChars())) + "]");
            if (containsABadCharacter.IsMatch(testName)) { return false; };
            return true;
        }
        private void txtboxEdit_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Enter and Escape act, and only while editing. Edit mode ends before the outcome
            // is decided, so every path leaves the box read-only.
            if (e.Key != Key.Return && e.Key != Key.Escape)
                return;
            if (txtboxEdit.IsReadOnly)
                return;
            txtboxEdit.IsReadOnly = true;
            txtboxEdit.Background = Brushes.Transparent;
            Keyboard.ClearFocus();

            // Escape, a blank name or an invalid name puts back the old text and sends nothing.
            if (e.Key == Key.Escape || txtboxEdit.Text == "" || txtboxEdit.Text.Trim() == "" || !IsValidFilename(txtboxEdit.Text.Trim()))
            {
                txtboxEdit.Text = rename_source;
                return;
            }
            // Trailing spaces are dropped. Leading spaces are kept.
            txtboxEdit.Text = txtboxEdit.Text.TrimEnd();
            // no change
            if (rename_source == txtboxEdit.Text)
                return;
            // The committed name is the edited base name followed by the extension split off in
            // btnEdit_Click.
            rename_det = string.Format("{0}{1}", txtboxEdit.Text, ExtName);
            if (serverInfoManager.instance.ActiveServer == null)
            {
                return;
            }
            FCInfo info = serverInfoManager.instance.ActiveServer.shallowCopy();
            mainWindowHelper.instance.showBusyIndicator();

            // The photo being renamed is the one held by the info item, so a rename expects
            // exactly one selected photo. A copy with the new path and a new cache key is made for
            // the database.
            PhotoItem olditem = vm.ActiveItem.obj as PhotoItem;
            PhotoItem newitem = olditem.shallowCopy();
            newitem.Path = vm.ActiveItem.Folder + "/" + rename_det;
            newitem.Cache = imageCacheHelper.getMD5(newitem.Name + newitem.Size.ToString());
            ZendafenAPI.rename(info, vm.ActiveItem.Folder + "/" + rename_source, vm.ActiveItem.Folder + "/" + rename_det, (Newtonsoft.Json.Linq.JObject jObj, System.Net.Http.Headers.HttpResponseHeaders fcheaders, System.Net.WebHeaderCollection wcHeaders) =>
            {
                // The busy indicator is hidden first. Success needs both an rtn of 0 and a status
                // of "ok".
                mainWindowHelper.instance.hideBusyIndicator();
                int code = jObj.GetValue<int>("rtn", -1);
                string status = jObj.GetValue<string>("status", "");
                if (code == 0 && "ok" == status)
                {
                    //success
                    this.Dispatcher.BeginInvoke((Action)(() =>
                    {
                        // The screen item keeps its object and only takes on the new path. In the
                        // database, the old path's row is deleted and the copy with the new path
                        // is added.
                        olditem.Path = vm.ActiveItem.Folder + "/" + rename_det;
                        vm.UpdateItem();
                    }));
                    MemoryMgrDB.del_memory_db(info.uuid, "photo", vm.ActiveItem.Folder + "/" + rename_source);
                    ObservableCollection<PhotoItem> dlist2 = new ObservableCollection<PhotoItem>();
                    dlist2.Add(newitem);
                    MemoryMgrDB.update_photo_list(info.uuid, dlist2, false);
                }
                else
                {
                    //fail rename
                    this.Dispatcher.BeginInvoke((Action)(() =>
                    {
                        // A failed rename shows the old name again.
                        txtboxEdit.Text = rename_source;
                    }));
                    return;
                }
            });
        }

        private void MediaPlayer_TimeChanged(object sender, Vlc.DotNet.Core.VlcMediaPlayerTimeChangedEventArgs e)
        {
            vlcPlayer.MediaPlayer.Audio.Volume = 0; // fix volume bug in vlc control
        }
        // replay
        private void playItem()
        {
            // The first call asks the server for a streaming link to the slideshow file, which
            // lives in the album's folder under the user's home. It then builds the full URL from
            // the host, the port and the returned link. Later calls replay the saved URL. An empty
            // link leaves the player idle.
            if (streamingUrl == "")
            {
                if (serverInfoManager.instance.ActiveServer == null)
                {
                    return;
                }
                FCInfo fc = serverInfoManager.instance.ActiveServer.shallowCopy();
                ZendafenAPI.streaming(String.Concat("/home_", fc.username, "/::ALBUMS/ALBUM_", _aitem.Aid, "/", _aitem.Name, "_slide.mp4"), fc, false, ((Newtonsoft.Json.Linq.JObject jObj, System.Net.Http.Headers.HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders) =>
                {
                    if (jObj == null)
                    {
                        return;
                    }
                    string link = jObj.GetValue<string>("link", "");
                    if (link == "")
                        return;
                    streamingUrl = "http://" + String.Concat(new Object[] { fc.hostname, ":", fc.httpPort, link });

                    Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                    {
                        // Plays with a 5000-millisecond network cache and the ffmpeg demuxer.
                        vlcPlayer.MediaPlayer.SetMedia(streamingUrl, new string[] { ":network-caching=5000", ":demux=ffmpeg" });
                        vlcPlayer.MediaPlayer.Play();
                    }));

                }));
            }
            else
            {
                Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                {
                    Console.WriteLine("play again");
                    vlcPlayer.MediaPlayer.SetMedia(streamingUrl, new string[] { ":network-caching=5000", ":demux=ffmpeg" });
                    vlcPlayer.MediaPlayer.Play();
                }));
            }
        }

        private ObservableCollection<PhotoItem> skip_slide_object(ObservableCollection<PhotoItem> inlist)
        {
            // Drops every item whose path contains "_slide.mp4" after its first character, so the
            // slideshow video never appears among the photos. An empty result gives null, which
            // callers treat as "no photos".
            if (inlist == null)
                return null;
            ObservableCollection<PhotoItem> new_list = new ObservableCollection<PhotoItem>();
            lock (inlist)
            {
                foreach (PhotoItem item in inlist)
                {
                    if (item.Path.IndexOf("_slide.mp4") > 0)
                    {
                        continue;
                    }
                    new_list.Add(item);
                }
            }
            if (new_list.Count == 0)
                return null;
            return new_list;
        }

        private void checkRefreshSlide(Object state)
        {
            try
            {
                // Runs on a timer thread. Only the request is sent here; the reply is handled in
                // the callback, after the finally block has already set the next check.
                if (serverInfoManager.instance.ActiveServer == null)
                {
                    return;
                }
                ZendafenAPI.getSmartAlbumSlideStatus(serverInfoManager.instance.ActiveServer.shallowCopy(), vm.ActiveAlbumItem.Aid, (Newtonsoft.Json.Linq.JObject jObj, System.Net.Http.Headers.HttpResponseHeaders fcheaders, System.Net.WebHeaderCollection wcHeaders) =>
                {
                    if (jObj == null)
                        return;
                    int code = jObj.GetValue<int>("rtn", 1);
                    string status = jObj.GetValue<string>("status", "");
                    if (code == 0)
                    {
                        bool isStatusOK = status == "ok";
                        System.Windows.Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                        {
                            // replay video
                            if (!vm.RefreshSlideEnable && isStatusOK)
                            {
                                streamingUrl = "";
                                vlcPlayer.MediaPlayer.Stop();
                                playItem();
                            }
                            // The button is enabled exactly when the server reports "ok". A
                            // non-zero rtn disables it.
                            vm.RefreshSlideEnable = isStatusOK;
                        }));
                    }
                    else
                    {
                        vm.RefreshSlideEnable = false;
                    }
                }
                );
            }
            finally
            {
                // This sits in finally so the 60 s re-arm happens also when there is no active
                // server.
                smartAlbumRefreshTimer.Change(60 * 1000, Timeout.Infinite);
            }
        }

        private void changeAlbumCover(object sender, RoutedEventArgs e)
        {
            if (vm == null)
                return;
            if (total_select_dic.Count == 0)
                return;
            // The new cover is the first key in the selection dictionary, whatever else is
            // selected.
            FCInfo info = serverInfoManager.instance.ActiveServer.shallowCopy();
            string key = total_select_dic.Keys.ToList()[0];
            ZendafenAPI.editAlbumCover(info, vm.ActiveAlbumItem.Aid, total_select_dic[key].Fid, (Newtonsoft.Json.Linq.JObject jObj, System.Net.Http.Headers.HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders) =>
            {
                if (jObj == null)
                    return;
                int code = jObj.GetValue<int>("rtn", 1);
                if (code == 0)
                {
                    // success
                    lock (catelist_t)
                    {
                        // On success, every item in catelist_t loses its cover mark, and the
                        // chosen item gets it.
                        for (int i = 0; i < catelist_t.Count; i++)
                        {
                            catelist_t[i].coverVis = System.Windows.Visibility.Hidden;
                            if (total_select_dic[key].Path == catelist_t[i].Path)
                            {
                                total_select_dic[key].coverVis = System.Windows.Visibility.Visible;
                            }
                        }
                    }

                    // The album's Path becomes the cover photo's path, so show_cover_img marks the
                    // same item on the next build, and the album image binding is refreshed.
                    vm.ActiveAlbumItem.Path = total_select_dic[key].Path;
                    vm.ActiveAlbumItem.RaisePropertyChanged("ImagePath");
                }
            });
        }

        // for load ContextIdle
        private void initScrollView()
        {
            try
            {
                // The ListView's first visual child is a Decorator whose Child is the
                // ScrollViewer. Before the template is applied, this lookup fails, and the catch
                // leaves isInitScrollviewer false so the ContextIdle retry can try again.
                Decorator border = (Decorator)VisualTreeHelper.GetChild(lv_photo, 0);
                if (border != null)
                {
                    ScrollViewer scrollViewer = (ScrollViewer)border.Child;
                    if (scrollViewer != null)
                    {
                        // The saved offset is restored on every call. The ScrollChanged handler is
                        // attached only on the first successful call.
                        scrollViewer.ScrollToVerticalOffset(vOffset);
                        if (isInitScrollviewer)
                            return;
                        scrollViewer.ScrollChanged += ScrollViewer_ScrollChanged;
                        isInitScrollviewer = true;
                    }
                }
            }
            catch
            {
            }
        }

        private void ScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Records every scroll position, so the offset can be restored after the list is
            // replaced or the page is loaded again.
            vOffset = e.VerticalOffset;
        }


    }
}
