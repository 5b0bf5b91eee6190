/*
 * Orders publicShareGUIItem rows for a list view. Items with isDir set always precede the others,
 * whatever the direction; remaining pairs compare by the SortBy column, negated for descending
 * order. An exception during comparison returns 0, treating the pair as equal.
 */
using SyvoTra.ViewModel.functionPage;
using System;
using System.ComponentModel;

namespace SyvoTra.Helpers.customControl.ListViewComparer
{
    public class publicShareGUIItemComparer : ListViewCustomComparer<publicShareGUIItem>
    {
        public override int Compare(publicShareGUIItem x, publicShareGUIItem y)
        {
            try
            {
                var cmpX = string.Empty;
                var cmpY = string.Empty;

                //目錄的話，永遠放在前面
                if (x.isDir != y.isDir)
                    return x.isDir ? -1 : 1;

                // default shares the Name branch, so an empty or unknown SortBy sorts by Name.
                switch (SortBy)
                {
                    default:
                    case "Name":
                        cmpX = x.Name;
                        cmpY = y.Name;
                        break;
                    // The modTime, size and expireTime branches return their CompareTo result
                    // straight away, multiplied by -1 when descending, and skip the string
                    // comparison below.
                    case "modTimeStr":
                        if (SortDirection.Equals(ListSortDirection.Ascending))
                            return x.modTime.CompareTo(y.modTime);
                        return (-1) * x.modTime.CompareTo(y.modTime);
                    case "sizeStr":
                        if (SortDirection.Equals(ListSortDirection.Ascending))
                            return x.size.CompareTo(y.size);
                        return (-1) * x.size.CompareTo(y.size);
                    case "expireTimeStr":
                        if (SortDirection.Equals(ListSortDirection.Ascending))
                            return x.expireTime.CompareTo(y.expireTime);
                        return (-1) * x.expireTime.CompareTo(y.expireTime);
                }

                // With a descending sort folders stay first but their names list Z to A.
                if (SortDirection.Equals(ListSortDirection.Ascending))
                    return string.Compare(cmpX, cmpY);

                return (-1) * string.Compare(cmpX, cmpY);
            }
            catch (Exception)
            {

                return 0;
            }
        }
    }
}
