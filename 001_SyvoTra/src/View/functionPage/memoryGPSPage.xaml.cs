/*
 * Shows the active server's albums that have GPS coordinates as map markers in an embedded
 * Chromium browser. On construction the page loads the album list cached in the local database,
 * then starts a worker thread that fetches the list from the server. The reply is handled by
 * CBLAlbum, which writes the located albums to the database and the thumbnail queue. It then fills
 * an HTML template with one marker entry per album, writes it to the temp folder and points the
 * browser at that file. Script in that page calls back through CallbackObjectForJs to open an
 * album's detail page. reloadPage repeats the whole cycle after the active account changes.
 */
using SyvoTra.Helpers;
using static SyvoTra.Helpers.Utilities;
using SyvoTra.Model;
using SyvoTra.Model.baseModel;
using SyvoTra.Module;
using SyvoTra.Module.Dialog;
using SyvoTra.Module.httpAPI;
using SyvoTra.Module.MemoryMgr;
using SyvoTra.Properties;
using SyvoTra.ViewModel;
using CefSharp;
using CefSharp.Wpf;
using CommonClass;
using Hardcodet.Wpf.TaskbarNotification;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using ZetaLongPaths;

namespace SyvoTra.View.functionPage
{
    /// <summary>
    /// 进入内存页显示Memory Album的GPS
    /// </summary> 
	public partial class memoryGPSPage : Page
    {
        /// <summary>
        /// Always false when the constructor checks it, so initialize runs once per page instance.
        /// </summary>
        bool bInit = false;
        // 记住最后一次用户登录的信息
        private string old_uuid = "";
        Dialog dialog = null;

        public Thread photo_worker = null;

        /// <summary>
        /// Seconds since the Unix epoch at the start of a fetch; stamped on every album from that
        /// fetch and passed to del_album_list afterwards.
        /// </summary>
        private int update_key = 0;

        /// <summary>
        /// catelist is the list the UI and the script callback use. catelist_t is filled by the
        /// worker thread and is locked wherever it is read or written.
        /// </summary>
        ObservableCollection<AlbumItem> catelist = null;
        ObservableCollection<AlbumItem> catelist_t = null;
        ViewModel.memoryGPSPageViewModel vm;

        /// <summary>
        /// Keyed by photo Path; update_isselect marks a photo as selected only when its path is a
        /// key here.
        /// </summary>
        private Dictionary<string, AlbumItem> total_select_dic = null;
        /// <summary>
        /// Full path of the generated map page in the user's temp folder; set once in the
        /// constructor.
        /// </summary>
        String url_file = "";
        CallbackObjectForJs cbjs = null;
        /// <summary>
        /// Copy of the active server taken when a fetch starts, so the callback uses the same
        /// account even if the active server changes meanwhile.
        /// </summary>
        CommonClass.FCInfo fcc = null;
        /// <summary>
        /// Set on unload and cleared on load; CBLAlbum checks it before each album item and stops
        /// early when it is set.
        /// </summary>
        private bool page_exit = false;

        /// <summary>
        /// Registered with the browser as "callbackObj", so script in the map page can call its
        /// public methods.
        /// </summary>
        public class CallbackObjectForJs
        {
            /// <summary>
            /// Stays null until the first map page is produced, so navAlbum ignores calls that
            /// arrive before then.
            /// </summary>
            public ObservableCollection<AlbumItem> catelist_js = null;
            public memoryGPSPage pg = null;
            /// <summary>
            /// Set just before navigating to a detail page, so Page_UnLoaded keeps the browser
            /// alive for a later return to this page.
            /// </summary>
            public bool isNav = false;
            /// <summary>弹出MessageBox</summary>
            public void showMessage(string msg)
            {
                System.Windows.MessageBox.Show(msg);
            }

