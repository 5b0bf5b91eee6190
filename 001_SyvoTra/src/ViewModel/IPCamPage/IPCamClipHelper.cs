using CommonClass;
using Newtonsoft.Json.Linq;
using SyvoTra.Helpers;
using SyvoTra.Model;
using SyvoTra.Module.Dialog;
using SyvoTra.Module.httpAPI;
using SyvoTra.Module.IPCamMgr;
using SyvoTra.Properties;
using SyvoTra.View.dialog;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http.Headers;
using System.Windows;

namespace SyvoTra.ViewModel.IPCamPage
{
    /// <summary>
    /// Saves or shares recordings of the active camera (their LinkIDs) on the box: the day brief's
    /// clip and the recordings chosen on the trim page. Called on the UI thread.
    /// </summary>
    internal static class IPCamClipHelper
    {
        /// <summary>
        /// The user picks a folder of the box; the box copies the recordings there.
        /// </summary>
        public static void saveItems(List<string> idList)
        {
            if (serverInfoManager.instance.ActiveServer == null || IPCamManager.Instance.activeCam == null || idList.Count == 0)
            {
                return;
            }

            FCInfo info = serverInfoManager.instance.ActiveServer.shallowCopy();
            string camId = IPCamManager.Instance.activeCam.UID;

            apolloPathSelectorDialog pathDialog = new apolloPathSelectorDialog(info.rootFolder, info.rootFolder, null, "Save", false, true);
            pathDialog.Owner = Application.Current.MainWindow;
            pathDialog.setSize();
            pathDialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            pathDialog.ShowDialog();
            if (pathDialog.DialogResult != true)
            {
                return;
            }

            Dialog dialog = new Dialog();
            mainWindowHelper.instance.showBusyIndicator();
            ZendafenAPI.saveCamItems(info, camId, pathDialog.resultPath, idList, (JObject jObj, HttpResponseHeaders fcheaders, WebHeaderCollection wcHeaders) =>
            {
                mainWindowHelper.instance.hideBusyIndicator();
                if (jObj.GetValue<int>("rtn", -1) != 0)
                {
                    dialog.Msg(Resources.com_warning, Resources.files_copyfail, false);
                }
            });
        }

        /// <summary>
        /// The box makes a link to the recordings, without password or expiry; the link goes to the
        /// clipboard.
        /// </summary>
        public static void shareItems(List<string> idList)
        {
            if (serverInfoManager.instance.ActiveServer == null || IPCamManager.Instance.activeCam == null || idList.Count == 0)
            {
                return;
            }

            FCInfo info = serverInfoManager.instance.ActiveServer.shallowCopy();
            Dialog dialog = new Dialog();
            mainWindowHelper.instance.showBusyIndicator();
            ZendafenAPI.shareCamItems(info, IPCamManager.Instance.activeCam.UID, info.username, "", "", idList, (JObject jObj, HttpResponseHeaders fcheaders, WebHeaderCollection wcHeaders) =>
            {
                mainWindowHelper.instance.hideBusyIndicator();
                string link = jObj.GetValue<string>("share_link", "");
                if (jObj.GetValue<int>("rtn", -1) != 0 || link == "")
                {
                    dialog.Msg(Resources.com_warning, Resources.share_sharingfail, false);
                    return;
                }
                Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                {
                    Clipboard.SetText(link);
                    dialog.Msg(Resources.share_linksharing, Resources.share_copytoclipboard + "\n" + link, false);
                }));
            });
        }
    }
}
