/*
 * Code-behind for a WPF page that shows member shares and public shares in two list views and
 * passes their selections, header clicks and size changes on to a mySharePageViewModel held in
 * DataContext. The constructor links that view model to the detail page's view model and
 * subscribes to its public-item event, and Page_Loaded then asks it to reload. DetailPanelHeight
 * is computed from whichever list container is visible, and each size change raises a notification
 * so bindings read it again. The back and forward buttons step through the hosting navigation
 * history.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.ComponentModel;
using SyvoTra.ViewModel.functionPage;
using SyvoTra.Helpers.customControl.ListViewComparer;

namespace SyvoTra.View.functionPage
{
    /// <summary>
    /// mySharePage.xaml 的交互逻辑
    /// </summary>
    public partial class mySharePage : Page, INotifyPropertyChanged
    {
        //增加属性变化通知事件处理
        public event PropertyChangedEventHandler PropertyChanged;
        private void RaisePropertyChanged(String propertyName)
        {

            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        public mySharePage()
        {
            InitializeComponent();
            // DataContext is read only after InitializeComponent so that a value set in the markup
            // is seen; if it is not a mySharePageViewModel, neither the event hook nor the detail
            // link is made.
            if (this.DataContext!=null&&this.DataContext is mySharePageViewModel)
            {
                ((mySharePageViewModel)this.DataContext).publicItemsActivedHandler += publicItemsActivedHandler;
                // The detail panel is a page of its own with its own view model; the chosen
                // member share reaches it through this one.
                ((mySharePageViewModel)this.DataContext).DetailViewModel = (memberShareDetailPageViewModel)memberShareDetail.DataContext;
            }
        }

        public Double DetailPanelHeight
        {
            get
            {
                // The height is the list's height minus its header row, so the detail panel covers
                // only the rows, e.g. 400 minus 30 gives 370.
                if (MemberLinkContentContainer.Visibility==Visibility.Visible)
                {
                    return this.memberShareListView.ActualHeight - this.permissionColHeader.ActualHeight;
                }
                else if(PublicLinkContentContainer.Visibility==Visibility.Visible)
                {
                    return this.publicShareListView.ActualHeight - this.pbPermissionColHeader.ActualHeight;
                }
                // With neither container visible, the panel gets zero height.
                return 0;
            }
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            //页面加载时，从Model中获取数据
            if (this.DataContext!=null)
            {
                ((mySharePageViewModel)this.DataContext).reloadData();
            }
        }

        private void prevBtn_Click(object sender, RoutedEventArgs e)
        {
            // NavigationService is null when the page is not hosted in a navigation frame or
            // window.
            if (NavigationService == null) return;
            if (NavigationService.CanGoBack)
            {
                NavigationService.GoBack();
            }
        }

        private void nextBtn_Click(object sender, RoutedEventArgs e)
        {
            if (NavigationService == null) return;
            if (NavigationService.CanGoForward)
            {
                NavigationService.GoForward();
            }
        }

        private void memberShareListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.DataContext ==null)  return;
            if (sender is ListView)
            {
                ListView view = (ListView)sender;
                mySharePageViewModel viewModel = (mySharePageViewModel)this.DataContext;
                // SelectedItem is only the first selected item, so the full selection count is
                // passed on separately.
                viewModel.activeMemberShareItemChanged(view.SelectedItem);
                viewModel.memberLinkSelectCount = view.SelectedItems.Count;
            }
        }

        private void publicShareListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.DataContext == null) return;
            if (sender is ListView)
            {
                ListView view = (ListView)sender;
                mySharePageViewModel viewModel = (mySharePageViewModel)this.DataContext;
                viewModel.activePublicShareItemChanged(view.SelectedItem);
                viewModel.publicLinkSelectCount = view.SelectedItems.Count;
            }
        }

        /// <summary>
        /// A click on a column header sorts that list by the column.
        /// </summary>
        private void memberShareListView_HeaderClick(object sender, RoutedEventArgs e)
        {
            // OriginalSource may be an element other than a column header, in which case the as
            // cast hands the sorter null.
            ListViewSorter.sortItems(memberShareListView, "memberShareListView", e.OriginalSource as GridViewColumnHeader, new memberShareGUIItemComparer());
        }

        private void publicShareListView_HeaderClick(object sender, RoutedEventArgs e)
        {
            ListViewSorter.sortItems(publicShareListView, "publicShareListView", e.OriginalSource as GridViewColumnHeader, new publicShareGUIItemComparer());
        }

        private void contentContainer_sizeChanged(object sender, SizeChangedEventArgs e)
        {
            // DetailPanelHeight has no setter, so this notification is the only way bindings learn
            // that its value changed.
            this.RaisePropertyChanged("DetailPanelHeight");
        }

        //当公开列表中项目被激活时，收起公开分享窗口
        private void publicItemsActivedHandler()
        {
            // Called through the view model's publicItemsActivedHandler event hooked in the
            // constructor.
            this.publicShareExpander.IsExpanded = false;
        }
    }
}
