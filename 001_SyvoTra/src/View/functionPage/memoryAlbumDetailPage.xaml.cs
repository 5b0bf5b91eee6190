/*
 * Shows the photos of one album, keeps a selection over them and runs the album actions on that
 * selection. Each load first fills the list from the local database rows, then a worker thread
 * pages through the server's album listing, query_size entries per request, writes each page to
 * the database and publishes the list on the UI thread. Every list passes through cover marking,
 * month-header insertion and, unless duplicates are shown, merging of neighbouring identical
 * photos. total_select_dic, keyed by path, is the selection that clicks edit and that delete,
 * remove, add-to-album, favourite, cover and download act on. load_generation ties each paging
 * chain to the load that started it, and page_exit stops parsing once the page unloads.
 */
#region using


using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http.Headers;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SyvoTra.Helpers;
using static SyvoTra.Helpers.Utilities;
using SyvoTra.Module;
using SyvoTra.Module.Dialog;
using SyvoTra.Module.DownloadMgr;
using SyvoTra.Module.httpAPI;
using SyvoTra.Module.MemoryMgr;
using SyvoTra.Model;
using SyvoTra.Model.baseModel;
using SyvoTra.View.dialog;
using SyvoTra.ViewModel;
using CommonClass;
using Microsoft.WindowsAPICodePack.Dialogs;
using Newtonsoft.Json.Linq;
using Alphaleonis.Win32.Filesystem;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Effects;

#endregion

namespace SyvoTra.View.functionPage
{
    /// <summary>
    ///     memoryAlbumDetailPage.xaml 的互動邏輯
    /// </summary>
    public partial class memoryAlbumDetailPage : Page, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Set by initialize. Both constructors call initialize only while this is false, and on a
        /// fresh instance it always is.
        /// </summary>
        private bool bInit = false;
        private Dialog dialog;

        /// <summary>
        /// The thread running update_albumdetaillist for the current load. reloadPage aborts the
        /// previous one before update_list_by_thread starts a new one.
        /// </summary>
        public Thread photo_worker;

        /// <summary>
        /// Taken from "total_count" in each page reply. It is -1 when the field is absent.
        /// </summary>
        private  int total_photo_number = 0;
        /// <summary>
        /// Zero-based offset of the next page. A request asks for the 1-based range
        /// current_photo_idx + 1 to current_photo_idx + query_size, so offset 0 asks for 1..1000
        /// and offset 1000 asks for 1001..2000.
        /// </summary>
        private  int current_photo_idx = 0;
        private  int query_size = 1000;

        /// <summary>
        /// Index in vm.photolist that anchors a shift-click range. Plain and ctrl clicks set it,
        /// and Page_Loaded resets it to 0.
        /// </summary>
        private  int select_shift_index = 0;

        /// <summary>
        /// Whole seconds since the Unix epoch, taken at the start of each load. It is stamped on
        /// every parsed item and database row and passed to del_albumdetail_list once the last page
        /// has arrived.
        /// </summary>
        private  int update_key = 0;

        /// <summary>
        /// catelist is the list most recently published to vm.photolist. catelist_t collects the
        /// parsed items of the running load across its pages, and update_list_by_thread replaces it
        /// with an empty collection.
        /// </summary>
        private  ObservableCollection<PhotoItem> catelist;
        private  ObservableCollection<PhotoItem> catelist_t;
        private memoryAlbumDetailPageViewModel vm;
        /// <summary>
        /// Selected photos keyed by Path. Dictionary.Add throws on a path that is already present,
        /// so each place that adds to it first clears the selection or checks isSelect.
        /// </summary>
        private Dictionary<string, PhotoItem> total_select_dic;

        /// <summary>
        /// Holds activeUID as it was at construction and at the last reloadPage.
        /// </summary>
        private string old_uuid = "";
        /// <summary>
        /// One-shot single-click delay. A double click disposes it before it fires, so that the
        /// selection logic in mouseWaitTimer_Tick does not also run.
        /// </summary>
        private Timer mouseClickTimer;

        private bool _showAddButton = true;

        public bool ShowAddButton
        {
            get { return _showAddButton; }
            set
            {
                _showAddButton = value;
                RaisePropertyChanged("ShowAddButton");
            }
        }

        #region save by event
        /// <summary>
        /// The album this page shows. Its Aid goes into every album request, and a Perm of "rw"
        /// grants album permission to the parsed items.
        /// </summary>
        private AlbumItem _aitem;        
        #endregion

        /// <summary>
        /// Taken from ActiveServer through shallowCopy at the start of each load. All the paging
        /// requests and database writes of that load use it.
        /// </summary>
        private CommonClass.FCInfo fcc;

        /// <summary>
        /// True between Page_UnLoaded and the next Page_Loaded. CBalbd checks it to stop parsing
        /// and to stop requesting further pages.
        /// </summary>
        private bool page_exit = false;
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged = null;

        /// <summary>
        /// When true, the Add action opens the add-album dialog for the current selection instead
        /// of navigating to the album selection page.
        /// </summary>
        private bool forAlbumModOrCreate = false;

        /// <summary>
        /// Static because EventManager.RegisterClassHandler applies to every ListViewItem in the
        /// process and cannot be undone. Registering once per page instance would stack duplicate
        /// handlers.
        /// </summary>
        private static bool rightClickHandlerRegistered = false;

        /// <summary>
        /// update_list_by_thread increments it on the UI thread, and reply callbacks read it on
        /// other threads, hence volatile. Each request chain carries the value it started with and
        /// stops once the two differ.
        /// </summary>
        private volatile int load_generation = 0;

        public void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Order matters here: InitializeComponent runs first, then initialize reads vm from
        /// DataContext, and vm must be set before albumname, update_ui_by_db and show_cover_img use
        /// it. update_ui_by_db shows the cached rows at once. The server load starts later, when
        /// Page_Loaded calls reloadPage.
        /// </summary>
        public memoryAlbumDetailPage(SyvoTra.Model.baseModel.AlbumItem aitem, bool forModfied = false)
        {
            InitializeComponent();
            if (!bInit)
            {
                initialize(forModfied);
            }

            forAlbumModOrCreate = forModfied;
            _aitem = aitem;
            vm.albumname = _aitem.Name;
            vm.ActiveAlbumItem = aitem;
            dialog = new Dialog();
            MemoryObject.initObj();
            total_select_dic = new Dictionary<string, PhotoItem>();
            update_ui_by_db();
            old_uuid = serverInfoManager.instance.activeUID;
            MemoryDownloadMgr.instance.action = true;

            // Class-wide handler, registered once: right-clicking a ListViewItem refreshes
            // USBUploadEnable on the page that holds it before the context menu shows.
            if (!rightClickHandlerRegistered)
            {
                rightClickHandlerRegistered = true;
                EventManager.RegisterClassHandler(
                   typeof(ListViewItem),
                   UIElement.MouseRightButtonDownEvent,
                   new RoutedEventHandler(OnListViewItemRightButtonDown));
            }
        }

        /// <summary>
        /// Does the same as the other constructor without registering the right-click handler. It
        /// also pushes the add-button visibility to both the page property and vm.
        /// </summary>
        public memoryAlbumDetailPage(bool showAddItem, AlbumItem aitem, bool forModfied = false)
        {
            InitializeComponent();
            if (!bInit)
            {
                initialize(forModfied);
            }

            forAlbumModOrCreate = forModfied;
            _aitem = aitem;
            vm.albumname = _aitem.Name;
            vm.ActiveAlbumItem = aitem;
            dialog = new Dialog();
            MemoryObject.initObj();
            total_select_dic = new Dictionary<string, PhotoItem>();
            update_ui_by_db();
            old_uuid = serverInfoManager.instance.activeUID;
            ShowAddButton = showAddItem;
            vm.showAddButton = showAddItem;
            MemoryDownloadMgr.instance.action = true;
        }

        /// <summary>
        /// Subscribes the page's handlers to vm's navigation and command events. If DataContext is
        /// not a memoryAlbumDetailPageViewModel, vm stays null and no events are wired.
        /// </summary>
        void initialize(bool forMod)
        {
            if (DataContext != null)
            {
                vm = DataContext as memoryAlbumDetailPageViewModel;
                if (vm != null)
                {
                    vm.selectForModify = forMod;
                    vm.navAlbumEventHandler += navAlbum;
                    vm.navVideoEventHandler += navVideos;
                    vm.navGoBackEventHandler += navGoBack;
                    vm.navDelEventHandler += DelItemPrompt;
                    vm.navDelALBMEventHandler += DelALBMItemPrompt;
                    vm.navAddEventHandler += AddItem;
                    vm.navDLEventHandler += DownloadPrompt;
                    vm.navDLToUSBEventHandler += DLItemToUSB;
                }
            }
            bInit = true;
        }

