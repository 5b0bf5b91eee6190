/*
 * Lets the user pick videos from the active server and add them, together with any photos picked
 * on a linked photo page, to an existing or new memory album. On construction the page first shows
 * the video list cached in a local database. It then starts a worker thread that requests video
 * metadata from the server in pages of query_size entries. CBcat receives each page, stores it in
 * the database and the shared thumbnail dictionary, and requests the next page until a short page
 * arrives, then publishes the month-grouped list built by get_timeline_list on the UI thread.
 * Clicks toggle entries in total_select_dic, and AddVideoToAlbum sends the collected fids to the
 * album API, whose callbacks show a message and navigate away.
 */
using SyvoTra.Module.Dialog;
using SyvoTra.Helpers;
using SyvoTra.Module.httpAPI;
using SyvoTra.Module.MemoryMgr;
using SyvoTra.Model;
using SyvoTra.Model.baseModel;
using SyvoTra.ViewModel;

using CommonClass;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;


namespace SyvoTra.View.functionPage
{
    /// <summary>
    /// memoryalbumselectvideopage.xaml 的交互逻辑
    /// </summary>
    public partial class memoryAlbumSelectVideoPage : Page, INotifyPropertyChanged
    {
        /// <summary>
        /// Raised for total_select_num_str after each selection toggle and on load, so the count
        /// text also picks up changes made on the photo page.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        public void RaisePropertyChanged(String propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Set by initialize; the constructors call initialize only while this is false, so the
        /// view model handlers are subscribed once.
        /// </summary>
        private bool bInit = false;
        private Dialog dialog;

        /// <summary>
        /// Entries per metadata request, and also the end-of-paging test: a response listing fewer
        /// entries than this is taken as the last page.
        /// </summary>
        private int query_size = 1000;
        public System.Threading.Thread video_worker;
        /// <summary>
        /// Taken from total_count of each response, or -1 when that key is missing.
        /// </summary>
        private int total_video_number = 0;
        /// <summary>
        /// Zero-based offset of the next page. A request asks for entries current+1 through
        /// current+query_size, so 0 requests 1..1000 and 1000 requests 1001..2000.
        /// </summary>
        private int current_video_idx = 0;
        /// <summary>
        /// Whole seconds since the Unix epoch at the start of a refresh; it is stamped onto every
        /// VideoItem built in that refresh and passed to del_video_list after the last page.
        /// </summary>
        private int update_key = 0;

        /// <summary>
        /// catelist is the list handed to the view model, first from the database and later from
        /// the server; catelist_t is the worker's accumulating list and is locked wherever it is
        /// read or written.
        /// </summary>
        private ObservableCollection<VideoItem> catelist;
        private ObservableCollection<VideoItem> catelist_t;
        private memoryAlbumSelectVideoPageViewModel vm;
        /// <summary>
        /// Videos selected on this page only; messages add the photo page's own count to it.
        /// </summary>
        public int total_select_num = 0;
        /// <summary>
        /// Selected items keyed by Path. It is not cleared on reload, so update_isselect can
        /// re-mark freshly fetched items that share a path.
        /// </summary>
        private Dictionary<string, VideoItem> total_select_dic;

        /// <summary>
        /// Server object taken at the start of each refresh and used for every paged request and
        /// callback of that refresh.
        /// </summary>
        private CommonClass.FCInfo fcc = null;

        /// <summary>
        /// True while the page is unloaded; CBcat stops requesting further pages once it is set.
        /// </summary>
        private bool page_exit = false;

        /// <summary>
        /// Companion photo selection page, passed in or created by navPhotos; its count and fids
        /// are merged with this page's.
        /// </summary>
        private memoryAlbumSelectPage photoPage;
        public Page previousPage;
        /// <summary>
        /// When this is true and previousPage is set, finishing or cancelling goes back two history
        /// entries instead of opening the album page.
        /// </summary>
        public bool toPreviousPageAfterFinished = false;
        /// <summary>
        /// Holds the active server id as of construction and of each reload.
        /// </summary>
        private string old_uuid = "";

