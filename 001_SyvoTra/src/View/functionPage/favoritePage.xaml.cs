using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SyvoTra.ViewModel;

namespace SyvoTra.View.functionPage
{
    /// <summary>
    /// The favourites page. Its view model is made by the XAML and keeps the list; the page
    /// reloads it each time it is shown and follows the USB drive of the box while shown.
    /// </summary>
    public partial class favoritePage : Page
    {
        favoritePageViewModel vm;

        public favoritePage()
        {
            InitializeComponent();
            // The XAML sets DataContext, so it holds the view model once InitializeComponent
            // returns.
            vm = (favoritePageViewModel)this.DataContext;
            // The details panel beside the list shows the chosen item and edits its name.
            detailFrame.Navigate(pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.FAVDETAIL));
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            vm.USBEvent(true);
            vm.getFavoriteItems();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            // Pairs the USBEvent(true) of Loaded.
            vm.USBEvent(false);
        }

        private void favItemList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            vm.activeItemChanged(favItemList.SelectedItem);
            vm.selectCount = favItemList.SelectedItems.Count;
        }

        /// <summary>
        /// A double click on a row opens the item; one on the header or the empty area does not.
        /// </summary>
        private void favItemList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (ItemsControl.ContainerFromElement(favItemList, (DependencyObject)e.OriginalSource) is ListViewItem)
            {
                vm.fileItemTriggered(favItemList.SelectedItem);
            }
        }

        private void renameBtn_Click(object sender, RoutedEventArgs e)
        {
            vm.activateItemNameEditor();
        }
    }
}