        private void update_albumdetaillist()
        {
            // Uses UTC whole seconds, so every item of this load shares one stamp, even across
            // many pages.
            update_key = (int)(DateTime.Now.ToUniversalTime().Subtract(new DateTime(1970, 1, 1))).TotalSeconds;

            // With no active server no request is made, and catelist_t stays the empty collection
            // that update_list_by_thread created.
            if (serverInfoManager.instance.ActiveServer == null)
            {
                return;
            }

            fcc = serverInfoManager.instance.ActiveServer.shallowCopy();           
            // Passes the generation current at start, so a later reload can orphan this chain.
            requestAlbumPage(load_generation);
        }

        /// <summary>
        /// Requests one page of the album. With current_photo_idx at 2000 and query_size 1000 it
        /// asks for entries 2001 to 3000. The reply is handed to CBalbd only while the generation
        /// still matches.
        /// </summary>
        private void requestAlbumPage(int gen)
        {
            ZendafenAPI.listAlbumDetail(fcc, _aitem.Aid, current_photo_idx + 1, current_photo_idx + query_size, (jObj, headers, wcHeaders) =>
            {
                // Replies for a load that has since been replaced are dropped.
                if (gen != load_generation) return;
                CBalbd(jObj, headers, wcHeaders);
            });
        }

        /// <summary>
        /// Parses one page reply. Each entry becomes a PhotoItem for the in-memory list and an
        /// AlbumDetailItem row for the database. The page is then written, the list is reprocessed,
        /// and either the next page is requested or the load is finished. A null reply or a
        /// non-zero rtn shows a message and ends the chain, and the list keeps what earlier pages
        /// added.
        /// </summary>
        public void CBalbd(JObject jsonObj, HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
        {
            // Captured at entry, so the follow-up request below is only made if no reload happened
            // while this page was being parsed.
            int gen = load_generation;
            if (null == jsonObj)
            {
                dialog.jsonNull();
                return;
            }

            int rtn = jsonObj.GetValue("rtn", -1);
            if (0 != rtn)
            {
                dialog.Msg(Properties.Resources.errorcodemsg1003, Properties.Resources.login_tryagainlater);
                return;
            }

            // Missing fields fall back to -1, which is not 0, so a reply without "rtn" counts as a
            // failure.
            total_photo_number = jsonObj.GetValue("total_count", -1);

            int count = 0;
            JToken jmemo = jsonObj.GetValue("album_item");
            if (jmemo == null)
            {
                return;
            }
            ObservableCollection<AlbumDetailItem> detaillist = new ObservableCollection<AlbumDetailItem>();
            foreach (JToken memo in jmemo)
            {
                // Counts every entry, including those skipped for an empty path. A page of 1000
                // entries with some skipped still triggers the next request.
                count++;

                if (true == page_exit)
                {
                    return;
                }

                string path = memo.GetValue("file_path", "");
                if (null == path || path == "")
                {
                    continue;
                }

                PhotoItem item = new PhotoItem();
                AlbumDetailItem ditem = new AlbumDetailItem();
                // Keeps the part of the path starting at a "/home_" segment. Because the leading
                // ^.+ is greedy, the last such segment is used. For example,
                // "/vol/home_ab/pics/1.jpg" becomes "/home_ab/pics/1.jpg". A path that begins with
                // "/home_" does not match and is kept unchanged.
                var match = new System.Text.RegularExpressions.Regex("^.+(\\/home_.+?\\/.+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Match(path);
                if (match.Success)
                {
                    path = match.Groups[1].Value;
                }
                // For shared paths, FilePermission comes from the first share whose SharePath
                // followed by "/" is a prefix. Otherwise it stays as PhotoItem sets it.
                if (path.IndexOf("/shared/") == 0)
                {
                    if (memberSharedDataManager.Instance.shareToMeFolderList != null)
                    {
                        foreach (sharedFolderItem sitem in memberSharedDataManager.Instance.shareToMeFolderList)
                        {
                            if (path.IndexOf(sitem.SharePath + "/") == 0)
                            {
                                item.FilePermission = sitem.CanWrite;
                                break;
                            }
                        }
                    }
                }
                item.Path = path;
                string fsz = memo.GetValue("file_size", "0");
                // "0" or an absent field gives 0 without parsing.
                item.Size = fsz == "0" ? 0 : Convert2.ToInt64(fsz);
                // The box sends seconds; the memories items hold milliseconds (PhotoItem.getPhotoItem),
                // as the month headers and the viewer read them.
                string fd = memo.GetValue("file_date", "0");
                item.Mtime = fd == "0" ? 0 : Convert2.ToDouble(fd) * 1000;
                string fe = memo.GetValue("exif_date", "0");
                item.Exif = fe == "0" ? 0 : Convert2.ToDouble(fe) * 1000;
                item.Fid = memo.GetValue("file_id", "");
                // An absent flag defaults to the string "True" and so counts as set. Any value
                // other than exactly "True" counts as unset. Comment is stored as 1 or 0 rather
                // than a bool.
                item.Favorite = memo.GetValue("fv", "True") == "True" ? true : false;
                item.Comment = memo.GetValue("cm", "True") == "True" ? 1 : 0;
                item.Thumb = memo.GetValue("tb", "True") == "True" ? true : false;
                item.ThumbHQ = memo.GetValue("hi", "True") == "True" ? true : false;
                item.ThumbQV = memo.GetValue("qv", "True") == "True" ? true : false;
                item.Aid = _aitem.Aid;
                item.UpdateKey = update_key;
                item.uuid = fcc.uuid;
                // The cache key is the MD5 of the item's Name followed by its Size as text. Two
                // files with the same name and size therefore share a key.
                item.Cache = imageCacheHelper.getMD5(item.Name + item.Size);
                item.AlbumPermission = (_aitem != null && _aitem.Perm == "rw") ? true : false;

                ditem.Path = item.Path;
                ditem.Size = item.Size;
                ditem.Fid = item.Fid;
                ditem.Aid = item.Aid;
                ditem.Updatekey = update_key;
                ditem.Cache = item.Cache;
                ditem.Exif = item.Exif;
                ditem.Mtime = item.Mtime;
                ditem.Favorite = item.Favorite;
                ditem.Comment = item.Comment;
                ditem.Thumb = item.Thumb;
                ditem.ThumbHQ = item.ThumbHQ;
                ditem.ThumbQV = item.ThumbQV;
                ditem.AlbumPermission = item.AlbumPermission;
                ditem.FilePermission = item.FilePermission;
                detaillist.Add(ditem);

                if (_aitem.Aid == item.Aid)
                {
                    // catelist_t is locked because the cover-change callback and the UI-thread
                    // publishing code also touch it.
                    lock (catelist_t)
                    {
                        catelist_t.Add(item);
                    }
                }

            }

           
            if (null == fcc)
            {
                return;
            }

            // Writes this page's rows, each stamped with update_key, under the server uuid from
            // fcc.
            MemoryMgrDB.update_albumdetail_list(fcc.uuid, detaillist);

            // Lock order is the thumb dictionary first, then catelist_t. For a path that is
            // already present, the first item stored is kept and later items are not added.
            lock (MemoryObject.memory_photo_thumb_dic)
            {
                lock (catelist_t)
                {
                    foreach (PhotoItem item in catelist_t)
                    {
                        if (item.Path != null && item.Path != "" && !MemoryObject.memory_photo_thumb_dic.ContainsKey(item.Path))
                        {
                            MemoryObject.memory_photo_thumb_dic.Add(item.Path, item);
                        }
                    }
                }
            }

            // Each pass returns a new collection, so catelist_t is replaced rather than changed.
            // The next page appends to this processed list. get_timeline_list skips existing
            // header rows and rebuilds them, so headers are not doubled.
            catelist_t = show_cover_img(catelist_t);
            catelist_t = get_timeline_list(catelist_t);
            if (!MemoryObject.isShowDuplicatedPhoto)
            {
                catelist_t = get_duplicated_list(catelist_t);
            }

            // not_init marks that no list was showing when this page arrived. That first page is
            // published at once, and the end-of-load publish below is then skipped.
            bool not_init = false;
            if (null == catelist)
            {
                not_init = true;
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    update_isselect(catelist_t);

                    if (catelist_t != null && catelist_t.Count > 0)
                    {
                        lock (catelist_t)
                        {
                            catelist = new ObservableCollection<PhotoItem>(catelist_t);
                        }

                        stp_no_photo.Visibility = Visibility.Hidden;
                        lv_photo.Visibility = Visibility.Visible;

                        // Replaces vm's list only if it is empty or shorter, so a longer cached
                        // list is not swapped for a partial first page.
                        if (vm.photolist == null || vm.photolist.Count < catelist.Count)
                        {
                            // Setting photolist can reset the ScrollViewer, and ScrollChanged then
                            // overwrites vOffset. The offset is saved and restored so that
                            // initScrollView scrolls back to where the user was.
                            double prevOffset = vOffset;
                            vm.photolist = catelist;
                            vm.RaisePropertyChanged("photolist");
                            vOffset = prevOffset;
                            initScrollView();
                            // If the ListView template was not ready, initScrollView found no
                            // ScrollViewer. The retry runs at ContextIdle, after layout has built
                            // it.
                            if (!isInitScrollviewer) this.Dispatcher.BeginInvoke(new Action(() => { initScrollView(); }), System.Windows.Threading.DispatcherPriority.ContextIdle, null);
                        }
                    }
                    else
                    {
                        stp_no_photo.Visibility = Visibility.Visible;
                        lv_photo.Visibility = Visibility.Hidden;
                    }

                }));
            }

