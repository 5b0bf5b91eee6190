using System;
using System.ComponentModel;
using System.Threading;
using CommonClass;
using Newtonsoft.Json.Linq;
using SyvoTra.Model;
using SyvoTra.Module.httpAPI;

namespace SyvoTra.ViewModel
{
    /// <summary>
    /// Follows a USB backup or restore on the active box every 5 s until it finishes, then sends
    /// the page to the result page or the failed page. While the page is not shown
    /// (taskInBackground) the result ends the polling without navigating.
    /// </summary>
    public class usbBkResPage2ProgressViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        public delegate void navUsbBkRes2FailedHandler();
        public event navUsbBkRes2FailedHandler navUsbBkRes2FailedEventHandler;

        public delegate void navUsbBkRes3Handler();
        public event navUsbBkRes3Handler navUsbBkRes3EventHandler;

        private const int PROGRESS_UPDATE_DURATION = 5000;
        private Timer refreshTimer;

        public bool taskInBackground = false;

        /// <summary>
        /// True when the job followed is a restore.
        /// </summary>
        public bool isRestore = false;

        private string taskProgress = "0";
        public string TaskProgress
        {
            get { return taskProgress; }
            set { taskProgress = value; this.RaisePropertyChanged("TaskProgress"); }
        }

        /// <summary>
        /// One-shot: each reply that is not a result arms it again.
        /// </summary>
        public void activateProgressTimer()
        {
            if (refreshTimer == null)
                refreshTimer = new Timer(cbRefreshProgress, null, PROGRESS_UPDATE_DURATION, Timeout.Infinite);
            else
                refreshTimer.Change(PROGRESS_UPDATE_DURATION, Timeout.Infinite);
        }

        private void cbRefreshProgress(object stateInfo)
        {
            if (serverInfoManager.instance.ActiveServer == null)
                return;

            ZendafenAPI.getUSBProgress(serverInfoManager.instance.ActiveServer.shallowCopy(), (jObj, headers, wcHeaders) =>
            {
                // A reply without rtn 0 asks again later.
                if (jObj.GetValue<int>("rtn", -1) != 0)
                {
                    activateProgressTimer();
                    return;
                }
                string result = jObj.GetValue<string>("result", "");
                string job = jObj.GetValue<string>("job", "");
                isRestore = job == ZendafenAPI.JOB_USB_RESTORE;

                if (result == "not finish")
                {
                    TaskProgress = jObj.GetValue<string>("progress", "0");
                    activateProgressTimer();
                }
                else if (result.StartsWith("finish, ok"))
                {
                    TaskProgress = "100";
                    if (!taskInBackground)
                        navUsbBkRes3EventHandler?.Invoke();
                }
                else if (result.StartsWith("finish"))
                {
                    if (!taskInBackground)
                        navUsbBkRes2FailedEventHandler?.Invoke();
                }
                else
                {
                    activateProgressTimer();
                }
            });
        }
    }
}
