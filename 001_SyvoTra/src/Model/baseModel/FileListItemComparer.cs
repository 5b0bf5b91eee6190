/*
 * Provides comparers for sorting a file list by name, modified time, size, owner alias or
 * write-permission text, plus a name-only equality comparer, a helper that recognizes special
 * folders by name, and a small holder pairing a FileItem with a type string. Every sort comparer
 * uses the same precedence: directories come before files, then recognized system folders come
 * before other directories. System folders are ordered among themselves by name, ascending
 * regardless of the direction flag. Only the remaining pairs are ordered by the chosen key, with
 * operands swapped when built with ascending false. Any exception inside a comparison yields 0, so
 * the pair is treated as equal.
 */
using CommonClass;
using System;
using System.Collections.Generic;

namespace SyvoTra.Model.baseModel
{
    /// <summary>
    /// Treats two items as equal when their Name strings are equal. In a HashSet or Distinct, items
    /// with the same name collapse into one even if their other properties differ.
    /// </summary>
    public class FileItemNameEqualityCompare : IEqualityComparer<FileItem>
    {
        public bool Equals(FileItem x, FileItem y)
        {
            bool is_equal = false;

            // String equality here is ordinal and case-sensitive, so "Photos" and "photos" are
            // distinct items.
            if (x.Name == y.Name)
            {
                return true;
            }

            return is_equal;
        }

        public int GetHashCode(FileItem obj)
        {
            // Hashes the same Name used by Equals, so equal items always produce equal hash codes,
            // as hashed collections require.
            return obj.Name.GetHashCode();
        }
    }

    public class FileItemUtility
    {
        /// <summary>
        /// Returns true only when the name exactly matches one of the fixed folder names or the
        /// resource string. A null item gives false instead of throwing, so callers can pass
        /// unchecked items.
        /// </summary>
        public static bool isSystemFolder(FileItem item)
        {
            if (item == null)
                return false;

            // One candidate comes from the resource table, so that entry follows whatever text the
            // resources hold. The others are literal, case-sensitive matches.
            if (item.Name == "Apollo Anywhere" || item.Name == "Apollo Sync Folder" || item.Name == SyvoTra.Properties.Resources.more_camerarolls || item.Name == "Camera_Upload" || item.Name == "Dropbox" || item.Name == "Google Drive")
            {
                return true;
            }

            return false;
        }
    }

    public class FileListItemComparer : IComparer<FileItem>
    {

        /// <summary>
        /// Defaults to ascending, so the parameterless constructor sorts A to Z.
        /// </summary>
        private bool bIsAscending = true;

        public FileListItemComparer() : base()
        {
        }

        public FileListItemComparer(bool ascending) : base()
        {
            bIsAscending = ascending;
        }

        /// <summary>
        /// Example: folder "b" vs file "a.txt" returns -1 because of the directory rule. Folders
        /// "b" vs "a", neither a system folder, fall through to the name comparison, which is
        /// positive when ascending, so "a" sorts first.
        /// </summary>
        public int Compare(FileItem x, FileItem y)
        {
            try
            {
                string stringX = String.Empty;
                string stringY = String.Empty;

                // Directories lead whatever the direction flag, so reversing the sort never moves
                // files above folders.
                if (x.IsDir != y.IsDir)
                {
                    if (x.IsDir)
                    {
                        return -1;
                    }
                    else
                    {
                        return 1;
                    }
                }

                // IsDir is equal for both items here, so this branch runs only when both are
                // directories.
                if (x.IsDir)
                {
                    var xd = FileItemUtility.isSystemFolder(x);
                    var yd = FileItemUtility.isSystemFolder(y);

                    if (xd!=yd)
                    {
                        if (xd)
                        {
                            return -1;
                        }
                        else
                        {
                            return 1;
                        }
                    }

                    // Both are system folders at this point, so they are ordered by name, and the
                    // direction flag is not applied.
                    if (xd)
                    {
                        return x.Name.CompareTo(y.Name);
                    }
                }

                stringX = x.Name;
                stringY = y.Name;


                // String.Compare is culture-sensitive and places a null name before any non-null
                // one. Descending order swaps the arguments rather than negating the result.
                if (bIsAscending == true)
                {
                    return String.Compare(stringX, stringY);
                }
                else
                {
                    return String.Compare(stringY, stringX);
                }
            }
            catch (Exception)
            {
                return 0;
            }
        }
    }

    public class FileListItemByTimeComparer : IComparer<FileItem>
    {

        private bool bIsAscending = true;

        public FileListItemByTimeComparer() : base()
        {
        }

        public FileListItemByTimeComparer(bool ascending) : base()
        {
            bIsAscending = ascending;
        }

        public int Compare(FileItem x, FileItem y)
        {
            try
            {
                if (x.IsDir != y.IsDir)
                {
                    if (x.IsDir)
                    {
                        return -1;
                    }
                    else
                    {
                        return 1;
                    }
                }

                if (x.IsDir)
                {

                    var xd = FileItemUtility.isSystemFolder(x);
                    var yd = FileItemUtility.isSystemFolder(y);

                    if (xd != yd)
                    {
                        if (xd)
                        {
                            return -1;
                        }
                        else
                        {
                            return 1;
                        }
                    }

                    if (xd)
                    {
                        return x.Name.CompareTo(y.Name);
                    }
                    
                }

                // Each ModifiedTime is turned into its string form and passed to the TimeStamp
                // helper to get a DateTime. If that conversion throws, the catch below reports the
                // pair as equal.
                DateTime dateX = TimeStamp.UnixTimeStampUTCMS_DataTime(x.ModifiedTime.ToString());
                DateTime dateY = TimeStamp.UnixTimeStampUTCMS_DataTime(y.ModifiedTime.ToString());

                // Ascending puts older times first. Descending swaps the operands so the newest
                // items lead, though still only after the folder rules above.
                if (bIsAscending == true)
                {
                    return dateX.CompareTo(dateY);
                }
                else
                {
                    return dateY.CompareTo(dateX);
                }
            }
            catch (Exception)
            {
                return 0;
            }
        }
    }

