/*
 * Lets the user pick photos from the active server's library and add them to a new or existing
 * album. The constructor wires the view model's video, add and cancel events and starts a worker
 * thread that first fills the list from the local photo database in 5000-row pages, then asks the
 * server for photo metadata 1000 items at a time, with CBcat handling each chunk and requesting
 * the next. Shared lists are locked because the worker, server callbacks and the UI dispatcher all
 * touch them. Clicks toggle selection in a dictionary keyed by path, so selections survive list
 * rebuilds. Adding sends the selected Fids, merged with the video page's, and the callbacks report
 * the result and navigate away.
 */
using SyvoTra.Helpers;
using SyvoTra.Model;
using SyvoTra.Model.baseModel;
using SyvoTra.Module;
using SyvoTra.Module.Dialog;
using SyvoTra.Module.httpAPI;
using SyvoTra.Module.MemoryMgr;
using SyvoTra.View.dialog;
using SyvoTra.ViewModel;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using CommonClass;
using Newtonsoft.Json.Linq;

namespace SyvoTra.View.functionPage
{
    /// <summary>
    /// memoryAlbumSelectPage.xaml 的互動邏輯
    /// </summary>

    public partial class memoryAlbumSelectPage : System.Windows.Controls.Page, INotifyPropertyChanged
    {
        #region --------data

        /// <summary>
        /// Guards initialize so the view-model handlers are attached once per instance.
        /// </summary>
        private bool bInit;
        private Dialog dialog;
        /// <summary>
        /// Rows per local database read; a read that returns fewer rows ends the paging loop.
        /// </summary>
        private const int DATA_PER_ACCESS = 5000;
        /// <summary>
        /// Background thread running the database load and then the first server request;
        /// reloadPage aborts it before starting a new one.
        /// </summary>
        public Thread photo_worker = null;

        private int total_photo_number;
        /// <summary>
        /// Offset of the next server chunk, starting at 0; requests pass current_photo_idx+1 and
        /// current_photo_idx+query_size as the range.
        /// </summary>
        private int current_photo_idx;

        /// <summary>
        /// Unix time in seconds taken when a server refresh starts; it is passed to every PhotoItem
        /// built in CBcat and to del_photo_list after the last chunk.
        /// </summary>
        private int update_key;

        private int query_size = 1000;
        /// <summary>
        /// Collection bound to the view model once server data is shown; while it is null, CBcat
        /// treats the chunk as the first and shows it at once.
        /// </summary>
        private ObservableCollection<PhotoItem> catelist = null;
        /// <summary>
        /// Collects every item from all server chunks of one refresh and later holds the sorted
        /// list with month headers; locked wherever it is read or replaced across threads.
        /// </summary>
        private ObservableCollection<PhotoItem> catelist_t = null;

        /// <summary>
        /// Server uuid the current list belongs to; updateGUIList reuses the bound collection only
        /// while it still matches the active server.
        /// </summary>
        private string old_uuid = "";

        #endregion --------------

        public event PropertyChangedEventHandler PropertyChanged;

        //通知刷新ＵＩ
        public void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private memoryAlbumSelectPageViewModel vm;

        public int total_select_num = 0;
        /// <summary>
        /// Selected photos keyed by Path; it outlives list rebuilds so update_isselect can put the
        /// flags back on new item objects.
        /// </summary>
        private Dictionary<string, PhotoItem> total_select_dic = null;
        /// <summary>
        /// Server snapshot taken in update_photolist; CBcat uses it for the uuid, the cloud check,
        /// database writes and follow-up requests.
        /// </summary>
        private FCInfo fcc = null;
        /// <summary>
        /// Set on Unloaded and cleared on Loaded; CBcat checks it to stop reading items and to stop
        /// requesting further chunks.
        /// </summary>
        private bool page_exit = false;

        /// <summary>
        /// Created on first visit by navVideos and reused, so its selection count and Fids are
        /// added to this page's.
        /// </summary>
        public memoryAlbumSelectVideoPage videoPage = null;

        public Page previousPage = null;
        public bool toPreviousPageAfterFinished = false;

