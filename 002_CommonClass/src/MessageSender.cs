using System;
using System.Runtime.InteropServices;
using System.Text;

namespace CommonClass
{
    /// <summary>
    /// Sends a text to another process's window as WM_COPYDATA; the receiver reads it back with
    /// Marshal.PtrToStructure into COPYDATASTRUCT.
    /// </summary>
    public class MessageSender
    {
        private const int WM_COPYDATA = 0x004A;

        [StructLayout(LayoutKind.Sequential)]
        public struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            [MarshalAs(UnmanagedType.LPStr)]
            public string lpData;
        }

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, ref COPYDATASTRUCT lParam);

        public static void send_message(IntPtr hwnd, string msg)
        {
            COPYDATASTRUCT cds = new COPYDATASTRUCT();
            cds.dwData = IntPtr.Zero;
            // The ANSI bytes and their terminating zero.
            cds.cbData = Encoding.Default.GetByteCount(msg) + 1;
            cds.lpData = msg;
            SendMessage(hwnd, WM_COPYDATA, IntPtr.Zero, ref cds);
        }
    }
}
