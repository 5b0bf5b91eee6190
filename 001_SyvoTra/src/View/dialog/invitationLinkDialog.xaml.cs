/*
 * Window that shows a member name and a link. Both are exposed as properties that raise change
 * notifications, so anything bound to them picks up new values. OK closes it with true and Cancel
 * closes it with false.
 */
using System.ComponentModel;
using System.Windows;

namespace SyvoTra.View.dialog
{
    public partial class invitationLinkDialog : Window, INotifyPropertyChanged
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

        /// <summary>
        /// Both backing fields start empty, so the parameterless constructor shows blank values.
        /// </summary>
        private string _memberName = "";
        private string _mailLink = "";

        public invitationLinkDialog()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Assigns through the properties rather than the fields, so any bindings on MemberName and
        /// MailLink are notified of the passed values.
        /// </summary>
        public invitationLinkDialog(string name, string link)
        {
            InitializeComponent();
            this.MemberName = name;
            this.MailLink = link;

        }
        public string MemberName
        {
            get
            {
                return this._memberName;
            }
            set
            {
                this._memberName = value;
                this.RaisePropertyChanged("MemberName");
            }
        }

        public string MailLink
        {
            get
            {
                return this._mailLink;
            }
            set
            {
                this._mailLink = value;
                this.RaisePropertyChanged("MailLink");
            }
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
