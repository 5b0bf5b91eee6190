/*
 * Keeps an in-memory list of cloud accounts for display and tracks which one is current.
 * AccountItem holds the fields for one account. PublicCloudMgr, reached through a lazily created
 * Instance, stores each item twice: in an ObservableCollection for bound views and in a dictionary
 * keyed by Email for lookups. setAllAccounts replaces both stores together. setCurrentAccount adds
 * a missing mail to both stores before making it current.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;

namespace SyvoTra.Module.PublicCloudMgr
{
    public class AccountItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public CloudType cloudType { get; set; }

        public bool isAddAccount { get; set; }
        public string Email { get; set; }
        public string AccStatus { get; set; }
        public string AccountName { get; set; }
        public string Name { get; set; }
        public string photoLink { get; set; }
        public string Status { get; set; }

        public string TotalItems { get; set; }
        public string SyncedItems { get; set; }
        public string SyncedSize { get; set; }

        public double Percentage { get; set; }

        public long TotalFile { get; set; }
        public long TotalSize { get; set; }
        public long TotalDLSize { get; set; }

        public string SyncTime { get; set; }


        public long LocalItem { get; set; }

        public long LocalSize { get; set; }

        public string LocalItemString { get; set; }
        public string LocalSizeString { get; set; }


        /// <summary>
        /// Computed on each read and Visible only when AccStatus is exactly "reauth", using a
        /// case-sensitive comparison.
        /// </summary>
        public Visibility visProblem {

            get {
                if(AccStatus == "reauth")
                {
                    return Visibility.Visible;
                }
                return Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Strings start non-null, so the "reauth" comparison and bindings never meet null.
        /// </summary>
        public AccountItem()
        {
            cloudType = CloudType.GoogleDrive;
            Email = "x@x.x";
            AccountName = "";
            photoLink = "";
            Status = "";
            TotalItems = "";
            SyncedItems = "";
            SyncedSize = "";
            AccStatus = "";
            SyncTime = "";
            LocalItem = 0;
            LocalSize = 0;
            LocalItemString = "0";
            LocalSizeString = "";
        }

    }

    class PublicCloudMgr
    {

        private static PublicCloudMgr instance;

        public bool needGoogleDriveAuth;
        public bool needDropBoxAuth;

        /// <summary>
        /// accounts and accountDic must hold the same items, so every method here changes both
        /// together.
        /// </summary>
        ObservableCollection<AccountItem> accounts;

        Dictionary<string, AccountItem> accountDic;

        /// <summary>
        /// Starts as a placeholder that is in neither store, so getCurrentAccount never returns
        /// null.
        /// </summary>
        AccountItem currentAccount;

        public static PublicCloudMgr Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new PublicCloudMgr();
                }
                return instance;
            }
        }

        public PublicCloudMgr()
        {
            accounts = new ObservableCollection<AccountItem>();
            accountDic = new Dictionary<string, AccountItem>();
            currentAccount = new AccountItem();
        }

        public ObservableCollection<AccountItem> getAllAccounts()
        {
            return accounts;
        }

        /// <summary>
        /// A repeated or null Email makes accountDic.Add throw after that item already went into
        /// accounts. The list is then one longer than the dictionary, and later items are skipped.
        /// </summary>
        public void setAllAccounts(IEnumerable<AccountItem> list)
        {
            clearAllAccounts();
            foreach (AccountItem item in list)
            {
                accounts.Add(item);
                accountDic.Add(item.Email, item);
            }
        }

        public void clearAllAccounts()
        {
            accounts.Clear();
            accountDic.Clear();
        }

        public AccountItem getCurrentAccount()
        {
            return currentAccount;
        }

        public void setCurrentAccount(string mail)
        {
            if (!accountDic.ContainsKey(mail))
            {
                AccountItem item = new AccountItem();
                item.Email = mail;
                // The text before the first '@' becomes AccountName. A mail without '@' keeps the
                // whole string, because Split then returns one element.
                item.AccountName = mail.Split('@')[0];
                item.isAddAccount = false;
                accounts.Add(item);
                accountDic.Add(mail, item);
            }

            // An existing mail reuses its stored item, so repeated calls add no duplicates.
            currentAccount = accountDic[mail];
        }
    }
   
}