    public class FileListItemBySizeComparer : IComparer<FileItem>
    {

        private bool bIsAscending = true;

        public FileListItemBySizeComparer() : base()
        {
        }

        public FileListItemBySizeComparer(bool ascending) : base()
        {
            bIsAscending = ascending;
        }

        public int Compare(FileItem x, FileItem y)
        {
            try
            {
                if (x.IsDir != y.IsDir)
                {
                    if (x.IsDir)
                    {
                        return -1;
                    }
                    else
                    {
                        return 1;
                    }
                }

                if (x.IsDir)
                {
                    var xd = FileItemUtility.isSystemFolder(x);
                    var yd = FileItemUtility.isSystemFolder(y);

                    if (xd != yd)
                    {
                        if (xd)
                        {
                            return -1;
                        }
                        else
                        {
                            return 1;
                        }
                    }

                    if (xd)
                    {
                        return x.Name.CompareTo(y.Name);
                    }
                }

                // Files are compared by FileSize. Two non-system directories also reach this point
                // and are ordered by their FileSize values.
                if (bIsAscending == true)
                {
                    // Example: sizes 100 and 2048 give a negative result, so the 100-byte item
                    // comes first when ascending.
                    return x.FileSize.CompareTo(y.FileSize);
                }
                else
                {
                    return y.FileSize.CompareTo(x.FileSize);
                }
            }
            catch (Exception)
            {
                return 0;
            }
        }
    }

    public class FileListItemByOwnerComparer : IComparer<FileItem>
    {

        private bool bIsAscending = true;

        public FileListItemByOwnerComparer() : base()
        {
        }

        public FileListItemByOwnerComparer(bool ascending) : base()
        {
            bIsAscending = ascending;
        }

        public int Compare(FileItem x, FileItem y)
        {
            try
            {
                string stringX = String.Empty;
                string stringY = String.Empty;
                

                if (x.IsDir != y.IsDir)
                {
                    if (x.IsDir)
                    {
                        return -1;
                    }
                    else
                    {
                        return 1;
                    }
                }

                if (x.IsDir)
                {
                    var xd = FileItemUtility.isSystemFolder(x);
                    var yd = FileItemUtility.isSystemFolder(y);

                    if (xd != yd)
                    {
                        if (xd)
                        {
                            return -1;
                        }
                        else
                        {
                            return 1;
                        }
                    }

                    if (xd)
                    {
                        return x.Name.CompareTo(y.Name);
                    }
                }

                // Orders the remaining items by OwnerAlias text using culture-sensitive string
                // comparison. Null aliases sort first when ascending.
                stringX = x.OwnerAlias;
                stringY = y.OwnerAlias;

                if (bIsAscending == true)
                {
                    return String.Compare(stringX, stringY);
                }
                else
                {
                    return String.Compare(stringY, stringX);
                }
            }
            catch (Exception)
            {
                return 0;
            }
        }
    }

    public class FileListItemByPermissionComparer : IComparer<FileItem>
    {

        private bool bIsAscending = true;

        public FileListItemByPermissionComparer() : base()
        {
        }

        public FileListItemByPermissionComparer(bool ascending) : base()
        {
            bIsAscending = ascending;
        }

        public int Compare(FileItem x, FileItem y)
        {
            try
            {
                string stringX = String.Empty;
                string stringY = String.Empty;

                if (x.IsDir != y.IsDir)
                {
                    if (x.IsDir)
                    {
                        return -1;
                    }
                    else
                    {
                        return 1;
                    }
                }

                if (x.IsDir)
                {
                    var xd = FileItemUtility.isSystemFolder(x);
                    var yd = FileItemUtility.isSystemFolder(y);

                    if (xd != yd)
                    {
                        if (xd)
                        {
                            return -1;
                        }
                        else
                        {
                            return 1;
                        }
                    }

                    if (xd)
                    {
                        return x.Name.CompareTo(y.Name);
                    }
                }

                // The permission column is compared as text, so the order follows the string
                // values of canWriteStr rather than any boolean meaning.
                stringX = x.canWriteStr;
                stringY = y.canWriteStr;


                if (bIsAscending == true)
                {
                    return String.Compare(stringX, stringY);
                }
                else
                {
                    return String.Compare(stringY, stringX);
                }
            }
            catch (Exception)
            {
                return 0;
            }
        }
    }

    /// <summary>
    /// Pairs a FileItem with a type string. The class has a single constructor, which always
    /// overwrites the "small" default with the value passed in.
    /// </summary>
    public class FileItemDownloadItem
    {
        public FileItem fi;
        public string type = "small";

        public FileItemDownloadItem(FileItem _fi, string _type)
        {
            fi = _fi;
            type = _type;
        }
    }
}
