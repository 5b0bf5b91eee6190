/*
 * Drives the detail page of one Google Drive or Dropbox sync account, chosen by the cloudType
 * field, which must be set before any command or poll runs. The start, stop and unbind commands
 * send requests through ZendafenAPI for the active server and the account that PublicCloudMgr
 * holds. The start and stop callbacks then poll progress again through getProgress. Progress
 * callbacks write the reply into that shared Account object and talk back to the view through
 * three events: refreshDetailView to redraw, setTimer with a delay in milliseconds to schedule the
 * next poll, and navAccountsView to go to the accounts page. The account-based text properties
 * read Account afresh on each get, so a redraw shows the last reply.
 */
using SyvoTra.Helpers;
using SyvoTra.Model;
using SyvoTra.Module.httpAPI;
using SyvoTra.Module.PublicCloudMgr;
using SyvoTra.Properties;
using SyvoTra.View.dialog;
using CommonClass;
using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel;
using System.Net;
using System.Net.Http.Headers;
using System.Windows;

namespace SyvoTra.ViewModel.Preferences
{
    class publicCloudDetailPageViewModel : INotifyPropertyChanged
    {
        public delegate void refreshDetailViewHandler();
        public event refreshDetailViewHandler refreshDetailView;

        public delegate void navAccountsViewHandler();
        public event navAccountsViewHandler navAccountsView;

        /// <summary>
        /// Carries a delay in milliseconds: 3000 while syncing or retrying, and 50000 once
        /// Percentage reaches 100.
        /// </summary>
        public delegate void setTimerHandler(int time);
        public event setTimerHandler setTimer;

        public event PropertyChangedEventHandler PropertyChanged;
        public void RaisePropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Chooses which cloud's requests are sent; any value other than GoogleDrive or DropBox
        /// makes getProgress, stopSync and stopBind do nothing.
        /// </summary>
        public CloudType cloudType;
        /// <summary>
        /// Counts "none" and "pause" replies across both clouds and is reset only when it passes 2,
        /// never by other statuses. So after two 3 s retries, the third such reply is shown.
        /// </summary>
        int noneCount = 0;

        /// <summary>
        /// Both buttons start enabled; startSync and stopSync each disable their own button until
        /// their reply arrives.
        /// </summary>
        private bool _enabledStopSync = true;
        private bool _enabledStartSync = true;

        public RelayCommand stopBind { get; set; }
        public RelayCommand stopSync { get; set; }
        public RelayCommand startSync { get; set; }
        public RelayCommand showDetails { get; set; }

        public publicCloudDetailPageViewModel()
        {
            this.stopBind = new RelayCommand(stopBinding);
            this.stopSync = new RelayCommand(stopSyncing);
            this.startSync = new RelayCommand(startSyncing);
            this.showDetails = new RelayCommand(showDetailsMessage);
        }

        /// <summary>
        /// Empty for any cloud other than Dropbox and Google Drive.
        /// </summary>
        public string cloudTitle
        {
            get
            {
                if (cloudType == CloudType.DropBox)
                    return Resources.more_dropboxsync;
                else if (cloudType == CloudType.GoogleDrive)
                    return Resources.more_gds;

                return "";
            }
        }

        /// <summary>
        /// Fetched from PublicCloudMgr on every read, so each property sees whatever account the
        /// manager holds as current at that moment.
        /// </summary>
        public AccountItem Account
        {
            get
            {
                return PublicCloudMgr.Instance.getCurrentAccount();
            }
        }

