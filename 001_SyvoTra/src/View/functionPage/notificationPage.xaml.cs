/*
 * Code-behind for a WPF page that lists notifications held by its notificationPageViewModel and
 * turns user actions on them into view-model calls or page navigation. The constructor takes the
 * view model from the DataContext and subscribes to its navigation and empty-list events, so the
 * view model can send the user to the files, album or shared pages. On load the page shows the
 * notifications, reads the active server's modelID into apolloGen and marks all messages read.
 * When apolloGen is 1, the page hides the action panel and ignores double-click and single delete,
 * and clear-all runs only for a modelID of 2 or more. Row selection is mirrored into the view
 * model's selected list, which the delete commands act on.
 */
#region Using Directives

using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using SyvoTra.ViewModel;
using ZetaLongPaths;
using SyvoTra.View.dialog;
using SyvoTra.Model;
using CommonClass;
using SyvoTra.Module.PublicCloudMgr;
using SyvoTra.View.Preferences;
using System;
#endregion

namespace SyvoTra.View.functionPage {
    // ----------------------------------------------------------------------
    public partial class notificationPage : Page, INotifyPropertyChanged {
        #region Private Members
        // ------------------------------------------------------------------
        notificationPageViewModel vm;
        /// <summary>
        /// Set from the active server on each load and passed to setMsgAllRead.
        /// </summary>
        private FCInfo preservedInfo;
        // ------------------------------------------------------------------

        #endregion //Private Members

        #region Constructors
        // ------------------------------------------------------------------
        public notificationPage() {
            // Must come first, so any DataContext set by the markup is in place before initialize
            // reads it.
            this.InitializeComponent();
            initialize();
        }
        // ------------------------------------------------------------------
        #endregion //Constructors

        #region Private Methods
        // ------------------------------------------------------------------
        private void initialize() {
            // With no DataContext, vm stays null and none of the view-model events are subscribed.
            if (this.DataContext != null) {
                vm = (notificationPageViewModel)this.DataContext;
                if (vm != null) {
                    // The view model raises these events to ask this page to navigate; each
                    // handler below resolves the target page and calls NavigationService.
                    vm.navFilesEventHandler += new notificationPageViewModel.navFilesHandler(navFilesPage);
                    vm.navAlbumEventHandler += new notificationPageViewModel.navAlbumHandler(navAlbumPage);
                    vm.navSharedEventHandler += new notificationPageViewModel.navSharedHandler(navSharedPage);
                    vm.gotNoNotiEventHandler += new notificationPageViewModel.gotNoNotiHandler(showNoNotiIcon);
                }
            }
        }
        // ------------------------------------------------------------------
        public double itemWidth
        {
            // Row width leaves 50 units of the list's width for margins. For example, a list 650
            // wide gives rows 600 wide.
            get { return listEvents.ActualWidth - 50; }
        }
        // ------------------------------------------------------------------

        #region private int apolloGen = 2;

        private int apolloGen = 2;

        /// <summary>
        /// apolloGen starts at 2, so until a server with modelID 1 is loaded, double-click and
        /// single delete are enabled.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e) {
            vm.showNotification();

            // With no active server, the list is still shown, but apolloGen, the action panel and
            // the read state are left as they were.
            if (serverInfoManager.instance.ActiveServer == null) {
                return;
            }
            var info = serverInfoManager.instance.ActiveServer.shallowCopy();

            preservedInfo = info;
            apolloGen = info.modelID;

            // modelID 1 hides the action panel; any other value shows it.
            if (apolloGen == 1) {
                spAction.Visibility = Visibility.Collapsed;
            } else {
                spAction.Visibility = Visibility.Visible;
            }

