/*
 * Lets the user pick one or more folders from a path list whose contents come from the view model
 * that the XAML sets as DataContext. The view model drives the window through three events: busy
 * changes lock the list and the OK button, path changes compare the shown path with the source
 * path to decide whether OK may be used, and an invalid path turns OK off. Double clicks go the
 * other way, to the view model, which acts on the clicked item. After the dialog closes with true,
 * callers read the chosen folders from selectedPath.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.ComponentModel;
using System.Windows.Forms;
using SyvoTra.ViewModel.dialog;
using System.Windows.Media.Animation;

namespace SyvoTra.View.dialog
{
    /// <summary>
    /// usbPathSelectorDialog.xaml 的互動邏輯
    /// </summary>
    public partial class usbPathSelectorDialog : Window, INotifyPropertyChanged
    {
        // src fold path string
        private String _sourcePath;
        private List<string> _srcPathList;

        // device root path = [driver]:\
        private String _deviceRootPath;
        private String _title;

        public event PropertyChangedEventHandler PropertyChanged;
        private SyvoTra.ViewModel.dialog.usbPathSelectorDialogViewModel vm;
        private bool _showBusy;

        /// <summary>
        /// The fields are filled before InitializeComponent, so they are already set when XAML
        /// creates the view model. Handlers are attached before vm.init() so that events raised
        /// during init reach this window. vm stays null when the XAML gives no DataContext.
        /// </summary>
        public usbPathSelectorDialog(string sourcePath, string title)
        {
            _title = title;
            _sourcePath = sourcePath;
            InitializeComponent();

            if (this.DataContext != null)
            {
                vm = (SyvoTra.ViewModel.dialog.usbPathSelectorDialogViewModel)this.DataContext;
                vm.busyChangeEventHandler += onDataContextBusyChanged;
                vm.pathChangedEventHandler += onPathChangedEventHandler;
                vm.invalidPathEventhandler += onInvalidPathEventhandler;

                vm.init();
            }

        }

        /// <summary>
        /// Sizes the dialog to 75% of the owner's height and 60% of its width. For example, an
        /// owner 800 high and 1200 wide gives a dialog 600 high and 720 wide. Owner must be set
        /// before the call, or nothing changes.
        /// </summary>
        public void setSize()
        {
            if(this.Owner == null)
            {
                return;
            }

            // get parent window
            double parentHeight = this.Owner.ActualHeight;
            this.Height = parentHeight * 0.75;

            double parentWidth = this.Owner.ActualWidth;
            this.Width = parentWidth * 0.6;

        }

        /// <summary>
        /// Builds a new list on each read from the FolderPath of every selected usbPathItem,
        /// skipping items of other types. The list is empty when nothing is selected.
        /// </summary>
        public List<String> selectedPath
        {
            get
            {
                List<String> result = new List<String>();
                foreach (Object item in this.pathList.SelectedItems)
                {
                    if(item is ViewModel.dialog.usbPathItem)
                    {
                        ViewModel.dialog.usbPathItem _item = (ViewModel.dialog.usbPathItem)item;
                        result.Add(_item.FolderPath);
                    }
                }
                return result;
            }
        }

        private void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public Boolean ShowBusy
        {
            get
            {
                return this._showBusy;

            }
            set
            {
                this._showBusy = value;
                RaisePropertyChanged("ShowBusy");
            }

        }

        private void onDataContextBusyChanged(bool isBusy)
        {
            this.ShowBusy = isBusy;
            enableControls(!isBusy);
        }

        /// <summary>
        /// OK stays off while the shown path equals the source path, or is in the source path list.
        /// Otherwise it follows whether anything is selected. When neither source is set, the
        /// button is left as it was.
        /// </summary>
        private void onPathChangedEventHandler(string path)
        {
            if (this._sourcePath != null)
            {
                if (this._sourcePath == path)
                {
                    this.okBtn.IsEnabled = false;
                }
                else
                {
                    if (this.pathList.SelectedItems.Count > 0)
                    {
                        this.okBtn.IsEnabled = true;
                    }
                    else
                    {
                        this.okBtn.IsEnabled = false;
                    }
                }
            }
            else if (this._srcPathList != null)
            {
                if (this._srcPathList.Contains(path))
                {
                    this.okBtn.IsEnabled = false;
                }
                else
                {
                    if (this.pathList.SelectedItems.Count > 0)
                    {
                        this.okBtn.IsEnabled = true;
                    }
                    else
                    {
                        this.okBtn.IsEnabled = false;
                    }
                }
            }
        }


        private void onInvalidPathEventhandler()
        {
            this.okBtn.IsEnabled = false;
        }


        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        /// <summary>
        /// Enables OK for any selection without the path comparison made in
        /// onPathChangedEventHandler, so whichever of the two handlers runs last decides the
        /// button's state.
        /// </summary>
        private void pathList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.pathList.SelectedItems.Count > 0)
            {
                this.okBtn.IsEnabled = true;
            }
            else
            {
                this.okBtn.IsEnabled = false;
            }
        }

        private void ItemDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // OriginalSource is the element actually clicked, and its DataContext is what the view
            // model receives.
            vm.itemTriggerdImpl(((FrameworkElement)e.OriginalSource).DataContext);
        }

        /// <summary>
        /// While busy, OK is off and the list ignores mouse input. When busy ends, OK comes back
        /// only if something is still selected.
        /// </summary>
        private void enableControls(Boolean bEnable)
        {
            if (this.pathList.SelectedItems.Count > 0)
            {
                this.okBtn.IsEnabled = bEnable;
            }
            else
            {
                this.okBtn.IsEnabled = false;
            }
            this.pathList.IsHitTestVisible = bEnable;
        }
    }

    /// <summary>
    /// Shows an element only for counts above 1: null, 0 and 1 give Collapsed, while 2 gives
    /// Visible. The value must be a boxed int, or the cast throws.
    /// </summary>
    public class intToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
            {
                return Visibility.Collapsed;
            }

            if ((int)value > 1)
            {
                return Visibility.Visible;
            }

            return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return "xxx";
        }
    }
}
