/*
 * Keeps local photo and video lists in step with the active server by paging through its category
 * metadata on a background thread. start launches one pass per category, and getDataFromServer
 * requests QUERY_SIZE entries at a time and writes each page through updateCategoryDataToDB,
 * tagging items with the pass's updateKey. A short page ends the pass: deleteOldCategoryDataInDB
 * hands that key to the store's delete call, UpdateFinishedHandler fires and the category's index
 * and key reset. pause and stop raise a quit flag that the worker reads after the page in flight.
 * Each category's state lives in its ListCategoryMgrData entry, which caller threads and the
 * worker share.
 */
using SyvoTra.Model;
using SyvoTra.Model.baseModel;
using SyvoTra.Module.httpAPI;
using SyvoTra.Module.MemoryMgr;
using CommonClass;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Threading;

namespace SyvoTra.Module.ListCategoryMgr {
    class ListCategoryMgr {
        public delegate void UpdateFinished(CategoryType type);
        public delegate void UpdateByPage(CategoryType type, int index);

        /// <summary>
        /// Filled only for PHOTOS and VIDEOS, so indexing it with any other CategoryType throws
        /// KeyNotFoundException.
        /// </summary>
        ConcurrentDictionary<CategoryType, ListCategoryMgrData> mgrData;
        Object mgrDBLock;

        private static ListCategoryMgr instance;
        public static ListCategoryMgr Instance {
            get {
                if (instance == null) {
                    instance = new ListCategoryMgr();
                }
                return instance;
            }
        }

        /// <summary>
        /// Sets both the page size and the last-page test: a page with fewer entries than this ends
        /// the pass.
        /// </summary>
        private readonly int QUERY_SIZE = 1000;

        public event UpdateFinished UpdateFinishedHandler;
        public event UpdateByPage UpdateByPageHandler;

        public ListCategoryMgr() {
            initialize();
        }

        private void initialize() {
            mgrDBLock = new Object();
            mgrData = new ConcurrentDictionary<CategoryType, ListCategoryMgrData>();
            mgrData.TryAdd(CategoryType.PHOTOS, new ListCategoryMgrData(CategoryType.PHOTOS));
            mgrData.TryAdd(CategoryType.VIDEOS, new ListCategoryMgrData(CategoryType.VIDEOS));
        }

        public void start(CategoryType type) {
            int curTime = getCurrentTime();

            if (mgrData[type].isThreadAlive) {
                return;
            }

            // Both values are Unix seconds. If the last pass finished at 1000, a call at 1004 is
            // ignored and one at 1005 goes ahead.
            if(mgrData[type].lastCompletelyUpdateKey != 0 && curTime < mgrData[type].lastCompletelyUpdateKey + 5) {
                return;
            }

            // A paused pass keeps its key, so resumed pages get the same tag as earlier ones. Only
            // a fresh pass, after stop or completion, takes the current time.
            if (mgrData[type].updateKey == 0) {
                mgrData[type].updateKey = curTime;
            }
            // A pause or stop leaves threadQuit set; a new start clears it, or the pass would end
            // after its first page.
            mgrData[type].threadQuit = false;
            mgrData[type].isThreadAlive = true;

            Thread theard = new Thread(new ThreadStart(() => {
                getDataFromServer(type);
            }));
            theard.Start();
        }
        
        public void pause(CategoryType type) {
            // The worker reads this only after storing the page in flight and returns without
            // advancing currentIndex, so the next start requests that page again.
            mgrData[type].threadQuit = true;
        }
        public void stop(CategoryType type) {
            pause(type);
            // Clearing index and key makes the next start begin at the first entry under a new
            // key.
            mgrData[type].currentIndex = 0;
            mgrData[type].updateKey = 0;
        }

