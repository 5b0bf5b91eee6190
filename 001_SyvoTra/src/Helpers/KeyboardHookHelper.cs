using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace SyvoTra.Helpers
{
    /// <summary>
    /// A low-level keyboard hook for the whole session, set when Instance is first read (by
    /// MainWindow, on the UI thread, whose message loop the hook needs). It raises
    /// capsKeyPressedEventHandler when Caps Lock is released, so that handlers reading the toggle
    /// state see the new value. Keys are never swallowed.
    /// </summary>
    public class KeyboardHookHelper
    {
        private static KeyboardHookHelper _instance;
        private static readonly object _lock = new object();

        public static KeyboardHookHelper Instance
        {
            get
            {
                lock (_lock)
                {
                    if (_instance == null)
                        _instance = new KeyboardHookHelper();
                    return _instance;
                }
            }
        }

        public delegate void capsKeyPressedEvent();
        public event capsKeyPressedEvent capsKeyPressedEventHandler;

        private const int WH_KEYBOARD_LL = 13;
        private const int WM_KEYUP = 0x0101;
        private const int WM_SYSKEYUP = 0x0105;
        private const int VK_CAPITAL = 0x14;

        private delegate IntPtr LowLevelKeyboardProc(int nCode, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr SetWindowsHookEx(int idHook, LowLevelKeyboardProc lpfn, IntPtr hMod, uint dwThreadId);

        [DllImport("user32.dll")]
        private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr GetModuleHandle(string lpModuleName);

        // The delegate is kept in a field: native code holds the only other reference, which the
        // garbage collector does not see.
        private readonly LowLevelKeyboardProc _proc;
        private IntPtr _hookId = IntPtr.Zero;

        private KeyboardHookHelper()
        {
            _proc = hookCallback;
            try
            {
                using (Process process = Process.GetCurrentProcess())
                using (ProcessModule module = process.MainModule)
                {
                    _hookId = SetWindowsHookEx(WH_KEYBOARD_LL, _proc, GetModuleHandle(module.ModuleName), 0);
                }
            }
            catch (Exception ex)
            {
                // Without the hook the Caps Lock hint is only updated when the page loads.
                Console.WriteLine("KeyboardHookHelper: " + ex.Message);
            }
        }

        private IntPtr hookCallback(int nCode, IntPtr wParam, IntPtr lParam)
        {
            if (nCode >= 0)
            {
                int message = wParam.ToInt32();
                if ((message == WM_KEYUP || message == WM_SYSKEYUP) && Marshal.ReadInt32(lParam) == VK_CAPITAL)
                {
                    capsKeyPressedEventHandler?.Invoke();
                }
            }
            return CallNextHookEx(_hookId, nCode, wParam, lParam);
        }
    }
}
