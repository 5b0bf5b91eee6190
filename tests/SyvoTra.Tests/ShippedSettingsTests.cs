using System;
using System.Configuration;
using System.IO;
using System.Text;
using CommonClass;
using SyvoTra.Model;
using SyvoTra.Module.EZLink;
using SyvoTra.Module.LoginDevice;
using Xunit;

namespace SyvoTra.Tests
{
    /// <summary>
    /// The program with the settings it ships (001_SyvoTra/App.config, built as SyvoTra.exe.config):
    /// the stored sign-in password and the apollo:// links work with its keys.
    /// </summary>
    public class ShippedSettingsTests
    {
        static ShippedSettingsTests()
        {
            if (Environment.GetEnvironmentVariable("SYVOTRA_DATA_FOLDER") == null)
            {
                Environment.SetEnvironmentVariable("SYVOTRA_DATA_FOLDER", Path.Combine(Path.GetTempPath(), "syvotra-tests-" + Guid.NewGuid().ToString("N")));
            }
        }

        [Fact]
        public void TheShippedKeysStoreThePasswordAndOpenLinks()
        {
            var map = new ExeConfigurationFileMap { ExeConfigFilename = Path.Combine(AppContext.BaseDirectory, "SyvoTra.exe.config") };
            var shipped = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None).AppSettings.Settings;
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            string[] keys = { "LoginPasswordKey", "EZLinkKey" };
            string[] before = Array.ConvertAll(keys, k => config.AppSettings.Settings[k]?.Value);
            try
            {
                foreach (string k in keys)
                {
                    Assert.NotNull(shipped[k]);
                    config.AppSettings.Settings.Remove(k);
                    config.AppSettings.Settings.Add(k, shipped[k].Value);
                }
                config.Save(ConfigurationSaveMode.Modified);
                ConfigurationManager.RefreshSection("appSettings");

                // The end of every sign-in (landingPageViewModel's connectionChecker) and the next start.
                LoginDeviceDB.set_login_password("pw-shipped");
                Assert.Equal("pw-shipped", LoginDeviceDB.get_login_password());

                // A link the box made with the same key.
                string key = Encoding.ASCII.GetString(AESCryptHelper.StringToByteArray(shipped["EZLinkKey"].Value));
                string text = string.Join(".+.+.", "action", "join", "user", "amy", "pass", "pw-a", "owner", "owner@example.com",
                    "tkuid", "TKUID000000000000002", "tkuser", "tk", "tkpass", "tkpw", "end");
                Assert.True(EZlinkUtil.parse_uri("apollo://" + AESCryptHelper.zendafenEncoder(AESCryptHelper.encrypt(text, key))));
                Assert.Equal("TKUID000000000000002", serverInfoManager.instance.ezlink_tkuid);
            }
            finally
            {
                for (int i = 0; i < keys.Length; i++)
                {
                    config.AppSettings.Settings.Remove(keys[i]);
                    if (before[i] != null)
                    {
                        config.AppSettings.Settings.Add(keys[i], before[i]);
                    }
                }
                config.Save(ConfigurationSaveMode.Modified);
                ConfigurationManager.RefreshSection("appSettings");
            }
        }
    }
}
