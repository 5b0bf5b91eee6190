/*
 * Holds the page reached when the transfer reports "finish, ok". UsbName reads the device name
 * from USBMgr on every access. The OK button clears the active server's "usbtransresult" setting,
 * then returns to the preferences page from pageManager.
 */
using System.Windows;
using System.Windows.Controls;

namespace SyvoTra.View.functionPage
{
    /// <summary>
    /// usbTransPage3.xaml 的交互逻辑
    /// </summary>
    public partial class usbTransPage3 : Page
    {
        public usbTransPage3()
        {
            InitializeComponent();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // With no active server the clear is skipped, but the navigation still runs.
            if (SyvoTra.Model.serverInfoManager.instance.ActiveServer != null)
            {
                Module.SettingMgr.SettingMgrDB.set_setting_toDB(
                    Model.serverInfoManager.instance.ActiveServer.uuid, "usbtransresult", "");
            }
            Page page1 = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.PREFERENCES);
            NavigationService.Navigate(page1);
        }

        private string _usbName = "";

        public string UsbName
        {
            get
            {
                return SyvoTra.Module.USBMgr.USBMgr.instance.NameUSBDevice;
            }
        }

    }
}
