using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.ComponentModel;
using System.Windows.Forms;
using SyvoTra.ViewModel.dialog;
using System.Windows.Media.Animation;

namespace SyvoTra.View.dialog
{
    /// <summary>
    /// sendServiceReportDialog.xaml 的互動邏輯
    /// </summary>
    public partial class sendServiceReportDialog : Window, INotifyPropertyChanged 
    {

        private String _title = "";

        public event PropertyChangedEventHandler PropertyChanged;

        public sendServiceReportDialog() 
        {
            InitializeComponent();
        }

        /// <summary>
        /// MessageTitle is set after InitializeComponent and raises a change, so the window title
        /// and the heading bound to it by ElementName pick up strTitle.
        /// </summary>
        public sendServiceReportDialog(string strTitle)
        {
            InitializeComponent();
            MessageTitle = strTitle;
        }

        private void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public string MessageTitle
        {
            get { return this._title; }
            set
            {
                this._title = value;
                RaisePropertyChanged("MessageTitle");
            }
        }

        public String ResponseText
        {
            get
            {
                return txtResponseBox.Text;
            }
            set
            {
                txtResponseBox.Text = value;
            }
        }

        /// <summary>
        /// The box starts with the grey resource text as a placeholder. Focus clears the placeholder
        /// and switches to black so typed text is told apart from the placeholder.
        /// </summary>
        private void txtResponseBox_GotFocus(object sender, RoutedEventArgs e)
        {
            if (ResponseText == SyvoTra.Properties.Resources.more_sendreport_des)
            {
                ResponseText = "";
            }
            txtResponseBox.Foreground = new SolidColorBrush(Colors.Black); 
        }

        /// <summary>
        /// Leaving the box empty puts back the grey placeholder, matching the Text and Foreground
        /// set in XAML.
        /// </summary>
        private void txtResponseBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (ResponseText == "")
            {
                Color c = (Color)ColorConverter.ConvertFromString("#a09ea1");
                txtResponseBox.Foreground = new SolidColorBrush(c);
                ResponseText = SyvoTra.Properties.Resources.more_sendreport_des;
            }
        }

        /// <summary>
        /// Setting Text from code also raises TextChanged, so the view model is checked with the
        /// placeholder text as well as typed text.
        /// </summary>
        protected void txtResponseBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ((sendServiceReportDialogViewModel)this.DataContext).checkFeedbackValidate(this.ResponseText);
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult requests the window close, but the method keeps running. An
            // empty text, or the placeholder put back when the box lost focus, closes as accepted
            // without sendFeedback being called.
            DialogResult = true;
            if (this.ResponseText == "" || this.ResponseText == SyvoTra.Properties.Resources.more_sendreport_des)
            {
                return;
            }

            ((sendServiceReportDialogViewModel)this.DataContext).sendFeedback(this.ResponseText);
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
