// Stand-in for ZetaLongPaths.ZlpFileInfo (the ZetaLongPaths library is not served by any registry).
// Only the members SyvoTra calls; each hands on to System.IO.
using System;
using System.IO;

namespace ZetaLongPaths
{
    public class ZlpFileInfo
    {
        private readonly string path;

        public ZlpFileInfo(string path)
        {
            this.path = path;
        }

        public string Name
        {
            get { return Path.GetFileName(path); }
        }

        public string DirectoryName
        {
            get { return Path.GetDirectoryName(path); }
        }

        public long Length
        {
            get { return new FileInfo(path).Length; }
        }

        public DateTime CreationTime
        {
            get { return File.GetCreationTime(path); }
        }

        public DateTime LastAccessTime
        {
            get { return File.GetLastAccessTime(path); }
        }

        public DateTime LastWriteTime
        {
            get { return File.GetLastWriteTime(path); }
        }

        public void Delete()
        {
            File.Delete(path);
        }
    }
}
