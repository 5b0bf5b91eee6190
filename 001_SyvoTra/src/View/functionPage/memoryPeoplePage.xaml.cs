/*
 * Shows the people albums for the active server and lets the user rename, merge, hide and re-add
 * them. The constructor first fills the list from the local album database, then starts a worker
 * thread whose server reply arrives in CBLAlbum; CBLAlbum gathers items into catelist_t, stores
 * them and hands a filtered copy to the view model on the UI thread. The filter depends on
 * add_people_mode: normal mode shows the leading albums plus an add tile with Aid "-1", and add
 * mode shows the remaining ones. Selections live in total_select_dic keyed by Aid, and are
 * reapplied after each refresh. Merge, hide and add send the selected ids to the server, and their
 * callbacks start a fresh refresh.
 */
using SyvoTra.Helpers;
using static SyvoTra.Helpers.Utilities;
using SyvoTra.Model;
using SyvoTra.Model.baseModel;
using SyvoTra.Module.Dialog;
using SyvoTra.Module.httpAPI;
using SyvoTra.Module.MemoryMgr;
using SyvoTra.View.dialog;
using SyvoTra.ViewModel;
using CommonClass;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SyvoTra.View.functionPage
{
    /// <summary>
    /// Interaction logic for memoryPeoplePage.xaml
    /// </summary>
    public partial class memoryPeoplePage : Page
    {
        /// <summary>
        /// Server uid that was active when the page last loaded its list; it is set again on each
        /// reload.
        /// </summary>
        private string old_uuid = "";
        /// <summary>
        /// Guards initialize so the view model handlers are attached at most once.
        /// </summary>
        private bool bInit = false;
        private Module.Dialog.Dialog dialog;
        /// <summary>
        /// Thread that runs update_albumlist; reloadPage aborts it before starting a new one.
        /// </summary>
        public Thread album_worker = null;
        public Thread thumbnail_worker = null;
        /// <summary>
        /// Seconds since 1970-01-01 UTC taken at the start of a refresh, stamped on every item that
        /// refresh builds and passed to del_album_list afterwards.
        /// </summary>
        private int update_key = 0;
        /// <summary>
        /// List the UI works with; after a refresh it holds the filtered display list, including
        /// the "-1" add tile in normal mode.
        /// </summary>
        ObservableCollection<AlbumItem> catelist = null;
        /// <summary>
        /// Accumulates items from the current server reply; it is replaced with a new empty
        /// collection by update_list_by_thread and locked while touched across threads.
        /// </summary>
        ObservableCollection<AlbumItem> catelist_t = null;
        private memoryPeoplePageViewModel vm;
        /// <summary>
        /// Hover timer that opens the rename prompt after 1500 ms over one item.
        /// </summary>
        Timer _mouseTimer = null;
        Timer _mouseclkTimer = null;
        /// <summary>
        /// Selected albums keyed by Aid; merge, hide and add build their id strings from it.
        /// </summary>
        Dictionary<string, AlbumItem> total_select_dic;
        /// <summary>
        /// When true the list shows the albums left out of the normal view and the buttons switch
        /// to Cancel and Add.
        /// </summary>
        private bool add_people_mode = false;
        /// <summary>
        /// Delays a single click by 250 ms so a double click can cancel it before it toggles a
        /// selection.
        /// </summary>
        private Timer mouseClickTimer;
        /// <summary>
        /// Text of an album name box when it got focus; a rename request is sent only if the item's
        /// name differs from it.
        /// </summary>
        private string focusName = "";
        /// <summary>
        /// Server info copy used by the latest list request; CBLAlbum reads its uuid for items and
        /// database calls.
        /// </summary>
        private FCInfo fcc;

        public memoryPeoplePage()
        {
            InitializeComponent();

            // bInit is false for a new instance, so initialize runs here before any other setup.
            if (!bInit)
            {
                initialize();
            }

            dialog = new Module.Dialog.Dialog();
            // Shared thumbnail state is reset before the database list is shown, so thumbnails of
            // an earlier list are not reused.
            MemoryObject.initObj();
            total_select_dic = new Dictionary<string, AlbumItem>();
            // Cached rows appear immediately while the server refresh below is still pending.
            update_ui_by_db();
            old_uuid = serverInfoManager.instance.activeUID;
            // album_worker is null for a new page, so a server refresh is always started from the
            // constructor.
            if (album_worker == null)
            {
                update_list_by_thread();
            }
            MemoryDownloadMgr.instance.action = true;
        }

        private void initialize()
        {
            // The view model comes from the DataContext set in XAML; without one, none of the
            // navigation or action handlers are connected.
            if (this.DataContext != null)
            {
                vm = (memoryPeoplePageViewModel)this.DataContext;
                if (vm != null)
                {
                    vm.navVideosEventHandler += new memoryPeoplePageViewModel.navVideoHandler(navVideos);
                    vm.navPhotosEventHandler += new memoryPeoplePageViewModel.navPhotosHandler(navPhotos);
                    vm.navGoBackEventHandler += new memoryPeoplePageViewModel.navGoBackHandler(navGoBack);
                    // Merge, Hide and Add commands map to methods that send the current selection
                    // to the server; Cancel shares navGoBack with Go Back.
                    vm.navMergeEventHandler += new memoryPeoplePageViewModel.navMergeHandler(MergeAlbum);
                    vm.navHideEventHandler += new memoryPeoplePageViewModel.navHideHandler(HideAlbum);
                    vm.navCancelEventHandler += new memoryPeoplePageViewModel.navCancelHandler(navGoBack);
                    vm.navAddEventHandler += new memoryPeoplePageViewModel.navAddHandler(AddAlbum);
                }
            }
            bInit = true;
        }

        private void update_albumlist()
        {
            // Example: 1970-01-01 00:01:40 UTC gives update_key 100.
            update_key = (int)DateTime.Now.ToUniversalTime().Subtract(new DateTime(1970, 1, 1)).TotalSeconds;

            if (serverInfoManager.instance.ActiveServer == null) return;
            // A shallow copy gives each request its own object, so a reference comparison in the
            // callback can tell which request is the latest.
            var request = serverInfoManager.instance.ActiveServer.shallowCopy();
            fcc = request;
            // Requests up to 20000 albums starting at 1, with the same "2" argument that the
            // database calls in this page use.
            ZendafenAPI.listAlbum(fcc, "2", 1, 20000, (JObject jsonObj, HttpResponseHeaders headers, WebHeaderCollection wcHeaders) =>
            {
                // A reply to an older request is dropped, since fcc and update_key now belong to the newer one.
                if (!ReferenceEquals(request, fcc)) return;
                CBLAlbum(jsonObj, headers, wcHeaders);
            });
        }

        /// <summary>
        /// Runs when the list reply arrives. On a null reply or a nonzero rtn it shows an error and
        /// leaves the current list as is. Otherwise it builds items, stores them in the database
        /// and thumbnail map, reapplies selections, and then rebuilds the displayed list on the UI
        /// thread.
        /// </summary>
        public void CBLAlbum(JObject jsonObj, HttpResponseHeaders headers, WebHeaderCollection wcHeaders)
        {
            if (jsonObj == null)
            {
                dialog.jsonNull();
                return;
            }
            int rtn = jsonObj.GetValue<int>("rtn", -1);
            if (rtn != 0)
            {
                dialog.Msg(Properties.Resources.errorcodemsg1003, Properties.Resources.login_tryagainlater);
                return;
            }

            // A reply without album_item ends the refresh here, so neither the database nor the
            // view is touched.
            JToken temp = jsonObj.GetValue("album_item");
            if (temp == null) return;

            var match_list = new ObservableCollection<AlbumItem>();

            foreach (var obj in temp)
            {
                string id = obj.GetValue("album_id", "");
                // Entries without an album_id are skipped entirely.
                if (!(id == null || id == ""))
                {
                    var item = new AlbumItem();
                    item.Aid = id;
                    item.Type = obj.GetValue("album_type", "");
                    item.Owner = obj.GetValue("album_owner", "");
                    item.Name = obj.GetValue("album_name", "");
                    // Share is true only for the exact string "True"; a missing field defaults to
                    // "True", and any other text gives false.
                    item.Share = obj.GetValue("shared", "True") == "True" ? true : false;
                    item.Count = obj.GetValue("album_count", 0);
                    item.Union2 = obj.GetValue("album_union", "");
                    item.Hide = obj.GetValue("album_hide", "");
                    item.Path = obj.GetValue("file_path", "");
                    item.Perm = obj.GetValue("permission", "");
                    string file_date = obj.GetValue("file_date", "0");
                    // An empty file_date counts as 0; a missing one defaults to "0".
                    item.Date = file_date == "" ? 0 : Convert2.ToInt32(file_date);
                    // Comment follows the same rule as Share and is stored as 1 or 0.
                    item.Comment = obj.GetValue("comment", "True") == "True" ? 1 : 0;
                    item.Country = obj.GetValue("country", "");
                    item.City = obj.GetValue("city", "");
                    item.District = obj.GetValue("district", "");
                    item.Latitude = obj.GetValue("latitude", "");
                    item.Longitude = obj.GetValue("longitude", "");
                    item.UpdateKey = update_key;
                    item.uuid = fcc.uuid;
                    // Cache key is the MD5 of the file path computed by imageCacheHelper.
                    item.Cache = imageCacheHelper.getMD5(item.Path);
                    match_list.Add(item);
                    // catelist_t is locked for each add because the UI thread copies it under the
                    // same lock later in this callback.
                    lock (catelist_t)
                    {
                        catelist_t.Add(item);
                    }
                }
            }
            if (fcc == null) return;
            // The whole batch is written to the database before the UI is updated, so the next
            // page load can show it from update_ui_by_db.
            MemoryMgrDB.update_album_list(fcc.uuid, match_list);

            lock (MemoryObject.memory_album_thumb_dic)
            {
                foreach (var item in match_list)
                {
                    // When two albums share a path, only the first one is registered for the
                    // thumbnail; empty paths are ignored.
                    if (item.Path != null && item.Path != "" && !MemoryObject.memory_album_thumb_dic.ContainsKey(item.Path))
                    {
                        MemoryObject.memory_album_thumb_dic.Add(item.Path, item);
                    }
                }
            }

            // Items are new objects with isSelect false, so this marks the ones whose Aid is still
            // in total_select_dic and keeps a selection across refreshes.
            update_isselect(catelist_t);

            // Collection and control changes must run on the UI thread, so they are queued to the
            // dispatcher.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (catelist_t != null)
                {
                    lock (catelist_t)
                    {
                        // A copy is taken so the list bound to the view is not the one other
                        // threads keep adding to.
                        catelist = new ObservableCollection<AlbumItem>(catelist_t);
                    }
                }
                ObservableCollection<AlbumItem> dbinlist;
                if (!add_people_mode)
                {
                    dbinlist = get_display_album_list(catelist);
                    bool isAdd = false;
                    // The add tile is inserted only when the filter dropped at least one album.
                    // Example: 40 albums with Hide "0" leave 31 in the display list, so the add
                    // tile goes first; with 10 such albums nothing is dropped and no tile is
                    // added.
                    if (dbinlist.Count == catelist.Count)
                    {
                        isAdd = true;
                    }
                    if (!isAdd)
                    {
                        var item = new AlbumItem();
                        item.Aid = "-1";
                        item.Name = Properties.Resources.mem_addpeople;
                        item.Count = 0;
                        dbinlist.Insert(0, item);
                    }
                }
                else
                {
                    dbinlist = get_addpeople_album_list(catelist);
                }
                catelist = dbinlist;
                stp_no_album.Visibility = Visibility.Collapsed;
                lv_album.Visibility = Visibility.Visible;

                // Per-view thumbnail state is cleared under the dictionary lock because the album
                // list is replaced below.
                lock (MemoryObject.memory_album_thumb_view_dic)
                {
                    MemoryObject.memory_album_thumb_view_dic.Clear();
                    MemoryObject.memory_album_thumb_view_stack.Clear();
                }
                vm.albumlist = catelist;
                // The property change is raised by hand so the bound list picks up the new
                // collection.
                vm.RaisePropertyChanged("albumlist");
            }));

            // Passes the same fcc.uuid, update_key and "2" used for this refresh to the database
            // helper after the UI work is queued.
            MemoryMgrDB.del_album_list(fcc.uuid, update_key, "2");
        }

        /// <summary>
        /// Reloads the page for the current server: resets the shared thumbnail maps, shows the
        /// database list again and restarts the server refresh. Nothing happens when there is no
        /// active server.
        /// </summary>
        public void reloadPage()
        {
            if (serverInfoManager.instance.ActiveServer == null) return;

            old_uuid = serverInfoManager.instance.activeUID;
            // Raises visAlbum so bindings that depend on it are read again.
            vm.RaisePropertyChanged("visAlbum");
            MemoryObject.initObj();

            lock (MemoryObject.memory_album_thumb_view_dic)
            {
                MemoryObject.memory_album_thumb_view_dic.Clear();
                MemoryObject.memory_album_thumb_view_stack.Clear();
                MemoryObject.memory_album_thumb_dic.Clear();
            }

            update_ui_by_db();
            // The previous worker is aborted before the new one starts, so only one refresh thread
            // is kept in album_worker.
            if (album_worker != null)
            {
                album_worker.Abort();
            }
            update_list_by_thread();
        }

        /// <summary>
        /// Starts a server refresh. catelist_t is replaced first, so items from an earlier reply
        /// are not mixed into this one; the worker thread only sends the request, and the result
        /// arrives in CBLAlbum.
        /// </summary>
        private void update_list_by_thread()
        {
            catelist_t = new ObservableCollection<AlbumItem>();

            album_worker = new Thread(update_albumlist);
            album_worker.Start();
        }

        /// <summary>
        /// Fills the list from the local database for the active server, using the same mode
        /// filtering and add tile rule as CBLAlbum. A null result shows the empty placeholder panel
        /// in place of the list.
        /// </summary>
        private void update_ui_by_db()
        {
            if (serverInfoManager.instance.ActiveServer == null) return;

            catelist = MemoryMgrDB.get_album_list(serverInfoManager.instance.ActiveServer.uuid, "2");
            // Selections are cleared because the items below are new objects loaded from the
            // database.
            total_select_dic.Clear();
            if (catelist != null)
            {
                ObservableCollection<AlbumItem> dbinlist;
                if (!add_people_mode)
                {
                    dbinlist = get_display_album_list(catelist);
                    bool isAdd = false;
                    if (dbinlist.Count == catelist.Count)
                    {
                        isAdd = true;
                    }
                    if (!isAdd)
                    {
                        var item = new AlbumItem();
                        item.Aid = "-1";
                        item.Name = Properties.Resources.mem_addpeople;
                        item.Count = 0;
                        dbinlist.Insert(0, item);
                    }
                }
                else
                {
                    dbinlist = get_addpeople_album_list(catelist);
                }
                catelist = dbinlist;
                stp_no_album.Visibility = Visibility.Collapsed;
                lv_album.Visibility = Visibility.Visible;
                vm.albumlist = catelist;
            }
            else
            {
                stp_no_album.Visibility = Visibility.Visible;
                lv_album.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Navigation is queued on the dispatcher, and the target page's reloadPage runs after the
        /// Navigate call.
        /// </summary>
        private void navVideos()
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                Page page = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.MEMORIESVIDEO);
                this.NavigationService.Navigate(page);
                ((memoryVideoPage)page).reloadPage();
            }));
        }

        private void ListViewItem_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
        }

        private void ListViewItem_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Toggles one item's selection and its entry in total_select_dic, after disposing the
        /// click timer that called it.
        /// </summary>
        private void timerSelectAlbum(Object stateInfo)
        {
            if (_mouseclkTimer != null)
            {
                _mouseclkTimer.Dispose();
                _mouseclkTimer = null;
            }
            var item = stateInfo as AlbumItem;
            if (item.isSelect)
            {
                item.isSelect = false;
                total_select_dic.Remove(item.Aid);
            }
            else
            {
                item.isSelect = true;
                total_select_dic.Add(item.Aid, item);
            }
            item.RaisePropertyChanged("isSelect");
        }

        private void ListViewItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Starts a 1500 ms hover timer for the item under the mouse; any earlier timer is disposed
        /// first, and the "-1" add tile never gets one.
        /// </summary>
        private void ListViewItem_MouseEnter(object sender, MouseEventArgs e)
        {
            if (_mouseTimer != null)
            {
                _mouseTimer.Dispose();
                _mouseTimer = null;
            }
            var item = (sender as ListViewItem).Content as AlbumItem;
            if (item.Aid == "-1")
            {
                return;
            }
            _mouseTimer = new Timer(new TimerCallback(timerChangeAlbumName), item, 1500, 0);
        }

        /// <summary>
        /// Leaving the item before 1500 ms disposes the timer, so the rename prompt does not open.
        /// </summary>
        private void ListViewItem_MouseLeave(object sender, MouseEventArgs e)
        {
            if (_mouseTimer != null)
            {
                _mouseTimer.Dispose();
                _mouseTimer = null;
            }
        }

        /// <summary>
        /// Runs on a timer thread after the hover delay and opens the rename prompt on the UI
        /// thread. An empty or blank answer changes nothing; otherwise the item shows the new name
        /// at once and the trimmed text is sent to the server, with the busy indicator shown until
        /// CBrenAb runs.
        /// </summary>
        private void timerChangeAlbumName(Object stateInfo)
        {
            if (_mouseTimer != null)
            {
                _mouseTimer.Dispose();
                _mouseTimer = null;
            }
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                promptDialog dlg;
                dlg = new promptDialog(Properties.Resources.mem_newalbum_des);
                dlg.Owner = App.Current.MainWindow;
                dlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                if (dlg.ShowDialog() == true)
                {
                    if ("" == dlg.ResponseText)
                    {
                        return;
                    }
                    if (vm != null && dlg.ResponseText.Trim() != "")
                    {
                        var abitem = stateInfo as AlbumItem;
                        // Name is set to the untrimmed text, while the server receives the trimmed
                        // one.
                        abitem.Name = dlg.ResponseText;
                        abitem.RaisePropertyChanged("Name");

                        if (serverInfoManager.instance.ActiveServer == null) return;
                        mainWindowHelper.instance.showBusyIndicator();
                        ZendafenAPI.renAlbum(serverInfoManager.instance.ActiveServer, abitem.Aid, dlg.ResponseText.Trim(), CBrenAb);
                    }
                }
            }));
        }

        /// <summary>
        /// Ends a rename from the hover prompt: the busy indicator is hidden in all three paths,
        /// and an error message is shown on a null reply or a nonzero rtn.
        /// </summary>
        public void CBrenAb(JObject jsonObj, HttpResponseHeaders headers, WebHeaderCollection wcHeaders)
        {
            if (jsonObj == null)
            {
                mainWindowHelper.instance.hideBusyIndicator();
                dialog.jsonNull();
                return;
            }
            int rtn = jsonObj.GetValue("rtn", -1);
            if (rtn != 0)
            {
                mainWindowHelper.instance.hideBusyIndicator();
                dialog.Msg(Properties.Resources.files_rename_fail, Properties.Resources.login_tryagainlater);
                return;
            }
            mainWindowHelper.instance.hideBusyIndicator();
        }

        private void navPhotos()
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                Page page = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.MEMORIESPHOTO);
                this.NavigationService.Navigate(page);
                ((memoryPhotoPage)page).reloadPage();
            }));
        }

        /// <summary>
        /// Outside add mode this goes back in the navigation history and reloads the album page. In
        /// add mode it only leaves the mode: Merge and Hide return, Cancel and Add hide, the
        /// selection is cleared and the list is refreshed.
        /// </summary>
        private void navGoBack()
        {
            if (!add_people_mode)
            {
                if (this.NavigationService.CanGoBack)
                {
                    this.NavigationService.GoBack();
                    ((memoryAlbumPage)pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.MEMORIESALBUM)).reloadPage();
                }
            }
            else
            {
                add_people_mode = false;
                btnMerge.Visibility = Visibility.Visible;
                btnHide.Visibility = Visibility.Visible;
                btnCancel.Visibility = Visibility.Collapsed;
                btnAdd.Visibility = Visibility.Collapsed;
                total_select_dic.Clear();
                update_list_by_thread();
            }
        }

        /// <summary>
        /// Merges the selected albums with a single add call. Ids are joined in order of descending
        /// Count and the name is the first non-empty one in that order. Example: A (Count 10, name
        /// "") and B (Count 5, name "Ann") give ids "A,B" and the name "Ann".
        /// </summary>
        private void MergeAlbum()
        {
            if (total_select_dic.Count == 0)
            {
                dialog.Msg(Properties.Resources.files_noitemselected, "");
                return;
            }
            string ids = "";
            foreach (var item in total_select_dic.Values.ToList().OrderByDescending(f => f.Count))
            {
                ids += item.Aid + ",";
            }

            string aname = "";
            foreach (var item in total_select_dic.Values.ToList().OrderByDescending(f => f.Count))
            {
                if (item.Name != "")
                {
                    aname = item.Name;
                    break;
                }
            }
            // Every id is followed by a comma, so this drops the last one.
            if (ids.Length > 1)
            {
                ids = ids.Substring(0, ids.Length - 1);
            }

            if (serverInfoManager.instance.ActiveServer == null) return;
            ZendafenAPI.addAlbum(serverInfoManager.instance.ActiveServer, ids, "", "2", aname, CBaddAb);
            mainWindowHelper.instance.showBusyIndicator();
        }

        /// <summary>
        /// Only Return and Escape do anything. Escape restores the box from the item's Name. Return
        /// renames on the server when the item's Name differs from the text captured on focus, and
        /// otherwise moves focus to the next element.
        /// </summary>
        private void btnAlbumName_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key != Key.Return && e.Key != Key.Escape)
            {
                return;
            }
            var txtbox = sender as TextBox;
            string tag = (string)txtbox.Tag;
            string tag_name = txtbox.Text;
            foreach (var item in catelist)
            {
                if (item.Aid == tag)
                {
                    if (e.Key == Key.Escape)
                    {
                        txtbox.Text = item.Name;
                        item.RaisePropertyChanged("Name");
                        return;
                    }
                    if (e.Key == Key.Return)
                    {
                        if (item.Name != focusName)
                        {
                            if (serverInfoManager.instance.ActiveServer == null) return;
                            mainWindowHelper.instance.showBusyIndicator();
                            // On success the list is refreshed from the server and the busy
                            // indicator is hidden.
                            ZendafenAPI.renAlbum(serverInfoManager.instance.ActiveServer, item.Aid, tag_name.Trim(), (JObject jsonObj, HttpResponseHeaders fcheaders, WebHeaderCollection wcHeaders) => {
                                if (jsonObj == null)
                                {
                                    dialog.jsonNull();
                                    return;
                                }
                                int rtn = jsonObj.GetValue("rtn", -1);
                                if (rtn != 0)
                                {
                                    dialog.Msg(Properties.Resources.files_rename_fail, Properties.Resources.login_tryagainlater);
                                    return;
                                }
                                update_list_by_thread();
                                mainWindowHelper.instance.hideBusyIndicator();
                            });
                        }
                        else
                        {
                            txtbox.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Records the box text on focus; KeyDown and LostFocus compare the item's Name with it to
        /// decide whether a rename request is needed.
        /// </summary>
        private void btnAlbumName_GotFocus(object sender, RoutedEventArgs e)
        {
            var txtbox = sender as TextBox;
            string tag = (string)txtbox.Tag;
            string tag_name = txtbox.Text;
            focusName = tag_name;
        }

        /// <summary>
        /// Sends a rename when focus leaves a name box and the matching item's Name no longer
        /// equals the focused text. The request uses the trimmed box text and refreshes the list on
        /// success.
        /// </summary>
        private void btnAlbumName_LostFocus(object sender, RoutedEventArgs e)
        {
            var txtbox = sender as TextBox;
            string tag = (string)txtbox.Tag;
            string tag_name = txtbox.Text;
            foreach (var item in catelist)
            {
                if (item.Aid == tag)
                {
                    if (item.Name != focusName)
                    {
                        if (serverInfoManager.instance.ActiveServer == null) return;
                        mainWindowHelper.instance.showBusyIndicator();
                        ZendafenAPI.renAlbum(serverInfoManager.instance.ActiveServer, item.Aid, tag_name.Trim(), (JObject jsonObj, HttpResponseHeaders fcheaders, WebHeaderCollection wcHeaders) => {
                            if (jsonObj == null)
                            {
                                dialog.jsonNull();
                                return;
                            }
                            int rtn = jsonObj.GetValue("rtn", -1);
                            if (rtn != 0)
                            {
                                dialog.Msg(Properties.Resources.files_rename_fail, Properties.Resources.login_tryagainlater);
                                return;
                            }
                            update_list_by_thread();
                            mainWindowHelper.instance.hideBusyIndicator();
                        });
                    }
                }
            }
        }

        /// <summary>
        /// A click only starts a 250 ms timer with the button as state; the selection changes when
        /// the timer fires unless a double click disposes it first.
        /// </summary>
        private void btnImg_Click(object sender, RoutedEventArgs e)
        {
            if (mouseClickTimer != null)
            {
                mouseClickTimer.Dispose();
                mouseClickTimer = null;
            }
            mouseClickTimer = new Timer(new TimerCallback(mouseWaitTimer_Tick), sender, 250, 0);
        }

        /// <summary>
        /// Runs on a timer thread and toggles the clicked album's selection on the UI thread, using
        /// the button Tag as the Aid. The "-1" add tile is never added to the selection.
        /// </summary>
        private void mouseWaitTimer_Tick(Object stateInfo)
        {
            if (mouseClickTimer != null)
            {
                mouseClickTimer.Dispose();
                mouseClickTimer = null;
            }
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                var tag = (string)(stateInfo as Button).Tag;
                if (total_select_dic.ContainsKey(tag))
                {
                    total_select_dic.Remove(tag);
                    foreach (var item in catelist)
                    {
                        if (item.Aid == tag)
                        {
                            if (item.Aid == "-1")
                            {
                                return;
                            }
                            item.isSelect = false;
                            item.RaisePropertyChanged("isSelect");
                            break;
                        }
                    }
                }
                else
                {
                    foreach (var item in catelist)
                    {
                        if (item.Aid == tag)
                        {
                            if (item.Aid == "-1")
                            {
                                return;
                            }
                            item.isSelect = true;
                            item.RaisePropertyChanged("isSelect");
                            total_select_dic.Add(item.Aid, item);
                            break;
                        }
                    }
                }
            }));
        }

        /// <summary>
        /// A left double click cancels the pending single click. The add tile switches the page
        /// into add mode and refreshes, and any other album opens its detail page.
        /// </summary>
        private void btnImg_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
            {
                if (mouseClickTimer != null)
                {
                    mouseClickTimer.Dispose();
                    mouseClickTimer = null;
                }
                e.Handled = true;
                var tag = (string)(sender as Button).Tag;
                if (tag != "-1")
                {
                    foreach (var item in catelist)
                    {
                        if (item.Aid == tag)
                        {
                            this.NavigationService.Navigate(new memoryAlbumDetailPage(item, true));
                            return;
                        }
                    }
                }
                else
                {
                    add_people_mode = true;
                    btnMerge.Visibility = Visibility.Collapsed;
                    btnHide.Visibility = Visibility.Collapsed;
                    btnCancel.Visibility = Visibility.Visible;
                    btnAdd.Visibility = Visibility.Visible;
                    total_select_dic.Clear();
                    // The refresh rebuilds the list with get_addpeople_album_list because
                    // add_people_mode is now true.
                    update_list_by_thread();
                }
            }
        }

        private void btnZoom_Click(object sender, RoutedEventArgs e)
        {
            popupZoom.IsOpen = true;
        }

        /// <summary>
        /// Ends a merge: on success the selection is cleared, the busy indicator hidden and the
        /// list refreshed; on failure the selection is kept and an error is shown.
        /// </summary>
        public void CBaddAb(JObject jsonObj, HttpResponseHeaders headers, WebHeaderCollection wcHeaders)
        {
            if (jsonObj == null)
            {
                mainWindowHelper.instance.hideBusyIndicator();
                dialog.jsonNull();
                return;
            }
            int rtn = jsonObj.GetValue("rtn", -1);
            if (rtn != 0)
            {
                mainWindowHelper.instance.hideBusyIndicator();
                dialog.Msg(Properties.Resources.mem_merge_fail, Properties.Resources.login_tryagainlater);
                return;
            }
            total_select_dic.Clear();
            mainWindowHelper.instance.hideBusyIndicator();
            update_list_by_thread();
        }

        /// <summary>
        /// Sends the selected Aids, joined with commas in dictionary order, to hideAlbum with true;
        /// the reply is handled by CBhideAb.
        /// </summary>
        private void HideAlbum()
        {
            if (total_select_dic.Count == 0)
            {
                dialog.Msg(Properties.Resources.files_noitemselected, "");
                return;
            }
            string ids = "";
            foreach (var id in total_select_dic.Keys.ToList())
            {
                ids += id + ",";
            }
            if (ids.Length > 1)
            {
                ids = ids.Substring(0, ids.Length - 1);
            }

            if (serverInfoManager.instance.ActiveServer == null) return;
            ZendafenAPI.hideAlbum(serverInfoManager.instance.ActiveServer, ids, true, CBhideAb);
            mainWindowHelper.instance.showBusyIndicator();
        }

        /// <summary>
        /// Shared by HideAlbum and AddAlbum. On success it leaves add mode if it was on, clears the
        /// selection and starts a refresh; on a null reply or a nonzero rtn it only shows an error.
        /// </summary>
        public void CBhideAb(JObject jsonObj, HttpResponseHeaders headers, WebHeaderCollection wcHeaders)
        {
            if (jsonObj == null)
            {
                dialog.jsonNull();
                return;
            }
            int rtn = jsonObj.GetValue("rtn", -1);
            if (rtn != 0)
            {
                dialog.Msg(Properties.Resources.mem_hide_fail, Properties.Resources.login_tryagainlater);
                return;
            }
            mainWindowHelper.instance.hideBusyIndicator();
            if (add_people_mode)
            {
                // The flag is set after the button update is queued; the update is sent to the
                // dispatcher because this callback may run off the UI thread.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    btnMerge.Visibility = Visibility.Visible;
                    btnHide.Visibility = Visibility.Visible;
                    btnCancel.Visibility = Visibility.Collapsed;
                    btnAdd.Visibility = Visibility.Collapsed;
                }));
                add_people_mode = false;
            }
            total_select_dic.Clear();
            update_list_by_thread();
        }

        /// <summary>
        /// Same id building as HideAlbum, but hideAlbum is called with false, for the albums picked
        /// in add mode.
        /// </summary>
        private void AddAlbum()
        {
            if (total_select_dic.Count == 0)
            {
                dialog.Msg(Properties.Resources.files_noitemselected, "");
                return;
            }
            string ids = "";
            foreach (var id in total_select_dic.Keys.ToList())
            {
                ids += id + ",";
            }
            if (ids.Length > 1)
            {
                ids = ids.Substring(0, ids.Length - 1);
            }

            if (serverInfoManager.instance.ActiveServer == null) return;
            ZendafenAPI.hideAlbum(serverInfoManager.instance.ActiveServer, ids, false, CBhideAb);
            mainWindowHelper.instance.showBusyIndicator();
        }

        /// <summary>
        /// Builds the normal view from the albums sorted by descending Count. Every item with Hide
        /// "3" is kept; items with Hide "0" are kept until 31 have been taken; all others are left
        /// out. Returns null for a null list.
        /// </summary>
        private ObservableCollection<AlbumItem> get_display_album_list(ObservableCollection<AlbumItem> inlist)
        {
            if (inlist == null)
            {
                return null;
            }

            var dbinlist = new ObservableCollection<AlbumItem>();

            int idx = 0;
            foreach (var item in inlist.OrderByDescending(f => f.Count))
            {
                if (item.Hide == "3")
                {
                    dbinlist.Add(item);
                    continue;
                }
                if (item.Hide == "0" && idx < 31)
                {
                    dbinlist.Add(item);
                    idx++;
                    continue;
                }
            }
            return dbinlist;
        }

        /// <summary>
        /// Hides the busy indicator 100 ms after the page loads, on a pool thread.
        /// </summary>
        private void pageRoot_Loaded(object sender, RoutedEventArgs e)
        {
            Task.Run(() =>
            {
                Thread.Sleep(100);
                mainWindowHelper.instance.hideBusyIndicator();
            });
        }

        /// <summary>
        /// Builds the add mode list as the albums get_display_album_list leaves out, in the same
        /// order: items with Hide "3" are dropped, the first 31 items with Hide "0" are skipped,
        /// and everything else is kept. Example: 35 albums with Hide "0" give the 4 with the lowest
        /// Count.
        /// </summary>
        private ObservableCollection<AlbumItem> get_addpeople_album_list(ObservableCollection<AlbumItem> inlist)
        {
            if (inlist == null)
            {
                return null;
            }

            var dbinlist = new ObservableCollection<AlbumItem>();

            int idx = 0;
            foreach (var item in inlist.OrderByDescending(f => f.Count))
            {
                if (item.Hide == "3")
                {
                    continue;
                }
                else if (item.Hide == "0" && idx < 31)
                {
                    idx++;
                }
                else
                {
                    dbinlist.Add(item);
                }
            }
            return dbinlist;
        }

        /// <summary>
        /// Brings isSelect on each item into line with total_select_dic, locking the list because
        /// CBLAlbum passes catelist_t, which is shared with the UI copy step.
        /// </summary>
        private void update_isselect(ObservableCollection<AlbumItem> itemlist)
        {
            if (itemlist == null)
            {
                return;
            }
            lock (itemlist)
            {
                foreach (var item in itemlist)
                {
                    if (item.isSelect)
                    {
                        item.isSelect = false;
                    }
                    if (total_select_dic.ContainsKey(item.Aid))
                    {
                        item.isSelect = true;
                    }
                }
            }
        }
    }
}
