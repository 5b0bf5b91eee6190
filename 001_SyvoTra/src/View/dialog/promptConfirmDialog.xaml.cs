/*
 * Confirmation window that shows a title and a message. It enables its OK button when the typed
 * text equals the word CONFIRM in any letter case, and disables it for any other text. OK returns
 * true and Cancel returns false, and the typed text can be read through ResponseText.
 */
using SyvoTra.Properties;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace SyvoTra.View.dialog
{
    public partial class promptConfirmDialog : Window, INotifyPropertyChanged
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

        public string MessageContent
        {
            get
            {
                return this._content;
            }
            set
            {
                this._content = value;
                this.RaisePropertyChanged("MessageContent");
            }
        }
        /// <summary>
        /// Default texts shown when the parameterless constructor is used.
        /// </summary>
        private string _title = "Title";
        private string _content = "Description";


        public promptConfirmDialog()
        {
            InitializeComponent();
        }

        public promptConfirmDialog(string strTitle, string strContent)
        {
            InitializeComponent();
            this.MessageTitle = strTitle;
            this.MessageContent = strContent;
        }

        /// <summary>
        /// Reads and writes the text box directly. Setting it raises TextChanged, so assigning
        /// "CONFIRM" from code also enables OK.
        /// </summary>
        public string ResponseText
        {
            get
            {
                return ResponseTextBox.Text;
            }
            set
            {
                ResponseTextBox.Text = value;
            }
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }

        private void ResponseTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // ToUpperInvariant makes the check ignore letter case without culture rules. "confirm"
            // or "Confirm" enables OK, while "confirm " with a trailing space or "CONFIRMED"
            // disables it, because the whole text must match.
            if (this.ResponseTextBox.Text.ToUpperInvariant().Equals("CONFIRM"))
            {
                this.btnOK.IsEnabled = true;
            }
            else
            {
                this.btnOK.IsEnabled = false;
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }
    }
}
