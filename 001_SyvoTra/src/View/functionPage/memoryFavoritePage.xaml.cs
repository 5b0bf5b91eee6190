using SyvoTra.Helpers;
using SyvoTra.Model;
using SyvoTra.Model.baseModel;
using SyvoTra.Module.MemoryMgr;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SyvoTra.View.functionPage
{
    /// <summary>
    /// The favourite photos and videos of Memories, newest first, from the lists the photo and
    /// video tabs keep in the local cache.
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
            string uuid = serverInfoManager.instance.ActiveServer.uuid;
            var photos = MemoryMgrDB.get_photo_list_with_index(uuid, false, -1, 0).Where(p => p.Favorite).Cast<CategoryItem>();
            var videos = MemoryMgrDB.get_video_list(uuid).Where(v => v.Favorite).Cast<CategoryItem>();
            catelist = new ObservableCollection<CategoryItem>(photos.Concat(videos).OrderByDescending(f => f.Exif));
            lv_photo.ItemsSource = catelist;
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // The album page showed the busy indicator before coming here.
            mainWindowHelper.instance.hideBusyIndicator();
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
