using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading;
using CommonClass;
using Microsoft.Win32;

namespace SyvoTra.Module.Webdav
{
    /// <summary>
    /// The Windows side of the WebDAV drives: the WebClient service, its basic-auth level, and
    /// the network drives mapped to a box.
    /// </summary>
    public class WebdavUtil
    {
        private const string WEBCLIENT_KEY = @"SYSTEM\CurrentControlSet\Services\WebClient\Parameters";

        /// <summary>
        /// Mapped drives, persistent or not, whose remote path is a WebDAV root, as "net use" lists
        /// them: drive ("Z:") to remote path.
        /// </summary>
        public static Dictionary<string, string> get_webdav_drive()
        {
            Dictionary<string, string> list = new Dictionary<string, string>();
            foreach (Match m in Regex.Matches(run("net", "use") ?? "", @"\b([A-Za-z]:)\s+(\\\\\S*DavWWWRoot)", RegexOptions.IgnoreCase))
            {
                list[m.Groups[1].Value.ToUpper()] = m.Groups[2].Value;
            }
            return list;
        }

        /// <summary>
        /// BasicAuthLevel of the WebClient service; -1 when it cannot be read. 2 allows basic
        /// authentication over plain and secure connections.
        /// </summary>
        public static int get_reg_webclient_authlvl()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(WEBCLIENT_KEY, false))
                {
                    object value = key == null ? null : key.GetValue("BasicAuthLevel");
                    return value == null ? -1 : Convert.ToInt32(value);
                }
            }
            catch
            {
                return -1;
            }
        }

        public static bool is_webclient_running()
        {
            return (run("sc", "query WebClient") ?? "").IndexOf("RUNNING", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Sets the level to 2 and starts WebClient in an elevated process (the user is asked).
        /// When it ends, "WebClient : rtn : 0" (done) or "... 1" (failed) is sent to the main
        /// window. False when the process could not be started.
        /// </summary>
        public static bool set_reg_webclient_authlvl_byprocess()
        {
            string title = System.Windows.Application.Current.MainWindow.Title;
            Process ps;
            try
            {
                ProcessStartInfo info = new ProcessStartInfo("cmd.exe",
                    "/c reg add \"HKLM\\" + WEBCLIENT_KEY + "\" /v BasicAuthLevel /t REG_DWORD /d 2 /f && sc config WebClient start= auto && net stop WebClient & net start WebClient");
                info.Verb = "runas";
                info.UseShellExecute = true;
                info.WindowStyle = ProcessWindowStyle.Hidden;
                ps = Process.Start(info);
            }
            catch
            {
                return false;
            }
            new Thread(() =>
            {
                ps.WaitForExit();
                bool ok = get_reg_webclient_authlvl() == 2 && is_webclient_running();
                MessageSender.send_message(Win32FindWindow.FindWindow(title), "WebClient : rtn : " + (ok ? "0" : "1"));
            }) { IsBackground = true }.Start();
            return true;
        }

        /// <summary>
        /// Maps drive ("Z:") to the box's WebDAV root; false when "net use" fails and the drive is
        /// not mapped.
        /// </summary>
        public static bool mount(string drive, string host, int port, string user, string password)
        {
            string unc = string.Format(@"\\{0}@SSL@{1}\DavWWWRoot", host, port);
            return run("net", string.Format("use {0} \"{1}\" /user:\"{2}\" \"{3}\" /persistent:no", drive, unc, user, password)) != null
                || get_webdav_drive().ContainsKey(drive.ToUpper());
        }

        public static void unmount(string drive)
        {
            run("net", string.Format("use {0} /delete /y", drive));
        }

        private static string run(string file, string args)
        {
            try
            {
                ProcessStartInfo info = new ProcessStartInfo(file, args);
                info.UseShellExecute = false;
                info.CreateNoWindow = true;
                info.RedirectStandardOutput = true;
                using (Process ps = Process.Start(info))
                {
                    string output = ps.StandardOutput.ReadToEnd();
                    ps.WaitForExit();
                    return ps.ExitCode == 0 ? output : null;
                }
            }
            catch
            {
                return null;
            }
        }
    }
}
