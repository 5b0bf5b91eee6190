/*
 * Shows the active server's album list and handles selecting, renaming, deleting and downloading
 * albums. reloadPage first fills the list from the local database through update_ui_by_db. It then
 * starts a worker thread that fetches the album list from the server, writes it to the database
 * and swaps the shown list on the dispatcher. Both paths pass the list through
 * get_albumowner_list, which groups albums by owner and inserts owner header rows. The selection
 * lives in total_select_dic, keyed by album id, and the download, delete, rename and info actions
 * all read it; the view model raises navigation and command events that initialize wires to this
 * page's handlers.
 */
using SyvoTra.Helpers;
using static SyvoTra.Helpers.Utilities;
using SyvoTra.Model;
using SyvoTra.Model.baseModel;
using SyvoTra.Module.Dialog;
using SyvoTra.Module.DownloadMgr;
using SyvoTra.Module.httpAPI;
using SyvoTra.Module.MemoryMgr;
using SyvoTra.Module.SettingMgr;
using SyvoTra.View.dialog;
using CommonClass;
using Microsoft.WindowsAPICodePack.Dialogs;
using Newtonsoft.Json.Linq;
using SyvoTra.Properties;
using SyvoTra.ViewModel;
using System;
using Alphaleonis.Win32.Filesystem;
using ApolloMessages = SyvoTra.Properties.Resources;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Net.Http.Headers;
using System.Net;


namespace SyvoTra.View.functionPage
{
    /// <summary>
    /// memoryAlbumPage.xaml 的互動邏輯
    /// </summary>
    public partial class memoryAlbumPage : Page
    {
        /// <summary>
        /// Set once initialize has run, so the view-model handlers are attached at most once per
        /// page instance.
        /// </summary>
        bool bInit = false;
        Dialog dialog;
        /// <summary>
        /// Thread running update_albumlist; update_list_by_thread creates a new one for each
        /// refresh.
        /// </summary>
        public Thread album_worker = null;
        /// <summary>
        /// Whole seconds since the Unix epoch at the start of the latest refresh. It is stamped on
        /// every parsed AlbumItem and passed to del_album_list once the update is written.
        /// </summary>
        int update_key = 0;

        /// <summary>
        /// catelist is the collection bound to vm.albumlist on the UI thread. catelist_t is filled
        /// by the worker and copied into catelist inside the dispatcher callback, so the worker
        /// never edits the bound collection.
        /// </summary>
        ObservableCollection<AlbumItem> catelist = null;
        ObservableCollection<AlbumItem> catelist_t = null;

        /// <summary>
        /// People albums (type "2") read from the database; only the first four supply the
        /// peopleImage thumbnails.
        /// </summary>
        ObservableCollection<AlbumItem> peopleList = null;
        memoryAlbumPageViewModel vm;
        /// <summary>
        /// One-shot timer that delays single-click handling by 250 ms so that a double click can
        /// cancel it.
        /// </summary>
        Timer mouseClickTimer;

        /// <summary>
        /// Current selection, keyed by album id (Aid). It survives list refreshes because
        /// update_isselect re-applies it to the newly built items.
        /// </summary>
        Dictionary<string, AlbumItem> total_select_dic = null;

        /// <summary>
        /// isThreadAlive marks a running worker and thread_quit asks that worker to stop. The
        /// worker polls thread_quit between items and after the database write, and isThreadAlive
        /// is cleared when update_albumlist2 returns.
        /// </summary>
        private bool isThreadAlive = false;
        private bool thread_quit = false;

        /// <summary>
        /// UID of the server whose albums were last shown; reloadPage compares it with the active
        /// UID to detect a server switch.
        /// </summary>
        string old_uuid = "";
        /// <summary>
        /// Last vertical scroll offset, captured by ScrollViewer_ScrollChanged and restored by
        /// initScrollView after the list is rebound.
        /// </summary>
        private double vOffset = 0.0;
        private bool isInitScrollviewer = false;
        /// <summary>
        /// rename_source holds the name as it was when editing began; it restores the text on
        /// cancel or failure and selects the old database row. rename_det holds the new name being
        /// sent.
        /// </summary>
        string rename_source = "";
        string rename_det = "";

        /// <summary>
        /// Set by update_ui_by_db from the "smartalbum" setting: true reads types "3" and "9" from
        /// the database, false reads only "9".
        /// </summary>
        bool isSmartAlbum = true;


        public memoryAlbumPage()
        {
            InitializeComponent();
            // This runs after InitializeComponent, so a DataContext set in the markup is already
            // available; the rest of the page relies on the vm assigned here.
            if (!bInit)
            {
                initialize();
            }

            dialog = new Dialog();
            MemoryObject.initObj();
            total_select_dic = new Dictionary<string, AlbumItem>();
            // Records the current server so the first reloadPage does not treat it as a server
            // switch.
            old_uuid = serverInfoManager.instance.activeUID;

            MemoryDownloadMgr.instance.action = true;
            // A class handler fires for every ListViewItem in the application, not only the ones
            // in this page's list, and each new page instance registers one more.
            EventManager.RegisterClassHandler(typeof(ListViewItem), UIElement.MouseRightButtonDownEvent, new RoutedEventHandler(this.OnMouseRightButtonDown));
        }

        /// <summary>
        /// Casts the DataContext to memoryAlbumPageViewModel and subscribes this page's methods to
        /// the view model's navigation and command events. A null DataContext leaves vm unset and
        /// nothing subscribed.
        /// </summary>
        private void initialize()
        {
            if (this.DataContext != null)
            {
                vm = (memoryAlbumPageViewModel)this.DataContext;

                if (vm != null)
                {
                    vm.navVideosEventHandler += new memoryAlbumPageViewModel.navVideoHandler(navVideos);
                    vm.navPhotosEventHandler += new memoryAlbumPageViewModel.navPhotosHandler(navPhotos);
                    vm.navAddEventHandler += new memoryAlbumPageViewModel.navAddHandler(AddAlbum);
                    vm.navDelEventHandler += new memoryAlbumPageViewModel.navDelHandler(DelItemPrompt);
                    vm.navGoBackEventHandler += new memoryAlbumPageViewModel.navGoBackHandler(navGoBack);
                    vm.navPeopleEventHandler += new memoryAlbumPageViewModel.navPeopleHandler(navPeople);
                    vm.navFavoriteEventHandler += new memoryAlbumPageViewModel.navFavoriteHandler(navFavorite);
                    vm.navPlaceEventHandler += new memoryAlbumPageViewModel.navPlaceHandler(navPlace);
                    vm.navDLEventHandler += new memoryAlbumPageViewModel.navDLHandler(DownloadPrompt);
                    vm.navDownloadToUSBEventHandler += new memoryAlbumPageViewModel.navDownloadToUSBHandler(DownloadToUSBPrompt);
                }
            }

            bInit = true;

        }
        /// <summary>
        /// Runs on album_worker. The shared album data is refreshed first; update_albumlist2 then
        /// blocks the worker until the album list reply has been handled.
        /// </summary>
        void update_albumlist()
        {
            // This function is used to download from Server, and insert into the local DB.
            sharedAlbumManager.Instance.updateData();
            update_albumlist2();
        }


