using SyvoTra.Helpers;
using SyvoTra.Model;
using SyvoTra.Model.baseModel;
using SyvoTra.Module.httpAPI;
using SyvoTra.ViewModel.functionPage;
using CommonClass;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace SyvoTra.View.functionPage
{
    /// <summary>
    /// The media viewer: one photo or video of mediaItemManager.mediaList at a time, starting at
    /// activeItem, with the detail panel beside it. A photo shows its hi-res thumbnail, a video
    /// plays from the box's stream link.
    /// </summary>
    public partial class mediaViewerPage : Page
    {
        private mediaViewerDetailPanelPage detailPage;
        private meidaViewerDetailPanelPageViewModel detailVM;

        public mediaViewerPage()
        {
            InitializeComponent();
            this.vlcPlayer.MediaPlayer.VlcLibDirectoryNeeded += memorySmartAlbumPage.OnVlcControlNeedsLibDirectory;
            vlcPlayer.MediaPlayer.EndInit();
            detailVM = new meidaViewerDetailPanelPageViewModel();
            detailPage = new mediaViewerDetailPanelPage();
            detailPage.DataContext = detailVM;
            detailFrame.Navigate(detailPage);
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            showItem();
        }

        private void Page_UnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                vlcPlayer.MediaPlayer.Stop();
            }
            catch
            {
            }
        }

        private void showItem()
        {
            mediaItem item = mediaItemManager.Instance.activeItem;
            imgView.Source = null;
            vlcPlayer.MediaPlayer.Stop();
            if (item == null || serverInfoManager.instance.ActiveServer == null)
            {
                txtName.Text = "";
                return;
            }
            txtName.Text = item.Name;
            detailVM.initUIBindingData();
            FCInfo info = serverInfoManager.instance.ActiveServer.shallowCopy();
            string path = item.FolderPath + "/" + item.Name;
            if (item.IsVideo)
            {
                imgView.Visibility = Visibility.Collapsed;
                vlcPlayer.Visibility = Visibility.Visible;
                ZendafenAPI.streaming(path, info, false, (JObject jObj, System.Net.Http.Headers.HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders) =>
                {
                    string link = jObj.GetValue<string>("link", "");
                    if (link == "")
                        return;
                    string url = "http://" + info.hostname + ":" + info.httpPort + link;
                    this.Dispatcher.BeginInvoke((Action)(() =>
                    {
                        // Only the item still shown is played.
                        if (mediaItemManager.Instance.activeItem != item)
                            return;
                        vlcPlayer.MediaPlayer.SetMedia(url, new string[] { ":network-caching=5000" });
                        vlcPlayer.MediaPlayer.Play();
                    }));
                });
                return;
            }
            imgView.Visibility = Visibility.Visible;
            vlcPlayer.Visibility = Visibility.Collapsed;
            string dest = imageCacheHelper.instance.getImageCachePath2(info.uuid, path, item.CacheHash, imageCacheHelper.ThumbnailType.HiRes);
            if (File.Exists(dest))
            {
                imgView.Source = loadImage(dest);
                return;
            }
            imageCacheHelper.instance.downloadImageThumbnail(info, path, dest, imageCacheHelper.ThumbnailType.HiRes, (jObj, headers, wcHeaders) =>
            {
                this.Dispatcher.BeginInvoke((Action)(() =>
                {
                    if (mediaItemManager.Instance.activeItem == item && File.Exists(dest))
                        imgView.Source = loadImage(dest);
                }));
            });
        }

        /// <summary>
        /// The image is read at once, so the cache file stays free.
        /// </summary>
        private BitmapImage loadImage(string file)
        {
            try
            {
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.UriSource = new Uri(file);
                image.EndInit();
                return image;
            }
            catch
            {
                return null;
            }
        }

        public bool isVideo()
        {
            return mediaItemManager.Instance.activeItem != null && mediaItemManager.Instance.activeItem.IsVideo;
        }

        /// <summary>
        /// Steps through mediaList: -1 the previous item, 1 the next.
        /// </summary>
        private void step(int offset)
        {
            int idx = mediaItemManager.Instance.mediaList.IndexOf(mediaItemManager.Instance.activeItem) + offset;
            if (idx < 0 || idx >= mediaItemManager.Instance.mediaList.Count)
                return;
            mediaItemManager.Instance.activeItem = mediaItemManager.Instance.mediaList[idx];
            showItem();
        }

        private void btnPrev_Click(object sender, RoutedEventArgs e)
        {
            step(-1);
        }

        private void btnNext_Click(object sender, RoutedEventArgs e)
        {
            step(1);
        }

        private void btnInfo_Click(object sender, RoutedEventArgs e)
        {
            detailFrame.Visibility = detailFrame.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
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