            /// <summary>
            /// Looks for the album with a matching Aid by linear search and stops at the first
            /// match. Navigation runs on the UI dispatcher because script callbacks arrive on a
            /// browser thread.
            /// </summary>
            public void navAlbum(string aid)
            {

                if (catelist_js == null)
                {
                    Console.WriteLine("CallbackObjectForJs , album list is null ");
                    return;
                }
                foreach (AlbumItem albumitem in catelist_js)
                {
                    if (albumitem.Aid == aid)
                    {
                        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            Console.WriteLine("GPS page executes NavigationService , aid = " + albumitem.Aid);
                            if (pg != null && pg.NavigationService != null)
                            {
                                isNav = true;
                                pg.NavigationService.Navigate(new memoryAlbumDetailPage(false, albumitem, true));
                            }
                            else
                            {
                                Console.WriteLine(" error, GPS page gets null NavigationService, ignore request , aid = " + albumitem.Aid);
                            }
                        }));
                        break;
                    }
                }
            }

        }

        /// <summary>
        /// Order matters: Cef must be set up before InitializeComponent creates the browser
        /// control, and the script object is registered before any address is loaded.
        /// </summary>
        public memoryGPSPage()
        {
            CefSettings p = new CefSettings();
            string ass_path = ZlpPathHelper.GetDirectoryPathNameFromFilePath(Assembly.GetExecutingAssembly().Location);
            // Locale files and the browser subprocess executable are expected next to the
            // executing assembly.
            p.LocalesDirPath = System.IO.Directory.GetParent(Assembly.GetExecutingAssembly().Location) + "\\locales";
            p.BrowserSubprocessPath = ass_path + "\\CefSharp.BrowserSubprocess.exe";

            // Exceptions from Cef.Initialize are discarded, so construction goes on with whatever
            // Cef state already exists in the process.
            try
            {
                Cef.Initialize(p, performDependencyCheck: false, browserProcessHandler: null);
            }
            catch (Exception e)
            {
            }

            InitializeComponent();

            wb.RequestHandler = new RequestHandler();

            url_file = System.IO.Path.GetTempPath() + "apollo_cloud_maps.html";

            if (!bInit)
            {
                initialize();
            }
            this.dialog = new Dialog();

            MemoryObject.initObj();
            // Shows the cached album list from the database before the slower network fetch
            // finishes.
            update_ui_by_db();

            old_uuid = serverInfoManager.instance.activeUID;

            total_select_dic = new Dictionary<string, AlbumItem>();

            cbjs = new CallbackObjectForJs();

            wb.RegisterJsObject("callbackObj", cbjs);

            // Always null in a new instance, so every construction starts a fetch.
            if (photo_worker == null)
            {
                update_list_by_thread();
            }

            MemoryDownloadMgr.instance.action = true;
        }

        /// <summary>
        /// Hooks the view model's go-back event only when a DataContext of that type is already
        /// set; otherwise vm stays null.
        /// </summary>
        private void initialize()
        {
            if (this.DataContext != null)
            {
                vm = (ViewModel.memoryGPSPageViewModel)this.DataContext;
                if (vm != null)
                {
                    vm.navGoBackEventHandler += new ViewModel.memoryGPSPageViewModel.navGoBackHandler(navGoBack);
                }
            }
            this.bInit = true;
        }

        // 更新照片列表
        void update_photolist()
        {

            // 更新 process id
            update_key = (int)DateTime.Now.ToUniversalTime().Subtract(new DateTime(1970, 1, 1)).TotalSeconds;

            // With no active server, update_key is still refreshed but nothing is fetched and the
            // page keeps its database state.
            if (serverInfoManager.instance.ActiveServer == null)
            {
                return;
            }

            fcc = serverInfoManager.instance.ActiveServer.shallowCopy();

            ZendafenAPI.listAlbum(fcc, "1", 1, 10000, CBLAlbum);
        }

        /// <summary>
        /// Runs as the listAlbum callback. It skips albums with an empty id and ignores albums
        /// without both latitude and longitude. Only albums that have both reach the database, the
        /// thumbnail queue and the map.
        /// </summary>
        public void CBLAlbum(JObject jsonObj, System.Net.Http.Headers.HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
        {
            if (jsonObj == null)
            {
                dialog.jsonNull();
                return;
            }
            int rtn = jsonObj.GetValue<int>("rtn", -1);

            // Any rtn other than 0, including the -1 default when the field is absent, shows an
            // error and stops.
            switch (rtn)
            {
                case 0:
                    break;
                default:
                    dialog.Msg(Properties.Resources.errorcodemsg1003, Properties.Resources.login_tryagainlater);
                    return;
            }


            var itemsobj = (JToken)jsonObj.GetValue("album_item");
            if (itemsobj == null)
            {
                return;
            }
            ObservableCollection<AlbumItem> temp_itemlist = new ObservableCollection<AlbumItem>();
            foreach (JToken p in itemsobj)
            {
                // 被要求停止
                if (page_exit)
                {
                    return;
                }
                String id = p.GetValue<string>("album_id", "");
                if (id == null || id == "")
                {
                    continue;
                }
                AlbumItem albumitem = new AlbumItem();
                albumitem.Aid = id;
                albumitem.Type = p.GetValue<string>("album_type", "");
                albumitem.Owner = p.GetValue<string>("album_owner", "");
                albumitem.Name = p.GetValue<string>("album_name", "");
                // "shared" and "comment" default to "True", so a missing field counts as shared
                // and as comment flag 1.
                albumitem.Share = p.GetValue<string>("shared", "True") == "True" ? true : false;
                string sss = p.GetValue<string>("album_count", "");
                // An empty count or date becomes 0 instead of being parsed.
                albumitem.Count = sss == "" ? 0 : Convert2.ToInt32(sss);
                albumitem.Union2 = p.GetValue<string>("album_union", "");
                albumitem.Hide = p.GetValue<string>("album_hide", "");
                albumitem.Path = p.GetValue<string>("file_path", "");
                albumitem.Perm = p.GetValue<string>("permission", "");
                string ttt = p.GetValue<string>("file_date", "");
                albumitem.Date = ttt == "" ? 0 : Convert2.ToInt32(ttt);
                albumitem.Comment = p.GetValue<string>("comment", "True") == "True" ? 1 : 0;
                albumitem.Country = p.GetValue<string>("country", "");
                albumitem.City = p.GetValue<string>("city", "");
                albumitem.District = p.GetValue<string>("district", "");
                albumitem.Latitude = p.GetValue<string>("latitude", "");
                albumitem.Longitude = p.GetValue<string>("longitude", "");
                albumitem.UpdateKey = update_key;
                albumitem.Cache = imageCacheHelper.getMD5(albumitem.Path); // 计算cache
                albumitem.uuid = fcc.uuid;
                if (albumitem.Latitude == "" || albumitem.Longitude == "")
                {
                    continue;
                }
                temp_itemlist.Add(albumitem);
                lock (catelist_t)
                {
                    // Albums are also added to catelist_t one by one; output_html reads that list,
                    // not temp_itemlist.
                    catelist_t.Add(albumitem);
                }
            }

            if (fcc == null)
            {
                return;
            }
            // 更新到db
            MemoryMgrDB.update_album_list(fcc.uuid, temp_itemlist);

            // Each path is queued only once: the dictionary check stops duplicates from being
            // pushed onto the stack. The dictionary's lock also guards the stack.
            lock (MemoryObject.memory_album_thumb_view_dic)
            {
                foreach (AlbumItem p in temp_itemlist)
                {
                    if (p.Path == null || p.Path == "" || MemoryObject.memory_album_thumb_view_dic.ContainsKey(p.Path))
                    {
                        continue;
                    }
                    MemoryObject.memory_album_thumb_view_dic.Add(p.Path, p);
                    MemoryObject.memory_album_thumb_view_stack.Push(p);
                }
            }

            // 如果转换html文件失败则显示没有相片界面
            if ( !output_html() )
            {
                // When no map can be produced, the old page file is removed so an earlier map is
                // not shown; failures to delete are ignored.
                try
                {
                    if (System.IO.File.Exists(url_file))
                    {
                        System.IO.File.Delete(url_file);
                    }
                } catch
                {

                }
                // Visibility changes are dispatched to the UI thread because this callback runs
                // off it.
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    stp_no_photo.Visibility = Visibility.Visible;
                    wb.Visibility = Visibility.Hidden;
                }));
            }
            else
            {
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (catelist_t != null)
                    {
                        lock (catelist_t)
                        {
                            // The UI gets a snapshot copy, so later additions by a worker do not
                            // change the list the script callback searches.
                            catelist = new ObservableCollection<AlbumItem>(catelist_t);
                        }
                    }
                    else
                    {
                        catelist = catelist_t;
                    }

                    // SV: 显示webbrowser
                    stp_no_photo.Visibility = Visibility.Collapsed;
                    wb.Visibility = Visibility.Visible;

                    cbjs.catelist_js = catelist;
                    cbjs.pg = this;
                    wb.Address = "file://" + url_file.Replace("\\", "/");

                }));
            }

            // 更新表
            if (fcc == null)
            {
                return;
            }

            // Uses the same uuid, update_key and album type "1" that this fetch stamped on its
            // items and that update_ui_by_db reads.
            MemoryMgrDB.del_album_list(fcc.uuid, update_key, "1");

        }

        /// <summary> 输出webview html文件 </summary>
        private bool output_html()
        {
            // 把背景图片输出些本地html文件夹
            if (catelist_t.Count <= 0)
            {
                return false;
            }

            // The background image and the marker clustering script are copied byte for byte in 8
            // KB chunks into the temp folder that also holds url_file.
            using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream("SyvoTra.resource.html.bg-place-img.png"))
            using (Stream output = File.Create(System.IO.Path.GetTempPath() + "bg-place-img.png"))
            {
                byte[] buffer = new byte[8192];
                int bytesRead;
                while ((bytesRead = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    output.Write(buffer, 0, bytesRead);
                }
            }

            using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream("SyvoTra.resource.html.markerclusterer.js"))
            using (Stream output = File.Create(System.IO.Path.GetTempPath() + "markerclusterer.js"))
            {
                byte[] buffer = new byte[8192];
                int bytesRead;
                while ((bytesRead = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    output.Write(buffer, 0, bytesRead);
                }
            }

            // 输出到 google 地图文件
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("SyvoTra.resource.html.maps_raw.txt"))
            {
                try
                {
                    String strRaw = "";
                    using (TextReader reader = new StreamReader(stream))
                    { 
                        strRaw = reader.ReadToEnd();
                    }

                    // The template's placeholders are filled by plain text replacement; each
                    // occurrence of a placeholder is replaced.
                    strRaw = strRaw.Replace("%%LOCAL_THUMBNAIL", imageCacheHelper.instance.getImageBaseFolder());

                    lock (catelist_t)
                    {
                        string firstLat = null;
                        string firstLng = null;

                        var sbText = "";
                        foreach (AlbumItem r in catelist_t)
                        {
                            // Both coordinates are normalized before being written into script,
                            // and an album with either value unparseable is skipped entirely.
                            string lat = ToJsNumber(r.Latitude);
                            string lng = ToJsNumber(r.Longitude);
                            if (lat == null || lng == null)
                            {
                                continue;
                            }
                            // The first album that passes the check supplies the FIRST_LAT and
                            // FIRST_LNG values.
                            if (firstLat == null)
                            {
                                firstLat = lat;
                                firstLng = lng;
                            }
                            // Builds one object literal per album, e.g. lat "25.03", lng "121.5",
                            // cache abc, aid 7, count 3 gives { lat : 25.03 , lng : 121.5 , cache
                            // : 'abc' , aid : '7' , count : 3 }, followed by a line break. Every
                            // entry, the last included, ends with a comma.
                            sbText = sbText + "{ lat : " + lat + @" , lng : " + lng + @" , cache : " + ToJsString(r.Cache) + @" , aid : " + ToJsString(r.Aid) + @" , count : " + r.Count + "" + " }, \r\n";
                        }
                        // Albums can exist while none has usable coordinates; then no page is
                        // written.
                        if (firstLat == null)
                        {
                            return false;
                        }
                        strRaw = strRaw.Replace("%%FIRST_LAT", firstLat);
                        strRaw = strRaw.Replace("%%FIRST_LNG", firstLng);
                        strRaw = strRaw.Replace("%%PLACE_ITEMS", sbText);
                    }

                    // 写入buffer到文件
                    try
                    {
                        using (StreamWriter writer =
                        new StreamWriter(url_file))
                        {
                            writer.WriteLine(strRaw);
                        }
                        return true;
                    } catch
                    {
                        return false;
                    }
                }
                catch
                {

                }
            }
            return false;
        }

        /// <summary>
        /// Parses with the invariant culture so a decimal point is always expected, e.g. " 25.03 "
        /// gives "25.03", while "abc", "NaN" or "Infinity" give null. "R" formatting keeps the full
        /// parsed precision.
        /// </summary>
        private static string ToJsNumber(string value)
        {
            double d;
            if (value == null || !double.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out d)
                || double.IsNaN(d) || double.IsInfinity(d))
            {
                return null;
            }
            return d.ToString("R", CultureInfo.InvariantCulture);
        }

        private static string ToJsString(string value)
        {
            // Produces a single-quoted script string with quotes and HTML-sensitive characters
            // escaped; null becomes ''.
            return JsonConvert.ToString(value ?? "", '\'', StringEscapeHandling.EscapeHtml);
        }

        // 被选择的image
        void update_isselect(ObservableCollection<PhotoItem> itemlist)
        {
            if (itemlist == null)
            {
                return;
            }
            lock (itemlist)
            {
                foreach (PhotoItem r in itemlist)
                {
                    if (r.isSelect)
                    {
                        r.isSelect = false;
                    }

                    if (total_select_dic.ContainsKey(r.Path))
                    {
                        r.isSelect = true;
                    }
                }
            }
        }

        /// <summary> 被外部控制强制reload </summary>
        public void reloadPage()
        {
            // Without an active server nothing is reset and the current map stays.
            if (serverInfoManager.instance.ActiveServer == null)
            {
                return;
            }
            old_uuid = serverInfoManager.instance.activeUID;

            vm.RaisePropertyChanged("visAlbum");

            // 初始化
            MemoryObject.initObj();

            // 清优先队列
            total_select_dic.Clear();
            // The three photo thumbnail collections are cleared together under the dictionary's
            // lock, the same object other code locks around them.
            lock (MemoryObject.memory_photo_thumb_view_dic)
            {
                MemoryObject.memory_photo_thumb_view_dic.Clear();
                MemoryObject.memory_photo_thumb_view_stack.Clear();
                MemoryObject.memory_photo_thumb_dic.Clear();
            }
            // 恢复db
            update_ui_by_db();

            // 删除线程
            if (photo_worker != null)
            {
                // The previous fetch is aborted before a new one starts, so two workers do not
                // fill catelist_t together.
                photo_worker.Abort();
            }
            // update list,可能比较耗时间,放入后台线程
            update_list_by_thread();
        }

        /// <summary>
        /// catelist_t is replaced before the worker starts, so each fetch begins with an empty list
        /// and albums from an earlier account are not mixed in.
        /// </summary>
        void update_list_by_thread()
        {
            catelist_t = new ObservableCollection<AlbumItem>();

            photo_worker = new Thread(update_photolist);
            photo_worker.Start();
        }

        /// <summary>更新界面</summary>
        void update_ui_by_db()
        {
            if (serverInfoManager.instance.ActiveServer == null)
            {
                return;
            }
            // Reads cached albums of type "1" for the active account and keeps only those whose
            // Hide value is exactly "0"; any other value, including an empty one, hides the album.
            catelist = MemoryMgrDB.get_album_list(serverInfoManager.instance.ActiveServer.uuid, "1");
            if (catelist != null)
            {
                ObservableCollection<AlbumItem> new_catelist = new ObservableCollection<AlbumItem>();
                foreach (AlbumItem p in catelist)
                {
                    if (p.Hide == "0")
                    {
                        new_catelist.Add(p);
                    }
                }
                catelist = new_catelist;
                stp_no_photo.Visibility = Visibility.Collapsed;
            }
            else
            {
                stp_no_photo.Visibility = Visibility.Visible;

                // 显示一个没有照片的页面 
            }
        }

        // 滑杆zoom 事件
        private void btnZoom_Click(object sender, RoutedEventArgs e)
        {
            popupZoom.IsOpen = true;
        }

        /// <summary>
        /// Runs again when returning from a detail page, so the next unload disposes the browser
        /// again unless another album is opened.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            //=========初始化 event============
            page_exit = false;
            cbjs.isNav = false;
        }

        private void Page_UnLoaded(object sender, RoutedEventArgs e)
        {
            // 停止线程 
            page_exit = true;

            // The browser is disposed only when leaving by some route other than navAlbum; dispose
            // errors are ignored.
            if (cbjs.isNav == false)
            {
                try
                {
                    wb.Dispose();
                } catch
                {
                    // does not matter
                }
            }
        }

        /// <summary>
        /// Raised by the view model; does nothing when there is no history to go back to.
        /// </summary>
        void navGoBack()
        {
            // 转移父函数
            if (NavigationService.CanGoBack)
            {
                NavigationService.GoBack();
            }
        }

        /// <summary> 删除数组里指定 path的元素 </summary>
        void RemoveByPath(ref ObservableCollection<PhotoItem> list, String path)
        {
            // Walks backwards so RemoveAt does not shift unvisited items. Every match is removed,
            // e.g. paths [a, b, a] with path a becomes [b].
            for (int i = list.Count - 1; i >= 0; i--)
            {
                if (list[i].Path == path)
                {
                    list.RemoveAt(i);
                }
            }
        }

    } 
}
