using System;
using System.Collections.Generic;
using System.IO;

namespace SyvoTra.Helpers
{
    /// <summary>
    /// Finds where the user dropped items dragged out of the file list. The drag carries an empty
    /// marker file, made in the temp folder with a name starting with DRAG_OUT_FILE_PREFIX; when
    /// Explorer copies it into the drop folder, the watchers on the fixed drives see it appear,
    /// the marker is deleted and filesDragOutEventHandler gets that folder, into which the
    /// selected items are then downloaded. The watchers start when Instance is first read.
    /// </summary>
    public class FileMoniterHelper
    {
        private static FileMoniterHelper _instance;
        private static readonly object _lock = new object();

        public static FileMoniterHelper Instance
        {
            get
            {
                lock (_lock)
                {
                    if (_instance == null)
                        _instance = new FileMoniterHelper();
                    return _instance;
                }
            }
        }

        public const string DRAG_OUT_FILE_PREFIX = "syvotra_dragout_";

        public delegate void filesDragOutEvent(string DirPath);
        public event filesDragOutEvent filesDragOutEventHandler;

        private readonly List<FileSystemWatcher> _watchers = new List<FileSystemWatcher>();

        private FileMoniterHelper()
        {
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                try
                {
                    if (drive.DriveType != DriveType.Fixed || !drive.IsReady)
                        continue;

                    FileSystemWatcher watcher = new FileSystemWatcher(drive.RootDirectory.FullName, DRAG_OUT_FILE_PREFIX + "*");
                    watcher.IncludeSubdirectories = true;
                    watcher.NotifyFilter = NotifyFilters.FileName;
                    watcher.Created += onMarkerCreated;
                    watcher.EnableRaisingEvents = true;
                    _watchers.Add(watcher);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("FileMoniterHelper: " + drive.Name + " " + ex.Message);
                }
            }
        }

        private void onMarkerCreated(object sender, FileSystemEventArgs e)
        {
            string dirPath = Path.GetDirectoryName(e.FullPath);

            // The marker's own creation in the temp folder is not a drop.
            string tempPath = Path.GetTempPath().TrimEnd(Path.DirectorySeparatorChar);
            if (string.Equals(dirPath, tempPath, StringComparison.OrdinalIgnoreCase))
                return;

            try
            {
                File.Delete(e.FullPath);
            }
            catch (Exception ex)
            {
                Console.WriteLine("FileMoniterHelper: " + ex.Message);
            }

            filesDragOutEventHandler?.Invoke(dirPath);
        }
    }
}
