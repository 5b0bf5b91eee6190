/*
 * Bundles a list view's comparer with the last clicked GridViewColumnHeader and the last sort
 * direction. The comparer can only be set by the constructor; the header and direction have public
 * setters and can be updated after each sort.
 */
using System.ComponentModel;
using System.Windows.Controls;

namespace SyvoTra.Helpers.customControl.ListViewComparer
{
    /// <summary>
    /// My custom list sorting class
    /// </summary>
    public class ListViewSortItem
    {
        public ListViewSortItem(IListViewCustomComparer comparer,
                                GridViewColumnHeader lastColumnHeaderClicked,
                                ListSortDirection lastSortDirection)
        {
            Comparer = comparer;
            LastColumnHeaderClicked = lastColumnHeaderClicked;
            LastSortDirection = lastSortDirection;
        }

        public IListViewCustomComparer Comparer { get; private set; }
        public GridViewColumnHeader LastColumnHeaderClicked { get; set; }
        public ListSortDirection LastSortDirection { get; set; }
    }
}
