using CommonClass;
using Newtonsoft.Json.Linq;
using SyvoTra.Helpers;
using SyvoTra.Model;
using SyvoTra.Module.httpAPI;
using SyvoTra.Module.IPCamMgr;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net;
using System.Net.Http.Headers;
using System.Windows;

namespace SyvoTra.ViewModel.IPCamPage
{
    /// <summary>
    /// What the day brief and the history pages share: the active camera, the cameras of the box,
    /// the strip of days the box has for the camera, the chosen day and the month labels over the
    /// strip.
    /// </summary>
    public abstract class IPCamDayStripViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public void RaisePropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public delegate void selectLastItemEvent();
        public event selectLastItemEvent selectLastItemHandler;

        private string _leftMonth = "";
        private string _rightMonth = "";
        private IPCamDeviceItem _currentIPCamDevice;

        protected IPCamDayStripViewModel()
        {
            DayList = new ObservableCollection<IPCamDayItem>();
        }

        public ObservableCollection<IPCamDayItem> DayList { get; private set; }

        public IPCamDayItem CurrentDayItem { get; set; }

        /// <summary>
        /// The cameras of the active box, for the page's camera list.
        /// </summary>
        public ObservableCollection<IPCamDeviceItem> CamList
        {
            get => IPCamManager.Instance.IPCamList;
        }

        public IPCamDeviceItem CurrentIPCamDevice
        {
            get => _currentIPCamDevice;
            set
            {
                _currentIPCamDevice = value;
                // The list first: the manager may hold a new one since it was last shown.
                RaisePropertyChanged("CamList");
                RaisePropertyChanged("CurrentIPCamDevice");
            }
        }

        public string LeftMonth
        {
            get => _leftMonth;
            set
            {
                _leftMonth = value;
                RaisePropertyChanged("LeftMonth");
            }
        }

        public string RightMonth
        {
            get => _rightMonth;
            set
            {
                _rightMonth = value;
                RaisePropertyChanged("RightMonth");
            }
        }

        /// <summary>
        /// The request for the camera's days.
        /// </summary>
        protected abstract httpBaseRequest requestDayList(string camId, FCInfo info, httpBaseRequest.requestHandler callback);

        /// <summary>
        /// One entry of the reply's list as a day, or null.
        /// </summary>
        protected abstract IPCamDayItem makeDayItem(JToken item, int timeOffset);

        /// <summary>
        /// Asks the box for the camera's days and refills the strip on the UI thread; selectLast
        /// then lets the page choose the last day.
        /// </summary>
        public void getDayList(bool selectLast)
        {
            DayList.Clear();
            if (serverInfoManager.instance.ActiveServer == null || CurrentIPCamDevice == null)
            {
                return;
            }

            FCInfo info = serverInfoManager.instance.ActiveServer.shallowCopy();
            IPCamDeviceItem cam = CurrentIPCamDevice;

            mainWindowHelper.instance.showBusyIndicator();
            requestDayList(cam.UID, info, (JObject jObj, HttpResponseHeaders fcheaders, WebHeaderCollection wcHeaders) =>
            {
                mainWindowHelper.instance.hideBusyIndicator();

                List<IPCamDayItem> days = new List<IPCamDayItem>();
                JToken list = jObj.GetValue("list");
                if (list != null)
                {
                    foreach (JToken item in list)
                    {
                        IPCamDayItem day = makeDayItem(item, cam.timeOffset);
                        if (day != null)
                            days.Add(day);
                    }
                }

                Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                {
                    // A reply for a camera no longer shown is dropped.
                    if (cam != CurrentIPCamDevice)
                        return;
                    DayList.Clear();
                    foreach (IPCamDayItem day in days)
                        DayList.Add(day);
                    if (selectLast)
                        selectLastItemHandler?.Invoke();
                }));
            });
        }

        /// <summary>
        /// Full screen hides the side bar of the main page (and the container's tabs).
        /// </summary>
        public void fullScreen(bool full)
        {
            if (mainPageViewModel.instance != null)
                mainPageViewModel.instance.fullScreen(full);
        }
    }
}
