using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http.Headers;
using System.Windows;
using System.Windows.Controls;
using CommonClass;
using Newtonsoft.Json.Linq;
using SyvoTra.Helpers;
using SyvoTra.Model;
using SyvoTra.Module.Dialog;
using SyvoTra.Module.httpAPI;
using SyvoTra.Module.IPCamMgr;

namespace SyvoTra.View.IPCamPage
{
    /// <summary>
    /// Adds a camera the box did not find, by brand and model (of the box's supported list),
    /// address, port and account. Back at the camera list, the new camera shows.
    /// </summary>
    public partial class IPCamManualAddCameraPage : Page
    {
        Dialog dialog;

        public IPCamManualAddCameraPage()
        {
            InitializeComponent();
            dialog = new Dialog();
        }

        /// <summary>
        /// The supported models as brand (Key) and model (Value).
        /// </summary>
        private void pageRoot_Loaded(object sender, RoutedEventArgs e)
        {
            pwdBox.Password = "";
            if (serverInfoManager.instance.ActiveServer == null)
                return;

            FCInfo info = serverInfoManager.instance.ActiveServer.shallowCopy();
            ZendafenAPI.getSupportedCamList(info, (JObject jObj, HttpResponseHeaders fcheaders, WebHeaderCollection wcHeaders) =>
            {
                List<KeyValuePair<string, string>> models = new List<KeyValuePair<string, string>>();
                JToken list = jObj.GetValue("list");
                if (list != null)
                {
                    foreach (JToken item in list)
                    {
                        models.Add(new KeyValuePair<string, string>(item.GetValue<string>("Brand", ""), item.GetValue<string>("Model", "")));
                    }
                }

                Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                {
                    comboModel.ItemsSource = models;
                    if (models.Count > 0)
                        comboModel.SelectedIndex = 0;
                }));
            });
        }

        private void okBtn_Click(object sender, RoutedEventArgs e)
        {
            if (serverInfoManager.instance.ActiveServer == null || comboModel.SelectedItem == null)
                return;

            FCInfo info = serverInfoManager.instance.ActiveServer.shallowCopy();
            KeyValuePair<string, string> model = (KeyValuePair<string, string>)comboModel.SelectedItem;

            mainWindowHelper.instance.showBusyIndicator();
            ZendafenAPI.manualAddIPCam(info, model.Key, model.Value, txtIP.Text.Trim(), txtPort.Text.Trim(), txtAccount.Text, pwdBox.Password, (JObject jObj, HttpResponseHeaders fcheaders, WebHeaderCollection wcHeaders) =>
            {
                mainWindowHelper.instance.hideBusyIndicator();

                if (jObj.GetValue<int>("rtn", -1) != 0)
                {
                    dialog.Msg(Properties.Resources.com_error, jObj.GetValue<string>("status", Properties.Resources.login_connectionerror), false);
                    return;
                }

                Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                {
                    NavigationService.Navigate(pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.IPCAM_CAMLIST));
                }));
            });
        }

        private void prevBtn_Click(object sender, RoutedEventArgs e)
        {
            if (NavigationService.CanGoBack)
                NavigationService.GoBack();
        }
    }
}
