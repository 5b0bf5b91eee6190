using CommonClass;
using Newtonsoft.Json.Linq;
using SyvoTra.Model;
using SyvoTra.Module.httpAPI;
using SyvoTra.Module.IPCamMgr;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http.Headers;

namespace SyvoTra.ViewModel.IPCamPage
{
    /// <summary>
    /// The day strip of the active camera's day briefs (one summary clip a day) and the chosen day.
    /// The page plays CurrentDayItem.Linkid when daybriefItemsUpdatedHandler is raised, by which
    /// time the day's mapping list (brief frame to recording) is loaded.
    /// </summary>
    public class IPCamDayBriefPageViewModel : IPCamDayStripViewModel
    {
        public delegate void daybriefItemsUpdatedEvent();
        public event daybriefItemsUpdatedEvent daybriefItemsUpdatedHandler;

        /// <summary>
        /// Raised with the recording shown at the chosen moment (null when none is known); the
        /// container page opens the history there.
        /// </summary>
        public delegate void mappingToHistoryEvent(QuickViewMappingItem item);
        public event mappingToHistoryEvent mappingToHistoryHandler;

        private string _timeLabel = "";

        /// <summary>
        /// The time of day (box clock) of the recording shown at the player's position.
        /// </summary>
        public string TimeLabel
        {
            get => _timeLabel;
            set
            {
                _timeLabel = value;
                RaisePropertyChanged("TimeLabel");
            }
        }

        /// <summary>
        /// The briefs up to a day from now.
        /// </summary>
        protected override httpBaseRequest requestDayList(string camId, FCInfo info, httpBaseRequest.requestHandler callback)
        {
            return ZendafenAPI.getQuickViewList(camId, info, callback);
        }

        protected override IPCamDayItem makeDayItem(JToken item, int timeOffset)
        {
            return IPCamDayItem.factoryByQuickView(item, timeOffset);
        }

        /// <summary>
        /// Loads the mapping list of the chosen day's brief, then lets the page play the brief. A
        /// failed request plays the brief without a mapping.
        /// </summary>
        public void UpdateCamDayBrief()
        {
            IPCamDayItem day = CurrentDayItem;
            if (serverInfoManager.instance.ActiveServer == null || CurrentIPCamDevice == null || day == null)
            {
                return;
            }

            FCInfo info = serverInfoManager.instance.ActiveServer.shallowCopy();
            ZendafenAPI.getQuickViewDetailList(info, CurrentIPCamDevice.UID, day.QVIndex, (JObject jObj, HttpResponseHeaders fcheaders, WebHeaderCollection wcHeaders) =>
            {
                List<QuickViewMappingItem> mappings = new List<QuickViewMappingItem>();
                JToken list = jObj.GetValue("list");
                if (list != null)
                {
                    foreach (JToken item in list)
                    {
                        QuickViewMappingItem mi = QuickViewMappingItem.factory(item);
                        if (mi != null)
                            mappings.Add(mi);
                    }
                }
                day.QuickViewMappingList = mappings;

                daybriefItemsUpdatedHandler?.Invoke();
            });
        }

        /// <summary>
        /// The last recording of the brief that starts at or before time (ms into the brief's clip).
        /// </summary>
        private QuickViewMappingItem getMappingItemByTime(double time)
        {
            IPCamDayItem day = CurrentDayItem;
            if (day == null || day.QuickViewMappingList == null || day.FPS <= 0)
                return null;

            QuickViewMappingItem found = null;
            foreach (QuickViewMappingItem mi in day.QuickViewMappingList)
            {
                if (mi.frameSum / day.FPS * 1000 <= time)
                    found = mi;
            }
            return found;
        }

        public void updateTimeLabel(double time)
        {
            QuickViewMappingItem mi = getMappingItemByTime(time);
            if (mi == null || CurrentIPCamDevice == null)
            {
                TimeLabel = "";
                return;
            }
            DateTime startTime = TimeStamp.UnixTimeStampUTC_DataTime(mi.StartTime.ToString(), false).AddSeconds(CurrentIPCamDevice.timeOffset);
            TimeLabel = startTime.ToString("HH:mm");
        }

        public void mappingToHistory(long time)
        {
            mappingToHistoryHandler?.Invoke(getMappingItemByTime(time));
        }

        public void saveCurrentDayItem()
        {
            if (CurrentDayItem == null)
                return;
            IPCamClipHelper.saveItems(new List<string>() { CurrentDayItem.Linkid });
        }

        public void shareCurrentDayItem()
        {
            if (CurrentDayItem == null)
                return;
            IPCamClipHelper.shareItems(new List<string>() { CurrentDayItem.Linkid });
        }
    }
}
