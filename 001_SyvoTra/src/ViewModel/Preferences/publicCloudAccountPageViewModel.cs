/*
 * Drives the preferences page where the user picks or binds a Google Drive or Dropbox account on
 * the active server, with the provider chosen by the cloudType field. checkAccount asks the server
 * for the bound accounts. It then either fills Accounts, which lives in the PublicCloudMgr
 * singleton, and shows the account view, or goes straight to login. login requests an auth URL and
 * raises navWebViewEventHandler so the view can open it. The view then hands the resulting code to
 * bindAccount, which binds the account, starts auto sync, records it as the current account and
 * raises navDetailViewEventHandler. Server failures show a warning through dialog, and some of
 * them also raise navGoBackEventHandler.
 */
using SyvoTra.Helpers;
using SyvoTra.Model;
using SyvoTra.Module;
using SyvoTra.Module.Dialog;
using SyvoTra.Module.httpAPI;
using SyvoTra.Module.PublicCloudMgr;
using CommonClass;
using System;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Net.Http.Headers;
using System.Windows;
using Newtonsoft.Json.Linq;

namespace SyvoTra.ViewModel.Preferences
{
    public class publicCloudAccountPageViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Raised with a Uri boxed as object, pointing at the authorization page whose address the
        /// server returned as auth_url.
        /// </summary>
        public delegate void navWebViewHandler(object Url);
        public event navWebViewHandler navWebViewEventHandler;

        /// <summary>
        /// Raised when the flow should leave this page: a denied code, a non-ok server reply, or a
        /// failed bind or sync.
        /// </summary>
        public delegate void navGoBackHandler();
        public event navGoBackHandler navGoBackEventHandler;

        /// <summary>
        /// Raised after a successful bind, when the page should move on to the detail view for the
        /// newly bound account.
        /// </summary>
        public delegate void navDetailViewHandler();
        public event navDetailViewHandler navDetailViewEventHandler;

        /// <summary>
        /// Backed by PublicCloudMgr.Instance rather than a field, so every reader of that singleton
        /// sees the list set here; only the setter raises PropertyChanged.
        /// </summary>
        public ObservableCollection<AccountItem> Accounts
        {
            get
            {
                return PublicCloudMgr.Instance.getAllAccounts();
            }
            set
            {

                PublicCloudMgr.Instance.setAllAccounts(value);
                RaisePropertyChanged("Accounts");
            }
        }

        /// <summary>
        /// Set to true only when the published list holds more than the add-account placeholder.
        /// </summary>
        private bool accountViewVisible = false;
        public bool AccountViewVisible
        {
            get { return accountViewVisible; }
            set
            {
                accountViewVisible = value;
                RaisePropertyChanged("AccountViewVisible");
            }
        }
        /// <summary>
        /// Recomputed from cloudType on every read and empty for any other type; because cloudType
        /// is a plain field, no change notification is raised for this property.
        /// </summary>
        public string cloudTitle {
            get
            {
                if (cloudType == CloudType.DropBox)
                    return Properties.Resources.more_dropboxsync;
                else if (cloudType == CloudType.GoogleDrive)
                    return Properties.Resources.more_gds;
                return "";
            }
        }
        /// <summary>
        /// Set to true by the login callbacks just before navWebViewEventHandler is raised; nothing
        /// in this class sets it back to false.
        /// </summary>
        private bool webViewVisible = false;
        public bool WebViewVisible
        {
            get { return webViewVisible; }
            set
            {
                webViewVisible = value;
                RaisePropertyChanged("WebViewVisible");
            }
        }

        /// <summary>
        /// Must be set before login or bindAccount runs, because both branch on this field;
        /// checkAccount takes the type as a parameter and does not set it.
        /// </summary>
        public CloudType cloudType;
        public Dialog dialog;

        public publicCloudAccountPageViewModel()
        {
            dialog = new Dialog();
        }

