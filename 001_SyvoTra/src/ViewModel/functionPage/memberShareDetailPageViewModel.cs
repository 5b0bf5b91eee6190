using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading;

using SyvoTra.Model;
using SyvoTra.Model.baseModel;
using SyvoTra.Module.httpAPI;

using CommonClass;
using Newtonsoft.Json.Linq;

namespace SyvoTra.ViewModel.functionPage
{
    /// <summary>
    /// View model of the detail panel of the my-share page: the shared folder chosen in the
    /// member-share list, its members with their permissions, and its comments. Renaming,
    /// favouriting and ending the member sharing go to the box; a finished change refreshes the
    /// share lists through memberSharedDataManager.
    /// </summary>
    public class memberShareDetailPageViewModel : INotifyPropertyChanged
    {
        #region events
        public event PropertyChangedEventHandler PropertyChanged;
        private void RaisePropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        public delegate void activateNameEditEvent();
        /// <summary>
        /// Asks the page to open the name editor.
        /// </summary>
        public event activateNameEditEvent activateNameEditEventHandler;
        #endregion

        /// <summary>
        /// The page creates this view model on the UI thread; replies are handed back to it
        /// through this context (at once when there is none).
        /// </summary>
        private SynchronizationContext _uiContext;

        public memberShareDetailPageViewModel()
        {
            _uiContext = SynchronizationContext.Current;
            publicSharedDataManager.Instance.DataUpdatedEventHandler += () => runOnUI(() => RaisePropertyChanged("HasPublicLink"));
        }

        #region properties
        private memberShareGUIItem _activeShare;
        /// <summary>
        /// The row chosen in the member-share list; null clears the panel.
        /// </summary>
        public memberShareGUIItem ActiveShare
        {
            get { return _activeShare; }
            set
            {
                _activeShare = value;
                ActiveItem = (value == null) ? null : value.toFileItem();
                PermissionList = (value == null) ? new ObservableCollection<folderPermissionItem>() : new ObservableCollection<folderPermissionItem>(value.Shares[0].PermissionList);
                RaisePropertyChanged("ActiveShare");
                RaisePropertyChanged("IsMemberShared");
                RaisePropertyChanged("HasPublicLink");
                activeViewModelChange();
            }
        }

        private FileItem _activeItem;
        public FileItem ActiveItem
        {
            get { return _activeItem; }
            set
            {
                _activeItem = value;
                RaisePropertyChanged("ActiveItem");
                RaisePropertyChanged("HasActiveItem");
            }
        }

        public bool HasActiveItem
        {
            get { return _activeItem != null; }
        }

        /// <summary>
        /// The members of the folder with their permissions, ending with the Modify entry.
        /// </summary>
        private ObservableCollection<folderPermissionItem> _permissionList = new ObservableCollection<folderPermissionItem>();
        public ObservableCollection<folderPermissionItem> PermissionList
        {
            get { return _permissionList; }
            set
            {
                _permissionList = value;
                RaisePropertyChanged("PermissionList");
            }
        }

        private ObservableCollection<memberCommentItem> _comments = new ObservableCollection<memberCommentItem>();
        public ObservableCollection<memberCommentItem> Comments
        {
            get { return _comments; }
            set
            {
                _comments = value;
                RaisePropertyChanged("Comments");
            }
        }

        /// <summary>
        /// True while the folder has a public link.
        /// </summary>
        public bool HasPublicLink
        {
            get { return _activeItem != null && publicSharedDataManager.Instance.hasLink(_activeItem.FullPath); }
        }

        /// <summary>
        /// Checked while the folder is shared to a member. Clearing it ends every member share of
        /// the folder.
        /// </summary>
        public bool IsMemberShared
        {
            get { return _activeShare != null && _activeShare.Shares.Count > 0; }
            set
            {
                if (value == false && IsMemberShared)
                {
                    stopMemberSharing();
                }
                RaisePropertyChanged("IsMemberShared");
            }
        }
        #endregion

        public void activateNameEditor()
        {
            if (activateNameEditEventHandler != null)
                activateNameEditEventHandler();
        }

