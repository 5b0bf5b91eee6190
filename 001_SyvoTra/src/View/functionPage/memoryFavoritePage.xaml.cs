using CommonClass;
using Newtonsoft.Json.Linq;
using SyvoTra.Helpers;
using SyvoTra.Model;
using SyvoTra.Model.baseModel;
using SyvoTra.Module.httpAPI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SyvoTra.View.functionPage
{
    /// <summary>
    /// The favourite photos and videos of Memories, newest first, as the box lists them.
    /// </summary>
    public partial class memoryFavoritePage : Page
    {
        private ObservableCollection<CategoryItem> catelist = null;

        public memoryFavoritePage()
        {
            InitializeComponent();
            MemoryObject.initObj();
            if (serverInfoManager.instance.ActiveServer == null)
            {
                return;
            }
            FCInfo info = serverInfoManager.instance.ActiveServer.shallowCopy();
            ZendafenAPI.listfavoriteSMBFiles(info, true, (jObj, headers, wcHeaders) =>
            {
                JToken favorites = jObj.GetValue("list");
                if (favorites == null)
                    return;
                List<CategoryItem> list = new List<CategoryItem>();
                foreach (JToken item in favorites)
                {
                    string path = item.GetValue<string>("path", "");
                    if (Utilities.isImage(path))
                        list.Add(PhotoItem.getPhotoItem(item, 0, info.uuid, info.modelID == 2));
                    else if (Utilities.isVideo(path))
                        list.Add(VideoItem.getVideoItem(item, 0, info.uuid, info.modelID == 2));
                }
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    catelist = new ObservableCollection<CategoryItem>(list.OrderByDescending(f => f.Exif));
                    lv_photo.ItemsSource = catelist;
                    showList();
                }));
            });
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // The album page showed the busy indicator before coming here.
            mainWindowHelper.instance.hideBusyIndicator();
            showList();
        }

        private void showList()
        {
            bool empty = catelist == null || catelist.Count == 0;
            lv_photo.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
            stp_no_photo.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// A double click opens the item in the media viewer, which steps through this list.
        /// </summary>
        private void item_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount != 2)
            {
                return;
            }
            CategoryItem item = (sender as FrameworkElement).Tag as CategoryItem;
            if (item == null)
            {
                return;
            }
            mediaItemManager.Instance.prepareMediaItems(item.Path, catelist);
            NavigationService.Navigate(pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.MEDIAVIEWER));
        }

        private void btnBack_Click(object sender, RoutedEventArgs e)
        {
            if (NavigationService.CanGoBack)
            {
                NavigationService.GoBack();
            }
        }
    }
}
