/*
 * Backs the member share detail page, which edits the shown item's name in place and opens dialogs
 * for revisions, public links and folder permissions. The view model can start name editing
 * through activateNameEditEventHandler, which takes the same path as the edit button. Editing
 * splits a file name into a base part in nameTxt and an extension in ExtName, while folders keep
 * the whole name; Return joins them and sends a changed name to changeItemName. When the page
 * becomes visible, activeViewModelChange refreshes the view model, and every permission dialog is
 * followed by updatePermission.
 */
using SyvoTra.Model;
using SyvoTra.View.dialog;
using SyvoTra.ViewModel.functionPage;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using System.IO;
using System.ComponentModel;

namespace SyvoTra.View.functionPage
{
    /// <summary>
    /// memberShareDetailPage.xaml 的交互逻辑
    /// </summary>
    public partial class memberShareDetailPage : System.Windows.Controls.Page, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private void RaisePropertyChanged(String propertyName)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        string _oriName;

        public memberShareDetailPage()
        {
            this.InitializeComponent();
            // Subscribes only when a view model is already set once InitializeComponent returns; a
            // DataContext assigned later is not hooked up here.
            if (this.DataContext != null)
            {
                var vm = (memberShareDetailPageViewModel)this.DataContext;
                vm.activateNameEditEventHandler += Vm_activateNameEditEventHandler;
            }
        }

        /// <summary>
        /// Extension hidden from nameTxt during editing; it is appended on Return and then cleared.
        /// </summary>
        public string ExtName = "";
        private bool _editing;
        public bool Editing
        {
            get { return _editing; }
            set
            {
                _editing = value;
                RaisePropertyChanged("Editing");
            }
        }

