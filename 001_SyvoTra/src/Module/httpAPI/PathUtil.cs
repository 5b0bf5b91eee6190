using System;
using System.IO;
using ZetaLongPaths;

namespace SyvoTra.Module.httpAPI
{
    /// <summary>
    /// Chooses where a download keeps its temporary file.
    /// </summary>
    public class PathUtil
    {
        /// <summary>
        /// The folder of the file being downloaded, so the finished temporary file is moved within
        /// one folder. A path without a folder part gives the user's temp folder.
        /// </summary>
        public static string getSafeFolderByPath(string path)
        {
            string folder = ZlpPathHelper.GetDirectoryPathNameFromFilePath(path);
            if (folder == null || folder == "")
            {
                folder = Path.GetTempPath().TrimEnd('\\', '/');
            }
            return folder;
        }
    }
}
