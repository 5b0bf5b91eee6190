using CommonClass;
using Newtonsoft.Json.Linq;
using SyvoTra.Helpers;
using SyvoTra.Model;
using SyvoTra.Module.ConnectionMgr;
using SyvoTra.Module.Dialog;
using SyvoTra.Module.httpAPI;
using System;
using System.Collections.ObjectModel;
using System.Net;
using System.Net.Http.Headers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TutkBridge;

namespace SyvoTra.View
{
    /// <summary>
    /// Lists the boxes found at the address the user types: each box answers its status call
    /// without sign-in (uid, serial number, name, model, claimed). Only a box that has no owner
    /// yet is listed; choosing it fills the claim fields and opens manualFindPage, where the key
    /// on its label is typed and the box is connected.
    /// </summary>
    public partial class listApolloPage : Page
    {
        public class foundDevice
        {
            public string title { get; set; }
            public string uid;
            public string sn;
            public string name;
            public string modelID;
            public string address;
        }

        public ObservableCollection<foundDevice> devices { get; private set; }

        private Dialog dialog;

        public listApolloPage()
        {
            devices = new ObservableCollection<foundDevice>();
            InitializeComponent();
            dialog = new Dialog();
        }

        private void btnBack_Click(object sender, RoutedEventArgs e)
        {
            if (NavigationService.CanGoBack)
            {
                NavigationService.GoBack();
            }
        }

        private void txtBoxAddress_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                btnSearch_Click(sender, null);
            }
        }

        /// <summary>
        /// Asks the box at the typed address on its own API port (the DirectZendafenPort setting,
        /// else the box's default port).
        /// </summary>
        private void btnSearch_Click(object sender, RoutedEventArgs e)
        {
            string address = txtBoxAddress.Text.Trim();
            if (address == "")
            {
                return;
            }
            FCInfo info = new FCInfo();
            info.hostname = address;
            info.zendafenPort = ConnMgr.directPort("DirectZendafenPort", tutkBridge.Constants.ZENDAFEN_PORT);

            mainWindowHelper.instance.showBusyIndicator();
            ZendafenAPI.getDeviceStatusTKUIDSN(info, (JObject jObj, HttpResponseHeaders headers, WebHeaderCollection wcHeaders) =>
            {
                string uid = jObj.GetValue("tkuid", "");
                if (jObj.GetValue("rtn", -1) != 0 || uid == "" || jObj.GetValue("claimed", "") == "1")
                {
                    dialog.Msg1btn(Properties.Resources.login_nodevicefound, Properties.Resources.login_tryagainlater);
                    return;
                }
                foundDevice device = new foundDevice
                {
                    uid = uid,
                    sn = jObj.GetValue("sn", ""),
                    name = jObj.GetValue("devname", ""),
                    modelID = jObj.GetValue("model_id", 1).ToString(),
                    address = address
                };
                device.title = string.Format("{0} ({1})", device.name, device.sn);
                this.Dispatcher.BeginInvoke((Action)(() =>
                {
                    mainWindowHelper.instance.hideBusyIndicator();
                    for (int i = devices.Count - 1; i >= 0; i--)
                    {
                        if (devices[i].uid == device.uid)
                        {
                            devices.RemoveAt(i);
                        }
                    }
                    devices.Add(device);
                }));
            });
        }

        private void lstDevice_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            btnNext.IsEnabled = lstDevice.SelectedItem != null;
        }

        /// <summary>
        /// The box's serial number is its tunnel user; the key typed on the next page is its
        /// tunnel password.
        /// </summary>
        private void btnNext_Click(object sender, RoutedEventArgs e)
        {
            foundDevice device = lstDevice.SelectedItem as foundDevice;
            if (device == null)
            {
                return;
            }
            serverInfoManager.instance.claim_device_tkuid = device.uid;
            serverInfoManager.instance.claim_device_tkuser = device.sn;
            serverInfoManager.instance.claim_device_tkpass = "";
            serverInfoManager.instance.claim_device_name = device.name;
            serverInfoManager.instance.claim_device_lanip = device.address;
            serverInfoManager.instance.claim_device_modelID = device.modelID;
            NavigationService.Navigate(new manualFindPage());
        }
    }
}
