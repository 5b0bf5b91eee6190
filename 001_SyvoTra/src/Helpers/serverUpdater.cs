using System;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using SyvoTra.Module.httpAPI;
using SyvoTra.Module.SettingMgr;

namespace SyvoTra.Helpers
{
    /// <summary>
    /// Software update check. startUpdate asks the cloud for the published client version at once
    /// and then once a day; a version newer than this program is kept as the common setting
    /// "lastswver", which the settings page and the notifications read to offer the update.
    /// </summary>
    public class serverUpdater
    {
        public static readonly serverUpdater instance = new serverUpdater();

        private Timer _checkTimer;

        private serverUpdater()
        {
        }

        public void startUpdate()
        {
            if (_checkTimer != null)
                return;

            _checkTimer = new Timer(checkVersion, null, TimeSpan.Zero, TimeSpan.FromHours(24));
        }

        private void checkVersion(object state)
        {
            string tmpfile = Path.Combine(Path.GetTempPath(), "swver_" + Guid.NewGuid().ToString("N"));
            PubAPI.getSWversion(tmpfile, delegate (JObject jObj, HttpResponseHeaders headers, WebHeaderCollection wcHeaders)
            {
                if (!File.Exists(tmpfile))
                    return;

                try
                {
                    // The published text is an MD5 (32 characters) followed by the installer name,
                    // which ends in "_a.b.c.d.exe".
                    string input = File.ReadAllText(tmpfile);
                    Match match = new Regex("(.{32}).+?_(\\d+)\\.(\\d+)\\.(\\d+)\\.(\\d+)\\.exe", RegexOptions.IgnoreCase).Match(input);
                    if (match.Success)
                    {
                        string pubVer = Utilities.Convert2.ToInt32(match.Groups[2].Value) + "." + Utilities.Convert2.ToInt32(match.Groups[3].Value) + "."
                            + Utilities.Convert2.ToInt32(match.Groups[4].Value) + "." + Utilities.Convert2.ToInt32(match.Groups[5].Value);
                        string curVer = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                        if (SettingMgrUtil.PubSWverComp(pubVer, curVer))
                        {
                            SettingMgrDB.set_common_setting_toDB("lastswver", pubVer);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("serverUpdater: " + ex.Message);
                }
                finally
                {
                    try { File.Delete(tmpfile); }
                    catch { }
                }
            });
        }
    }
}
