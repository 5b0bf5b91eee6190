using CommonClass;
using Newtonsoft.Json.Linq;
using SyvoTra.Helpers;
using SyvoTra.Model;
using SyvoTra.Model.baseModel;
using SyvoTra.Module.DataBase;
using SyvoTra.Module.httpAPI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net.Http.Headers;
using System.Windows;

namespace SyvoTra.ViewModel
{
    /// <summary>
    /// The details panel beside the files list (FILES) or the favourites list (FAVORITE): the
    /// selected item of that list, its sharing members, and its rename.
    /// </summary>
    public class detailPanelPageViewModel : INotifyPropertyChanged
    {
        public enum PRIMARY_TYPE
        {
            FILES,
            FAVORITE
        }

        public delegate void activateNameEdit();
        public event activateNameEdit activateNameEditEventHandler;

        public event PropertyChangedEventHandler PropertyChanged;
        public void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private PRIMARY_TYPE _type = PRIMARY_TYPE.FILES;
        private FileItem _activeItem;
        private ObservableCollection<folderPermissionItem> _permissionList = new ObservableCollection<folderPermissionItem>();
        private Module.Dialog.Dialog dialog = new Module.Dialog.Dialog();

        public detailPanelPageViewModel()
        {
            shareData.Instance.PropertyChanged += shareData_PropertyChanged;
            vmMediator.Instance.messageEventHandler += mediator_messageEventHandler;
            memberSharedDataManager.Instance.DataUpdatedEventHandler += memberShareDataUpdated;
            publicSharedDataManager.Instance.DataUpdatedEventHandler += () => RaisePropertyChanged("HasPublicLink");
        }

        public void setMainPageType(PRIMARY_TYPE type)
        {
            _type = type;
        }

        public PRIMARY_TYPE MainPageType
        {
            get { return _type; }
        }

        /// <summary>
        /// The item shown: the selected item of the list this panel belongs to.
        /// </summary>
        public FileItem ActiveItem
        {
            get { return _activeItem; }
            set
            {
                _activeItem = value;
                RaisePropertyChanged("ActiveItem");
                RaisePropertyChanged("SizeStr");
                RaisePropertyChanged("ModifiedStr");
                RaisePropertyChanged("HasPublicLink");
                updatePermissionList();
            }
        }

        public string SizeStr
        {
            get
            {
                if (_activeItem == null || _activeItem.IsDir)
                    return "";
                return Utilities.convertByteUnit(_activeItem.FileSize);
            }
        }

        /// <summary>
        /// ModifiedTime is in milliseconds since 1970 (UTC), shown in local time.
        /// </summary>
        public string ModifiedStr
        {
            get
            {
                if (_activeItem == null || _activeItem.ModifiedTime <= 0)
                    return "";
                return TimeStamp.UnixTimeStampUTCMS_DataTime(_activeItem.ModifiedTime.ToString()).ToString("g");
            }
        }

        /// <summary>
        /// The members a shared folder is shared with, ending with the entry of the edit button.
        /// </summary>
        public ObservableCollection<folderPermissionItem> PermissionList
        {
            get { return _permissionList; }
        }

        /// <summary>
        /// True while the item shown has a public link.
        /// </summary>
        public bool HasPublicLink
        {
            get { return _activeItem != null && publicSharedDataManager.Instance.hasLink(_activeItem.FullPath); }
        }

        public Visibility visPermission
        {
            get { return _permissionList.Count > 0 ? Visibility.Visible : Visibility.Collapsed; }
        }

        /// <summary>
        /// Called when the page is shown: takes the list's current selection.
        /// </summary>
        public void initUIBindingData()
        {
            if (_type == PRIMARY_TYPE.FAVORITE)
            {
                ActiveItem = shareData.Instance.CurItemFav;
            }
            else if (shareData.Instance.filesVM != null && shareData.Instance.filesVM.ContentMode == filesPageViewModel.contentMode.SHARE)
            {
                ActiveItem = shareData.Instance.CurShareItem;
            }
            else
            {
                ActiveItem = shareData.Instance.CurItem;
            }
        }

        private void shareData_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (_type == PRIMARY_TYPE.FAVORITE && e.PropertyName == "CurItemFav")
                ActiveItem = shareData.Instance.CurItemFav;
            else if (_type == PRIMARY_TYPE.FILES && e.PropertyName == "CurItem")
                ActiveItem = shareData.Instance.CurItem;
            else if (_type == PRIMARY_TYPE.FILES && e.PropertyName == "CurShareItem")
                ActiveItem = shareData.Instance.CurShareItem;
        }

