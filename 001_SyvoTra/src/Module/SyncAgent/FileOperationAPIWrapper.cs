using System;
using System.Runtime.InteropServices;

namespace SyvoTra.Module.SyncAgent
{
    /// <summary>
    /// Deletes a file through the Windows shell so that it goes to the Recycle Bin.
    /// </summary>
    public class FileOperationAPIWrapper
    {
        private const uint FO_DELETE = 0x0003;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct SHFILEOPSTRUCT
        {
            public IntPtr hwnd;
            public uint wFunc;
            public string pFrom;
            public string pTo;
            public ushort fFlags;
            public bool fAnyOperationsAborted;
            public IntPtr hNameMappings;
            public string lpszProgressTitle;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        private static extern int SHFileOperation(ref SHFILEOPSTRUCT FileOp);

        public static bool MoveToRecycleBin(string path)
        {
            try
            {
                SHFILEOPSTRUCT fs = new SHFILEOPSTRUCT();
                fs.wFunc = FO_DELETE;
                // the list of names ends with two null characters
                fs.pFrom = path + '\0' + '\0';
                fs.fFlags = (ushort)(SyncAgentUtil.FileOperationFlags.FOF_ALLOWUNDO | SyncAgentUtil.FileOperationFlags.FOF_NOCONFIRMATION
                    | SyncAgentUtil.FileOperationFlags.FOF_NOERRORUI | SyncAgentUtil.FileOperationFlags.FOF_SILENT);
                return SHFileOperation(ref fs) == 0 && !fs.fAnyOperationsAborted;
            }
            catch
            {
                return false;
            }
        }
    }
}