            vm.setMsgAllRead(preservedInfo);
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e) {
        }
        #endregion
        private void itemList_SizeChanged(object sender, SizeChangedEventArgs e) {
            System.Console.WriteLine("itemList_SizeChanged");
            // Bindings on itemWidth only re-read it when notified, so each resize of the list
            // raises the change.
            RaisePropertyChanged("itemWidth");

        }
        // ------------------------------------------------------------------
        private void itemList_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
            // The same modelID 1 rule that hides the action panel makes double-click do nothing.
            if (apolloGen == 1) {
                return;
            }
            // The view model receives the DataContext of the element actually clicked, which is
            // normally the row's item, inherited through the template.
            vm.eventItemTriggered(((System.Windows.FrameworkElement)e.OriginalSource).DataContext);
        }
        // ------------------------------------------------------------------
        /// <summary>
        /// The rows picked in the list are the ones the delete command removes.
        /// </summary>
        private void itemList_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            // The list is rebuilt from the full current selection, not from the added or removed
            // items, so the view model always matches the ListView. Every selected item is cast to
            // EventItem, and any other type would throw.
            vm.resetSelectedList();
            foreach (object item in listEvents.SelectedItems) {
                var ev = (notificationPageViewModel.EventItem)item;
                if (!vm.isDupSelectedItem(ev)) {
                    vm.insertSelectedItem(ev);
                }
            }
        }
        // ------------------------------------------------------------------
        private void btnLeft_Click(object sender, RoutedEventArgs e) {
            // Nothing happens unless the dialog result is anything other than false.
            var dlg = new messageDialog("Software update to ", "The SW update process will take a few minutes during which this Apollo will not be accessible by you and any members. Are you sure you want to proceed?");
            dlg.Owner = Application.Current.MainWindow;
            dlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            var result = dlg.ShowDialog();
            if (result == false) {
                return;
            }

            // The software upgrade is the settings page's, so its view model runs it.
            Page settingPage = View.pageManager.Instance.getPageByType(View.pageManager.PAGE_TYPE.PERF_SETTINGS);
            // The settings page comes from pageManager and its DataContext is cast to
            // settingsPageViewModel, so the upgrade runs on that page's view-model instance.
            var viewModel = (settingsPageViewModel)settingPage.DataContext;
            viewModel.upgradeSwVersion();
        }

        private void btnRight_Click(object sender, RoutedEventArgs e) {
            Button btn = sender as Button;
            // Patterns 200, 201 and 203 go to the view model, pattern 49 opens the cloud pages,
            // and any other pattern goes to settings. A button whose DataContext is not an
            // EventItem also goes to settings.
            if (btn.DataContext is notificationPageViewModel.EventItem) {
                var ev = (notificationPageViewModel.EventItem)btn.DataContext;
                if (ev.PatternNum == 200 || ev.PatternNum == 201 || ev.PatternNum == 203) {
                    vm.checkBtnTriggered(ev);
                } else if (ev.PatternNum == 49) {
                    //go to setting!
                    navCloudPage(ev);
                } else {
                    navSettingsPage();
                }
            } else {
                navSettingsPage();
            }

        }
        // ------------------------------------------------------------------
        ///
        ///    Clean all notifications!
        ///
        private void clearAll_Click(object sender, RoutedEventArgs e) {
            System.Console.WriteLine("clearAll_Click pressing");
            //chech if other models 
            if (serverInfoManager.instance.ActiveServer == null) {
                return;
            }
            // Reads the server afresh instead of using apolloGen, so a modelID below 2 (for
            // example 1) returns before the dialog is shown.
            var tempInfo = serverInfoManager.instance.ActiveServer.shallowCopy();
            if (tempInfo == null) {
                return;
            }
            if (tempInfo.modelID < 2) return;


            var dlg = new messageDialog(Properties.Resources.com_notice, Properties.Resources.more_trashdel_items);
            dlg.Owner = System.Windows.Application.Current.MainWindow;
            dlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            var result = dlg.ShowDialog();
            if (result == false) {
                return;
            }


            // Runs only after the user has confirmed.
            vm.clearAllMsgThread();




        }
        // ------------------------------------------------------------------
        private void btnDelMsg_Click(object sender, RoutedEventArgs e) {
            if (apolloGen == 1) {
                return;
            }
            // Finds the ListViewItem that hosts the clicked button. Selecting it raises
            // SelectionChanged, so the row is in the view model's selected list before the delete.
            ListViewItem item = (ListViewItem)listEvents.ContainerFromElement((Button)sender);
            item.IsSelected = true;

            // Content is null if the row does not hold an EventItem, and that null is passed on.
            var ev = item.Content as notificationPageViewModel.EventItem;
            vm.delMsgThread(ev);
        }
        #region For Navigate
        /// <summary>
        /// NavigationService is null when the page is not hosted by a navigation container, so both
        /// buttons then do nothing.
        /// </summary>
        private void prevBtn_Click(object sender, RoutedEventArgs e) {
            //defend nullReferenceException 
            if (NavigationService == null) return;

            //have whatever page before!
            if (NavigationService.CanGoBack) {
                NavigationService.GoBack();
            }

        }

        private void nextBtn_Click(object sender, RoutedEventArgs e) {
            //defend nullReferenceException
            if (NavigationService == null) return;

            if (NavigationService.CanGoForward) {
                NavigationService.GoForward();
            }
        }
        //-----------for navigation

        private void navSettingsPage() {
            // pageManager hands back its own page for the type, so returning to settings reuses
            // that instance and its state.
            Page settingPage = View.pageManager.Instance.getPageByType(View.pageManager.PAGE_TYPE.PERF_SETTINGS) as Page;
            NavigationService.Navigate(settingPage);
        }

        private void navFilesPage(ViewModel.notificationPageViewModel.EventItem ev) {
            Page filePage = View.pageManager.Instance.getPageByType(View.pageManager.PAGE_TYPE.FILES) as Page;
            if (filePage is View.functionPage.filesPage) {
                View.functionPage.filesPage fPage = (View.functionPage.filesPage)filePage;
                // AddInfoAry[0] holds the path and AddInfoAry[1] is passed through as the third
                // argument.
                string fileName = ZlpPathHelper.GetFileNameFromFilePath(ev.AddInfoAry[0]);
                // With no file name, for example "/a/b/c/", the first Remove drops the trailing
                // slash ("/a/b/c") and the second drops the last folder, giving "/a/b".
                if (fileName == "") {
                    string path = ev.AddInfoAry[0].Remove(ev.AddInfoAry[0].LastIndexOf("/"));
                    path = path.Remove(path.LastIndexOf("/"));
                    fPage.openCommentPath(ev.AddInfoAry[0], path, ev.AddInfoAry[1]);
                } else {
                    // With a file name, the base is the text before the name minus one separator.
                    // For example, "/a/b/x.txt" gives IndexOf 5 and Substring(0, 4), which is
                    // "/a/b".
                    string basePath = ev.AddInfoAry[0].Substring(0, ev.AddInfoAry[0].IndexOf(fileName) - 1);
                    fPage.openCommentPath(ev.AddInfoAry[0], basePath, ev.AddInfoAry[1]);
                }
            }
            // Navigates to the page even when it is not a filesPage; only the comment path is
            // skipped.
            NavigationService.Navigate(filePage);
        }

        private void navAlbumPage(ViewModel.notificationPageViewModel.EventItem ev) {
            Page albumPage = View.pageManager.Instance.getPageByType(View.pageManager.PAGE_TYPE.MEMORIESALBUM) as Page;
            // The event item is not used; the album page is only shown.
            NavigationService.Navigate(albumPage);
        }

        private void navCloudPage(ViewModel.notificationPageViewModel.EventItem ev) {
            // Only pattern 49 does anything here. The cloud type is "Dropbox" by exact match; any
            // other value means Google Drive.
            if (ev.PatternNum == 49) {
                if (ev.cloudAccount != "") {
                    // A known account is made current before its detail page opens. With no
                    // account, the account page opens instead so one can be chosen. Both pages are
                    // created new each time, not taken from pageManager.
                    PublicCloudMgr.Instance.setCurrentAccount(ev.cloudAccount);
                    if (ev.cloudType == "Dropbox") {
                        NavigationService.Navigate(new Preferences.publicCloudDetailPage(CloudType.DropBox));
                    } else {
                        NavigationService.Navigate(new Preferences.publicCloudDetailPage(CloudType.GoogleDrive));
                    }
                } else {
                    publicCloudAccountPage account = new publicCloudAccountPage(CloudType.GoogleDrive);
                    if (ev.cloudType == "Dropbox") {
                        account = new publicCloudAccountPage(CloudType.DropBox);
                    }
                    NavigationService.Navigate(account);
                }
            }
        }

        private void navSharedPage(ViewModel.notificationPageViewModel.EventItem ev) {
            // Unlike navFilesPage, the path is AddInfoAry[1] and AddInfoAry[0] is the third
            // argument. The last two segments are cut off, so "/a/b/c/" gives "/a/b".
            if (ev.PatternNum == 200 || ev.PatternNum == 201) {
                Page filePage = View.pageManager.Instance.getPageByType(View.pageManager.PAGE_TYPE.FILES) as Page;
                if (filePage is View.functionPage.filesPage) {
                    View.functionPage.filesPage fPage = (View.functionPage.filesPage)filePage;
                    string path = ev.AddInfoAry[1].Remove(ev.AddInfoAry[1].LastIndexOf("/"));
                    path = path.Remove(path.LastIndexOf("/"));
                    fPage.openCommentPath(ev.AddInfoAry[1], path, ev.AddInfoAry[0]);
                }
                NavigationService.Navigate(filePage);
            } else if (ev.PatternNum == 203) {
                Page albumPage = View.pageManager.Instance.getPageByType(View.pageManager.PAGE_TYPE.MEMORIESALBUM) as Page;
                ((memoryAlbumPage)albumPage).reloadPage();
                NavigationService.Navigate(albumPage);
            }
        }
        #endregion
        #region viewModel callback
        //notificationPageViewModel.gotNoNotiHandler
        void showNoNotiIcon() {
            // The list is Hidden, so it keeps its layout slot, while the empty-state panel is
            // Collapsed and takes no space.
            if (vm.IsNoEvent) {
                this.spNoNoti.Visibility = Visibility.Visible;
                this.listEvents.Visibility = Visibility.Hidden;
            } else {
                this.spNoNoti.Visibility = Visibility.Collapsed;
                this.listEvents.Visibility = Visibility.Visible;
            }
        }
        #endregion
        #region INotifyPropertyChanged Interface
        // --------------------------------------------------------------------------------
        public event PropertyChangedEventHandler PropertyChanged;
        // --------------------------------------------------------------------------------
        private void RaisePropertyChanged(string propertyName) {
            // With no subscribers the event is null, so nothing is raised.
            if (PropertyChanged != null) {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        // --------------------------------------------------------------------------------
        #endregion //INotifyPropertyChanged Interface
        #endregion //Private Methods
    }
}
