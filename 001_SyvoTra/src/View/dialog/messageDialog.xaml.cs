/*
 * General message box window. The title, content text and OK and Cancel button captions are
 * exposed as notifying properties for binding, and ShowCancel says whether the cancel button is
 * wanted. Each constructor builds the component, fills these properties and then registers an
 * Escape key binding. OK returns true, while Cancel and Escape both return false, so callers get
 * the same result from either.
 */
using SyvoTra.Properties;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace SyvoTra.View.dialog
{
    public partial class messageDialog : Window, INotifyPropertyChanged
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
                // Also copies the text to the window's own Title, so the caption bar follows any
                // later change to MessageTitle and not only the value set in the constructors.
                this.Title = this._title;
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

        public bool ShowCancel
        {
            get
            {
                return this._showCancel;
            }
            set
            {
                this._showCancel = value;
                this.RaisePropertyChanged("ShowCancel");
            }
        }
        public string BtnOK
        {
            get
            {
                return this._btnok;
            }
            set
            {
                this._btnok = value;
                this.RaisePropertyChanged("BtnOK");
            }
        }
        public string BtnCancel
        {
            get
            {
                return this._btncancel;
            }
            set
            {
                this._btncancel = value;
                this.RaisePropertyChanged("BtnCancel");
            }
        }

        /// <summary>
        /// Default texts shown by the parameterless constructor, which sets no title or content of
        /// its own.
        /// </summary>
        private string _title = "Title";
        private string _content = "Description";
        private bool _showCancel = true;
        /// <summary>
        /// Button captions default to the localized OK and Cancel resource strings, and these are
        /// used whenever a constructor does not replace them.
        /// </summary>
        private string _btnok = SyvoTra.Properties.Resources.com_ok;
        private string _btncancel = SyvoTra.Properties.Resources.com_cancel;
        public messageDialog()
        {
            InitializeComponent();
            this.AddHotKeys();
        }
        public messageDialog(string strTitle, string strContent)
        {
            InitializeComponent();
            this.Title = strTitle;
            this.MessageTitle = strTitle;
            this.MessageContent = strContent;
            this.ShowCancel = true;
            this.AddHotKeys();
        }
        public messageDialog(string strTitle, string strContent, bool showCancel)
        {
            InitializeComponent();
            this.Title = strTitle;
            this.MessageTitle = strTitle;
            this.MessageContent = strContent;
            this.ShowCancel = showCancel;
            this.AddHotKeys();

        }
        public messageDialog(string strTitle, string strContent, string strOk, string strCancel, bool showCancel)
        {
            InitializeComponent();
            this.Title = strTitle;
            this.MessageTitle = strTitle;
            this.MessageContent = strContent;
            this.BtnOK = strOk;
            // An empty cancel caption keeps the default resource text instead of blanking the
            // button. The OK caption is assigned as given, with no such check.
            if (strCancel != "")
            {
                this.BtnCancel = strCancel;
            }
            this.ShowCancel = showCancel;
            this.AddHotKeys();

        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        private void AddHotKeys()
        {
            try
            {
                // A new RoutedCommand with an Escape key gesture, bound in this window's
                // CommandBindings, makes pressing Escape run ESC_exit.
                RoutedCommand escCommand = new RoutedCommand();
                escCommand.InputGestures.Add(new KeyGesture(Key.Escape));
                this.CommandBindings.Add(new CommandBinding(escCommand, ESC_exit));
            }
            catch (Exception ex)
            {
                Console.WriteLine("add alt-a hotkey failed");
                Console.WriteLine(ex.ToString());
            }
        }
        private void ESC_exit(object sender, ExecutedRoutedEventArgs e)
        {
            // Setting DialogResult closes a dialog opened with ShowDialog and returns false, the
            // same as Cancel.
            this.DialogResult = false;
        }

    }
}
