using System;
using System.Collections.Generic;
using System.ComponentModel;
using CommonClass;
using Newtonsoft.Json.Linq;
using SyvoTra.Model;
using SyvoTra.Module.httpAPI;

namespace SyvoTra.ViewModel
{
    /// <summary>
    /// First page of USB backup and restore: the task (1 backup, 2 restore), the daily backup and
    /// its hour as the box's schedule keeps them, the backups on the drive to restore from, and
    /// the start of the job. The page hears where to go through the nav events.
    /// </summary>
    public class usbBkResPage1ViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #region NavRelatedEvent
        public delegate void navPrefEntryHandler();
        public event navPrefEntryHandler navPrefEntryEventHandler;

        public delegate void navUsbBkRes0Handler();
        public event navUsbBkRes0Handler navUsbBkRes0EventHandler;

        public delegate void navUsbBkRes2FailedHandler();
        public event navUsbBkRes2FailedHandler navUsbBkRes2FailedEventHandler;

        public delegate void navUsbBkRes2ProgressHandler();
        public event navUsbBkRes2ProgressHandler navUsbBkRes2ProgressEventHandler;

        public delegate void navUsbBkRes3Handler();
        public event navUsbBkRes3Handler navUsbBkRes3EventHandler;
        #endregion NavRelatedEvent

        public int SelectedTask = 1;

        private bool enableBackup = true;
        public bool EnableBackup
        {
            get { return enableBackup; }
            set { enableBackup = value; this.RaisePropertyChanged("EnableBackup"); }
        }

        private bool startEnable = false;
        public bool StartEnable
        {
            get { return startEnable; }
            set { startEnable = value; this.RaisePropertyChanged("StartEnable"); }
        }

        private bool dailyBk = false;
        public bool DailyBk
        {
            get { return dailyBk; }
            set { dailyBk = value; this.RaisePropertyChanged("DailyBk"); }
        }

        /// <summary>
        /// The hour (0 to 23) of the daily backup. A new hour is sent to the box while daily
        /// backup is on.
        /// </summary>
        private int dailyTimeIndex = 0;
        public int DailyTimeIndex
        {
            get { return dailyTimeIndex; }
            set
            {
                if (dailyTimeIndex != value)
                {
                    dailyTimeIndex = value;
                    this.RaisePropertyChanged("DailyTimeIndex");
                    if (dailyBk)
                        setUSBTaskSchedule(ZendafenAPI.USB_SCHEDULE_ACT_BACKUP);
                }
            }
        }

        private List<string> dailyTimes;
        public List<string> DailyTimes
        {
            get
            {
                if (dailyTimes == null)
                {
                    dailyTimes = new List<string>();
                    for (int hour = 0; hour < 24; hour++)
                        dailyTimes.Add(hour.ToString("00") + ":00");
                }
                return dailyTimes;
            }
        }

        /// <summary>
        /// The backup folders on the drive, as GetBackupList names them; null while unknown.
        /// </summary>
        private List<string> restoreList;
        public List<string> RestoreList
        {
            get { return restoreList; }
            set { restoreList = value; this.RaisePropertyChanged("RestoreList"); }
        }

        private int selectedRestoreIndex = -1;
        public int SelectedRestoreIndex
        {
            get { return selectedRestoreIndex; }
            set { selectedRestoreIndex = value; this.RaisePropertyChanged("SelectedRestoreIndex"); }
        }

        public void setStartEnable(bool enable)
        {
            StartEnable = enable;
        }

        public void setDailyBk(bool? enable)
        {
            DailyBk = enable == true;
        }

        /// <summary>
        /// Reads the schedule of actionType: period "day" means daily, at the hour of run_time
        /// ("HH:MM").
        /// </summary>
        public void getUSBTaskSchedule(string actionType)
        {
            if (serverInfoManager.instance.ActiveServer == null)
                return;

            ZendafenAPI.getUSBSchedule(serverInfoManager.instance.ActiveServer.shallowCopy(), actionType, (jObj, headers, wcHeaders) =>
            {
                if (jObj.GetValue<int>("rtn", -1) != 0)
                    return;
                string runTime = jObj.GetValue<string>("run_time", "");
                int hour;
                if (runTime.Length >= 2 && int.TryParse(runTime.Substring(0, 2), out hour) && hour >= 0 && hour < 24)
                {
                    dailyTimeIndex = hour;
                    this.RaisePropertyChanged("DailyTimeIndex");
                }
                DailyBk = jObj.GetValue<string>("period_type", "") == ZendafenAPI.USB_SCHEDULE_PERIOD_DAY;
            });
        }

