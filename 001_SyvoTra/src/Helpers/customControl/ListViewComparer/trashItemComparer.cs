/*
 * Orders trashFileItem rows in a list view by the SortBy column, negating the result for
 * descending order and returning 0 if a comparison throws. Directories are put ahead of files only
 * in the Name sort, which also serves empty or unknown columns; the time and size sorts mix them.
 */
using SyvoTra.Model.baseModel;
using CommonClass;
using System;
using System.ComponentModel;

namespace SyvoTra.Helpers.customControl.ListViewComparer
{
    public class trashItemComparer : ListViewCustomComparer<trashFileItem>
    {
        public override int Compare(trashFileItem x, trashFileItem y)
        {
            try
            {
                var cmpX = string.Empty;
                var cmpY = string.Empty;

                switch (SortBy)
                {
                    case "Name":
                    default:
                        // Directory-first ignores direction, so a descending Name sort still lists
                        // folders first, then names Z to A.
                        if(x.IsDir != y.IsDir)
                            return x.IsDir ? -1 : 1;

                        cmpX = x.Name;
                        cmpY = y.Name;
                        break;
                    case "DeletedTimeStr":
                        // DeletedTime is converted through its string form by TimeStamp before
                        // comparing.
                        var tmpX = TimeStamp.UnixTimeStampUTCMS_DataTime(x.DeletedTime.ToString());
                        var tmpY = TimeStamp.UnixTimeStampUTCMS_DataTime(y.DeletedTime.ToString());

                        if (SortDirection.Equals(ListSortDirection.Ascending))
                            return tmpX.CompareTo(tmpY);

                        return (-1) * tmpX.CompareTo(tmpY);
                    // FileBytes values compare with CompareTo and return directly, flipped by -1
                    // when descending.
                    case "FileSizeStr":
                        if (SortDirection.Equals(ListSortDirection.Ascending))
                            return x.FileBytes.CompareTo(y.FileBytes);

                        return (-1) * x.FileBytes.CompareTo(y.FileBytes);
                }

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
