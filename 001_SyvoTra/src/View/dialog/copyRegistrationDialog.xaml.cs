/*
 * Shows a member's name and a mail link through change-notifying properties that the window can
 * bind to. OK closes it with true and Cancel closes it with false.
 */
using SyvoTra.Model;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;


namespace SyvoTra.View.dialog
{
    public partial class copyRegisrtationDialog : Window, INotifyPropertyChanged
    {
        #region Event

        public event PropertyChangedEventHandler PropertyChanged;
        private void RaisePropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        private string _memberName = "";
        private string _mailLink = "";
        /// <summary>
        /// The parameterless form leaves both values as empty strings.
        /// </summary>
        public copyRegisrtationDialog()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Both values are set after InitializeComponent, so their change notifications reach the
        /// bindings the markup created.
        /// </summary>
        public copyRegisrtationDialog(string name,string link)
        {
            InitializeComponent();
            MemberName = name;
            MailLink = link;
        }

        public string MemberName
        {
            get { return this._memberName; }
            set { this._memberName = value;RaisePropertyChanged("MemberName"); }
        }

        /// <summary>
        /// Kept as a plain string; nothing here checks its format.
        /// </summary>
        public string MailLink
        {
            get { return this._mailLink; }
            set { this._mailLink = value; RaisePropertyChanged("MailLink"); }
        }


        /// <summary>
        /// Setting DialogResult closes the window and is what the caller's ShowDialog returns.
        /// </summary>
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