        /// <summary>
        /// Types other than GoogleDrive and DropBox are ignored.
        /// </summary>
        public void checkAccount(CloudType type) {
            if (type == CloudType.GoogleDrive)
            {
                checkGoogleDriveAccount();
            }
            
           else if (type == CloudType.DropBox)
            {
                checkDropBoxAccount();
            }
        }

        public void checkGoogleDriveAccount() {
            // The flag is cleared before login, so it forces a login only once; the next check
            // goes back to asking the server for the bound list.
            if (PublicCloudMgr.Instance.needGoogleDriveAuth)
            {
                PublicCloudMgr.Instance.needGoogleDriveAuth = false;
                login();
                return;
            }
            // Without an active server the method returns silently, with no dialog and no
            // navigation.
            if (serverInfoManager.instance.ActiveServer == null)
                return;
            ZendafenAPI.listDropBoxBindList(serverInfoManager.instance.ActiveServer.shallowCopy(), (jObj, headers, wcHeaders) =>
            {
                // 請檢查與主機連線
                if (jObj == null)
                {
                   dialog.Msg(Properties.Resources.com_warning, Properties.Resources.errorcodemsg3039, false,null);
                    return;
                }

                // Success needs rtn equal to 0 and status equal to "ok" together; any other
                // combination takes the warning-and-go-back branch.
                int rtn = jObj.GetValue<int>("rtn", -1);
                string status = jObj.GetValue<string>("status", "");
                int account_num = jObj.GetValue<int>("account_num", -1);
                if (rtn == 0 && status == "ok")
                {
                    // A count of zero or less, including the -1 default requested above, skips the
                    // list and starts login directly.
                    if (account_num <= 0)
                    {
                        login();
                        return;
                    }
                    Newtonsoft.Json.Linq.JToken account = jObj.GetValue("account");
                    // If account is absent, the callback ends without showing anything or starting
                    // login.
                    if (account == null)
                        return;
                    ObservableCollection<AccountItem> listObj = new ObservableCollection<AccountItem>();
                    // Index 0 is a placeholder tile marked isAddAccount, with the literal Email
                    // "AddAccount", placed ahead of the real accounts.
                    AccountItem obj = new AccountItem();
                    obj.Email = "AddAccount";
                    obj.isAddAccount = true;
                    listObj.Add(obj);
                    foreach (Newtonsoft.Json.Linq.JToken groupItem in account)
                    {
                        string cloudType = groupItem.GetValue<string>("cloud_type", "");

                        // Only entries whose cloud_type is exactly "google" are kept; others are
                        // skipped.
                        if (cloudType != "google")
                            continue;
                        AccountItem accItem = new AccountItem();
                        accItem.Email = groupItem.GetValue<string>("email", "");
                        accItem.AccStatus = groupItem.GetValue<string>("account_status", "");
                        if (accItem.Email.Contains("@"))
                        {
                            string[] aa = accItem.Email.Split('@');
                            accItem.AccountName = aa[0];
                        }

                        accItem.Name = groupItem.GetValue<string>("name", "");
                        accItem.photoLink = groupItem.GetValue<string>("photo_url", "");
                        // An empty photo_url is replaced by the local default profile image path.
                        if (accItem.photoLink == "")
                            accItem.photoLink = imageCacheHelper.instance.getDefaultProfileImagePath();
                        accItem.isAddAccount = false;
                        listObj.Add(accItem);
                        
                    }
                    // Removing index 0 drops the add-account placeholder once there are three real
                    // accounts: the placeholder plus 3 accounts gives 4 items, leaving 3; with 2
                    // accounts the count is 3 and the placeholder stays.
                    if (listObj.Count >= 4)
                        listObj.RemoveAt(0);
                    // The list is published through the WPF dispatcher, where the Accounts setter
                    // stores it in PublicCloudMgr and raises PropertyChanged; a count of 1 means
                    // only the placeholder is left, so login starts instead.
                    Application.Current.Dispatcher.BeginInvoke(new Action(()=> {
                        this.Accounts = listObj;
                        if (this.Accounts.Count > 1) {
                            AccountViewVisible = true;
                        }
                        else
                        {
                            login();
                        }
                    }));
                }
                else
                {
                    Application.Current.Dispatcher.BeginInvoke(new Action(() => {
                        dialog.Msg(Properties.Resources.com_warning, Properties.Resources.login_createconnection_fail, false, null);
                        navGoBackEventHandler?.Invoke();
                    }));
                }

            });
        }
        /// <summary>
        /// Same flow as checkGoogleDriveAccount, but driven by needDropBoxAuth, keeping only
        /// dropbox entries and using a different message for a null reply.
        /// </summary>
        public void checkDropBoxAccount()
        {
            if (PublicCloudMgr.Instance.needDropBoxAuth)
            {
                PublicCloudMgr.Instance.needDropBoxAuth = false;
                login();
                return;
            }
            if (serverInfoManager.instance.ActiveServer == null)
                return;
            ZendafenAPI.listDropBoxBindList(serverInfoManager.instance.ActiveServer.shallowCopy(), (jObj, headers, wcHeaders) =>
            {
                // 請檢查與主機連線
                if (jObj == null)
                {
                    dialog.Msg(Properties.Resources.com_warning, Properties.Resources.login_createconnection_fail, false, null);
                    return;
                }

                int rtn = jObj.GetValue<int>("rtn", -1);
                string status = jObj.GetValue<string>("status", "");
                int account_num = jObj.GetValue<int>("account_num", -1);
                if (rtn == 0 && status == "ok")
                {
                    if (account_num <= 0)
                    {
                        login();
                        return;
                    }
                    Newtonsoft.Json.Linq.JToken account = jObj.GetValue("account");
                    if (account == null)
                        return;
                    ObservableCollection<AccountItem> listObj = new ObservableCollection<AccountItem>();
                    AccountItem obj = new AccountItem();
                    obj.Email = "AddAccount";
                    obj.isAddAccount = true;
                    listObj.Add(obj);
                    foreach (Newtonsoft.Json.Linq.JToken groupItem in account)
                    {
                        string cloudType = groupItem.GetValue<string>("cloud_type", "");

                        // Filters on the literal "dropbox" cloud_type; the placeholder and the
                        // four-item trim below follow the same rules as the Google Drive path.
                        if (cloudType != "dropbox")
                            continue;
                        AccountItem accItem = new AccountItem();
                        accItem.Email = groupItem.GetValue<string>("email", "");
                        accItem.AccStatus = groupItem.GetValue<string>("account_status", "");
                        if (accItem.Email.Contains("@"))
                        {
                            string[] aa = accItem.Email.Split('@');
                            accItem.AccountName = aa[0];
                        }

                        accItem.Name = groupItem.GetValue<string>("name", "");
                        accItem.photoLink = groupItem.GetValue<string>("photo_url", "");
                        if (accItem.photoLink == "")
                            accItem.photoLink = imageCacheHelper.instance.getDefaultProfileImagePath();
                        accItem.isAddAccount = false;
                        listObj.Add(accItem);

                    }
                    if (listObj.Count >= 4)
                        listObj.RemoveAt(0);
                    Application.Current.Dispatcher.BeginInvoke(new Action(() => {
                        this.Accounts = listObj;
                        if (this.Accounts.Count > 1)
                        {
                            AccountViewVisible = true;
                        }
                        else
                        {
                            login();
                        }
                    }));
                }
                else
                {
                    Application.Current.Dispatcher.BeginInvoke(new Action(() => {
                        dialog.Msg(Properties.Resources.com_warning, Properties.Resources.login_createconnection_fail, false, null);
                        navGoBackEventHandler?.Invoke();
                    }));
                }

            });
        }