        /// <summary>
        /// Requests album types "1,2,3,9" with up to 30000 entries and waits on manualEvent until
        /// the callback finishes. The worker therefore stays alive, and isThreadAlive stays true,
        /// for the whole request.
        /// </summary>
        void update_albumlist2()
        {
            // Each return path inside the callback sets this event, so WaitOne returns once the
            // callback has run; the handle checks avoid setting a closed handle.
            ManualResetEvent manualEvent = new ManualResetEvent(false);
            if (serverInfoManager.instance.ActiveServer == null)
            {
                return;
            }
            FCInfo fcc = serverInfoManager.instance.ActiveServer.shallowCopy();
            ZendafenAPI.listAlbum(fcc, "1,2,3,9", 1, 30000, (JObject jsonObj, HttpResponseHeaders headers, WebHeaderCollection wcHeaders) =>
            {
                if (jsonObj == null)
                {
                    // On a null reply, dialog.jsonNull is shown and the database and shown list
                    // are left unchanged.
                    dialog.jsonNull();
                    if ((manualEvent != null) && (!manualEvent.SafeWaitHandle.IsInvalid && !manualEvent.SafeWaitHandle.IsClosed))
                    {
                        manualEvent.Set();
                    }
                    return;
                }

                // 失敗
                int rtn = jsonObj.GetValue<int>("rtn", -1);
                // rtn defaults to -1, so a reply without that field counts as a failure.
                if (rtn != 0)
                {
                    dialog.Msg(ApolloMessages.errorcodemsg1003, ApolloMessages.login_tryagainlater);
                    if ((manualEvent != null) && (!manualEvent.SafeWaitHandle.IsInvalid && !manualEvent.SafeWaitHandle.IsClosed))
                    {
                        manualEvent.Set();
                    }
                    return;
                }

                //Update DB
                JToken jsonItem = jsonObj.GetValue("album_item");
                if (jsonItem == null)
                {
                    if ((manualEvent != null) && (!manualEvent.SafeWaitHandle.IsInvalid && !manualEvent.SafeWaitHandle.IsClosed))
                    {
                        manualEvent.Set();
                    }
                    return;
                }
                ObservableCollection<AlbumItem> allist = new ObservableCollection<AlbumItem>();
                foreach (JToken item in jsonItem)
                {
                    // Checked before each entry so that an unload or reload stops parsing quickly;
                    // a partial list is neither stored nor shown.
                    if (thread_quit)
                    {
                        if ((manualEvent != null) && (!manualEvent.SafeWaitHandle.IsInvalid && !manualEvent.SafeWaitHandle.IsClosed))
                        {
                            manualEvent.Set();
                        }
                        return;
                    }
                    String aid = item.GetValue<String>("album_id", "");

                    // Entries without an album id are skipped, since Aid is the key of the
                    // selection dictionary.
                    if (aid == null || aid == "")
                    {
                        continue;
                    }

                    AlbumItem mItem = new AlbumItem();

                    mItem.Aid = aid;
                    mItem.Type = item.GetValue<String>("album_type", "");
                    mItem.Owner = item.GetValue<String>("album_owner", "");
                    mItem.Name = item.GetValue<String>("album_name", "");
                    // "shared" and "comment" default to "True" when missing. Only the exact string
                    // "True" gives true, so "true" or "1" gives false.
                    mItem.Share = (item.GetValue<String>("shared", "True") == "True" ? true : false);
                    string cnt = item.GetValue<String>("album_count", "");
                    // Empty counts and dates become 0 and are not passed to Convert2.
                    mItem.Count = cnt == "" ? 0 : Convert2.ToInt32(cnt);
                    mItem.Union2 = item.GetValue<String>("album_union", "");
                    mItem.Hide = item.GetValue<String>("album_hide", "");
                    mItem.Path = item.GetValue<String>("file_path", "");
                    mItem.Perm = item.GetValue<String>("permission", "");
                    string dt = item.GetValue<String>("file_date", "");
                    mItem.Date = dt == "" ? 0 : Convert2.ToInt32(dt);
                    string upd_date = item.GetValue<String>("album_update", "");
                    mItem.UpdateDate = upd_date == "" ? 0 : Convert2.ToInt32(upd_date);
                    mItem.Comment = (item.GetValue<String>("comment", "True") == "True" ? 1 : 0);
                    mItem.Country = item.GetValue<String>("country", "");
                    mItem.City = item.GetValue<String>("city", "");
                    mItem.District = item.GetValue<String>("district", "");
                    mItem.Latitude = item.GetValue<String>("latitude", "");
                    mItem.Longitude = item.GetValue<String>("longitude", "");
                    // Every item from this refresh carries the same key, and del_album_list
                    // receives that key at the end of the callback.
                    mItem.UpdateKey = update_key;
                    mItem.uuid = fcc.uuid;
                    // Cache holds imageCacheHelper.getMD5 of the file path.
                    mItem.Cache = imageCacheHelper.getMD5(mItem.Path);

                    allist.Add(mItem);
                    // Every parsed album goes to the database, but only types "3" and "9" go to
                    // catelist_t for display. The lock matches the ones taken in update_isselect
                    // and get_albumowner_list.
                    if (mItem.Type == "3" || mItem.Type == "9")
                    {
                        lock (catelist_t)
                        {
                            catelist_t.Add(mItem);
                        }
                    }
                }
                //update db
                MemoryMgrDB.update_album_list(fcc.uuid, allist);

                // if thread_quit, then return
                if (thread_quit)
                {
                    if ((manualEvent != null) && (!manualEvent.SafeWaitHandle.IsInvalid && !manualEvent.SafeWaitHandle.IsClosed))
                    {
                        manualEvent.Set();
                    }
                    return;
                }

                // Adds each non-empty Path once; when the key already exists, the first item
                // stored under it is kept.
                lock (MemoryObject.memory_album_thumb_dic)
                {
                    foreach (AlbumItem item in allist)
                    {
                        if (item.Path != null && item.Path != "" && !MemoryObject.memory_album_thumb_dic.ContainsKey(item.Path))
                        {
                            MemoryObject.memory_album_thumb_dic.Add(item.Path, item);
                        }
                    }
                }
                // The parsed items are new objects, so their isSelect is set again from
                // total_select_dic to keep the user's selection across the refresh.
                update_isselect(catelist_t);

                // Reorders the list and inserts owner headers. It returns null when no server is
                // active, and the dispatcher block then shows the empty state.
                catelist_t = get_albumowner_list(catelist_t);

                //show album
                this.Dispatcher.BeginInvoke(
                (Action)delegate ()
                {
                    //将缓存好的专辑资料，呈现在画面上
                    if (catelist_t == null || catelist_t.Count == 0)
                    {
                        // A null or empty list shows the no-album panel and unbinds the list.
                        stp_no_album.Visibility = Visibility.Visible;
                        lv_album.Visibility = Visibility.Collapsed;
                        vm.albumlist = null;
                    }
                    else
                    {
                        stp_no_album.Visibility = Visibility.Collapsed;
                        lv_album.Visibility = Visibility.Visible;
                        lock (catelist_t)
                        {
                            // Each refresh binds a fresh collection, so a later worker run, which
                            // replaces catelist_t, does not change what the UI shows.
                            catelist = new ObservableCollection<AlbumItem>(catelist_t);
                        }

                        vm.albumlist = catelist;
                        // Restores the saved offset. If the ListView's ScrollViewer is not yet
                        // hooked, the retry at ContextIdle runs after layout has built the
                        // template.
                        initScrollView();
                        if (isInitScrollviewer == false)
                        {
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                initScrollView();
                            }), System.Windows.Threading.DispatcherPriority.ContextIdle);
                        }
                    }
                    // Raised in both branches, because albumlist was set either to null or to a
                    // new collection.
                    vm.RaisePropertyChanged("albumlist");
                }
                );
                // Delete old data
                MemoryMgrDB.del_album_list(fcc.uuid, update_key, "");
                if ((manualEvent != null) && (!manualEvent.SafeWaitHandle.IsInvalid && !manualEvent.SafeWaitHandle.IsClosed))
                {
                    manualEvent.Set();
                }
            });
            // Blocks the worker until the callback sets the event. isThreadAlive is cleared only
            // after that, and from then on reloadPage may start a new worker.
            manualEvent.WaitOne();
            manualEvent.Dispose();
            isThreadAlive = false;
        }

        /// <summary>
        /// Clears isSelect on every item, then sets it on items whose Aid is in total_select_dic.
        /// Example: selection {a2} over items a1, a2, a3 leaves only a2 selected. Callers pass
        /// catelist_t before owner headers are added, and items with an empty album id were already
        /// skipped during parsing.
        /// </summary>
        void update_isselect(ObservableCollection<AlbumItem> itemlist)
        {
            if (itemlist == null)
            {
                return;
            }

            lock (itemlist)
            {
                foreach (AlbumItem item in itemlist)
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
        /// <summary>
        /// Resets the caches and shows the database copy at once, then starts a background refresh.
        /// If a previous worker is still running, it only asks that worker to quit and returns.
        /// </summary>
        public void reloadPage()
        {
            if (serverInfoManager.instance.ActiveServer == null)
            {
                return;
            }

            if (serverInfoManager.instance.activeUID != old_uuid)
            {
                // A different active server unbinds the list, so the previous server's albums do
                // not stay on screen.
                vm.albumlist = null;
            }
            vm.RaisePropertyChanged("visAlbum");

            MemoryObject.initObj();
            vm.ActiveItem = null;
            vm.isShowInfo = false;

            // All three thumbnail caches are cleared under the same lock object.
            lock (MemoryObject.memory_album_thumb_view_dic)
            {
                MemoryObject.memory_album_thumb_view_dic.Clear();
                MemoryObject.memory_album_thumb_view_stack.Clear();
                MemoryObject.memory_album_thumb_dic.Clear();
            }

            // Database contents are shown before the network refresh begins.
            update_ui_by_db();
            old_uuid = serverInfoManager.instance.activeUID;
            // With a worker still running, this call neither loads the people thumbnails nor
            // starts a new worker.
            if (isThreadAlive)
            {
                thread_quit = true;
                return;
            }

            // All four slots start with the default member icon, so slots without a people album
            // keep it.
            BitmapImage peopleImage = new BitmapImage(new Uri("/SyvoTra;component/resource/Image/filesPage/ico-album-member.png", UriKind.Relative));
            peopleImage1.Source = peopleImage;
            peopleImage2.Source = peopleImage;
            peopleImage3.Source = peopleImage;
            peopleImage4.Source = peopleImage;

            // Load people and favorite info
            if (serverInfoManager.instance.ActiveServer != null)
            {
                peopleList = MemoryMgrDB.get_album_list(serverInfoManager.instance.ActiveServer.uuid, "2");
                if (peopleList != null)
                {
                    int idx = 0;
                    // idx counts from 1, and items after the fourth are ignored. With two people
                    // albums, slots 1 and 2 get their ImagePath images and slots 3 and 4 keep the
                    // icon.
                    foreach (AlbumItem item in peopleList)
                    {
                        idx++;
                        if (idx > 4)
                        {
                            break;
                        }
                        // ImagePath is parsed as an absolute Uri; an empty or relative path throws
                        // UriFormatException here.
                        peopleImage = new BitmapImage(new Uri(item.ImagePath));
                        if (idx == 1)
                        {
                            peopleImage1.Source = peopleImage;
                        }
                        else if (idx == 2)
                        {
                            peopleImage2.Source = peopleImage;
                        }
                        else if (idx == 3)
                        {
                            peopleImage3.Source = peopleImage;
                        }
                        else if (idx == 4)
                        {
                            peopleImage4.Source = peopleImage;
                        }
                    }
                }
                vm.RaisePropertyChanged("favoriteImageSource");

            }

            // Update list using thread
            update_list_by_thread();

        }

        /// <summary>
        /// catelist_t is replaced before the thread starts, so the new run fills a fresh list.
        /// isThreadAlive and thread_quit are set before Start, so the worker never sees a quit
        /// request left over from an earlier run.
        /// </summary>
        void update_list_by_thread()
        {
            catelist_t = new ObservableCollection<AlbumItem>();

            // Seconds since the Unix epoch in UTC, truncated by the int cast; two refreshes within
            // the same second get the same key.
            update_key = (int)(DateTime.Now.ToUniversalTime().Subtract(new DateTime(1970, 1, 1))).TotalSeconds;
            album_worker = new Thread(new ThreadStart(this.update_albumlist));
            isThreadAlive = true;
            thread_quit = false;
            album_worker.Start();
        }


        /// <summary>
        /// Reads the active server's albums from the local database and binds them directly. It
        /// sets control visibility, so it must run on the UI thread.
        /// </summary>
        void update_ui_by_db()
        {
            // Update ui
            if (serverInfoManager.instance.ActiveServer == null)
            {
                return;
            }

            // Only the stored value "1" turns the setting on; any other value, including a missing
            // one, counts as off.
            if (SettingMgrDB.get_setting_fromDB(serverInfoManager.instance.ActiveServer.uuid, "smartalbum") == "1")
            {
                isSmartAlbum = true;
            }
            else
            {
                isSmartAlbum = false;
            }

            // Member names are refreshed before get_albumowner_list looks owners up in MembersDic.
            memberInfoManager.Instance.updateData();

            if (isSmartAlbum)
            {
                catelist = MemoryMgrDB.get_album_list(serverInfoManager.instance.ActiveServer.uuid, "3,9");
            }
            else
            {
                catelist = MemoryMgrDB.get_album_list(serverInfoManager.instance.ActiveServer.uuid, "9");
            }

            catelist = get_albumowner_list(catelist);

            // 將缓存好的專輯內容呈現在畫面上
            if (catelist == null || catelist.Count == 0)
            {
                stp_no_album.Visibility = Visibility.Visible;
                lv_album.Visibility = Visibility.Collapsed;
                vm.albumlist = null;
            }
            else
            {
                stp_no_album.Visibility = Visibility.Collapsed;
                lv_album.Visibility = Visibility.Visible;
                vm.albumlist = catelist;
                // The selection is cleared only when a non-empty list is bound; an empty result
                // leaves total_select_dic as it was.
                total_select_dic.Clear();
            }
        }
        /// <summary>
        /// Marshalled onto the dispatcher. It navigates to the page instance kept by pageManager
        /// and then calls that page's reloadPage so it shows current data.
        /// </summary>
        private void navVideos()
        {
            Dispatcher.BeginInvoke(
            (Action)delegate ()
            {
                Page page = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.MEMORIESVIDEO);
                this.NavigationService.Navigate(page);
                ((memoryVideoPage)page).reloadPage();
            }
            );
        }
        private void ListViewItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
        }
        /// <summary>
        /// Same pattern as navVideos, for the photos page.
        /// </summary>
        private void navPhotos()
        {
            Dispatcher.BeginInvoke(
            (Action)delegate ()
            {
                Page page = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.MEMORIESPHOTO);
                this.NavigationService.Navigate(page);
                ((memoryPhotoPage)page).reloadPage();
            }
            );
        }
        /// <summary>
        /// Runs only when a server is active and its modelID equals 2. A non-empty typed name
        /// starts a new album. Otherwise an albumselidx above 1 means an existing album was picked,
        /// and its id and name go into MemoryObject. Both cases continue on memoryAlbumSelectPage.
        /// </summary>
        private void AddAlbum()
        {
            if (serverInfoManager.instance.ActiveServer == null)
            {
                return;
            }

            if (serverInfoManager.instance.ActiveServer.modelID != 2)
            {
                return;
            }

            addAlbumDialog inputDialog = new addAlbumDialog();
            inputDialog.albumSelectable = false;
            inputDialog.Owner = App.Current.MainWindow;
            inputDialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;

            if (inputDialog.ShowDialog() == true)
            {
                if (inputDialog.ResponseText != "")
                {
                    MemoryObject.select_album_name = inputDialog.ResponseText;
                    NavigationService.Navigate(new memoryAlbumSelectPage(false, null));
                }
                else if (inputDialog.albumselidx > 1)
                {
                    var al = inputDialog.getSelectedAlbumItem();
                    if (al!=null)
                    {
                        MemoryObject.select_album_id = al.Aid;
                        MemoryObject.select_album_name = al.Name;
                    }

                    NavigationService.Navigate(new memoryAlbumSelectPage(false, null));
                }
            }
        }
        /// <summary>
        /// Needs at least one selected album. After a folder is picked, each selected album is
        /// queued by add_download_item into its own subfolder. The loop stops at the first album
        /// whose detail request fails, and the selection is then cleared.
        /// </summary>
        private void DownloadPrompt()
        {
            if (total_select_dic.Count == 0)
            {
                return;
            }

            //Folder browser dialog
            var inputDialog = new CommonOpenFileDialog();
            inputDialog.IsFolderPicker = true;

            var result = inputDialog.ShowDialog();
            if (CommonFileDialogResult.Ok == result)
            {
                if (serverInfoManager.instance.ActiveServer == null)
                {
                    return;
                }

                FCInfo fc = serverInfoManager.instance.ActiveServer.shallowCopy();

                string localFolder = inputDialog.FileName;
                if (localFolder == "")
                {
                    return;
                }

                if (!Directory.Exists(localFolder))
                {
                    return;
                }

                //Add to downloadlist
                mainWindowHelper.instance.showBusyIndicator();
                // Iterates over a copy of the keys; add_download_item blocks on each album until
                // its file list has been handled.
                foreach (string item in new List<string>(total_select_dic.Keys))
                {
                    if (!add_download_item(fc, total_select_dic[item].Aid, total_select_dic[item].Name, localFolder))
                    {
                        break;
                    }
                }

                mainWindowHelper.instance.hideBusyIndicator();
                ((mainPage2)pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.MAINPAGE)).showDownload(Visibility.Visible);

                total_select_dic.Clear();
                // catelist can include owner header rows, and their isSelect is reset as well.
                foreach (var item in catelist)
                {
                    item.isSelect = false;
                    item.RaisePropertyChanged("isSelect");
                }
            }
        }

        /// <summary>
        /// Asks the server for the USB copy job state first. When result is "not finish", a warning
        /// is shown and nothing is queued. Any other reply, including an error or a null reply,
        /// goes on to the path dialog on the UI thread.
        /// </summary>
        private void DownloadToUSBPrompt()
        {
            if (total_select_dic.Count == 0)
            {
                return;
            }

            if (serverInfoManager.instance.ActiveServer == null)
            {
                return;
            }

            ZendafenAPI.getUSBProgress(serverInfoManager.instance.ActiveServer.shallowCopy(),
                (JObject jObj, HttpResponseHeaders headers, WebHeaderCollection wcHeaders) =>
                {
                    int ret = jObj == null ? -1 : jObj.GetValue<int>("rtn", -1);
                    if (ret == 0)
                    {
                        string result = jObj.GetValue<string>("result", "");
                        string strJob = jObj.GetValue<string>("job", "");
                        if (result == "not finish")
                        {
                            // A new Dialog replaces the page's shared dialog field before the
                            // warning is shown.
                            dialog = new Dialog();
                            dialog.Msg(ApolloMessages.com_warning, ApolloMessages.notify_backup_fail_dup);
                            return;
                        }
                    }

                    System.Windows.Application.Current.Dispatcher.BeginInvoke(
                    new Action(() =>
                    {
                        string local_folder = "/mnt/extUSB";
                        List<string> names = new List<string>();
                        // The selected album names are passed to the path selector for display.
                        foreach (AlbumItem item in total_select_dic.Values)
                        {
                            names.Add(item.Name);
                        }

                        apolloPathSelectorDialog inputDialog = new apolloPathSelectorDialog("USB", local_folder, names, "Download", true, true);
                        inputDialog.Owner = App.Current.MainWindow;
                        inputDialog.setSize();
                        inputDialog.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;

                        inputDialog.ShowDialog();
                        // DialogResult is nullable; only an explicit false stops here, so a null
                        // result continues.
                        if (false == inputDialog.DialogResult)
                            return;

                        if (serverInfoManager.instance.ActiveServer == null)
                        {
                            return;
                        }

                        FCInfo fc = serverInfoManager.instance.ActiveServer.shallowCopy();
                        String aid = "";
                        String originalLocal = string.Copy(inputDialog.resultPath);
                        // Joins the selected ids with commas, then drops the trailing comma: ids
                        // a1 and a2 give "a1,a2," and then "a1,a2".
                        foreach (AlbumItem item in total_select_dic.Values)
                        {
                            aid = aid + item.Aid + ",";
                        }
                        if (aid.Length > 1)
                        {
                            aid = aid.Substring(0, aid.Length - 1);
                        }

                        // A single download entry covers all selected albums, identified by the
                        // comma-joined ids and the chosen USB path.
                        DownloaderGUIItem ui = new DownloaderGUIItem(fc.uuid, aid, originalLocal, "Album to USB");
                        DownloadManager.Instance.addDownlodGUIItem(ui);

                        (pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.MAINPAGE) as mainPage2).showDownload(Visibility.Visible);

                        total_select_dic.Clear();
                        foreach (var item in catelist)
                        {
                            item.isSelect = false;
                            item.RaisePropertyChanged("isSelect");
                        }
                    }));
                });
        }

        /// <summary>
        /// Creates a unique local folder for one album, fetches its file list (up to 100000
        /// entries) and queues one download entry per file. It blocks until the reply is handled
        /// and returns true when the server answered with rtn 0, even if the album has no items.
        /// </summary>
        private bool add_download_item(FCInfo fc, string album_id, string album_name, string local_folder)
        {
            // Builds a character class from every invalid file-name character; Regex.Escape keeps
            // regex metacharacters among them literal, and matches are removed from the name.
            Regex containsABadCharacter = new Regex("[" + Regex.Escape(new string(Path.GetInvalidFileNameChars())) + "]", RegexOptions.Compiled);

            // Escape album_name
            album_name = containsABadCharacter.Replace(album_name, "");

            // If "Trip" already exists in the folder, "Trip (1)", "Trip (2)" and so on are tried
            // until a free name is found. If every name up to "(99999)" exists, that last name is
            // used.
            string save_folder = local_folder + "\\" + album_name;
            if (Directory.Exists(save_folder))
            {
                for (int i = 1; i < 100000; i++)
                {
                    save_folder = local_folder + "\\" + album_name + " (" + i.ToString() + ")";
                    if (!Directory.Exists(save_folder))
                    {
                        break;
                    }
                }
            }

            // Creation errors are swallowed, and files are still queued with save_folder as their
            // target.
            try
            {
                Directory.CreateDirectory(save_folder);
            }
            catch
            {
            }

            bool isOK = false;
            ManualResetEvent manualEvent = new ManualResetEvent(false);
            ZendafenAPI.listAlbumDetail(fc, album_id, 1, 100000, (JObject jObj, HttpResponseHeaders headers, WebHeaderCollection wcHeaders) =>
            {
                if (jObj == null)
                {
                    dialog.jsonNull();
                    if ((manualEvent != null) && (!manualEvent.SafeWaitHandle.IsInvalid && !manualEvent.SafeWaitHandle.IsClosed))
                    {
                        manualEvent.Set();
                    }
                    return;
                }

                // 失敗
                int ret = jObj.GetValue<int>("rtn", 1);
                // rtn defaults to 1 here, so a reply without it counts as a failure and makes
                // DownloadPrompt stop.
                if (ret != 0)
                {
                    dialog.Msg(ApolloMessages.errorcodemsg3033, "");
                    if ((manualEvent != null) && (!manualEvent.SafeWaitHandle.IsInvalid && !manualEvent.SafeWaitHandle.IsClosed))
                    {
                        manualEvent.Set();
                    }
                    return;
                }

                // Set before the album_item check, so an album with no items still counts as
                // success.
                isOK = true;
                JToken jsonItem = jObj.GetValue("album_item");
                if (jsonItem == null)
                {
                    if ((manualEvent != null) && (!manualEvent.SafeWaitHandle.IsInvalid && !manualEvent.SafeWaitHandle.IsClosed))
                    {
                        manualEvent.Set();
                    }
                    return;
                }

                foreach (JToken item in jsonItem)
                {
                    String path = item.GetValue<String>("file_path", "");
                    if (path == null || path == "")
                    {
                        continue;
                    }
                    // Keeps the path from the first "/home_" segment onwards:
                    // "/v/home_u/pics/a.jpg" becomes "/home_u/pics/a.jpg". A path without such a
                    // segment stays as it is.
                    Match m = new Regex(@"^.+(\/home_.+?\/.+)", RegexOptions.IgnoreCase).Match(path);
                    if (m.Success)
                    {
                        path = m.Groups[1].Value;
                    }
                    // The text after the last slash becomes the file name ("a.jpg"). A path with
                    // no slash after its first character keeps the default name.
                    m = new Regex(@"^.+\/(.+)", RegexOptions.IgnoreCase).Match(path);
                    string Name = "apollo_tmp";

                    if (m.Success)
                    {
                        Name = m.Groups[1].Value;
                    }
                    // Each entry is added on the UI dispatcher. path, Name and item are declared
                    // inside the loop, so each closure captures the values of its own iteration.
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // The parent folder is the path with "/" + Name removed:
                        // "/home_u/pics/a.jpg" gives "/home_u/pics". Replace removes every
                        // occurrence of that text, not only the last one.
                        string fileparent = path.Replace("/" + Name, "");
                        string sz = item.GetValue<String>("file_size", "0");
                        // A missing or "0" size gives 0 without parsing.
                        Int64 filesize = (sz == "0" ? 0 : Convert2.ToInt64(sz));
                        DownloaderGUIItem ui = new DownloaderGUIItem(fc.uuid, fileparent, Name, save_folder, false, filesize, "", TimeStamp.DateTime_UnixTimeStampUTC(DateTime.Now), "");

                        DownloadManager.Instance.addDownlodGUIItem(ui);
                    }));
                }
                if ((manualEvent != null) && (!manualEvent.SafeWaitHandle.IsInvalid && !manualEvent.SafeWaitHandle.IsClosed))
                {
                    manualEvent.Set();
                }
                return;
            });

            // Blocks until the callback sets the event; isOK is read only after that.
            manualEvent.WaitOne();
            manualEvent.Dispose();
            return isOK;
        }
        /// <summary>
        /// The button's Tag holds the Path1 of the entry to cancel. cnt tracks the index of the
        /// current item, so RemoveAt removes the matched entry.
        /// </summary>
        private void btnDownloadCancel_Click(object sender, RoutedEventArgs e)
        {
            string file = (string)(sender as Button).Tag;

            //Remove file from up/down list
            int cnt = 0;
            if (MemoryObject.downloadlist == null)
            {
                return;
            }

            foreach (OPItem item in MemoryObject.downloadlist)
            {
                if (item.Path1 == file)
                {
                    //cancel request
                    if (item.Type == "download_to_usb" || item.Type == "album_usb")
                    {
                        // can't remove it by family 
                        return;
                    }

                    // The in-flight request is cancelled before the entry is removed from the list
                    // and the database.
                    if (item.request != null)
                    {
                        item.request.cancel();
                    }
                    lock (MemoryObject.downloadlist)
                    {
                        MemoryObject.downloadlist.RemoveAt(cnt);
                    }

                    //Remove from db

                    if (serverInfoManager.instance.ActiveServer == null)
                    {
                        return;
                    }

                    MemoryMgrDB.del_op_list(serverInfoManager.instance.ActiveServer.uuid, item.Path1, item.Path2, item.Local, "download");

                    vm.RaisePropertyChanged("downloadlist");
                    // Stopping right after RemoveAt ends the foreach before it can continue over
                    // the changed collection, which would throw.
                    break;
                }
                cnt++;
            }
        }
        /// <summary>
        /// Goes back only when the navigation journal has a previous entry.
        /// </summary>
        private void navGoBack()
        {
            if (NavigationService.CanGoBack)
            {
                this.NavigationService.GoBack();
            }
        }

        /// <summary>
        /// The busy indicator is shown before navigating; this page does not hide it.
        /// </summary>
        private void navPeople()
        {
            mainWindowHelper.instance.showBusyIndicator();

            NavigationService.Navigate(new memoryPeoplePage());
        }
        private void navFavorite()
        {
            mainWindowHelper.instance.showBusyIndicator();

            NavigationService.Navigate(new memoryFavoritePage());
        }

        /// <summary>
        /// Navigates to a new memoryGPSPage without showing the busy indicator.
        /// </summary>
        private void navPlace()
        {
            NavigationService.Navigate(new memoryGPSPage());
        }

        /// <summary>
        /// The button's DataContext must be an albumPermissionItem, or the cast throws. The editor
        /// opens modally, and the view model's permissions are refreshed once it closes.
        /// </summary>
        void editPermissionClick(object sender, RoutedEventArgs e)
        {
            System.Console.WriteLine("editPermissionClick");
            Button btn = (Button)sender;
            if (btn == null)
            {
                return;
            }
            if (btn.DataContext == null)
            {
                return;
            }
            albumPermissionItem item = (albumPermissionItem)btn.DataContext;
            permissonEditorDialog inputDialog = new permissonEditorDialog();
            inputDialog.Owner = Application.Current.MainWindow;
            inputDialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            inputDialog.AlbumPermissionItem = item;
            inputDialog.FolderName = item.AlbumName;
            inputDialog.ShowDialog();

            if (this.DataContext == null)
            {
                return;
            }

            ((memoryAlbumPageViewModel)DataContext).updatePermission();
        }
        /// <summary>
        /// Starts or restarts a 250 ms one-shot timer carrying the clicked button. Any pending
        /// timer is disposed first, so only the latest click is applied by mouseWaitTimer_Tick.
        /// </summary>
        private void btnImg_Click(object sender, RoutedEventArgs e)
        {
            if (mouseClickTimer != null)
            {
                mouseClickTimer.Dispose();
                mouseClickTimer = null;
            }

            mouseClickTimer = new System.Threading.Timer(mouseWaitTimer_Tick, sender, 250, 0);
        }
        /// <summary>
        /// A left double click cancels the pending single click and opens the album. Type "3" opens
        /// memorySmartAlbumPage and every other type opens memoryAlbumDetailPage; the first item in
        /// vm.albumlist with a matching Aid is used.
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
                string albumId = (string)(sender as Button).Tag;
                if (vm.albumlist == null)
                {
                    return;
                }
                foreach (AlbumItem item in vm.albumlist)
                {
                    if (item.Aid == albumId && item.Type != "3")
                    {
                        NavigationService.Navigate(new memoryAlbumDetailPage(item, false));
                        return;
                    }
                    else if (item.Aid == albumId && item.Type == "3")
                    {
                        NavigationService.Navigate(new memorySmartAlbumPage(item));
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// System.Threading.Timer calls this on a thread-pool thread, so all UI and selection work
        /// is moved to the dispatcher.
        /// </summary>
        private void mouseWaitTimer_Tick(Object sender)
        {
            if (mouseClickTimer != null)
            {
                mouseClickTimer.Dispose();
                mouseClickTimer = null;
            }

            this.Dispatcher.BeginInvoke((Action)delegate ()
            {
                // An open rename is cancelled by a simulated Escape, which restores the old name.
                if (txtboxEdit.IsReadOnly == false)
                {
                    KeyEventArgs k = new KeyEventArgs(Keyboard.PrimaryDevice, Keyboard.PrimaryDevice.ActiveSource, 0, Key.Escape);
                    txtboxEdit_KeyDown((object)sender, k);
                }

                String albumId = (string)(sender as Button).Tag;
                // Clicking the album that is already first in the selection clears the selection.
                // Clicking another album replaces the selection with it, and with nothing selected
                // the clicked album is added.
                if (total_select_dic.Count > 0)
                {
                    var selected = total_select_dic.First();

                    if (selected.Value.Aid == albumId)
                    {
                        total_select_dic.Clear();
                        foreach (AlbumItem item in catelist)
                        {
                            if (item.isSelect)
                            {
                                item.isSelect = false;
                                vm.EnableFunBtn = false;
                                vm.EnableDelete = false;
                                item.RaisePropertyChanged("isSelect");
                            }
                        }
                        albumId = "";
                    }
                    else
                    {
                        total_select_dic.Clear();
                        foreach (AlbumItem item in catelist)
                        {
                            if (item.isSelect)
                            {
                                item.isSelect = false;
                                vm.EnableFunBtn = false;
                                item.RaisePropertyChanged("isSelect");
                            }
                        }
                        foreach (AlbumItem item in catelist)
                        {
                            if (item.Aid == albumId)
                            {
                                item.isSelect = true;
                                vm.EnableFunBtn = true;
                                total_select_dic.Add(albumId, item);
                                item.RaisePropertyChanged("isSelect");
                            }
                        }
                    }
                }
                else
                {
                    foreach (AlbumItem item in catelist)
                    {
                        if (item.Aid == albumId)
                        {
                            item.isSelect = true;
                            total_select_dic.Add(albumId, item);
                            item.RaisePropertyChanged("isSelect");
                        }
                    }
                }

                // selfAlbum is true only when exactly one album is selected and its Owner equals
                // the server's username.
                if (serverInfoManager.instance.ActiveServer != null && total_select_dic.Count == 1)
                {
                    if (total_select_dic.Last().Value.Owner == serverInfoManager.instance.ActiveServer.username)
                    {
                        vm.selfAlbum = true;
                    }
                    else
                    {
                        vm.selfAlbum = false;
                    }
                }
                else
                {
                    vm.selfAlbum = false;
                }
                vm.selectCount = total_select_dic.Count;
                vm.RaisePropertyChanged("selfAlbum");
                vm.RaisePropertyChanged("renameEnable");
                vm.RaisePropertyChanged("shareEnable");

                // The info panel closes whenever the selection is not exactly one album. A single
                // selection builds ActiveItem, which the rename path reads.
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
                    AlbumItem item = total_select_dic.Last().Value;
                    // The AlbumItem is passed into FileInfoItem and read back through obj by
                    // txtboxEdit_KeyDown, which needs the original object to locate it in
                    // catelist.
                    vm.ActiveItem = new FileInfoItem(item.Path, 0, item.UpdateDate, (item.Comment > 0), item.Share, 0, false, item);
                    vm.ActiveItem.Aid = item.Aid;
                    vm.ActiveItem.Name = item.Name;
                    vm.ActiveAlbumItem = item;
                    vm.RaisePropertyChanged("PermissionList");
                    vm.RaisePropertyChanged("ActiveItem");
                }
            }
            );
        }

        /// <summary>
        /// Toggles the info panel only when exactly one album is selected.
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
        /// <summary>
        /// Refreshes USBUploadEnable whenever any ListViewItem is right-clicked, before its menu is
        /// used.
        /// </summary>
        void OnMouseRightButtonDown(object sender, RoutedEventArgs e)
        {
            vm.RaisePropertyChanged("USBUploadEnable");
        }

        /// <summary>
        /// Context-menu handlers forward to the toolbar buttons' commands, passing the view model's
        /// command as the parameter, so the menu and toolbar run the same action.
        /// </summary>
        public void deleteOp_Click(object sender, RoutedEventArgs e)
        {
            btnDel.Command.Execute(vm.cmdDel);
        }
        void download_Click(object sender, RoutedEventArgs e)
        {
            downloadLocalMenuBtn.Command.Execute(vm.cmdDL);
        }

        void downloadUSB_Click(object sender, RoutedEventArgs e)
        {
            downloadUSBMenuBtn.Command.Execute(vm.cmdDownloadUSBOp);
        }

        /// <summary>
        /// Return commits and Escape cancels an edit begun by btnEdit_Click; other keys, or a box
        /// that is already read-only, do nothing. A blank name restores the old text and an
        /// unchanged name returns, neither contacting the server.
        /// </summary>
        private void txtboxEdit_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return && e.Key != Key.Escape)
            {
                return;
            }

            if (txtboxEdit.IsReadOnly == true)
            {
                return;
            }
            txtboxEdit.IsReadOnly = true;
            txtboxEdit.Background = System.Windows.Media.Brushes.Transparent;
            if (e.Key == Key.Escape || txtboxEdit.Text == "" || txtboxEdit.Text.Trim() == "")
            {
                txtboxEdit.Text = rename_source;
                return;
            }

            if (rename_source == txtboxEdit.Text)
            {
                return;
            }

            rename_det = txtboxEdit.Text;

            if (serverInfoManager.instance.ActiveServer == null)
            {
                return;
            }

            if (vm.ActiveItem == null)
            {
                return;
            }

            FCInfo info = serverInfoManager.instance.ActiveServer.shallowCopy();
            string album_id = vm.ActiveItem.Aid;
            mainWindowHelper.instance.showBusyIndicator();
            // pi is the item currently in the list, and newitem is its copy with the new name that
            // replaces pi once the server confirms.
            AlbumItem pi = vm.ActiveItem.obj as AlbumItem;
            AlbumItem newitem = pi.shallowCopy();
            newitem.Name = rename_det;
            ZendafenAPI.renAlbum(info, album_id, rename_det, (JObject jObj, HttpResponseHeaders fcheaders, WebHeaderCollection wcHeaders) =>
            {
                mainWindowHelper.instance.hideBusyIndicator();
                int ret = jObj == null ? -1 : jObj.GetValue<int>("rtn", -1);
                String status = jObj == null ? "" : jObj.GetValue<String>("status", "");
                // Success needs both rtn 0 and status "ok"; any other reply puts the old name back
                // in the box.
                if (ret == 0 && "ok" == status)
                {
                    this.Dispatcher.BeginInvoke(
                    (Action)delegate ()
                    {
                        if (vm.ActiveItem == null)
                        {
                            return;
                        }
                        try
                        {
                            // newitem takes pi's position, or is appended when pi is no longer in
                            // catelist; a full background refresh then starts.
                            int index = catelist.IndexOf(pi);
                            catelist.Remove(pi);
                            if (-1 != index)
                            {
                                catelist.Insert(index, newitem);
                            }
                            else
                            {
                                catelist.Add(newitem);
                            }

                            vm.RaisePropertyChanged("albumlist");
                            update_list_by_thread();
                        }
                        catch (Exception exp)
                        {
                            Console.WriteLine("rename album exception : {0}", exp.Message);
                        }
                    }
                    );

                    // The database row matching the old name is deleted, and the renamed item is
                    // written again.
                    MemoryMgrDB.del_memory_db(info.uuid, "album", rename_source);
                    ObservableCollection<AlbumItem> data = new ObservableCollection<AlbumItem>();
                    data.Add(newitem);
                    MemoryMgrDB.update_album_list(info.uuid, data);
                    // The selection is re-keyed to newitem. The Aid is unchanged, so the key stays
                    // the same while the value now points to the new object.
                    if (total_select_dic.ContainsKey(pi.Aid))
                    {
                        total_select_dic.Remove(pi.Aid);
                    }
                    total_select_dic.Add(newitem.Aid, newitem);
                    vm.ActiveItem = new FileInfoItem(newitem.Path, 0, newitem.UpdateDate, (newitem.Comment > 0), newitem.Share, 0, false, newitem);
                    vm.ActiveItem.Aid = newitem.Aid;
                    vm.ActiveItem.Name = newitem.Name;
                    vm.RaisePropertyChanged("ActiveItem");
                }
                else
                {
                    this.Dispatcher.BeginInvoke(
                    (Action)delegate ()
                    {
                        txtboxEdit.Text = rename_source;
                    });
                }
            }
            );
        }
        private void btnDL_Click(object sender, RoutedEventArgs e)
        {
            popupDownload.IsOpen = true;
        }
        /// <summary>
        /// Enables USB events, disables the action buttons until something is selected, and
        /// restores the scroll position.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            vm.USBEvent(true);
            vm.EnableDelete = false;
            vm.EnableFunBtn = false;
            initScrollView();
        }
        /// <summary>
        /// Reaches the ListView's ScrollViewer through the first visual child of the list, restores
        /// vOffset, and subscribes to ScrollChanged only once. Errors, such as a template not yet
        /// applied, are ignored; update_albumlist2 calls this again after binding.
        /// </summary>
        private void initScrollView()
        {
            try
            {
                Decorator decorator = VisualTreeHelper.GetChild(lv_album, 0) as Decorator;
                if (decorator != null)
                {
                    ScrollViewer scrollViewer = decorator.Child as ScrollViewer;
                    if (scrollViewer != null)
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
        private void ScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            vOffset = e.VerticalOffset;
        }
        /// <summary>
        /// Stops USB events and sets thread_quit so that a running worker stops parsing.
        /// </summary>
        private void Page_UnLoaded(object sender, RoutedEventArgs e)
        {
            vm.USBEvent(false);
            thread_quit = true;
        }
        private void btnZoom_Click(object sender, RoutedEventArgs e)
        {
            popupZoom.IsOpen = true;
        }

        /// <summary>
        /// Opens the info panel before the edit starts, so the name box is shown.
        /// </summary>
        private void detail_rename_Click(object sender, RoutedEventArgs e)
        {
            vm.isShowInfo = true;
            btnEdit_Click(sender, e);
        }
        /// <summary>
        /// An edit that is already open is cancelled first. The current text is then saved as
        /// rename_source for restoring and for the unchanged-name check.
        /// </summary>
        private void btnEdit_Click(object sender, RoutedEventArgs e)
        {
            if (txtboxEdit.IsReadOnly == false)
            {
                KeyEventArgs k = new KeyEventArgs(Keyboard.PrimaryDevice, Keyboard.PrimaryDevice.ActiveSource, 0, Key.Escape);
                txtboxEdit_KeyDown((object)sender, k);
            }
            txtboxEdit.IsReadOnly = false;
            txtboxEdit.Focus();
            txtboxEdit.SelectAll();
            txtboxEdit.Background = System.Windows.Media.Brushes.Silver;
            rename_source = txtboxEdit.Text;
        }

        /// <summary>
        /// Losing focus leaves edit mode without sending anything to the server.
        /// </summary>
        private void txtboxEdit_LostFocus(object sender, RoutedEventArgs e)
        {
            txtboxEdit.IsReadOnly = true;
            txtboxEdit.Background = System.Windows.Media.Brushes.Transparent;
        }

        /// <summary>
        /// After the user confirms, delAlbum is sent for the first id in the selection only,
        /// because the loop breaks after one request. The selection marks are then cleared, and
        /// CBeditA handles the reply.
        /// </summary>
        private void DelItemPrompt()
        {
            if (total_select_dic.Count <= 0)
            {
                return;
            }

            var inputDialog = new messageDialog(ApolloMessages.mem_deletealbum, ApolloMessages.mem_delete1album_confirm);

            inputDialog.Owner = App.Current.MainWindow;
            inputDialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            inputDialog.ShowDialog();

            if (inputDialog.DialogResult == true)
            {
                foreach (string item in new List<string>(total_select_dic.Keys))
                {
                    if (serverInfoManager.instance.ActiveServer == null)
                    {
                        return;
                    }

                    ZendafenAPI.delAlbum(serverInfoManager.instance.ActiveServer, total_select_dic[item].Aid, CBeditA);
                    mainWindowHelper.instance.showBusyIndicator();
                    break;
                }
                total_select_dic.Clear();
                foreach (AlbumItem item in vm.albumlist)
                {
                    if (item.isSelect)
                    {
                        item.isSelect = false;
                        item.RaisePropertyChanged("isSelect");
                    }
                }
            }
        }

        /// <summary>
        /// Hides the busy indicator and reports the result. On success, reloadPage runs on the
        /// dispatcher to show the list again.
        /// </summary>
        public void CBeditA(JObject jsonObj, HttpResponseHeaders headers, WebHeaderCollection wcHeaders)
        {
            mainWindowHelper.instance.hideBusyIndicator();
            if (jsonObj == null)
            {
                dialog.jsonNull();

                return;
            }

            // 失敗
            int rtn = jsonObj.GetValue<int>("rtn", -1);
            if (rtn != 0)
            {
                dialog.Msg(ApolloMessages.mem_delete_fail, ApolloMessages.login_tryagainlater);
                return;
            }

            dialog.Msg(ApolloMessages.mem_deletealbum, ApolloMessages.more_complete);
            this.Dispatcher.BeginInvoke(
            (Action)delegate ()
            {
                reloadPage();
            }
            );
        }

        /// <summary>
        /// Returns a new list: the signed-in user's albums first, then everyone else's, each group
        /// sorted by owner and then by UpdateDate, newest first, with a header row before each
        /// owner. It returns null for a null list or when no server is active, and it holds the
        /// input list's lock throughout.
        /// </summary>
        public ObservableCollection<AlbumItem> get_albumowner_list(ObservableCollection<AlbumItem> list)
        {
            if (list == null)
            {
                return null;
            }

            if (serverInfoManager.instance.ActiveServer == null)
            {
                return null;
            }

            string myname = serverInfoManager.instance.ActiveServer.username;
            string album_owner = "";
            lock (list)
            {
                IEnumerable<AlbumItem> query = list.OrderByDescending(f => f.Owner).ThenByDescending(x => x.UpdateDate);
                ObservableCollection<AlbumItem> newList = new ObservableCollection<AlbumItem>();
                ObservableCollection<AlbumItem> otherList = new ObservableCollection<AlbumItem>();
                ObservableCollection<AlbumItem> finalList = new ObservableCollection<AlbumItem>();
                foreach (AlbumItem item in query)
                {
                    // Splitting the sorted query into two groups keeps the sort order within each
                    // group while moving the user's own albums to the front.
                    if (item.Owner == myname)
                    {
                        finalList.Add(item);
                    }
                    else
                    {
                        otherList.Add(item);
                    }
                }
                foreach (AlbumItem item in otherList)
                {
                    finalList.Add(item);
                }

                // Example: owners "z", "y" and "x" with user "y" give y's albums, then z's, then
                // x's, with a header before each. The header text comes from MembersDic if the
                // owner is listed there, from mem_myalbums for the user's own albums otherwise,
                // and from the raw owner id in all other cases.
                foreach (AlbumItem item in finalList)
                {
                    string album_owner_name = item.Owner;
                    if (memberInfoManager.Instance.MembersDic.ContainsKey(item.Owner))
                    {
                        album_owner_name = memberInfoManager.Instance.MembersDic[item.Owner].Name;
                    }
                    else if (item.Owner == serverInfoManager.instance.ActiveServer.username)
                    {
                        album_owner_name = ApolloMessages.mem_myalbums;
                    }

                    // A header is added only when the display name changes, so consecutive albums
                    // of the same owner share one header.
                    if (album_owner_name != album_owner)
                    {
                        // Header rows are bare AlbumItems with only AlbumOwner assigned.
                        AlbumItem ai = new AlbumItem();
                        ai.AlbumOwner = album_owner_name;
                        newList.Add(ai);
                        album_owner = album_owner_name;
                    }
                    newList.Add(item);
                }

                return newList;
            }
        }
    }
}
