using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.ComponentModel;

using SyvoTra.Model;
using SyvoTra.Model.baseModel;
using SyvoTra.Helpers;

namespace SyvoTra.ViewModel.dialog
{
    /// <summary>
    /// Builds the member rows for a folder or album permission dialog. The server owner comes
    /// first, then every member that is not of type main.
    /// </summary>
    public class permissionEditorDialogViewModel : INotifyPropertyChanged
    {
        private folderPermissionItem _pItem;
        private albumPermissionItem _apItem;
        private ObservableCollection<memberPermissionGUIItem> _memberList;

        public event PropertyChangedEventHandler PropertyChanged;

        private void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        public permissionEditorDialogViewModel()
        {
            _memberList = new ObservableCollection<memberPermissionGUIItem>();          
        }

        /// <summary>
        /// Setting a folder item fills the list at once. Rows are appended to whatever MemberList
        /// already holds.
        /// </summary>
        public folderPermissionItem PermissionItem
        {
            get { return _pItem; }
            set
            {
                _pItem = value;
                initialMemberPermissionList();
            }
        }
        /// <summary>
        /// Album counterpart of PermissionItem: setting it appends the album's rows to MemberList.
        /// </summary>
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
            // An unknown server leaves the list without an owner row or any members.
            if (false == serverInfoManager.instance.serverDic.ContainsKey(serverUid))
            {
                return;
            }
            CommonClass.FCInfo svrInfo = serverInfoManager.instance.serverDic[serverUid].shallowCopy();
            // The owner row is built from a shallow copy of the server entry, not from the member
            // list.
            memberPermissionGUIItem owner = memberPermissionGUIItem.createOwnerItem(svrInfo.uuid, svrInfo.username, svrInfo.displayName, memberPermissionGUIItem.SourceItemType.FOLDER);
            MemberList.Add(owner);

            foreach (memberItem item in memberInfoManager.Instance.Members)
            {
                    // Members of type main are skipped; only the other members get a row.
                    if (item.Type != memberItem.UserType.main)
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

                        MemberList.Add(gItem);
                    }
            }
        }

        /// <summary>
        /// Same as the folder version, except that permissions come from the shared album entry
        /// keyed by album ID.
        /// </summary>
        private void initialAlbumPermissionList()
        {
            if (_apItem == null)
            {
                return;
            }

            String serverUid = _apItem.ServerUid;
            if (false == serverInfoManager.instance.serverDic.ContainsKey(serverUid))
            {
                return;
            }
            CommonClass.FCInfo svrInfo = serverInfoManager.instance.serverDic[serverUid].shallowCopy();
            memberPermissionGUIItem owner = memberPermissionGUIItem.createOwnerItem(svrInfo.uuid, svrInfo.username, svrInfo.displayName, memberPermissionGUIItem.SourceItemType.ALBUM);
            MemberList.Add(owner);

            foreach (memberItem item in memberInfoManager.Instance.Members)
            {
                    if (item.Type != memberItem.UserType.main)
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

                        MemberList.Add(gItem);
                    }
            }
        }
    }
}
