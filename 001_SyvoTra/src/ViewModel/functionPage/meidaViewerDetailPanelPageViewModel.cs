using System.Collections.Generic;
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
    /// View model of the media viewer's detail panel: the item the viewer shows
    /// (mediaItemManager.activeItem), its rename and the members its folder is shared to.
    /// </summary>
    public class meidaViewerDetailPanelPageViewModel : INotifyPropertyChanged
    {
        #region events
        public event PropertyChangedEventHandler PropertyChanged;
        public void RaisePropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion events

        public meidaViewerDetailPanelPageViewModel()
        {
            memberSharedDataManager.Instance.DataUpdatedEventHandler += () => RaisePropertyChanged("PermissionList");
        }

        private mediaItem _activeItem;
        public mediaItem ActiveItem
        {
            get { return _activeItem; }
            set
            {
                _activeItem = value;
                RaisePropertyChanged("ActiveItem");
                RaisePropertyChanged("PermissionList");
            }
        }

        /// <summary>
        /// The members the item's folder is shared to, as memberSharedDataManager last read them.
        /// </summary>
        public List<folderPermissionItem> PermissionList
        {
            get
            {
                if (_activeItem == null || _activeItem.FolderPath == null || !memberSharedDataManager.Instance.pathToPermissionList.ContainsKey(_activeItem.FolderPath))
                    return null;
                return memberSharedDataManager.Instance.pathToPermissionList[_activeItem.FolderPath];
            }
        }

        /// <summary>
        /// Takes the item the viewer shows.
        /// </summary>
        public void initUIBindingData()
        {
            ActiveItem = mediaItemManager.Instance.activeItem;
        }

        /// <summary>
        /// Reads the shares again after the permission editor closed; PermissionList follows when
        /// the box has answered.
        /// </summary>
        public void updatePermission()
        {
            if (serverInfoManager.instance.ActiveServer == null)
                return;
            memberSharedDataManager.Instance.updateData(serverInfoManager.instance.ActiveServer.uuid);
        }

        /// <summary>
        /// Renames the item on the box, in its folder; true when the box did. The panel waits for
        /// the answer (the rename reports once its task has settled).
        /// </summary>
        public bool changeItemName(string newName)
        {
            if (_activeItem == null || serverInfoManager.instance.ActiveServer == null)
                return false;
            FCInfo info = serverInfoManager.instance.ActiveServer.shallowCopy();
            string folder = _activeItem.FolderPath;
            bool isOK = false;
            ManualResetEvent manualEvent = new ManualResetEvent(false);
            ZendafenAPI.rename(info, folder + "/" + _activeItem.Name, folder + "/" + newName, (JObject jObj, System.Net.Http.Headers.HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders) =>
            {
                int rtn = jObj.GetValue<int>("rtn", -1);
                string status = jObj.GetValue<string>("status", "");
                isOK = (rtn == 0 && status == "ok");
                manualEvent.Set();
            });
            manualEvent.WaitOne();
            manualEvent.Dispose();
            if (isOK)
            {
                _activeItem.Name = newName;
                RaisePropertyChanged("ActiveItem");
            }
            return isOK;
        }
    }
}
