/*
 * Code-behind for the preferences sub-page that shows the sync folder tree bound to
 * syncFolderPageViewModel. On load it asks the view model for the sync path, clears the tree and
 * refreshes its data. Checking a box whose item is read-only brings up one modal warning at a
 * time. Resizing the page sets the tree height from the main window's panel minus fixed header and
 * footer heights.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using SyvoTra.Module.httpAPI;
using Newtonsoft.Json.Linq;
using CommonClass;
using SyvoTra.ViewModel;
using SyvoTra.Helpers;
using SyvoTra.Model.baseModel;
using SyvoTra.View.dialog;

namespace SyvoTra.View.preferences
{
    /// <summary>
    /// syncFolderPage.xaml 的互動邏輯
    /// </summary>
    public partial class syncFolderPage : Page
    {
        syncFolderPageViewModel vm;
        messageDialog dialog;

        public syncFolderPage()
        {
            InitializeComponent();

            // The view model comes from the DataContext set in XAML. If it is missing or of
            // another type, vm stays null and pageRoot_Loaded does nothing.
            if (this.DataContext != null && this.DataContext is SyvoTra.ViewModel.syncFolderPageViewModel)
            {
                vm = (SyvoTra.ViewModel.syncFolderPageViewModel)this.DataContext;
            }
        }

        private void prevPage_Click(object sender, RoutedEventArgs e)
        {
            Page preferencesPage = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.PREFERENCES);
            
            NavigationService.Navigate(preferencesPage);
        }

        private void sp_WhatisApolloSync_MouseEnter(object sender, MouseEventArgs e)
        {
            // Closing the popup before reopening it makes it show again even when it is already
            // open. The empty MouseLeave handler means nothing here closes it when the pointer
            // leaves.
            if (popupWhatisApolloSync.IsOpen)
            {
                popupWhatisApolloSync.IsOpen = false;
            }
            popupWhatisApolloSync.IsOpen = true;
        }
        private void sp_WhatisApolloSync_MouseLeave(object sender, MouseEventArgs e)
        {
        }

        private void pageRoot_Loaded(object sender, RoutedEventArgs e)
        {
            if (vm != null)
            {
                vm.getSyncPath();
                // The tree is cleared after the path is read and before refreshSyncData, so each
                // load starts the tree empty.
                vm.clearTreeView();
                vm.refreshSyncData();
            }
        }

        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            /// readonly dialog
            if (sender == null || !(sender is CheckBox))
                return;

            CheckBox cb = (CheckBox)sender;
            if (cb.DataContext == null || !(cb.DataContext is syncFolderItem))
                return;

            syncFolderItem sfi = (syncFolderItem)cb.DataContext;

            // The check runs later on the dispatcher, after the Checked event has finished. The
            // dialog field allows only one warning at a time, so further checks are ignored while
            // it is open. The box itself is left checked.
            Application.Current.Dispatcher.BeginInvoke((Action)(() => {

                if (this.dialog != null)
                    return;

                if (sfi.isReadonly)
                {
                    this.dialog = new messageDialog(Properties.Resources.com_warning, Properties.Resources.more_syncfail_readonly, false);
                    this.dialog.Owner = Application.Current.MainWindow;
                    this.dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    this.dialog.Closed += new EventHandler(Dia_Closed);
                    this.dialog.ShowDialog();
                }
            }));
        }
        private void Dia_Closed(object sender, EventArgs e)
        {
            // Clearing the field lets the next read-only check open a new warning.
            this.dialog = null;
        }
        private void CheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
        }

        private void pageRoot_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            Double WidthPanel = ((Panel)Application.Current.MainWindow.Content).ActualWidth;
            Double HeightPanel = ((Panel)Application.Current.MainWindow.Content).ActualHeight;

            // Example: with a panel height of 800 the tree gets 800 - 36 - 220 - 120 = 424.
            HeightPanel = HeightPanel - 36 - 220 - 120; //toolbar(36) + MenuTabH(220) + MsgH(120)
            this.treeview.Height = HeightPanel;
        }
    }
}
