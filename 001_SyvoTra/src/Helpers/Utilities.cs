using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;

namespace SyvoTra.Helpers
{
    /// <summary>
    /// Shared helpers. Files reach the nested types either as Utilities.Convert2 or, after
    /// "using static SyvoTra.Helpers.Utilities;", as plain Convert2.
    /// </summary>
    public static class Utilities
    {
        /// <summary>
        /// Folder the downloaded client installers ("apollo_cloud_sw_[version].exe") are kept in.
        /// </summary>
        public static readonly string SW_UPGRADE_FOLDER = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyvoTra", "Upgrade");

        public enum FileType
        {
            NONE,
            FOLDER,
            IMAGE,
            VIDEO,
            MUSIC,
            DOC,
            XLS,
            PPT,
            PDF,
            TXT,
            ZIP,
            PAGES,
            NUMBERS,
            KEYNOTE,
            BINARY,
            UNKNOWN
        }

        /// <summary>
        /// Conversions that read numbers the way the device and the cloud write them ("12.5"),
        /// whatever the culture of this machine. Arguments are strings, boxed numbers or JSON
        /// values; text that is not a number throws FormatException as System.Convert does, and
        /// null gives 0.
        /// </summary>
        public static class Convert2
        {
            public static int ToInt32(object value)
            {
                return System.Convert.ToInt32(value, CultureInfo.InvariantCulture);
            }

            public static long ToInt64(object value)
            {
                return System.Convert.ToInt64(value, CultureInfo.InvariantCulture);
            }

            public static ulong ToUInt64(object value)
            {
                return System.Convert.ToUInt64(value, CultureInfo.InvariantCulture);
            }

            public static double ToDouble(object value)
            {
                return System.Convert.ToDouble(value, CultureInfo.InvariantCulture);
            }

