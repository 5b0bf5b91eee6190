/*
 * Orders memberShareGUIItem rows by the column named in SortBy, multiplying by -1 for descending
 * order. No item kind is given priority, and any exception makes the pair compare equal (0).
 */
using SyvoTra.ViewModel.functionPage;
using System;
using System.ComponentModel;

namespace SyvoTra.Helpers.customControl.ListViewComparer
{
    public class memberShareGUIItemComparer : ListViewCustomComparer<memberShareGUIItem>
    {
        public override int Compare(memberShareGUIItem x, memberShareGUIItem y)
        {
            try
            {
                string cmpX = string.Empty;
                string cmpY = string.Empty;

                // Name, FileSizeStr and any unknown column all compare Name strings.
                switch (SortBy)
                {
                    case "Name":
                    default:
                        cmpX = x.Name;
                        cmpY = y.Name;
                        break;
                    // modTime and memberCount use their own CompareTo and return at once; e.g.
                    // counts 3 and 7 give a negative result ascending, positive descending.
                    case "modTimeStr":
                        if (SortDirection.Equals(ListSortDirection.Ascending))
                            return x.modTime.CompareTo(y.modTime);
                        return (-1) * x.modTime.CompareTo(y.modTime);
                    case "FileSizeStr":
                        cmpX = x.Name;
                        cmpY = y.Name;
                        break;
                    case "memberCount":
                        if (SortDirection.Equals(ListSortDirection.Ascending))
                            return x.memberCount.CompareTo(y.memberCount);
                        return (-1) * x.memberCount.CompareTo(y.memberCount);
                }

                // string.Compare treats null as less than any string, so a null Name sorts first
                // ascending.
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
