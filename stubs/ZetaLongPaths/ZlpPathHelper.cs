// Stand-in for ZetaLongPaths.ZlpPathHelper (the ZetaLongPaths library is not served by any registry).
// Only the members SyvoTra calls; each hands on to System.IO.Path.
using System.IO;

namespace ZetaLongPaths
{
    public static class ZlpPathHelper
    {
        public static string GetDirectoryPathNameFromFilePath(string filePath)
        {
            return Path.GetDirectoryName(filePath);
        }

        public static string GetFileNameFromFilePath(string filePath)
        {
            return Path.GetFileName(filePath);
        }
    }
}
