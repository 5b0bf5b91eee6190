/*
 * Shows the active server's photos in a WPF page with all, month and year views, and acts on the
 * photos the user selects. Photos are first read from the local MemoryMgrDB cache in chunks and
 * shown. A worker thread then pages the full list from the server with ZendafenAPI, writes each
 * page back to the database, and swaps the sorted result into vm.photolist on the dispatcher.
 * Selection lives in total_select_dic, keyed by path; the click handlers and the view-model
 * commands (delete, download to a folder or USB, favorite, rename, add to album) read it and
 * mostly clear it when done. listLock guards the lists that the worker, the server callbacks and
 * the UI thread share, while thread_quit, isThreadAlive and vOffset tie reloads, unloads and
 * scroll position together.
 */
using SyvoTra.Helpers;
using SyvoTra.Model;
using SyvoTra.Model.baseModel;
using SyvoTra.Module.Dialog;
using SyvoTra.Module.DownloadMgr;
using SyvoTra.Module.httpAPI;
using SyvoTra.Module.MemoryMgr;
using SyvoTra.Properties;
using SyvoTra.View.dialog;
using CommonClass;
using Microsoft.WindowsAPICodePack.Dialogs;
using Newtonsoft.Json.Linq;
using Alphaleonis.Win32.Filesystem;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace SyvoTra.View.functionPage
{
    /// <summary>
    /// memoryPhotoPage.xaml 的互動邏輯
    /// </summary>
    public partial class memoryPhotoPage : Page
    {
        /// <summary>
        /// Set once initialize has run, so the view-model handlers are attached at most once per
        /// page instance.
        /// </summary>
        private bool bInit = false;
        /// <summary>
        /// Number of rows read from MemoryMgrDB per call in update_ui_by_db_with_paging; a shorter
        /// chunk marks the end of the cached list.
        /// </summary>
        private const int DATA_PER_ACCESS = 5000;
        private SyvoTra.Module.Dialog.Dialog dialog;

        /// <summary>
        /// Background thread that runs update_photolist2; a new Thread is created for each refresh
        /// by update_list_by_thread.
        /// </summary>
        public Thread photo_worker;
        /// <summary>
        /// Path of the photo whose favorite state is being changed; CBfav and CBunfav use it to
        /// find the row to update after the server answers.
        /// </summary>
        private String favPath = "";
        /// <summary>
        /// Total from the server's last reply ("total_count"), or -1 when the reply lacks it.
        /// </summary>
        private int total_photo_number = 0;
        /// <summary>
        /// Zero-based offset of the next server page; the request asks for current_photo_idx + 1
        /// through current_photo_idx + query_size, so with 1000 the pages are 1..1000, 1001..2000
        /// and so on.
        /// </summary>
        private int current_photo_idx = 0;        
        /// <summary>
        /// Anchor index in vm.photolist for shift-click range selection; set by plain, ctrl and
        /// right clicks, reset to 0 on page load.
        /// </summary>
        private int select_shift_index = 0;
        /// <summary>
        /// Page size for server requests; a page that returns at least this many items means more
        /// may follow.
        /// </summary>
        private int query_size = 1000;
        /// <summary>
        /// Unix-time stamp, in seconds, that tags every page written to the database during one
        /// server refresh; 0 means no refresh round is in progress.
        /// </summary>
        private int update_key = 0;
        /// <summary>
        /// Lock object held whenever catelist, catelist_t or vm.photolist are replaced or
        /// enumerated across threads.
        /// </summary>
        private object listLock = new object();
        /// <summary>
        /// Accumulates the photos read from the local database, in chunks, before they are handed
        /// to the view.
        /// </summary>
        private ObservableCollection<PhotoItem> catelist;
        /// <summary>
        /// Accumulates the photos from the server pages of the current refresh round; recreated
        /// when the round starts at offset 0.
        /// </summary>
        private ObservableCollection<PhotoItem> catelist_t;
        private SyvoTra.ViewModel.memoryPhotoPageViewModel vm;
        /// <summary>
        /// True while a view update from updateGUIList is pending, so intermediate updates are
        /// dropped until layout settles.
        /// </summary>
        private bool guiBusy = false; 
        /// <summary>
        /// Current selection keyed by photo path; Dictionary.Add throws on a repeated key, so every
        /// path is removed or the dictionary cleared before a photo is added again.
        /// </summary>
        private Dictionary<String, PhotoItem> total_select_dic; //selected files
        /// <summary>
        /// One-shot timer that delays single-click handling by 250 ms so a double click can cancel
        /// it.
        /// </summary>
        private System.Threading.Timer mouseClickTimer;
        /// <summary>
        /// True from the start of a worker until its wait finishes; reloadPage and Page_Loaded
        /// check it to avoid starting a second worker.
        /// </summary>
        private bool isThreadAlive = false;
        /// <summary>
        /// Set on unload or reload to make a running server refresh stop at its next check, before
        /// it pushes or requests more pages.
        /// </summary>
        private bool thread_quit = false;
        /// <summary>
        /// Last vertical scroll offset seen, restored after the list is replaced so the view does
        /// not jump to the top.
        /// </summary>
        private double vOffset = 0;
        /// <summary>
        /// True once ScrollChanged has been attached to the list's ScrollViewer, which can only be
        /// found after the template is applied.
        /// </summary>
        private bool isInitScrollviewer = false;
        public bool isEnterViewer = false;
        /// <summary>
        /// Server uuid seen at the last reload; a different activeUID on reload means the shown
        /// list belongs to another server and is dropped.
        /// </summary>
        private String old_uuid = "";
        /// <summary>
        /// Full name shown in the edit box before renaming, used to revert on cancel or failure and
        /// to build the old path.
        /// </summary>
        private String rename_source = "";
        private String rename_det = "";
        /// <summary>
        /// Extension split off the name when editing starts, so the user edits only the stem and it
        /// is appended back on commit.
        /// </summary>
        private String ExtName = "";
        public memoryPhotoPage()
        {
            // initialize reads DataContext, so it must run after InitializeComponent has built the
            // page.
            InitializeComponent();
            if (!bInit) initialize();
            this.dialog = new SyvoTra.Module.Dialog.Dialog();
            // Resets the shared MemoryObject state, including its thumbnail caches, before this
            // page starts using it.
            MemoryObject.initObj();
            this.catelist = new ObservableCollection<PhotoItem>();
            this.total_select_dic = new Dictionary<string, PhotoItem>();
            // Remembered so reloadPage can tell whether the active server changed while the page
            // was away.
            this.old_uuid = serverInfoManager.instance.activeUID;
            // Raises the action flag on the delete and download managers, as DelItemPrompt does
            // after queuing deletes.
            MemoryDelMgr.instance.action = true;
            MemoryDownloadMgr.instance.action = true;
        }

        /// <summary>
        /// A right click on an unselected photo replaces the selection with that photo and updates
        /// the buttons and info panel; a right click on an already selected photo keeps the whole
        /// selection. In both cases the context popup then opens.
        /// </summary>
        private void ListViewItem_MouseRightButtonUp(object sender, RoutedEventArgs e)
        {
            ListViewItem lvItem = sender as ListViewItem;
            if (lvItem.Content != null)
            {
                PhotoItem pi = lvItem.Content as PhotoItem;
                // A month header row is no photo and is never selected.
                if (pi == null || pi.Path == "") return;
                if (!pi.isSelect) {
                    // deselectAll empties total_select_dic, so after this Add the selection always
                    // holds exactly this one photo.
                    deselectAll();
                    pi.isSelect = true;
                    total_select_dic.Add(pi.Path, pi);
                    pi.RaisePropertyChanged("isSelect");
                    select_shift_index = vm.photolist.IndexOf(pi);
                    vm.EnableFunBtn = total_select_dic.Count > 0;
                    if (total_select_dic.Count == 1)
                        vm.EnableViewBtn = true;
                    else
                        vm.EnableViewBtn = false;
                    // Permission is enabled only if every selected photo has FilePermission; one
                    // read-only photo disables it for the whole selection.
                    if (total_select_dic.Count >= 1) {
                        vm.EnableFunBtn = true;
                        bool permission = true;
                        foreach (var file in total_select_dic.Values.ToList()) {
                            if (!file.FilePermission) {
                                permission = false;
                            }
                        }
                        if (permission) {
                            vm.permissionEnable = true;
                        } else {
                            vm.permissionEnable = false;
                        }                        
                    }
                    vm.selectCount = total_select_dic.Count;
                    vm.RaisePropertyChanged("DeleteEnable");
                    vm.RaisePropertyChanged("addAlbumEnable");
                    vm.RaisePropertyChanged("shareEnable");
                    vm.RaisePropertyChanged("renameEnable");

                    // With several photos selected there is no single item for the info panel, so
                    // it is closed and ActiveItem cleared.
                    if (total_select_dic.Count != 1)
                    {
                        vm.ActiveItem = null;
                        if (vm.isShowInfo)
                        {
                            vm.isShowInfo = false;
                            vm.RaisePropertyChanged("isShowInfo");
                        }
                        return;
                    }
                    else
                    {
                        PhotoItem dItem = total_select_dic.Values.Last();
                        // The FileInfoItem wraps the selected PhotoItem for the info panel; ExifOK
                        // equal to 1 maps to true.
                        vm.ActiveItem = new FileInfoItem(dItem.Path, dItem.Size, dItem.Exif, dItem.Comment > 0, false, dItem.DuplicatedNum, dItem.Favorite, dItem, (dItem.ExifOK == 1) ? true : false);
                        vm.RaisePropertyChanged("ActiveItem");
                    }
                }
                vm.RaisePropertyChanged("EnableFunBtn");
                vm.RaisePropertyChanged("USBUploadEnable");

                openContextPopup();
            }
        }

        private void openContextPopup()
        {
            contextMenuPopup.IsOpen = true;
        }

        private void closeContextPopup()
        {
            contextMenuPopup.IsOpen = false;
        }

        /// <summary>
        /// The menu items forward to the toolbar buttons' commands so both paths run the same
        /// view-model logic and its navXxx events.
        /// </summary>
        public void deleteOp_Click(object sender, RoutedEventArgs e)
        {
            btnDel.Command.Execute(vm.cmdDel);
        }

        private void downloadUSB_Click(object sender, RoutedEventArgs e)
        {
            downloadUSBMenuBtn.Command.Execute(vm.cmdDownloadUSBOp);
        }

        private void download_Click(object sender, RoutedEventArgs e)
        {
            downloadLocalMenuBtn.Command.Execute(vm.cmdDL);
        }

        private void addAlbum_Click(object sender, RoutedEventArgs e)
        {
            btnAdd.Command.Execute(vm.cmdAdd);
        }

        /// <summary>
        /// Subscribes the page's handlers to the view model's navigation and action events. If
        /// DataContext is still null when this runs, nothing is hooked, yet bInit is still set.
        /// </summary>
        private void initialize()
        {
            if (this.DataContext != null)
            {
                this.vm = (SyvoTra.ViewModel.memoryPhotoPageViewModel)this.DataContext;

                if (vm != null)
                {
                    vm.navAlbumEventHandler += new SyvoTra.ViewModel.memoryPhotoPageViewModel.navAlbumHandler(navAlbum);
                    vm.navVideoEventHandler += new SyvoTra.ViewModel.memoryPhotoPageViewModel.navVideoHandler(navVideos);
                    vm.navGoBackEventHandler += new SyvoTra.ViewModel.memoryPhotoPageViewModel.navGoBackHandler(navGoBack);
                    vm.navDelEventHandler += new SyvoTra.ViewModel.memoryPhotoPageViewModel.navDelHandler(DelItemPrompt);
                    vm.navDLEventHandler += new SyvoTra.ViewModel.memoryPhotoPageViewModel.navDLHandler(DownloadPrompt);
                    vm.navDLUSBEventHandler += new SyvoTra.ViewModel.memoryPhotoPageViewModel.navDLUSBHandler(DownloadUSB);
                    vm.navAddEventHandler += new SyvoTra.ViewModel.memoryPhotoPageViewModel.navAddHandler(AddAlbum);
                }
            }

            bInit = true;
        }

        /// <summary>
        /// Worker-thread body: with a true argument it first shows the cached list from the
        /// database, then requests one server page of query_size photos. The callback adds the page
        /// to catelist_t, stores it with update_key, sorts it newest first by Exif and pushes it to
        /// the view. A full page means more may follow, so the callback releases this thread and
        /// calls update_photolist2(false) for the next page. For 2500 photos: 1..1000 and
        /// 1001..2000 are full, 2001..3000 returns 500, so the round ends and the offset returns to
        /// 0.
        /// </summary>
        private void update_photolist2(object obj)
        {
            if (obj != null && obj is bool) {
                if ((bool)obj) {
                    update_ui_by_db_with_paging();
                }
            }
            // The request is asynchronous; this event keeps the worker alive until the callback
            // has finished with the page.
            ManualResetEvent manualEvent = new ManualResetEvent(false);
            if (serverInfoManager.instance.ActiveServer == null) { manualEvent.Dispose(); isThreadAlive = false; return; }
            
            // A missing catelist_t means no round has started, so paging restarts from the first
            // photo.
            if (catelist_t == null) 
                current_photo_idx = 0;            
            lock (listLock) {
                if (current_photo_idx == 0) {
                    catelist_t = new ObservableCollection<PhotoItem>();
                }
            }
            // A shallow copy is taken so the callback keeps using this server's details even if
            // the active server changes meanwhile.
            CommonClass.FCInfo fcc = serverInfoManager.instance.ActiveServer.shallowCopy();
            ZendafenAPI.getCategoryMetadata(fcc, "photos", current_photo_idx + 1, current_photo_idx + query_size, (jsonObj, fcheaders, wcHeaders) =>
            {                
                if (jsonObj == null)
                {
                    dialog.jsonNull();
                    // Each exit path signals the event only while its handle is still open,
                    // because the worker disposes it as soon as WaitOne returns.
                    if (manualEvent != null && !manualEvent.SafeWaitHandle.IsInvalid && !manualEvent.SafeWaitHandle.IsClosed)
                    {
                        manualEvent.Set();
                    }
                    return;
                }
                int rtn = jsonObj.GetValue<int>("rtn", -1);
                if (rtn != 0)
                {
                    dialog.Msg(SyvoTra.Properties.Resources.errorcodemsg1003, SyvoTra.Properties.Resources.login_tryagainlater);
                    if (manualEvent != null && !(manualEvent as ManualResetEvent).SafeWaitHandle.IsInvalid && !(manualEvent as ManualResetEvent).SafeWaitHandle.IsClosed)
                    {
                        manualEvent.Set();
                    }
                    return;
                }
                // Stored for reference only; paging stops on a short page, not on this count.
                total_photo_number = jsonObj.GetValue<int>("total_count", -1);
                JToken array = jsonObj.GetValue("list");
                if (array == null)
                {
                    if (manualEvent != null && !(manualEvent as ManualResetEvent).SafeWaitHandle.IsInvalid && !(manualEvent as ManualResetEvent).SafeWaitHandle.IsClosed)
                    {
                        manualEvent.Set();
                    }
                    return;
                }
                int photo_number = 0;
                ObservableCollection<PhotoItem> list_date = new ObservableCollection<PhotoItem>();
                foreach (JToken caseFileItem in array)
                {
                    photo_number++;
                    // Each item is stamped with update_key and the server uuid; a modelID of 2 is
                    // passed on to PhotoItem.getPhotoItem as a flag. Entries it cannot build
                    // return null and are skipped, though they still count toward photo_number.
                    PhotoItem pi = PhotoItem.getPhotoItem(caseFileItem, update_key, fcc.uuid, fcc.modelID==2);
                    if (pi != null)
                    {                        
                        list_date.Add(pi);
                        lock (listLock)
                        {
                            catelist_t.Add(pi);
                        }                       
                    }                   
                }

                // Each page is written to the cache as it arrives, so a later start can show it
                // from update_ui_by_db_with_paging before the server answers.
                MemoryMgrDB.update_photo_list(fcc.uuid, list_date, false);
                // Checked after the database write and before touching the view, so an unloaded or
                // reloading page stops here.
                if (thread_quit)
                {
                    if (manualEvent != null && !(manualEvent as ManualResetEvent).SafeWaitHandle.IsInvalid && !(manualEvent as ManualResetEvent).SafeWaitHandle.IsClosed)
                    {
                        manualEvent.Set();
                    }
                    return;
                }

                if (catelist_t != null)
                {
                    lock (listLock)
                    {
                        // The whole accumulated list is re-sorted newest first each page, since
                        // server pages need not arrive in Exif order.
                        catelist_t = new ObservableCollection<PhotoItem>(catelist_t.OrderByDescending(f => f.Exif).ToList());
                    }
                }
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (catelist_t == null || catelist_t.Count == 0)
                    {
                        this.stp_no_photo.Visibility = Visibility.Visible;
                        this.lv_photo.Visibility = Visibility.Hidden;
                        lock (listLock)
                        {
                            vm.photolist = null;
                        }
                    }
                    else {
                        this.stp_no_photo.Visibility = Visibility.Collapsed;
                        this.lv_photo.Visibility = Visibility.Visible;
                        // While more pages are expected, a longer list already on screen (for
                        // example 2500 cached photos against 1000 fetched so far) is kept, so the
                        // view does not shrink during loading. The last, short page always
                        // replaces it.
                        if (vm._photolistsrc != null && vm._photolistsrc.Count > catelist_t.Count && query_size <= photo_number) { }
                        else
                        {                            
                            // Assigning photolist rebuilds the view and may reset scrolling, so
                            // the offset is saved and restored around it.
                            var currentOffset = this.vOffset;
                            lock (listLock)
                            {
                                vm.photolist = this.catelist_t;

                            }
                            vOffset = currentOffset;
                            initScrollView();
                            // Before the template exists, initScrollView cannot find the
                            // ScrollViewer; it is retried at ContextIdle, after layout has run.
                            if (!isInitScrollviewer)
                            {
                                this.Dispatcher.BeginInvoke((Action)(() =>
                                {
                                    initScrollView();
                                }), System.Windows.Threading.DispatcherPriority.ContextIdle);
                            }
                        }
                    }
                }));
                if (thread_quit)
                {
                    if (manualEvent != null && !(manualEvent as ManualResetEvent).SafeWaitHandle.IsInvalid && !(manualEvent as ManualResetEvent).SafeWaitHandle.IsClosed)
                    {
                        manualEvent.Set();
                    }
                    return;
                }

                // The offset is advanced before the page size is compared, so the recursive call
                // below requests the next range.
                current_photo_idx += query_size;
                if (query_size <= photo_number)
                {
                    if (manualEvent != null && !(manualEvent as ManualResetEvent).SafeWaitHandle.IsInvalid && !(manualEvent as ManualResetEvent).SafeWaitHandle.IsClosed)
                    {
                        manualEvent.Set();
                    }
                    // Recursion runs on the callback's thread after this worker has been released;
                    // each level creates and waits on its own event.
                    update_photolist2(false);                    
                    return;
                }
                else
                {
                    // A short page ends the round: the offset returns to 0, del_photo_list is
                    // called with this round's key, and update_key is cleared so the next refresh
                    // stamps a new one.
                    current_photo_idx = 0;
                    MemoryMgrDB.del_photo_list(fcc.uuid, update_key, false);
                    update_key = 0;
                }

                if (manualEvent != null && !(manualEvent as ManualResetEvent).SafeWaitHandle.IsInvalid && !(manualEvent as ManualResetEvent).SafeWaitHandle.IsClosed)
                {
                    manualEvent.Set();
                }  
            });
            manualEvent.WaitOne();
            manualEvent.Dispose();
            isThreadAlive = false;
        }

        /// <summary>
        /// Re-applies the selection to another list: every item is cleared, then those whose path
        /// is in total_select_dic are marked again. Errors while iterating are swallowed and leave
        /// the list partly updated.
        /// </summary>
        private void update_isselect(ObservableCollection<PhotoItem> itemlist)
        {
            if (itemlist == null) {
                return;
            }

            lock (itemlist)
            {
                try
                {
                    foreach (PhotoItem pi in itemlist)
                    {
                        if (pi.isSelect)
                        {
                            pi.isSelect = false;
                        }
                        if (total_select_dic.ContainsKey(pi.Path))
                        {
                            pi.isSelect = true;
                        }

                    }
                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// Called when the page is shown again. It drops the list if the server changed, clears the
        /// selection, the info panel and the thumbnail caches, and starts a refresh that shows the
        /// database copy first. If a worker is still running it is only told to quit, and no new
        /// one starts on this call.
        /// </summary>
        public void reloadPage()
        {
            if (serverInfoManager.instance.ActiveServer == null) return;            

            if (serverInfoManager.instance.activeUID != old_uuid) {
                lock (listLock)
                {
                    vm.photolist = null;
                }
                current_photo_idx = 0;
            }

            vm.RaisePropertyChanged("visAlbum");
            MemoryObject.initObj();
            // Selection refers to items of the previous list, so it is emptied before any new list
            // is shown.
            this.total_select_dic.Clear();
            vm.ActiveItem = null;
            vm.isShowInfo = false;
            vm.selectCount = 0;
            // The three thumbnail collections are cleared together under the dictionary's lock so
            // a reader never sees them out of step.
            lock (MemoryObject.memory_photo_thumb_view_dic)
            {
                MemoryObject.memory_photo_thumb_view_dic.Clear();
                MemoryObject.memory_photo_thumb_view_stack.Clear();
                MemoryObject.memory_photo_thumb_dic.Clear();
            } 
            old_uuid = serverInfoManager.instance.activeUID;
            
            if (isThreadAlive)
            {
                thread_quit = true;
                return;
            }
            update_list_by_thread(true);
        }

        /// <summary>
        /// Stamps update_key if no round is in progress, so all pages of one round share a key,
        /// then refreshes member shares and starts update_photolist2 on a new thread. loadDBFirst
        /// is passed as the thread argument and decides whether the cached list is shown first. For
        /// example, a key of 1000000 stands for 1000000 seconds after the Unix epoch in UTC.
        /// </summary>
        private void update_list_by_thread(bool loadDBFirst = false)
        {            
            if (update_key == 0) update_key = (int)(DateTime.Now.ToUniversalTime().Subtract(new DateTime(1970, 1, 1)).TotalSeconds);
            if (serverInfoManager.instance.ActiveServer == null) return;
            memberSharedDataManager.Instance.updateData(serverInfoManager.instance.ActiveServer.uuid);
            photo_worker = new Thread(new ParameterizedThreadStart(update_photolist2));
            // Flags are set before Start so reloadPage and Page_Loaded already see a live worker.
            isThreadAlive = true;
            thread_quit = false;
            photo_worker.Start(loadDBFirst);
        }

        /// <summary>
        /// Re-shows the photos in the current display mode and resets selection and the buttons
        /// that depend on it. Selection must be cleared because the regrouped list may hold
        /// different rows at the old indexes.
        /// </summary>
        private void sort_ui_by_db()
        {
            // The photos as last read (the cache and the box's pages), grouped again in the new
            // mode.
            ObservableCollection<PhotoItem> shown = vm._photolistsrc;
            lock (listLock)
            {
                vm.photolist = shown;
            }
            
            if (shown != null)
            {
                foreach (PhotoItem pi in shown)
                {
                    // deselect all
                    if (pi.isSelect)
                    {
                        pi.isSelect = false;
                    }
                }
            }

            this.total_select_dic.Clear();
            vm.EnableViewBtn = false;
            vm.selectCount = total_select_dic.Count;
            vm.RaisePropertyChanged("DeleteEnable");
            vm.RaisePropertyChanged("addAlbumEnable");
            vm.RaisePropertyChanged("shareEnable");
            vm.RaisePropertyChanged("renameEnable");

            vm.isShowInfo = false;
            vm.RaisePropertyChanged("isShowInfo");
            vm.ActiveItem = null;
        }

        /// <summary>
        /// Runs on the worker thread: refreshes member, album and share data, then reads the cached
        /// photos in chunks of DATA_PER_ACCESS into catelist. Intermediate chunks update the view
        /// only when the list grew past what is shown or nothing is shown yet; the last chunk
        /// always forces an update. With 12000 rows, chunks of 5000 and 5000 may be pushed at 5000
        /// and 10000, and the 2000-row chunk ends the loop with a forced push of 12000.
        /// </summary>
        private void update_ui_by_db_with_paging()
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                // This manager update is sent to the UI thread, while the following ones run on
                // this worker thread.
                memberInfoManager.Instance.updateData();
            }));
            sharedAlbumManager.Instance.updateData();
            if (serverInfoManager.instance.ActiveServer == null) return;
            publicSharedDataManager.Instance.updateList(serverInfoManager.instance.ActiveServer.uuid);
            int index = 0;
            lock (listLock) {
                catelist.Clear();
            }
            while (true) {
                // The server can disappear between chunks; leaving here shows nothing further from
                // the database.
                if (serverInfoManager.instance.ActiveServer == null) return;
                ObservableCollection<PhotoItem> result = MemoryMgrDB.get_photo_list_with_index(serverInfoManager.instance.ActiveServer.uuid, false, DATA_PER_ACCESS, index);

                if (result != null)
                {
                    lock (listLock)
                    {
                        foreach (PhotoItem folder in result)
                        {
                            catelist.Add(folder);
                        }
                    }
                }
                index += DATA_PER_ACCESS;
                // A null or short chunk means the cache is exhausted; an exact multiple of 5000
                // costs one more read that returns an empty or null chunk.
                if (result == null || result.Count != DATA_PER_ACCESS)
                {
                    updateGUIList(catelist, true);
                    return;
                }
                else
                {
                    if ((vm.photolist != null && catelist != null && catelist.Count > vm._photolistsrc.Count) || vm.photolist == null)
                    {
                        updateGUIList(catelist);
                    }
                }
            }
        }

        /// <summary>
        /// Pushes a list to the view on the UI thread and restores the scroll position. Unless
        /// forced, the call is dropped while an earlier push is pending. The 200 ms sleep runs on
        /// the calling thread, so it spaces out pushes from the database loop without blocking the
        /// UI.
        /// </summary>
        private void updateGUIList(ObservableCollection<PhotoItem> result, bool force=false)
        {
            if (guiBusy && !force) return;
            guiBusy = true;
            Thread.Sleep(200);
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (result != null && result.Count != 0)
                {
                    this.stp_no_photo.Visibility = Visibility.Collapsed;
                    this.lv_photo.Visibility = Visibility.Visible;
                    var currentOffset = this.vOffset;
                    lock (listLock)
                    {
                        vm.photolist = result;                        
                    }                    
                    vOffset = currentOffset;
                    initScrollView();
                    if (!isInitScrollviewer)
                    {
                        this.Dispatcher.BeginInvoke((Action)(() =>
                            {
                                initScrollView();
                            }), System.Windows.Threading.DispatcherPriority.ContextIdle);
                    }
                    // guiBusy is cleared only after layout has settled, which limits the view to
                    // one rebuild per idle period.
                    this.Dispatcher.BeginInvoke((Action)(() =>
                    {
                        guiBusy = false;
                    }), System.Windows.Threading.DispatcherPriority.ContextIdle);
                   
                }
                else {
                    this.stp_no_photo.Visibility = Visibility.Visible;
                    this.lv_photo.Visibility = Visibility.Hidden;
                    return;
                }

            }));
        }

        /// <summary>
        /// Switches to the album page and makes it reload; posted through the dispatcher because
        /// the view-model event may be raised off the UI thread.
        /// </summary>
        private void navAlbum()
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                Page ma = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.MEMORIESALBUM);
                NavigationService.Navigate(ma);
                var pt = (memoryAlbumPage)ma;
                pt.reloadPage();
                isEnterViewer = false;
            }));
        }

        private void navVideos()
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                Page ma = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.MEMORIESVIDEO);
                NavigationService.Navigate(ma);
                var pt = (memoryVideoPage)ma;
                pt.reloadPage();
                isEnterViewer = false;
            }));
        }

        /// <summary>
        /// Leaving the page this way clears isEnterViewer, so the next Page_Loaded restores
        /// scrolling instead of treating it as a return from the viewer.
        /// </summary>
        private void navGoBack()
        {
            if (NavigationService.CanGoBack)
            {
                NavigationService.GoBack();
            }
            isEnterViewer = false;
        }

        /// <summary>
        /// A Button sender toggles the favorite of the photo whose path is in its Tag, with CBfav
        /// or CBunfav applying the result. A MenuItem sender toggles each selected photo on its own
        /// with inline callbacks, skipping photos that stand for duplicates, and returns without
        /// the single-photo step. Any other sender does nothing.
        /// </summary>
        private void btnFav_Click(object sender, RoutedEventArgs e)
        {
            string strPath = "";
            favPath = "";
            if (sender is Button) { 
                strPath = (string)(sender as Button).Tag;
                favPath = strPath;
            } else if(sender is MenuItem) {
                if (total_select_dic.Count == 0) return;
                if (total_select_dic.Count >= 1)
                {
                    foreach (var key in total_select_dic.Keys.ToList())
                    {
                        PhotoItem pi = total_select_dic[key];
                        if (pi.DuplicatedNum <= 0)
                        {
                            if (pi.Favorite)
                            {
                                favPath = pi.Path;
                                if (serverInfoManager.instance.ActiveServer == null) return;

                                // The server may answer with no rtn of 0 yet an X-Status-Code of
                                // NoContent; that header counts as success for removal.
                                FileCruiserAPI.removeFavorite(pi.Path, "", serverInfoManager.instance.ActiveServer, (jsonObj, headers, wcHeaders) => {
                                    if (jsonObj == null)
                                    {
                                        dialog.jsonNull();
                                        return;
                                    }
                                    bool ignoring400 = false;
                                    if (headers != null && String.Concat(headers.GetValues("X-Status-Code")) == "NoContent")
                                    {
                                        ignoring400 = true;
                                    }
                                    int rtn = jsonObj.GetValue<int>("rtn", -1);
                                    if (rtn != 0 && !ignoring400)
                                    {
                                        dialog.Msg(SyvoTra.Properties.Resources.files_unfavorite_fail, SyvoTra.Properties.Resources.login_tryagainlater);
                                        return;
                                    }
                                    pi.Favorite = false;
                                    pi.RaisePropertyChanged("FavImage");
                                    pi.RaisePropertyChanged("FavVis");
                                    return;
                                });
                            }
                            else
                            {
                                favPath = pi.Path;
                                if (serverInfoManager.instance.ActiveServer == null) return;
                                // For adding, an X-Status-Code of Created is treated as success
                                // even when rtn is not 0.
                                FileCruiserAPI.addFavorite(pi.Path, serverInfoManager.instance.ActiveServer, (jsonObj, headers, wcHeaders) => {
                                    if (jsonObj == null)
                                    {
                                        dialog.jsonNull();
                                        return;
                                    }
                                    bool ignoring400 = false;
                                    if (headers != null && String.Concat(headers.GetValues("X-Status-Code")) == "Created")
                                    {
                                        ignoring400 = true;
                                    }
                                    int rtn = jsonObj.GetValue<int>("rtn", -1);
                                    if (rtn != 0 && !ignoring400)
                                    {
                                        dialog.Msg(SyvoTra.Properties.Resources.files_favorite_fail, SyvoTra.Properties.Resources.login_tryagainlater);
                                        return;
                                    }
                                    pi.Favorite = true;
                                    pi.RaisePropertyChanged("FavImage");
                                    pi.RaisePropertyChanged("FavVis");
                                    return;
                                });
                            }
                        }
                    }
                    return;
                }                            
            } else {
                return;
            }

            if (vm.photolist == null)
            {
                return;
            }

            // Only the first row whose path matches is toggled, because the loop breaks after
            // starting the request.
            lock (vm.photolist)
            {
                //update photolist
                foreach (PhotoItem pi in vm.photolist)
                {
                    if (pi.Path == strPath)
                    {
                        if (pi.Favorite)
                        {
                            if (serverInfoManager.instance.ActiveServer == null) return;
                            FileCruiserAPI.removeFavorite(strPath, "", serverInfoManager.instance.ActiveServer, new httpBaseRequest.requestHandler(CBunfav));
                        }
                        else
                        {
                            if (serverInfoManager.instance.ActiveServer == null) return;
                            FileCruiserAPI.addFavorite(strPath, serverInfoManager.instance.ActiveServer, new httpBaseRequest.requestHandler(CBfav));
                        }
                        pi.RaisePropertyChanged("FavImage");
                        pi.RaisePropertyChanged("FavVis");
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Completion of a single-photo add-favorite started from a button. It shows an error if
        /// the reply fails, otherwise marks every row whose path equals favPath as favorite.
        /// favPath is read when the reply arrives, so it holds whatever the last btnFav_Click set.
        /// </summary>
        private void CBfav(JObject jsonObj, HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
        {
            if (jsonObj == null)
            {
                dialog.jsonNull();
                return;
            }
            bool ignoring400 = false;
            if (headers != null && String.Concat(headers.GetValues("X-Status-Code")) == "Created")
            {
                ignoring400 = true;
            }
            int rtn = jsonObj.GetValue<int>("rtn", -1);
            if (rtn != 0 && !ignoring400)
            {
                dialog.Msg(SyvoTra.Properties.Resources.files_favorite_fail, SyvoTra.Properties.Resources.login_tryagainlater);
                return;
            }

            if (favPath != "")
            {
                foreach (PhotoItem childItem in vm.photolist)
                {
                    if (childItem.Path == this.favPath)
                    {
                        childItem.Favorite = true;
                        childItem.RaisePropertyChanged("FavImage");
                        childItem.RaisePropertyChanged("FavVis");
                    }
                }
            }
        }

        /// <summary>
        /// Mirror of CBfav for removal, with NoContent as the accepted status header.
        /// </summary>
        private void CBunfav(JObject jsonObj, HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
        {
            if (jsonObj == null)
            {
                dialog.jsonNull();
                return;
            }
            bool ignoring400 = false;
            if (headers != null && String.Concat(headers.GetValues("X-Status-Code")) == "NoContent")
            {
                ignoring400 = true;
            }
            int rtn = jsonObj.GetValue<int>("rtn", -1);
            if (rtn != 0 && !ignoring400)
            {
                dialog.Msg(SyvoTra.Properties.Resources.files_unfavorite_fail, SyvoTra.Properties.Resources.login_tryagainlater);
                return;
            }

            if (favPath != "")
            {
                foreach (PhotoItem childItem in vm.photolist)
                {
                    if (childItem.Path == this.favPath)
                    {
                        childItem.Favorite = false;
                        childItem.RaisePropertyChanged("FavImage");
                        childItem.RaisePropertyChanged("FavVis");
                    }
                }
            }
        }

        /// <summary>
        /// Defers single-click handling: the timer fires mouseWaitTimer_Tick once after 250 ms, and
        /// a double click within that time disposes it first. A new click restarts the delay.
        /// </summary>
        private void btnImg_Click(object sender, RoutedEventArgs e)
        {
            if (mouseClickTimer != null)
            {
                mouseClickTimer.Dispose();
                mouseClickTimer = null;
            }
            mouseClickTimer = new System.Threading.Timer(new TimerCallback(mouseWaitTimer_Tick), sender, 250, 0);
        }

        /// <summary>
        /// Confirms with a dialog worded for one or many photos, then aborts entirely if any
        /// selected photo is read-only. Otherwise each photo is removed from the view and the
        /// database and queued as a "delete" operation. A photo with DuplicatedNum above 0 queues
        /// every copy in its dupList; with three copies, three OPItems go into the queue while one
        /// row leaves the view.
        /// </summary>
        private void DelItemPrompt()
        {
            if (total_select_dic.Count == 0)
            {
                return;
            }            
            String message = total_select_dic.Count > 1 ? string.Format(SyvoTra.Properties.Resources.mem_deletephotos, total_select_dic.Count) : SyvoTra.Properties.Resources.mem_delete1photo;
            String message2 = total_select_dic.Count > 1 ? SyvoTra.Properties.Resources.mem_deletephotos_des : SyvoTra.Properties.Resources.mem_delete1photo_des;
            View.dialog.messageDialog md = new View.dialog.messageDialog(message, message2)
            {
                Owner = System.Windows.Application.Current.MainWindow,
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner
            };
            md.ShowDialog();
            if (md.DialogResult == true)
            {
                // Permission is checked for all photos before any is removed, so a mixed selection
                // deletes nothing.
                foreach (var file in total_select_dic.Values.ToList())
                {
                    if (!file.FilePermission) {
                        this.dialog.Msg(SyvoTra.Properties.Resources.com_warning, SyvoTra.Properties.Resources.mem_delete_fail + " (" + SyvoTra.Properties.Resources.com_readonly +")");
                        return;
                    }
                }
                var operation_list = new ObservableCollection<OPItem>();
                foreach (var key in total_select_dic.Keys.ToList())
                {
                    if (total_select_dic[key].DuplicatedNum > 0)
                    {
                        foreach (CategoryItem cItem in total_select_dic[key].dupList)
                        {
                            var op = new OPItem();
                            op.Path1 = cItem.Path;
                            op.Cache = cItem.Cache;
                            op.Size = cItem.Size;
                            op.Type = "photo";
                            if (serverInfoManager.instance.ActiveServer == null) return;
                            MemoryMgrDB.del_memory_db(serverInfoManager.instance.ActiveServer.uuid, "photo", cItem.Path);
                            operation_list.Add(op);
                        }

                        if (vm.photolist != null) {
                            lock (listLock)
                            {
                                // Rows are scanned from the end so RemoveAt does not shift rows
                                // not yet checked; every row with the path is removed.
                                for (int i = vm.photolist.Count - 1; i >= 0; --i)
                                {
                                    if (vm.photolist[i].Path == total_select_dic[key].Path)
                                    {
                                        vm.photolist.RemoveAt(i);
                                    }
                                }
                            }
                        }                        
                    } else {
                        var op = new OPItem();
                        op.Path1 = total_select_dic[key].Path;
                        op.Cache = total_select_dic[key].Cache;
                        op.Size = total_select_dic[key].Size;
                        op.Type = "photo";
                        //remove item from vm.photolist
                        if (vm.photolist != null) {
                            lock (listLock)
                            {
                                for (int i = vm.photolist.Count - 1; i >= 0; --i)
                                {
                                    if (vm.photolist[i].Path == total_select_dic[key].Path)
                                    {
                                        vm.photolist.RemoveAt(i);
                                    }
                                }
                            }
                        }
                        if (serverInfoManager.instance.ActiveServer == null) return;
                        //remove item from database
                        MemoryMgrDB.del_memory_db(serverInfoManager.instance.ActiveServer.uuid, "photo", total_select_dic[key].Path);
                        operation_list.Add(op);
                    }
                }
                if (serverInfoManager.instance.ActiveServer == null) return;
                //update operation list
                MemoryMgrDB.update_op_list(serverInfoManager.instance.ActiveServer.uuid, operation_list, "delete");
                // The list was changed in place, so the change is announced to bindings
                // explicitly.
                vm.RaisePropertyChanged("photolist");
                this.total_select_dic.Clear();
                vm.selectCount = 0;
                MemoryDelMgr.instance.action = true;
            }
        }

        /// <summary>
        /// Removes every entry with the given path, scanning backward so indexes stay valid after
        /// each RemoveAt; a null list is left alone.
        /// </summary>
        private void RemoveByPath(ref ObservableCollection<PhotoItem> list, String path)
        {
            if (list == null)
            {
                return;
            }
            for (int i = list.Count - 1; i >= 0; --i)
            {
                if (list[i].Path == path)
                {
                    list.RemoveAt(i);
                }
            }

        }

        /// <summary>
        /// Opens the media viewer on the double-clicked photo with the current list as its
        /// sequence. Disposing the pending timer prevents the first click of the pair from also
        /// changing the selection. isEnterViewer tells Page_Loaded, on return, to skip scroll
        /// restoring and refresh only if the viewer changed something.
        /// </summary>
        private void btnImg_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                if (mouseClickTimer != null)
                {
                    mouseClickTimer.Dispose();
                    mouseClickTimer = null;
                }
                e.Handled = true;
                Button btn = sender as Button;
                if (btn.DataContext != null && btn.DataContext is CategoryItem)
                {
                    String path = ((CategoryItem)btn.DataContext).Path;
                    mediaItemManager.Instance.prepareMediaItems(path, vm.photolist);
                    Page ma = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.MEDIAVIEWER);
                    NavigationService.Navigate(ma);
                }
                isEnterViewer = true;
            }
        }

        /// <summary>
        /// Opens the permission editor for the member of the active photo's shared folder, then
        /// reads the shares again.
        /// </summary>
        private void editPermissionClick(object sender, RoutedEventArgs e)
        {
            folderPermissionItem item = (folderPermissionItem)((Button)sender).DataContext;
            permissonEditorDialog inputDialog = new permissonEditorDialog();
            inputDialog.Owner = Application.Current.MainWindow;
            inputDialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            inputDialog.PermissionItem = item;
            inputDialog.FolderName = ZetaLongPaths.ZlpPathHelper.GetFileNameFromFilePath(item.FolderPath);
            inputDialog.ShowDialog();
            vm.updatePermission();
        }

        /// <summary>
        /// The info panel toggles only when exactly one photo is selected; otherwise the click does
        /// nothing.
        /// </summary>
        private void btnInfo_Click(object sender, RoutedEventArgs e)
        {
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
                vm.RaisePropertyChanged("isShowInfo");
            }
        }

        private void btnZoom_Click(object sender, RoutedEventArgs e)
        {
            popupZoom.IsOpen = true;
        }

        private void btnDL_Click(object sender, RoutedEventArgs e)
        {
            popupDownload.IsOpen = true;
        }

        /// <summary>
        /// Runs each time the page is shown: enables USB events and resets the selection-dependent
        /// buttons. After a normal navigation it restores scrolling. After returning from the
        /// viewer it starts a refresh only if the viewer reported a change and no worker is
        /// running.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            select_shift_index = 0;
            vm.USBEvent(true);
            //init button status
            vm.DeleteEnable = false;
            vm.EnableFunBtn = false;
            vm.EnableViewBtn = false;
            if (!isEnterViewer)
            {
                initScrollView();
            }
            else
            {
                this.isEnterViewer = false;
                //mediaViewer(photo->video) back to album, or video album back to memory album
                if (!isThreadAlive && vm.isViewerChanged)
                {
                    update_list_by_thread();
                }
            }
            vm.isViewerChanged = false;
            // Setting IsChecked to true raises Checked, which runs Sort_Month or Sort_All. That
            // re-applies the current mode and clears the selection every time the page loads. A
            // year view chosen in the sort popup is kept.
            if (this.sortYear.IsChecked != true) {
                if (MemoryObject.isShowTimeLine) {
                    this.sortAll.IsChecked = false;
                    this.sortMonth.IsChecked = true;
                } else {
                    this.sortAll.IsChecked = true;
                    this.sortMonth.IsChecked = false;
                }
            }
        }

        /// <summary>
        /// The list's template is walked by position: its first visual child is taken as a
        /// Decorator whose child is the ScrollViewer. The saved offset is re-applied on every call,
        /// but the ScrollChanged handler is attached only once. Errors such as a template that is
        /// not applied yet are swallowed, so callers retry later.
        /// </summary>
        private void initScrollView()
        {
            try
            {
                var border = VisualTreeHelper.GetChild(lv_photo, 0) as Decorator;
                if (border != null)
                {
                    ScrollViewer sv = border.Child as ScrollViewer;
                    if (sv != null)
                    {
                        sv.ScrollToVerticalOffset(vOffset);
                        if (isInitScrollviewer)
                        {
                            return;
                        }
                        sv.ScrollChanged += ScrollViewer_ScrollChanged;
                        isInitScrollviewer = true;
                    }
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Keeps the latest offset so replacing the list can return to the same place.
        /// </summary>
        private void ScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            vOffset = e.VerticalOffset;
        }


        /// <summary>
        /// Stops USB events and asks a running refresh to stop; the worker notices at its next
        /// thread_quit check.
        /// </summary>
        private void Page_UnLoaded(object sender, RoutedEventArgs e)
        {
            vm.USBEvent(false);
            thread_quit = true;
            
        }

        /// <summary>
        /// Opens the info panel first so the name box it contains is available when editing starts.
        /// </summary>
        private void detail_rename_Click(object sender, RoutedEventArgs e)
        {
            vm.isShowInfo = true;
            this.btnEdit_Click(sender, e);
        }

        /// <summary>
        /// Starts an inline rename: the full name is saved for reverting, the extension is split
        /// off into ExtName, and the stem is put into the editable box with all text selected.
        /// </summary>
        private void btnEdit_Click(System.Object sender, System.Windows.RoutedEventArgs e)
        {
            rename_source = this.txtboxEdit.Text;
            string strLastName = "", strExtension = "";
            CommonClass.PathHelper.GetFileNameWithoutExtension(this.txtboxEdit.Text, ref strLastName, ref strExtension, false);
            ExtName = strExtension;
            txtboxEdit.Text = strLastName; 
            this.txtboxEdit.IsReadOnly = false;
            this.txtboxEdit.CaretIndex = this.txtboxEdit.Text.Length;
            this.txtboxEdit.Focus();
            this.txtboxEdit.SelectAll();
        }

        /// <summary>
        /// Builds a character class from the platform's invalid file-name characters, escaped for
        /// Regex, and rejects a name holding any of them.
        /// </summary>
        private bool IsValidFilename(string testName)
        {
            Regex containsABadCharacter = new Regex("[" + Regex.Escape(new string(System.IO.Path.GetInvalidFileNameChars())) + "]");
            if (containsABadCharacter.IsMatch(testName)) { return false; };

            return true;
        }

        /// <summary>
        /// Return commits and Escape cancels an inline rename; both make the box read-only again.
        /// Cancel, a blank name or an invalid name restores the saved full name. A committed name
        /// has trailing spaces trimmed and the saved extension re-appended, so a typed stem "beach
        /// " becomes "beach" plus that extension. An unchanged result does nothing; otherwise the
        /// rename request goes to the server.
        /// </summary>
        private void txtboxEdit_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return || e.Key == Key.Escape)
            {
                // A read-only box means no edit is in progress, so keys are ignored.
                if (txtboxEdit.IsReadOnly)
                    return;
                txtboxEdit.IsReadOnly = true;
                txtboxEdit.Background = Brushes.Transparent;               
                if (e.Key == Key.Escape || this.txtboxEdit.Text == "" || this.txtboxEdit.Text.Trim() == "" || !this.IsValidFilename(this.txtboxEdit.Text.Trim()))
                {
                    this.txtboxEdit.Text = rename_source;
                    return;
                }

                //make sure last word is not space
                this.txtboxEdit.Text = this.txtboxEdit.Text.TrimEnd();
                this.txtboxEdit.Text = this.txtboxEdit.Text + ExtName;
                ExtName = "";

                //original name == changed name, do nothing
                if (rename_source == this.txtboxEdit.Text)
                {                    
                    return;
                }
                //rename
                rename_det = this.txtboxEdit.Text;
                if (serverInfoManager.instance.ActiveServer == null) return;
                var info = serverInfoManager.instance.ActiveServer.shallowCopy(); 
                mainWindowHelper.instance.showBusyIndicator();
                PhotoItem pi = vm.ActiveItem.obj as PhotoItem;
                // Photos standing for duplicates are not renamed; the busy indicator is hidden
                // again before leaving.
                if (pi.DuplicatedNum > 0) { mainWindowHelper.instance.hideBusyIndicator(); return; }
                var newitem = pi.shallowCopy();
                String oldpath = vm.ActiveItem.Folder + "/" + rename_source;
                String newpath = vm.ActiveItem.Folder + "/" + rename_det;
                newitem.Path = newpath;
                // The new cache key is the MD5 of the copy's Name and Size text, so thumbnails are
                // looked up under the new name.
                newitem.Cache = imageCacheHelper.getMD5(newitem.Name + newitem.Size.ToString());
                ZendafenAPI.rename(info, oldpath, newpath, (JObject jObj, HttpResponseHeaders fcheaders, System.Net.WebHeaderCollection wcHeaders) =>
                {
                    mainWindowHelper.instance.hideBusyIndicator();
                    // A null reply counts as a failure with rtn -1, and success also needs status
                    // "ok".
                    int rtn = jObj == null ? -1 : jObj.GetValue<int>("rtn", -1);
                    string status = jObj == null ? "" : jObj.GetValue<string>("status", "");
                    if (rtn == 0 && "ok" == status)
                    {
                        // The view rows are updated on the UI thread; catelist and catelist_t are
                        // updated too, so a later push from either list carries the new path.
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (vm.ActiveItem == null) return;
                            if (vm.photolist == null) return;
                            //update vm.photolist and catelist and catelist_t
                            lock (listLock)
                            {
                                foreach (PhotoItem folder in vm.photolist)
                                {
                                    if (folder.Path == pi.Path)
                                    {
                                        folder.Path = newitem.Path;
                                        folder.Cache = newitem.Cache;
                                        folder.RaisePropertyChanged("ImagePath");
                                        break;
                                    }
                                }
                            }
                            lock (listLock)
                            {
                                if (catelist != null)
                                {
                                    foreach (PhotoItem folder in catelist)
                                    {
                                        if (folder.Path == oldpath)
                                        {
                                            folder.Path = newitem.Path;
                                            folder.Cache = newitem.Cache;
                                        }
                                    }
                                }
                                if (catelist_t != null)
                                {
                                    foreach (PhotoItem folder in catelist_t)
                                    {
                                        if (folder.Path == oldpath)
                                        {
                                            folder.Path = newitem.Path;
                                            folder.Cache = newitem.Cache;
                                        }
                                    }
                                }
                            }
                        }));

                        //update database
                        MemoryMgrDB.del_memory_db(info.uuid, "photo", oldpath);
                        var folderlist = new ObservableCollection<PhotoItem>();
                        folderlist.Add(newitem);
                        MemoryMgrDB.update_photo_list(info.uuid, folderlist, false);
                        // The selection is re-keyed to the new path; the stored PhotoItem is the
                        // same object as before.
                        if (total_select_dic.ContainsKey(oldpath))
                        {
                            total_select_dic.Remove(oldpath);
                        }
                        total_select_dic.Add(newpath, pi);
                    }
                    else
                    {
                        // On failure the box shows the old full name again, on the UI thread
                        // because this callback may run elsewhere.
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            this.txtboxEdit.Text = rename_source;
                        }));
                    }
                });
            }
        }

        private void btnSort_Click(object sender, RoutedEventArgs e)
        {
            popupSort.IsOpen = true;
        }

        /// <summary>
        /// Display modes are kept in MemoryObject flags. All clears them all, Month sets
        /// isShowTimeLine, and Year sets isShowTimeLine and isShowYear. Each handler then re-shows
        /// the photos read so far and clears the selection.
        /// </summary>
        private void Sort_All(object sender, RoutedEventArgs e)
        {
            this.sortAll.IsChecked = true;
            this.sortYear.IsChecked = false;
            this.sortMonth.IsChecked = false;
            MemoryObject.isShowTimeLine = false;
            MemoryObject.isShowYear = false;
            MemoryObject.isShowMonthDetail = false;
            sort_ui_by_db();
        }

        private void Sort_Month(object sender, RoutedEventArgs e)
        {
            this.sortAll.IsChecked = false;
            this.sortYear.IsChecked = false;
            this.sortMonth.IsChecked = true;
            MemoryObject.isShowTimeLine = true;
            MemoryObject.isShowYear = false;
            MemoryObject.isShowMonthDetail = false;
            sort_ui_by_db();
        }

        private void Sort_Year(object sender, RoutedEventArgs e)
        {
            this.sortAll.IsChecked = false;
            this.sortYear.IsChecked = true;
            this.sortMonth.IsChecked = false;
            MemoryObject.isShowTimeLine = true;
            MemoryObject.isShowYear = true;
            MemoryObject.isShowMonthDetail = false;
            sort_ui_by_db();
        }

        /// <summary>
        /// Lets the user pick an existing local folder and queues one download per selected photo,
        /// then shows the download panel and clears the selection. The source folder is the photo
        /// path minus "/Name". On model 1, outside "/shared", its first segment is replaced by the
        /// server's rootFolder: "/home1/pics/a.jpg" becomes rootFolder + "/pics", and
        /// "/home1/a.jpg" becomes rootFolder.
        /// </summary>
        private void DownloadPrompt()
        {
            if (total_select_dic.Count == 0) return;
            
            CommonOpenFileDialog m_Dialog = new CommonOpenFileDialog();
            m_Dialog.IsFolderPicker = true;
            CommonFileDialogResult result = m_Dialog.ShowDialog();
            if (CommonFileDialogResult.Ok == result)
            {
                string m_Path = m_Dialog.FileName;
                if (m_Path == null || m_Path == "")
                {
                    return;
                }
                // A chosen folder that no longer exists cancels the whole download without a
                // message.
                if (!Directory.Exists(m_Path))
                {
                    return;
                }
                if (serverInfoManager.instance.ActiveServer == null) return;
                var info = serverInfoManager.instance.ActiveServer.shallowCopy(); 
                foreach (var key in total_select_dic.Keys.ToList())
                {
                    string srcFolder = total_select_dic[key].Path.Replace("/" + total_select_dic[key].Name, "");
                    if (info.modelID == 1 && !srcFolder.StartsWith("/shared"))
                    {
                        if (srcFolder.Substring(1).Contains("/"))
                        {
                            string rmStr = srcFolder.Substring(0, srcFolder.IndexOf("/", 1));
                            srcFolder = srcFolder.Replace(rmStr, info.rootFolder);
                        }
                        else
                        {                                                 
                            srcFolder = info.rootFolder;
                        }
                    }
                    DownloaderGUIItem di = new DownloaderGUIItem(info.uuid, srcFolder, total_select_dic[key].Name, m_Path, false, total_select_dic[key].Size, "", CommonClass.TimeStamp.DateTime_UnixTimeStampUTC(DateTime.Now));
                    DownloadManager.Instance.addDownlodGUIItem(di);
                }
                
                ((mainPage2)pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.MAINPAGE)).showDownload(System.Windows.Visibility.Visible);

                this.total_select_dic.Clear();
                vm.selectCount = 0;
                
                if (vm.photolist != null) {
                    lock (listLock)
                    {
                        foreach (PhotoItem pi in vm.photolist)
                        {
                            pi.isSelect = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Updates the floating month header from the list item returned by FindVisualChild. A row
        /// with visHeader of 0 shows its DateTitle text; any other row shows its Exif time, read as
        /// UTC milliseconds, formatted as month name and year. The header is visible only in
        /// timeline mode and only for rows with a non-zero visHeader.
        /// </summary>
        private void  lv_photo_ScrollChanged(object sender, RoutedEventArgs e)
        {
            ListViewItem lv = SyvoTra.Module.MemoryMgr.MemoryMgrUtil.FindVisualChild<ListViewItem>(lv_photo);
            PhotoItem pi = null; 
            if(lv_photo.Items.Count > 0 && lv != null) { 
                pi = lv.Content as PhotoItem;
                if (pi != null) {
                    frozenHeader.Text = pi.visHeader == 0 ? pi.DateTitle : CommonClass.TimeStamp.UnixTimeStampUTCMS_DataTime(pi.Exif.ToString()).ToString("MMMM yyyy");
                    if (MemoryObject.isShowTimeLine) {
                        frozenHeader.Visibility = pi.visHeader == 0 ? Visibility.Collapsed : Visibility.Visible;
                    } else {
                        frozenHeader.Visibility = Visibility.Collapsed;
                    }
                } else {
                    frozenHeader.Text = "";
                    frozenHeader.Visibility = Visibility.Collapsed;
                }
            } else {
                frozenHeader.Visibility = Visibility.Collapsed;
            }
        }

        private void lv_photo_MouseUp(object sender, MouseButtonEventArgs e) {

        }

        /// <summary>
        /// Copies the selected photos to a USB path on the server. It first asks for USB job
        /// progress and stops with a warning if the result is "not finish". Otherwise the user
        /// picks a destination under /mnt/extUSB in a dialog, and all selected paths are joined
        /// into one string for a single DownloaderGUIItem.
        /// </summary>
        private void DownloadUSB()
        {
            if (total_select_dic.Count == 0)
            {
                return;
            }
            if (serverInfoManager.instance.ActiveServer == null) return;
            var info = serverInfoManager.instance.ActiveServer.shallowCopy();            
            ZendafenAPI.getUSBProgress(info, (jObj, headers, wcHeaders) =>
            {
                int rtn = jObj == null ? -1 : jObj.GetValue<int>("rtn", -1);
                // Any reply other than rtn 0, including no reply, does not block the copy; only an
                // explicit "not finish" does.
                if (rtn == 0)
                {
                    string result = jObj.GetValue<string>("result", "");
                    string job = jObj.GetValue<string>("job", "");
                    if (result == "not finish")
                    {
                        dialog = new SyvoTra.Module.Dialog.Dialog();
                        dialog.Msg(Properties.Resources.com_warning, Properties.Resources.notify_backup_fail_dup, false, null);
                        return;
                    }
                }         
                System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    String root = "/mnt/extUSB";
                    List<string> paths = new List<string>();
                    foreach (var pi in total_select_dic.Values.ToList())
                    {
                        string src_f = pi.Path;
                        paths.Add(src_f);
                    }
                    apolloPathSelectorDialog dcs = new apolloPathSelectorDialog("USB", root, paths, "Download", true, true);
                    dcs.Owner = Application.Current.MainWindow;
                    dcs.setSize();
                    dcs.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    dcs.ShowDialog();
                    // Only an explicit false result cancels; a null DialogResult goes on with the
                    // copy.
                    if (false == dcs.DialogResult) return;
                    string DesinationPath = string.Copy(dcs.resultPath);
                    String fileString = "";
                    // The separator placed between paths is built from a fixed byte sequence given
                    // in hex and read as ASCII.
                    byte[] bytes2 = CommonClass.AESCryptHelper.StringToByteArray("047c04");
                    string stringToSplit = Encoding.ASCII.GetString(bytes2);
                    var sb = new StringBuilder();
                    foreach (var pi in total_select_dic.Values.ToList())
                    {
                        string src_f2 = pi.Path;
                        sb.Append(src_f2 + stringToSplit);
                    }
                    fileString = sb.ToString();
                    // Each path is followed by the separator, so the last three characters are cut
                    // from the joined string before it is queued.
                    if (fileString.Length > 1)
                    {
                        fileString = fileString.Substring(0, fileString.Length - 3);
                    }                   
                    DownloaderGUIItem di = new DownloaderGUIItem(info.uuid, fileString, DesinationPath);
                    DownloadManager.Instance.addDownlodGUIItem(di);
                    ((mainPage2)pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.MAINPAGE)).showDownload(System.Windows.Visibility.Visible);

                    if (vm.photolist != null) {
                        lock (listLock)
                        {
                            foreach (PhotoItem pi in vm.photolist)
                            {
                                pi.isSelect = false;
                            }
                        }
                    }

                    this.total_select_dic.Clear();
                    vm.selectCount = 0;
                }));
            });
        }

        /// <summary>
        /// Cancels a queued download identified by the Path1 in the button's Tag. USB transfers
        /// ("download_to_usb", "album_usb") cannot be cancelled here. The match's request is
        /// cancelled, the entry removed by its counted index, and its operation record deleted. The
        /// loop breaks right after removing, since continuing to enumerate a changed list would
        /// throw.
        /// </summary>
        private void btnDownloadCancel_Click(object sender, RoutedEventArgs e)
        {
            string path1 = (string)(sender as Button).Tag;

            int index = 0;
            if (MemoryObject.downloadlist == null) { 
                return; 
            }
            foreach (OPItem op in MemoryObject.downloadlist)
            {
                if (op.Path1 == path1)
                {
                    if (op.Type == "download_to_usb" || op.Type == "album_usb") { return; }
                    if (op.request != null)
                    {
                        op.request.cancel();
                    }
                        
                    lock (MemoryObject.downloadlist)
                    {
                        MemoryObject.downloadlist.RemoveAt(index);
                    }                                        
                    if (serverInfoManager.instance.ActiveServer == null) return;
                    MemoryMgrDB.del_op_list(serverInfoManager.instance.ActiveServer.uuid, op.Path1, op.Path2, op.Local, "download");
                    
                    vm.RaisePropertyChanged("downloadlist");
                    break;
                }
                ++index;
            };
        }

        /// <summary>
        /// Runs on a timer thread after the 250 ms single-click delay; all selection work is posted
        /// to the dispatcher. Ctrl toggles one photo and moves the anchor. Shift selects from the
        /// anchor to the clicked row, so anchor 3 and click 7 select rows 3 through 7 except header
        /// rows with an empty path. A plain click selects only the clicked photo, unless it is the
        /// photo in the info panel: then nothing is left selected, which makes a second plain click
        /// act as deselect. The buttons and info panel are then refreshed from the new selection.
        /// </summary>
        private void mouseWaitTimer_Tick(Object sender)
        {
            if (mouseClickTimer != null)
            {
                mouseClickTimer.Dispose();
                mouseClickTimer = null;
            }

            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                PhotoItem pi = (PhotoItem)(sender as Button).Tag;
                // A month header row is no photo and is never selected.
                if (pi.Path == "") return;
                bool ctrl = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);
                bool shift = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
                if (vm.photolist == null) {
                    return;
                }
                if (ctrl == true)
                {
                    if (pi.isSelect)
                    {
                        pi.isSelect = false;
                        total_select_dic.Remove(pi.Path);
                    }
                    else
                    {
                        pi.isSelect = true;
                        total_select_dic.Add(pi.Path, pi);
                    }                    
                    pi.RaisePropertyChanged("isSelect");
                    // The anchor moves to the ctrl-clicked row whether it was added or removed.
                    select_shift_index = vm.photolist.IndexOf(pi);
                }
                else if (shift == true)
                {
                    // Shift replaces the selection with the range and keeps the anchor unchanged,
                    // so repeated shift clicks grow or shrink a range from the same start.
                    deselectAll();
                    
                    int cur = vm.photolist.IndexOf(pi);
                    lock (listLock)
                    {
                       
                        for (int i = Math.Min(select_shift_index, cur); i <= Math.Max(select_shift_index, cur); i++)
                        {
                            PhotoItem tmpPi = vm.photolist[i];                            
                            if (tmpPi.Path != "")
                            {
                                tmpPi.isSelect = true;
                                total_select_dic.Add(tmpPi.Path, tmpPi);
                                tmpPi.RaisePropertyChanged("isSelect");
                            }
                        }
                    }
                }
                else
                {
                    deselectAll();
                    // ActiveItem is set only for a single selection, so a match here means this
                    // photo was the sole selected one.
                    if (vm.ActiveItem != null && vm.ActiveItem.Path == pi.Path) { }
                    else{
                        if (!pi.isSelect)
                        {
                            pi.isSelect = true;
                            total_select_dic.Add(pi.Path, pi);
                            pi.RaisePropertyChanged("isSelect");
                        }
                    }
                    
                    select_shift_index = vm.photolist.IndexOf(pi);
                }
                
                vm.EnableFunBtn = total_select_dic.Count > 0;
                if (total_select_dic.Count == 1)
                    vm.EnableViewBtn = true;
                else
                    vm.EnableViewBtn = false;
                if (total_select_dic.Count >= 1) {
                    vm.EnableFunBtn = true;
                    bool permission = true;
                    foreach (var file in total_select_dic.Values.ToList()) {
                        if (!file.FilePermission) {
                            permission = false;
                        }
                    }
                    if (permission) {
                        vm.permissionEnable = true;
                    } else {
                        vm.permissionEnable = false;
                    }                    
                }
                vm.selectCount = total_select_dic.Count;
                vm.RaisePropertyChanged("DeleteEnable");
                vm.RaisePropertyChanged("addAlbumEnable");
                vm.RaisePropertyChanged("shareEnable");
                vm.RaisePropertyChanged("renameEnable");
                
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
                    PhotoItem dItem = total_select_dic.Values.Last();
                    vm.ActiveItem = new FileInfoItem(dItem.Path, dItem.Size, dItem.Exif, dItem.Comment > 0, false, dItem.DuplicatedNum, dItem.Favorite, dItem, (dItem.ExifOK == 1) ? true : false);
                    vm.RaisePropertyChanged("ActiveItem");
                }  
            }));
        }

        /// <summary>
        /// Clears every selection mark and empties total_select_dic. If the first selected photo is
        /// still in the shown list, only the selected items are reset. Otherwise the list has been
        /// replaced, and the whole shown list is scanned for marked rows instead.
        /// </summary>
        private void deselectAll()
        {
            if (total_select_dic.Count <= 0)
            {
                return;
            }
            PhotoItem pi_first = total_select_dic.Values.First();
            if (pi_first != null && vm.photolist.Contains(pi_first))
            {
                lock (total_select_dic) {
                    foreach (KeyValuePair<string, PhotoItem> kv in this.total_select_dic)
                    {
                        PhotoItem pi = kv.Value;
                        pi.isSelect = false;
                        pi.RaisePropertyChanged("isSelect");
                    }
                }
                
            }
            else
            {
                lock (listLock)
                {
                    foreach (PhotoItem pi in vm.photolist)
                    {
                        if (pi.isSelect)
                        {
                            pi.isSelect = false;
                            pi.RaisePropertyChanged("isSelect");
                        }
                    }
                }
            }
            this.total_select_dic.Clear();
        }

        /// <summary>
        /// Builds a compressed year view: items are sorted newest first, and only those with an
        /// empty DateTitle are considered. A header item with the year as DateTitle is inserted
        /// when the year changes, and only the first photo of each month is kept. Photos from March
        /// 2021 (three), January 2021 (two) and December 2020 give: 2021 header, one March photo,
        /// one January photo, 2020 header, one December photo. An item whose time cannot be
        /// converted is skipped; any other failure returns the input list unchanged.
        /// </summary>
        public ObservableCollection<PhotoItem> get_year_timeline_list(ObservableCollection<PhotoItem> list)
        {
            if (list == null) {
                return null;
            }
            string datetitle = "";
            string datetitle2 = "";
            ObservableCollection<PhotoItem> templist = new ObservableCollection<PhotoItem>();
            lock (list)
            {
                try
                {
                    foreach (PhotoItem pi in list.OrderByDescending(f => f.Exif).ToList())
                    {
                        if (pi.DateTitle == "") {
                            try
                            {
                                string year = CommonClass.TimeStamp.UnixTimeStampUTCMS_DataTime(pi.Exif.ToString()).ToString("yyyy");
                                string month = CommonClass.TimeStamp.UnixTimeStampUTCMS_DataTime(pi.Exif.ToString()).ToString("yyyyMM");
                                if (year != datetitle)
                                {
                                    PhotoItem ts = new PhotoItem();
                                    ts.DateTitle = year;
                                    templist.Add(ts);
                                    datetitle = year;
                                }                                
                                if (month != datetitle2)
                                {
                                    templist.Add(pi);
                                    datetitle2 = month; 
                                }                    
                            }
                            catch
                            { }
                        }
                    }
                }
                catch { return list; }
            }
            return templist;

        }

        private void popupSort_Click(object sender, RoutedEventArgs e)
        {
            popupSort.IsOpen = false;
        }

        /// <summary>
        /// Only model 2 servers support albums here. A typed name in the dialog means a new album,
        /// marked by an empty album id. Otherwise the chosen existing album is used if albumselidx
        /// is above 1; lower indexes leave the previous MemoryObject choice in place. A confirmed
        /// dialog always goes on to AddPhotoToAlbum.
        /// </summary>
        private void AddAlbum()
        {
            if (serverInfoManager.instance.ActiveServer == null) return;
            if (serverInfoManager.instance.ActiveServer.modelID != 2) { return; }
            addAlbumDialog fad = new addAlbumDialog();
            fad.Owner = Application.Current.MainWindow;
            fad.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            var result = fad.ShowDialog();
            if (result == true)
            {
                if (fad.ResponseText != "")
                {
                    MemoryObject.select_album_id = "";
                    MemoryObject.select_album_name = fad.ResponseText;
                }
                else
                {
                    // The dialog lists only writable albums; getSelectedAlbumItem maps its index back.
                    AlbumItem al = fad.getSelectedAlbumItem();
                    if (fad.albumselidx > 1)
                    {
                        MemoryObject.select_album_id = al.Aid;
                        MemoryObject.select_album_name = al.Name;
                    }
                }
                AddPhotoToAlbum();
            }
        }

        /// <summary>
        /// Sends the selected fids either to an existing album (modifyAlbum "add") when an album id
        /// is set, or to a new album named select_album_name. The trailing comma from
        /// getSelectedFids is cut first, so "12,15," becomes "12,15". A length of 1 or less means
        /// no fid, and the user is told nothing is selected.
        /// </summary>
        private void AddPhotoToAlbum()
        {
            var fids = getSelectedFids();
            if (fids.Length > 1)
            {
                if (serverInfoManager.instance.ActiveServer == null) return;
                fids = fids.Substring(0, fids.Length - 1);
                if (MemoryObject.select_album_id != "")
                {
                    ZendafenAPI.modifyAlbum(serverInfoManager.instance.ActiveServer, MemoryObject.select_album_id, "add", fids, CBeditA);
                }
                else
                {
                    ZendafenAPI.addAlbum(serverInfoManager.instance.ActiveServer, "", fids, "9", MemoryObject.select_album_name, CBalbum);
                }
                // The busy indicator is shown after the request starts; CBeditA or CBalbum hides
                // it when the reply arrives.
                mainWindowHelper.instance.showBusyIndicator();
            }
            else
            {
                this.dialog.Msg(SyvoTra.Properties.Resources.files_noitemselected, "");
            }
        }

        /// <summary>
        /// Joins the Fid of each selected photo that is still marked selected and has a non-empty
        /// Fid, each followed by a comma; an empty selection gives "".
        /// </summary>
        public string getSelectedFids()
        {
            String fids = "";
            foreach (var key in total_select_dic.Keys.ToList())
            {
                if (total_select_dic[key].isSelect && "" != total_select_dic[key].Fid)
                {
                    fids += total_select_dic[key].Fid + ",";
                }
            }
            return fids;
        }

        /// <summary>
        /// Completion for adding to an existing album. It hides the busy indicator before any
        /// check, so it clears on every outcome. Success shows a message with the selection count
        /// and album name, or a generic done message when no name is known.
        /// </summary>
        public void CBeditA(JObject jsonObj, System.Net.Http.Headers.HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
        {
            mainWindowHelper.instance.hideBusyIndicator();
            if (jsonObj == null)
            {
                dialog.jsonNull();
                return;
            }
            int rtn = jsonObj.GetValue<int>("rtn", -1);
            if (rtn != 0)
            {
                dialog.Msg(SyvoTra.Properties.Resources.mem_addto_fail, SyvoTra.Properties.Resources.login_tryagainlater);
                return;
            }

            string title = (MemoryObject.select_album_name == null || "" == MemoryObject.select_album_name) ? SyvoTra.Properties.Resources.mem_addtoalbum : SyvoTra.Properties.Resources.mem_addto_done;
            int total_select_count = total_select_dic.Count; //clone object to avoid thread conflict
            string content = (MemoryObject.select_album_name == null || "" == MemoryObject.select_album_name) ? SyvoTra.Properties.Resources.mem_addto_done : string.Format(SyvoTra.Properties.Resources.mem_addselecteditemstoalbum, total_select_count.ToString(), MemoryObject.select_album_name);
            dialog.Msg(title, content, false);
        }

        /// <summary>
        /// Completion for creating a new album with the photos; same flow as CBeditA with a
        /// creation-specific failure message.
        /// </summary>
        public void CBalbum(JObject jsonObj, System.Net.Http.Headers.HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
        {
            mainWindowHelper.instance.hideBusyIndicator();
            if (jsonObj == null)
            {
                dialog.jsonNull();
                return;
            }
            int rtn = jsonObj.GetValue<int>("rtn", -1);
            if (rtn != 0)
            {
                dialog.Msg(SyvoTra.Properties.Resources.mem_newalbum_fail, SyvoTra.Properties.Resources.login_tryagainlater);
                return;
            }

            string title = (MemoryObject.select_album_name == null || "" == MemoryObject.select_album_name) ? SyvoTra.Properties.Resources.mem_addtoalbum : SyvoTra.Properties.Resources.mem_addto_done;
            int total_select_count = total_select_dic.Count; //clone object to avoid thread conflict
            string content = (MemoryObject.select_album_name == null || "" == MemoryObject.select_album_name) ? SyvoTra.Properties.Resources.mem_addto_done : string.Format(SyvoTra.Properties.Resources.mem_addselecteditemstoalbum, total_select_count.ToString(), MemoryObject.select_album_name);
            dialog.Msg(title, content, false);
        }
    }
}