            if (page_exit)
            {
                return;
            }


            // A page of 1000 entries moves the offset to 1000 and requests the next page. A page
            // of 350 entries is taken as the last one and finishes the load.
            current_photo_idx += query_size;
            if (query_size <= count)
            {
                if (gen == load_generation) requestAlbumPage(gen);
                return;
            }

            // Runs once after the final page, with the server uuid, this load's stamp and the
            // album id.
            MemoryMgrDB.del_albumdetail_list(fcc.uuid, update_key, _aitem.Aid);
            // When the first page was also the last, the list was already published by the
            // dispatch above.
            if (not_init)
            {
                return;
            }

            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                update_isselect(catelist_t);
                if (catelist_t != null && catelist_t.Count > 0)
                {
                    catelist = new ObservableCollection<PhotoItem>(catelist_t);

                    stp_no_photo.Visibility = Visibility.Hidden;
                    lv_photo.Visibility = Visibility.Visible;

                    double prevOffset = vOffset;
                    vm.photolist = catelist;
                    vm.RaisePropertyChanged("photolist");
                    vOffset = prevOffset;
                    initScrollView();

                    if (!isInitScrollviewer) this.Dispatcher.BeginInvoke(new Action(() => { initScrollView(); }), System.Windows.Threading.DispatcherPriority.ContextIdle, null);
                }
                else
                {
                    stp_no_photo.Visibility = Visibility.Visible;
                    lv_photo.Visibility = Visibility.Hidden;
                }
                           

            }));
        }

        /// <summary>
        /// Rebuilds each item's isSelect from total_select_dic, so a selection survives a list
        /// reload. Items whose path is not selected are cleared. Month headers have an empty path
        /// and stay unselected.
        /// </summary>
        void update_isselect(ObservableCollection<PhotoItem> itemlist)
        {
            if (null == itemlist) return;
            lock (itemlist)
            {
                foreach (PhotoItem item in itemlist)
                {
                    if (item.isSelect)
                        item.isSelect = false;
                    if (total_select_dic.ContainsKey(item.Path))
                        item.isSelect = true;
                }
            }
        }

        /// <summary>
        /// Fully resets the page for the active server. It clears the selection, info panel and
        /// thumb caches, shows the cached rows, then starts a new server load. The selection is
        /// cleared before update_ui_by_db so that no stale entries point into the list being
        /// replaced.
        /// </summary>
        public void reloadPage()
        {
            if (null == serverInfoManager.instance.ActiveServer) return;

            old_uuid = serverInfoManager.instance.activeUID;
            vm.RaisePropertyChanged("visAlbum");
            MemoryObject.initObj();
            total_select_dic.Clear();
            vm.ActiveItem = null;
            vm.isShowInfo = false;
            vm.selectCount = 0;
            lock (MemoryObject.memory_photo_thumb_view_dic)
            {
                MemoryObject.memory_photo_thumb_view_dic.Clear();
                MemoryObject.memory_photo_thumb_view_stack.Clear();
                MemoryObject.memory_photo_thumb_dic.Clear();
            }
            update_ui_by_db();
            if (photo_worker != null)
            {
                // Stops the previous worker. Replies already in flight are dropped by the
                // generation increment in update_list_by_thread.
                photo_worker.Abort();
            }
            update_list_by_thread();
        }

        /// <summary>
        /// Increments the generation before resetting catelist_t and the offset, so any reply still
        /// arriving for the old chain fails its check in requestAlbumPage and CBalbd.
        /// </summary>
        void update_list_by_thread()
        {
            load_generation++;
            catelist_t = new ObservableCollection<PhotoItem>();
            current_photo_idx = 0;
            photo_worker = new Thread(update_albumdetaillist);
            photo_worker.Start();
        }

        /// <summary>
        /// Reads the cached rows for the active server and this album and runs the same passes as
        /// CBalbd, but merges duplicates before inserting month headers. With duplicates hidden, an
        /// empty cache makes get_duplicated_list return null, and the no-photo panel is shown.
        /// </summary>
        void update_ui_by_db()
        {
            if (null == serverInfoManager.instance.ActiveServer) return;
            catelist = MemoryMgrDB.get_albumdetail_list(serverInfoManager.instance.ActiveServer.uuid, _aitem.Aid);
            catelist = show_cover_img(catelist);
            if (!MemoryObject.isShowDuplicatedPhoto)
            {
                catelist = get_duplicated_list(catelist);
            }
            catelist = get_timeline_list(catelist);
            if (catelist != null)
            {
                stp_no_photo.Visibility = Visibility.Hidden;
                lv_photo.Visibility = Visibility.Visible;

                vm.photolist = catelist;
                total_select_dic.Clear();
            }
            else
            {
                stp_no_photo.Visibility = Visibility.Visible;
                lv_photo.Visibility = Visibility.Hidden;
            }
        }

        #region ViewModel Event Handler

        #region tool func

        /// <summary>
        /// Navigation runs through the Dispatcher because vm may raise these events from another
        /// thread.
        /// </summary>
        private void navAlbum()
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                Page page = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.MEMORIESALBUM);
                this.NavigationService.Navigate(page);
            }));
        }

        private void navVideos()
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                Page page = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.MEMORIESVIDEO);
                this.NavigationService.Navigate(page);
            }));
        }

        /// <summary>
        /// After going back, the album list page is reloaded so that changes made here show up
        /// there.
        /// </summary>
        private void navGoBack()
        {
            if (this.NavigationService.CanGoBack)
            {
                this.NavigationService.GoBack();
                ((memoryAlbumPage)pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.MEMORIESALBUM)).reloadPage();
            }
        }


        /// <summary>
        /// Flips the favourite flag of each selected photo locally first, then sends the matching
        /// add or remove request. If the server disappears partway through, the method returns and
        /// earlier items stay flipped. The two property raises refresh the star bindings.
        /// </summary>
        public void MenuFav_Click(object sender, RoutedEventArgs e)
        {
            if (null == total_select_dic || total_select_dic.Count == 0)
            {
                return;
            }

            foreach (string key in total_select_dic.Keys.ToList())
            {
                string path = total_select_dic[key].Path;
                if (total_select_dic[key].Favorite)
                {
                    total_select_dic[key].Favorite = false;
                    if (null == serverInfoManager.instance.ActiveServer)
                        return;
                    FileCruiserAPI.removeFavorite(path, "", serverInfoManager.instance.ActiveServer, CBunfav);
                }
                else
                {
                    total_select_dic[key].Favorite = true;
                    if (null == serverInfoManager.instance.ActiveServer)
                        return;
                    FileCruiserAPI.addFavorite(path, serverInfoManager.instance.ActiveServer, CBfav);
                }
                total_select_dic[key].RaisePropertyChanged("FavImage");
                total_select_dic[key].RaisePropertyChanged("FavVis");
            }
        }

        /// <summary>
        /// The button Tag holds the photo path. Only the first item in catelist with that path is
        /// toggled.
        /// </summary>
        private void btnFav_Click(object sender, RoutedEventArgs e)
        {
            string path = (string)(sender as Button).Tag;
            foreach (PhotoItem item in catelist)
            {
                if (item.Path == (string)path)
                {
                    if (item.Favorite)
                    {
                        item.Favorite = false;
                        if (null == serverInfoManager.instance.ActiveServer)
                            return;

                        FileCruiserAPI.removeFavorite(path, "", serverInfoManager.instance.ActiveServer, CBunfav);
                    }
                    else
                    {
                        item.Favorite = true;
                        if (null == serverInfoManager.instance.ActiveServer)
                            return;
                        FileCruiserAPI.addFavorite(path, serverInfoManager.instance.ActiveServer, CBfav);
                    }
                    item.RaisePropertyChanged("FavImage");
                    item.RaisePropertyChanged("FavVis");
                    break;
                }
            }
        }

        /// <summary>
        /// Counts as success when rtn is 0 or the X-Status-Code header reads "Created". Only a
        /// failure shows a message, and the local flag set before the request is left as it is.
        /// </summary>
        private void CBfav(JObject jsonObj, HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
        {
            if (null == jsonObj)
            {
                dialog.jsonNull();
                return;
            }

            bool ok = false;
            if (null != headers && string.Concat(headers.GetValues("X-Status-Code")) == "Created")
            {
                ok = true;
            }

            int rtn = jsonObj.GetValue("rtn", -1);
            if (0 != rtn && !ok)
            {
                dialog.Msg(Properties.Resources.com_error, Properties.Resources.files_favorite_fail);
                return;
            }
        }

        /// <summary>
        /// Same as CBfav, except success is signalled by an X-Status-Code of "NoContent".
        /// </summary>
        private void CBunfav(JObject jsonObj, HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
        {
            if (null == jsonObj)
            {
                dialog.jsonNull();
                return;
            }

            bool ok = false;
            if (null != headers && string.Concat(headers.GetValues("X-Status-Code")) == "NoContent")
            {
                ok = true;
            }

            int rtn = jsonObj.GetValue("rtn", -1);
            if (0 != rtn && !ok)
            {
                dialog.Msg(Properties.Resources.com_error, Properties.Resources.files_unfavorite_fail);
                return;
            }
        }

        /// <summary>
        /// Restarts a 250 ms one-shot timer that carries the clicked button as its state. If a
        /// double click arrives first, btnImg_DoubleClick disposes the timer, so the selection
        /// logic never runs for that click.
        /// </summary>
        private void btnImg_Click(object sender, RoutedEventArgs e)
        {
            if (null != mouseClickTimer)
            {
                mouseClickTimer.Dispose();
                mouseClickTimer = null;
            }
            mouseClickTimer = new Timer(new TimerCallback(mouseWaitTimer_Tick), sender, 250, 0);
        }

        /// <summary>
        /// First asks the box for USB job progress. A result of "not finish" shows a warning and
        /// stops. Otherwise a path picker opens at "/mnt/extUSB", and the whole selection is queued
        /// as one DownloaderGUIItem whose source is all selected paths joined into one string.
        /// </summary>
        private void DLItemToUSB()
        {
            Console.WriteLine("DLItemToUSB");
            if (total_select_dic.Count == 0)
            {
                return;
            }

            if (null == serverInfoManager.instance.ActiveServer)
                return;
            ZendafenAPI.getUSBProgress(serverInfoManager.instance.ActiveServer.shallowCopy(), (jObj, headers, wcHeaders) => {
                int rtn = jObj.GetValue("rtn", -1);
                if (rtn == 0)
                {
                    string result = jObj.GetValue("result", "");
                    string job = jObj.GetValue("job", "");
                    if (result == "not finish")
                    {
                        // Replaces the page's dialog field before showing the warning.
                        dialog = new Dialog();
                        dialog.Msg(Properties.Resources.com_warning, Properties.Resources.notify_backup_fail_dup, false);
                        return;
                    }
                }
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        string destPath = "/mnt/extUSB";
                        List<string> removePath = new List<string>();
                        apolloPathSelectorDialog ds = new apolloPathSelectorDialog("USB", destPath, removePath, "Download");
                        ds.Owner = Application.Current.MainWindow;
                        ds.setSize();
                        ds.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                        ds.ShowDialog();
                        var dialog = new CommonOpenFileDialog();
                        dialog.IsFolderPicker = true;
                        // A cancelled picker or an empty result path ends the action and keeps the
                        // selection.
                        if (false == ds.DialogResult) return;
                        string resultPath = string.Copy(ds.resultPath);
                        if (resultPath == "") return;

                        string concatFID = "";

                        // Every selected path is followed by a separator string made from a fixed
                        // byte sequence decoded as ASCII. The trailing characters are then cut
                        // from the joined string.
                        byte[] XorKey = AESCryptHelper.StringToByteArray("047c04");
                        string str = System.Text.Encoding.ASCII.GetString(XorKey);
                        var _sbb = new System.Text.StringBuilder();
                        foreach (var key in total_select_dic.Keys.ToList())
                        {
                            string path = total_select_dic[key].Path;
                            _sbb.Append(path + str);
                        }
                        concatFID = _sbb.ToString();
                        if (concatFID.Length > 1)
                        {
                            concatFID = concatFID.Substring(0, concatFID.Length - 3);
                        }
                        var downloaditem = new DownloaderGUIItem(serverInfoManager.instance.ActiveServer.uuid, concatFID, resultPath);
                        DownloadManager.Instance.addDownlodGUIItem(downloaditem);
                        ((mainPage2)pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.MAINPAGE)).showDownload(Visibility.Visible);

                        // The selection is cleared here, but isSelect flags on the items are left
                        // as they are.
                        total_select_dic.Clear();
                        vm.selectCount = 0;
                    }
                ));                

            });
        }

        /// <summary>
        /// Confirms, then refuses the whole action if any selected photo lacks FilePermission.
        /// Otherwise it queues one "delete" operation per file, removes the shown items from
        /// catelist and deletes their database rows. Finally it sets MemoryDelMgr.instance.action.
        /// </summary>
        private void DelItemPrompt()
        {
            if (total_select_dic.Count == 0)
            {
                return;
            }

            string title = Properties.Resources.mem_deletefromapollo;
            string content = (total_select_dic.Count > 1) ? string.Format(Properties.Resources.mem_deletephotos, total_select_dic.Count) : Properties.Resources.mem_delete1photo;

            messageDialog delDialog = new messageDialog(title, content)
            { Owner = Application.Current.MainWindow, WindowStartupLocation = WindowStartupLocation.CenterOwner, };
            delDialog.ShowDialog();
            if ((true == delDialog.DialogResult))
            {
                foreach (var item in total_select_dic.Values.ToList<PhotoItem>())
                {
                    if (!item.FilePermission)
                    {
                        dialog.Msg(Properties.Resources.com_warning, Properties.Resources.mem_delete_fail + " (" + Properties.Resources.com_readonly + ")");
                        return;
                    }
                }
                ObservableCollection<OPItem> list = new ObservableCollection<OPItem>();
                // DuplicatedNum above 0 means the shown item stands for several files. Every file
                // in its dupList is queued, so three identical copies give three OPItems and three
                // database deletes.
                foreach (string key in total_select_dic.Keys.ToList())
                {
                    if (total_select_dic[key].DuplicatedNum > 0)
                    {
                        foreach (var item in total_select_dic[key].dupList)
                        {
                            OPItem delitem = new OPItem();
                            delitem.Path1 = item.Path;
                            delitem.Cache = item.Cache;
                            delitem.Size = item.Size;
                            delitem.Type = "photo";
                            // Runs once per copy with the shown item's path. The first call
                            // removes every list entry with that path, and later calls find
                            // nothing.
                            RemoveByPath(ref catelist, total_select_dic[key].Path);
                            if (serverInfoManager.instance.ActiveServer == null)
                                return;
                            MemoryMgrDB.del_memory_db(serverInfoManager.instance.ActiveServer.uuid, "photo", item.Path);
                            list.Add(delitem);
                        }
                    }
                    else
                    {
                        OPItem delitem = new OPItem();
                        delitem.Path1 = total_select_dic[key].Path;
                        delitem.Cache = total_select_dic[key].Cache;
                        delitem.Size = total_select_dic[key].Size;
                        delitem.Type = "photo";
                        RemoveByPath(ref catelist, total_select_dic[key].Path);
                        if (serverInfoManager.instance.ActiveServer == null)
                            return;
                        MemoryMgrDB.del_memory_db(serverInfoManager.instance.ActiveServer.uuid, "photo", total_select_dic[key].Path);
                        list.Add(delitem);
                    }
                }
                if (serverInfoManager.instance.ActiveServer == null)
                    return;
                MemoryMgrDB.update_op_list(serverInfoManager.instance.ActiveServer.uuid, list, "delete");

                vm.RaisePropertyChanged("photolist");
                total_select_dic.Clear();
                vm.selectCount = 0;

                MemoryDelMgr.instance.action = true;
            }
        }

        /// <summary>
        /// Confirms, then sends the selected photos' Fids as one comma-joined string with the "del"
        /// action. For Fids 12 and 15 the string "12,15," is trimmed to "12,15". CBeditA reloads
        /// the list when the server accepts.
        /// </summary>
        private void DelALBMItemPrompt()
        {
            if (total_select_dic.Count == 0)
            {
                return;
            }

            string title = Properties.Resources.mem_removefromalbum;
            string content = (total_select_dic.Count > 1) ? Properties.Resources.mem_removefromalbum_items : Properties.Resources.mem_removefromalbum_1photo;

            messageDialog delDialog = new messageDialog(title, content)
            { Owner = Application.Current.MainWindow, WindowStartupLocation = WindowStartupLocation.CenterOwner, };
            delDialog.ShowDialog();
            if ((true == delDialog.DialogResult))
            {
                string cc = "";
                foreach (string key in total_select_dic.Keys.ToList())
                {
                    if (total_select_dic[key].isSelect)
                    {
                        cc += total_select_dic[key].Fid + ",";
                    }
                }
                // Length above 1 means at least one Fid was collected, since the shortest result
                // is one character plus a comma.
                if (cc.Length > 1)
                {
                    cc = cc.Substring(0, cc.Length - 1);
                    if (null == serverInfoManager.instance.ActiveServer)
                        return;
                    ZendafenAPI.modifyAlbum(serverInfoManager.instance.ActiveServer, _aitem.Aid, "del", cc, CBeditA);
                    mainWindowHelper.instance.showBusyIndicator();
                    vm.selectCount = 0;
                }
                else
                {
                    dialog.Msg(Properties.Resources.files_noitemselected, "");
                    return;
                }
            }
        }

        /// <summary>
        /// Hides the busy indicator in every case. Only a reply with rtn 0 starts a fresh load
        /// through update_list_by_thread.
        /// </summary>
        public void CBeditA(JObject jsonObj, HttpResponseHeaders headers,System.Net.WebHeaderCollection wcHeaders)
        {
            mainWindowHelper.instance.hideBusyIndicator();
            if (null == jsonObj)
            {
                dialog.jsonNull();
                return;
            }

            int rtn = jsonObj.GetValue("rtn", -1);
            if (0 != rtn)
            {
                dialog.Msg(Properties.Resources.mem_delete_fail, Properties.Resources.login_tryagainlater);
                return;
            }
            update_list_by_thread();
        }

        /// <summary>
        /// Walks backwards so that RemoveAt does not shift entries not yet visited, and removes
        /// every entry with a matching path.
        /// </summary>
        private void RemoveByPath(ref ObservableCollection<PhotoItem> list, string path)
        {
            for (var idx = list.Count - 1; idx >= 0; idx--)
            {
                if (list[idx].Path == path)
                {
                    list.RemoveAt(idx);
                }
            }
        }

        /// <summary>
        /// Cancels the pending single-click timer and marks the event handled. It then opens the
        /// media viewer on catelist, starting at the clicked photo's path, but only when the
        /// button's DataContext is a CategoryItem.
        /// </summary>
        private void btnImg_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (MouseButton.Left == e.ChangedButton)
            {
                if (null != mouseClickTimer)
                {
                    mouseClickTimer.Dispose();
                    mouseClickTimer = null;
                }
                e.Handled = true;
                Button btn = sender as Button;
                if (null != btn.DataContext && btn.DataContext is CategoryItem)
                {
                    string path = ((CategoryItem)btn.DataContext).Path;
                    SyvoTra.Model.baseModel.mediaItemManager.Instance.prepareMediaItems(path, catelist);
                    Page view = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.MEDIAVIEWER);
                    this.NavigationService.Navigate(view);
                }
            }
        }

        /// <summary>
        /// In modify-or-create mode, goes straight to AddAlbum. Otherwise it needs an active server
        /// whose modelID equals 2 and an album, stores that album as the target, and opens the
        /// selection page with this page attached.
        /// </summary>
        private void AddItem()
        {
            if (forAlbumModOrCreate)
            {
                AddAlbum();
                return;
            }

            if (null == serverInfoManager.instance.ActiveServer)
                return;
            if (serverInfoManager.instance.ActiveServer.modelID != 2)
            {
                return;
            }
            if (null == _aitem)
            {
                return;
            }
            MemoryObject.select_album_id = _aitem.Aid;
            MemoryObject.select_album_name = _aitem.Name;
            this.NavigationService.Navigate(new memoryAlbumSelectPage(true, this));
        }

        /// <summary>
        /// The dialog picks the target album. Typed text means a new album, so select_album_id
        /// becomes "". Otherwise an albumselidx above 1 picks an existing album. If neither holds,
        /// the MemoryObject targets keep their previous values and AddPhotoToAlbum still runs.
        /// </summary>
        private void AddAlbum()
        {
            if (null == serverInfoManager.instance.ActiveServer)
                return;
            if (serverInfoManager.instance.ActiveServer.modelID != 2) return;

            addAlbumDialog ad = new addAlbumDialog();
            ad.Owner = Application.Current.MainWindow;
            ad.WindowStartupLocation = WindowStartupLocation.CenterOwner;

            if ((bool)ad.ShowDialog())
            {
                if (ad.ResponseText != "")
                {
                    MemoryObject.select_album_id = "";
                    MemoryObject.select_album_name = ad.ResponseText;
                }
                else if (ad.albumselidx > 1)
                {
                    AlbumItem aitem = ad.getSelectedAlbumItem();
                    if (aitem != null)
                    {
                        MemoryObject.select_album_id = aitem.Aid;
                        MemoryObject.select_album_name = aitem.Name;
                    }
                }
                AddPhotoToAlbum();
            }
        }

        /// <summary>
        /// Sends the selected Fids, with the trailing comma removed, either to an existing album
        /// ("add") or to a new album created under select_album_name. An empty selection shows a
        /// message instead.
        /// </summary>
        private void AddPhotoToAlbum()
        {
            string cc = getSelectedFids();
            if (cc.Length > 1)
            {
                if (null == serverInfoManager.instance.ActiveServer)
                    return;
                // The trailing comma from getSelectedFids is removed, so "12,15," becomes "12,15".
                cc = cc.Substring(0, cc.Length - 1);
                if (MemoryObject.select_album_id != "")
                {
                    ZendafenAPI.modifyAlbum(serverInfoManager.instance.ActiveServer, MemoryObject.select_album_id, "add", cc, CBeditAlbum);
                }
                else
                {
                    ZendafenAPI.addAlbum(serverInfoManager.instance.ActiveServer, "", cc, "9", MemoryObject.select_album_name, CBalbum);
                }
                mainWindowHelper.instance.showBusyIndicator();
                
            }
            else
            {
                dialog.Msg(Properties.Resources.files_noitemselected, "");
                return;
            }
        }

        /// <summary>
        /// The message counts total_select_dic at callback time, not at request time. An empty or
        /// null album name switches both the title and the content to the generic resources.
        /// </summary>
        public void CBeditAlbum(JObject jsonObj, HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
        {
            mainWindowHelper.instance.hideBusyIndicator();
            if (null == jsonObj)
            {
                dialog.jsonNull();
                return;
            }

            int rtn = jsonObj.GetValue("rtn", -1);
            if (0 != rtn)
            {
                dialog.Msg(Properties.Resources.mem_addto_fail, Properties.Resources.login_tryagainlater);
                return;
            }
            string title = ((MemoryObject.select_album_name == null) || ("" == MemoryObject.select_album_name)) ? Properties.Resources.mem_addtoalbum : Properties.Resources.mem_addto_done;
            int count = total_select_dic.Count;
            
            string content = ((MemoryObject.select_album_name == null) || ("" == MemoryObject.select_album_name)) ? Properties.Resources.mem_addto_done :
                    string.Format(Properties.Resources.mem_addselecteditemstoalbum, count.ToString(), MemoryObject.select_album_name);
            dialog.Msg(title, content, false);
        }

        /// <summary>
        /// Same reporting as CBeditAlbum, but for the new-album request, with its own failure text.
        /// </summary>
        public void CBalbum(JObject jsonObj, HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
        {
            mainWindowHelper.instance.hideBusyIndicator();
            if (null == jsonObj)
            {
                dialog.jsonNull();
                return;
            }
            int rtn = jsonObj.GetValue("rtn", -1);
            if (0 != rtn)
            {
                dialog.Msg(Properties.Resources.mem_newalbum_fail, Properties.Resources.login_tryagainlater);
                return;
            }
            string title = ((MemoryObject.select_album_name == null) || ("" == MemoryObject.select_album_name)) ? Properties.Resources.mem_addtoalbum : Properties.Resources.mem_addto_done;
            int count = total_select_dic.Count;

            string content = ((MemoryObject.select_album_name == null) || ("" == MemoryObject.select_album_name)) ? Properties.Resources.mem_addto_done :
                    string.Format(Properties.Resources.mem_addselecteditemstoalbum, count.ToString(), MemoryObject.select_album_name);
            dialog.Msg(title, content, false);
        }

        /// <summary>
        /// Joins the Fids of selected photos, each followed by a comma, and skips empty Fids. Two
        /// selected photos give "12,15," and no photos give "".
        /// </summary>
        public string getSelectedFids()
        {
            string fids = "";
            foreach (string key in total_select_dic.Keys.ToList())
            {
                if ((total_select_dic[key].isSelect) && ("" != total_select_dic[key].Fid))
                {
                    fids += total_select_dic[key].Fid + ",";
                }
            }
            return fids;
        }

        /// <summary>
        /// The delete and download popups open only when something is selected.
        /// </summary>
        private void btnDel_Click(object sender, RoutedEventArgs e)
        {
            if (total_select_dic.Count == 0)
            {
                return;
            }
            popupDel.IsOpen = true;
        }

        private void btnDL_Click(object sender, RoutedEventArgs e)
        {
            if (total_select_dic.Count == 0)
            {
                return;
            }
            popupDL.IsOpen = true;
        }

        private void btnZoom_Click(object sender, RoutedEventArgs e)
        {
            popupZoom.IsOpen = true;
        }

        /// <summary>
        /// Resets the shift anchor and the exit flag. The scroll offset is restored only when not
        /// returning from the viewer, and isEnterViewer is cleared for the next time. Every load
        /// then does a full reloadPage.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            select_shift_index = 0;
            page_exit = false;

            if (isEnterViewer == false)
            {
                initScrollView();
            }
            else
            {
                isEnterViewer = false;
            }
            reloadPage();
        }

        /// <summary>
        /// Stops CBalbd from parsing further entries and from requesting more pages.
        /// </summary>
        private void Page_UnLoaded(object sender, RoutedEventArgs e)
        {
            page_exit = true;
        }

        private void detail_rename_Click(object sender, RoutedEventArgs e)
        {
            vm.isShowInfo = true;
            btnEdit_Click(sender, e);
        }

        /// <summary>
        /// If an edit is already open, a synthetic Escape ends it first, restoring the old text.
        /// rename_source keeps the full displayed name. The box is then left holding only the part
        /// PathHelper returns as the name, and the extension is kept in ExtName to be appended
        /// again on commit.
        /// </summary>
        private void btnEdit_Click(object sender, RoutedEventArgs e)
        {
            if (!txtboxEdit.IsReadOnly)
            {
                KeyEventArgs ee = new KeyEventArgs(Keyboard.PrimaryDevice, Keyboard.PrimaryDevice.ActiveSource, 0, Key.Escape);
                txtboxEdit_KeyDown(sender, ee);
            }
            txtboxEdit.IsReadOnly = false;
            rename_source = txtboxEdit.Text;
            txtboxEdit.Focus();
            string outname = "";
            string outext = "";
            PathHelper.GetFileNameWithoutExtension(txtboxEdit.Text, ref outname, ref outext, false);
            txtboxEdit.Text = outname;
            ExtName = outext;
            txtboxEdit.SelectAll();
        }

        /// <summary>
        /// Builds a character class from the platform's invalid file-name characters, escaped, and
        /// rejects a name containing any of them.
        /// </summary>
        bool IsValidFilename(string testName)
        {
            var r = new System.Text.RegularExpressions.Regex("[" + System.Text.RegularExpressions.Regex.Escape(new string(System.IO.Path.GetInvalidFileNameChars())) + "]");
            if (r.IsMatch(testName))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Acts only on Enter or Escape while editing. Escape, a blank name or an invalid name
        /// restores rename_source. A trimmed name equal to rename_source does nothing. Otherwise
        /// the rename request is sent for the active item's folder.
        /// </summary>
        private void txtboxEdit_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return && e.Key != Key.Escape)
            {
                return;
            }
            if (txtboxEdit.IsReadOnly)
            {
                return;
            }
            txtboxEdit.IsReadOnly = true;
            txtboxEdit.Background = Brushes.Transparent;
            Keyboard.ClearFocus();
            if (e.Key == Key.Escape || txtboxEdit.Text == "" || txtboxEdit.Text.Trim() == "" || !IsValidFilename(txtboxEdit.Text.Trim()))
            {
                txtboxEdit.Text = rename_source;
                return;
            }
            txtboxEdit.Text = txtboxEdit.Text.TrimEnd();
            if (rename_source == txtboxEdit.Text)
            {
                return;
            }
            // The new name is the edited stem followed by the saved extension.
            rename_det = string.Format("{0}{1}", txtboxEdit.Text, ExtName);
            if (null == serverInfoManager.instance.ActiveServer)
                return;
            var info = serverInfoManager.instance.ActiveServer.shallowCopy();
            mainWindowHelper.instance.showBusyIndicator();
            // newitem is a copy carrying the new path and a cache key recomputed from its new
            // name. It replaces the old database row only after the server confirms.
            var postObj = vm.ActiveItem.obj as PhotoItem;
            var newitem = postObj.shallowCopy();
            newitem.Path = vm.ActiveItem.Folder + "/" + rename_det;
            newitem.Cache = imageCacheHelper.getMD5(newitem.Name + newitem.Size);
            ZendafenAPI.rename(info, vm.ActiveItem.Folder + "/" + rename_source, vm.ActiveItem.Folder + "/" + rename_det, (jObj, fcheaders,wcHeaders) =>
            {
                mainWindowHelper.instance.hideBusyIndicator();
                int rtn = jObj.GetValue("rtn", -1);
                string status = jObj.GetValue("status", "");
                if (rtn == 0 && status == "ok")
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // On success the renamed item (the one the info panel shows) gets the new
                        // path on the UI thread. The database row for the old path is replaced by
                        // a copy under the new path.
                        postObj.Path = vm.ActiveItem.Folder + "/" + rename_det;
                        vm.UpdateItem();
                    }));
                    MemoryMgrDB.del_memory_db(info.uuid, "photo", vm.ActiveItem.Folder + "/" + rename_source);
                    var uplist = new ObservableCollection<PhotoItem>();
                    uplist.Add(newitem);
                    MemoryMgrDB.update_photo_list(info.uuid, uplist);
                }
                else
                {
                    // On failure the box goes back to the name it held before editing.
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        txtboxEdit.Text = rename_source;
                    }));
                }
            });
        }

        /// <summary>
        /// Toggles the info panel only when exactly one photo is selected.
        /// </summary>
        private void btnInfo_Click(object sender, RoutedEventArgs e)
        {
            if (total_select_dic.Count == 1)
            {
                if (false == vm.isShowInfo)
                {
                    vm.isShowInfo = true;
                }
                else
                {
                    vm.isShowInfo = false;
                }
                vm.RaisePropertyChanged("isShowInfo");
            }
        }

        private void OnMouseRightButtonDown(object sender, RoutedEventArgs e)
        {
            vm.RaisePropertyChanged("USBUploadEnable");
        }

        /// <summary>
        /// Class handler shared by every ListViewItem. It walks up the visual tree to the page
        /// holding the item and lets that page refresh USBUploadEnable. Items not inside this page
        /// type are ignored.
        /// </summary>
        private static void OnListViewItemRightButtonDown(object sender, RoutedEventArgs e)
        {
            DependencyObject node = sender as DependencyObject;
            while (node != null && !(node is memoryAlbumDetailPage))
            {
                node = VisualTreeHelper.GetParent(node);
            }
            memoryAlbumDetailPage page = node as memoryAlbumDetailPage;
            if (page != null)
            {
                page.OnMouseRightButtonDown(sender, e);
            }
        }

        /// <summary>
        /// These menu handlers forward to the commands bound on the page's buttons, each passing a
        /// vm command object as the parameter.
        /// </summary>
        private void delFromAPOL_Click(object sender, RoutedEventArgs e)
        {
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

        private void addAlbum_Click(object sender, RoutedEventArgs e)
        {
            btnAdd.Command.Execute(vm.cmdAdd);
        }


        /// <summary>
        /// Asks for an existing local folder, then queues one download per selected photo. The
        /// source is the photo's folder: "/home_x/pics/a.jpg" named "a.jpg" gives "/home_x/pics".
        /// Replace removes every occurrence of "/" plus the name, not only the last one. The
        /// selection and the flags on catelist are cleared afterwards.
        /// </summary>
        private void DownloadPrompt()
        {
            if (total_select_dic.Count == 0)
            {
                return;
            }
            var dialog = new CommonOpenFileDialog();
            dialog.IsFolderPicker = true;
            CommonFileDialogResult result = dialog.ShowDialog();
            if (CommonFileDialogResult.Ok == result)
            {
                var destination = dialog.FileName;
                if (destination == "") return;
                if (false == Directory.Exists(destination)) return;
                
                if (null == serverInfoManager.instance.ActiveServer)
                    return;

                var fccDownload = serverInfoManager.instance.ActiveServer.shallowCopy();

                foreach (string key in total_select_dic.Keys.ToList())
                {
                    string src_url = total_select_dic[key].Path.Replace("/" + total_select_dic[key].Name, "");
                    DownloaderGUIItem item = new DownloaderGUIItem(fccDownload.uuid, src_url, total_select_dic[key].Name, destination, false, total_select_dic[key].Size, "", TimeStamp.DateTime_UnixTimeStampUTC(DateTime.Now));
                    DownloadManager.Instance.addDownlodGUIItem(item);
                }
                ((mainPage2)pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.MAINPAGE)).showDownload(Visibility.Visible);
                total_select_dic.Clear();
                vm.selectCount = 0;

                foreach (var item in catelist)
                {
                    item.isSelect = false;
                }
            }
        }

        /// <summary>
        /// The button Tag is the operation's Path1, and i tracks its index for RemoveAt. The loop
        /// breaks right after removing, so the collection is never enumerated after it changes.
        /// </summary>
        private void btnDownloadCancel_Click(object sender, RoutedEventArgs e)
        {
            string path1 = (string)(sender as Button).Tag;
            int i = 0;
            if (null == MemoryObject.downloadlist) return;
            foreach (OPItem item in MemoryObject.downloadlist)
            {
                if (item.Path1 == path1)
                {
                    if (item.Type == "download_to_usb" || item.Type == "album_usb") return;   //can not be canceled once download to usb begins
                    if (item.request != null) item.request.cancel();
                    lock (MemoryObject.downloadlist)
                    {
                        MemoryObject.downloadlist.RemoveAt(i);
                    }
                    if (null == serverInfoManager.instance.ActiveServer)
                        return;
                    MemoryMgrDB.del_op_list(serverInfoManager.instance.ActiveServer.uuid, item.Path1, item.Path2, item.Local, "download");
                    vm.RaisePropertyChanged("downloadlist");
                    break;
                }
                i++;
            }
        }

        public string ExtName = "";

        string rename_source = "";
        string rename_det = "";

        #endregion

        #endregion

        #region tool func

        /// <summary>
        /// Runs on a timer thread, so all UI work goes through the Dispatcher. A ctrl-click toggles
        /// one photo, a shift-click selects the range from the anchor, and a plain click selects
        /// only the clicked photo. Afterwards vm gets the permission state, the count and, for
        /// exactly one selected photo, the active item for the info panel.
        /// </summary>
        private void mouseWaitTimer_Tick(object sender)
        {
            if (null != mouseClickTimer)
            {
                mouseClickTimer.Dispose();
                mouseClickTimer = null;
            }
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Clicking a photo ends any open rename by the same synthetic Escape that
                // btnEdit_Click uses.
                if (!txtboxEdit.IsReadOnly)
                {
                    KeyEventArgs ee = new KeyEventArgs(Keyboard.PrimaryDevice, Keyboard.PrimaryDevice.ActiveSource, 0, Key.Escape);
                    txtboxEdit_KeyDown(sender, ee);
                }
                PhotoItem item = (PhotoItem)(sender as Button).Tag;
                // A month header row is no photo and is never selected.
                if (item.Path == "") return;
                var isCtrlDown = (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl));
                var isShiftDown = (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift));

                if (null == vm.photolist) return;

                if (isCtrlDown)
                {
                    if (item.isSelect)
                    {
                        item.isSelect = false;
                        total_select_dic.Remove(item.Path);
                    }
                    else
                    {
                        item.isSelect = true;
                        total_select_dic.Add(item.Path, item);
                    }
                    item.RaisePropertyChanged("isSelect");
                    // The toggled photo becomes the anchor for the next shift-click.
                    select_shift_index = vm.photolist.IndexOf(item);
                }
                else if (isShiftDown)
                {
                    deselectAll();

                    int select_index = vm.photolist.IndexOf(item);
                    lock (vm.photolist)
                    {
                        // With the anchor at 2 and the click at 6, indexes 2 to 6 are selected and
                        // header rows are skipped. The anchor is not moved, so the next
                        // shift-click ranges from the same point.
                        for (var idx = Math.Min(select_shift_index, select_index); idx <= Math.Max(select_shift_index, select_index); idx++)
                        {
                            PhotoItem temp_item = vm.photolist[idx];
                            if (temp_item.Path == "") continue;
                            temp_item.isSelect = true;
                            total_select_dic.Add(temp_item.Path, temp_item);
                            temp_item.RaisePropertyChanged("isSelect");
                        }

                    }//lock

                }
                else
                {
                    deselectAll();

                    // Clicking again the single photo already shown in the info panel leaves it
                    // deselected after deselectAll, which toggles it off.
                    if (vm.ActiveItem == null || vm.ActiveItem.Path != item.Path)
                    {
                        if (item.isSelect == false)
                        {
                            item.isSelect = true;
                            total_select_dic.Add(item.Path, item);
                            item.RaisePropertyChanged("isSelect");
                        }
                    }
                    select_shift_index = vm.photolist.IndexOf(item);
                }
                // Edit actions stay enabled only if every selected photo has FilePermission. An
                // empty selection leaves them enabled.
                bool isPermissionEnable = true;
                foreach (var pitem in total_select_dic.Values.ToList<PhotoItem>())
                {
                    if (!pitem.FilePermission) isPermissionEnable = false;
                }
                if (isPermissionEnable)
                {
                    vm.permissionEnable = true;
                }
                else
                {
                    vm.permissionEnable = false;
                }
                vm.selectCount = total_select_dic.Count;
                vm.updateGUIStatus(total_select_dic.Count);
                if (1 == total_select_dic.Count)
                {
                    // With exactly one entry, Last returns that entry.
                    var sel_item = total_select_dic.Values.Last<PhotoItem>();
                    vm.ActiveItem = new FileInfoItem(sel_item.Path, sel_item.Size, sel_item.Exif,
                        (sel_item.Comment > 0 ? true : false), false, sel_item.DuplicatedNum, sel_item.Favorite, sel_item);
                    vm.RaisePropertyChanged("ActiveItem");
                }
                else
                {
                    vm.ActiveItem = null;
                    if (true == vm.isShowInfo)
                    {
                        vm.isShowInfo = false;
                        vm.RaisePropertyChanged("isShowInfo");
                    }
                }

            }));
        }

        /// <summary>
        /// If the first selected item is still in vm.photolist, flags are cleared through the
        /// dictionary. Otherwise the dictionary holds items from a replaced list, so the flags on
        /// the current list are cleared instead. Either way the dictionary is emptied.
        /// </summary>
        private void deselectAll()
        {
            if (total_select_dic.Count <= 0) return;
            var firstitem = total_select_dic.Values.First();
            if (firstitem != null && vm.photolist.Contains(firstitem))
            {
                lock (total_select_dic)
                {
                    foreach (KeyValuePair<string, PhotoItem> entry in total_select_dic)
                    {
                        PhotoItem val = entry.Value;
                        val.isSelect = false;
                        val.RaisePropertyChanged("isSelect");
                    }
                }
            }
            else
            {
                lock (vm.photolist)
                {
                    foreach (PhotoItem tmp in vm.photolist)
                    {
                        if (tmp.isSelect)
                        {
                            tmp.isSelect = false;
                            tmp.RaisePropertyChanged("isSelect");
                        }
                    }
                }
            }
            total_select_dic.Clear();
        }
        #endregion


        #region listbox sort function

        /// <summary>
        /// Marks as the cover the item whose path equals the album's cover path and hides the mark
        /// on all others. It returns a new collection holding the same items.
        /// </summary>
        public ObservableCollection<PhotoItem> show_cover_img(ObservableCollection<PhotoItem> list)
        {
            if (null == list) return null;
            ObservableCollection<PhotoItem> temp = new ObservableCollection<PhotoItem>();
            lock (list)
            {
                for (var i = 0; i < list.Count; i++)
                {
                    if (list[i].Path == vm.ActiveAlbumItem.Path)
                    {
                        list[i].coverVis = Visibility.Visible;
                    }
                    else
                    {
                        list[i].coverVis = Visibility.Hidden;
                    }
                    temp.Add(list[i]);
                }
            }
            return temp;
        }

        /// <summary>
        /// Sorts by Exif in milliseconds, newest first, and inserts a header item with DateTitle
        /// "yyyy.MM" whenever the month changes, giving header, that month's photos, the next
        /// header, and so on. Existing header rows are dropped, so rerunning rebuilds them. An Exif
        /// of 0 falls in the epoch month and sorts last.
        /// </summary>
        public ObservableCollection<PhotoItem> get_timeline_list(ObservableCollection<PhotoItem> list)
        {
            if (null == list) return null;
            string cur_date = "";
            ObservableCollection<PhotoItem> newlist = new ObservableCollection<PhotoItem>();
            lock (list)
            {
                try
                {
                    foreach (PhotoItem item in list.OrderByDescending((PhotoItem f) => { return f.Exif; }).ToList())
                    {
                        if (item.DateTitle != "") continue;
                        try
                        {
                            DateTime DT = TimeStamp.UnixTimeStampUTCMS_DataTime(item.Exif.ToString());
                            string date = DT.ToString("yyyy.MM");

                            if (date != cur_date)
                            {
                                PhotoItem titem = new PhotoItem();
                                titem.DateTitle = date;
                                newlist.Add(titem);
                                cur_date = date;
                            }
                        }
                        catch
                        {
                        }
                        newlist.Add(item);
                    }
                }
                catch
                {
                    // Any failure during sorting returns the input list unchanged.
                    return list;
                }
            }
            return newlist;
        }

        /// <summary>
        /// Merges neighbouring items with equal Size, Exif and Name into one shared dupList. Only
        /// neighbours are compared, so copies merge only when they are adjacent in the incoming
        /// order. For A, B and C where A and B match, the result is B and C: B carries the dupList
        /// [A, B] and a DuplicatedNum of 1. An empty list gives null, and a single item returns the
        /// input list.
        /// </summary>
        ObservableCollection<PhotoItem> get_duplicated_list(ObservableCollection<PhotoItem> list)
        {
            if (null == list) return null;
            if (1 > list.Count)
            {
                return null;
            }
            else if (1 == list.Count)
            {
                return list;
            }
            else
            {
                lock (list)
                {
                    ObservableCollection<PhotoItem> newlist = new ObservableCollection<PhotoItem>();
                    for (var i = 0; i < list.Count; i++)
                    {
                        if (list[i].dupList == null)
                        {
                            list[i].dupList = new List<CategoryItem>();
                        }
                        if (list[i].dupList.Count == 0)
                        {
                            if (list[i].IsVideo)
                                list[i].dupList.Add(SyvoTra.Model.baseModel.VideoItem.getVideoItem(list[i]));
                            else
                                list[i].dupList.Add(list[i]);
                        }
                        // DuplicatedNum is the number of other copies, so an item alone in its
                        // dupList has 0.
                        list[i].DuplicatedNum = list[i].dupList.Count - 1;
                        if (i == 0)
                            continue;
                        if (list[i - 1].IsImage == list[i].IsImage || list[i - 1].IsVideo == list[i].IsVideo)
                        {
                            if ((list[i - 1].Size == list[i].Size) && (list[i - 1].Exif == list[i].Exif) && (list[i - 1].Name == list[i].Name))
                            {
                                if (list[i - 1].IsVideo)
                                    list[i - 1].dupList.Add(SyvoTra.Model.baseModel.VideoItem.getVideoItem(list[i]));
                                else
                                    list[i - 1].dupList.Add(list[i]);
                                // The later item takes over the shared list. It is the last item
                                // of a run that goes into newlist, when the next item differs or
                                // the list ends.
                                list[i].dupList = list[i - 1].dupList;
                                list[i].DuplicatedNum = list[i].dupList.Count - 1;
                            }
                            else
                            {
                                newlist.Add(list[i - 1]);
                            }
                        }
                        else
                        {
                            newlist.Add(list[i - 1]);
                        }
                        // The final item is never a previous item for a later comparison, so it is
                        // added here.
                        if (i == list.Count - 1)
                        {
                            newlist.Add(list[i]);
                        }
                    }
                    return newlist;
                }
            }
        }
        #endregion

        #region set album cover
        /// <summary>
        /// Sends the Fid of the first selected photo as the new cover. On rtn 0, every item in
        /// catelist_t loses its cover mark, the selected photo gains it, and the album's cover path
        /// and ImagePath binding are updated. A reply without "rtn" defaults to 1 and changes
        /// nothing.
        /// </summary>
        public void changeAlbumCover(object sender, RoutedEventArgs e)
        {
            #region save by event
            if (null == vm)
            {
                return;
            }
            #endregion 
            if (total_select_dic.Count == 0)
            {
                return;
            }
            #region save by event
            var fcInfo = serverInfoManager.instance.ActiveServer.shallowCopy();
            string key = total_select_dic.Keys.ToList()[0];
            ZendafenAPI.editAlbumCover(fcInfo, vm.ActiveAlbumItem.Aid, total_select_dic[key].Fid, (jObj, headers, wcHeaders) =>
           {
               if (jObj == null) return;
               int ret = jObj.GetValue("rtn", 1);
               if (ret == 0)
               {
                   lock (catelist_t)
                   {
                       for (var i = 0; i < catelist_t.Count; i++)
                       {
                           catelist_t[i].coverVis = Visibility.Hidden;
                           if (total_select_dic[key].Path == catelist_t[i].Path)
                           {
                               total_select_dic[key].coverVis = Visibility.Visible;
                           }
                       }
                   }
                   vm.ActiveAlbumItem.Path = total_select_dic[key].Path;
                   vm.ActiveAlbumItem.RaisePropertyChanged("ImagePath");
               }

           });
            #endregion

        }
        #endregion

        #region init scrollview offset
        /// <summary>
        /// isInitScrollviewer makes sure ScrollChanged is subscribed only once. vOffset is the last
        /// vertical offset seen. isEnterViewer is set from outside and read by Page_Loaded.
        /// </summary>
        bool isInitScrollviewer = false;
        double vOffset = 0;
        public bool isEnterViewer = false;

        /// <summary>
        /// Finds the ScrollViewer inside the ListView template, the Decorator's child, and scrolls
        /// it to vOffset. The handler is attached on the first success only. Before the template is
        /// applied, GetChild throws, the exception is swallowed, and callers retry at ContextIdle.
        /// </summary>
        private void initScrollView()
        {
            try
            {
                Decorator decorator = VisualTreeHelper.GetChild(lv_photo, 0) as Decorator;
                if (null != decorator)
                {
                    ScrollViewer scrollViewer = decorator.Child as ScrollViewer;
                    if (null != scrollViewer)
                    {
                        scrollViewer.ScrollToVerticalOffset(vOffset);
                        if (isInitScrollviewer)
                        {
                            return;
                        }
                        scrollViewer.ScrollChanged += ScrollViewer_ScrollChanged;
                        isInitScrollviewer = true;
                    }
                }
            }
            catch
            {

            }
        }
        /// <summary>
        /// Keeps vOffset current so that a list replacement can restore the position.
        /// </summary>
        private void ScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            vOffset = e.VerticalOffset;
        }
        #endregion

    }
}