        /// <summary>
        /// Daily backup on sends a daily schedule at the chosen hour in the local time zone; off
        /// resets the schedule.
        /// </summary>
        public void setUSBTaskSchedule(string actionType)
        {
            if (serverInfoManager.instance.ActiveServer == null)
                return;

            string period = dailyBk ? ZendafenAPI.USB_SCHEDULE_PERIOD_DAY : ZendafenAPI.USB_SCHEDULE_PERIOD_RESET;
            double tz = TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalHours;
            ZendafenAPI.setUSBSchedule(serverInfoManager.instance.ActiveServer.shallowCopy(), actionType, period, 1, DailyTimes[dailyTimeIndex], tz, (jObj, headers, wcHeaders) =>
            {
                Console.WriteLine("setUSBSchedule : " + jObj.ToString());
            });
        }

        /// <summary>
        /// Without the drive the page goes to the no-USB page; a backup or restore still running
        /// goes to its progress page, and another USB job back to the preferences.
        /// </summary>
        public void checkUsbProgress()
        {
            if (serverInfoManager.instance.ActiveServer == null)
                return;

            FCInfo info = serverInfoManager.instance.ActiveServer.shallowCopy();
            ZendafenAPI.checkUSBStatus(info, (jObjUsb, headersUsb, wcHeadersUsb) =>
            {
                if (jObjUsb.GetValue<int>("rtn", -1) == 0 && jObjUsb.GetValue<string>("status", "") != "usb found")
                {
                    navUsbBkRes0EventHandler?.Invoke();
                    return;
                }
                ZendafenAPI.getUSBProgress(info, (jObj, headers, wcHeaders) =>
                {
                    if (jObj.GetValue<int>("rtn", -1) != 0 || jObj.GetValue<string>("result", "") != "not finish")
                        return;
                    string job = jObj.GetValue<string>("job", "");
                    if (job == ZendafenAPI.JOB_USB_BACKUP || job == ZendafenAPI.JOB_USB_RESTORE)
                    {
                        SelectedTask = (job == ZendafenAPI.JOB_USB_BACKUP) ? 1 : 2;
                        navUsbBkRes2ProgressEventHandler?.Invoke();
                    }
                    else
                    {
                        navPrefEntryEventHandler?.Invoke();
                    }
                });
            });
        }

        public void getUSBRestoreList()
        {
            if (serverInfoManager.instance.ActiveServer == null)
                return;

            ZendafenAPI.getUSBBackupList(serverInfoManager.instance.ActiveServer.shallowCopy(), (jObj, headers, wcHeaders) =>
            {
                JToken list = jObj.GetValue("list");
                if (jObj.GetValue<int>("rtn", -1) != 0 || list == null)
                    return;
                List<string> folders = new List<string>();
                foreach (JToken item in list)
                {
                    folders.Add(item.GetValue<string>("folder", ""));
                }
                RestoreList = folders;
                SelectedRestoreIndex = folders.Count > 0 ? 0 : -1;
                setStartEnable(folders.Count > 0);
            });
        }

        public void performUSBBackup()
        {
            if (serverInfoManager.instance.ActiveServer == null)
                return;

            ZendafenAPI.runUSBBackup(serverInfoManager.instance.ActiveServer.shallowCopy(), CBrunJob);
        }

        /// <summary>
        /// Restores the backup picked in RestoreList; nothing is sent while none is picked.
        /// </summary>
        public void performUSBRestore()
        {
            if (serverInfoManager.instance.ActiveServer == null)
                return;
            if (restoreList == null || selectedRestoreIndex < 0 || selectedRestoreIndex >= restoreList.Count)
            {
                setStartEnable(true);
                return;
            }

            ZendafenAPI.runUSBRestore(serverInfoManager.instance.ActiveServer.shallowCopy(), restoreList[selectedRestoreIndex], CBrunJob);
        }

        private void CBrunJob(JObject jObj, System.Net.Http.Headers.HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
        {
            setStartEnable(true);
            if (jObj.GetValue<int>("rtn", -1) == 0)
                navUsbBkRes2ProgressEventHandler?.Invoke();
            else
                navUsbBkRes2FailedEventHandler?.Invoke();
        }
    }
}