        /// <summary>
        /// initialize reads DataContext, so it runs after InitializeComponent; the worker is
        /// started last, after the shared objects are reset.
        /// </summary>
        public memoryAlbumSelectPage(bool toPrev = false, Page prePage = null)
        {
            InitializeComponent();

            if (!bInit)
            {
                initialize();
            }

            dialog = new Dialog();

            MemoryObject.initObj();

            update_ui_by_db();

            total_select_dic = new Dictionary<string, PhotoItem>();

            old_uuid = serverInfoManager.instance.activeUID;

            this.toPreviousPageAfterFinished = toPrev;
            this.previousPage = prePage;

            MemoryObject.select_fids = "";

            //更新圖片列表
            if (photo_worker == null)
            {
                update_list_by_thread();
            }

            MemoryDownloadMgr.instance.action = true;
        }

        private void initialize()
        {
            if (this.DataContext != null)
            {
                // Direct cast: a DataContext of another type throws InvalidCastException here.
                vm = (memoryAlbumSelectPageViewModel)this.DataContext;
                if (vm != null)
                {
                    vm.navVideoEventHandler     += navVideos;
                    vm.navAddEventHandler       += AddPhotoToAlbum;
                    vm.navCancelEventHandler    += navCancel;
                }
            }
            bInit = true;
        }

