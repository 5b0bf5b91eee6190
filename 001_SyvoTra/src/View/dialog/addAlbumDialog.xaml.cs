/*
 * Lets the user either pick an existing album that is not read-only or type a name for a new one,
 * for the active server. The constructor loads the album list with the "3,9" argument and clears
 * the shared MemoryObject album selection. It then builds the rows that the albumselidx setter and
 * getSelectedAlbumItem both rely on: row 0 for a new album, a blank row 1, and then every album
 * except those with Perm "ro". The albumselidx setter and the text box handlers decide whether OK
 * is enabled. Escape and Cancel close the dialog with false.
 */
using SyvoTra.Model;
using SyvoTra.Model.baseModel;
using SyvoTra.Properties;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

using SyvoTra.ViewModel;
using System;
using SyvoTra.Module.MemoryMgr;
using System.Windows.Controls;
using System.Text.RegularExpressions;
using CommonClass;


namespace SyvoTra.View.dialog
{
    public partial class addAlbumDialog : Window, INotifyPropertyChanged
    {
        #region ObservableCollection

        /// <summary>
        /// Every album returned for the server, read-only ones included; getSelectedAlbumItem maps
        /// a row back to an item from here. It stays null when there is no active server or when
        /// the string-title constructor is used.
        /// </summary>
        public ObservableCollection<AlbumItem> catelist;

        private ObservableCollection<string> _albumlist;
        private int _albumselidx;
        /// <summary>
        /// Backing field for visTextBox; the albumselidx setter writes it directly and then raises
        /// the notification itself.
        /// </summary>
        private Visibility _visTextBox;

        #endregion

        #region Event
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Copies the handler to a local first, so a subscriber removed between the null check and
        /// the call cannot cause a null call.
        /// </summary>
        private void RaisePropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        private bool _albumSelectable = true;

        public addAlbumDialog()
        {
            InitializeComponent();
            // With no active server the constructor returns here, so albumlist stays null, the
            // MemoryObject fields are untouched and Escape is not bound.
            if (serverInfoManager.instance.ActiveServer == null) return;
            catelist = MemoryMgrDB.get_album_list(serverInfoManager.instance.ActiveServer.uuid, "3,9");
            albumlist = new ObservableCollection<string>();
            albumlist.Add(Properties.Resources.mem_newalbum);
            if (catelist != null)
            {
                // The blank row is added only when a list came back, so a null list leaves the
                // new-album entry as the only row.
                albumlist.Add("");
                foreach (AlbumItem ca in catelist)
                {
                    // The same "ro" filter is applied in getSelectedAlbumItem; both places must
                    // agree or a row index will map to the wrong album.
                    if (ca.Perm != "ro")
                    {
                        albumlist.Add(ca.Name);
                    }
                }
            }
            // Clears any earlier selection stored on the shared MemoryObject so that stale values
            // do not carry into this dialog.
            MemoryObject.select_album_id = "";
            MemoryObject.select_album_name = "";
            AddHotKeys();
        }
        /// <summary>
        /// This overload skips loading albums, so albumlist and catelist stay null and only the
        /// Escape binding is set up.
        /// </summary>
        public addAlbumDialog(string strTitle)
        {
            InitializeComponent();
            AddHotKeys();
        }
        private void AddHotKeys()
        {
            try
            {
                // Binds Escape to a new routed command, so pressing it anywhere in the window runs
                // ESC_exit.
                RoutedCommand cmd = new RoutedCommand();
                cmd.InputGestures.Add(new KeyGesture(Key.Escape));
                this.CommandBindings.Add(new CommandBinding(cmd, this.ESC_exit));
            }
            catch (Exception exp)
            {
                Console.WriteLine("add alt-a hotkey failed");
                Console.WriteLine(exp.ToString());
            }
        }

        private void ESC_exit(object sender, ExecutedRoutedEventArgs e)
        {
            DialogResult = false;
        }

        #region Properties
        public ObservableCollection<string> albumlist
        {
            get { return _albumlist; }
            set
            {
                _albumlist = value;
                RaisePropertyChanged("albumlist");
            }
        }

        public bool albumSelectable
        {
            get { return _albumSelectable; }
            set
            {
                _albumSelectable = value;
                RaisePropertyChanged("albumSelectable");
            }
        }

        public int albumselidx
        {
            get { return _albumselidx; }
            set
            {
                _albumselidx = value;
                // Any index above 0 hides the name box; OK is enabled for an existing album (index 2
                // on), not for the blank row 1, which names no album. Index 0 shows the box and
                // keeps OK off until a name is typed.
                if (_albumselidx > 0)
                {
                    _visTextBox = Visibility.Hidden;
                    // Clearing the text can raise TextChanged, which turns OK off, so OK is set on
                    // the next line, after the text is cleared.
                    ResponseText = "";
                    okBtn.IsEnabled = _albumselidx > 1;
                }
                else
                {
                    _visTextBox = Visibility.Visible;
                    okBtn.IsEnabled = false;
                }
                // Raised by hand because the backing field was assigned directly rather than
                // through the visTextBox setter.
                RaisePropertyChanged("visTextBox");
            }
        }

        public Visibility visTextBox
        {
            get { return _visTextBox; }
            set
            {
                _visTextBox = value;
                RaisePropertyChanged("visTextBox");
            }
        }

        public string ResponseText
        {
            // Reads and writes the text box itself, with no separate field, so clearing it also
            // clears what the user typed.
            get { return ResponseTextBox.Text; }
            set { ResponseTextBox.Text = value; }
        }
        #endregion
        #region Signature
        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }
        private void windowRoot_Loaded(object sender, RoutedEventArgs e)
        {
            this.ResponseTextBox.Focus();
        }

        private void txtHit_MouseEnter(object sender, MouseEventArgs e)
        {
            this.ResponseTextBox.Focus();
        }

        private void txtHit_MouseLeave(object sender, MouseEventArgs e)
        {

        }

        private void ResponseTextBox_KeyUp(object sender, KeyEventArgs e)
        {
            if (this.ResponseTextBox.Text == "")
            {
                // txtHit acts as a placeholder: it is shown only while the box is empty.
                this.txtHit.Visibility = Visibility.Visible;
            }
            else
            {
                this.txtHit.Visibility = Visibility.Hidden;
            }
        }
        private void ResponseTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            string str = this.ResponseTextBox.Text;
            // All whitespace is stripped to test for a visible character: "   " becomes "" and
            // turns OK off, while " a " leaves "a" and turns it on.
            str = Regex.Replace(str, @"\s", "");
            if (str.Length == 0)
            {
                this.okBtn.IsEnabled = false;
            }
            else
            {
                if (this.ResponseTextBox.Text.Length > 0)
                {
                    this.okBtn.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Counts only non-"ro" albums and returns the one whose count equals albumselidx minus 2.
        /// Example: albums A (rw), B (ro) and C (rw) give rows [new, "", A, C]; with index 3 the
        /// target is 1, the count reaches 0 at A and 1 at C, so C is returned. Indexes 0 and 1 give
        /// a negative target and return null.
        /// </summary>
        public AlbumItem getSelectedAlbumItem()
        {
            int index_album = -1;
            if (catelist == null) return null;
            foreach (AlbumItem ca in catelist)
            {
                if (ca.Perm != "ro")
                {
                    index_album++;
                    if (index_album == (albumselidx - 2))
                    {
                        return ca;
                    }
                }
            }
            return null;
        }

        #endregion
    }
}
