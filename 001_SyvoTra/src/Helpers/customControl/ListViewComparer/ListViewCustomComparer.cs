using System.Collections;
using System.ComponentModel;
using System.Diagnostics;

namespace SyvoTra.Helpers.customControl.ListViewComparer
{
    //<summary>
    //Base type that controls managed in OwnerDrawn ListViews must implement
    //in order to perform a column sort
    //</summary>
    public interface IListViewCustomComparer : IComparer
    {
        string SortBy { get; set; }
        ListSortDirection SortDirection { get; set; }
    }

    //<summary>
    //Simple IComparer class for comparing instances of a specific type.
    //This is called by the ListView control owner in OnItemSort.
    //Only instances of the type specified when instantiating this class are
    //compared
    //</summary>
    public abstract class ListViewCustomComparer<T> : IComparer, IListViewCustomComparer where T : class
    {
        /// <summary>
        /// Starts as Ascending, the enum's zero value.
        /// </summary>
        private ListSortDirection direction;
        /// <summary>
        /// Empty means every subclass takes its default, name-based branch.
        /// </summary>
        private string sortBy = string.Empty;

        public string SortBy
        {
            get { return sortBy; }
            set { sortBy = value; }
        }

        public ListSortDirection SortDirection
        {
            get { return direction; }
            set { direction = value; }
        }

        /// <summary>
        /// A null argument, or one that is not a T, compares equal to everything and writes a trace
        /// line instead of throwing.
        /// </summary>
        public int Compare(object x, object y)
        {
            var first = x as T;
            var second = y as T;

            if (first == null || second == null)
            {
                Trace.Write("either x or y is null in compare(x,y)");
                return 0;
            }

            return Compare(first, second);
        }

        public abstract int Compare(T x, T y);
    }
}