        /// <summary>
        /// InitializeComponent must run first because initialize reads the DataContext from XAML,
        /// and update_ui_by_db writes vm.videolist and the panels' visibility. The shared
        /// select_fids value is cleared before the worker thread starts fetching.
        /// </summary>
        public memoryAlbumSelectVideoPage(bool toPrev = false, Page prePage = null)
        {
            InitializeComponent();
            if (!bInit)
            {
                initialize();
            }
            this.dialog = new Dialog();

            MemoryObject.initObj();
            update_ui_by_db();

            total_select_dic = new Dictionary<string, VideoItem>();
            old_uuid = serverInfoManager.instance.activeUID;

            toPreviousPageAfterFinished = toPrev;
            previousPage = prePage;
            SyvoTra.Model.baseModel.MemoryObject.select_fids = "";
            if (video_worker == null)
            {
                update_list_by_thread();
            }
        }

        /// <summary>
        /// Same sequence as the other constructor, but links an existing photo page so that counts
        /// and fids from both pages are combined.
        /// </summary>
        public memoryAlbumSelectVideoPage(memoryAlbumSelectPage pPage, bool toPrev = false, Page prePage = null)
        {
            InitializeComponent();
            if (!bInit)
            {
                initialize();
            }
            this.dialog = new Dialog();

            MemoryObject.initObj();
            update_ui_by_db();

            total_select_dic = new Dictionary<string, VideoItem>();
            old_uuid = serverInfoManager.instance.activeUID;

            SyvoTra.Model.baseModel.MemoryObject.select_fids = "";
            photoPage = pPage;
            toPreviousPageAfterFinished = toPrev;
            previousPage = prePage;

            if (video_worker == null)
            {
                update_list_by_thread();
            }
        }

        /// <summary>
        /// Subscribes the view model's photo-switch, add and cancel events to this page's handlers;
        /// when there is no DataContext, vm stays null.
        /// </summary>
        private void initialize()
        {
            if (this.DataContext != null)
            {
                // Cast the DataContext to be the DataContext 
                // that was specified in the XAML.
                vm = (memoryAlbumSelectVideoPageViewModel)this.DataContext;

                if (vm != null)
                {
                    vm.navPhotoEventHandler += navPhotos;
                    vm.navAddEventHandler += AddVideoToAlbum;
                    vm.navCancelEventHandler += navCancel;
                }
            }
            bInit = true;
        }

        /// <summary>
        /// Runs on video_worker. With no active server it returns without a request, leaving
        /// catelist_t empty and the database list on screen.
        /// </summary>
        private void update_photolist()
        {
            this.update_key = (int)(DateTime.Now.ToUniversalTime().Subtract(new DateTime(1970, 1, 1))).TotalSeconds;
            if (serverInfoManager.instance.ActiveServer == null)
                return;

            fcc = serverInfoManager.instance.ActiveServer.shallowCopy();

            // Requests the first page; CBcat then chains every following request itself.
            ZendafenAPI.getCategoryMetadata(fcc, "videos", current_video_idx + 1, current_video_idx + query_size, CBcat);


        }