        private void pageRoot_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void nameTxt_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (!IsValidFilename(e.Text))
            {
                e.Handled = true;
                return;
            }

        }

        private void nameTxt_GotFocus(object sender, RoutedEventArgs e)
        {
            // Records only the box text, which for a file lacks the extension; the Return handler
            // makes up for that with a second comparison.
            _oriName = nameTxt.Text;
        }

        private void nameTxt_LostFocus(object sender, RoutedEventArgs e)
        {
            Editing = false;
        }

        private void editBtn_Click(object sender, RoutedEventArgs e)
        {

            var vm = (memberShareDetailPageViewModel)DataContext;

            if (vm == null)
                return;
            if (vm.ActiveItem == null)
                return;
            Editing = true;
            string p1 = "";
            string p2 = "";

            // Folders are never split, so a folder name containing a dot stays whole in the box
            // and ExtName stays empty.
            if (vm.ActiveItem.IsDir)
            {
                p1 = vm.ActiveItem.Name;
                p2 = "";
            }
            else
            {
                CommonClass.PathHelper.GetFileNameWithoutExtension(vm.ActiveItem.Name, ref p1, ref p2);
            }


            nameTxt.Text = p1;
            ExtName = p2;
            // Text and ExtName are set before Focus, and Focus raises GotFocus, which records
            // _oriName from the text shown.
            nameTxt.CaretIndex = nameTxt.Text.Length;
            nameTxt.Focus();
            nameTxt.SelectAll();
        }

        private void nameTxt_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Keyboard.ClearFocus();
                Editing = false;
                // Restores the text recorded at focus, which for a file is the base name without
                // its extension.
                nameTxt.Text = _oriName;
            }
        }

        private void pageRoot_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {

            Console.WriteLine(" memberShareDetailPage visible change {0}", (bool)e.NewValue);
            // NewValue is a boxed bool; the refresh runs only when the page becomes visible and a
            // view model is set.
            if ((bool)e.NewValue && DataContext!=null)
            {


                ((memberShareDetailPageViewModel)DataContext).activeViewModelChange();
            }
        }

        private void Vm_activateNameEditEventHandler()
        {
            // The view model's request reuses the button handler; sender and args are null and are
            // not read there.
            editBtn_Click(null, null);
        }

        /// <summary>
        /// Opens the revisions of the item shown (files only have them).
        /// </summary>
        private void revision_Click(object sender, RoutedEventArgs e)
        {
            var vm = (memberShareDetailPageViewModel)DataContext;
            if (vm.ActiveItem == null)
                return;
            var dlg = new revisionEditorDialog();
            dlg.Owner = Application.Current.MainWindow;
            dlg.ActiveItem = vm.ActiveItem;
            dlg.ShowDialog();
        }

        private void favoriteBtn_Click(object sender, RoutedEventArgs e)
        {
            ((memberShareDetailPageViewModel)DataContext).toggleFavorite();
        }

        /// <summary>
        /// Unticked, ends the public link of the item shown; ticked, opens the public link
        /// settings, where the dialog makes the link and reloads the link list.
        /// </summary>
        private void linkSharingBtn_Click(object sender, RoutedEventArgs e)
        {
            var vm = (memberShareDetailPageViewModel)DataContext;
            if (vm.ActiveItem == null)
                return;
            if (vm.HasPublicLink)
            {
                vm.stopPublicSharing();
                return;
            }
            // type is Folder for files as well; whether the item is a directory is passed
            // separately in isDir.
            var dlg = new publicShareSettingDialog();
            dlg.Owner = Application.Current.MainWindow;
            dlg.serverUid = vm.ActiveItem.ServerUid;
            dlg.type = publicShareSettingDialog.ItemType.Folder;
            dlg.objectPath = vm.ActiveItem.FullPath;
            dlg.isDir = vm.ActiveItem.IsDir;
            dlg.FolderName = vm.ActiveItem.Name;
            // Assigned after type: the maximum follows the number of unlimited links of that kind.
            dlg.ShareDaysMaximum = 0;
            dlg.ShowDialog();
            // SetCurrentValue keeps the box bound to HasPublicLink.
            linkSharingBtn.SetCurrentValue(CheckBox.IsCheckedProperty, vm.HasPublicLink);
        }

        private void advanceSettingBtn_Click(object sender, RoutedEventArgs e)
        {
            var vm = (memberShareDetailPageViewModel)DataContext;
            if (vm.ActiveItem == null)
                return;
            // Advanced settings edit a permission item built from the active item's server and
            // path rather than a row of the member list.
            editPermission(folderPermissionItem.getModifyItem(vm.ActiveItem.ServerUid, vm.ActiveItem.FullPath));
        }

        /// <summary>
        /// The edit button at the end of the member list.
        /// </summary>
        private void editPermissionClick(object sender, RoutedEventArgs e)
        {
            // Both casts are explicit, so sender must be a Button whose DataContext is a
            // folderPermissionItem.
            editPermission((folderPermissionItem)((Button)sender).DataContext);
        }

        /// <summary>
        /// The permission editor applies the changes when it closes with OK; the shares are
        /// loaded again either way.
        /// </summary>
        private void editPermission(folderPermissionItem item)
        {
            // FolderName comes from the active item's name, not from the permission item.
            new permissonEditorDialog()
            {
                Owner = Application.Current.MainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                PermissionItem = item,
                FolderName = ((memberShareDetailPageViewModel)DataContext).ActiveItem.Name
            }.ShowDialog();
            ((memberShareDetailPageViewModel)DataContext).updatePermission();
        }

        private bool IsValidFilename(string testName)
        {
            System.Text.RegularExpressions.Regex containsABadCharacter =
                new System.Text.RegularExpressions.Regex("[" + System.Text.RegularExpressions.Regex.Escape(new string(System.IO.Path.GetInvalidFileNameChars())) + "]");

            if (containsABadCharacter.IsMatch(testName))
                return false;

            return true;
        }

        private void nameTxt_Down(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                Keyboard.ClearFocus();
                Editing = false;



                // For a file, invalid input restores the base name with no extension; if "a.txt"
                // was split into "a" and ".txt", the text becomes "a", which equals _oriName, so
                // nothing is sent.
                if ("" == nameTxt.Text || nameTxt.Text.Trim() == "" || !IsValidFilename(nameTxt.Text.Trim()))
                {
                    ExtName = "";
                    nameTxt.Text = _oriName;
                }


                //trim right
                nameTxt.Text = nameTxt.Text.TrimEnd();
                // Trailing spaces are removed before the extension returns, so "new  " with ".txt"
                // becomes "new.txt".
                nameTxt.Text = nameTxt.Text + ExtName;
                ExtName = "";

                // Only a changed name is sent to the view model. _oriName lacks the extension, so
                // an unchanged file name is also checked against the whole name.
                if (nameTxt.Text != _oriName && this.DataContext != null
                    && nameTxt.Text != ((memberShareDetailPageViewModel)DataContext).ActiveItem.Name)
                    ((memberShareDetailPageViewModel)DataContext).changeItemName(nameTxt.Text);
            }
        }
    }
}
