/*
 * Code-behind for a WPF detail panel that shows the active item of detailPanelPageViewModel and
 * lets the user rename it in place, edit folder permissions, toggle favourite status, open
 * revisions and manage a public link. A rename starts from the edit button or from the view
 * model's activateNameEditEventHandler event. Both paths run the same refusal and confirmation
 * checks, split the name into base and extension, and focus nameTxt. Focusing records the full
 * name in _oriName, Escape restores it, and Return validates the text, reattaches ExtName and
 * calls changeItemName, reverting if that returns false.
 */
using SyvoTra.View.dialog;
using SyvoTra.ViewModel;
using CommonClass;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using SyvoTra.Model;
using ZetaLongPaths;
using System.Text.RegularExpressions;
using SyvoTra.Module.Dialog;

namespace SyvoTra.View.functionPage
{
    /// <summary>
    /// detailPanelPage.xaml 的互動邏輯
    /// </summary>
    public partial class detailPanelPage : Page, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Full name (base plus ExtName) captured when nameTxt gains focus; it is restored on
        /// Escape, on invalid input or on a failed rename, and it tells Return whether anything
        /// changed.
        /// </summary>
        String _oriName;
        /// <summary>
        /// Shows the mirror-replication warning in editBtn_Click.
        /// </summary>
        Dialog dialog;
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Notifies bindings of Editing changes; with no subscribers nothing is raised.
        /// </summary>
        void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Extension part split off while renaming, so only the base name is editable; Return
        /// appends it back and then clears it.
        /// </summary>
        public string ExtName = "";
        public detailPanelPage()
        {
            // InitializeComponent runs first so the controls and any markup-set DataContext exist
            // before the view model is given the page type.
            InitializeComponent();
            setPrimayType(detailPanelPageViewModel.PRIMARY_TYPE.FILES);

            // The rename event is wired only when a DataContext exists at construction.
            if (DataContext != null)
            {
                ((detailPanelPageViewModel)DataContext).activateNameEditEventHandler += Vm_activateNameEditEventHandler;
            }
            dialog = new Dialog();
        }

        public detailPanelPage(detailPanelPageViewModel.PRIMARY_TYPE type)
        {
            InitializeComponent();
            setPrimayType(type);

            if (DataContext != null)
            {
                ((detailPanelPageViewModel)DataContext).activateNameEditEventHandler += Vm_activateNameEditEventHandler;
            }
            dialog = new Dialog();
        }

        bool _editing;
        /// <summary>
        /// Raises PropertyChanged on every set, even when the value is unchanged.
        /// </summary>
        public bool Editing
        {
            get
            {
                return _editing;
            }
            set
            {
                _editing = value;
                RaisePropertyChanged("Editing");
            }
        }

        /// <summary>
        /// Loaded can fire each time the page re-enters the visual tree, so the binding data is
        /// re-initialised on every load; it is skipped with no DataContext.
        /// </summary>
        private void pageRoot_Loaded(object sender, RoutedEventArgs e)
        {
            if (DataContext == null)
            {
                return;
            }
            ((detailPanelPageViewModel)DataContext).initUIBindingData();
        }