        /// <summary>
        /// The rename messages of the list this panel belongs to start the name editor.
        /// </summary>
        private void mediator_messageEventHandler(vmMediatorConstant.MSG_TYPE msgType, object data, vmColleague sender)
        {
            vmColleague owner = (_type == PRIMARY_TYPE.FAVORITE) ? vmMediator.Instance.FavoriteVM : vmMediator.Instance.FilesPageVM;
            if (sender != owner)
                return;

            if (msgType == vmMediatorConstant.MSG_TYPE.EDIT_ITEM_NAME)
            {
                initUIBindingData();
                activateNameEditEventHandler?.Invoke();
            }
            else if (msgType == vmMediatorConstant.MSG_TYPE.EDIT_SHARED_ITEM_NAME)
            {
                ActiveItem = shareData.Instance.CurShareItem;
                activateNameEditEventHandler?.Invoke();
            }
        }

        /// <summary>
        /// Starts the rename of ActiveItem to newName in its folder and answers whether it was
        /// started. The list row follows when the device has renamed it; a failed rename shows a
        /// message and the old name stays.
        /// </summary>
        public bool changeItemName(string newName)
        {
            if (_activeItem == null || newName == null || newName.Trim() == "")
                return false;
            if (serverInfoManager.instance.ActiveServer == null)
                return false;

            FileItem item = _activeItem;
            FCInfo info = serverInfoManager.instance.ActiveServer.shallowCopy();
            string oldPath = item.FullPath;
            string newPath = PathHelper.GetDirectoryName(oldPath) + "/" + newName;
            FileItem oldItem = item.shallowCopy();
            string md5 = Utilities.getMd5tring(serverInfoManager.instance.login_email);

            mainWindowHelper.instance.showBusyIndicator();
            ZendafenAPI.rename(info, oldPath, newPath, delegate (JObject jObj, HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
            {
                mainWindowHelper.instance.hideBusyIndicator();
                bool isOK = jObj != null && !jObj.GetValue<bool>("Rename-Fault", false) && "True" != jObj.GetValue<string>("FC-Fault", "");
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (!isOK)
                    {
                        item.RaisePropertyChanged("Name");
                        dialog.Msg(Properties.Resources.files_rename_fail, Properties.Resources.login_tryagainlater);
                        return;
                    }
                    item.Name = newName;
                    item.FullPath = newPath;
                    // The metadata cache keeps the rows of the files view only.
                    if (_type == PRIMARY_TYPE.FILES && !item.IsShared)
                    {
                        DBHelper.Instance.deleteItemsToDB(new List<FileItem>() { oldItem }, md5, info.uuid);
                        DBHelper.Instance.addItemsToDB(new List<FileItem>() { item }, md5, info.uuid);
                    }
                }));
            });
            return true;
        }

        /// <summary>
        /// Called after the permission editor closed: the share data is fetched again, and the
        /// list follows when it arrives.
        /// </summary>
        public void updatePermission()
        {
            if (serverInfoManager.instance.ActiveServer == null)
                return;
            memberSharedDataManager.Instance.updateData(serverInfoManager.instance.ActiveServer.uuid);
        }

        /// <summary>
        /// Ends the public link of the item shown, then reloads the links; HasPublicLink follows.
        /// </summary>
        public void stopPublicSharing()
        {
            publicSharedDataManager.Instance.deleteLink(serverInfoManager.instance.ActiveServer.shallowCopy(), _activeItem.FullPath);
        }

        private void memberShareDataUpdated()
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() => { updatePermissionList(); }));
        }

        private void updatePermissionList()
        {
            _permissionList.Clear();
            if (_activeItem != null && _activeItem.IsDir)
            {
                List<folderPermissionItem> list;
                if (memberSharedDataManager.Instance.pathToPermissionList.TryGetValue(_activeItem.FullPath, out list))
                {
                    foreach (folderPermissionItem p in list)
                        _permissionList.Add(p);
                }
                _permissionList.Add(folderPermissionItem.getModifyItem(_activeItem.ServerUid, _activeItem.FullPath));
            }
            RaisePropertyChanged("visPermission");
        }
    }
}
