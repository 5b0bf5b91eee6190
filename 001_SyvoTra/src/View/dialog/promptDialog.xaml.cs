using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Microsoft.Win32;
using System.ComponentModel;
using System.Windows.Input;
using System.Text.RegularExpressions;

namespace SyvoTra.View.dialog
{
    /// <summary>
    /// promptDialog.xaml 的互動邏輯
    /// </summary>
    public partial class promptDialog : Window, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private void RaisePropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        private string _title = "";
        public string MessageTitle
        {
            get
            {
                return this._title;
            }

            set
            {
                this._title = value;
                RaisePropertyChanged("MessageTitle");
                Title = this._title;
            }
        }

        public bool isAsciiOnly = false;
        // The MaxAsciiLenth and MaxUTF8Lenth are mutually exclusive - only one can be set.
        public int MaxAsciiLenth = -1;
        /// <summary>
        /// -1 means no limit. If both are set, only MaxAsciiLenth is applied because it is checked
        /// first.
        /// </summary>
        public int MaxUTF8Lenth = -1;
        // we need a string as a buffer to validate the ascii
        string resTxt = "";

        public promptDialog()
        {
            InitializeComponent();
        }
        public promptDialog(string strTitle)
        {
            InitializeComponent();
            MessageTitle = strTitle;
            Title = strTitle;
        }


        // Use this ResponseText property to get and set the text in the textbox.
        public string ResponseText
        {
            get { return ResponseTextBox.Text; }
            // Assigning this raises TextChanged, so the value goes through the same filter. Set
            // isAsciiOnly and the limits first, or the text is not checked against them.
            set { ResponseTextBox.Text = value; }
        }


        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void windowRoot_Loaded(object sender, RoutedEventArgs e)
        {
            // Focus lets the user type at once without clicking the box.
            ResponseTextBox.Focus();
        }

        private void ResponseTextBox_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // Escape is handled on key up and Enter on key down. Both reuse the button
                // handlers with null args, which those handlers do not read.
                CancelButton_Click(sender, null);
            }
        }
        // This function restricts the input pref to be A-Za-z0-9 space single quote.
        // such that it is compatible with the constraints of MAC names.
        private void ResponseTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            
            // resTxt holds the last text that passed the rules. A rejected edit is undone by
            // restoring it with the caret at the end. That assignment re-enters this handler with
            // text that was already accepted. Empty text skips every check and leaves resTxt
            // unchanged.
            if (ResponseTextBox.Text != "" && isAsciiOnly)
            {
                System.Text.RegularExpressions.Regex reg = new System.Text.RegularExpressions.Regex("^[a-zA-Z0-9 \\']+$");
                if (reg.Match(ResponseTextBox.Text).Success)
                {
                    if (MaxAsciiLenth != -1)
                    {
                        // This counts UTF-8 bytes: with MaxAsciiLenth = 3, "éé" is 4 bytes and is
                        // rejected. Under isAsciiOnly every character is one byte, so this equals
                        // the character count.
                        if (System.Text.Encoding.UTF8.GetBytes(ResponseTextBox.Text).Length <= MaxAsciiLenth)
                        {
                            resTxt = ResponseTextBox.Text;
                        }
                        else
                        {
                            ResponseTextBox.Text = resTxt;
                            ResponseTextBox.CaretIndex = ResponseTextBox.Text.Length;
                        }
                    }
                    else if (MaxUTF8Lenth != -1)
                    {
                        // This counts characters, not bytes: with MaxUTF8Lenth = 3, "éé" has
                        // length 2 and is kept.
                        if (ResponseTextBox.Text.Length <= MaxUTF8Lenth)
                        {
                            resTxt = ResponseTextBox.Text;
                        }
                        else
                        {
                            ResponseTextBox.Text = resTxt;
                            ResponseTextBox.CaretIndex = ResponseTextBox.Text.Length;
                        }
                    }
                    else
                    {
                        resTxt = ResponseTextBox.Text;
                    }
                }
                else
                {
                    ResponseTextBox.Text = resTxt;
                    ResponseTextBox.CaretIndex = ResponseTextBox.Text.Length;
                }
            }
            else if (ResponseTextBox.Text != "" && !isAsciiOnly)
            {
                if (MaxAsciiLenth != -1)
                {
                    if (System.Text.Encoding.UTF8.GetBytes(ResponseTextBox.Text).Length <= MaxAsciiLenth)
                    {
                        resTxt = ResponseTextBox.Text;
                    }
                    else
                    {
                        ResponseTextBox.Text = resTxt;
                        ResponseTextBox.CaretIndex = ResponseTextBox.Text.Length;
                    }
                }
                else if (MaxUTF8Lenth != -1)
                {
                    if (ResponseTextBox.Text.Length <= MaxUTF8Lenth)
                    {
                        resTxt = ResponseTextBox.Text;
                    }
                    else
                    {
                        ResponseTextBox.Text = resTxt;
                        ResponseTextBox.CaretIndex = ResponseTextBox.Text.Length;
                    }
                }
                else
                {
                    resTxt = ResponseTextBox.Text;
                }
            }

            string txt = ResponseTextBox.Text;
            // Stripping all whitespace keeps OK disabled for input made only of spaces or tabs.
            // The button state changes only here, so before the first edit it keeps its initial
            // state.
            txt = Regex.Replace(txt, @"\s", "");

            if (txt.Length == 0)
            {
                okBtn.IsEnabled = false;
            }
            else
            {
                // Only activate the button if we have non-empty input
                if (ResponseTextBox.Text.Length > 0)
                {
                    okBtn.IsEnabled = true;
                }
              
            }
        }

        private void ResponseTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter counts only while OK is enabled, so empty or blank input is not accepted.
            if (e.Key == Key.Return && okBtn.IsEnabled)
            {
                OKButton_Click(sender, null);
            }
        }
    }

}