        /// <summary>
        /// Called once per page. A null response or a nonzero rtn shows a dialog and ends paging
        /// for this refresh.
        /// </summary>
        public void CBcat(JObject jsonObj, System.Net.Http.Headers.HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
        {
            if (jsonObj == null)
            {
                dialog.jsonNull();
                return;
            }
            Int32 rtn = jsonObj.GetValue<Int32>("rtn", -1);
            if (rtn != 0)
            {
                // error message
                dialog.Msg(Properties.Resources.errorcodemsg1003, Properties.Resources.login_tryagainlater);
                return;
            }



            total_video_number = jsonObj.GetValue<Int32>("total_count", -1);
            JToken jarr = jsonObj.GetValue("list");
            if (jarr == null)
            {
                return;
            }
            // Counts every entry in the response, including skipped ones, so the end-of-paging
            // test depends on the raw page size rather than on how many items were valid.
            int finish_count = 0;
            ObservableCollection<VideoItem> eclist = new ObservableCollection<VideoItem>();
            foreach (JToken jc in jarr)
            {
                finish_count++;

                // Entries without a path, or that VideoItem.getVideoItem cannot turn into an item,
                // are skipped.
                String path = jc.GetValue<String>("path", "");
                if (path == null || path == "")
                {
                    continue;
                }
                VideoItem vi = VideoItem.getVideoItem(jc, update_key, fcc.uuid, (fcc.modelID == 2));
                if (vi == null)
                {
                    continue;
                }
                eclist.Add(vi);
                // Locked because the dispatched UI code below also locks catelist_t while copying
                // it.
                lock (catelist_t)
                {
                    catelist_t.Add(vi);
                }
            }

            if (fcc == null)
                return;


            // Saves only this page's valid items to the database under the server's uuid.
            MemoryMgrDB.update_video_list(fcc.uuid, eclist);

            // Adds new items to the shared thumbnail dictionary by path; the ContainsKey check
            // keeps a repeated path from throwing on Add.
            lock (MemoryObject.memory_video_thumb_dic)
            {
                foreach (VideoItem v in eclist)
                {
                    if (v.Path != null && v.Path != "" && !MemoryObject.memory_video_thumb_dic.ContainsKey(v.Path))
                    {
                        MemoryObject.memory_video_thumb_dic.Add(v.Path, v);
                    }
                }
            }

            // A null catelist means nothing was shown from the database, so the list gathered so
            // far is published at once instead of after the last page. Because catelist is only
            // assigned inside the dispatched code, several early pages may each publish before it
            // is set.
            bool bLocalData = false;
            if (catelist == null)
            {
                bLocalData = true;

                update_isselect(catelist_t);
                if (catelist_t != null)
                {
                    lock (catelist_t)
                    {
                        // Newest first by Exif, then regrouped under month headers; earlier header
                        // rows are dropped and rebuilt by get_timeline_list.
                        catelist_t = new ObservableCollection<VideoItem>(catelist_t.OrderByDescending(f => { return f.Exif; }));
                    }
                }
                catelist_t = get_timeline_list(catelist_t);
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    if (catelist_t == null || catelist_t.Count == 0)
                    {
                        vm.videolist = null;
                        stp_no_video.Visibility = Visibility.Visible;
                        lv_video.Visibility = Visibility.Collapsed;
                        return;
                    }
                    stp_no_video.Visibility = Visibility.Collapsed;
                    lv_video.Visibility = Visibility.Visible;
                    lock (catelist_t)
                    {
                        // The view model gets a copy, so later pages added to catelist_t do not
                        // change the bound collection.
                        catelist = new ObservableCollection<VideoItem>(catelist_t);
                    }
                    vm.videolist = catelist;
                    vm.RaisePropertyChanged("videolist");
                }));
            }
            if (fcc == null)
                return;

            if (page_exit)
                return;
            // Example: with 2300 videos, the pages return 1000, 1000 and 300 entries; the third
            // count is below query_size, so the else branch runs.
            current_video_idx += query_size;

