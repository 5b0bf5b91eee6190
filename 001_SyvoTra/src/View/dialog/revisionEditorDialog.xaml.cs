/*
 * Lets the user pick one revision of a file from a list and, on OK, asks the view model to restore
 * it. Each row is a radio button whose DataContext is a revisionItem. Checking one stores its rev
 * in Revision, and OKButton_Click passes that to restoreRevision on the
 * revisionEditorDialogViewModel that must be the DataContext. ActiveItem is mirrored into that
 * view model.
 */
using SyvoTra.Model.baseModel;
using SyvoTra.ViewModel.dialog;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace SyvoTra.View.dialog
{
    /// <summary>
    /// revisionEditorDialog.xaml에 대한 상호 작용 논리입니다.
    /// </summary>
    public partial class revisionEditorDialog : Window, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private void RaisePropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private FileItem _activeItem;

        public revisionEditorDialog()
        {
            this.InitializeComponent();
        }

        public FileItem ActiveItem
        {
            get
            {
                return _activeItem;
            }
            set
            {
                _activeItem = value;

                // The item is forwarded only if the DataContext is already set, so the view model
                // must be assigned before ActiveItem or it never receives the item.
                if (this.DataContext != null)
                {
                    ((revisionEditorDialogViewModel)this.DataContext).ActiveItem = value;
                }

                RaisePropertyChanged("ActiveItem");
            }
        }

        public String StartRevision { get; set; }
        public String Revision { get; set; }

        /// <summary>
        /// A revision chosen in the list becomes the file's current one.
        /// </summary>
        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // With no row chosen, the dialog still closes with true, but nothing is restored.
            if (!String.IsNullOrEmpty(this.Revision))
            {
                ((revisionEditorDialogViewModel)this.DataContext).restoreRevision(this.Revision);
            }
            base.DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            base.DialogResult = false;
        }

        private void revisionDl_Click(object sender, RoutedEventArgs e)
        {
        }

        private void RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            if (sender == null)
                return;

            // Only radio buttons whose row data is a revisionItem update Revision; other senders
            // are ignored.
            if (sender is RadioButton)
            {
                RadioButton button = ((RadioButton)sender);
                if (button.DataContext is revisionItem)
                {
                    var data = (revisionItem)button.DataContext;
                    this.Revision = data.rev;
                }
            }
        }
    }
}
