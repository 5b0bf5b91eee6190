/*
 * Window with a title and a response text box that acts as a free-text field with a placeholder.
 * Gaining focus clears the placeholder and turns the text black. Losing focus with nothing typed
 * writes the grey placeholder back. OK and Cancel close the window with true or false, and callers
 * read the typed text through ResponseText.
 */
using SyvoTra.Properties;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SyvoTra.View.dialog
{
    public partial class legalPrivacyDialog : Window, INotifyPropertyChanged
    {
        #region INotifyPropertyChanged members
        public event PropertyChangedEventHandler PropertyChanged;
        private void RaisePropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion

        public string MessageTitle
        {
            get
            {
                return this._title;
            }
            set
            {
                this._title = value;
                this.RaisePropertyChanged("MessageTitle");
            }
        }
        
        /// <summary>
        /// Reads and writes the text box directly, so it raises no change notification. If the box
        /// was left empty and then lost focus, this returns the placeholder text rather than an
        /// empty string.
        /// </summary>
        public string ResponseText
        {
            get
            {
                return this.txtResponseBox.Text;
            }
            set
            {
                this.txtResponseBox.Text = value;
            }
        }
        private string _title = "";
        public legalPrivacyDialog()
        {
            InitializeComponent();
        }
        public legalPrivacyDialog(string strTitle)
        {
            InitializeComponent();
            MessageTitle = strTitle;
        }

        /// <summary>
        /// Empties the box when it holds the placeholder, and switches to black text, whenever it gains focus.
        /// </summary>
        private void txtResponseBox_GotFocus(object sender, RoutedEventArgs e)
        {
            // Compares against the same resource string that the LostFocus handler writes, so
            // typed text is kept unless it matches the placeholder exactly.
            if (SyvoTra.Properties.Resources.more_sendreport_des == ResponseText)
            {
                ResponseText = "";
            }
            txtResponseBox.Foreground = new SolidColorBrush(Colors.Black);
        }

        private void txtResponseBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if ("" == ResponseText)
            {
                // The grey foreground marks the placeholder, and GotFocus sets it back to black.
                Color color = (Color)ColorConverter.ConvertFromString("#a09ea1");
                txtResponseBox.Foreground = new SolidColorBrush(color);

                ResponseText = SyvoTra.Properties.Resources.more_sendreport_des;
            }
        }
        protected void txtResponseBox_TextChanged(object sender, TextChangedEventArgs e)
        {
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }
    }
}
