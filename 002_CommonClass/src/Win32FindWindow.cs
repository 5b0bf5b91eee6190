using System;
using System.Runtime.InteropServices;

namespace CommonClass
{
    public class Win32FindWindow
    {
        [DllImport("user32.dll", EntryPoint = "FindWindow", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindowByTitle(string lpClassName, string lpWindowName);

        /// <summary>
        /// The top-level window with this title, or IntPtr.Zero.
        /// </summary>
        public static IntPtr FindWindow(string title)
        {
            return FindWindowByTitle(null, title);
        }
    }
}
