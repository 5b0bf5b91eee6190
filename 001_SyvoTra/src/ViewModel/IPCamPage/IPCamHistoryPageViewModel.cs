using CommonClass;
using Newtonsoft.Json.Linq;
using SyvoTra.Model;
using SyvoTra.Module.httpAPI;
using SyvoTra.Module.IPCamMgr;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http.Headers;
using System.Windows;

namespace SyvoTra.ViewModel.IPCamPage
{
    /// <summary>
    /// The day strip of the active camera's recorded days and the chosen day's recordings, which
    /// the page plays one after another when regularItemsUpdatedHandler is raised.
    /// </summary>
    public class IPCamHistoryPageViewModel : IPCamDayStripViewModel
    {
        public delegate void regularItemsUpdatedEvent();
        public event regularItemsUpdatedEvent regularItemsUpdatedHandler;

        /// <summary>
        /// Raised with the recording playing (null when none); the container page opens the day
        /// brief there.
        /// </summary>
        public delegate void mappingToDayBriefEvent(RegularLinkItem item);
        public event mappingToDayBriefEvent mappingToDayBriefHandler;

        public IPCamHistoryPageViewModel()
        {
            CurrentPlayLinkItemList = new List<RegularLinkItem>();
        }

        /// <summary>
        /// The chosen day's recordings in the box's order; never null.
        /// </summary>
        public List<RegularLinkItem> CurrentPlayLinkItemList { get; private set; }

        protected override httpBaseRequest requestDayList(string camId, FCInfo info, httpBaseRequest.requestHandler callback)
        {
            return ZendafenAPI.getRegularDayList(camId, info, callback);
        }

        protected override IPCamDayItem makeDayItem(JToken item, int timeOffset)
        {
            return IPCamDayItem.factoryByRegularDate(item, timeOffset);
        }

        /// <summary>
        /// Loads the chosen day's recordings and hands them to the page on the UI thread. A failed
        /// request gives an empty list.
        /// </summary>
        public void UpdateCamHistory()
        {
            IPCamDayItem day = CurrentDayItem;
            if (serverInfoManager.instance.ActiveServer == null || CurrentIPCamDevice == null || day == null)
            {
                return;
            }

            FCInfo info = serverInfoManager.instance.ActiveServer.shallowCopy();
            ZendafenAPI.getRegularViewList(CurrentIPCamDevice.UID, day.RegularDate, info, (JObject jObj, HttpResponseHeaders fcheaders, WebHeaderCollection wcHeaders) =>
            {
                List<RegularLinkItem> links = new List<RegularLinkItem>();
                JToken list = jObj.GetValue("list");
                if (list != null)
                {
                    foreach (JToken item in list)
                    {
                        RegularLinkItem link = RegularLinkItem.factory(item);
                        if (link != null)
                            links.Add(link);
                    }
                }

                Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                {
                    // Only the reply for the day still chosen is played.
                    if (day != CurrentDayItem)
                        return;
                    CurrentPlayLinkItemList = links;
                    regularItemsUpdatedHandler?.Invoke();
                }));
            });
        }

        public void mappingToDayBrief(RegularLinkItem item)
        {
            mappingToDayBriefHandler?.Invoke(item);
        }
    }
}
