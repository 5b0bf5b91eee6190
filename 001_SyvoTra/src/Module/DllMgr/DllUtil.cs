/*
 * Checks that native libraries and a helper executable beside the running program are present and
 * match an expected file version or MD5 digest, answering true or false instead of throwing. Every
 * path is built from the folder of the current process's main module. The VLC and P2P checks add
 * an x64 or x86 subfolder chosen by the bitness of the process. Read and hash errors are
 * swallowed, so any failure shows up as a failed check.
 */
using System;
using System.IO;

namespace SyvoTra.Module.DllMgr
{
    public class DllUtil
    {
        /// <summary>
        /// Must equal the FileVersion of libvlccore.dll exactly.
        /// </summary>
        public const string VLC_VERSION = "2.2.5.1";
        /// <summary>
        /// Only needs to appear somewhere inside the FileVersion of libcef.dll, so a longer version
        /// string that contains it still passes.
        /// </summary>
        public const string CEF_VERSION = "3.2987";
        //P2P文件校验值
        public const string P2P_X86_MD5 = "5ead8d5507c20ddb2248eb71e03d41dd";
        public const string P2P_X64_MD5 = "==";
        public const string DOWNLOADER_MD5 = "a51c1080a284664baacb8087c901f6ac";

        public static bool check_vlc_dll()
        {
            //env
            string pathFolder = ZetaLongPaths.ZlpPathHelper.GetDirectoryPathNameFromFilePath(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName) + @"\lib";
            // IntPtr.Size is 8 in a 64-bit process and 4 in a 32-bit one, which picks the x64 or
            // x86 subfolder of lib.
            string systerm32 = (IntPtr.Size == 8) ? @"\x64" : @"\x86";
            string pathFolder2 = pathFolder + systerm32;
            string pathFileLibCore = pathFolder2 + @"\libvlccore.dll";
            string pathFileLibCodecCore = pathFolder2 + @"\plugins\codec\libavcodec_plugin.dll";
            // Both files must exist, but only libvlccore.dll has its version checked.
            if (!File.Exists(pathFileLibCore))
            {
                return false;
            }
            if (!File.Exists(pathFileLibCodecCore))
            {
                return false;
            }
            try
            {
                string verLibCore = System.Diagnostics.FileVersionInfo.GetVersionInfo(pathFileLibCore).FileVersion;
                if (verLibCore == VLC_VERSION)
                {
                    return true;
                }
            }
            catch (Exception e) { }
            return false;
        }

        public static bool check_p2p_dll()
        {
            //env
            string pathFolder = ZetaLongPaths.ZlpPathHelper.GetDirectoryPathNameFromFilePath(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
            string systerm32 = (IntPtr.Size == 8) ? @"\x64" : @"\x86";
            // The expected digest follows the same bitness test as the folder, so a 64-bit process
            // compares against P2P_X64_MD5.
            string md5 = (IntPtr.Size == 8) ? P2P_X64_MD5 : P2P_X86_MD5;
            string pathFolder2 = pathFolder + systerm32;
            string pathP2P = pathFolder2 + @"\P2PTunnelAPIs.dll";
            string pathIO = pathFolder2 + @"\IOTCAPIs.dll";
            string pathRdt = pathFolder2 + @"\RDTAPIs.dll";
            // All three DLLs must exist, yet only P2PTunnelAPIs.dll is hashed.
            if (!File.Exists(pathP2P))
            {
                return false;
            }
            if (!File.Exists(pathIO))
            {
                return false;
            }
            if (!File.Exists(pathRdt))
            {
                return false;
            }
            // This placeholder cannot equal a 32-character hex digest, so if hashing throws, the
            // comparison below fails and the method returns false.
            string md5_ = "123";
            try
            {
                using (System.Security.Cryptography.MD5 f = System.Security.Cryptography.MD5.Create())
                {
                    using (FileStream fs = File.OpenRead(pathP2P))
                    {
                        // BitConverter gives uppercase byte pairs joined by dashes, so bytes 0x5E
                        // 0xAD become 5E-AD. Removing the dashes and lowercasing yields 5ead, the
                        // form the constants use.
                        md5_ = BitConverter.ToString(f.ComputeHash(fs)).Replace("-", string.Empty).ToLower();
                    }
                }
            }
            catch(Exception e) { }
            if (md5_ == md5)
            {
                return true;
            }
            return false;
        }

        public static bool check_vs2012_dll()
        {
            // A file named apollo_developer.txt in the temp folder skips the check and reports
            // success.
            if (File.Exists(Path.GetTempPath()+@"\apollo_developer.txt"))
            {
                return true;
            }
            string pathFolder = ZetaLongPaths.ZlpPathHelper.GetDirectoryPathNameFromFilePath(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
            string pathFile1 = pathFolder + @"\mfc120.dll";
            string pathFile2 = pathFolder + @"\mfc120u.dll";
            // Only the presence of the two mfc120 DLLs is tested, not their versions.
            if (!File.Exists(pathFile1))
            {
                return false;
            }
            if (!File.Exists(pathFile2))
            {
                return false;
            }
            return true;
        }

        public static bool check_cef_dll()
        {
            //env
            string pathFolder = ZetaLongPaths.ZlpPathHelper.GetDirectoryPathNameFromFilePath(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
            string pathFile = pathFolder + @"\libcef.dll";
            if (!File.Exists(pathFile))
            {
                return false;
            }
            try
            {
                string ver = System.Diagnostics.FileVersionInfo.GetVersionInfo(pathFile).FileVersion;
                // If FileVersion is null, IndexOf throws, the catch swallows the exception, and
                // the method returns false.
                var idx = ver.IndexOf(CEF_VERSION);
                if (idx >= 0)
                {
                    return true;
                }
            }
            catch (Exception e) { }
            return false;
        }

        public static string get_downloaderexe_path()
        {
            // The downloader is expected directly beside the program, without a bitness subfolder.
            // check_downloader hashes this path.
            return ZetaLongPaths.ZlpPathHelper.GetDirectoryPathNameFromFilePath(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName) + @"\ApolloCloudDownloader.exe";
        }

        public static bool check_downloader()
        {
            string pathFile = get_downloaderexe_path();
            if (!File.Exists(pathFile))
            {
                return false;
            }
            // Uses the same placeholder and hashing as check_p2p_dll, and the digest must match
            // DOWNLOADER_MD5.
            string md5_ = "123";
            try
            {
                using (System.Security.Cryptography.MD5 f = System.Security.Cryptography.MD5.Create())
                {
                    using (FileStream fs = File.OpenRead(pathFile))
                    {
                        md5_ = BitConverter.ToString(f.ComputeHash(fs)).Replace("-", string.Empty).ToLower();
                    }
                }
            }
            catch (Exception e) { }
            if (md5_ == DOWNLOADER_MD5)
            {
                return true;
            }
            return false;
        }
    }
}