        private void getDataFromServer(CategoryType type) {
            // Nested calls for later pages also pass through here, so a server dropped mid-pass
            // ends the chain.
            if (serverInfoManager.instance.ActiveServer == null) {
                mgrData[type].isThreadAlive = false;
                return;
            }

            FCInfo fcc = serverInfoManager.instance.ActiveServer.shallowCopy();
            ManualResetEvent manualEvent = new ManualResetEvent(false);

            int index = mgrData[type].currentIndex;

            // The range is 1-based and inclusive: index 0 asks for 1 to 1000, and index 1000 asks
            // for 1001 to 2000.
            ZendafenAPI.getCategoryMetadata(fcc, getTypeName(type), (index + 1), (index + QUERY_SIZE),
                delegate (JObject jsonObj, HttpResponseHeaders fcheaders, WebHeaderCollection wcHeaders) {
                    // A failed or malformed reply ends the pass with currentIndex unchanged, so a
                    // later start retries the same page.
                    if (jsonObj == null || jsonObj.GetValue<int>("rtn", -1) != 0) {
                        setManualEvent(ref manualEvent);
                        return;
                    }
                    JToken list = jsonObj.GetValue("list");
                    if (list == null) {
                        setManualEvent(ref manualEvent);
                        return;
                    }
                    updateCategoryDataToDB(fcc, list, type);
 
                    if (mgrData[type].threadQuit) {
                        setManualEvent(ref manualEvent);
                        return;
                    }

                    // isLastIndex was just set by updateCategoryDataToDB from this page's entry
                    // count.
                    if (mgrData[type].isLastIndex) {
                        deleteOldCategoryDataInDB(fcc, type);

                        UpdateFinishedHandler?.Invoke(type);
                        mgrData[type].lastCompletelyUpdateKey = getCurrentTime();
                        mgrData[type].currentIndex = 0;
                        mgrData[type].updateKey = 0;
                    } else {
                        mgrData[type].currentIndex += QUERY_SIZE;
                        // Per-page progress is raised only before the first complete pass; later
                        // passes report only completion.
                        if(mgrData[type].lastCompletelyUpdateKey == 0) {
                            UpdateByPageHandler?.Invoke(type, mgrData[type].currentIndex);
                        }
                        // The nested call blocks on its own event before this one is set, so the
                        // thread that called start stays in WaitOne until the whole chain of pages
                        // ends.
                        getDataFromServer(type);
                        setManualEvent(ref manualEvent);
                        return;
                    }
                    setManualEvent(ref manualEvent);
                });

            // Holds the worker thread until the callback has signalled, whatever thread the
            // callback runs on.
            manualEvent.WaitOne();
            manualEvent.Dispose();

            mgrData[type].isThreadAlive = false;
        }
        
        private void updateCategoryDataToDB(FCInfo fcInfo, JToken items, CategoryType type) {
            switch (type) {
                case CategoryType.PHOTOS: {
                        ObservableCollection<PhotoItem> collection = new ObservableCollection<PhotoItem>();
                        foreach (var item in items) {
                            // Every item carries the pass's updateKey and the server uuid. Entries
                            // for which getPhotoItem returns null are dropped but still count
                            // toward isLastIndex.
                            PhotoItem photoItem = PhotoItem.getPhotoItem(item, mgrData[type].updateKey, fcInfo.uuid, fcInfo.modelID == 2);
                            if (photoItem != null) {
                                collection.Add(photoItem);
                            }
                        }
                        // Counts every entry the server returned, so only a page with fewer than
                        // QUERY_SIZE entries ends the pass.
                        mgrData[type].isLastIndex = (items.Count() < QUERY_SIZE);
                        MemoryMgrDB.update_photo_list(fcInfo.uuid, collection, false);
                    }
                    break;
                case CategoryType.VIDEOS: {
                        ObservableCollection<VideoItem> collection = new ObservableCollection<VideoItem>();
                        foreach (var item in items) {
                            VideoItem videoItem = VideoItem.getVideoItem(item, mgrData[type].updateKey, fcInfo.uuid, fcInfo.modelID == 2);
                            if (videoItem != null) {
                                collection.Add(videoItem);
                            }
                        }
                        mgrData[type].isLastIndex = (items.Count() < QUERY_SIZE);
                        MemoryMgrDB.update_video_list(fcInfo.uuid, collection);
                    }
                    break;
            }
        }

        /// <summary>
        /// Runs only after the last page, while updateKey still holds the pass's key;
        /// getDataFromServer clears the key right after.
        /// </summary>
        private void deleteOldCategoryDataInDB(FCInfo fcInfo, CategoryType type) {
            switch(type) {
                case CategoryType.PHOTOS: {
                    MemoryMgrDB.del_photo_list(fcInfo.uuid, mgrData[type].updateKey, false);
                }break;
                case CategoryType.VIDEOS: {
                    MemoryMgrDB.del_video_list(fcInfo.uuid, mgrData[type].updateKey);
                } break;
            }
        }

        public static string getTypeName(CategoryType type) {
            switch (type) {
                case CategoryType.PHOTOS: return "photos";
                case CategoryType.VIDEOS: return "videos";
            }
            // Any other category maps to an empty name.
            return "";
        }

        public static CategoryType getTypeName(string type) {
            switch (type) {
                case "photos": return CategoryType.PHOTOS;
                case "videos": return CategoryType.VIDEOS;
            }
            // Unknown names fall back to PHOTOS.
            return CategoryType.PHOTOS;
        }

        private void setManualEvent(ref ManualResetEvent manualEvent) {
            // Sets the event only while its handle is open and valid.
            if (manualEvent != null && !manualEvent.SafeWaitHandle.IsInvalid && !manualEvent.SafeWaitHandle.IsClosed) {
                manualEvent.Set();
            }
        }

        private int getCurrentTime() {
            DateTime dt = DateTime.Now;
            dt = dt.ToUniversalTime();
            // Gives whole seconds since the Unix epoch in UTC, with the fraction truncated by the
            // int cast.
            return (int)dt.Subtract(new DateTime(1970, 1, 1)).TotalSeconds;
        }
    }
}
