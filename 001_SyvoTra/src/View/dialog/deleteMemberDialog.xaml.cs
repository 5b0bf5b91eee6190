/*
 * Asks the user to confirm a member deletion by typing CONFIRM in any letter case, with
 * surrounding spaces allowed. OK is enabled only while the text matches. Enter accepts when it
 * matches, and Escape cancels.
 */
using SyvoTra.Properties;
using System.Windows;
using System.Windows.Input;

namespace SyvoTra.View.dialog
{
    public partial class deleteMemberDialog : Window
    {
        public deleteMemberDialog()
        {
            InitializeComponent();
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // Both branches close the dialog; the result is true only when the trimmed text
            // matches CONFIRM, compared in lower case.
            if(ResponseTextBox.Text.Trim().ToLower()=="CONFIRM".ToLower())
            {
                this.DialogResult = true;
            }
            else
            {
                this.DialogResult = false;
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        private void ResponseTextBox_KeyUp(object sender, KeyEventArgs e)
        {
            // Only Escape acts here; a Return key release does nothing, because Enter is handled
            // in KeyDown.
            if (e.Key == Key.Return || e.Key == Key.Escape)
            {
                if (e.Key == Key.Escape)
                {
                    this.DialogResult = false;
                }
            }
        }

        private void ResponseTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Trimmed as OK and Enter trim it, so " confirm " enables the button too.
            if(ResponseTextBox.Text.Trim().ToUpper().Equals("CONFIRM"))
            {
                btnOK.IsEnabled = true;
            }
            else
            {
                btnOK.IsEnabled = false;
            }
        }

        private void ResponseTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // When the text does not match, Enter does nothing and the dialog stays open.
                if (ResponseTextBox.Text.Trim().ToLower() == "CONFIRM".ToLower())
                {
                    this.DialogResult = true;
                }
            }
        }
    }
}
