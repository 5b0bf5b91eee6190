// Stand-in for ZetaLongPaths.ZlpIOHelper (the ZetaLongPaths library is not served by any registry).
// Only the members SyvoTra calls; each hands on to System.IO.
using System;
using System.IO;
using System.Linq;

namespace ZetaLongPaths
{
    public static class ZlpIOHelper
    {
        public static bool FileExists(string filePath)
        {
            // The library takes Windows paths: a backslash separates folders on any system.
            return File.Exists(filePath.Replace('\\', Path.DirectorySeparatorChar));
        }

        public static bool DirectoryExists(string folderPath)
        {
            return Directory.Exists(folderPath);
        }

        public static void CreateDirectory(string folderPath)
        {
            Directory.CreateDirectory(folderPath);
        }

        public static void DeleteDirectory(string folderPath, bool recursive)
        {
            Directory.Delete(folderPath, recursive);
        }

        public static void MoveDirectory(string sourceFolderPath, string destinationFolderPath)
        {
            Directory.Move(sourceFolderPath, destinationFolderPath);
        }

        public static void DeleteFile(string filePath)
        {
            File.Delete(filePath);
        }

        public static void MoveFile(string sourceFilePath, string destinationFilePath, bool overwriteExisting)
        {
            if (overwriteExisting && File.Exists(destinationFilePath))
            {
                File.Delete(destinationFilePath);
            }
            File.Move(sourceFilePath, destinationFilePath);
        }

        public static ZlpFileInfo[] GetFiles(string folderPath, string pattern)
        {
            return Directory.GetFiles(folderPath, pattern).Select(f => new ZlpFileInfo(f)).ToArray();
        }

        public static long GetFileLength(string filePath)
        {
            return new FileInfo(filePath).Length;
        }

        public static DateTime GetFileLastWriteTime(string filePath)
        {
            return File.GetLastWriteTime(filePath);
        }

        public static void SetFileCreationTime(string filePath, DateTime date)
        {
            File.SetCreationTime(filePath, date);
        }

        public static void SetFileLastAccessTime(string filePath, DateTime date)
        {
            File.SetLastAccessTime(filePath, date);
        }

        public static void SetFileLastWriteTime(string filePath, DateTime date)
        {
            File.SetLastWriteTime(filePath, date);
        }
    }
}
