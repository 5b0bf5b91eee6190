/*
 * Modal window that shows a device's alias name, serial number, connection status and firmware
 * version in four text elements, and closes with a true dialog result when OK is clicked.
 */
using System.Windows;
using System.Windows.Controls;

namespace SyvoTra.View.dialog
{
    public partial class deviceInfoDialog : Window
    {
        public deviceInfoDialog()
        {
            InitializeComponent();
        }
        public deviceInfoDialog(string name, string sn,string status,string fw)
        {
            InitializeComponent();
            this.slvAliasName.Text = name;
            this.slvSerialNumber.Text = sn;
            this.slvConnStatus.Text = status;
            this.slvFwVersion.Text = fw;
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }
    }
}
