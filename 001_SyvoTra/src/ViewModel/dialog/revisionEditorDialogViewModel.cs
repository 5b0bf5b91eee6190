/*
 * Loads the revision history of one file from its server, lists it newest first, and lets the user
 * restore a revision or download one to a local folder. Setting ActiveItem triggers
 * getRevisionList, which asks FileCruiserAPI for the revisions of FolderPath/Name. The reply is
 * read in one of two JSON shapes, chosen by the server's modelID, and turned into revisionItem
 * objects by createItem or createItemByGen2. The items are sorted by revisionItemComparer on
 * modTime and copied into RevisionList on the UI dispatcher. restoreRevision and the download
 * command reuse ActiveItem's server, folder and name.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Data;
using System.Windows;
using System.ComponentModel;
using System.Collections;

using SyvoTra.Model;
using SyvoTra.Model.baseModel;
using SyvoTra.Helpers;

using Microsoft.WindowsAPICodePack.Dialogs;

using Newtonsoft.Json.Linq;
using SyvoTra.Module.httpAPI;

using System.Net.Http.Headers;
using System.Net;

using CommonClass;

namespace SyvoTra.ViewModel.dialog
{
    /// <summary>
    /// One row of the revision list; modTime drives both the sort order and modTimeString.
    /// </summary>
    public class revisionItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        public revisionItem()
        {
            isCurrentRev = false;
        }

        /// <summary>
        /// Parses the first reply format; missing keys fall back to an empty string, 0 or false.
        /// </summary>
        static public revisionItem createItem(String serverId, JObject obj)
        {
            var ret = new revisionItem();
            ret.serverUid = serverId;
            ret.rev = obj.GetValue<String>("rev", "");
            ret.owner = obj.GetValue<String>("owner", "");
            ret.size = obj.GetValue<long>("bytes", 0);
            ret.isDir = obj.GetValue<bool>("is_dir", false);
            ret.timeString = obj.GetValue<String>("mtime", "");
            ret.modTime = obj.GetValue<long>("modified", 0);
            // When "modified" is missing or 0, the time comes from the mtime string instead: for
            // "123#abc" only the part before the first # is used, giving 123, and a string without
            // # is converted whole.
            if (0 == ret.modTime)
            {        
                if (ret.timeString.Contains("#"))
                {
                    string[] array = ret.timeString.Split(new string[] { "#" }, StringSplitOptions.None);

                    // Only the element at index 0 is used; every later part is ignored.
                    for (int i = 0; i < array.Length; i++)
                    {
                        if (i == 0)
                        {
                            ret.modTime = Helpers.Utilities.Convert2.ToInt64(array[i]);
                        }
                    }
                }
                else
                {
                    ret.modTime = Helpers.Utilities.Convert2.ToInt64(ret.timeString);
                }
            }
            ret.fullPath = obj.GetValue<String>("path", "");

            return ret;
        }

        /// <summary>
        /// Parses the second reply format, where size arrives as a string and the current flag
        /// comes from the server rather than being worked out here.
        /// </summary>
        static public revisionItem createItemByGen2(String serverId, JObject obj)
        {
            var ret = new revisionItem();
            ret.serverUid = serverId;
            ret.rev = obj.GetValue<String>("revision", "");
            String size = obj.GetValue<String>("size", "0");
            // An empty size string is turned into "0" before conversion, so an empty value and a
            // missing key give the same size of 0.
            if ("" == size)
            {
                size = "0";
            }
            ret.size = Helpers.Utilities.Convert2.ToInt64(size);

            // The revision is the time in Unix seconds, the unit modTimeString reads, as the
            // first format's "modified" is.
            ret.modTime = Helpers.Utilities.Convert2.ToInt64(ret.rev);

            ret.isCurrentRev = obj.GetValue<bool>("is_current", false);
            return ret;
        }


        public String serverUid { get; set; }
        public String rev { get; set; }
        public String owner { get; set; }
        public long size { get; set; }
        public String timeString { get; set; }
        public long modTime { get; set; }
        public bool isDir { get; set; }
        public String modTimeString 
        { 
            get
            {
                // Computed from modTime on every read, so it raises no change event of its own; HH
                // gives a 24-hour clock.
                DateTime timePoint = TimeStamp.UnixTimeStampUTC_DataTime(modTime.ToString(), true);
                return timePoint.ToString("yyyy/MM/dd, HH:mm:ss");
            }
        }
        public String fullPath { get; set; }
        public Boolean isCurrentRev { get; set; }
    }

    public class revisionEditorDialogViewModel : INotifyPropertyChanged
    {
        private FileItem _activeItem;
        private ObservableCollection<revisionItem> _revisionList;

        public event PropertyChangedEventHandler PropertyChanged;

        private void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        public revisionEditorDialogViewModel()
        {
            // Download is exposed as a command whose parameter must be a revisionItem; any other
            // parameter is ignored.
            cmdDownloadOp = new RelayCommand(cmdDownloadImpl);
            _revisionList = new ObservableCollection<revisionItem>();
        }

        #region "command"
        public RelayCommand cmdDownloadOp { set; get; }
        #endregion

        public FileItem ActiveItem
        {
            get { return _activeItem; }
            set
            {
                _activeItem = value;
                // The list request starts before ActiveItem's change event is raised; the rows
                // arrive later through the dispatcher.
                getRevisionList();

                RaisePropertyChanged("ActiveItem");
            }
        }
        public ObservableCollection<revisionItem> RevisionList
        {
            get
            {
                return _revisionList;
            }
            set
            {
                _revisionList = value;
                RaisePropertyChanged("RevisionList");
            }
        }

        public void getRevisionList()
        {
            if (null == _activeItem)
            {
                return;
            }
            // A file whose server is not in the table leaves the current rows as they are.
            if (false == serverInfoManager.instance.serverDic.ContainsKey(_activeItem.ServerUid))
            {
                return;
            }
            CommonClass.FCInfo info = serverInfoManager.instance.serverDic[_activeItem.ServerUid].shallowCopy();

            string path = String.Format("{0}/{1}", _activeItem.FolderPath, _activeItem.Name);

             // The callback reads _activeItem when the reply arrives, so in format 1 the
             // current-revision mark uses whichever item is active at that moment.
             FileCruiserAPI.getRevision(info, path, delegate(JObject jObj, HttpResponseHeaders fcheaders, WebHeaderCollection wcHeaders)
                {
                    String fcfault = jObj.GetValue<String>("FC-Fault", "");
                    // modelID selects how the reply is read: 1 reports errors through FC-Fault, 2
                    // through rtn and status, and any other value leaves the list unchanged.
                    if (1 == info.modelID)
                    {
                        if ("True" != fcfault)
                        {
                            List<revisionItem> sortList = new List<revisionItem>();

                            JToken fileList = jObj.GetValue("list");
                            if (null != fileList)
                            {
                                foreach (JObject obj in fileList)
                                {
                                    revisionItem item = revisionItem.createItem(info.uuid, obj);

                                    // In format 1 the current revision is found by matching rev
                                    // against the file's Revision.
                                    if (item.rev == _activeItem.Revision)
                                    {
                                        item.isCurrentRev = true;
                                    }

                                    sortList.Add(item);
                                }

                                // Rows are sorted on the callback's thread before being handed to
                                // the dispatcher.
                                if (sortList.Count > 1)
                                {
                                    sortList.Sort(new revisionItemComparer());
                                }
                            }
                            // The collection is bound to the view, so it is changed only on the UI
                            // dispatcher; BeginInvoke returns without waiting, and the old rows
                            // are cleared first.
                            Application.Current.Dispatcher.BeginInvoke((Action)delegate() 
                            {
                                _revisionList.Clear();
                                foreach (revisionItem item in sortList)
                                {
                                    _revisionList.Add(item);
                                }
                            });
                        }
                    }
                    else if (2 == info.modelID)
                     {
                         int status = jObj.GetValue<int>("rtn", -1);
                        string result = jObj.GetValue<String>("status", "");
                        // Both rtn equal to 0 and status "ok" are required; a failed reply leaves
                        // the old rows in place.
                        if ((0 == status) && ("ok" == result))
                        {
                            List<revisionItem> sortList = new List<revisionItem>();

                            JToken fileList = jObj.GetValue("revision_list");
                            if (null != fileList)
                            {
                                foreach (JObject obj in fileList)
                                {
                                    revisionItem item = revisionItem.createItemByGen2(info.uuid, obj);                                    
                                    sortList.Add(item);
                                }

                                if (sortList.Count > 1)
                                {
                                    sortList.Sort(new revisionItemComparer());
                                }
                            }
                            Application.Current.Dispatcher.BeginInvoke((Action)delegate()
                            {
                                // As in format 1, a repeated load replaces the rows.
                                _revisionList.Clear();
                                foreach (revisionItem item in sortList)
                                {
                                    _revisionList.Add(item);
                                }
                            });
                        }
                     }

                });
        }

        /// <summary>
        /// Makes the chosen revision the file's current one; the current revision is left alone.
        /// </summary>
        public void restoreRevision(string rev)
        {
            // Restoring the revision already marked as current sends nothing.
            if (_revisionList.Any(r => r.rev == rev && r.isCurrentRev))
            {
                return;
            }
            CommonClass.FCInfo info = serverInfoManager.instance.serverDic[_activeItem.ServerUid].shallowCopy();
            string path = String.Format("{0}/{1}", _activeItem.FolderPath, _activeItem.Name);
            FileCruiserAPI.setRevision(info, path, rev, delegate (JObject jObj, HttpResponseHeaders fcheaders, WebHeaderCollection wcHeaders)
            {
                // A fault marker from either format counts as failure. The only response is a
                // console line, and RevisionList is not reloaded, so the current mark stays where
                // it was until the list is fetched again.
                if ("True" == jObj.GetValue<String>("FC-Fault", "") || jObj.GetValue<int>("rtn", 0) != 0)
                {
                    Console.WriteLine("[ERROR] setRevision {0} {1} failed", path, rev);
                }
            });
        }

        private void cmdDownloadImpl(object obj)
        {
            // Null parameters and parameters that are not a revisionItem are ignored.
            if (null == obj)
            {
                return;
            }
            if (false == (obj is revisionItem))
            {
                return;
            }
            revisionItem item = (revisionItem)obj;
            CommonClass.FCInfo info = serverInfoManager.instance.serverDic[_activeItem.ServerUid].shallowCopy();
            CommonOpenFileDialog folderDialog = new CommonOpenFileDialog();
            folderDialog.IsFolderPicker = true;
            // ShowDialog blocks until the user picks a folder or cancels; a cancel queues nothing.
            CommonFileDialogResult result = folderDialog.ShowDialog();

            if (CommonFileDialogResult.Ok == result)
            {
                string targetPc = folderDialog.FileName;
                string sourFolderPath = _activeItem.FolderPath;
                // Queues the download with the chosen revision's size and rev, the file's folder
                // and name as the source, and the picked folder as the target; DownloadManager
                // carries out the transfer.
                Module.DownloadMgr.DownloaderGUIItem itemDownld = new Module.DownloadMgr.DownloaderGUIItem(info.uuid, sourFolderPath, _activeItem.Name, targetPc, _activeItem.IsDir, item.size, item.rev, "0", "");
                Module.DownloadMgr.DownloadManager.Instance.addDownlodGUIItem(itemDownld);
            }
        }
    }

    public class revisionItemComparer : System.Collections.Generic.IComparer<revisionItem>
    {      
        /// <summary>
        /// Orders by modTime, highest first: x at 200 and y at 100 gives -1, so x sorts first and
        /// the newest revision ends up on top; equal times give 0, and List.Sort does not keep
        /// their original order.
        /// </summary>
        public int Compare(revisionItem x, revisionItem y)
        {
            try
            {
                if (x.modTime > y.modTime)
                {
                    return -1;
                }
                else if(x.modTime == y.modTime)
                {
                    return 0;
                }
                else
                {
                    return 1;
                }
            }
            catch (Exception ex)
            {
                // Any exception, such as one from a null argument, makes the two items compare as
                // equal instead of stopping the sort.
                return 0;
            }
        }
    }
}
