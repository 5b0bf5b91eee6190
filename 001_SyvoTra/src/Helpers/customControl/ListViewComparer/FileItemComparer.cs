/*
 * Orders FileItem rows for a sortable list view. Directories always precede files, and among
 * directories system folders precede the rest, in both directions, so folders stay on top even in
 * a descending sort. Other pairs compare by the column named in SortBy, negated for descending
 * order. Any exception during a comparison makes the pair equal by returning 0.
 */
using SyvoTra.Model.baseModel;
using CommonClass;
using System;
using System.ComponentModel;

namespace SyvoTra.Helpers.customControl.ListViewComparer
{
    public class FileItemComparer : ListViewCustomComparer<FileItem>
    {
        public override int Compare(FileItem x, FileItem y)
        {
            try
            {
                var cmpX = string.Empty;
                var cmpY = string.Empty;

                //目錄的話，永遠放在前面
                if (x.IsDir != y.IsDir)
                    return x.IsDir ? -1 : 1;

                //兩組都是目錄
                if (x.IsDir)
                {
                    var isSystemFolderX = FileItemUtility.isSystemFolder(x);
                    var isSystemFolderY = FileItemUtility.isSystemFolder(y);

                    // Two system folders compare by Name ascending regardless of SortDirection;
                    // two ordinary folders fall through to the column sort below.
                    if (isSystemFolderX != isSystemFolderY)
                    {
                        return isSystemFolderX ? -1 : 1;
                    }
                    else if (isSystemFolderX)
                    {
                        //Both folders are system folders, sort by acsending order. 
                        return x.Name.CompareTo(y.Name);
                    }
                }

                // An empty or unknown SortBy uses Name; the time and size cases return directly
                // rather than reaching the string comparison.
                switch (SortBy)
                {
                    case "Name":
                    default:
                        cmpX = x.Name;
                        cmpY = y.Name;
                        break;
                    case "ModifiedTimeStr":
                        // Each ModifiedTime is converted through its string form by TimeStamp, and
                        // the converted values are compared.
                        var tmpX = TimeStamp.UnixTimeStampUTCMS_DataTime(x.ModifiedTime.ToString());
                        var tmpY = TimeStamp.UnixTimeStampUTCMS_DataTime(y.ModifiedTime.ToString());

                        if (SortDirection.Equals(ListSortDirection.Ascending))
                            return tmpX.CompareTo(tmpY);

                        return (-1) * tmpX.CompareTo(tmpY);
                    case "FileSizeStr":
                        if (SortDirection.Equals(ListSortDirection.Ascending))
                            return x.FileSize.CompareTo(y.FileSize);

                        return (-1) * x.FileSize.CompareTo(y.FileSize);
                    case "OwnerStr":
                        cmpX = x.OwnerAlias;
                        cmpY = y.OwnerAlias;
                        break;
                    case "canWriteStr":
                        cmpX = x.canWriteStr;
                        cmpY = y.canWriteStr;
                        break;
                }

                // string.Compare puts null before any string; e.g. names "a" and "b" give a
                // negative result ascending and a positive one descending.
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
