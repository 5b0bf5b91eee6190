using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Windows;
using CommonClass;
using SyvoTra.Model;
using SyvoTra.Module.Webdav;

namespace SyvoTra.ViewModel.dialog
{
    /// <summary>
    /// One box of the mount status dialog: its WebDAV drive letter and port as WebdavDB keeps them
    /// for the signed-in account, and whether it is to be mounted.
    /// </summary>
    public class MountItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public string uuid { get; set; }
        public string deviceName { get; set; }
        public string drive { get; set; }
        public string port { get; set; }
        public bool Mount { get; set; }

        /// <summary>
        /// The mount button shows while the box is not to be mounted, the dismount button while it
        /// is.
        /// </summary>
        public Visibility visMountn
        {
            get { return Mount ? Visibility.Collapsed : Visibility.Visible; }
        }

        public Visibility visMountf
        {
            get { return Mount ? Visibility.Visible : Visibility.Collapsed; }
        }

        /// <summary>
        /// Whether Windows has the drive mapped now.
        /// </summary>
        public string mountStatus
        {
            get { return WebdavUtil.get_webdav_drive().ContainsKey(drive.ToUpper()) ? "Mounted" : "Not mounted"; }
        }

        /// <summary>
        /// The remote path the drive is mapped to; "" while it is not mapped.
        /// </summary>
        public string mountProtocol
        {
            get
            {
                Dictionary<string, string> drives = WebdavUtil.get_webdav_drive();
                return drives.ContainsKey(drive.ToUpper()) ? drives[drive.ToUpper()] : "";
            }
        }

        /// <summary>
        /// The stored row of the box for the signed-in account; a box without one gets the port it
        /// is reached at and the last drive letter ("Z:" downwards) that no drive, no other box and
        /// no item already given in the same list uses, and is not mounted.
        /// </summary>
        public static MountItem getMountItem(FCInfo fc, IEnumerable<MountItem> given)
        {
            MountItem item = new MountItem();
            item.uuid = fc.uuid;
            item.deviceName = fc.deviceAlias;
            item.drive = "";
            item.port = fc.webdavPort.ToString();
            item.Mount = false;

            List<string> used = new List<string>();
            foreach (System.IO.DriveInfo d in System.IO.DriveInfo.GetDrives())
            {
                used.Add(d.Name.Substring(0, Math.Min(2, d.Name.Length)).ToUpper());
            }
            DataTable dt = WebdavDB.get_webdav_data(serverInfoManager.instance.login_email);
            foreach (DataRow row in dt.Rows)
            {
                if (row["Uuid"].ToString() == fc.uuid)
                {
                    item.drive = row["Drive"].ToString();
                    item.port = row["Port"].ToString();
                    item.Mount = Convert.ToInt32(row["Mount"]) == 1;
                }
                used.Add(row["Drive"].ToString().ToUpper());
            }
            foreach (MountItem other in given)
            {
                used.Add(other.drive.ToUpper());
            }
            for (char letter = 'Z'; item.drive == "" && letter >= 'D'; letter--)
            {
                if (!used.Contains(letter + ":"))
                {
                    item.drive = letter + ":";
                }
            }
            return item;
        }
    }
}
