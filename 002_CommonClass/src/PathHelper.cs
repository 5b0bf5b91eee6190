namespace CommonClass
{
    /// <summary>
    /// Splits device paths and names, which may use '/' or '\' and hold characters a Windows path
    /// may not.
    /// </summary>
    public class PathHelper
    {
        private static readonly char[] separators = { '/', '\\' };

        public static string GetFileName(string path)
        {
            return path.Substring(path.LastIndexOfAny(separators) + 1);
        }

        /// <summary>
        /// The part before the last separator; "" when there is none.
        /// </summary>
        public static string GetDirectoryName(string path)
        {
            int index = path.LastIndexOfAny(separators);
            return index < 0 ? "" : path.Substring(0, index);
        }

        /// <summary>
        /// "a.b.txt" gives "a.b" and ".txt". A folder, a name without a dot, and a name whose only
        /// dot leads it keep the whole name, with "" as extension.
        /// </summary>
        public static void GetFileNameWithoutExtension(string fileName, ref string name, ref string ext, bool isDir = false)
        {
            int index = fileName.LastIndexOf('.');
            if (isDir || index <= 0)
            {
                name = fileName;
                ext = "";
                return;
            }
            name = fileName.Substring(0, index);
            ext = fileName.Substring(index);
        }
    }
}