        /// <summary>
        /// Runs on the worker thread. Each pass reads DATA_PER_ACCESS rows at currentIndex, appends
        /// them and rebuilds the timeline, which re-sorts and regenerates the month headers. With
        /// 12000 cached rows the reads return 5000, 5000 and 2000; the short third read is the last
        /// pass and pushes the list to the UI.
        /// </summary>
        private void update_ui_by_db_with_paging()
        {
            // Only the member data update is queued to the UI thread; the album and shared-data
            // updates run on this worker.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                memberInfoManager.Instance.updateData();
            }));
            sharedAlbumManager.Instance.updateData();

            if (serverInfoManager.instance.ActiveServer == null )
            {
                // No active server: nothing is loaded, and update_photolist, called next on the
                // same thread, returns early for the same reason.
                return;
            }
            publicSharedDataManager.Instance.updateList(serverInfoManager.instance.ActiveServer.uuid);

            ObservableCollection<PhotoItem> tmp_list = new ObservableCollection<PhotoItem>();
            int currentIndex = 0;
            while (true)
            {
                ObservableCollection<PhotoItem> templist = MemoryMgrDB.get_photo_list_with_index(serverInfoManager.instance.ActiveServer.uuid, false, DATA_PER_ACCESS, currentIndex);
                if (templist != null)
                {
                    foreach (PhotoItem p in templist)
                    {
                        tmp_list.Add(p);
                    }
                }
                // Headers from the previous pass are dropped and rebuilt, since get_timeline_list
                // skips items that already have a DateTitle.
                tmp_list = this.get_timeline_list(tmp_list);
                currentIndex += DATA_PER_ACCESS;
                
                if( templist == null || templist.Count != DATA_PER_ACCESS)
                {
                    //最後一次
                    updateGUIList(tmp_list);
                    break;
                }

                if( vm.photolist != null )
                {
                    // Intermediate passes push only when the list has grown past what is already
                    // shown; the offset has already moved on, so skipping loses no rows.
                    if( tmp_list == null || tmp_list.Count <= vm.photolist.Count )
                    {
                        continue;
                    }
                }
                
                updateGUIList(tmp_list);
            }
        }

        /// <summary>
        /// Queues the update on the page dispatcher, so worker-thread callers return before the UI
        /// changes. A null or empty result shows the no-photo panel and leaves vm.photolist as it
        /// was.
        /// </summary>
        private void updateGUIList(ObservableCollection<PhotoItem> result)
        {
            //dispatcher process
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                if ((result != null) && (result.Count != 0))
                {
                    stp_no_photo.Visibility = Visibility.Collapsed;
                    lv_photo.Visibility = Visibility.Visible;

                    // The same row count on the same server keeps the bound collection and only
                    // restores the selection flags from total_select_dic. Otherwise the list is replaced.
                    if (vm.photolist != null && vm.photolist.Count == result.Count && old_uuid == serverInfoManager.instance.ActiveServer.uuid)
                    {
                        update_isselect(vm.photolist);
                    }
                    else
                    {
                        vm.photolist = new ObservableCollection<PhotoItem>(result);
                    }
                }
                else
                {
                    //顯示尚未上傳任何照片
                    stp_no_photo.Visibility = Visibility.Visible;
                    lv_photo.Visibility = Visibility.Collapsed;
                }
            }));
        }

        private void update_photolist()
        {
            // Seconds since 1970 UTC, truncated to int.
            update_key = (int)(DateTime.Now.ToUniversalTime().Subtract(new DateTime(1970, 1, 1))).TotalSeconds;

            if (serverInfoManager.instance.ActiveServer == null)
            {
                return;
            }

            // CBcat keeps using fcc for every later chunk rather than reading ActiveServer again.
            fcc = serverInfoManager.instance.ActiveServer.shallowCopy();
            // With current_photo_idx at 0 and query_size 1000 this passes 1 and 1000.
            ZendafenAPI.getCategoryMetadata(fcc, "photos", (current_photo_idx + 1), (current_photo_idx + query_size), CBcat);
        }

        /// <summary>
        /// Handles one chunk of server metadata. A null reply or a nonzero rtn shows a message and
        /// ends paging. Otherwise items with a path are built, stored to the database and the
        /// thumbnail map, and added to catelist_t; a full chunk triggers the next request. For 2500
        /// photos the requests cover 1-1000, 1001-2000 and 2001-3000; the first chunk is shown at
        /// once, and after the 500-item third chunk the full list replaces it.
        /// </summary>
        public void CBcat(JObject jsonObj, HttpResponseHeaders headers, WebHeaderCollection wcHeaders)
        {
            if (jsonObj == null)
            {
                this.dialog.jsonNull();
                return;
            }

            if (jsonObj.GetValue<int>("rtn", -1) != 0)
            {
                this.dialog.Msg(Properties.Resources.errorcodemsg1003, Properties.Resources.login_tryagainlater);
                return;
            }

            total_photo_number = jsonObj.GetValue<int>("total_count", -1);
            JToken list = jsonObj.GetValue("list");

            if (list == null)
            {
                return;
            }

            int list_num = 0;
            ObservableCollection<PhotoItem> fblist = new ObservableCollection<PhotoItem>();

            foreach (JToken jt in list)
            {
                // Counts every entry, including those skipped for an empty path, so a full chunk
                // still leads to the next request.
                list_num++;

                if (page_exit)
                {
                    // Leaving here skips the database write and the next request; items already
                    // added to catelist_t stay there.
                    return;
                }

                string tmpPath = jt.GetValue<string>("path", "");
                if (tmpPath != null && tmpPath != "" )
                {
                    PhotoItem t = PhotoItem.getPhotoItem(jt, update_key, fcc.uuid, fcc.modelID == CStorageTypeDefine.SERVICE.Cloud);
                    if( t != null )
                    {
                        fblist.Add(t);
                        lock (catelist_t)
                        {
                            catelist_t.Add(t);
                        }
                    }
                }
            }

            if (fcc == null)
                return;

            MemoryMgrDB.update_photo_list(fcc.uuid, fblist, false);

            lock (MemoryObject.memory_photo_thumb_dic)
            {
                foreach (PhotoItem p in fblist)
                {
                    // The first item stored for a path keeps its place; later ones with the same
                    // path are not added.
                    if (p.Path != null && p.Path != "" && !MemoryObject.memory_photo_thumb_dic.ContainsKey(p.Path))
                    {
                        MemoryObject.memory_photo_thumb_dic.Add(p.Path, p);
                    }
                }
            }

            bool update_key_flag = false;

            if (catelist == null) //first exe
            {
                update_key_flag = true;
                // Selection flags are restored before sorting, and the sort is repeated inside
                // get_timeline_list.
                update_isselect(catelist_t);
                if (catelist_t != null)
                {
                    lock (catelist_t)
                    {
                        catelist_t = new ObservableCollection<PhotoItem>(catelist_t.OrderByDescending(f => f.Exif));
                    }
                }
                // The result contains header items, and catelist_t keeps them while later chunks
                // append; the next rebuild drops and regenerates them.
                catelist_t = this.get_timeline_list(catelist_t);
                //message process
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if ((catelist_t == null) || (catelist_t.Count == 0))
                    {
                        vm.photolist = null;
                        stp_no_photo.Visibility = Visibility.Visible;
                        lv_photo.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        lock (catelist_t)
                        {
                            // A copy is bound, so items appended to catelist_t by later chunks do
                            // not reach the UI until the final rebuild.
                            catelist = new ObservableCollection<PhotoItem>(catelist_t);
                        }
                        stp_no_photo.Visibility = Visibility.Collapsed;
                        lv_photo.Visibility = Visibility.Visible;
                        vm.photolist = catelist;
                        vm.RaisePropertyChanged("photolist");
                    }
                }));
            }//if (first exe)



            if (page_exit)
            {
                return;
            }

            if (fcc == null)
                return;

            current_photo_idx += query_size;

            // A chunk with as many entries as query_size may not be the last, so the next range is
            // requested and this call ends; a shorter chunk ends paging.
            if (query_size <= list_num)
            {
                ZendafenAPI.getCategoryMetadata(fcc, "photos", (current_photo_idx + 1), (current_photo_idx + query_size), CBcat);
                return;
            }


            // Reached once per refresh, after the last chunk, with the update_key stamped on this
            // refresh's items.
            MemoryMgrDB.del_photo_list(fcc.uuid, update_key, false);

            if (update_key_flag)
            {
                // A refresh that fit in one chunk was already shown by the first-chunk branch.
                return;
            }
            update_isselect(catelist_t);
            if (catelist_t != null)
            {
                lock (catelist_t)
                {
                    catelist_t = new ObservableCollection<PhotoItem>(catelist_t.OrderByDescending(f => f.Exif));
                }
            }
            catelist_t = this.get_timeline_list(catelist_t);
            //message process
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                if ((catelist_t == null) || (catelist_t.Count == 0))
                {
                    vm.photolist = null;
                    stp_no_photo.Visibility = Visibility.Visible;
                    lv_photo.Visibility = Visibility.Collapsed;
                }
                else
                {
                    lock (catelist_t)
                    {
                        catelist = new ObservableCollection<PhotoItem>(catelist_t);
                    }
                    stp_no_photo.Visibility = Visibility.Collapsed;
                    lv_photo.Visibility = Visibility.Visible;
                    vm.photolist = catelist;
                    vm.RaisePropertyChanged("photolist");
                }
            }));
        }

        /// <summary>
        /// Clears every flag, then sets it again only for items whose Path is a key of
        /// total_select_dic, so flags follow the dictionary rather than the item objects.
        /// </summary>
        private void update_isselect(ObservableCollection<PhotoItem> itemlist)
        {
            if (itemlist == null)
                return;

            lock (itemlist)
            {
                foreach (PhotoItem p in itemlist)
                {
                    if (p.isSelect)
                    {
                        p.isSelect = false;
                    }
                    if (total_select_dic.ContainsKey(p.Path))
                    {
                        p.isSelect = true;
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the page for the current active server: old_uuid is updated first so
        /// updateGUIList compares against the new server, the thumbnail caches are emptied under
        /// one lock, and the running worker is aborted before a new one starts.
        /// </summary>
        public void reloadPage()
        {
            if (serverInfoManager.instance.ActiveServer == null)
            {
                return;
            }
            
            old_uuid = serverInfoManager.instance.activeUID;
            vm.RaisePropertyChanged("visAlbum");

            MemoryObject.initObj();

            lock (MemoryObject.memory_photo_thumb_view_dic)
            {
                MemoryObject.memory_photo_thumb_view_dic.Clear();
                MemoryObject.memory_photo_thumb_view_stack.Clear();
                MemoryObject.memory_photo_thumb_dic.Clear();
            }

            update_ui_by_db();

            if (photo_worker != null)
            {
                photo_worker.Abort();
            }
            update_list_by_thread();
        }

        private void update_list_by_thread()
        {
            // catelist is not reset, so after a reload CBcat skips the first-chunk display and the
            // list is replaced only when the last chunk arrives.
            catelist_t = new ObservableCollection<PhotoItem>();
            current_photo_idx = 0;

            // The cached photos first, then the box's list (update_photolist, paged in CBcat).
            photo_worker = new Thread(() =>
            {
                update_ui_by_db_with_paging();
                update_photolist();
            });
            photo_worker.Start();
        }

        private void update_ui_by_db()
        {
        }



        /// <summary>
        /// Runs once after navigating to the video page: RemoveBackEntry drops the newest back
        /// entry, which is this page, so going back from the video page skips it; the handler then
        /// unsubscribes itself.
        /// </summary>
        void NavServiceOnNavigated(object sender, System.Windows.Navigation.NavigationEventArgs args)
        {
            if (this.NavigationService != null)
            {
                this.NavigationService.RemoveBackEntry();
                this.NavigationService.Navigated -= NavServiceOnNavigated;
            }
        }

        private void navVideos()
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (videoPage == null)
                {
                    // Gets this page so the two selections can be combined; being created once,
                    // its choices persist between visits.
                    videoPage = new memoryAlbumSelectVideoPage(this, this.toPreviousPageAfterFinished, this.previousPage);
                }
                this.NavigationService.Navigated += NavServiceOnNavigated;
                this.NavigationService.Navigate(videoPage);
            }));
        }

        /// <summary>
        /// Adds the video page's count when it exists; exactly 1 uses the singular text, anything
        /// else, including 0, goes through the plural format, so 2 photos and 3 videos give 5.
        /// </summary>
        public string total_select_num_str
        {
            get
            {
                int total_num = (videoPage == null) ? this.total_select_num : this.total_select_num + videoPage.total_select_num;
                return (1 == total_num)
                    ? Properties.Resources.files_select1item
                    : string.Format(Properties.Resources.files_select2items, total_num.ToString());
            }
        }

        private void AddPhotoToAlbum()
        {
            // Each Fid is followed by a comma, so a length above 1 means at least one Fid;
            // "12,34," becomes "12,34" after the last character is cut.
            string selectFids = getSelectedFids();
            if (videoPage != null)
            {
                selectFids += videoPage.getSelectedFids();
            }
            if (selectFids.Length > 1)
            {
                if (serverInfoManager.instance.ActiveServer == null)
                {
                    // Without an active server nothing is sent and no message is shown.
                    return;
                }
                selectFids = selectFids.Substring(0, selectFids.Length - 1);
                // An empty album id means a new album named select_album_name is created;
                // otherwise the Fids are added to that album.
                if (MemoryObject.select_album_id != "")
                {
                    ZendafenAPI.modifyAlbum(serverInfoManager.instance.ActiveServer, MemoryObject.select_album_id, "add", selectFids, CBeditA);
                }
                else {
                    ZendafenAPI.addAlbum(serverInfoManager.instance.ActiveServer, "", selectFids, "9", MemoryObject.select_album_name, CBalbum);
                }


                mainWindowHelper.instance.showBusyIndicator();
            }
            else
            {
                this.dialog.Msg(Properties.Resources.files_noitemselected, "");
            }
        }

        /// <summary>
        /// Reads a snapshot of the keys and keeps only entries still flagged isSelect with a
        /// non-empty Fid; the result keeps a trailing comma that AddPhotoToAlbum removes.
        /// </summary>
        public string getSelectedFids()
        {
            string res = "";
            foreach (string p in total_select_dic.Keys.ToList())
            {
                if (total_select_dic[p].isSelect)
                {
                    if ("" != total_select_dic[p].Fid)
                    {
                        res = res + total_select_dic[p].Fid + ",";
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Runs after the create-album reply. On success the message names the album and the
        /// combined count when a name is set; then the page either goes back, when built with
        /// toPrev and a previous page, or opens and reloads the album page. Navigation is queued on
        /// the dispatcher.
        /// </summary>
        public void CBalbum(JObject jsonObj, HttpResponseHeaders headers, WebHeaderCollection wcHeaders)
        {
            if (jsonObj == null)
            {
                this.dialog.jsonNull();
                return;
            }

            if (jsonObj.GetValue<int>("rtn", -1) != 0)
            {
                this.dialog.Msg(Properties.Resources.mem_newalbum_fail, Properties.Resources.login_tryagainlater);
                return;
            }

            string title = MemoryObject.select_album_name == null || "" == MemoryObject.select_album_name ? Properties.Resources.mem_addtoalbum : Properties.Resources.mem_addto_done;
            int selectTotalNum = videoPage == null ? this.total_select_num : this.total_select_num + videoPage.total_select_num;
            string msg = MemoryObject.select_album_name == null || "" == MemoryObject.select_album_name ? Properties.Resources.mem_addto_done : string.Format(Properties.Resources.mem_addselecteditemstoalbum, selectTotalNum.ToString(), MemoryObject.select_album_name);
            this.dialog.Msg(title, msg, false);


            if (toPreviousPageAfterFinished && previousPage != null)
            {
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (NavigationService.CanGoBack)
                    {
                        NavigationService.GoBack();
                    }
                }));
                return;
            }
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                memoryAlbumPage fp = (memoryAlbumPage)pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.MEMORIESALBUM);
                NavigationService.Navigate(fp);
                fp.reloadPage();
            }));

        }

        /// <summary>
        /// Same success flow as CBalbum, for adding to an existing album; only the failure text
        /// differs.
        /// </summary>
        public void CBeditA(JObject jsonObj, HttpResponseHeaders headers, WebHeaderCollection wcHeaders)
        {
            if (jsonObj == null)
            {
                this.dialog.jsonNull();
                return;
            }

            if (jsonObj.GetValue<int>("rtn", -1) != 0)
            {
                this.dialog.Msg(Properties.Resources.mem_addto_fail, Properties.Resources.login_tryagainlater);
                return;
            }

            string title = MemoryObject.select_album_name == null || "" == MemoryObject.select_album_name ? Properties.Resources.mem_addtoalbum : Properties.Resources.mem_addto_done;
            int selectTotalNum = videoPage == null ? this.total_select_num : this.total_select_num + videoPage.total_select_num;
            string msg = MemoryObject.select_album_name == null || "" == MemoryObject.select_album_name ? Properties.Resources.mem_addto_done : string.Format(Properties.Resources.mem_addselecteditemstoalbum, selectTotalNum.ToString(), MemoryObject.select_album_name);

            this.dialog.Msg(title, msg, false);

            if (toPreviousPageAfterFinished && previousPage != null)
            {
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (NavigationService.CanGoBack)
                    {
                        NavigationService.GoBack();
                    }
                }));
                return;
            }
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                memoryAlbumPage fp = (memoryAlbumPage)pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.MEMORIESALBUM);
                NavigationService.Navigate(fp);
                fp.reloadPage();
            }));

        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Cleared so a later CBcat keeps working; the count text is refreshed since the video
            // page may have changed its selection count.
            page_exit = false;
            RaisePropertyChanged("total_select_num_str");
        }

        private void Page_UnLoaded(object sender, RoutedEventArgs e)
        {
            page_exit = true;
        }

        /// <summary>
        /// With a previous page the user goes back without a prompt; otherwise a confirmation
        /// dialog decides whether to leave for the album page, which is reloaded after navigation.
        /// </summary>
        private void navCancel()
        {
            if (toPreviousPageAfterFinished && previousPage != null)
            {
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (NavigationService.CanGoBack)
                    {
                        NavigationService.GoBack();
                    }
                }));
                return;
            }
            //彈出視窗再確認一次是否停止傳
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                messageDialog md = new messageDialog(Properties.Resources.com_warning, Properties.Resources.mem_newalbum_quit, true);
                md.Owner = Application.Current.MainWindow;
                md.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                if (md.ShowDialog() == true)
                {
                    memoryAlbumPage fp = (memoryAlbumPage)pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.MEMORIESALBUM);
                    NavigationService.Navigate(fp);
                    fp.reloadPage();
                    md.Close();
                }
            }));
        }

        private void ListViewItem_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            PhotoItem p = (sender as ListViewItem).Content as PhotoItem;
            // Month header rows carry a DateTitle and are not selectable; the click is marked
            // handled so the list view ignores it.
            if( p.DateTitle != "")
            {
                e.Handled = true;
                return;
            }

            // The counter and total_select_dic change together, so the count matches the selected
            // paths; the view model gets the same count.
            if(p.isSelect )
            {
                p.isSelect = false;
                total_select_num--;
                if (total_select_dic.ContainsKey(p.Path))
                {
                    total_select_dic.Remove(p.Path);
                }
            }else{
                p.isSelect = true;
                total_select_num++;
                total_select_dic.Add(p.Path, p);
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
        /// Sorts by Exif, newest first, drops existing header items and inserts a header titled
        /// yyyy.MM before the first photo of each month; two photos from one month and one from the
        /// month before give header, photo, photo, header, photo. Null input returns null.
        /// </summary>
        public ObservableCollection<PhotoItem> get_timeline_list(ObservableCollection<PhotoItem> list)
        {
            if (list == null)
            {
                return null;
            }
            string lastTime = "";
            ObservableCollection<PhotoItem> result = new ObservableCollection<PhotoItem>();
            lock (list)
            {
                try
                {
                    foreach (PhotoItem p in list.OrderByDescending(f => f.Exif).ToList())
                    {
                        if (p.DateTitle == "")
                        {
                            try
                            {
                                // If the conversion fails, the photo is still added below the
                                // previous header, joining that month's group.
                                DateTime p_exif_datetime = TimeStamp.UnixTimeStampUTCMS_DataTime(p.Exif.ToString());
                                string timestr = p_exif_datetime.ToString("yyyy.MM");
                                if (timestr != lastTime)
                                {
                                    PhotoItem t = new PhotoItem()
                                    {
                                        DateTitle = timestr
                                    };
                                    result.Add(t);
                                    lastTime = timestr;
                                }
                            }
                            catch
                            {
                            }
                            result.Add(p);
                        }
                    }
                }
                catch
                {
                    // Any other failure returns the input list unchanged, headers included.
                    return list;
                }
            }
            return result;
        }
    }
}
