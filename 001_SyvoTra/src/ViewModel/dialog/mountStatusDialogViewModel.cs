/*
 * Builds the list of WebDAV mount entries shown in the mount status dialog and switches single
 * entries on or off. The constructor fills mountlist from the shared server table through
 * getWebdavmountlist, but only when a login email is set; otherwise mountlist stays null and
 * mountIt and unmountIt do nothing. mountIt and unmountIt find an entry by uuid and flip its Mount
 * flag. They store the new state under the login email, ask WebdavMgr to update its configuration,
 * and then raise change events on the entry. updateGUICB lets outside code refresh an entry's
 * status and protocol text.
 */
using System.Collections.ObjectModel;

using System.ComponentModel;
using SyvoTra.Module.Webdav;
using SyvoTra.Model;

namespace SyvoTra.ViewModel.dialog
{
    public class mountStatusDialogViewModel : INotifyPropertyChanged
    {
        #region "public property"
        public event PropertyChangedEventHandler PropertyChanged;

        public void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        public ObservableCollection<MountItem> mountlist { get; set; }

        public string loginUser
        {
            get
            {
                // Both null and empty count as not logged in, the same test the constructor uses.
                if ((serverInfoManager.instance.login_email == "") || (serverInfoManager.instance.login_email == null))
                {
                    return "ID : Not Loign yet.";
                }

                return "ID : " + serverInfoManager.instance.login_email;
            }
        }
        #endregion

        public mountStatusDialogViewModel()
        {
            if ((serverInfoManager.instance.login_email == "")||(serverInfoManager.instance.login_email == null))
            {
                return;
            }
            mountlist = getWebdavmountlist();
            RaisePropertyChanged("mountlist");
        }

        public ObservableCollection<MountItem> getWebdavmountlist()
        {
            // Returns null rather than an empty list when the server table is missing, which
            // leaves mountlist null.
            if (serverInfoManager.instance.serverDic == null)
            {
                return null;
            }

            ObservableCollection<MountItem> mountlist = new ObservableCollection<MountItem>();

            // The table stays locked for the whole walk, so other code that locks it cannot change
            // it in the middle of the iteration.
            lock (serverInfoManager.instance.serverDic)
            {
                foreach (CommonClass.FCInfo o in serverInfoManager.instance.serverDic.Values)
                {
                    // Only servers with modelID 2 get an entry, and servers whose mirror role is
                    // Standby are skipped.
                    if (o.modelID == 2)
                    {
                        if (o.mirrorRole == "Standby")
                        {
                            continue;
                        }
                        // getMountItem is given the list built so far, before the new entry is
                        // added to it.
                        MountItem item = MountItem.getMountItem(o, mountlist);
                        mountlist.Add(item);
                    }
                }
            }
            return mountlist;
        }

        public void mountIt(string uuid)
        {
            if (mountlist == null)
            {
                return;
            }
            foreach (var o in mountlist)
            {
                if (o.uuid == uuid)
                {
                    // Mounting an entry that is already mounted returns before anything is stored
                    // or updated.
                    if (o.Mount == true)
                    {
                        return;
                    }
                    o.Mount = true;
                    if (serverInfoManager.instance.ActiveServer == null)
                    {
                        return;
                    }
                    // The stored state is written before update_webdav_config runs.
                    WebdavDB.set_webdav_data(Model.serverInfoManager.instance.login_email, o.uuid, o.drive, o.port, o.Mount);
                    WebdavMgr.instance.update_webdav_config();
                    // The entry's two visibility properties are raised after Mount changes, so
                    // bound controls read them again.
                    o.RaisePropertyChanged("visMountn");
                    o.RaisePropertyChanged("visMountf");
                    return;
                }
            }
        }

        
        /// <summary>
        /// Follows mountIt: the same lookup by uuid, and nothing happens when the entry is already
        /// unmounted; unlike mountIt it stores the state without checking for an active server.
        /// </summary>
        public void unmountIt(string uuid)
        {
            if (mountlist == null)
            {
                return;
            }
            foreach (var o in mountlist)
            {
                if (o.uuid == uuid)
                {
                    if (o.Mount == false)
                    {
                        return; 
                    }
                    o.Mount = false;
                    WebdavDB.set_webdav_data(Model.serverInfoManager.instance.login_email, o.uuid, o.drive, o.port, o.Mount);
                    WebdavMgr.instance.update_webdav_config();
                    o.RaisePropertyChanged("visMountn");
                    o.RaisePropertyChanged("visMountf");
                    return;
                }
            }
        }

        /// <summary>
        /// Raises the status and protocol properties on every entry with the given uuid, walking
        /// the whole list rather than stopping at the first match.
        /// </summary>
        public void updateGUICB(string uuid)
        {
            foreach (var o in mountlist)
            {
                if (o.uuid == uuid)
                {
                    o.RaisePropertyChanged("mountStatus");
                    o.RaisePropertyChanged("mountProtocol");
                }
            }
        }
    }
}
