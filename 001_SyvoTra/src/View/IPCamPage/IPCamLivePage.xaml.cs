using System;
using System.Net;
using System.Net.Http.Headers;
using System.Windows;
using System.Windows.Controls;
using CommonClass;
using Newtonsoft.Json.Linq;
using SyvoTra.Model;
using SyvoTra.Module.Dialog;
using SyvoTra.Module.httpAPI;
using SyvoTra.Module.IPCamMgr;

namespace SyvoTra.View.IPCamPage
{
    /// <summary>
    /// The live tab of the camera container: turns and zooms the active camera (PTZ) through the
    /// box. The box's API gives this client no live stream, so no video is shown here.
    /// </summary>
    public partial class IPCamLivePage : Page
    {
        Dialog dialog;

        public IPCamLivePage()
        {
            InitializeComponent();
            dialog = new Dialog();
        }

        private void pageRoot_Loaded(object sender, RoutedEventArgs e)
        {
            txtCamName.Text = IPCamManager.Instance.activeCam == null ? "" : IPCamManager.Instance.activeCam.Name;
        }

        /// <summary>
        /// Each button's Tag names its PTZ value.
        /// </summary>
        private void ptzBtn_Click(object sender, RoutedEventArgs e)
        {
            if (serverInfoManager.instance.ActiveServer == null || IPCamManager.Instance.activeCam == null)
                return;

            PTZ ptz = (PTZ)Enum.Parse(typeof(PTZ), (string)((Button)sender).Tag);
            FCInfo info = serverInfoManager.instance.ActiveServer.shallowCopy();
            ZendafenAPI.setPTZ(ptz, IPCamManager.Instance.activeCam.UID, info, (JObject jObj, HttpResponseHeaders fcheaders, WebHeaderCollection wcHeaders) =>
            {
                if (jObj.GetValue<int>("rtn", -1) != 0)
                {
                    dialog.Msg(Properties.Resources.com_warning, Properties.Resources.com_error, false);
                }
            });
        }
    }
}
