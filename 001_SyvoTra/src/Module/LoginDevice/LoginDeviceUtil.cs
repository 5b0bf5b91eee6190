/*
 * Ends a session, updates the stored password and checks email and password strings. logout blanks
 * stored credentials through LoginDeviceDB, resets the server, connection, music, notification,
 * page and WebDAV managers, and queues list clears on the UI dispatcher. update_new_password
 * writes one new password to the database and to three in-memory places. check_valid_password
 * picks the letters-and-digits rule when any known server's firmware is below a per-model
 * threshold, and otherwise the rule that also allows listed symbols.
 */
using SyvoTra.Model;
using SyvoTra.Module.ConnectionMgr;
using SyvoTra.Module.DataBase;
using SyvoTra.Module.DownloadMgr;
using SyvoTra.Module.ListCategoryMgr;
using SyvoTra.Module.MusicMgr;
using SyvoTra.Module.NotificationMgr;
using SyvoTra.Module.SettingMgr;
using SyvoTra.Module.UploadMgr;
using SyvoTra.Module.Webdav;
using SyvoTra.View;
using Newtonsoft.Json;
using System;
using System.Windows;
using System.Text.RegularExpressions;
using SyvoTra.Module.LoginDevice;

namespace SyvoTra.Module.LoginDevice {
    public class LoginDeviceUtil {
        /// <summary>
        /// The email row is blanked only when clearDatabase is true, while the password and active
        /// uuid are blanked on every call. The database writes come before the in-memory resets.
        /// </summary>
        public static void logout(Boolean clearDatabase = false) {
            if(clearDatabase) {
                LoginDeviceDB.set_login_email("");   // 切換帳號 或 刪除帳號 時會清空
            }

            LoginDeviceDB.set_login_password("");
            LoginDeviceDB.set_active_uuid("");
            serverInfoManager.instance.login_password = "";
            ConnMgr.instance.remove_all_fcinfo();
            serverInfoManager.instance.removeAllServerInfo();
            MusicMgr.MusicMgr.instance.stop();
            NotificaitonMgr.instance.activateEventTimer();
            pageManager.Instance.removePage(pageManager.PAGE_TYPE.PROFILE);
            pageManager.Instance.removePage(pageManager.PAGE_TYPE.HOME);
            WebdavMgr.instance.update_webdav();

            // BeginInvoke only queues each Clear on the UI dispatcher and returns, so the lists
            // may still hold items when logout returns. Each null check runs at once on the
            // calling thread.
            if (SyvoTra.Module.DownloadMgr.DownloadManager.Instance.DownloadItemsList != null)
                Application.Current.Dispatcher.BeginInvoke((Action)(() => SyvoTra.Module.DownloadMgr.DownloadManager.Instance.DownloadItemsList.Clear()));
            if (SyvoTra.Module.UploadMgr.UploadManager.Instance.UploadItemsList != null)
                Application.Current.Dispatcher.BeginInvoke((Action)(() => SyvoTra.Module.UploadMgr.UploadManager.Instance.UploadItemsList.Clear()));
            if (SyvoTra.Model.baseModel.MemoryObject.downloadlist != null)
                Application.Current.Dispatcher.BeginInvoke((Action)(() => SyvoTra.Model.baseModel.MemoryObject.downloadlist.Clear()));


            ((mainPage2)pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.MAINPAGE)).StopTimer();

        }

        /// <summary>
        /// Returns false and changes nothing when there is no active server or its uuid is not a
        /// serverDic key. Otherwise it sets login_password, stores the password encrypted, and sets
        /// it on ActiveServer and on the serverDic entry.
        /// </summary>
        public static Boolean update_new_password(string password) {
            if(serverInfoManager.instance.ActiveServer == null) { return false; }
            if(!serverInfoManager.instance.serverDic.ContainsKey(serverInfoManager.instance.ActiveServer.uuid)) { return false; }
            serverInfoManager.instance.login_password = password;
            LoginDeviceDB.set_login_password(password);
            serverInfoManager.instance.ActiveServer.password = password;
            serverInfoManager.instance.serverDic[serverInfoManager.instance.ActiveServer.uuid].password = password;
            return true;
        }

