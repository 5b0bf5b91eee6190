using SyvoTra.Helpers;
using SyvoTra.Model.baseModel;
using SyvoTra.View.dialog;
using SyvoTra.ViewModel;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace SyvoTra.View.functionPage
{
    /// <summary>
    /// The files page: the view of filesPageViewModel. It hands the list selection, the toolbar
    /// actions, drag and drop and Ctrl+C / Ctrl+V to the view model, and hosts the details panel.
    /// </summary>
    public partial class filesPage : Page
    {
        /// <summary>
        /// Data format of items dragged inside the lists (a List of FileItem).
        /// </summary>
        private const string INNER_FORMAT = "SyvoTraFileItems";

        filesPageViewModel vm;
        private bool ascending = true;
        private Point dragStart;
        private List<FileItem> dragItems;
        /// <summary>
        /// Set while a drag out of the lists may still land in Explorer: the drag-out marker then
        /// reports a drop, not a paste.
        /// </summary>
        private bool dragOutPending;
        private bool droppedInside;

        public filesPage()
        {
            InitializeComponent();
            vm = (filesPageViewModel)this.DataContext;
            vm.backToLastPageEventHandler += vm_backToLastPage;
            vm.refreshSelectedItemsHandler += vm_refreshSelectedItems;
            vm.fileContentReadyHandler += vm_fileContentReady;
            vm.getAscendingHandler += () => ascending;
            vm.closeDetailPanelHandler += vm_closeDetailPanel;
            vm.sourceChangeEventHandler += vm_sourceChange;
            FileMoniterHelper.Instance.filesDragOutEventHandler += fileMoniter_filesDragOut;
        }

        /// <summary>
        /// Called by the sidebar: back to the root folder of the active box, with no history. The
        /// share and member lists are fetched again too (the shared view names owners from them).
        /// </summary>
        public void reloadPage()
        {
            vm.resetDefaultStatus();
            vm.fetchServerData();
        }

        /// <summary>
        /// Opens basePath (a folder of the box, or a shared one of the member memberId) and selects
        /// the item fullPath once the folder is listed.
        /// </summary>
        public void openCommentPath(string fullPath, string basePath, string memberId)
        {
            vm.CommentFullPath = fullPath;
            vm.openPath(basePath, memberId);
        }

        public void openPage(string path)
        {
            vm.openPath(path);
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            App.IsFilesPageActive = true;
            vm.USBEvent(true);
            refreshToolbar();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            App.IsFilesPageActive = false;
            vm.USBEvent(false);
        }

        private ListView currentList
        {
            get { return vm.ContentMode == filesPageViewModel.contentMode.SHARE ? shareList : fileList; }
        }

        private List<FileItem> selectedItems()
        {
            return currentList.SelectedItems.Cast<FileItem>().ToList();
        }

        /// <summary>
        /// Most enable states of the view model are computed when read and not announced, so they
        /// are read again whenever the selection or the list changes.
        /// </summary>
        private void refreshToolbar()
        {
            vm.RaisePropertyChanged("noSelectVis");
            vm.RaisePropertyChanged("selectedEnable");
            vm.RaisePropertyChanged("renameEnable");
            vm.RaisePropertyChanged("commentEnable");
            vm.RaisePropertyChanged("favEnable");
            vm.RaisePropertyChanged("enableFileCount");
            vm.RaisePropertyChanged("visFileCount");
            vm.RaisePropertyChanged("enableAddFolderAlbum");
            vm.RaisePropertyChanged("visAddFolderAlbum");
            vm.RaisePropertyChanged("USBUploadEnable");
            vm.RaisePropertyChanged("IsCameraPath");
        }

        private void list_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ListView lv = (ListView)sender;
            if (lv != currentList)
                return;

            List<FileItem> items = lv.SelectedItems.Cast<FileItem>().ToList();
            vm.curSeletedItems = items;
            vm.rightSelectItem = lv.SelectedItem as FileItem;
            vm.selectCount = items.Count;
            if (lv == shareList)
                vm.activeSharedItemChanged(lv.SelectedItem);
            else
                vm.activeItemChanged(lv.SelectedItem);
            refreshToolbar();
        }

        private void listItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            FileItem fi = ((ListViewItem)sender).DataContext as FileItem;
            if (fi == null)
                return;
            if (vm.ContentMode == filesPageViewModel.contentMode.SHARE)
                vm.shareFileItemTriggered(fi);
            else
                vm.fileItemTriggered(fi);
        }

        #region toolbar
        private void newFolderBtn_Click(object sender, RoutedEventArgs e)
        {
            promptDialog dlg = new promptDialog(Properties.Resources.files_enterfoldername);
            dlg.Owner = Application.Current.MainWindow;
            dlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            if (dlg.ShowDialog() != true)
                return;
            string name = dlg.ResponseText.Trim();
            if (name != "")
                vm.createNewFolder(name);
        }

        private void downloadBtn_Click(object sender, RoutedEventArgs e)
        {
            vm.cmdDownloadOp.Execute(selectedItems());
        }

        private void downloadUSBBtn_Click(object sender, RoutedEventArgs e)
        {
            vm.cmdDownloadUSBOp.Execute(selectedItems());
        }

        private void moveBtn_Click(object sender, RoutedEventArgs e)
        {
            vm.cmdMoveOp.Execute(selectedItems());
        }

        private void copyBtn_Click(object sender, RoutedEventArgs e)
        {
            vm.cmdCopyOp.Execute(selectedItems());
        }

        private void deleteBtn_Click(object sender, RoutedEventArgs e)
        {
            vm.cmdDeleteOp.Execute(selectedItems());
        }

        /// <summary>
        /// Items of the shared view toggle through their own command.
        /// </summary>
        private void favoriteBtn_Click(object sender, RoutedEventArgs e)
        {
            if (vm.ContentMode == filesPageViewModel.contentMode.SHARE)
            {
                foreach (FileItem fi in selectedItems())
                    vm.cmdSharedItemsFavoriteOp.Execute(fi);
            }
            else
            {
                vm.setfav();
            }
        }

        /// <summary>
        /// The name is edited in the details panel, so it is shown first.
        /// </summary>
        private void renameBtn_Click(object sender, RoutedEventArgs e)
        {
            showDetailPanel(true);
            if (vm.ContentMode == filesPageViewModel.contentMode.SHARE)
                vm.activateSharedItemNameEditor();
            else
                vm.activateItemNameEditor();
        }

        private void fileCountBtn_Click(object sender, RoutedEventArgs e)
        {
            vm.listFileCount(selectedItems());
        }

        private void folderAlbumBtn_Click(object sender, RoutedEventArgs e)
        {
            vm.addFolderAlbum(selectedItems());
        }

        private void detailBtn_Click(object sender, RoutedEventArgs e)
        {
            showDetailPanel(detailBtn.IsChecked == true);
        }

        private void showDetailPanel(bool show)
        {
            detailBtn.IsChecked = show;
            if (show)
            {
                Page p = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.FILEDETAIL);
                if (detailFrame.Content != p)
                    detailFrame.Navigate(p);
                detailFrame.Visibility = Visibility.Visible;
            }
            else
            {
                detailFrame.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// A new sort order applies when a list is loaded, so the shown view is loaded again.
        /// </summary>
        private void sortItem_Click(object sender, RoutedEventArgs e)
        {
            sortItem item = ((FrameworkElement)sender).DataContext as sortItem;
            if (item == null)
                return;
            item.IsCurSortType = true;
            reloadSorted();
        }

        private void ascendingBtn_Click(object sender, RoutedEventArgs e)
        {
            ascending = ascendingBtn.IsChecked == true;
            reloadSorted();
        }

        private void reloadSorted()
        {
            if (vm.ContentMode != filesPageViewModel.contentMode.SEARCH && !string.IsNullOrEmpty(vm.CurrentPath))
                vm.browsePath(vm.CurrentPath, true, "");
        }
        #endregion

        #region view model events
        private void vm_backToLastPage()
        {
            if (this.NavigationService != null && this.NavigationService.CanGoBack)
                this.NavigationService.GoBack();
        }

        /// <summary>
        /// Asked before a drag-out download: the dragged items while a drag out is pending, none
        /// when the marker came from a paste (fileMoniter_filesDragOut handles that).
        /// </summary>
        private void vm_refreshSelectedItems()
        {
            vm.curSeletedItems = dragOutPending ? dragItems : null;
        }

        /// <summary>
        /// After a listing: selects the item a notification pointed at.
        /// </summary>
        private void vm_fileContentReady()
        {
            if (string.IsNullOrEmpty(vm.CommentFullPath))
                return;
            ListView lv = currentList;
            foreach (FileItem fi in lv.Items)
            {
                if (fi.FullPath == vm.CommentFullPath || fi.FolderPath + "/" + fi.Name == vm.CommentFullPath)
                {
                    lv.SelectedItem = fi;
                    lv.ScrollIntoView(fi);
                    break;
                }
            }
            vm.CommentFullPath = "";
        }

        private void vm_closeDetailPanel()
        {
            Dispatcher.BeginInvoke(new Action(() => { showDetailPanel(false); }));
        }

        private void vm_sourceChange()
        {
            Dispatcher.BeginInvoke(new Action(() => { refreshToolbar(); }));
        }
        #endregion

        #region drag and drop
        private void list_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            dragStart = e.GetPosition(null);
        }

        /// <summary>
        /// Dragging selected rows carries them (for a drop on a folder row) and an empty marker
        /// file: when Explorer takes the marker, FileMoniterHelper reports the folder and the
        /// view model downloads the dragged items there.
        /// </summary>
        private void list_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed)
                return;
            Vector diff = dragStart - e.GetPosition(null);
            if (Math.Abs(diff.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(diff.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;
            ListView lv = (ListView)sender;
            if (lv.SelectedItems.Count == 0 || findAncestor<ListViewItem>(e.OriginalSource as DependencyObject) == null)
                return;

            dragItems = lv.SelectedItems.Cast<FileItem>().ToList();
            string marker = newMarker();
            DataObject data = new DataObject();
            data.SetData(INNER_FORMAT, dragItems);
            data.SetData(DataFormats.FileDrop, new string[] { marker });

            dragOutPending = true;
            droppedInside = false;
            DragDropEffects effect = DragDrop.DoDragDrop(lv, data, DragDropEffects.Copy | DragDropEffects.Move);
            if (droppedInside || effect == DragDropEffects.None)
                dragOutPending = false;
        }

        /// <summary>
        /// Rows dropped on a folder row move into that folder.
        /// </summary>
        private void listItem_Drop(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(INNER_FORMAT))
                return;
            droppedInside = true;
            e.Handled = true;
            FileItem dest = ((ListViewItem)sender).DataContext as FileItem;
            IList items = (IList)e.Data.GetData(INNER_FORMAT);
            if (dest == null || !dest.IsDir || items.Contains(dest))
                return;
            vm.onDropInnerItem(items, dest);
        }

        /// <summary>
        /// Files dropped from the desktop are uploaded into the shown folder.
        /// </summary>
        private void list_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(INNER_FORMAT))
            {
                droppedInside = true;
                return;
            }
            vm.onDropItems(e.Data);
        }

        private static T findAncestor<T>(DependencyObject d) where T : DependencyObject
        {
            while (d != null && !(d is T))
                d = VisualTreeHelper.GetParent(d);
            return d as T;
        }

        private static string newMarker()
        {
            string marker = Path.Combine(Path.GetTempPath(), FileMoniterHelper.DRAG_OUT_FILE_PREFIX + Guid.NewGuid().ToString("N"));
            File.WriteAllBytes(marker, new byte[0]);
            return marker;
        }

        private static bool isMarkerOnly(StringCollection files)
        {
            foreach (string f in files)
            {
                if (!Path.GetFileName(f).StartsWith(FileMoniterHelper.DRAG_OUT_FILE_PREFIX))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// The marker reached a folder: the end of a drag out (the view model downloads the dragged
        /// items), or a paste in Explorer after Ctrl+C here, which downloads the copied items.
        /// </summary>
        private void fileMoniter_filesDragOut(string dirPath)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (dragOutPending)
                    dragOutPending = false;
                else
                    vm.khPasteOutSide(dirPath);
            }));
        }
        #endregion

        #region copy and paste
        /// <summary>
        /// Ctrl+C keeps the selection for a paste here (a copy on the box) and puts the marker on
        /// the clipboard for a paste in Explorer. Ctrl+V pastes it; files copied in another program
        /// since then are uploaded instead.
        /// </summary>
        private void Page_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (Keyboard.Modifiers != ModifierKeys.Control || e.OriginalSource is TextBox)
                return;

            if (e.Key == Key.C)
            {
                List<FileItem> items = selectedItems();
                if (items.Count == 0)
                    return;
                vm.khCopyInside(items);
                StringCollection list = new StringCollection();
                list.Add(newMarker());
                Clipboard.SetFileDropList(list);
                e.Handled = true;
            }
            else if (e.Key == Key.V)
            {
                if (Clipboard.ContainsFileDropList() && !isMarkerOnly(Clipboard.GetFileDropList()))
                    vm.khCopyOutside();
                vm.khPasteInside();
                e.Handled = true;
            }
        }
        #endregion
    }
}