        /// <summary>
        /// Loads the comments of the folder shown.
        /// </summary>
        public void activeViewModelChange()
        {
            FileItem item = _activeItem;
            FCInfo info = serverOf(item);
            if (info == null)
            {
                Comments = new ObservableCollection<memberCommentItem>();
                return;
            }
            FileCruiserAPI.Comment(item.FullPath, info, (jObj, headers, wcHeaders) =>
            {
                if (jObj == null)
                    return;
                // The file-based call names its list "comments"; a FileCruiser reply is a bare list.
                JToken list = jObj.GetValue("comments") ?? jObj.GetValue("list");
                if (list == null)
                    return;
                List<memberCommentItem> comments = new List<memberCommentItem>();
                foreach (JObject jItem in list)
                {
                    comments.Add(memberCommentItem.getItemFromResponse(info.uuid, jItem, 2 == info.modelID));
                }
                runOnUI(() =>
                {
                    if (item == _activeItem)
                        Comments = new ObservableCollection<memberCommentItem>(comments);
                });
            });
        }

        /// <summary>
        /// Renames the shared folder (newName is the whole new name) and reloads the shares.
        /// </summary>
        public void changeItemName(string newName)
        {
            FileItem item = _activeItem;
            FCInfo info = serverOf(item);
            if (info == null || newName == null || newName == "" || newName == item.Name)
                return;
            string newPath = (item.FolderPath == "/" ? "" : item.FolderPath) + "/" + newName;
            ZendafenAPI.rename(info, item.FullPath, newPath, (jObj, headers, wcHeaders) =>
            {
                if (jObj == null || "True" == jObj.GetValue<string>("FC-Fault", ""))
                {
                    Console.WriteLine("[ERROR] rename {0} failed", item.FullPath);
                    return;
                }
                runOnUI(() =>
                {
                    item.Name = newName;
                    item.FullPath = newPath;
                    memberSharedDataManager.Instance.updateData(info.uuid);
                });
            });
        }

        /// <summary>
        /// Adds the folder to the favourites, or takes it out when it is one.
        /// </summary>
        public void toggleFavorite()
        {
            FileItem item = _activeItem;
            FCInfo info = serverOf(item);
            if (info == null)
                return;
            bool favorite = !item.Favorite;
            httpBaseRequest.requestHandler callback = (jObj, headers, wcHeaders) =>
            {
                // The file-based call answers rtn 1 when it fails; the FileCruiser one gets FC-Fault.
                if (jObj == null || jObj.ContainsKey("FC-Fault") || jObj.GetValue<int>("rtn", 0) != 0)
                    return;
                runOnUI(() => { item.Favorite = favorite; });
            };
            if (favorite)
            {
                FileCruiserAPI.addFavorite(item.FullPath, info, callback);
            }
            else
            {
                FileCruiserAPI.removeFavorite(item.FullPath, "", info, callback);
            }
        }

        /// <summary>
        /// Ends the sharing of the folder with each of its members, then reloads the shares.
        /// </summary>
        public void stopMemberSharing()
        {
            memberShareGUIItem share = _activeShare;
            FCInfo info = serverOf(_activeItem);
            if (share == null || info == null)
                return;
            int left = share.Shares.Count;
            foreach (sharedFolderItem sfi in share.Shares)
            {
                ZendafenAPI.shareBreak(sfi.FullPath, sfi.ToUserId, sfi.CanWrite, info, (jObj, headers, wcHeaders) =>
                {
                    if (Interlocked.Decrement(ref left) == 0)
                    {
                        runOnUI(() => updatePermission());
                    }
                });
            }
        }

        /// <summary>
        /// Ends the public link of the folder shown, then reloads the links; HasPublicLink follows.
        /// </summary>
        public void stopPublicSharing()
        {
            FCInfo info = serverOf(_activeItem);
            if (info == null)
                return;
            publicSharedDataManager.Instance.deleteLink(info, _activeItem.FullPath);
        }

        /// <summary>
        /// Reloads the shares after the permissions were edited.
        /// </summary>
        public void updatePermission()
        {
            FCInfo info = serverOf(_activeItem);
            if (info == null)
                return;
            memberSharedDataManager.Instance.updateData(info.uuid);
        }

        private static FCInfo serverOf(FileItem item)
        {
            if (item == null || !serverInfoManager.instance.serverDic.ContainsKey(item.ServerUid))
                return null;
            return serverInfoManager.instance.serverDic[item.ServerUid].shallowCopy();
        }

        private void runOnUI(Action action)
        {
            if (_uiContext == null)
            {
                action();
                return;
            }
            _uiContext.Post(state => action(), null);
        }
    }
}