            if (query_size <= finish_count)
            {
                ZendafenAPI.getCategoryMetadata(fcc, "videos", current_video_idx + 1, current_video_idx + query_size, CBcat);
            }
            else
            {
                // After the last page, hands this refresh's update_key to the database together
                // with the server uuid.
                MemoryMgrDB.del_video_list(fcc.uuid, update_key);

                // Returns when this call already published the list through the branch above.
                if (bLocalData)
                    return;

                update_isselect(catelist_t);
                if (catelist_t != null)
                {
                    lock (catelist_t)
                    {
                        catelist_t = new ObservableCollection<VideoItem>(catelist_t.OrderByDescending(f => { return f.Exif; }));
                    }
                }
                catelist_t = get_timeline_list(catelist_t);

                Dispatcher.BeginInvoke((Action)(() =>
                {
                    if (catelist_t == null || catelist_t.Count == 0)
                    {
                        vm.videolist = null;
                        stp_no_video.Visibility = Visibility.Visible;
                        lv_video.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        stp_no_video.Visibility = Visibility.Collapsed;
                        lv_video.Visibility = Visibility.Visible;
                        lock (catelist_t)
                        {
                            catelist = new ObservableCollection<VideoItem>(catelist_t);
                        }
                        vm.videolist = catelist;
                    }
                    // In this branch the change notification is raised for both the empty and the
                    // filled case.
                    vm.RaisePropertyChanged("videolist");
                }));
            }
        }

        /// <summary>
        /// Clears every isSelect and then sets it again for items whose path is in
        /// total_select_dic, so a selection survives a list rebuild.
        /// </summary>
        private void update_isselect(ObservableCollection<VideoItem> itemlist)
        {
            if (itemlist == null)
            {
                return;
            }
            lock (itemlist)
            {
                foreach (VideoItem pi in itemlist)
                {
                    if (pi.isSelect == true) pi.isSelect = false;
                    if (total_select_dic.ContainsKey(pi.Path))
                    {
                        pi.isSelect = true;
                    }
                }
            }
        }

        /// <summary>
        /// Returns when there is no active server. Otherwise it clears the shared thumbnail caches,
        /// shows the database list for the current server, aborts a running worker and starts a
        /// fresh paged fetch; the selection dictionary is kept.
        /// </summary>
        public void reloadPage()
        {
            if (serverInfoManager.instance.ActiveServer == null)
                return;

            old_uuid = serverInfoManager.instance.activeUID;
            vm.RaisePropertyChanged("visAlbum");

            MemoryObject.initObj();
            // All three collections are cleared under the view dictionary's lock.
            lock (MemoryObject.memory_video_thumb_view_dic)
            {
                MemoryObject.memory_video_thumb_view_dic.Clear();
                MemoryObject.memory_video_thumb_view_stack.Clear();
                MemoryObject.memory_video_thumb_dic.Clear();
            }

            update_ui_by_db();

            if (video_worker != null)
            {
                video_worker.Abort();
            }
            update_list_by_thread();
        }

        private void update_list_by_thread()
        {
            // The box's list replaces the cached one (update_photolist, paged in CBcat).
            catelist_t = new ObservableCollection<VideoItem>();
            // Paging restarts from the first entry with an empty accumulating list.
            current_video_idx = 0;
            video_worker = new System.Threading.Thread(update_photolist);
            video_worker.Start();
        }

        /// <summary>
        /// Shows the cached list for the active server. get_timeline_list returns null for a null
        /// list, which shows the no-video panel; an empty list still shows the list view.
        /// </summary>
        private void update_ui_by_db()
        {
            if (serverInfoManager.instance.ActiveServer == null)
                return;

            catelist = MemoryMgrDB.get_video_list(serverInfoManager.instance.ActiveServer.uuid);
            catelist = get_timeline_list(catelist);

            if (catelist != null)
            {
                stp_no_video.Visibility = Visibility.Collapsed;
                lv_video.Visibility = Visibility.Visible;
                vm.videolist = catelist;
            }
            else
            {
                stp_no_video.Visibility = Visibility.Visible;
                lv_video.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// One-shot handler: once the photo page has been navigated to, it removes the newest back
        /// entry and unsubscribes, so going back from the photo page skips this page.
        /// </summary>
        private void NavServiceOnNavigated(object sender, NavigationEventArgs args)
        {
            if (NavigationService != null)
            {
                NavigationService.RemoveBackEntry();
                NavigationService.Navigated -= NavServiceOnNavigated;
            }
        }


        /// <summary>
        /// Runs through the dispatcher because the view model may raise the event from another
        /// thread.
        /// </summary>
        private void navPhotos()
        {
            Dispatcher.BeginInvoke((Action)(() =>
            {
                // An existing photo page is reused, so its selection is kept across switches.
                // A photo page made here gets this page's return target and counts its videos.
                if (photoPage == null)
                {
                    photoPage = new memoryAlbumSelectPage(toPreviousPageAfterFinished, previousPage);
                    photoPage.videoPage = this;
                }
                NavigationService.Navigated += NavServiceOnNavigated;
                NavigationService.Navigate(photoPage);
            }));

        }

        /// <summary>
        /// Combines both pages' counts; exactly 1 uses the singular text, and every other value,
        /// including 0, goes through the plural format.
        /// </summary>
        public string total_select_num_str
        {
            get
            {
                int num = photoPage == null ? total_select_num : total_select_num + photoPage.total_select_num;
                if (1 == num)
                {
                    return Properties.Resources.files_select1item;
                }
                else
                {

                    return String.Format(Properties.Resources.files_select2items, num.ToString());
                }
            }
        }
        /// <summary>
        /// Every fid ends with a comma, so a length above 1 means at least one fid; for example
        /// "12,34," is trimmed to "12,34". A set album id adds the fids to that album; otherwise a
        /// new album is created under select_album_name. The busy indicator is shown only after a
        /// request has been sent.
        /// </summary>
        private void AddVideoToAlbum()
        {
            string fids = getSelectedFids();
            if (photoPage != null)
            {
                fids += photoPage.getSelectedFids();
            }
            if (fids.Length > 1)
            {
                fids = fids.Substring(0, fids.Length - 1);
                if (serverInfoManager.instance.ActiveServer == null)
                    return;
                if (MemoryObject.select_album_id != "")
                {
                    ZendafenAPI.modifyAlbum(serverInfoManager.instance.ActiveServer, MemoryObject.select_album_id, "add", fids, CBeditA);
                }
                else
                {
                    ZendafenAPI.addAlbum(serverInfoManager.instance.ActiveServer, "", fids, "9", MemoryObject.select_album_name, CBalbum);
                }
                mainWindowHelper.instance.showBusyIndicator();
            }
            else
            {
                dialog.Msg(Properties.Resources.files_noitemselected, "");
            }
        }

        /// <summary>
        /// Iterates over a snapshot of the keys and skips unselected items and items with an empty
        /// Fid; the result keeps its trailing comma for the caller to concatenate and trim.
        /// </summary>
        public string getSelectedFids()
        {
            string fids = "";
            foreach (string key in total_select_dic.Keys.ToList<String>())
            {
                if (total_select_dic[key].isSelect && "" != total_select_dic[key].Fid)
                {
                    fids += total_select_dic[key].Fid + ",";
                }
            }
            return fids;
        }

        /// <summary>
        /// Result of creating an album. The title and text depend on whether an album name was
        /// given, and the count includes the photo page's selection.
        /// </summary>
        public void CBalbum(JObject jsonObj, System.Net.Http.Headers.HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
        {
            if (jsonObj == null)
            {
                dialog.jsonNull();
                return;
            }
            Int32 rtn = jsonObj.GetValue<Int32>("rtn", -1);
            if (rtn != 0)
            {
                // error message
                dialog.Msg(Properties.Resources.mem_newalbum_fail, Properties.Resources.login_tryagainlater);
                return;
            }
            string title = MemoryObject.select_album_name == null || "" == MemoryObject.select_album_name ? Properties.Resources.mem_addtoalbum : Properties.Resources.mem_addto_done;
            int num = photoPage == null ? total_select_num : total_select_num + photoPage.total_select_num;
            string msg = MemoryObject.select_album_name == null || "" == MemoryObject.select_album_name ? Properties.Resources.mem_addto_done : String.Format(Properties.Resources.mem_addselecteditemstoalbum, num.ToString(), MemoryObject.select_album_name);

            dialog.Msg(title, msg, false, null);

            // The two GoBack calls run inside try/catch after a single CanGoBack check; any
            // exception they raise is ignored.
            if (toPreviousPageAfterFinished && previousPage != null)
            {
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    if (NavigationService.CanGoBack)
                    {
                        try
                        {
                            NavigationService.GoBack();
                            NavigationService.GoBack();
                        }
                        catch
                        {
                        }
                    }
                }));
            }
            else
            {
                // Otherwise it opens the shared album page from pageManager and reloads it so the
                // change is shown.
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    Page page = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.MEMORIESALBUM);
                    NavigationService.Navigate(page);
                    ((memoryAlbumPage)page).reloadPage();
                }));
            }

        }
        /// <summary>
        /// Result of adding to an existing album; apart from its failure text, it follows the same
        /// message and navigation steps as CBalbum.
        /// </summary>
        public void CBeditA(JObject jsonObj, System.Net.Http.Headers.HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
        {
            if (jsonObj == null)
            {
                dialog.jsonNull();
                return;
            }
            Int32 rtn = jsonObj.GetValue<Int32>("rtn", -1);
            if (rtn != 0)
            {
                // error message
                dialog.Msg(Properties.Resources.mem_addto_fail, Properties.Resources.login_tryagainlater);
                return;
            }

            string title = MemoryObject.select_album_name == null || "" == MemoryObject.select_album_name ? Properties.Resources.mem_addtoalbum : Properties.Resources.mem_addto_done;
            int num = photoPage == null ? total_select_num : total_select_num + photoPage.total_select_num;
            string msg = MemoryObject.select_album_name == null || "" == MemoryObject.select_album_name ? Properties.Resources.mem_addto_done : String.Format(Properties.Resources.mem_addselecteditemstoalbum, num.ToString(), MemoryObject.select_album_name);
            dialog.Msg(title, msg, false, null);

            if (toPreviousPageAfterFinished && previousPage != null)
            {
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    if (NavigationService.CanGoBack)
                    {
                        try
                        {
                            NavigationService.GoBack();
                            NavigationService.GoBack();
                        }
                        catch
                        {
                        }
                    }
                }));
            }
            else
            {
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    Page page = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.MEMORIESALBUM);
                    NavigationService.Navigate(page);
                    ((memoryAlbumPage)page).reloadPage();
                }));
            }
        }
        /// <summary>
        /// Re-enables paging after a return to this page and refreshes the count, which may have
        /// changed on the photo page.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            page_exit = false;
            RaisePropertyChanged("total_select_num_str");
            
        }

        /// <summary>
        /// CBcat checks this only after storing a page, so a page already in flight is still saved,
        /// but no further page is requested.
        /// </summary>
        private void Page_UnLoaded(object sender, RoutedEventArgs e)
        {
            page_exit = true;
        }

        /// <summary>
        /// Sends no request; it uses the same two-way navigation as the callbacks, but calls GoBack
        /// directly rather than through the dispatcher.
        /// </summary>
        private void navCancel()
        {
            if (toPreviousPageAfterFinished && previousPage != null)
            {
                if (NavigationService.CanGoBack)
                {
                    try
                    {
                        NavigationService.GoBack();
                        NavigationService.GoBack();
                    }
                    catch
                    {
                    }
                }
            }
            else
            {
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    Page page = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.MEMORIESALBUM);
                    NavigationService.Navigate(page);
                    ((memoryAlbumPage)page).reloadPage();
                }));
            }
        }

        /// <summary>
        /// Month header rows have a non-empty DateTitle; they consume the click without toggling.
        /// Otherwise it toggles isSelect and keeps the count, the dictionary and the view model's
        /// copy of the count in step.
        /// </summary>
        private void ListViewItem_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ListViewItem lvi = sender as ListViewItem;
            VideoItem vi = lvi.Content as VideoItem;
            if ("" != vi.DateTitle)
            {
                e.Handled = true;
                return;
            }
            if (vi.isSelect == true)
            {
                vi.isSelect = false;
                total_select_num--;
                total_select_dic.Remove(vi.Path);
            }
            else
            {
                vi.isSelect = true;
                total_select_num++;
                total_select_dic.Add(vi.Path, vi);
            }
            RaisePropertyChanged("total_select_num_str");

            vm._total_select_num = total_select_num;
            vm.RaisePropertyChanged("total_select_num");
        }

        private void btnZoom_Click(object sender, RoutedEventArgs e)
        {
            popupZoom.IsOpen = true;
        }

        /// <summary>
        /// Sorts newest first by Exif and inserts a header VideoItem whenever the "yyyy.MM" text
        /// changes. For example, two items from one month and one from an earlier month give
        /// header, item, item, header, item. Existing header rows are skipped, so a list that is
        /// already grouped is regrouped without duplicates.
        /// </summary>
        public ObservableCollection<VideoItem> get_timeline_list(ObservableCollection<VideoItem> list)
        {
            if (list == null)
                return null;
            String timeline = "";
            ObservableCollection<VideoItem> slist = new ObservableCollection<VideoItem>();
            lock (list)
            {
                try
                {
                    foreach (VideoItem pi in list.OrderByDescending(f => { return f.Exif; }).ToList())
                    {
                        if (pi.DateTitle != "")
                            continue;

                        try
                        {
                            // If the conversion or formatting throws, the item is still added,
                            // with no header of its own, under the previous header.
                            DateTime dt = TimeStamp.UnixTimeStampUTCMS_DataTime(pi.Exif.ToString());
                            string timetext = dt.ToString("yyyy.MM");
                            if (timetext != timeline)
                            {
                                VideoItem vi = new VideoItem();
                                vi.DateTitle = timetext;
                                slist.Add(vi);
                                timeline = timetext;
                            }
                        }
                        catch
                        {
                        }

                        slist.Add(pi);
                    }
                }
                catch
                {
                    // If the sort or the loop throws, the input list is returned unchanged.
                    return list;
                }
            }

            return slist;
        }
    }
}