        /// <summary>
        /// Branches on the cloudType field, not on any argument, so it follows whichever provider
        /// this page was set to.
        /// </summary>
        public void login()
        {

            if (cloudType == CloudType.GoogleDrive)
            {
                loginGoogleDrive();
            }
            
            else if (cloudType == CloudType.DropBox)
            {
                loginDropBox();
            }
        }
        public void loginGoogleDrive()
        {
            if (serverInfoManager.instance.ActiveServer == null)
                return;
            // A null reply ends the flow here with no message, whereas the Dropbox variant shows a
            // warning.
            ZendafenAPI.authGoogleDrive(serverInfoManager.instance.ActiveServer.shallowCopy(), (jObj, headers, wcHeaders) =>
            {
                if (jObj == null)
                {
                    return;
                }

                int rtn = jObj.GetValue<int>("rtn", -1);
                string status = jObj.GetValue<string>("status", "");
                if (rtn == 0 && status == "ok")
                {
                    string authUrl = jObj.GetValue<string>("auth_url", "");
                    // A successful reply without auth_url does nothing further, so the web view
                    // stays hidden.
                    if (authUrl == "")
                        return;
                    // The web view is made visible before the navigation event is raised; new Uri
                    // throws UriFormatException if auth_url is not a valid absolute URI.
                    this.WebViewVisible = true;
                    navWebViewEventHandler?.Invoke(new Uri(authUrl));

                }
                else
                {
                    Application.Current.Dispatcher.BeginInvoke(new Action(() => {
                        dialog.Msg(Properties.Resources.com_warning, Properties.Resources.login_createconnection_fail, false, null);
                        navGoBackEventHandler?.Invoke();
                    }));
                }

            });
        }