        /// <summary>
        /// Picks text by Account.cloudType, which the progress methods set, not by this.cloudType.
        /// "finish" gives the done text; "ok", "preparing", "downloading" and "resync" give the
        /// syncing text; every other status, listed or not, gives the incomplete text. A cloud type
        /// that is neither gives an empty string.
        /// </summary>
        public string MainText
        {
            get
            {
                if (Account.cloudType == CloudType.GoogleDrive)
                {
                    switch (Account.Status)
                    {
                        case "finish":
                            return string.Format(Resources.more_syncdone_des, Account.Email);
                        case "ok":
                        case "preparing":
                        case "downloading":
                        case "resync":
                            return string.Format(Resources.more_gd_syncing_des, Account.Email);
                        case "none":
                        case "canceled":
                        case "failed":
                        case "error":
                        case "pause":
                        case "This email has no sync info":
                        case "needAuth":
                            return string.Format(Resources.more_syncincomplete_des, Account.Email);
                        default:
                            return string.Format(Resources.more_syncincomplete_des, Account.Email);
                    }
                }
                else if (Account.cloudType == CloudType.DropBox)
                {
                    switch (Account.Status)
                    {
                        case "ok":
                        case "preparing":
                        case "downloading":
                        case "resync":
                            return string.Format(Resources.more_dropbox_syncing_des, Account.Email);
                        case "finish":
                            return string.Format(Resources.more_dropbox_syncdone_des, Account.Email);
                        case "none":
                        case "canceled":
                        case "failed":
                        case "error":
                        case "pause":
                        case "This email has no sync info":
                        case "needAuth":
                            return string.Format(Resources.more_dropbox_syncincomplete_des, Account.Email);
                        default:
                            return string.Format(Resources.more_dropbox_syncincomplete_des, Account.Email);
                    }
                }

                return "";
            }
        }

        public string SyncedFailItemsText
        {
            get
            {
                // Shows Account.SyncedItems under the synced-items label; the resource text
                // becomes part of the format string, so it must not contain braces.
                return string.Format(Resources.more_synceditems + ": {0}", Account.SyncedItems);
            }
        }

        public string SyncedItemsText
        {
            get
            {
                // Shows Account.TotalItems, the total_items count in text form, under the
                // total-items label.
                return string.Format(Resources.more_totalitems + ": {0}", Account.TotalItems);
            }
        }

        public string TotalStorageText
        {
            get
            {
                // Empty until a progress reply has set SyncedSize; after that, the byte count
                // stored as text is converted to a double and then passed through convertByteUnit.
                if (Account.SyncedSize == null)
                    return "";

                string syncedStorage = Utilities.convertByteUnit(Utilities.Convert2.ToDouble(Account.SyncedSize));

                return string.Format(Resources.more_totalstorage + ": {0}", syncedStorage);
            }
        }

        public string TotalItemsText
        {
            get
            {
                string itemsToBeSynced = "0";    // default
                // Subtracts SyncedItems from the larger of TotalFile and LocalItem and drops the
                // sign: TotalFile 120, LocalItem 100 and SyncedItems "30" give 90. The count is
                // worked out first, and Convert.ToInt32 throws for values outside int, but the
                // text is shown only once TotalItems is set.
                if (Account.TotalFile > Account.LocalItem)
                    itemsToBeSynced = Convert.ToString(Math.Abs(Convert.ToInt32(Account.TotalFile) - Convert.ToInt32(Account.SyncedItems)));
                else
                    itemsToBeSynced = Convert.ToString(Math.Abs(Convert.ToInt32(Account.LocalItem) - Convert.ToInt32(Account.SyncedItems)));

                if (Account.TotalItems != null)
                    return string.Format(Resources.more_itemstobesynced + ": {0}", itemsToBeSynced);

                return "";
            }
        }

        public string RetryBtnText
        {
            get
            {
                // The four states where sync stopped or never ran offer Retry; all others,
                // including an unset status, offer Continue.
                if (Account.Status == "canceled" || Account.Status == "pause" || Account.Status == "failed" || Account.Status == "none")
                    return Resources.more_retry;
                else
                    return Resources.com_continue;
            }
        }

        public bool enabledStopSync
        {
            get { return _enabledStopSync; }
            set
            {
                _enabledStopSync = value;
                RaisePropertyChanged("enabledStopSync");
            }
        }

        public bool enabledStartSync
        {
            get { return _enabledStartSync; }
            set
            {
                _enabledStartSync = value;
                RaisePropertyChanged("enabledStartSync");
            }
        }

        /// <summary>
        /// The setter discards its value; the percentage only changes through a progress reply, and
        /// SyncProgress is raised while syncing.
        /// </summary>
        public string SyncProgress
        {
            get
            {
                return Account.Percentage.ToString();
            }
            set
            {
            }
        }

