/*
 * Lets the user pick a destination folder on the device for a copy, move, download or save.
 * Browsing is handled by the view model taken from DataContext. The dialog subscribes to its busy,
 * path-changed and invalid-path events, and those handlers enable or disable OK, the new-folder
 * button and the path list. Each constructor sets the title text and OK label from the action
 * string and from how many items exceptList holds. Callers read the chosen folder through
 * resultPath.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using SyvoTra.Model;
using SyvoTra.ViewModel;
using SyvoTra.Model.baseModel;
using SyvoTra.ViewModel.dialog;
using ZetaLongPaths;
using System.Security.Cryptography.X509Certificates;
using SyvoTra.Properties;

namespace SyvoTra.View.dialog
{
    public partial class apolloPathSelectorDialog : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Single source folder, used to disable OK when the user browses to that same folder; the
        /// value "USB" switches the dialog into USB mode instead.
        /// </summary>
        private string _sourcePath;

        /// <summary>
        /// Source folders given to the second constructor; when _sourcePath is null, the
        /// path-changed handler compares against these instead.
        /// </summary>
        private List<string> _srcPathList;
        private string _deviceRootPath;
        private string _title;

        /// <summary>
        /// Taken from DataContext in the constructors; it stays null if DataContext is null.
        /// </summary>
        private apolloPathSelectorDialogViewModel vm;
        private bool _isUSB;

        #region Event
        public event PropertyChangedEventHandler PropertyChanged;
        private void RaisePropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
        /// <summary>
        /// Set in the first constructor, passed to the view model, and checked by
        /// NewFolderButton_Click to block folder creation.
        /// </summary>
        public bool IsUSB {
			get { return _isUSB; }
			set {
				_isUSB = value;
				RaisePropertyChanged ("IsUSB");
			}
		}

		/// <summary>
		/// The fields are set before InitializeComponent, but DataContext is read only after it,
		/// once the markup has loaded. showReadOnly and showShared are passed to the view model's
		/// options.
		/// </summary>
		public apolloPathSelectorDialog(string sourcePath, string rootPath, List<string> exceptList, string title, bool showReadOnly = true, bool showShared = true)
        {
            _title = title;
            _sourcePath = sourcePath;
            if (sourcePath == "USB") {
				IsUSB = true;
			}
            _deviceRootPath = rootPath;
            InitializeComponent();

            if (this.DataContext != null)
            {   //new settings 정보 넘겨주기.
                vm = (apolloPathSelectorDialogViewModel)this.DataContext;
                // The handlers are attached before vm.init, so any event that init raises reaches
                // this dialog.
                vm.busyChangeEventHandler += new apolloPathSelectorDialogViewModel.BusyStatusChangeHandler(onDataContextBusyChanged);
                vm.pathChangedEventHandler += new apolloPathSelectorDialogViewModel.ApolloPathChangedHandler(onPathChangedEventHandler);
                vm.invalidPathEventhandler += new apolloPathSelectorDialogViewModel.InvalidPathProcessingHandler(onInvalidPathEventhandler);
                // These options are set before init, so the first listing already honours them.
                vm.isUSB = IsUSB;
                vm.ShowShareItem = showShared;
                vm.ShowReadOnlySharedItem = showReadOnly;
                vm.init(rootPath, exceptList);
            }
            if (exceptList != null)
            {
                // One item shows its file name. Any other count, including 0, shows the count. In
                // the multi-item case "Download" keeps the USB wording and every other title
                // except "Copy" gets the move wording.
                if (exceptList.Count == 1)
                {
                    // For a single item, "Copy" and any title not listed below both get the copy
                    // wording.
                    if (title == "Copy")
                    {
                        txtTitle1.Text =Properties.Resources.files_copy1item;
                        okBtn.Content = Properties.Resources.files_copyhere;
                    }
                    else if(title == "Move")
                    {
                        txtTitle1.Text = Properties.Resources.files_move1item;
                        okBtn.Content = Properties.Resources.files_movehere;
                    }
                    else if (title == "Download")
                    {
                        // Download uses the same resource string for both the title and the
                        // button.
                        txtTitle1.Text = Properties.Resources.files_downloadtousb;
                        okBtn.Content = Properties.Resources.files_downloadtousb;
                    }
                    else
                    {
                        txtTitle1.Text = Properties.Resources.files_copy1item;
                        okBtn.Content = Properties.Resources.files_copyhere;
                    }
                    // Shows only the file name part of the single item's path.
                    txtSourceFile.Text = ZlpPathHelper.GetFileNameFromFilePath(exceptList[0]);
                    sp_sourcefile.Visibility = Visibility.Visible;
                }
                else
                {
                    if (title == "Copy")
                    {
                        txtTitle1.Text = string.Format(Properties.Resources.files_copyitems, exceptList.Count);
                        okBtn.Content = Properties.Resources.files_copyhere;
                    }
                    else if (title == "Download")
                    {
                        txtTitle1.Text = Properties.Resources.files_downloadtousb;
                        okBtn.Content = Properties.Resources.files_downloadtousb;
                    }
                    else
                    {
                        txtTitle1.Text = string.Format(Properties.Resources.files_moveitems, exceptList.Count);
                        okBtn.Content = Properties.Resources.files_movehere;
                    }
                    sp_sourcefile.Visibility = Visibility.Hidden;
                }
            }
            else
            {
                // With no item list, only "Save" changes the labels; any other title keeps the
                // text from the markup.
                if(title=="Save")
                {
                    txtTitle1.Text = Properties.Resources.com_save;
                    okBtn.Content = Properties.Resources.com_save;
                }
                sp_sourcefile.Visibility = Visibility.Hidden;
            }
            AddHotKeys();
        }

        /// <summary>
        /// Does not set IsUSB or ShowShareItem, so those keep their view model defaults. Any action
        /// other than "Copy" gets the move wording, and there is no Download or Save case.
        /// </summary>
        public apolloPathSelectorDialog(List<string> sourcePathList , string rootPath , List<string> exceptList, string action, bool showReadOnly = true)
        {
            _title = action;
            _srcPathList = sourcePathList;
            _deviceRootPath = rootPath;
            InitializeComponent();

            if (this.DataContext != null)
            {   //new settings 정보 넘겨주기.
                vm = (apolloPathSelectorDialogViewModel)this.DataContext;
                vm.busyChangeEventHandler += new apolloPathSelectorDialogViewModel.BusyStatusChangeHandler(onDataContextBusyChanged);
                vm.pathChangedEventHandler += new apolloPathSelectorDialogViewModel.ApolloPathChangedHandler(onPathChangedEventHandler);
                vm.invalidPathEventhandler += new apolloPathSelectorDialogViewModel.InvalidPathProcessingHandler(onInvalidPathEventhandler);
                vm.ShowReadOnlySharedItem = showReadOnly;
                vm.init(rootPath, exceptList);
            }
            if (exceptList != null)
            {
                if (exceptList.Count == 1)
                {
                    if (action == "Copy")
                    {
                        txtTitle1.Text = Properties.Resources.files_copy1item;
                        okBtn.Content = Properties.Resources.files_copyhere;
                    }
                    else
                    {
                        txtTitle1.Text = Properties.Resources.files_move1item;
                        okBtn.Content = Properties.Resources.files_movehere;
                    }
                    txtSourceFile.Text = ZlpPathHelper.GetFileNameFromFilePath(exceptList[0]);
                    sp_sourcefile.Visibility = Visibility.Visible;
                }
                else
                {
                    if (action == "Copy")
                    {
                        txtTitle1.Text = string.Format(Properties.Resources.files_copyitems, exceptList.Count);
                        okBtn.Content = Properties.Resources.files_copyhere;
                    }
                    else
                    {
                        txtTitle1.Text = string.Format(Properties.Resources.files_moveitems, exceptList.Count);
                        okBtn.Content = Properties.Resources.files_movehere;
                    }
                    sp_sourcefile.Visibility = Visibility.Hidden;
                }
            }
            else
            {
                sp_sourcefile.Visibility = Visibility.Hidden;
            }

            AddHotKeys();
        }


        /// <summary>
        /// Null when there is no DataContext; otherwise it is the folder of the view model's
        /// current path item at the time it is read.
        /// </summary>
        public string resultPath
        {
            get
            {
                if (this.DataContext == null)
                {
                    return null;
                }
                else
                {
                    return vm.CurPathItem.FolderPath;
                }
            }
        }

        private bool _showBusy;

        public bool ShowBusy
        {
            get { return _showBusy; }
            set
            {
                _showBusy = value;
                RaisePropertyChanged("ShowBusy");
            }
        }


        private void AddHotKeys()
        {
            try
            {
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

        #region Signature
        /// <summary>
        /// While busy, the busy indicator is shown, OK is disabled and clicks on the path list are
        /// ignored. When busy ends, OK is set back to enabled.
        /// </summary>
        private void onDataContextBusyChanged(bool isBusy)
        {
            ShowBusy = isBusy;
            enableControls(!isBusy);
        }


        private void onPathChangedEventHandler(string path)
        {
            // With no active server the handler returns and the buttons keep their current state.
            if (serverInfoManager.instance.ActiveServer == null) return;
            string rootfolder = serverInfoManager.instance.ActiveServer.getRootFolder();
            string gg_path = string.Format("{0}/{1}", rootfolder, "Google Drive");
            string drb_path = string.Format("{0}/{1}", rootfolder, "Dropbox");

            if (_sourcePath != null)
            {
                // The marker substring is removed from the source path before the exact comparison
                // with the new path.
                if (_sourcePath.Replace("<*S\\H/A?R|E>", "") == path)
                {   //같은폴더는 제외.
                    this.okBtn.IsEnabled = false;
                    this.newFolderBtn.IsEnabled = true;
                }
                else
                {
                    this.newFolderBtn.IsEnabled = true;
                    // IndexOf matches anywhere in the path, so any folder at or below the Google
                    // Drive or Dropbox folders takes this branch.
                    if (path.IndexOf(gg_path) >= 0 || path.IndexOf(drb_path) >= 0)
                    {   //google, dropbox만 최상위에서 폴더 생성.
                        // Three parts means the path is the service folder itself. For example,
                        // with a root folder "/r", "/r/Google Drive" splits into "", "r" and
                        // "Google Drive", so OK is off; "/r/Google Drive/a" splits into four
                        // parts, so OK is on.
                        if (path.Split('/').Length == 3)
                            this.okBtn.IsEnabled = false;
                        else
                            this.okBtn.IsEnabled = true;
                    } 
                    else
                    {
                        this.okBtn.IsEnabled = true;
                    }
                }
            }
            else if (_srcPathList != null)
            {
                // An exact match against any listed source folder; no marker is removed here.
                if (_srcPathList.Contains(path))
                {   //같은폴더는 제외.
                    this.okBtn.IsEnabled = false;
                    this.newFolderBtn.IsEnabled = true;
                }
                else
                {
                    this.newFolderBtn.IsEnabled = true;
                    if (path.IndexOf(gg_path) >= 0 || path.IndexOf(drb_path) >= 0)
                    {   //google, dropbox만 최상위에서 폴더 생성.
                        if (path.Split('/').Length == 3)
                            this.okBtn.IsEnabled = false;
                        else
                            this.okBtn.IsEnabled = true;
                    }
                    else
                    {
                        this.okBtn.IsEnabled = true;
                    }
                }
            }
        }

        /// <summary>
        /// Disables both OK and new-folder, so nothing can be confirmed or created until a later
        /// path change turns them back on.
        /// </summary>
        private void onInvalidPathEventhandler()
        {
            this.okBtn.IsEnabled = false;
            this.newFolderBtn.IsEnabled = false;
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
        /// Sizes the dialog from its owner, for example an 800 by 1000 owner gives 600 high by 600
        /// wide. It does nothing without an Owner, so the Owner must be set first.
        /// </summary>
        public void setSize()
        {
            if (Owner == null) return;
            double Height = Owner.ActualHeight;
            this.Height = Height * 0.75;
            double Width = Owner.ActualWidth;
            this.Width = Width * 0.6;
        }

        private void enableControls(bool bEnable)
        {
            this.okBtn.IsEnabled = bEnable;
            // Turning off hit testing makes the list ignore clicks without changing how it looks.
            this.pathList.IsHitTestVisible = bEnable;
        }

		private void path_Click (object sender, RoutedEventArgs e)
		{
            // Each path button carries its folder path in Tag; the view model then navigates
            // there, which raises the path-changed event.
            string path = (string)((Button)sender).Tag;
            vm.changevFolder(path);
		}

        private void NewFolderButton_Click(object sender, RoutedEventArgs e)
        {
			// In USB mode the click is ignored and no folder is created.
			if (IsUSB) return;
            vm.CreateNewFolder();
        }

		#endregion
	}
}
