/*
 * Code-behind for the trash page: it lists the active server's trash items and turns button
 * clicks, the F5 and Delete keys, header clicks and selection changes into calls on the
 * trashPageViewModel taken from the DataContext. Delete and restore requests are queued one task
 * per selected item through FileOpMgr.add_trash_task, and the view model's oparating flag is set
 * to true before queuing. The view model signals an empty trash through gotNoTrashEventHandler,
 * and showNoTrashIcon then swaps the list for the empty-trash panel. On load, oparating is rebuilt
 * from FileOpMgr's per-server trash list.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Navigation;
using System.ComponentModel;
using SyvoTra.ViewModel;
using SyvoTra.Module.FileOpMgr;
using SyvoTra.Model.baseModel;
using SyvoTra.Helpers.customControl.ListViewComparer;
using SyvoTra.View.dialog;

namespace SyvoTra.View.functionPage
{
    /// <summary>
    /// Interaction logic for trashPage.xaml
    /// </summary>
    public partial class trashPage : Page, INotifyPropertyChanged
    {
        /// <summary>
        /// Set only in initialize, and only when a DataContext already exists after
        /// InitializeComponent; every handler below reads it.
        /// </summary>
        private trashPageViewModel vm;

        public trashPage()
        {
            InitializeComponent();
            // Must run after InitializeComponent so that the DataContext set in XAML and the named
            // controls exist.
            initialize();
        }


        private void initialize()
        {
            if (this.DataContext != null)
            {
                vm = (trashPageViewModel)this.DataContext;
                if (vm != null)
                {
                    // Subscribing here means the empty or non-empty view is updated whenever the
                    // view model raises this event.
                    vm.gotNoTrashEventHandler += showNoTrashIcon;
                }

            }
            AddHotKeys();


        }

        /// <summary>
        /// F5 reloads the trash list and Delete removes the selected items after a confirmation
        /// dialog; the bindings are on the page, so they apply only while focus is inside it.
        /// </summary>
        private void AddHotKeys()
        {
            try
            {
                RoutedCommand _ctrlEnter = new RoutedCommand();
                _ctrlEnter.InputGestures.Add(new KeyGesture(Key.F5));
                CommandBindings.Add(new CommandBinding(_ctrlEnter, F5_refresh));

                RoutedCommand _delKey = new RoutedCommand();
                _delKey.InputGestures.Add(new KeyGesture(Key.Delete));
                CommandBindings.Add(new CommandBinding(_delKey, DEL_removefile));

            }
            catch (Exception exception)
            {
                Console.WriteLine("add alt-a hotkey failed");
                Console.WriteLine(exception.ToString());
            }

        }

        private void F5_refresh(object sender, ExecutedRoutedEventArgs e)
        {

            // Without an active server there is nothing to fetch, so F5 does nothing.
            if (Model.serverInfoManager.instance.ActiveServer != null)
            {
                vm.getTrashCanItems(Model.serverInfoManager.instance.ActiveServer);
            }

        }

        private void DEL_removefile(object sender, ExecutedRoutedEventArgs e)
        {
            // Goes through the same confirmation and empty-selection checks as the delete button.
            clearTrashCan(vm, true);
        }

        private void itemList_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Lets bindings on DetailPanelHeight re-read their value whenever the list is resized.
            RaisePropertyChanged("DetailPanelHeight");
        }


        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            vm.showDeletedFiles();
            if (Model.serverInfoManager.instance.ActiveServer != null)
            {
                // The uuid of this copy is the key into FileOpMgr's per-server trash list.
                CommonClass.FCInfo curr_server = Model.serverInfoManager.instance.ActiveServer.shallowCopy();
                Dictionary<string, List<FileOpFileItem>> trash_server_list_dic = FileOpMgr.instance.trash_server_list_dic;
                // A non-empty list under this server's uuid marks the page as busy. For example,
                // two entries give a count of 2, so oparating is set to true, which keeps clearBtn
                // disabled in showNoTrashIcon.
                if (trash_server_list_dic.ContainsKey(curr_server.uuid) && trash_server_list_dic[curr_server.uuid].Count > 0)
                {
                    vm.oparating = true;
                }
                else
                {
                    vm.oparating = false;
                }
                // Drops the sort state left from an earlier visit, so the reloaded list is shown
                // unsorted.
                ListViewSorter.clearItemSortStatus(trashItemList, "trashItemList");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        private void clearAll_Click(object sender, RoutedEventArgs e)
        {
            System.Console.WriteLine("clearAll_Click pressing");
            // Selects every item first, because clearTrashCan acts only on the selected items.
            trashItemList.SelectAll();

            messageDialog dialog = new messageDialog(SyvoTra.Properties.Resources.more_emptytrash, SyvoTra.Properties.Resources.more_trashdel_items);
            dialog.Owner = Application.Current.MainWindow;
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            var result = dialog.ShowDialog();
            // On cancel the selection is undone and only the clear button is left enabled, since
            // nothing is selected any more.
            if (result == false)
            {
                trashItemList.UnselectAll();

                restoreBtn.IsEnabled = false;
                deleteBtn.IsEnabled = false;
                clearBtn.IsEnabled = true;

                return;
            }


            // The confirmation was already shown above, so the second dialog inside clearTrashCan
            // is skipped.
            clearTrashCan(vm, false);
            trashItemList.UnselectAll();
        }


        /// <summary>
        /// Called through gotNoTrashEventHandler. When the trash is empty, all three buttons are
        /// disabled and the list is hidden. Otherwise the clear button is enabled only while no
        /// operation is running.
        /// </summary>
        private void showNoTrashIcon()
        {
            if (vm.isNoTrash)
            {
                clearBtn.IsEnabled = false;
                restoreBtn.IsEnabled = false;
                deleteBtn.IsEnabled = false;
                spNoTrash.Visibility = Visibility.Visible;
                trashItemList.Visibility = Visibility.Hidden;
            }
            else
            {
                if (!vm.oparating)
                {
                    clearBtn.IsEnabled = true;
                }

                spNoTrash.Visibility = Visibility.Collapsed;
                trashItemList.Visibility = Visibility.Visible;
            }
        }

        private void trashItemList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!vm.isOprating())//只有在没有操作的时候，才让删除按钮和复原按钮可用
            {
                restoreBtn.IsEnabled = true;
                deleteBtn.IsEnabled = true;
                clearBtn.IsEnabled = true;
            }
            else
            {
                restoreBtn.IsEnabled = false;
                deleteBtn.IsEnabled = false;
                clearBtn.IsEnabled = false;
            }
            // Passes the selection size to the view model after every change, including when the
            // selection is cleared.
            vm.selectCount = trashItemList.SelectedItems.Count;
        }

        /// <summary>
        /// A click on a column header sorts the list by that column.
        /// </summary>
        private void trashItemList_HeaderClick(object sender, RoutedEventArgs e)
        {
            // The "trashItemList" key is the same one Page_Loaded uses to clear the sort state.
            ListViewSorter.sortItems(trashItemList, "trashItemList", e.OriginalSource as GridViewColumnHeader, new trashItemComparer());
        }

        private void prevBtn_Click(object sender, RoutedEventArgs e)
        {
            // NavigationService is null when the page is not hosted in a navigation container.
            if (NavigationService == null) return;

            if (NavigationService.CanGoBack)
            {
                NavigationService.GoBack();
            }
        }
        private void nextBtn_Click(object sender, RoutedEventArgs e)
        {
            if (NavigationService == null) return;

            if (NavigationService.CanGoForward)
            {
                NavigationService.GoForward();
            }
        }

        private void deleteBtn_Click(object sender, RoutedEventArgs e)
        {
            clearTrashCan(vm);
            trashItemList.UnselectAll();
        }
        private void restoreBtn_Click(object sender, RoutedEventArgs e)
        {
            restoreTrashCan(vm);
            trashItemList.UnselectAll();
        }

        /// <summary>
        /// Only an explicit false result from the dialog cancels. If vm is null or nothing is
        /// selected, the method returns without queuing anything.
        /// </summary>
        private void clearTrashCan(trashPageViewModel vm, bool showConfirmDialog = true)
        {
            if (showConfirmDialog)
            {
                messageDialog dialog = new messageDialog();
                dialog.Owner = Application.Current.MainWindow;
                dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                dialog.MessageContent = SyvoTra.Properties.Resources.more_trashdel_items;
                dialog.MessageTitle = SyvoTra.Properties.Resources.com_warning;
                dialog.ShowDialog();
                if (dialog.DialogResult == false)
                {
                    return;
                }
            }

            if (vm == null || trashItemList.SelectedItems.Count == 0) return;
            // Set before queuing so the page counts as busy while the tasks run.
            vm.oparating = true;
            foreach (trashFileItem item in trashItemList.SelectedItems)
            {
                // Each item gets its own "del" task keyed by its ID, and the view model is passed
                // along with it.
                FileOpMgr.instance.add_trash_task(item.ID, "del", item, vm);
            }
        }
        public void restoreTrashCan(trashPageViewModel vm)
        {
            // Uses the same guards as clearTrashCan but shows no confirmation, and queues
            // "restore" tasks instead.
            if (vm == null || trashItemList.SelectedItems.Count == 0) return;
            vm.oparating = true;
            foreach (trashFileItem item in trashItemList.SelectedItems)
            {
                FileOpMgr.instance.add_trash_task(item.ID, "restore", item, vm);
            }
        }
    }
}