        public void getProgress(bool refreshStatusView = false)
        {
            // Routes the poll by cloudType; other types send no request.
            if (cloudType == CloudType.GoogleDrive)
                getGoogleDriveProgress(refreshStatusView);
            else if (cloudType == CloudType.DropBox)
                getDropBoxProgress(refreshStatusView);
        }

        public void getGoogleDriveProgress(bool refreshStatusView = false)
        {
            if (serverInfoManager.instance.ActiveServer == null)
                return;

            FCInfo info = serverInfoManager.instance.ActiveServer.shallowCopy();

            // Set before the request so that MainText and showStopBindingComplete treat the
            // account as Google Drive.
            Account.cloudType = CloudType.GoogleDrive;

            ZendafenAPI.getGoogleDriveProgress(info, Account.Email, (JObject jObj, HttpResponseHeaders headers, WebHeaderCollection wcHeaders) =>
            {
                // A null reply ends here with no redraw and no setTimer call.
                if (jObj == null) { return; }

                int rtn = jObj.GetValue("rtn", -1);
                string res_status = jObj.GetValue("status", "");
                // Only a reply with rtn 0 and a non-empty status is copied into Account; any other
                // reply skips to the redraw below, unless its status is needAuth.
                if (rtn == 0 && res_status != "")
                {
                    Account.Status = jObj.GetValue("status", "");
                    // total_items feeds both TotalFile and its text form TotalItems, and
                    // synced_size feeds both TotalDLSize and SyncedSize, keeping the numeric and
                    // string fields in step.
                    Account.TotalFile = jObj.GetValue<long>("total_items", 0);
                    Account.TotalItems = Convert.ToString(Account.TotalFile);
                    Account.TotalDLSize = jObj.GetValue<long>("synced_size", 0);
                    Account.TotalSize = jObj.GetValue<long>("total_size", 0);
                    Account.SyncedItems = jObj.GetValue("synced_items", "0");
                    Account.SyncedSize = Convert.ToString(Account.TotalDLSize);
                    Account.Percentage = jObj.GetValue<double>("percentage", 0);

                    //Local
                    Account.LocalItem = jObj.GetValue<long>("apollo_items", 0);
                    Account.LocalItemString = Convert.ToString(Account.LocalItem);
                    Account.LocalSize = jObj.GetValue<long>("apollo_size", 0);
                    Account.LocalSizeString = Convert.ToString(Account.LocalSize);

                    // Syncing means preparing, downloading or resync with Percentage at most 100.
                    bool isSyncing = ((Account.Status == "preparing" || Account.Status == "downloading") && Account.Percentage <= 100) || (Account.Status == "resync" && Account.Percentage <= 100);
                    if (Account.Status == "needAuth")
                    {
                        // Sets the manager's auth flag and goes to the accounts page without
                        // redrawing this one.
                        PublicCloudMgr.Instance.needGoogleDriveAuth = true;
                        if (this.navAccountsView != null)
                            this.navAccountsView();
                        return;
                    }
                    else if (Account.Status == "none")
                    {
                        // Trace: the first and second such replies give noneCount 1 and 2, ask for
                        // a poll in 3000 ms and return without redrawing; the third gives 3,
                        // resets it to 0 and falls through to the redraw.
                        noneCount++;
                        if(noneCount <= 2)
                        {
                            this.setTimer?.Invoke(3000);
                            return;
                        }
                        else
                        {
                            noneCount = 0;
                        }
                    }
                    else if (Account.Status == "pause")
                    {
                        noneCount++;
                        if (noneCount <= 2)
                        {
                            this.setTimer?.Invoke(3000);
                            return;
                        }
                        else
                        {
                            noneCount = 0;
                        }
                    }

                    // Only syncing states schedule the 3000 ms poll here. "finish", "failed" and
                    // the like schedule nothing, leaving only the 50000 ms request below at 100
                    // percent.
                    if(isSyncing)
                    {
                        this.setTimer?.Invoke((isSyncing || refreshStatusView) ? 3000 : -1);

                        RaisePropertyChanged("SyncProgress");
                    }
                }
                else if (res_status == "needAuth")
                {
                    // Reached when rtn isn't 0 but the status is needAuth; it is handled as in the
                    // success path.
                    PublicCloudMgr.Instance.needGoogleDriveAuth = true;
                    if (this.navAccountsView != null)
                        this.navAccountsView();
                    return;
                }
                
                // Every outcome not returned above redraws, including failed replies, which leave
                // Account as it was.
                if(this.refreshDetailView != null)
                    this.refreshDetailView();

                // Runs after any 3000 ms request above, so at 100 percent with a syncing status
                // the later call asks for 50000.
                if (Account.Percentage == 100)
                    this.setTimer?.Invoke(50000);
            });
        }