        public static Boolean check_valid_email(string str)
        {
            if (str.Length < 3) { return false; }
            if (new Regex(@"[\!\#\$\%\^\&\*\(\)\+\=\[\]\{\}\<\>]", RegexOptions.IgnoreCase).Match(str).Success) { return false; }
            if (new Regex(@"\@.*\@", RegexOptions.IgnoreCase).Match(str).Success) { return false; }
            if (new Regex(@".{2,}\@.{1,}\..{2,}", RegexOptions.IgnoreCase).Match(str).Success) { return true; }
            return false;
        }

        /// <summary>
        /// A null serverDic, or one with no outdated server, uses the symbol rule. A single modelID
        /// 1 server whose FWverComp against "0.01.0004.84" is negative, or a modelID 2 server
        /// against "0.02.0001.11", switches to the old rule.
        /// </summary>
        public static Boolean check_valid_password(string str) {
            if (serverInfoManager.instance.serverDic == null) { return check_valid_password_symbol(str); }
            Boolean is_no_one_need_update = true;
            foreach (var item in serverInfoManager.instance.serverDic.Values)
            {
                if (item.modelID == 1 && SettingMgrUtil.FWverComp(item.deviceVer, "0.01.0004.84")<0)
                    is_no_one_need_update = false;
                if (item.modelID == 2 && SettingMgrUtil.FWverComp(item.deviceVer, "0.02.0001.11")<0)
                    is_no_one_need_update = false;
            }
            if (!is_no_one_need_update) { 
                return check_valid_password_old(str);
            }
            return check_valid_password_symbol(str);
        }

        /// <summary>
        /// Needs at least 6 characters, one letter, one digit, and only ASCII letters and digits:
        /// "abc123" passes and "abc12!" fails.
        /// </summary>
        public static Boolean check_valid_password_old(string str) {
            if(str.Length < 6) { return false; }
            if(!new Regex(@"[a-zA-Z]", RegexOptions.IgnoreCase).Match(str).Success) { return false; }
            if(!new Regex(@"[0-9]", RegexOptions.IgnoreCase).Match(str).Success) { return false; }
            if(new Regex(@"^[a-zA-Z0-9]+$", RegexOptions.IgnoreCase).Match(str).Success) { return true; }
            return false;
        }

        /// <summary>
        /// Same as check_valid_password_old, but the allowed set adds the listed symbols. Space,
        /// quotes, backslash and ? are not in it, so "abc12!" passes and "abc12?" fails.
        /// </summary>
        public static Boolean check_valid_password_symbol(string str)
        {
            if (str.Length < 6) { return false; }
            if (!new Regex(@"[a-zA-Z]", RegexOptions.IgnoreCase).Match(str).Success) { return false; }
            if (!new Regex(@"[0-9]", RegexOptions.IgnoreCase).Match(str).Success) { return false; }
            if (new Regex(@"^[a-zA-Z0-9\~\`\!\@\#\$\%\^\&\*\(\)\-_=\+\,\.\<\>\:\;\|\[\]\{\}\/]+$", RegexOptions.IgnoreCase).Match(str).Success) { return true; }
            return false;
        }
        /// <summary>
        /// Checks only length, one letter and one digit, with no limit on other characters, so "abc
        /// 12?" passes here but fails both other password rules.
        /// </summary>
        public static Boolean check_valid_password_for_landing(string str)
        {
            if(str.Length < 6) { return false; }
            if(new Regex(@"[a-zA-Z]", RegexOptions.IgnoreCase).Match(str).Success && new Regex(@"[0-9]", RegexOptions.IgnoreCase).Match(str).Success) { return true; }
            return false;
        }
    }
}