        public void loginDropBox()
        {
            if (serverInfoManager.instance.ActiveServer == null)
                return;
            ZendafenAPI.authDropBox(serverInfoManager.instance.ActiveServer.shallowCopy(), (jObj, headers, wcHeaders) =>
            {
                // 請檢查與主機連線
                if (jObj == null)
                {
                    dialog.Msg(Properties.Resources.com_warning, Properties.Resources.errorcodemsg3039, false, null);
                    return;
                }

                int rtn = jObj.GetValue<int>("rtn", -1);
                string status = jObj.GetValue<string>("status", "");
                if (rtn == 0 && status == "ok")
                {
                    string authUrl = jObj.GetValue<string>("auth_url", "");
                    if (authUrl == "")
                        return;
                    this.WebViewVisible = true;
                    navWebViewEventHandler?.Invoke(new Uri(authUrl));

                }
                else
                {
                    Application.Current.Dispatcher.BeginInvoke(new Action(() => {
                        dialog.Msg(Properties.Resources.com_warning, Properties.Resources.login_createconnection_fail, false, null);
                        navGoBackEventHandler?.Invoke();
                    }));
                }

            });
        }

        /// <summary>
        /// Null or empty codes are ignored; the literal "denied" sends the page back without any
        /// server call; any other code is bound for the provider in cloudType.
        /// </summary>
        public void bindAccount(string code) {
            if (code == null || code == "")
                return;
            else if (code == "denied") {
                navGoBackEventHandler?.Invoke();
                return;
            }
            if (cloudType == CloudType.GoogleDrive)
            {
                bindGoogleDriveAccount(code);
            }
            else if (cloudType == CloudType.DropBox)
            {
                bindDropBoxAccount(code);
            }
        }