        public void getDropBoxProgress(bool refreshStatusView = false)
        {
            if(serverInfoManager.instance.ActiveServer == null)
            {
                return;
            }

            FCInfo info = serverInfoManager.instance.ActiveServer.shallowCopy();

            // Marks the account as Dropbox for MainText and showStopBindingComplete before the
            // request.
            Account.cloudType = CloudType.DropBox;
            ZendafenAPI.getDropBoxProgress(info, Account.Email, (JObject jObj, HttpResponseHeaders headers, WebHeaderCollection wcHeaders) =>
            {
                if (jObj == null) { return; }

                int rtn = jObj.GetValue("rtn", -1);
                string res_status = jObj.GetValue("status", "");
                // Unlike the Google Drive poll, a needAuth status takes effect only when rtn is 0;
                // other replies go straight to the redraw.
                if (rtn == 0 && res_status != "")
                {
                    Account.Status = res_status;
                    Account.TotalFile = jObj.GetValue<long>("total_items", 0);
                    Account.TotalItems = Convert.ToString(Account.TotalFile);
                    Account.TotalDLSize = jObj.GetValue<long>("synced_size", 0);
                    Account.TotalSize = jObj.GetValue<long>("total_size", 0);
                    Account.SyncedItems = jObj.GetValue("synced_items", "0");
                    Account.SyncedSize = Convert.ToString(Account.TotalDLSize);
                    Account.Percentage = jObj.GetValue<double>("percentage", 0);

                    //Local
                    Account.LocalItem = jObj.GetValue<long>("apollo_items", 0);
                    Account.LocalItemString = Convert.ToString(Account.LocalItem);
                    Account.LocalSize = jObj.GetValue<long>("apollo_size", 0);
                    Account.LocalSizeString = Convert.ToString(Account.LocalSize);

                    bool isSyncing = ((Account.Status == "preparing" || Account.Status == "downloading") && Account.Percentage <= 100) || (Account.Status == "resync" && Account.Percentage <= 100);
                    // Same none and pause retry as the Google Drive poll, sharing noneCount with
                    // it.
                    if (Account.Status == "none")
                    {
                        noneCount++;
                        if(noneCount <= 2)
                        {
                            this.setTimer?.Invoke(3000);
                            return;
                        }
                        else
                        {
                            noneCount = 0;
                        }
                    }
                    else if (Account.Status == "pause")
                    {
                        noneCount++;
                        if (noneCount <= 2)
                        {
                            this.setTimer?.Invoke(3000);
                            return;
                        }
                        else
                        {
                            noneCount = 0;
                        }
                    }
                    else if (Account.Status == "needAuth")
                    {
                        // Sets the Dropbox auth flag and goes to the accounts page without
                        // redrawing.
                        PublicCloudMgr.Instance.needDropBoxAuth = true;
                        if (this.navAccountsView != null)
                            this.navAccountsView();
                        return;
                    }

                    if(isSyncing)
                    {
                        // Raises SyncProgress before asking for the next 3000 ms poll; the Google
                        // Drive poll does the same two steps in the other order.
                        RaisePropertyChanged("SyncProgress");
                        this.setTimer?.Invoke((isSyncing || refreshStatusView) ? 3000 : -1);
                    }
                }

                if(this.refreshDetailView != null)
                    this.refreshDetailView();

                if (Account.Percentage == 100)
                    this.setTimer?.Invoke(50000);
            });
        }

