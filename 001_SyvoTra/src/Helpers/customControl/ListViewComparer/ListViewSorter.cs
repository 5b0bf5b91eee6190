using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Data;

namespace SyvoTra.Helpers.customControl.ListViewComparer
{
    /// <summary>
    /// Sorts a ListView by the column header clicked, with the list's comparer. Each list keeps
    /// its sort state under its name: the header clicked last and the direction used.
    /// </summary>
    public static class ListViewSorter
    {
        private static Dictionary<string, ListViewSortItem> _sortItems = new Dictionary<string, ListViewSortItem>();

        /// <summary>
        /// The header's Tag names the property to sort by. Clicking the same header again turns
        /// the direction round; another header starts ascending. A header without a Tag (the
        /// padding header) does nothing.
        /// </summary>
        public static void sortItems(ListView listView, string listName, GridViewColumnHeader header, IListViewCustomComparer comparer)
        {
            if (header == null || header.Tag == null || listView.ItemsSource == null)
                return;

            ListViewSortItem sortItem;
            if (!_sortItems.TryGetValue(listName, out sortItem))
            {
                sortItem = new ListViewSortItem(comparer, null, ListSortDirection.Ascending);
                _sortItems[listName] = sortItem;
            }

            ListSortDirection direction = ListSortDirection.Ascending;
            if (sortItem.LastColumnHeaderClicked == header && sortItem.LastSortDirection == ListSortDirection.Ascending)
            {
                direction = ListSortDirection.Descending;
            }

            sortItem.Comparer.SortBy = (string)header.Tag;
            sortItem.Comparer.SortDirection = direction;
            sortItem.LastColumnHeaderClicked = header;
            sortItem.LastSortDirection = direction;

            ListCollectionView view = CollectionViewSource.GetDefaultView(listView.ItemsSource) as ListCollectionView;
            if (view != null)
            {
                view.CustomSort = sortItem.Comparer;
            }
        }

        /// <summary>
        /// Forgets the list's sort state and shows its items in their own order again.
        /// </summary>
        public static void clearItemSortStatus(ListView listView, string listName)
        {
            _sortItems.Remove(listName);
            if (listView.ItemsSource == null)
                return;

            ListCollectionView view = CollectionViewSource.GetDefaultView(listView.ItemsSource) as ListCollectionView;
            if (view != null)
            {
                view.CustomSort = null;
            }
        }
    }
}
