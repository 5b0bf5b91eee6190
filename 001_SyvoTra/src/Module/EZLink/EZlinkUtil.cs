/*
 * Registers the running executable in the Windows registry as the handler for a custom URL scheme,
 * and checks that registration. It also decodes an incoming link of that scheme into login and
 * device fields, which it stores on the shared serverInfoManager singleton. A device entry is then
 * built from those fields and handed to the connection manager. parse_uri must succeed before
 * set_ezlink_device_p2p is called, because the latter only reads the fields parse_uri fills. It
 * also reads ezlink_modelID, which parse_uri does not set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using Microsoft.Win32;
using System.Text.RegularExpressions;
using CommonClass;
using SyvoTra.Module.ConnectionMgr;
using SyvoTra.Model;
using static SyvoTra.Helpers.Utilities;

namespace SyvoTra.Module.EZLink
{
    public class EZlinkUtil
    {
		//======= EZ Link
		public static void set_reg_ezlink()
		{
			// The scheme key is written under both the classes root and the machine Classes hive.
			// The empty "URL Protocol" value marks it as a URL protocol, so the shell hands links
			// to the open command below.
			Registry.SetValue(@"HKEY_CLASSES_ROOT\apollo", string.Empty, "APOLLO:Apollo Cloud EZlink", RegistryValueKind.String);
			Registry.SetValue(@"HKEY_CLASSES_ROOT\apollo", "URL Protocol", string.Empty, RegistryValueKind.String);
			Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Classes\apollo", string.Empty, "APOLLO:Apollo Cloud EZlink", RegistryValueKind.String);
			Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Classes\apollo", "URL Protocol", string.Empty, RegistryValueKind.String);

			// The path of the running executable; ".vshost" is removed so that registering while
			// running under the debugger host points at the real executable.
			string cmd = Process.GetCurrentProcess().MainModule.FileName;
			cmd = cmd.Replace(".vshost", ""); //VS Host
			// The executable path is quoted, followed by "%1", which Windows replaces with the
			// full link. For example: "C:\App\x.exe" "<scheme>://abc/".
			string reg_cmd = String.Format("\"{0}\" \"%1\"", cmd);
            Registry.SetValue(@"HKEY_CLASSES_ROOT\apollo\shell\open\command", string.Empty, reg_cmd, RegistryValueKind.String);
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Classes\apollo\shell\open\command", string.Empty, reg_cmd, RegistryValueKind.String);

			// windows 8 has an issue with setting up defaults:
			// http://msdn.microsoft.com/en-us/library/windows/desktop/ff742829(v=vs.85).aspx
			Version win8Vers = new Version(6, 2, 9200, 0);
			// On Windows 8 and later (version 6.2.9200 or higher), a separate ProgID with its own
			// open command is added. A Capabilities/URLAssociations entry and a
			// RegisteredApplications entry map the scheme to that ProgID.
			if (Environment.OSVersion.Platform == PlatformID.Win32NT &&
				 Environment.OSVersion.Version >= win8Vers)
			{
				Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Classes\ApolloProtocolHandler", string.Empty, "APOLLO:Apollo Cloud EZlink", RegistryValueKind.String);
                Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Classes\ApolloProtocolHandler\shell\open\command", string.Empty, reg_cmd, RegistryValueKind.String);
				// if we are in windows 8, register default as well

				// for Windows 8, register the application for URI
				Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\ApolloProtocolHandler\Capabilities\URLAssociations", "apollo", "ApolloProtocolHandler", RegistryValueKind.String);
				Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\RegisteredApplications", "ApolloProtocolHandler", 
					@"SOFTWARE\ApolloProtocolHandler\Capabilities", RegistryValueKind.String);
			}
		}

		/// <summary>
		/// Returns true only when every checked open command contains the current executable path.
		/// The test is a substring match, so quoting and the "%1" argument around the path still
		/// pass.
		/// </summary>
		public static bool get_reg_ezlink()
		{
			string cmd = Process.GetCurrentProcess().MainModule.FileName;
			cmd = cmd.Replace(".vshost", ""); //VS Host

			Object val;
			val = Registry.GetValue(@"HKEY_CLASSES_ROOT\apollo\shell\open\command", string.Empty,"");
			// A missing key yields null. Replacing it with "" makes IndexOf return -1, so the
			// method returns false instead of throwing on the cast.
			if (val == null) val = "";
            Console.WriteLine(" win98 ~ win7 CLASSES_ROOT , val = " + val);
            if (((string)val).IndexOf(cmd) < 0)
                return false;

			val = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Classes\apollo\shell\open\command", string.Empty,"");
			if (val == null) val = "";
            Console.WriteLine(" win98 ~ win7 LOCAL_MACHINE , val = " + val);
            if (((string)val).IndexOf(cmd) < 0)
                return false;

            // windows 8 has an issue with setting up defaults:
            // http://msdn.microsoft.com/en-us/library/windows/desktop/ff742829(v=vs.85).aspx
            Version win8Vers = new Version(6, 2, 9200, 0);
            // On Windows 8 and later only the ProgID command is checked; the URLAssociations and
            // RegisteredApplications values are not read.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT &&
                 Environment.OSVersion.Version >= win8Vers)
            {
                val = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Classes\ApolloProtocolHandler\shell\open\command", string.Empty, "");
                if (val == null) val = "";
                Console.WriteLine(" win8 , val = " + val);
                if (((string)val).IndexOf(cmd) < 0)
                    return false;
            }
            return true;
		}

		/// <summary>
		/// Returns true only when the decrypted payload splits into exactly 15 parts. If the scheme
		/// prefix does not match or decryption gives an empty result, the stored fields are left as
		/// they were.
		/// </summary>
		public static bool parse_uri(string uri)
		{
            Match match = new Regex(@"apollo:\/\/(.+)", RegexOptions.IgnoreCase).Match(uri);
            if (!match.Success) return false;

            String ref_base64 = match.Groups[1].Value;

            // The greedy group keeps everything before the last slash. For example, "abc/" becomes
            // "abc" and "a/b/" becomes "a/b", while "abc" with no slash stays unchanged.
            match = new Regex(@"(.+)\/", RegexOptions.IgnoreCase).Match(ref_base64);
            if (match.Success)
            {
                ref_base64 = match.Groups[1].Value;
            }

            // The key comes from the program's settings (App.config), with the placeholder as default.
            string key_hex = System.Configuration.ConfigurationManager.AppSettings["EZLinkKey"] ?? "YOUR_EZLINK_KEY_HEX";
            // The hex setting is turned into bytes, and those bytes, read as ASCII characters,
            // form the key string passed to decrypt.
            byte[] key_bytes = AESCryptHelper.StringToByteArray(key_hex);
            String sslKey = System.Text.Encoding.ASCII.GetString(key_bytes);

            string param_base64 = AESCryptHelper.decrypt(AESCryptHelper.zendafenDecoder(ref_base64), sslKey);
            if (param_base64 == "" || param_base64 == null)
                return false;

            string[] Costs;   
            // Splits on the literal text ".+.+."; each dot and plus is escaped because Split
            // treats the separator as a regex.
            Costs = System.Text.RegularExpressions.Regex.Split(param_base64, "\\.\\+\\.\\+\\.");

            // Only the odd indices 1 to 13 are read, which gives seven values from fifteen parts;
            // the even-index parts are never used.
            if (Costs != null && Costs.Length == 15)
            {
                SyvoTra.Model.serverInfoManager.instance.ezlink_action = Costs[1];
                SyvoTra.Model.serverInfoManager.instance.ezlink_user = Costs[3];
                SyvoTra.Model.serverInfoManager.instance.ezlink_pass = Costs[5];
                SyvoTra.Model.serverInfoManager.instance.ezlink_owner = Costs[7];
                SyvoTra.Model.serverInfoManager.instance.ezlink_tkuid = Costs[9];
                SyvoTra.Model.serverInfoManager.instance.ezlink_tkuser = Costs[11];
                SyvoTra.Model.serverInfoManager.instance.ezlink_tkpass = Costs[13];
                return true;
            }

            // A payload with the wrong part count clears all seven fields, so values from an
            // earlier link do not survive.
            SyvoTra.Model.serverInfoManager.instance.ezlink_action = "";
            SyvoTra.Model.serverInfoManager.instance.ezlink_user = "";
            SyvoTra.Model.serverInfoManager.instance.ezlink_pass = "";
            SyvoTra.Model.serverInfoManager.instance.ezlink_owner = "";
            SyvoTra.Model.serverInfoManager.instance.ezlink_tkuid = "";
            SyvoTra.Model.serverInfoManager.instance.ezlink_tkuser = "";
            SyvoTra.Model.serverInfoManager.instance.ezlink_tkpass = "";
      
            return false;
		}


        // P2P
        public static void set_ezlink_device_p2p()
        {

            // The record is filled from the fields that parse_uri stored.
            FCInfo fc_Info = new FCInfo();
            fc_Info.uuid = SyvoTra.Model.serverInfoManager.instance.ezlink_tkuid;
            fc_Info.tutk.username = SyvoTra.Model.serverInfoManager.instance.ezlink_tkuser;
            fc_Info.tutk.password = SyvoTra.Model.serverInfoManager.instance.ezlink_tkpass;
            fc_Info.deviceAlias = "";
            fc_Info.lanIP = "";
            try
            {
                // If the conversion throws, modelID falls back to -1.
                fc_Info.modelID = Convert2.ToInt32(SyvoTra.Model.serverInfoManager.instance.ezlink_modelID);
            }
            catch
            {
                fc_Info.modelID = -1;
            }

            // The host is always the loopback address; the lanIP and alias fields stay empty.
            fc_Info.hostname = "127.0.0.1";
            fc_Info.username = SyvoTra.Model.serverInfoManager.instance.ezlink_user;
            fc_Info.password = SyvoTra.Model.serverInfoManager.instance.ezlink_pass;
            fc_Info.ownerId = SyvoTra.Model.serverInfoManager.instance.ezlink_owner;

            KeyValuePair<string, FCInfo> one_device = new KeyValuePair<string, FCInfo>(fc_Info.uuid, fc_Info);

            // The record is stored by the server info manager, keyed by its uuid.
            SyvoTra.Model.serverInfoManager.instance.updateServerInfo(one_device);

            // An existing connection for this uuid is refreshed rather than added a second time. A
            // null dictionary or an unknown uuid leads to add_fcinfo instead.
            bool tag = false;
            if (SyvoTra.Module.ConnectionMgr.ConnMgr.instance.conn_dic != null &&
         SyvoTra.Module.ConnectionMgr.ConnMgr.instance.conn_dic.ContainsKey(fc_Info.uuid))
            {
                // 重新取得status
                SyvoTra.Module.ConnectionMgr.ConnMgr.instance.refresh_p2p_conn(fc_Info.uuid, false);
                tag = true;
            }

            if (tag == false)
            {
                SyvoTra.Module.ConnectionMgr.ConnMgr.instance.add_fcinfo(one_device.Value, true);
            }
         
        }


	}
}