        public void bindGoogleDriveAccount(string code) {

            if (serverInfoManager.instance.ActiveServer == null)
                return;
            // The connection info is taken once, and the same object is used for both the bind and
            // the follow-up sync request.
            FCInfo connectionInfo = serverInfoManager.instance.ActiveServer.shallowCopy();
            ZendafenAPI.bindGoogleDriveAccount(connectionInfo, code, (jObj, headers, wcHeaders) =>
            {
                // The busy indicator is hidden first thing in the callback, so it is cleared on a
                // null reply and on every outcome below.
                mainWindowHelper.instance.hideBusyIndicator();
                // 請檢查與主機連線
                if (jObj == null)
                {
                    dialog.Msg(Properties.Resources.com_warning, Properties.Resources.more_gd_validate_fail, false, null);
                    return;
                }

                int rtn = jObj.GetValue<int>("rtn", -1);
                string status = jObj.GetValue<string>("status", "");
                // A reply that is not rtn 0 with status "ok" falls through with no message and no
                // navigation.
                if (rtn == 0 && status == "ok")
                {
                    string email = jObj.GetValue<string>("email", "");
                    // The email returned by the bind must contain '@' before auto sync is started
                    // for it; otherwise the validation warning is shown and the page goes back.
                    if (email.Contains("@"))
                    {
                        ZendafenAPI.startGoogleDriveSync(connectionInfo, email, (jObjA, headersA, wcHeadersA) =>
                        {
                            if (jObjA == null)
                                return;

                            int rtnA = jObjA.GetValue<int>("rtn", -1);
                            string statusA = jObjA.GetValue<string>("status", "");
                            // Only a successful sync reply leads to the detail view; a null reply
                            // ends silently.
                            if (rtnA == 0 && statusA == "ok")
                            {
                                // BeginInvoke only queues the update, so navDetailViewEventHandler
                                // below may run before the current account is set and tagged with
                                // cloudType.
                                Application.Current.Dispatcher.BeginInvoke(new Action(() => {
                                    PublicCloudMgr.Instance.setCurrentAccount(email);
                                    PublicCloudMgr.Instance.getCurrentAccount().cloudType = this.cloudType;
                                })
                                );
                                navDetailViewEventHandler?.Invoke();
                            }
                            else
                            {
                                dialog.Msg(Properties.Resources.com_warning, Properties.Resources.more_gd_startsync_fail, false, null);
                                navGoBackEventHandler?.Invoke();
                            }

                        });
                    }
                    else
                    {
                        dialog.Msg(Properties.Resources.com_warning, Properties.Resources.more_gd_validate_fail, false, null);
                        navGoBackEventHandler?.Invoke();
                    }
                }

            });
        }
        public void bindDropBoxAccount(string code)
        {

            if (serverInfoManager.instance.ActiveServer == null)
                return;
            FCInfo connectionInfo = serverInfoManager.instance.ActiveServer.shallowCopy();
            ZendafenAPI.bindDropBoxAccount(connectionInfo, code, (jObj, headers, wcHeaders) =>
            {
                mainWindowHelper.instance.hideBusyIndicator();
                // 請檢查與主機連線
                if (jObj == null)
                {
                    dialog.Msg(Properties.Resources.com_warning, Properties.Resources.more_dropbox_validate_fail, false, null);
                    return;
                }

                int rtn = jObj.GetValue<int>("rtn", -1);
                string status = jObj.GetValue<string>("status", "");
                if (rtn == 0 && status == "ok")
                {
                    string email = jObj.GetValue<string>("email", "");
                    if (email.Contains("@"))
                    {
                        // The sync request is sent with a null callback, so the flow moves on to
                        // the detail view without waiting for or checking its reply, unlike the
                        // Google Drive path.
                        ZendafenAPI.startDropBoxSync(connectionInfo, email, null);
                        Application.Current.Dispatcher.BeginInvoke(new Action(() => {
                            // setCurrentAccount must run before getCurrentAccount so that the
                            // cloudType tag lands on the account just bound.
                            PublicCloudMgr.Instance.setCurrentAccount(email);
                            PublicCloudMgr.Instance.getCurrentAccount().cloudType = this.cloudType;
                        })
                                );
                        navDetailViewEventHandler?.Invoke();
                    }
                    else
                    {
                        dialog.Msg(Properties.Resources.com_warning, Properties.Resources.more_dropbox_validate_fail, false, null);
                        navGoBackEventHandler?.Invoke();
                    }
                }

            });
        }
    }
}
