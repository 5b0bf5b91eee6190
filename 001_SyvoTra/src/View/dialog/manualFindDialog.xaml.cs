/*
 * Plain window whose only behaviour is to close with a true dialog result when its OK button is
 * clicked.
 */
using System.Windows;
using System.Windows.Controls;

namespace SyvoTra.View.dialog
{
    public partial class manualFindDialog : Window
    {
        public manualFindDialog()
        {
            InitializeComponent();
        }


        private void okBtn_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }
    }
}
