/*
 * Turns a device status record into a display item. getSysStatusItem stores the sys_status code in
 * APIStatus and maps it to a SysStatusType. The computed properties then take colors from the
 * numeric value of Type and localized text from APIStatus. The two paths are separate, so an
 * unrecognized code is colored as NORMAL while Status and StatusDetail still see the raw code and
 * return empty text. Nothing here raises PropertyChanged by itself; bound views see changes only
 * when a caller invokes RaisePropertyChanged with a property name.
 */
using System;
using Newtonsoft.Json.Linq;
using System.Windows.Media;
using System.ComponentModel;
using CommonClass;
using SyvoTra.Properties;

namespace SyvoTra.Model.baseModel
{
    public class SysStatusItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public void RaisePropertyChanged(String propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public String APIStatus { set; get; }
        public SysStatusType Type { set; get; }
        /// <summary>
        /// Left at 0 by both the constructor and getSysStatusItem, so any time value must be
        /// assigned by the caller.
        /// </summary>
        public Int32 Mtime { set; get; }
        /// <summary>
        /// Colors come from the hundreds band of the Type's numeric value: 150 gives the green
        /// brush, 250 transparent, 450 orange and 520 red. Values from 300 to 399, below 100 or
        /// from 600 up fall through to transparent, like the 200 band. Each read of a colored band
        /// builds a new brush.
        /// </summary>
        public Brush IconColor {
            get
            {
                Int32 index = (Int32)this.Type;
                if (index >= 100 && index < 200)
                {
                    // green
                    return new SolidColorBrush(Color.FromRgb(184, 233, 134));
                }
                else if (index >= 200 && index < 300)
                {
                    // normal
                    return Brushes.Transparent;
                }
                else if (index >= 400 && index < 500)
                {
                    // orange
                    return new SolidColorBrush(Color.FromRgb(245, 237, 134));
                }
                else if (index >= 500 && index < 600)
                {
                    // red
                    return new SolidColorBrush(Color.FromRgb(239, 45, 86));
                }
                else
                {
                    return Brushes.Transparent;
                }
            }
        }
        /// <summary>
        /// Only the 500 to 599 band turns the text red, the same red as the icon; every other
        /// value, including those outside 100 to 599, is black. So a Type of 520 shows red text
        /// beside a red icon, while 450 keeps black text beside orange.
        /// </summary>
        public Brush StringColor
        {
            get
            {
                Int32 index = (Int32)this.Type;
                if (index >= 100 && index < 500)
                {
                    // black
                    return Brushes.Black;
                }
                else if (index >= 500 && index < 600)
                {
                    // red
                    return new SolidColorBrush(Color.FromRgb(239, 45, 86));
                }
                else
                {
                    return Brushes.Black;
                }
            }
        }
        /// <summary>
        /// APIStatus is checked against the codes in order, and the first matching resource string
        /// is returned. A code not listed, including an empty APIStatus, yields an empty string, so
        /// the view shows no status text.
        /// </summary>
        public String Status
        {
            get
            {
                if (this.APIStatus == "FW_UPGRADE")
                {
                    return SyvoTra.Properties.Resources.more_updatingfw;
                }
                if (this.APIStatus == "ETH_FAIL")
                {
                    return SyvoTra.Properties.Resources.login_nonetwork;
                }
                if (this.APIStatus == "USB_BACKUP_DL")
                {
                    return SyvoTra.Properties.Resources.more_usbtransferring;
                }
                if (this.APIStatus == "RAID1_REBUILDING")
                {
                    return SyvoTra.Properties.Resources.dev_raidrebuilding;
                }
                if (this.APIStatus == "POWER_OFF")
                {
                    return SyvoTra.Properties.Resources.login_cantconnectserver;
                }
                if (this.APIStatus == "NO_CLIAMED")
                {
                    return SyvoTra.Properties.Resources.login_retrievemail_nobind;
                }
                if (this.APIStatus == "POWER_OFF")
                {
                    return SyvoTra.Properties.Resources.dev_startingup;
                }
                // The double failure and both single-disk failures share one headline;
                // StatusDetail adds which disk for the single cases.
                if (this.APIStatus == "HDD_FAIL_2" ||
                    this.APIStatus == "S_HDD_FAIL_1_RIGHT" ||
                    this.APIStatus == "S_HDD_FAIL_1_LEFT")
                {
                    return SyvoTra.Properties.Resources.dev_hddmalfunction;
                }
                if (this.APIStatus == "FAN_FAIL")
                {
                    return SyvoTra.Properties.Resources.dev_fanmalfunction;
                }
                // Two different codes map to the same ready message.
                if (this.APIStatus == "NORMAL" ||
                    this.APIStatus == "SER_OK_CLIENT_ACCESS")
                {
                    return SyvoTra.Properties.Resources.dev_apolloisready;
                }
                if (this.APIStatus == "PREPARE_POWER_OFF")
                {
                    return SyvoTra.Properties.Resources.dev_preparepoweroff;
                }
                if (this.APIStatus == "DEVICE_REPLICATE")
                {
                    return SyvoTra.Properties.Resources.dev_applytonewdevice;
                }
                if (this.APIStatus == "MIRROR_REPLICATE")
                {
                    return SyvoTra.Properties.Resources.more_mirroring;
                }
                if (this.APIStatus == "S_HDD_UMOUNT")
                {
                    return SyvoTra.Properties.Resources.dev_hddumount;
                }
                return "";
            }
        }
        /// <summary>
        /// Adds the disk number for single-disk failures by filling the dev_rhddmalfunction format:
        /// the right-side code gives "2" and the left-side code "1". Every other code, HDD_FAIL_2
        /// included, yields an empty string.
        /// </summary>
        public String StatusDetail
        {
            get
            {
                if (this.APIStatus == "S_HDD_FAIL_1_RIGHT")
                {
                    return String.Format(SyvoTra.Properties.Resources.dev_rhddmalfunction, "2");
                }
                if (this.APIStatus == "S_HDD_FAIL_1_LEFT")
                {
                    return String.Format(SyvoTra.Properties.Resources.dev_rhddmalfunction, "1");
                }
                return "";
            }
        }

        /// <summary>
        /// Defaults describe a device with no code, so Status returns an empty string while
        /// IconColor follows the band of the NORMAL value.
        /// </summary>
        public SysStatusItem()
        {
            this.APIStatus = "";
            this.Type = SysStatusType.NORMAL;
            this.Mtime = 0;
        }

        #region [public function]
        /// <summary>
        /// Returns null when sys_status is missing or empty, so callers must drop such records.
        /// Each recognized code sets the enum member with the same name. The comparison is
        /// case-sensitive, so "normal" falls through to the final else.
        /// </summary>
        public static SysStatusItem getSysStatusItem(JToken json)
        {
            SysStatusItem item = new SysStatusItem();
            String status = json.GetValue("sys_status", "");
            if (status == "")
            {
                return null;
            }
            item.APIStatus = status;
            if (status == "NORMAL")
            {
                item.Type = SysStatusType.NORMAL;
            }
            else if (status == "FAN_FAIL")
            {
                item.Type = SysStatusType.FAN_FAIL;
            }
            else if (status == "ETH_FAIL")
            {
                item.Type = SysStatusType.ETH_FAIL;
            }
            else if (status == "FW_UPGRADE")
            {
                item.Type = SysStatusType.FW_UPGRADE;
            }
            else if (status == "NO_CLIAMED")
            {
                item.Type = SysStatusType.NO_CLIAMED;
            }
            else if (status == "SER_OK_CLIENT_ACCESS")
            {
                item.Type = SysStatusType.SER_OK_CLIENT_ACCESS;
            }
            else if (status == "POWER_OFF")
            {
                item.Type = SysStatusType.POWER_OFF;
            }
            else if (status == "RAID1_REBUILDING")
            {
                item.Type = SysStatusType.RAID1_REBUILDING;
            }
            else if (status == "USB_BACKUP_DL")
            {
                item.Type = SysStatusType.USB_BACKUP_DL;
            }
            else if (status == "HDD_FAIL_2")
            {
                item.Type = SysStatusType.HDD_FAIL_2;
            }
            else if (status == "S_HDD_FAIL_1_RIGHT")
            {
                item.Type = SysStatusType.S_HDD_FAIL_1_RIGHT;
            }
            else if (status == "S_HDD_FAIL_1_LEFT")
            {
                item.Type = SysStatusType.S_HDD_FAIL_1_LEFT;
            }
            else if (status == "PREPARE_POWER_OFF")
            {
                item.Type = SysStatusType.PREPARE_POWER_OFF;
            }
            else if (status == "DEVICE_REPLICATE")
            {
                item.Type = SysStatusType.DEVICE_REPLICATE;
            }
            else if (status == "MIRROR_REPLICATE")
            {
                item.Type = SysStatusType.MIRROR_REPLICATE;
            }
            else if (status == "S_HDD_UMOUNT")
            {
                item.Type = SysStatusType.S_HDD_UMOUNT;
            }
            else
            {
                // Unknown codes are colored as NORMAL but keep their raw text in APIStatus, which
                // Status and StatusDetail turn into empty strings.
                item.Type = SysStatusType.NORMAL;
            }
            return item;
        }
        #endregion
    }
}
