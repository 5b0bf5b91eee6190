/*
 * Dialog for editing folder or album permissions. Items given to the window are passed on to the
 * permissionEditorDialogViewModel held in DataContext, and the member list is grouped by
 * ItemTypeStr. On OK, the dialog asks the view model to apply the changes before closing. An item
 * set while DataContext is null is kept only in this window and never reaches the view model.
 */
using SyvoTra.Model;
using SyvoTra.Model.baseModel;
using SyvoTra.Properties;
using SyvoTra.ViewModel.dialog;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using System.Windows.Controls;

namespace SyvoTra.View.dialog
{
    public partial class permissonEditorDialog : Window, INotifyPropertyChanged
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

        private string _folderName;
        private folderPermissionItem _pItem;
        private albumPermissionItem _apItem;

        public permissonEditorDialog()
        {
            InitializeComponent();
            // Starts with the localized folder name resource until a caller replaces it.
            this.FolderName = SyvoTra.Properties.Resources.files_foldername;

            // Takes the default collection view of memberList's ItemsSource and adds a grouping on
            // each entry's ItemTypeStr property, so list entries appear grouped by that value.
            CollectionView collectionView = (CollectionView)CollectionViewSource.GetDefaultView(this.memberList.ItemsSource);
            PropertyGroupDescription groupDescription = new PropertyGroupDescription("ItemTypeStr");
            collectionView.GroupDescriptions.Add(groupDescription);
        }


        public string FolderName
        {
            get
            {
                return this._folderName;
            }
            set
            {
                this._folderName = value;
                this.RaisePropertyChanged("FolderName");
                
            }
        }

        public folderPermissionItem PermissionItem
        {
            get
            {
                return this._pItem;
            }
            set
            {
                // Stores the value locally and forwards it only when a DataContext exists. The
                // cast requires that DataContext be a permissionEditorDialogViewModel.
                this._pItem = value;
                if (this.DataContext != null)
                {
                    ((permissionEditorDialogViewModel)this.DataContext).PermissionItem = value;
                }
            }
        }

        public albumPermissionItem AlbumPermissionItem
        {
            get
            {
                return this._apItem;
            }
            set
            {
                this._apItem = value;
                if (this.DataContext != null)
                {
                    ((permissionEditorDialogViewModel)this.DataContext).AlbumPermissionItem = value;
                }
            }
        }

        /// <summary>
        /// OK sends the permissions that were changed; Cancel sends nothing.
        /// </summary>
        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            ((permissionEditorDialogViewModel)this.DataContext).applyPermission();
            // applyPermission runs first, and only then does setting DialogResult close the
            // window.
            this.DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }
    }
}
