/*
 * Backs the media viewer's detail panel, where the shown item's name is edited in place and folder
 * permissions are opened. The edit button checks the active server and item, then splits the name
 * into a base part shown in nameTxt and an extension kept in ExtName, and focuses the box so
 * GotFocus records the whole original name. Return joins the base and extension back together and
 * passes a changed name to the view model's changeItemName. Escape puts the recorded name back.
 * Editing tells bindings whether the box is in edit mode.
 */
using SyvoTra.Model;
using SyvoTra.Module.Dialog;
using SyvoTra.ViewModel.functionPage;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using System.IO;

namespace SyvoTra.View.functionPage
{
    /// <summary>
    /// mediaViewerDetailPanelPage.xaml 的交互逻辑
    /// </summary>
    public partial class mediaViewerDetailPanelPage : System.Windows.Controls.Page,INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private void RaisePropertyChanged(String propertyName)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Extension split off the name while editing; it is not shown in nameTxt, is appended back
        /// on Return and is then cleared.
        /// </summary>
        public string ExtName = "";

        /// <summary>
        /// Whole name, extension included, recorded when nameTxt gains focus; it restores the box
        /// and decides whether the name changed.
        /// </summary>
        string _oriName;
        Module.Dialog.Dialog dialog;
        public mediaViewerDetailPanelPage()
        {
            this.InitializeComponent();
            dialog = new Module.Dialog.Dialog();
            
        }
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

            // initUIBindingData runs only when a view model is already attached at load time.
            if (this.DataContext == null)
                return;
            ((meidaViewerDetailPanelPageViewModel)DataContext).initUIBindingData();
        }

        private void nameTxt_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Typed text containing any character IsValidFilename rejects never reaches the box.
            if (!IsValidFilename(e.Text))
            {
                e.Handled = true;
                return;
            }

        }

        private void nameTxt_GotFocus(object sender, RoutedEventArgs e)
        {
            // ExtName must already hold the extension here: editBtn_Click sets it before calling
            // Focus, so if the split gave "a" and ".jpg" this records "a.jpg".
            _oriName = nameTxt.Text + ExtName;
        }

        private void nameTxt_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Keyboard.ClearFocus();
                Editing = false;
                nameTxt.Text = _oriName;
            }
        }


        private void nameTxt_LostFocus(object sender, RoutedEventArgs e)
        {
            Editing = false;
        }

        //修改文件名
        private void editBtn_Click(object sender, RoutedEventArgs e)
        {
            var tempServer = serverInfoManager.instance.ActiveServer;
            if(tempServer ==null)
            {
                return;
            }

            // Only the copy's mirrorReplicating flag is read; while it is set, renaming is refused
            // with a warning.
            CommonClass.FCInfo info = tempServer.shallowCopy();
            //鏡像中
            if (info.mirrorReplicating)
            {
                string strMirror = SyvoTra.Properties.Resources.files_fileop_mirror;
                dialog.Msg(SyvoTra.Properties.Resources.com_warning, strMirror, false, null);
                return;
            }

            var vm = (meidaViewerDetailPanelPageViewModel)DataContext;

            if (vm == null)
                return;
            if (vm.ActiveItem == null)
                return;
            if(this.DataContext==null)
            {
                return;
            }
            // These two folder names are never renamed from here; the click does nothing.
            if (vm.ActiveItem.Name == "Apollo Sync Folder"||vm.ActiveItem.Name =="Camera_Upload")
            {
                return;
            }

            if (vm.ActiveItem.IsShared)
            {
                var dialog = new SyvoTra.View.dialog.messageDialog(SyvoTra.Properties.Resources.com_rename, SyvoTra.Properties.Resources.files_renamesharedfolder)
                {
                    Owner = Application.Current.MainWindow,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                
                dialog.ShowDialog();

                // DialogResult is a nullable bool, so only an explicit false cancels; a null
                // result goes on to editing.
                if (dialog.DialogResult == false)
                    return;
            }

            // Text and ExtName are set before Focus so that GotFocus records the full name, and
            // SelectAll runs last so the whole base name ends up selected.
            Editing = true;
            string p1 = "", p2 = "";            
            CommonClass.PathHelper.GetFileNameWithoutExtension(vm.ActiveItem.Name,ref p1,ref p2,false);
            nameTxt.Text = p1;
            ExtName = p2;
            nameTxt.CaretIndex = nameTxt.Text.Length;
            nameTxt.Focus();
            nameTxt.SelectAll();
        }

        private void editPermissionClick(object sender, RoutedEventArgs e)
        {
            Console.WriteLine("editPermissionClick");
            // The explicit cast throws if sender is not a Button; the null check only covers a
            // null sender.
            Button senderBtn = (Button)sender;
            if (senderBtn == null)
                return;
            if (senderBtn.DataContext == null)
                return;
            var tempData = (folderPermissionItem)(senderBtn.DataContext);
            // FolderName is the last segment of the permission item's FolderPath.
            var neDialog = new View.dialog.permissonEditorDialog()
            {
                Owner = Application.Current.MainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                PermissionItem = tempData,
                FolderName = ZetaLongPaths.ZlpPathHelper.GetFileNameFromFilePath(tempData.FolderPath)
            };
            neDialog.ShowDialog();
            // The view model reloads permissions after the dialog closes, whatever its result.
            if(DataContext ==null)
            {
                return;
            }
            ((meidaViewerDetailPanelPageViewModel)DataContext).updatePermission();
        }

        private bool IsValidFilename(string testName)
        {
            // Builds, on each call, a character class of every character
            // Path.GetInvalidFileNameChars returns, escaped for regex; any match means invalid,
            // and an empty string counts as valid.
            System.Text.RegularExpressions.Regex containsABadCharacter =
                new System.Text.RegularExpressions.Regex("[" + System.Text.RegularExpressions.Regex.Escape(new string(System.IO.Path.GetInvalidFileNameChars())) + "]");

            if (containsABadCharacter.IsMatch(testName))
                return false;

            return true;
        }

        private void nameTxt_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                
                Keyboard.ClearFocus();
                Editing = false;
                
                // Empty, whitespace-only or invalid text brings back the recorded full name and
                // drops ExtName, so the joined result equals _oriName and no rename is sent.
                if (""==nameTxt.Text  ||  nameTxt.Text.Trim()=="" || !IsValidFilename(nameTxt.Text.Trim()))
                {                    
                    ExtName = "";
                    nameTxt.Text = _oriName;
                }
                    
                

                //trim right
                nameTxt.Text = nameTxt.Text.TrimEnd();
                // Trailing spaces are removed before the extension is joined back, so base "b  "
                // with ".jpg" becomes "b.jpg".
                nameTxt.Text = nameTxt.Text + ExtName;
                ExtName = "";

                // A false result from changeItemName restores the original name; on success the
                // memories photo page's view model is flagged as changed.
                if (nameTxt.Text != _oriName && this.DataContext != null)
                    if(!((meidaViewerDetailPanelPageViewModel)DataContext).changeItemName(nameTxt.Text))
                    {
                        Keyboard.ClearFocus();
                        Editing = false;
                        nameTxt.Text = _oriName;
                        ExtName = "";
                    }
                    else
                    {
                        // The photo timeline reads its list again when the viewer goes back to it.
                        ((SyvoTra.ViewModel.memoryPhotoPageViewModel)pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.MEMORIESPHOTO).DataContext).isViewerChanged = true;
                    }
                    
            }
            
        }
    }
}
