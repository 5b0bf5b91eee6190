/*
 * Shows the sync status of the current public cloud account and polls for progress. The
 * constructor binds the view model and sets its cloud type. It also subscribes to three events:
 * refreshDetailView re-runs StatusTemplateSelector, navAccountsView returns to the account page,
 * and setTimer arms a one-shot timer. The first getProgress(true) is issued at construction, and
 * each later poll happens only when setTimer arms the timer, whose tick calls getProgress(false).
 * Unloading the page stops the timer. StatusTemplateSelector ignores its item and maps the current
 * account's Status string to a progress, success or fail template.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using SyvoTra.Model;
using SyvoTra.Module.Dialog;
using System.Threading;
using SyvoTra.Helpers;
using SyvoTra.ViewModel.Preferences;
using SyvoTra.Module.PublicCloudMgr;
using SyvoTra.View.functionPage;

namespace SyvoTra.View.Preferences
{
    /// <summary>
    /// publicCloudDetailPage.xaml 的互動邏輯
    /// </summary>
    public partial class publicCloudDetailPage : Page
    {
        private publicCloudDetailPageViewModel vm = null;
        /// <summary>
        /// Created stopped. Because its period is Infinite, each Change made in SetTimer fires
        /// checkProgress only once.
        /// </summary>
        private Timer checkProgressTimer;
        private CloudType cloudType;
        public publicCloudDetailPage(CloudType type)
        {
            cloudType = type;
            InitializeComponent();
            // The timer must exist before the view model is wired up, because the getProgress call
            // below may raise setTimer.
            initialize();

            if (this.DataContext != null)
            {

                vm = ((publicCloudDetailPageViewModel)this.DataContext);
                vm.cloudType = type;
                // The account object carries the cloud type as well as the view model.
                vm.Account.cloudType = cloudType;
                vm.RaisePropertyChanged("cloudTitle");
                vm.refreshDetailView += new publicCloudDetailPageViewModel.refreshDetailViewHandler(RefreshDetailView);
                vm.navAccountsView += new publicCloudDetailPageViewModel.navAccountsViewHandler(goBack);
                vm.setTimer += new publicCloudDetailPageViewModel.setTimerHandler(SetTimer);
                
                vm.getProgress(true);
            }

        }

        private void initialize()
        {
            checkProgressTimer = new Timer(new TimerCallback(checkProgress), null, Timeout.Infinite, Timeout.Infinite);
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {       
            
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            // A due time of Infinite disarms any pending poll, so checkProgress is not called
            // after the page is unloaded.
            checkProgressTimer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        private void prevPage_click(object sender, RoutedEventArgs e)
        {
            goBack();            
        }

        /// <summary>
        /// 從vm刷新datacontext 這是讓 DataTemplateSelector重新執行，但僅限於該content，而無法連帶刷新整個page
        /// </summary>
        private void RefreshDetailView()
        {
            // The swap is queued on the UI dispatcher because getProgress can be running on the
            // timer's thread-pool thread.
            Application.Current.Dispatcher.BeginInvoke(
                 new Action(
                            delegate ()
                            {

                                var DataTemplateSelector = statusContentControl.ContentTemplateSelector;
                                statusContentControl.ContentTemplateSelector = null; //先設為空再改回來
                                statusContentControl.ContentTemplateSelector = DataTemplateSelector;
                            }
                    ));
        }

        /// <summary>
        /// Builds a new account page for the same cloud type instead of going back in history.
        /// </summary>
        private void goBack()
        {
            Application.Current.Dispatcher.BeginInvoke(
                    new Action(
                               delegate ()
                               {
                                   NavigationService.Navigate(new publicCloudAccountPage(cloudType));
                               }
                       ));
        }

        /// <summary>
        /// time is the delay in milliseconds before a single checkProgress call. For example, 3000
        /// polls once after three seconds, and a new call replaces any pending one.
        /// </summary>
        private void SetTimer(int time)
        {
            checkProgressTimer.Change(time, Timeout.Infinite);
        }

        /// <summary>
        /// Runs on a thread-pool thread, not the UI thread, and passes false where the constructor
        /// passed true.
        /// </summary>
        private void checkProgress(object state)
        {
            vm.getProgress(false);
        }

        private void goToFilesButton_Click(object sender, RoutedEventArgs e)
        {
            // Only a filesPage is pointed at a folder, but the page returned by pageManager is
            // navigated to in either case.
            Page page = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.FILES);
            if (page is filesPage)
            {
                filesPage filePageInstance = (filesPage)page;
                string rootPath = serverInfoManager.instance.ActiveServer.getRootFolder();
                AccountItem curAcc = PublicCloudMgr.Instance.getCurrentAccount();
                // The folder follows the current account's type, not this page's. With root
                // "/volume1", a Dropbox account opens "/volume1/Dropbox" and any other type opens
                // "/volume1/Google Drive".
                string targetPath = String.Format("{0}/{1}", rootPath, "Google Drive");
                if(curAcc.cloudType == CloudType.DropBox)
                {
                    targetPath = String.Format("{0}/{1}", rootPath, "Dropbox");
                }
                filePageInstance.openPage(targetPath);
            }
            NavigationService.Navigate(page);

            
        }
    }

    /// <summary>
    /// The item passed in is not used. The choice depends only on PublicCloudMgr's current account,
    /// which the account page sets before navigating here.
    /// </summary>
    public class StatusTemplateSelector : DataTemplateSelector
    {
        public DataTemplate blankTemplate { get; set; }
        public DataTemplate progressTemplate { get; set; }
        public DataTemplate failTemplate { get; set; }
        public DataTemplate successTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            AccountItem acc = PublicCloudMgr.Instance.getCurrentAccount();
            // Writes the raw status to the console every time a template is selected.
            Console.WriteLine(acc.Status);
            // Both branches give the same result: preparing, downloading and resync show progress,
            // finish shows success, and every other status, listed or not, shows the fail
            // template.
            if (acc.cloudType == CloudType.GoogleDrive)
            {
                switch (acc.Status)
                {
                    case "preparing":
                        return progressTemplate;
                    case "downloading":
                        return progressTemplate;
                    case "resync":
                        return progressTemplate;
                    case "finish":
                        return successTemplate;
                    case "failed":
                        return failTemplate;
                    case "canceled":
                        return failTemplate;
                    case "none":
                        return failTemplate;
                    case "pause":
                        return failTemplate;
                    case "needAuth":
                        return failTemplate;
                    default:
                        return failTemplate;
                }
            }
            else if (acc.cloudType == CloudType.DropBox)
            {
                if (acc.Status == "finish")
                {
                    return successTemplate;
                }
                else if (acc.Status == "downloading" || acc.Status == "resync" || acc.Status == "preparing")
                {
                    return progressTemplate;
                }
                else
                {
                    return failTemplate;
                }
            }
            // A cloud type other than these two always gets the fail template.
            return failTemplate;

        }
    }
    
}