            public static bool ToBoolean(object value)
            {
                return System.Convert.ToBoolean(value, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// The program writes its log with Console.WriteLine. A windowed program has no console,
        /// so initSysLog sends that output to a log file under the local application data folder.
        /// </summary>
        public class SysLogUtil
        {
            public static readonly SysLogUtil instance = new SysLogUtil();

            private StreamWriter _writer;

            private SysLogUtil()
            {
            }

            public void initSysLog()
            {
                if (_writer != null)
                    return;

                try
                {
                    string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyvoTra", "Log");
                    Directory.CreateDirectory(folder);
                    _writer = new StreamWriter(Path.Combine(folder, "syslog.txt"), true, Encoding.UTF8);
                    _writer.AutoFlush = true;
                    Console.SetOut(TextWriter.Synchronized(_writer));
                    Console.WriteLine("---- start " + DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
                }
                catch (Exception ex)
                {
                    // Without a log file the program still runs; the output is then dropped.
                    Console.WriteLine("initSysLog: " + ex.Message);
                }
            }
        }

        public static class SysDebugUtil
        {
            /// <summary>
            /// Called once at start. Nothing in the program reads a value that it would set, so it
            /// has nothing to do here.
            /// </summary>
            public static void NoUuidAuthorize()
            {
            }
        }

        /// <summary>
        /// MD5 of the UTF-8 text as 32 lowercase hex digits, e.g. the name of the per-account
        /// databases made from the login e-mail.
        /// </summary>
        public static string getMd5tring(string source)
        {
            using (MD5 md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(source));
                StringBuilder sb = new StringBuilder();
                foreach (byte b in hash)
                {
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Size text with units stepping by 1024 and at most one decimal, e.g. 1536 gives "1.5 KB"
        /// and 1288490189 gives "1.2 GB".
        /// </summary>
        public static string convertByteUnit(double bytes)
        {
            return formatByteUnit(bytes, new string[] { "B", "KB", "MB", "GB", "TB", "PB" });
        }

        /// <summary>
        /// As convertByteUnit, but GB is the largest unit: 2 TB gives "2048 GB".
        /// </summary>
        public static string convertByteUnitToMaxGigaBytes(double bytes)
        {
            return formatByteUnit(bytes, new string[] { "B", "KB", "MB", "GB" });
        }

        private static string formatByteUnit(double bytes, string[] units)
        {
            int index = 0;
            double size = bytes;
            while (size >= 1024d && index < units.Length - 1)
            {
                size /= 1024d;
                index++;
            }
            return size.ToString("0.#") + " " + units[index];
        }

        /// <summary>
        /// Sets the event for a waiting caller. The caller may already have disposed of it after a
        /// time-out; that case is ignored.
        /// </summary>
        public static void safeSetManualEvent(ref ManualResetEvent manualEvent)
        {
            try
            {
                if (manualEvent != null)
                    manualEvent.Set();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        public static void safeSetAutoEvent(ref AutoResetEvent autoEvent)
        {
            try
            {
                if (autoEvent != null)
                    autoEvent.Set();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// A stored time later than now means the clock was set back; it is then taken as long
        /// ago, so a check that waits for "stored time + interval" runs at once.
        /// </summary>
        public static DateTime checkCurrentTime(DateTime time)
        {
            if (time > DateTime.Now)
                return DateTime.MinValue;

            return time;
        }

        public static bool isImage(string path)
        {
            return FileType.IMAGE == getFileTypeByExtension(Path.GetExtension(path ?? ""));
        }

        public static bool isVideo(string path)
        {
            return FileType.VIDEO == getFileTypeByExtension(Path.GetExtension(path ?? ""));
        }

        /// <summary>
        /// Type of a file from its extension, with or without the dot and in any case: ".JPG" and
        /// "jpg" both give IMAGE. An empty or unknown extension gives UNKNOWN.
        /// </summary>
        public static FileType getFileTypeByExtension(string ext)
        {
            string name = (ext ?? "").TrimStart('.').ToLowerInvariant();

            if (Regex.IsMatch(name, @"^(jpg|jpeg|png|gif|bmp|tif|tiff|heic)$"))
                return FileType.IMAGE;
            if (Regex.IsMatch(name, @"^(mp4|mov|avi|mkv|wmv|m4v|3gp|mpg|mpeg|flv|ts)$"))
                return FileType.VIDEO;
            if (Regex.IsMatch(name, @"^(mp3|wav|m4a|aac|flac|wma|ogg)$"))
                return FileType.MUSIC;

            switch (name)
            {
                case "doc":
                case "docx":
                    return FileType.DOC;
                case "xls":
                case "xlsx":
                    return FileType.XLS;
                case "ppt":
                case "pptx":
                    return FileType.PPT;
                case "pdf":
                    return FileType.PDF;
                case "txt":
                    return FileType.TXT;
                case "zip":
                case "rar":
                case "7z":
                    return FileType.ZIP;
                case "pages":
                    return FileType.PAGES;
                case "numbers":
                    return FileType.NUMBERS;
                case "key":
                    return FileType.KEYNOTE;
                case "exe":
                case "bin":
                case "dll":
                case "msi":
                    return FileType.BINARY;
                default:
                    return FileType.UNKNOWN;
            }
        }

        /// <summary>
        /// True when the element's bounds meet the container's visible area, e.g. a list row that
        /// is scrolled into view.
        /// </summary>
        public static bool IsUserVisible(this FrameworkElement element, FrameworkElement container)
        {
            if (!element.IsVisible)
                return false;

            Rect bounds = element.TransformToAncestor(container).TransformBounds(new Rect(0.0, 0.0, element.ActualWidth, element.ActualHeight));
            Rect rect = new Rect(0.0, 0.0, container.ActualWidth, container.ActualHeight);
            return rect.IntersectsWith(bounds);
        }

        /// <summary>
        /// Windows set to right-handed menus (tablet settings) make popups and menus open to the
        /// left. This puts WPF's cached value back to left-aligned after a system change.
        /// </summary>
        public static void SetAlignment()
        {
            if (SystemParameters.MenuDropAlignment)
            {
                FieldInfo field = typeof(SystemParameters).GetField("_menuDropAlignment", BindingFlags.NonPublic | BindingFlags.Static);
                if (field != null)
                {
                    field.SetValue(null, false);
                }
            }
        }
    }
}
