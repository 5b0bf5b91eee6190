/*
 * Shows a member's name with a quota value and a maximum size. All three are properties that raise
 * change notifications for bindings. OK closes the dialog with true and Cancel closes it with
 * false, and the values can still be read from the properties after it closes.
 */
using SyvoTra.Model;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using SyvoTra.Properties;


namespace SyvoTra.View.dialog
{
    public partial class changeCapacityDialog : Window, INotifyPropertyChanged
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
        public changeCapacityDialog()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Sets the name after InitializeComponent, so the change notification goes out once the
        /// window has been built.
        /// </summary>
        public changeCapacityDialog(string name)
        {
            InitializeComponent();
            MemberName = name;
        }

        public string MemberName
        {
            get { return this._memberName; }
            set { this._memberName = value;RaisePropertyChanged("MemberName"); }
        }

        /// <summary>
        /// Starts at 0 until the caller or a binding sets it; no check against MaxSize is made
        /// here.
        /// </summary>
        private double _userQuota;
        public double UserQuota
        {
            get { return this._userQuota; }
            set { this._userQuota = value; RaisePropertyChanged("UserQuota"); }
        }

        private double _maxSize;
        public double MaxSize
        {
            get { return this._maxSize; }
            set { this._maxSize = value; RaisePropertyChanged("MaxSize"); }
        }

        /// <summary>
        /// Setting DialogResult closes the dialog and makes the caller's ShowDialog return true.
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