        /// <summary>
        /// Rejects each typed fragment containing a character that is invalid in a file name;
        /// Return checks the whole text again.
        /// </summary>
        private void nameTxt_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (!IsValidFilename(e.Text))
            {
                e.Handled = true;
            }
        }

        private void nameTxt_GotFocus(object sender, RoutedEventArgs e)
        {
            // Runs after editBtn_Click or the event handler has set ExtName, so _oriName holds the
            // complete original name, e.g. "notes" plus ".txt" gives "notes.txt".
            _oriName = nameTxt.Text + ExtName;
        }

        private void nameTxt_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Keyboard.ClearFocus();
                Editing = false;
                // The text becomes the full original name, extension included, because editing has
                // ended.
                nameTxt.Text = _oriName;
            }
        }

        private void nameTxt_LostFocus(object sender, RoutedEventArgs e)
        {
            // Leaving the box ends editing without committing or restoring the text.
            Editing = false;
        }

        private void editBtn_Click(object sender, RoutedEventArgs e)
        {
            // Without an active server the edit button does nothing.
            if (SyvoTra.Model.serverInfoManager.instance.ActiveServer == null)
            {
                return;
            }
            FCInfo t = SyvoTra.Model.serverInfoManager.instance.ActiveServer.shallowCopy();
            // When the active server is mirror-replicating and its modelID is 1, a warning is
            // shown and no rename begins.
            if (t.mirrorReplicating && t.modelID == 1)
            {
                string str = Module.Languages.Language.ins["files_fileop_mirror"];
                dialog.Msg(Module.Languages.Language.ins["com_warning"], str, false, null);
                return;
            }

            detailPanelPageViewModel vm = (detailPanelPageViewModel)this.DataContext;
            if (vm == null)
            {
                return;
            }
            if (vm.ActiveItem == null)
            {
                return;
            }

            // The sync folder and the camera folder are never renamable, and both edit paths
            // return without any message. The root listing shows the camera folder under its
            // localized name, so that name is refused as well.
            if (vm.ActiveItem.Name == Properties.Resources.files_apolloSyncFolder || vm.ActiveItem.Name == "Camera_Upload" || vm.ActiveItem.Name == Properties.Resources.more_camerarolls)
            {
                return;
            }

            // Shared items need confirmation first; only an explicit false result cancels, and a
            // null DialogResult lets the rename continue.
            if (vm.ActiveItem.IsShared)
            {
                messageDialog md = new messageDialog(Properties.Resources.com_rename, Properties.Resources.files_renamesharedfolder);
                md.Owner = App.Current.MainWindow;
                md.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                md.ShowDialog();
                if (md.DialogResult == false)
                    return;
            }

            // EndsWith is case-sensitive and matches any path ending in these characters, e.g.
            // "MyDropbox" as well as "Dropbox".
            if (vm.ActiveItem.FolderPath.EndsWith("Dropbox") || vm.ActiveItem.FolderPath.EndsWith("Google Drive"))
            {
                messageDialog md2 = new messageDialog(Properties.Resources.com_rename, Properties.Resources.more_renamefolder_cancelsync);
                md2.Owner = App.Current.MainWindow;
                md2.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                md2.ShowDialog();
                if (md2.DialogResult == false)
                    return;
            }

            Editing = true;

            string nameBuffer = "", extNameBuffer = "";
            // Directories keep their whole name editable with no extension part; files are split
            // by PathHelper.
            if (vm.ActiveItem.IsDir)
            {
                nameBuffer = vm.ActiveItem.Name;
                extNameBuffer = "";
            }
            else
            {
                PathHelper.GetFileNameWithoutExtension(vm.ActiveItem.Name, ref nameBuffer, ref extNameBuffer);
            }
          
            nameTxt.Text = nameBuffer;
            // ExtName must be set before Focus so the GotFocus handler captures the full name in
            // _oriName.
            ExtName = extNameBuffer;
            nameTxt.CaretIndex = nameTxt.Text.Length;
            nameTxt.Focus();
            // Placing the caret and then selecting all lets typing replace the whole base name.
            nameTxt.SelectAll();
        }

        private void editPermissionClick(object sender, RoutedEventArgs e)
        {
            System.Console.WriteLine("editPermissionClick");
            Button but = (Button)sender;
            // A sender that is not a Button fails the cast, so this test guards only against a
            // null sender.
            if (but == null)
            {
                return;
            }

            if (but.DataContext == null)
            {
                return;
            }

            // The button's DataContext is the permission row it belongs to; the dialog gets that
            // row and the last segment of its folder path as the display name.
            folderPermissionItem data = (folderPermissionItem)but.DataContext;
            new permissonEditorDialog()
            {
                Owner = App.Current.MainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                PermissionItem = data,
                FolderName = ZlpPathHelper.GetFileNameFromFilePath(data.FolderPath)
            }.ShowDialog();

            if (DataContext == null)
            {
                return;
            }
            ((detailPanelPageViewModel)DataContext).updatePermission();
        }


        

        /// <summary>
        /// The Favourites page's panel unfavourites through that page's command; items of the
        /// shared view toggle through their own command, as in the files page.
        /// </summary>
        private void favoriteBtn_Click(object sender, RoutedEventArgs e)
        {
            filesPageViewModel files = shareData.Instance.filesVM;
            detailPanelPageViewModel vm = (detailPanelPageViewModel)this.DataContext;
            object item = vm.ActiveItem;
            // The panel's page type is checked first; otherwise the files view model's ContentMode
            // chooses between the shared and the normal favourite command.
            if (vm.MainPageType == detailPanelPageViewModel.PRIMARY_TYPE.FAVORITE)
                ((favoritePageViewModel)Helpers.vmMediator.Instance.FavoriteVM).cmdFavoriteOp.Execute(item);
            else if (files.ContentMode == filesPageViewModel.contentMode.SHARE)
                files.cmdSharedItemsFavoriteOp.Execute(item);
            else
                files.cmdFavoriteOp.Execute(item);
        }

        /// <summary>
        /// Opens the revisions of the file shown; OK makes a chosen one current.
        /// </summary>
        private void revision_Click(object sender, RoutedEventArgs e)
        {
            detailPanelPageViewModel vm = (detailPanelPageViewModel)this.DataContext;
            // Directories have no revisions here, so the click returns without feedback.
            if (vm.ActiveItem == null || vm.ActiveItem.IsDir)
                return;
            revisionEditorDialog dlg = new revisionEditorDialog();
            dlg.Owner = App.Current.MainWindow;
            dlg.ActiveItem = vm.ActiveItem;
            dlg.ShowDialog();
        }

        /// <summary>
        /// Unticked, ends the public link of the item shown; ticked, opens the public link
        /// settings, which make the link, copy it and reload the link list.
        /// </summary>
        private void linkSharingBtn_Click(object sender, RoutedEventArgs e)
        {
            detailPanelPageViewModel vm = (detailPanelPageViewModel)this.DataContext;
            if (vm.ActiveItem == null)
                return;
            // The current HasPublicLink value decides the action: with a link present the click
            // only stops sharing.
            if (vm.HasPublicLink)
            {
                vm.stopPublicSharing();
                return;
            }
            publicShareSettingDialog dlg = new publicShareSettingDialog();
            dlg.Owner = App.Current.MainWindow;
            dlg.serverUid = vm.ActiveItem.ServerUid;
            // The type is Folder for files too; isDir carries the distinction.
            dlg.type = publicShareSettingDialog.ItemType.Folder;
            dlg.objectPath = vm.ActiveItem.FullPath;
            dlg.isDir = vm.ActiveItem.IsDir;
            dlg.FolderName = vm.ActiveItem.Name;
            // Assigned after type: the maximum follows the number of unlimited links of that kind.
            dlg.ShareDaysMaximum = 0;
            // Modal, so the checkbox is resynchronised only after the dialog closes.
            dlg.ShowDialog();
            // SetCurrentValue keeps the box bound to HasPublicLink.
            linkSharingBtn.SetCurrentValue(CheckBox.IsCheckedProperty, vm.HasPublicLink);
        }

        /// <summary>
        /// Same refusals and confirmations as editBtn_Click, but without the active-server and
        /// mirror checks.
        /// </summary>
        private void Vm_activateNameEditEventHandler()
        {
            detailPanelPageViewModel vm = (detailPanelPageViewModel)this.DataContext;
            if (vm == null)
            {
                return;
            }
            if (vm.ActiveItem == null)
            {
                return;
            }

            if (vm.ActiveItem.Name == Properties.Resources.files_apolloSyncFolder || vm.ActiveItem.Name == "Camera_Upload" || vm.ActiveItem.Name == Properties.Resources.more_camerarolls)
            {
                return;
            }

            if (vm.ActiveItem.IsShared)
            {
                messageDialog md = new messageDialog(Properties.Resources.com_rename, Properties.Resources.files_renamesharedfolder);
                md.Owner = App.Current.MainWindow;
                md.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                md.ShowDialog();
                if (md.DialogResult == false)
                    return;
            }

            if (vm.ActiveItem.FolderPath.EndsWith("Dropbox") || vm.ActiveItem.FolderPath.EndsWith("Google Drive"))
            {
                messageDialog md2 = new messageDialog(Properties.Resources.com_rename, Properties.Resources.more_renamefolder_cancelsync);
                md2.Owner = App.Current.MainWindow;
                md2.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                md2.ShowDialog();
                if (md2.DialogResult == false)
                    return;
            }

            Editing = true;

            string nameBuffer = "", extNameBuffer = "";
            // This overload receives IsDir, so the directory case is left to PathHelper rather
            // than handled here.
            PathHelper.GetFileNameWithoutExtension(vm.ActiveItem.Name, ref nameBuffer, ref extNameBuffer, vm.ActiveItem.IsDir);
            ExtName = extNameBuffer;
            nameTxt.Text = nameBuffer;
            nameTxt.CaretIndex = nameTxt.Text.Length;
            nameTxt.Focus();
            nameTxt.SelectAll();
        }

        /// <summary>
        /// Returns false if testName contains any character from Path.GetInvalidFileNameChars; an
        /// empty string is valid.
        /// </summary>
        private bool IsValidFilename(string testName)
        {
            // The invalid characters are escaped into one character class, so any single match
            // fails the name; the regex is rebuilt on every call.
            Regex containsABadCharacter = new Regex("[" + Regex.Escape(new string(System.IO.Path.GetInvalidFileNameChars())) + "]");
            if (containsABadCharacter.IsMatch(testName))
            { return false; };

            return true;
        }

        /// <summary>
        /// Casts DataContext directly, so the page's DataContext must already be a
        /// detailPanelPageViewModel when a constructor calls this.
        /// </summary>
        public void setPrimayType(detailPanelPageViewModel.PRIMARY_TYPE type)
        {
            ((detailPanelPageViewModel)DataContext).setMainPageType(type);
        }

        private void nameTxt_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                Keyboard.ClearFocus();
                Editing = false;
                // Empty, blank or invalid text makes the whole original name the text and clears
                // ExtName, so the appended extension is empty and no rename is requested.
                if ("" == nameTxt.Text || nameTxt.Text.Trim() == "" || !IsValidFilename(nameTxt.Text.Trim()))
                {
                    ExtName = "";
                    nameTxt.Text = _oriName;
                }
                // Trailing spaces are dropped before the extension is appended; e.g. "draft " with
                // ExtName ".txt" commits "draft.txt".
                nameTxt.Text = nameTxt.Text.TrimEnd();
                nameTxt.Text = nameTxt.Text + ExtName;
                ExtName = "";

                // An unchanged name skips the view model, so pressing Return without edits sends
                // no request.
                if (nameTxt.Text != _oriName && DataContext != null)
                {
                    // A false result from changeItemName restores the original name in the box and
                    // ends editing.
                    if (!((detailPanelPageViewModel)DataContext).changeItemName(nameTxt.Text))
                    {
                        Keyboard.ClearFocus();
                        Editing = false;
                        nameTxt.Text = _oriName;
                        ExtName = "";
                    }
                }
            }
        }
    }
}