        void startSyncing(object obj)
        {
            if (serverInfoManager.instance.ActiveServer == null)
            {
                return;
            }

            FCInfo info = serverInfoManager.instance.ActiveServer.shallowCopy();

            // The start button stays disabled until a callback re-enables it. On Google Drive that
            // happens on any non-null reply, as for stop; a null reply leaves it disabled.
            enabledStartSync = false;

            if (cloudType == CloudType.GoogleDrive)
                ZendafenAPI.startGoogleDriveSync(info, Account.Email, (JObject jObj, HttpResponseHeaders headers, WebHeaderCollection wcHeaders) =>
                    {
                        if (jObj == null) { return; }

                        if (jObj.GetValue("rtn", -1) == 0)
                        {
                            // Blocks the thread running the callback for 3 s before polling with
                            // refreshStatusView set.
                            System.Threading.Thread.Sleep(3000);

                            getProgress(true);
                        }

                        enabledStartSync = true;
                    });
            else if (cloudType == CloudType.DropBox)
            {
                // Picks resume or start from the last polled Account.Status, so a pause set by
                // stopDropBoxSyncing is resumed rather than restarted.
                if (Account.Status == "pause")
                    ZendafenAPI.resumeDropBoxSync(info, Account.Email, (JObject jObj, HttpResponseHeaders headers, WebHeaderCollection wcHeaders) =>
                    {
                        // Waits 3 s, polls and re-enables the button for any reply, null included.
                        System.Threading.Thread.Sleep(3000);

                        getProgress(true);

                        enabledStartSync = true;
                    });
                else
                    ZendafenAPI.startDropBoxSync(info, Account.Email, (JObject jObj, HttpResponseHeaders headers, WebHeaderCollection wcHeaders) =>
                    {
                        // A fresh start polls at once, without a wait, and re-enables the button
                        // for any reply.
                        getProgress(true);

                        enabledStartSync = true;

                    });
            }
                
        }

        /// <summary>
        /// Bound to stopSync; other cloud types do nothing.
        /// </summary>
        public void stopSyncing(object obj)
        {
            if (cloudType == CloudType.GoogleDrive)
                stopGoogleDriveSyncing(obj);
            else if (cloudType == CloudType.DropBox)
                stopDropBoxSyncing(obj);
        }

        public void stopGoogleDriveSyncing(object obj)
        {
            if (serverInfoManager.instance.ActiveServer == null)
            {
                return;
            }

            FCInfo info = serverInfoManager.instance.ActiveServer.shallowCopy();

            // A null reply leaves the stop button disabled; any other reply re-enables it, after a
            // 3 s wait and a poll when rtn is 0.
            enabledStopSync = false;

            ZendafenAPI.stopGoogleDriveSync(info, Account.Email, (JObject jObj, HttpResponseHeaders headers, WebHeaderCollection wcHeaders) =>
                {
                    if (jObj == null) { return; }

                    if (jObj.GetValue("rtn", -1) == 0)
                    {
                        System.Threading.Thread.Sleep(3000);

                        getProgress(true);
                    }

                    enabledStopSync = true;
                });
        }

        public void stopDropBoxSyncing(object obj)
        {
            if (serverInfoManager.instance.ActiveServer == null)
            {
                return;
            }

            FCInfo info = serverInfoManager.instance.ActiveServer.shallowCopy();

            enabledStopSync = false;

            // Dropbox stops by pausing, which is why startSyncing resumes on a pause status; a
            // successful pause waits 5 s, not 3, before polling.
            ZendafenAPI.pauseDropBoxSync(info, Account.Email, (JObject jObj, HttpResponseHeaders headers, WebHeaderCollection wcHeaders) =>
            {
                if (jObj == null) { return; }

                if (jObj.GetValue("rtn", -1) == 0)
                {
                    System.Threading.Thread.Sleep(5000);

                    getProgress(true);
                }

                enabledStopSync = true;
            });
        }

        void stopBinding(object obj)
        {
            // Unbinds after the user confirms; cloud types other than Google Drive and Dropbox do
            // nothing.
            if (cloudType == CloudType.GoogleDrive)
                stopGoogleDriveBinding(obj);
            else if (cloudType == CloudType.DropBox)
                stopDropBoxBinding(obj);
        }

