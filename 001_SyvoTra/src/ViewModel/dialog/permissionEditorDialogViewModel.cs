/*
 * Backs the dialog that edits which members may see or change a shared folder or album. Setting
 * PermissionItem or AlbumPermissionItem fills MemberList with an owner row followed by one row per
 * other member. Each member row starts from the permission found in the shared-data caches, and
 * that starting value is recorded in _initPermission. The view changes the rows' permissions.
 * applyPermission then compares each row with its recorded start, sends one share or unshare
 * request per changed row through ZendafenAPI, and blocks the calling thread until every callback
 * has run.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Windows;
using System.ComponentModel;

using SyvoTra.Model;
using SyvoTra.Model.baseModel;
using SyvoTra.Helpers;
using SyvoTra.Module.httpAPI;

namespace SyvoTra.ViewModel.dialog
{
    public class permissionEditorDialogViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Folder being edited; it is set through PermissionItem, which builds the rows.
        /// </summary>
        private folderPermissionItem _pItem;
        private albumPermissionItem _apItem;
        private ObservableCollection<memberPermissionGUIItem> _memberList;
        /// <summary>
        /// The permission each member row started with, so only changed rows are sent.
        /// </summary>
        private Dictionary<memberPermissionGUIItem, Permission> _initPermission = new Dictionary<memberPermissionGUIItem, Permission>();

        public event PropertyChangedEventHandler PropertyChanged;

        private void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        public permissionEditorDialogViewModel()
        {
            // Created empty here so the PermissionItem and AlbumPermissionItem setters can append
            // rows to it right away.
            _memberList = new ObservableCollection<memberPermissionGUIItem>();          
        }

        public folderPermissionItem PermissionItem
        {
            get { return _pItem; }
            set
            {
                _pItem = value;
                // Setting the item builds the rows at once by appending to MemberList; no change
                // event is raised for the item itself.
                initialMemberPermissionList();
            }
        }
        public albumPermissionItem AlbumPermissionItem
        {
            get { return _apItem; }
            set
            {
                _apItem = value;
                initialAlbumPermissionList();
            }
        }
        public ObservableCollection<memberPermissionGUIItem> MemberList
        {
            get
            {
                return _memberList;
            }
            set
            {
                _memberList = value;
                RaisePropertyChanged("MemberList");
            }
        }

        private void initialMemberPermissionList()
        {
            if (_pItem == null)
            {
                return;
            }

            String serverUid = _pItem.ServerUid;
            // A folder whose server is not in the table gets no rows at all, not even the owner
            // row.
            if (false == serverInfoManager.instance.serverDic.ContainsKey(serverUid))
            {
                return;
            }
            // Works on a shallow copy of the server record rather than on the shared entry.
            CommonClass.FCInfo svrInfo = serverInfoManager.instance.serverDic[serverUid].shallowCopy();
            // The owner row is never put in _initPermission, so applyPermission never sends a
            // request for it.
            memberPermissionGUIItem owner = memberPermissionGUIItem.createOwnerItem(svrInfo.uuid, svrInfo.username, svrInfo.displayName, memberPermissionGUIItem.SourceItemType.FOLDER);
            MemberList.Add(owner);

            foreach (memberItem item in memberInfoManager.Instance.Members)
            {
                    // The account itself (the main user) has the owner row; only the other
                    // members get a row.
                    if (item.MemberID != svrInfo.username)
                    {
                        memberPermissionGUIItem gItem = memberPermissionGUIItem.createFromMemberItem(item, _pItem.FolderPath);
                        // init permission
                        if (memberSharedDataManager.Instance.pathToPermissionList.ContainsKey(_pItem.FolderPath))
                        {
                            foreach (folderPermissionItem pItem in memberSharedDataManager.Instance.pathToPermissionList[_pItem.FolderPath])
                            {
                                if (item.MemberID == pItem.MemberId)
                                {
                                    gItem.initPermission(pItem.permission);
                                }
                            }
                        }

                        // Recorded after initPermission, so the baseline is the loaded permission,
                        // not the row's default.
                        _initPermission[gItem] = gItem.permission;
                        MemberList.Add(gItem);
                    }
            }
        }

        private void initialAlbumPermissionList()
        {
            if (_apItem == null)
            {
                return;
            }

            String serverUid = _apItem.ServerUid;
            // An album whose server is not in the table gets no rows, the same rule as for
            // folders.
            if (false == serverInfoManager.instance.serverDic.ContainsKey(serverUid))
            {
                return;
            }
            CommonClass.FCInfo svrInfo = serverInfoManager.instance.serverDic[serverUid].shallowCopy();
            memberPermissionGUIItem owner = memberPermissionGUIItem.createOwnerItem(svrInfo.uuid, svrInfo.username, svrInfo.displayName, memberPermissionGUIItem.SourceItemType.ALBUM);
            MemberList.Add(owner);

            foreach (memberItem item in memberInfoManager.Instance.Members)
            {
                    if (item.MemberID != svrInfo.username)
                    {
                        memberPermissionGUIItem gItem = memberPermissionGUIItem.createFromMemberItemAndAlbumId(item, _apItem.AlbumId);

                        // init permission
                        if (sharedAlbumManager.Instance.albumIdToSharedAlbumDic.ContainsKey(_apItem.AlbumId))
                        {
                            foreach (albumPermissionItem pItem in sharedAlbumManager.Instance.albumIdToSharedAlbumDic[_apItem.AlbumId].PermissionList)
                            {
                                if (item.MemberID == pItem.MemberId)
                                {
                                    gItem.initPermission(pItem.permission);
                                }
                            }
                        }

                        _initPermission[gItem] = gItem.permission;
                        MemberList.Add(gItem);
                    }
            }
        }

        /// <summary>
        /// Sends each member row whose permission was changed: None ends the member's share,
        /// View or View&amp;Edit shares with that permission. It returns once every reply is in;
        /// the page that opened the editor then loads the shares again.
        /// </summary>
        public void applyPermission()
        {
            // Only rows present in _initPermission are compared, which leaves out the owner row; a
            // row changed and then set back to its start value is not sent.
            List<memberPermissionGUIItem> changed = new List<memberPermissionGUIItem>();
            foreach (memberPermissionGUIItem item in MemberList)
            {
                if (_initPermission.ContainsKey(item) && _initPermission[item] != item.permission)
                {
                    changed.Add(item);
                }
            }
            if (changed.Count == 0)
            {
                return;
            }
            // Every request goes to the server of the first changed row.
            String serverUid = changed[0].ServerUid;
            CommonClass.FCInfo info = serverInfoManager.instance.serverDic[serverUid].shallowCopy();

            // Counts the replies still to come. With three changed rows it starts at 3, and the
            // reply that brings it to 0 sets the event; Interlocked keeps replies on different
            // threads from losing a decrement.
            int left = changed.Count;
            ManualResetEvent manualEvent = new ManualResetEvent(false);
            // The callback ignores the reply body and headers and only counts replies, so a failed
            // request counts the same as a successful one.
            httpBaseRequest.requestHandler callback = delegate (Newtonsoft.Json.Linq.JObject jObj, System.Net.Http.Headers.HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
            {
                if (Interlocked.Decrement(ref left) == 0)
                {
                    Utilities.safeSetManualEvent(ref manualEvent);
                }
            };
            foreach (memberPermissionGUIItem item in changed)
            {
                // canWrite is true only for ReadWrite; View gives false, and a folder row set to
                // None passes false to shareBreak.
                bool canWrite = item.permission == Permission.ReadWrite;
                if (item.SourceItem == memberPermissionGUIItem.SourceItemType.ALBUM)
                {
                    httpBaseRequest sent;
                    if (item.permission == Permission.None)
                        sent = ZendafenAPI.removeSharedAlbum(info, item.AlbumId, item.MemberId, callback);
                    else
                        sent = ZendafenAPI.ShareAlbum(info, item.AlbumId, item.MemberId, canWrite, callback);
                    // Nothing is sent for an album without an ID, so no reply will come.
                    if (sent == null)
                        callback(null, null, null);
                }
                else
                {
                    if (item.permission == Permission.None)
                        ZendafenAPI.shareBreak(item.FolderPath, item.MemberId, canWrite, info, callback);
                    else
                        ZendafenAPI.shareFile(item.FolderPath, item.MemberId, canWrite, info, callback);
                }
            }
            // Blocks the calling thread until the countdown reaches zero.
            manualEvent.WaitOne();
        }
    }
}
