using SyvoTra.Model;
using SyvoTra.Model.baseModel;
using SyvoTra.Module.httpAPI;
using SyvoTra.Module.MemoryMgr;
using CommonClass;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SyvoTra.View.functionPage
{
    /// <summary>
    /// The Videos tab of Memories: every video of the box, newest first. The cached list shows at
    /// once; the box's list (ListCategory "videos", 1000 a page) then replaces it and the cache.
    /// </summary>
    public partial class memoryVideoPage : Page
    {
        private const int query_size = 1000;
        private ObservableCollection<VideoItem> catelist_t = null;
        private int update_key = 0;
        private bool isThreadAlive = false;

        public memoryVideoPage()
        {
            InitializeComponent();
        }

        public void reloadPage()
        {
            if (serverInfoManager.instance.ActiveServer == null)
            {
                return;
            }
            MemoryObject.initObj();
            showList(MemoryMgrDB.get_video_list(serverInfoManager.instance.ActiveServer.uuid));
            // A refresh still running shows the box's list when it ends.
            if (isThreadAlive)
            {
                return;
            }
            isThreadAlive = true;
            new Thread(update_videolist).Start();
        }

        private void update_videolist()
        {
            if (serverInfoManager.instance.ActiveServer == null)
            {
                isThreadAlive = false;
                return;
            }
            FCInfo fcc = serverInfoManager.instance.ActiveServer.shallowCopy();
            update_key = (int)(DateTime.Now.ToUniversalTime().Subtract(new DateTime(1970, 1, 1))).TotalSeconds;
            catelist_t = new ObservableCollection<VideoItem>();
            int from = 1;
            bool more = true;
            while (more)
            {
                more = false;
                ManualResetEvent manualEvent = new ManualResetEvent(false);
                ZendafenAPI.getCategoryMetadata(fcc, "videos", from, from + query_size - 1, (JObject jsonObj, System.Net.Http.Headers.HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders) =>
                {
                    if (jsonObj.GetValue<int>("rtn", -1) == 0 && jsonObj.GetValue("list") != null)
                    {
                        ObservableCollection<VideoItem> page = new ObservableCollection<VideoItem>();
                        int count = 0;
                        foreach (JToken item in jsonObj.GetValue("list"))
                        {
                            count++;
                            VideoItem vi = VideoItem.getVideoItem(item, update_key, fcc.uuid, fcc.modelID == 2);
                            if (vi != null)
                            {
                                page.Add(vi);
                                catelist_t.Add(vi);
                            }
                        }
                        MemoryMgrDB.update_video_list(fcc.uuid, page);
                        // A short page is the last one.
                        more = count >= query_size;
                        if (!more)
                        {
                            MemoryMgrDB.del_video_list(fcc.uuid, update_key);
                        }
                    }
                    manualEvent.Set();
                });
                manualEvent.WaitOne();
                manualEvent.Dispose();
                from += query_size;
            }
            ObservableCollection<VideoItem> list = catelist_t;
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                showList(list);
            }));
            isThreadAlive = false;
        }

        private void showList(ObservableCollection<VideoItem> list)
        {
            if (list == null || list.Count == 0)
            {
                lv_video.ItemsSource = null;
                lv_video.Visibility = Visibility.Collapsed;
                stp_no_video.Visibility = Visibility.Visible;
                return;
            }
            lv_video.ItemsSource = new ObservableCollection<VideoItem>(list.OrderByDescending(f => f.Exif));
            lv_video.Visibility = Visibility.Visible;
            stp_no_video.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// A double click opens the video in the media viewer, which steps through this list.
        /// </summary>
        private void video_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount != 2)
            {
                return;
            }
            VideoItem item = (sender as FrameworkElement).Tag as VideoItem;
            if (item == null)
            {
                return;
            }
            mediaItemManager.Instance.prepareMediaItems(item.Path, (ObservableCollection<VideoItem>)lv_video.ItemsSource);
            NavigationService.Navigate(pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.MEDIAVIEWER));
        }

        private void btnNavPhoto_Click(object sender, RoutedEventArgs e)
        {
            Page page = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.MEMORIESPHOTO);
            NavigationService.Navigate(page);
            ((memoryPhotoPage)page).reloadPage();
        }

        private void btnNavAlbum_Click(object sender, RoutedEventArgs e)
        {
            Page page = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.MEMORIESALBUM);
            NavigationService.Navigate(page);
            ((memoryAlbumPage)page).reloadPage();
        }
    }
}