        void stopGoogleDriveBinding(object obj)
        {
            //show dialog first
            messageDialog dlg = new messageDialog(Resources.more_stopsyncing, Resources.more_breakgd_what, Resources.more_stopsyncing, Resources.com_cancel, true);
            dlg.Owner = Application.Current.MainWindow;
            dlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // Modal; only a true DialogResult goes on. The server check comes after the dialog, so
            // with no active server a confirmed choice ends without a message.
            dlg.ShowDialog();
            if (dlg.DialogResult == true)
            {
                if (serverInfoManager.instance.ActiveServer == null)
                {
                    return;
                }

                FCInfo info = serverInfoManager.instance.ActiveServer.shallowCopy();

                mainWindowHelper.instance.showBusyIndicator();

                ZendafenAPI.stopGoogleDriveBind(info, Account.Email, (JObject jObj, HttpResponseHeaders headers, WebHeaderCollection wcHeaders) =>
                {
                    mainWindowHelper.instance.hideBusyIndicator();

                    if (jObj == null) { return; }

                    int rtn = jObj.GetValue("rtn", -1);
                    string res_status = jObj.GetValue("status", "");
                    // Needs both rtn 0 and status "ok"; any other reply only hides the busy
                    // indicator, with no message.
                    if (rtn == 0 && res_status == "ok")
                    {
                        removeBindingFolder(CloudType.GoogleDrive);
                    }
                });
            }
        }

        void stopDropBoxBinding(object obj)
        {
            //show dialog first
            messageDialog dlg = new messageDialog(Resources.more_stopsyncing, Resources.more_breakdropbox_what, Resources.more_stopsyncing, Resources.com_cancel, true);
            dlg.Owner = Application.Current.MainWindow;
            dlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            dlg.ShowDialog();
            if (dlg.DialogResult == true)
            {
                if (serverInfoManager.instance.ActiveServer == null)
                {
                    return;
                }

                FCInfo info = serverInfoManager.instance.ActiveServer.shallowCopy();

                mainWindowHelper.instance.showBusyIndicator();

                ZendafenAPI.stopDropBoxBind(info, Account.Email, (JObject jObj, HttpResponseHeaders headers, WebHeaderCollection wcHeaders) =>
                {
                    mainWindowHelper.instance.hideBusyIndicator();

                    if (jObj == null) { return; }

                    int rtn = jObj.GetValue("rtn", -1);
                    string res_status = jObj.GetValue("status", "");
                    // As for Google Drive, only rtn 0 with status "ok" goes on to the completion
                    // notice.
                    if (rtn == 0 && res_status == "ok")
                    {
                        removeBindingFolder(CloudType.DropBox);
                    }
                });
            }
        }
        void showStopBindingComplete()
        {

            // Posted to the dispatcher because it is reached from a reply callback and opens a
            // window. The text is chosen by Account.cloudType, and any type other than Google
            // Drive gets the Dropbox wording.
            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
            {
                string content = "";
                if (Account.cloudType == CloudType.GoogleDrive)
                    content = string.Format(Resources.more_synccancel_done, Account.Email);
                else
                    content = string.Format(Resources.more_dropbox_synccancel_done, Account.Email);

                messageDialog dlg = new messageDialog(Resources.more_synccancel, content, false);
                dlg.Owner = Application.Current.MainWindow;
                dlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                dlg.ShowDialog();
                // Only a true result goes on to the accounts page.
                if (dlg.DialogResult == true)
                {
                    if (this.navAccountsView != null)
                        this.navAccountsView();
                }

            }));

        }

        void showDetailsMessage(object obj)
        {
            // Opens the sync details dialog modally over the main window.
            publicCloudSyncDetailsDialog dlg = new publicCloudSyncDetailsDialog();
            dlg.Owner = Application.Current.MainWindow;
            dlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            dlg.ShowDialog();
        }

        void removeBindingFolder(CloudType type)
        {
            // Returns with no message when no server is active; otherwise it ends in the
            // completion notice, whatever the cloud type.
            if (serverInfoManager.instance.ActiveServer == null) { return; }

            switch (type)
            {
                case CloudType.GoogleDrive:
                    break;
                case CloudType.DropBox:
                    break;
                case CloudType.AmazonS3:
                    break;
                case CloudType.OneDrive:
                    break;
            }
            showStopBindingComplete();
        }
    }
}
