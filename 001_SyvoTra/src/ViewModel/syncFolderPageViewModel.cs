/*
 * Backs a page where the user picks which server folders to sync and which local folder to sync
 * into. refreshSyncData reads the saved selections from SyncAgentDB, then starts asynchronous
 * metadata requests. Their callbacks fill per-source lists under listLock and call
 * generateFullList, which rebuilds the bound SyncFoldersList on the UI dispatcher. A virtual
 * "shared" node is rebuilt whenever the shared-data manager signals an update. Nodes are marked
 * selected by matching their Folder strings against the saved rows. NavSync writes the selection
 * back to the database and validates the local path before storing it and handing it to the sync
 * agent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Headers;
using System.Net;
using System.ComponentModel;
using System.Collections.ObjectModel;

namespace SyvoTra.ViewModel
{
    using Helpers;
    using CommonClass;
    using Model;
    using Model.baseModel;
    using Module.httpAPI;
    using Newtonsoft.Json.Linq;
    using Module.SyncAgent;
    using System.Windows;
    using View.dialog;
    using Properties;
    using Module.SettingMgr;

    public class syncFolderPageViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Name and path of the virtual root that groups folders shared to the user. The path uses
        /// the same leading-backslash form as other Folder values, so saved selections can match
        /// it.
        /// </summary>
        public const string SHARE_NODE_NAME = "shared";
        public const string SHARE_NODE_PATH = @"\shared";

        #region Commands
        public RelayCommand cmdNavSync { get; set; }
        public RelayCommand cmdSelectSyncFolder { get; set; }
        #endregion

        /// <summary>
        /// Guards the per-source lists, the share node and _syncFoldersList. HTTP callbacks write
        /// these, and generateFullList and storeMultiSelectSyncPath read them.
        /// </summary>
        private System.Object listLock = new System.Object();

        /// <summary>
        /// Rows previously saved for the current e-mail and server. checkIsSelectedInDB only
        /// consults this list, so it must be loaded before the metadata callbacks run.
        /// </summary>
        private List<syncFolderItem> _selectedFoldersInDB;
        private List<syncFolderItem> _rootFolderList;
        /// <summary>
        /// One list per source, each refilled by its own metadata callback and merged into the tree
        /// by generateFullList.
        /// </summary>
        private List<syncFolderItem> _cameraUploadList;
        private List<syncFolderItem> _dropboxList;
        private List<syncFolderItem> _googledriveList;

        private bool _EnableSaveBtn;
        /// <summary>
        /// Virtual root for shared folders; stays null until the first shared-data update builds
        /// it.
        /// </summary>
        private syncFolderItem _shareNode;

        /// <summary>
        /// Starts as C:\ until the constructor reads the stored path.
        /// </summary>
        private string _syncpath = "C:\\";

        private ObservableCollection<syncFolderItem> _syncFoldersList;


        public syncFolderPageViewModel()
        {
            cmdNavSync = new RelayCommand(NavSync);
            cmdSelectSyncFolder = new RelayCommand(SelectSyncFolder);

            // Falls back to an Apollo2 folder under the user profile, e.g. <profile>\Apollo2, when
            // nothing is stored.
            string strSyncPath = SyncAgentDB.get_local_syncfolder();
            if (strSyncPath == null || strSyncPath == "")
            {
                strSyncPath = System.Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + @"\Apollo2";
            }
            this.strSyncPath = strSyncPath;

            // From here on, each shared-data update rebuilds the share node and then the whole
            // tree.
            memberSharedDataManager.Instance.DataUpdatedEventHandler += shareDataUpdatedHandler;

        }
        public string strSyncPath
        {
            get { return _syncpath; }
            set
            {
                _syncpath = value;
                // Only the empty string is replaced with C:\; a null value is kept as is.
                if (_syncpath == "") _syncpath = "C:\\";
                RaisePropertyChanged("strSyncPath");
            }
        }

        public bool EnableSaveBtn
        {
            get { return _EnableSaveBtn; }
            set
            {
                _EnableSaveBtn = value;
                RaisePropertyChanged("EnableSaveBtn");
            }
        }

        public ObservableCollection<syncFolderItem> SyncFoldersList
        {
            get
            {
                return _syncFoldersList;
            }
            set
            {
                _syncFoldersList = value;
                RaisePropertyChanged("SyncFoldersList");
            }
        }

        /// <summary>
        /// Same lookup and fallback as the constructor, used to re-read the stored path after
        /// construction.
        /// </summary>
        public void getSyncPath()
        {
            string strSyncPath = SyncAgentDB.get_local_syncfolder();
            if (strSyncPath == null || strSyncPath == "")
            {
                strSyncPath = System.Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + @"\Apollo2";
            }
            this.strSyncPath = strSyncPath;
        }

        /// <summary>
        /// The order matters here. Saved selections are loaded first because the metadata callbacks
        /// started below mark nodes against them. Each callback rebuilds the tree on its own, so
        /// the view may refresh several times as responses arrive.
        /// </summary>
        public void refreshSyncData()
        {
            if (serverInfoManager.instance.ActiveServer != null)
                _selectedFoldersInDB = SyncAgentDB.get_multi_select_sync(serverInfoManager.instance.login_email, serverInfoManager.instance.ActiveServer.uuid);
            if (serverInfoManager.instance.ActiveServer != null)
                memberSharedDataManager.Instance.updateData(serverInfoManager.instance.ActiveServer.uuid);
            getRootFolders();
            getCamereUploadData();
        }

        public void clearTreeView()
        {
            // Writes the field directly instead of through the setter and then raises the change
            // once. The save button is disabled along with the cleared tree.
            _syncFoldersList = null;
            EnableSaveBtn = false;
            RaisePropertyChanged("SyncFoldersList");
        }

        #region get data
        /// <summary>
        /// Loads the server's top-level folders. Entries named Google Drive or Dropbox are dropped
        /// before they reach _rootFolderList.
        /// </summary>
        private void getRootFolders()
        {
            if (serverInfoManager.instance.ActiveServer == null) return;

            FCInfo fcInfo = serverInfoManager.instance.ActiveServer;
            ZendafenAPI.zendafenLoadMetadata(fcInfo, fcInfo.getRootFolder(), false, 0, 0, 1, false, false, delegate (JObject jObj, HttpResponseHeaders headers, WebHeaderCollection wcHeaders)
            {
                // The defaults of -1 and the empty string make a missing rtn or status count as
                // failure. On failure the previous list and tree are left untouched.
                int rtn = jObj.GetValue<int>("rtn", -1);
                string status = jObj.GetValue<string>("status", "");
                if (rtn == 0 && "ok" == status)
                {

                    lock (listLock)
                    {
                        if (_rootFolderList == null) _rootFolderList = new List<syncFolderItem>();
                        // The list is cleared before parsing. If the response lacks "list", the
                        // early return below leaves it empty and also skips generateFullList.
                        _rootFolderList.Clear();

                        JToken jArrLst = jObj.GetValue("list");
                        if (jArrLst == null) { return; }

                        foreach (JToken jArrItem in jArrLst)
                        {
                            syncFolderItem nodeFolder = syncFolderItem.factoryViaMedata((JObject)jArrItem, fcInfo.uuid, fcInfo.modelID == 1);
                            if (nodeFolder == null ||
                                nodeFolder.Name == "Google Drive" ||
                                nodeFolder.Name == "Dropbox")
                            {
                                continue;
                            }

                            // Runs after the node is built, so its Folder is already set for the
                            // comparison.
                            this.checkIsSelectedInDB(nodeFolder);
                            nodeFolder.parentVM = this;
                            _rootFolderList.Add(nodeFolder);
                        }
                    }
                    // Called outside the lock because generateFullList only queues work on the
                    // dispatcher, and that work takes the lock itself.
                    this.generateFullList();
                }
            });
        }

        private void getCamereUploadData()
        {
            if (serverInfoManager.instance.ActiveServer == null) return;

            FCInfo fcInfo = serverInfoManager.instance.ActiveServer;
            // Produces, e.g., <root>/Camera_Upload from the server's root folder string.
            string strPath = string.Format("{0}/{1}", fcInfo.getRootFolder(), "Camera_Upload");
            ZendafenAPI.zendafenLoadMetadata(fcInfo, strPath, false, 0, 0, 1, false, false, delegate (JObject jObj, HttpResponseHeaders headers, WebHeaderCollection wcHeaders)
            {
                int rtn = jObj.GetValue<int>("rtn", -1);
                string status = jObj.GetValue<string>("status", "");
                if (rtn == 0 && "ok" == status)
                {
                    lock (listLock)
                    {
                        if (_cameraUploadList == null) _cameraUploadList = new List<syncFolderItem>();
                        _cameraUploadList.Clear();

                        JToken jArrLst = jObj.GetValue("list");
                        if (jArrLst == null) { return; }

                        foreach (JToken jArrItem in jArrLst)
                        {
                            syncFolderItem nodeFolder = syncFolderItem.factoryViaMedata((JObject)jArrItem,
                                fcInfo.uuid,
                                fcInfo.modelID == 1);
                            if (nodeFolder == null) { continue; }
                            // Overwrites Folder with a backslash path under Camera_Upload, e.g.
                            // \Camera_Upload\Phone. This must happen before checkIsSelectedInDB
                            // compares the node against saved rows.
                            nodeFolder.Folder = "\\Camera_Upload\\" + nodeFolder.Name;
                            this.checkIsSelectedInDB(nodeFolder);
                            nodeFolder.parentVM = this;
                            _cameraUploadList.Add(nodeFolder);
                        }
                    }
                    this.generateFullList();
                }
            });
        }

        /// <summary>
        /// Same pattern as getCamereUploadData, but for the Google Drive subtree; its results land
        /// in _googledriveList for generateFullList to attach.
        /// </summary>
        private void getGoogleDriveData()
        {
            if (serverInfoManager.instance.ActiveServer == null) return;

            FCInfo fcInfo = serverInfoManager.instance.ActiveServer;
            string strPath = string.Format("{0}/{1}", fcInfo.getRootFolder(), "Google Drive");
            ZendafenAPI.zendafenLoadMetadata(fcInfo, strPath, false, 0, 0, 1, false, false, delegate (JObject jObj, HttpResponseHeaders headers, WebHeaderCollection wcHeaders)
            {
                int rtn = jObj.GetValue<int>("rtn", -1);
                string status = jObj.GetValue<string>("status", "");
                if (rtn == 0 && "ok" == status)
                {
                    lock (listLock)
                    {
                        if (_googledriveList == null) _googledriveList = new List<syncFolderItem>();
                        _googledriveList.Clear();

                        JToken jArrLst = jObj.GetValue("list");
                        if (jArrLst == null) { return; }

                        foreach (JToken jArrItem in jArrLst)
                        {
                            syncFolderItem nodeFolder = syncFolderItem.factoryViaMedata((JObject)jArrItem,
                                fcInfo.uuid,
                                fcInfo.modelID == 1);
                            if (nodeFolder == null) { continue; }
                            nodeFolder.Folder = "\\Google Drive\\" + nodeFolder.Name;
                            this.checkIsSelectedInDB(nodeFolder);
                            nodeFolder.parentVM = this;
                            _googledriveList.Add(nodeFolder);
                        }
                    }
                    this.generateFullList();
                }
            });
        }

        /// <summary>
        /// Same pattern for the Dropbox subtree, filling _dropboxList with Folder paths of the form
        /// \Dropbox\&lt;name&gt;.
        /// </summary>
        private void getDropboxData()
        {
            if (serverInfoManager.instance.ActiveServer == null) return;

            FCInfo fcInfo = serverInfoManager.instance.ActiveServer;
            string strPath = string.Format("{0}/{1}", fcInfo.getRootFolder(), "Dropbox");
            ZendafenAPI.zendafenLoadMetadata(fcInfo, strPath, false, 0, 0, 1, false, false, delegate (JObject jObj, HttpResponseHeaders headers, WebHeaderCollection wcHeaders)
            {
                int rtn = jObj.GetValue<int>("rtn", -1);
                string status = jObj.GetValue<string>("status", "");
                if (rtn == 0 && "ok" == status)
                {
                    lock (listLock)
                    {
                        if (_dropboxList == null) _dropboxList = new List<syncFolderItem>();
                        _dropboxList.Clear();

                        JToken jArrLst = jObj.GetValue("list");
                        if (jArrLst == null) { return; }

                        foreach (JToken jArrItem in jArrLst)
                        {
                            syncFolderItem nodeFolder = syncFolderItem.factoryViaMedata((JObject)jArrItem,
                                fcInfo.uuid,
                                fcInfo.modelID == 1);
                            if (nodeFolder == null) { continue; }
                            nodeFolder.Folder = "\\Dropbox\\" + nodeFolder.Name;
                            this.checkIsSelectedInDB(nodeFolder);
                            nodeFolder.parentVM = this;
                            _dropboxList.Add(nodeFolder);
                        }
                    }
                    this.generateFullList();
                }
            });
        }

        /// <summary>
        /// Rebuilds the virtual shared root from memberSharedDataManager's shareToMeFolderList.
        /// When shareDataUpdatedHandler calls it, it runs under listLock.
        /// </summary>
        private void generateShareNode()
        {
            if (serverInfoManager.instance.ActiveServer == null) return;
            string uuid = serverInfoManager.instance.ActiveServer.uuid;
            FCInfo fcInfo = serverInfoManager.instance.ActiveServer;

            _shareNode = new syncFolderItem(
                false,
                SHARE_NODE_NAME,
                SHARE_NODE_PATH,
                null, false,
                null);
            // Lowercased, as the selectsync readers look rows up by the lowercased e-mail.
            _shareNode.Email = serverInfoManager.instance.login_email.ToLower();
            // Only the first 8 characters of the server uuid are kept, e.g. abcdefgh1234 becomes
            // abcdefgh; ids of 8 characters or fewer are kept whole.
            _shareNode.Uuid = (uuid.Length > 8) ? uuid.Substring(0, 8) : uuid;
            _shareNode.parentVM = this;

            foreach (sharedFolderItem rootShareFolder in memberSharedDataManager.Instance.shareToMeFolderList)
            {
                // Share paths arrive with forward slashes. Converting them, e.g. /team/docs to
                // \team\docs, lets checkIsSelectedInDB match saved Folder values.
                string strFolder = rootShareFolder.SharePath.Replace("/", "\\");
                // Shares without write access become protected nodes.
                bool IsProtected = !rootShareFolder.CanWrite;
                syncFolderItem node = new syncFolderItem(
                    false,
                    rootShareFolder.Name,
                    strFolder,
                    null, IsProtected,
                    _shareNode);
                node.Email = serverInfoManager.instance.login_email.ToLower();
                node.Uuid = (uuid.Length > 8) ? uuid.Substring(0, 8) : uuid;
                checkIsSelectedInDB(node);
                node.parentVM = this;
                _shareNode.ChildFolders.Add(node);
            }
        }

        /// <summary>
        /// The shared node is shown for model 1 in every case. For model 2 it is shown only when
        /// FWverComp rates deviceVer above 0.02.0000.54. Any other model never shows it.
        /// </summary>
        private void generateFullList()
        {
            bool isShowShared = false;
            if (serverInfoManager.instance.ActiveServer == null) return;

            if (serverInfoManager.instance.ActiveServer.modelID == 1)
            {
                isShowShared = true;
            }
            else if (serverInfoManager.instance.ActiveServer.modelID == 2)
            {
                if (SettingMgrUtil.FWverComp(serverInfoManager.instance.ActiveServer.deviceVer, "0.02.0000.54") > 0)
                    isShowShared = true;
            }
            // The rebuild runs on the UI dispatcher because SyncFoldersList is a bound
            // ObservableCollection. BeginInvoke returns at once, so callers do not wait for the
            // rebuild.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                lock (listLock)
                {
                    // Records whether Dropbox has been placed, which decides whether Google Drive
                    // goes to slot 2 or slot 3.
                    bool bIgnoreDropbox = false;
                    if (_syncFoldersList == null)
                        _syncFoldersList = new ObservableCollection<syncFolderItem>();
                    _syncFoldersList.Clear();
                    // When the share node exists and is allowed, it is added first and so sits at
                    // index 0.
                    if ((_shareNode != null) & isShowShared)
                    {
                        _syncFoldersList.Add(_shareNode);
                    }

                    if (_rootFolderList != null)
                    {
                        // Top-level folders are appended in name order, and the special folders
                        // are then moved into fixed slots below.
                        foreach (syncFolderItem folder in _rootFolderList.OrderBy(f => f.Name))
                        {
                            if ("Camera_Upload" == folder.Name)
                            {
                                if (_cameraUploadList != null)
                                {
                                    // Children are re-parented to this folder and replace any
                                    // earlier ones, so repeated rebuilds do not duplicate them.
                                    if (folder.ChildFolders == null) folder.ChildFolders = new ObservableCollection<syncFolderItem>();
                                    folder.ChildFolders.Clear();
                                    foreach (syncFolderItem child in _cameraUploadList)
                                    {
                                        child.parent = folder;
                                        folder.ChildFolders.Add(child);
                                    }
                                }
                            }
                            else if ("Dropbox" == folder.Name)
                            {
                                if (_dropboxList != null)
                                {
                                    if (folder.ChildFolders == null) folder.ChildFolders = new ObservableCollection<syncFolderItem>();
                                    folder.ChildFolders.Clear();
                                    foreach (syncFolderItem child in _dropboxList)
                                    {
                                        child.parent = folder;
                                        folder.ChildFolders.Add(child);
                                    }
                                }
                            }
                            else if ("Google Drive" == folder.Name)
                            {
                                if (_googledriveList != null)
                                {
                                    if (folder.ChildFolders == null) folder.ChildFolders = new ObservableCollection<syncFolderItem>();
                                    folder.ChildFolders.Clear();
                                    foreach (syncFolderItem child in _googledriveList)
                                    {
                                        child.parent = folder;
                                        folder.ChildFolders.Add(child);
                                    }
                                }
                            }
                            else if ("Apollo Sync Folder" == folder.Name)
                            {
                                // This folder is marked selected whatever the saved rows say.
                                folder.IsSelected = true;
                            }

                            _syncFoldersList.Add(folder);

							// Each special folder is moved from the end of the list into a fixed
							// slot. With the share node present, [shared, A] plus Camera_Upload
							// appended at index 2 becomes [shared, Camera_Upload, A] after
							// Move(2,1). Without the share node, and with Camera_Upload sorted
							// first, Move(0,1) is out of range; the exception is swallowed and the
							// folder stays at index 0.
							if ("Camera_Upload" == folder.Name)
							{
								try
								{
									_syncFoldersList.Move(_syncFoldersList.Count - 1, 1);
								}
								catch
								{ }
							}
							else if ("Dropbox" == folder.Name)
							{
								// Once Dropbox holds slot 2, Google Drive goes to slot 3;
								// otherwise Google Drive takes slot 2.
								bIgnoreDropbox = true;
								try
								{
									_syncFoldersList.Move(_syncFoldersList.Count - 1, 2);
								}
								catch
								{ }
							}
							else if ("Google Drive" == folder.Name)
							{
								if (bIgnoreDropbox)
								{
									try
									{
										_syncFoldersList.Move(_syncFoldersList.Count - 1, 3);
									}
									catch
									{ }
								}
								else
								{
									try
									{
										_syncFoldersList.Move(_syncFoldersList.Count - 1, 2);
									}
									catch
									{ }
								}
							}
						}
                    }
                    // Needed at least when the collection was just created above, since bindings
                    // were still holding the earlier null reference.
                    RaisePropertyChanged("SyncFoldersList");
                }
            }));
        }

        /// <summary>
        /// Marks target selected when any saved row has exactly the same Folder string
        /// (case-sensitive). It never clears a selection and does nothing before the saved rows are
        /// loaded.
        /// </summary>
        private void checkIsSelectedInDB(syncFolderItem target)
        {
            if (_selectedFoldersInDB == null) return;
            foreach (syncFolderItem item in _selectedFoldersInDB)
            {
                if (target.Folder == item.Folder)
                {
                    target.IsSelected = true;
                }
            }
        }

        #endregion

        /// <summary>
        /// Gathers the selected nodes from every top-level node via getSelectedList, under the
        /// lock. With no tree it returns before touching the database, so the previously saved
        /// selection survives. Otherwise it deletes the stored rows for this e-mail and server
        /// before writing the new set, so deselected folders disappear.
        /// </summary>
        private void storeMultiSelectSyncPath()
        {
            List<syncFolderItem> listSyncFolder = new List<syncFolderItem>();
            lock (listLock)
            {
                if (_syncFoldersList == null || _syncFoldersList.Count == 0) return;
                foreach (syncFolderItem folder in _syncFoldersList)
                {
                    listSyncFolder.AddRange(folder.getSelectedList());
                }
            }
            Console.WriteLine(listSyncFolder.Count);
            SyncAgentDB.delete_select_sync(serverInfoManager.instance.login_email, serverInfoManager.instance.ActiveServer.uuid);
            SyncAgentDB.get_old_selectsync_schema();
            SyncAgentDB.set_multi_select_sync(listSyncFolder);
        }

        #region UI event
        /// <summary>
        /// Accepts a folder only when it differs from the current path and lies on a fixed drive; a
        /// rejected choice shows an error and keeps the old path. The property notification is
        /// raised for any confirmed choice, including an unchanged one.
        /// </summary>
        private void SelectSyncFolder(object obj)
        {
            using (System.Windows.Forms.FolderBrowserDialog fbd = new System.Windows.Forms.FolderBrowserDialog())
            {
                System.Windows.Forms.DialogResult result = fbd.ShowDialog();
                if (result == System.Windows.Forms.DialogResult.OK && !string.IsNullOrWhiteSpace(fbd.SelectedPath))
                {
                    if (_syncpath != fbd.SelectedPath)
                    {
                        if (!isFixedDrive(fbd.SelectedPath))
                        {
                            messageDialog errd = new messageDialog(Properties.Resources.com_error, Properties.Resources.errorcodemsg1001, false);
                            errd.Owner = Application.Current.MainWindow;
                            errd.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                            errd.ShowDialog();
                            return;
                        }
                        // Assigned to the field, bypassing the setter; SelectedPath was already
                        // checked to be non-blank.
                        _syncpath = fbd.SelectedPath;
                        EnableSaveBtn = true;
                    }
                    RaisePropertyChanged("strSyncPath");
                }
            }
        }

        /// <summary>
        /// Selections are stored first, so they are saved even if a later path check fails. The
        /// checks then run in order: create the folder if it is missing, require a fixed drive,
        /// prove write access, and require free space. Each failure shows a dialog and returns
        /// before the path is stored.
        /// </summary>
        private void NavSync(object obj)
        {
            storeMultiSelectSyncPath();
            if (!Alphaleonis.Win32.Filesystem.Directory.Exists(_syncpath))
            {
                if (!SyncAgent.instance.SyncUtilComm.mkdir(_syncpath))
                {
                    messageDialog err1d = new messageDialog(Properties.Resources.com_error, Properties.Resources.com_readonly, false);
                    err1d.Owner = Application.Current.MainWindow;
                    err1d.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    err1d.ShowDialog();
                    return;
                }
            }

            if (!isFixedDrive(_syncpath))
            {
                messageDialog err2d = new messageDialog(Properties.Resources.com_error, Properties.Resources.errorcodemsg1001, false);
                err2d.Owner = Application.Current.MainWindow;
                err2d.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                err2d.ShowDialog();
                return;
            }
            // check write permission
            if (!SyncAgent.instance.SyncUtilComm.mkdir(_syncpath + "\\.test"))
            {
                // Reached when the .test probe subfolder cannot be created, which is reported as a
                // read-only folder.
                messageDialog err1d = new messageDialog(Properties.Resources.com_error, Properties.Resources.com_readonly, false);
                err1d.Owner = Application.Current.MainWindow;
                err1d.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                err1d.ShowDialog();
                return;
            }
            try
            {
                // The probe folder is removed again; a failed removal is ignored and does not stop
                // the save.
                Alphaleonis.Win32.Filesystem.Directory.Delete(_syncpath + "\\.test");
            }
            catch { }

            // check space 
            if (GetTotalFreeSpace(_syncpath) < 200000000L)
            {
                // Reached when fewer than 200,000,000 bytes (about 190 MiB) are free. A path
                // without a drive letter yields 0 and an unknown drive yields -1, so both fail
                // here as well.
                messageDialog err1d = new messageDialog(Properties.Resources.more_syncfail_localnotenough, Properties.Resources.more_syncfail_localnotenough, false);
                err1d.Owner = Application.Current.MainWindow;
                err1d.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                err1d.ShowDialog();
                return;
            }

            // The path is stored and the sync agent switched to it only after every check has
            // passed.
            SyncAgentDB.set_local_syncfolder(_syncpath);
            SyncAgent.instance.change_local_sync_folder(_syncpath);
            messageDialog okd = new messageDialog(Properties.Resources.more_complete, Properties.Resources.login_sync_done, false);
            okd.Owner = Application.Current.MainWindow;
            okd.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            okd.ShowDialog();
            return;
        }

        /// <summary>
        /// Reduces the path to its drive root by taking the letter before the first ":\" and the
        /// two characters after it, e.g. d:\data\sync becomes D:\. That root is then matched
        /// against DriveInfo.Name. Returns 0 when there is no drive letter, as with a UNC path, and
        /// -1 when no ready drive has that root.
        /// </summary>
        private long GetTotalFreeSpace(string driveName)
        {
            driveName = driveName.ToUpper();
            int Index = driveName.IndexOf(@":\");
            if (Index >= 1)
            {
                driveName = driveName.Substring(Index - 1, 3);
            }
            else
            {
                return 0;
            }

            foreach (System.IO.DriveInfo drive in System.IO.DriveInfo.GetDrives())
            {
                if (drive.IsReady && drive.Name == driveName)
                {
                    return drive.TotalFreeSpace;
                }
            }
            return -1;
        }

        /// <summary>
        /// Uses the same drive-root parsing as GetTotalFreeSpace. Returns true only for a ready
        /// drive of type Fixed, so removable, network and unready drives are rejected.
        /// </summary>
        private bool isFixedDrive(string driveName)
        {
            driveName = driveName.ToUpper();
            int Index = driveName.IndexOf(@":\");
            if (Index >= 1)
            {
                driveName = driveName.Substring(Index - 1, 3);
            }
            else
            {
                return false;
            }

            foreach (System.IO.DriveInfo drive in System.IO.DriveInfo.GetDrives())
            {
                if (drive.IsReady && drive.Name == driveName && (drive.DriveType == System.IO.DriveType.Fixed))
                {
                    return true;
                }
            }
            return false;
        }
        #endregion

        #region Event handler
        /// <summary>
        /// Rebuilds the share node under the lock, then queues a full rebuild so the new node shows
        /// up in the tree.
        /// </summary>
        private void shareDataUpdatedHandler()
        {
            lock (listLock)
            {
                generateShareNode();
            }
            generateFullList();
        }
        #endregion
    }
}
