/*
 * Builds the photo and video collections that the memory views display. It also has two helpers
 * for walking the WPF visual tree and a blocking lookup of one file's metadata. getGUIPhotoList
 * and getGUIVideoList copy a source collection sorted by ExifSort, newest first. Then, following
 * the static MemoryObject flags, they pass it through the year, month, duplicate and timeline
 * transforms below. In the normal case each transform returns a new collection, though the
 * duplicate pass writes dupList and DuplicatedNum onto the items. Public static lock objects
 * serialize the list builds, and getFileMetaData blocks its caller until a ZendafenAPI callback
 * signals a ManualResetEvent.
 */
using SyvoTra.Model.baseModel;
using SyvoTra.Module.httpAPI;
using CommonClass;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Windows;
using System.Windows.Media;

namespace SyvoTra.Module.MemoryMgr
{
    /// <summary>
    /// All members are static, and the only state the class keeps is its four public lock objects.
    /// </summary>
    public class MemoryMgrUtil
    {
        /// <summary>
        /// Finds the entry named name in folder by requesting the folder's metadata once and
        /// scanning the reply. It returns the first FileItem whose Name equals name under
        /// case-sensitive string equality. It returns null when the reply fails, has no list or
        /// holds no match. The calling thread waits inside this method until the callback has run.
        /// </summary>
        public static FileItem getFileMetaData(FCInfo info, string folder, string name)
        {
            FileItem fitem = null;
            // fitem and queryEnd are captured by the callback and written there. The WaitOne below
            // makes those writes come before they are read on this thread.
            bool queryEnd = false;
            int offset = 0;
            while (queryEnd == false)
            {
                // A fresh unsignalled event is made for each round. The callback sets it and this
                // thread waits on it, which turns the asynchronous request into a synchronous
                // call.
                var exportEvent = new System.Threading.ManualResetEvent(false);
                // The callback gets the parsed JSON reply and ignores both header arguments.
                ZendafenAPI.zendafenLoadMetadata(info, folder, false, 0, 0, 0, true, false, (JObject jObj, HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders) =>
                {
                    // rtn, status and path are read with -1 and empty strings as fallback values.
                    // Only rtn 0 together with status "ok" leads to a scan of the list.
                    int rtn = jObj.GetValue("rtn", -1);
                    string status = jObj.GetValue("status", "");
                    // fpath is the path reported in the reply, and it is handed to every FileItem
                    // built from it.
                    string fpath = jObj.GetValue("path", "");
                    // The request is not paged (it lists the whole folder), so one reply ends the
                    // search, a failed one too; asking again would only repeat it.
                    queryEnd = true;
                    if (rtn == 0 && "ok" == status)
                    {
                        var list = jObj.GetValue("list");
                        if (list == null)
                        {
                            // These handle checks keep Set from being called on an event whose
                            // handle is no longer usable.
                            if (exportEvent != null && exportEvent.SafeWaitHandle.IsInvalid == false && exportEvent.SafeWaitHandle.IsClosed == false)
                            {
                                exportEvent.Set();
                            }
                            // Returning here skips the second Set below, so on this path the event
                            // is signalled only once.
                            return;
                        }
                        foreach (JObject json in list)
                        {
                            // A null result is passed over. The last argument is true only when
                            // info.modelID is 2.
                            FileItem fileitem = FileItem.FileItemByMetadataResponse(json, info.uuid, fpath, info.modelID == 2);

                            if (fileitem != null && fileitem.Name == name)
                            {
                                fitem = fileitem;
                                // break keeps the first match, so later entries with the same name
                                // are never looked at.
                                break;
                            }
                        }
                    }
                    // Reached after a failed reply and after a finished scan alike, so the waiting
                    // thread is released whatever the reply said.
                    if (exportEvent != null && exportEvent.SafeWaitHandle.IsInvalid == false && exportEvent.SafeWaitHandle.IsClosed == false)
                    {
                        exportEvent.Set();
                    }
                    return;
                });
                // WaitOne has no timeout, so the caller stays here until the callback calls Set.
                exportEvent.WaitOne();
                // The event is disposed only after the wait returns, by which point the callback
                // has already signalled it.
                exportEvent.Dispose();
                offset++;
            }
            return fitem;
        }


        /// <summary>
        /// Depth-first, pre-order search. Each child is tested, and then its whole subtree is
        /// searched before the next sibling is tried. The first T found this way is returned; obj
        /// itself is never tested. Returns null when no descendant is a T. Example: obj has child
        /// A, which is not a T but has a T child A1, and then child B, which is a T. The search
        /// returns A1, not B.
        /// </summary>
        public static T FindVisualChild<T>(DependencyObject obj) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                var child = VisualTreeHelper.GetChild(obj, i);
                if (child is T)
                {
                    return (T)child;
                }
                else
                {
                    // The recursive call returns null when the subtree holds no T, so the check
                    // below fails and the loop moves on to the next sibling.
                    child = (DependencyObject)FindVisualChild<T>(child);
                    if (child is T)
                    {
                        return (T)child;
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Walks up from hitres through its visual parents and returns the nearest one that is a T,
        /// hitres itself included. The walk stops with null at the visual root, or on reaching
        /// originalSource, which is compared by reference and is never tested itself. A hitres that
        /// is not a DependencyObject also gives null.
        /// </summary>
        public static T GetListViewItemFromEvent<T>(object sender, object hitres, object originalSource) where T : DependencyObject
        {
            DependencyObject depObj = hitres as DependencyObject;
            if (depObj != null)
            {
                for (DependencyObject current = depObj; current != null && (object)current != originalSource;     current = VisualTreeHelper.GetParent(current))
                {
                    var converted = current as T;
                    // T derives from DependencyObject and is therefore a reference type, so
                    // default(T) is null and this is a plain null test on the as cast.
                    if (converted != default(T))
                    {
                        return converted;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Serializes the photo duplicate pass. getGUIPhotoList takes this lock while already
        /// holding lckMemoryMgrTimeLineLck, so any code that needs both must take them in that same
        /// order.
        /// </summary>
        public static object lckMemoryMgrGUILck = new object();
        /// <summary>
        /// Collapses each run of adjacent items with equal Exif and Name into its first item, which
        /// is the only one emitted. The run's members are recorded in the head's dupList, and
        /// DuplicatedNum counts the others. Example: A and B share Exif and Name, and C differs.
        /// The result is [A, C], with A.dupList = [A, B], A.DuplicatedNum = 1 and C.DuplicatedNum =
        /// 0. Null or empty input gives null.
        /// </summary>
        public static ObservableCollection<PhotoItem> get_duplicated_list(ObservableCollection<PhotoItem> list)
        {
            lock (lckMemoryMgrGUILck)
            {
                if (list == null)
                {
                    return null;
                }
                if (list.Count <= 0)
                {
                    return null;
                }
                // A single item is returned as the same collection instance, and its dupList and
                // DuplicatedNum are left untouched.
                if (list.Count == 1)
                {
                    return list;
                }
                // last is the head of the current run. Its dupList is reset to hold only itself,
                // so DuplicatedNum starts at 0 and any grouping left from an earlier call is
                // discarded.
                PhotoItem last = list[0];
                if (last.dupList == null)
                {
                    last.dupList = new List<CategoryItem>();
                }
                last.dupList.Clear();
                last.dupList.Add(last);
                last.DuplicatedNum = last.dupList.Count - 1;
                ObservableCollection<PhotoItem> photos = new ObservableCollection<PhotoItem>();
                for (int i = 1; i < list.Count; i++)
                {
                    // Only neighbours are compared, so equal items that are not adjacent end up in
                    // separate groups. Input order therefore decides which items merge.
                    if (list[i].Exif == last.Exif && list[i].Name == last.Name)
                    {
                        if (last.dupList == null)
                        {
                            last.dupList = new List<CategoryItem>();
                        }
                        if (last.dupList.Count == 0)
                        {
                            last.dupList.Add(last);
                        }
                        last.dupList.Add(list[i]);
                        last.DuplicatedNum = last.dupList.Count - 1;
                        // The duplicate now points at the head's list object, so all members of a
                        // run share one dupList. The duplicate's own DuplicatedNum is not changed.
                        list[i].dupList = last.dupList;
                    }
                    else
                    {
                        // A new run starts here: the finished head is emitted, and list[i] becomes
                        // the head, reset the same way as the first one.
                        photos.Add(last);
                        last = list[i];
                        if (last.dupList == null)
                        {
                            last.dupList = new List<CategoryItem>();
                        }
                        last.dupList.Clear();
                        last.dupList.Add(last);
                        last.DuplicatedNum = last.dupList.Count - 1;
                    }
                }
                // The last run has no following item to close it, so its head is added here.
                photos.Add(last);
                return photos;
            }
        }




        /// <summary>
        /// Serializes getGUIPhotoList calls.
        /// </summary>
        public static object lckMemoryMgrTimeLineLck = new object();
        /// <summary>
        /// Copies sourcelist in ExifSort descending order and leaves sourcelist itself unchanged.
        /// isShowYear wins over isShowMonthDetail, and either one returns at once without duplicate
        /// or timeline handling. Otherwise duplicates are collapsed when isShowDuplicatedPhoto is
        /// false, and month headers are inserted when isShowTimeLine is true. An empty source with
        /// duplicates hidden gives null, because get_duplicated_list returns null and
        /// get_timeline_list passes it through.
        /// </summary>
        public static ObservableCollection<PhotoItem> getGUIPhotoList(ObservableCollection<PhotoItem> sourcelist)
        {
            lock (lckMemoryMgrTimeLineLck)
            {
                ObservableCollection<PhotoItem> photos = new ObservableCollection<PhotoItem>();
                if (sourcelist == null)
                {
                    return null;
                }
                // The year pass keeps the first item it meets in each month and the duplicate pass
                // merges only neighbours, so both depend on this newest-first order.
                photos = new ObservableCollection<PhotoItem>(sourcelist.OrderByDescending(f => f.ExifSort));
                if (MemoryObject.isShowYear)
                {
                    photos = get_sort_by_year_list(photos);
                    return photos;
                }
                else if (MemoryObject.isShowMonthDetail)
                {
                    photos = get_specific_month_list(photos);
                    return photos;
                }
                else
                {
                    if (!MemoryObject.isShowDuplicatedPhoto)
                    {
                        photos = get_duplicated_list(photos);
                    }
                    if (MemoryObject.isShowTimeLine)
                    {
                        photos = get_timeline_list(photos);
                    }
                }
                return photos;
            }
        }
        /// <summary>
        /// Re-sorts a snapshot by ExifSort, newest first. Before the first item of each month it
        /// inserts a header PhotoItem that carries only DateTitle, formatted as "MMMM yyyy" with
        /// the current culture's month name. Example: two items from one month followed by one from
        /// the month before give header, item, item, header, item.
        /// </summary>
        public static ObservableCollection<PhotoItem> get_timeline_list(ObservableCollection<PhotoItem> list)
        {
            if (list == null)
            {
                return null;
            }
            string previousDate = "";
            ObservableCollection<PhotoItem> tlist = new ObservableCollection<Model.baseModel.PhotoItem>();
            // Locks the collection instance itself, which only excludes other code that locks that
            // same instance.
            lock (list)
            {
                try
                {
                    // ToList copies the sorted items, so the loop reads a fixed snapshot.
                    foreach (var f in list.OrderByDescending(f => f.ExifSort).ToList())
                    {
                        // Items that already carry a DateTitle, such as headers from this method
                        // or from get_sort_by_year_list, are left out, so headers are rebuilt
                        // rather than doubled. The test is != against "", so a null DateTitle is
                        // also left out.
                        if (f.DateTitle != "")
                        {
                            continue;
                        }
                        try
                        {
                            string currentDate = TimeStamp.UnixTimeStampUTCMS_DataTime(f.ExifSort.ToString()).ToString("MMMM yyyy");
                            if (currentDate != previousDate)
                            {
                                PhotoItem pitem = new PhotoItem()
                                {
                                    DateTitle = currentDate
                                };
                                tlist.Add(pitem);
                                previousDate = currentDate;
                            }
                        }
                        catch
                        {
                        }
                        // This Add sits outside the inner try, so an item whose timestamp fails to
                        // convert still appears, under whichever header came before it.
                        tlist.Add(f);
                    }
                }
                catch
                {
                    // Any other failure returns the input unchanged, without headers.
                    return list;
                }
            }
            return tlist;
        }
        /// <summary>
        /// Expects input sorted newest first. Emits a year header and then one item per month: only
        /// the first item met in each year and month is kept, and the rest of that month is
        /// dropped. Example: months 5, 5 and 3 of one year, then month 12 of the year before, give
        /// header, first 5, 3, header, 12.
        /// </summary>
        public static ObservableCollection<PhotoItem> get_sort_by_year_list(ObservableCollection<PhotoItem> list)
        {
            if (list == null)
            {
                return null;
            }
            // Starting at DateTime.MaxValue means the first item opens a year header unless its
            // year equals that maximum's year.
            DateTime previousDate = DateTime.MaxValue;
            ObservableCollection<PhotoItem> tlist = new ObservableCollection<Model.baseModel.PhotoItem>();
            lock (list)
            {
                try
                {
                    foreach (var f in list)
                    {
                        try
                        {
                            DateTime currentDate = TimeStamp.UnixTimeStampUTCMS_DataTime(f.ExifSort.ToString());
                            bool isYearChanged = (previousDate.Year == currentDate.Year) ? false : true;
                            // A year change always implies a month change, so each year header is
                            // followed by the item that triggered it.
                            bool isMonthChanged = (previousDate.Year == currentDate.Year) && (previousDate.Month == currentDate.Month) ? false : true;
                            if (isYearChanged == true)
                            {
                                // Add year label
                                PhotoItem pitem = new PhotoItem()
                                {
                                    DateTitle = currentDate.Year.ToString()
                                };
                                tlist.Add(pitem);
                            }
                            if (isMonthChanged == true)
                            {
                                tlist.Add(f);
                                // previousDate moves only when an item is kept. Items whose
                                // timestamps fail to convert are dropped by the empty catch.
                                previousDate = currentDate;
                            }
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                    return list;
                }
            }
            return tlist;
        }
        /// <summary>
        /// Keeps, in input order, the items whose converted ExifSort falls in the year and month of
        /// MemoryObject.currentQueryMonth. Items whose timestamps fail to convert are left out.
        /// </summary>
        public static ObservableCollection<PhotoItem> get_specific_month_list(ObservableCollection<PhotoItem> list)
        {
            if (list == null)
            {
                return null;
            }
            ObservableCollection<PhotoItem> tlist = new ObservableCollection<Model.baseModel.PhotoItem>();
            lock (list)
            {
                try
                {
                    foreach (var f in list)
                    {
                        try
                        {
                            DateTime currentDate = TimeStamp.UnixTimeStampUTCMS_DataTime(f.ExifSort.ToString());
                            if (MemoryObject.currentQueryMonth.Year == currentDate.Year && MemoryObject.currentQueryMonth.Month == currentDate.Month)
                            {
                                tlist.Add(f);
                            }
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                    return list;
                }
            }
            return tlist;
        }

        /// <summary>
        /// Applies the same filter, but the month comes from targetDate, converted by the same
        /// helper as the item timestamps. If targetDate itself fails to convert, the outer catch
        /// returns the input list unchanged rather than an empty result.
        /// </summary>
        public static ObservableCollection<PhotoItem> get_specific_month_list(double targetDate, ObservableCollection<PhotoItem> list)
        {
            if (list == null)
            {
                return null;
            }
            ObservableCollection<PhotoItem> tlist = new ObservableCollection<Model.baseModel.PhotoItem>();
            lock (list)
            {
                try
                {
                    DateTime targetMonth = TimeStamp.UnixTimeStampUTCMS_DataTime(targetDate.ToString());
                    foreach (var f in list)
                    {
                        try
                        {
                            DateTime currentDate = TimeStamp.UnixTimeStampUTCMS_DataTime(f.ExifSort.ToString());
                            if (targetMonth.Year == currentDate.Year && targetMonth.Month == currentDate.Month)
                            {
                                tlist.Add(f);
                            }
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                    return list;
                }
            }
            return tlist;
        }
        /// <summary>
        /// Video form of the overload above. The item timestamp is read from Exif rather than
        /// ExifSort.
        /// </summary>
        public static ObservableCollection<VideoItem> get_specific_month_list(double targetDate, ObservableCollection<VideoItem> list)
        {
            if (list == null)
            {
                return null;
            }
            ObservableCollection<VideoItem> tlist = new ObservableCollection<Model.baseModel.VideoItem>();
            lock (list)
            {
                try
                {
                    DateTime targetMonth = TimeStamp.UnixTimeStampUTCMS_DataTime(targetDate.ToString());
                    foreach (var f in list)
                    {
                        try
                        {
                            DateTime currentDate = TimeStamp.UnixTimeStampUTCMS_DataTime(f.Exif.ToString());
                            if (targetMonth.Year == currentDate.Year && targetMonth.Month == currentDate.Month)
                            {
                                tlist.Add(f);
                            }
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                    return list;
                }
            }
            return tlist;
        }




        /// <summary>
        /// Serializes getGUIVideoList. As on the photo path, this lock is held while
        /// get_duplicated_list takes lckMemoryMgrVideoGUILck.
        /// </summary>
        public static object lckMemoryMgrVideoTimeLineLck = new object();
        /// <summary>
        /// Video counterpart of getGUIPhotoList, with the same flag precedence and the same null
        /// result for an empty source with duplicates hidden. The copy is sorted by ExifSort, while
        /// the year, month and timeline passes below convert Exif.
        /// </summary>
        public static ObservableCollection<VideoItem> getGUIVideoList(ObservableCollection<VideoItem> sourcelist)
        {
            lock (lckMemoryMgrVideoTimeLineLck)
            {
                ObservableCollection<VideoItem> photos = new ObservableCollection<VideoItem>();
                if (sourcelist == null)
                {
                    return null;
                }
                photos = new ObservableCollection<VideoItem>(sourcelist.OrderByDescending(f => f.ExifSort));
                if (MemoryObject.isShowYear)
                {
                    photos = get_sort_by_year_list(photos);
                    return photos;
                }
                else if (MemoryObject.isShowMonthDetail)
                {
                    photos = get_specific_month_list(photos);
                    return photos;
                }
                else
                {
                    if (!MemoryObject.isShowDuplicatedPhoto)
                    {
                        photos = get_duplicated_list(photos);
                    }
                    if (MemoryObject.isShowTimeLine)
                    {
                        photos = get_timeline_list(photos);
                    }
                }
                return photos;
            }
        }
        /// <summary>
        /// Video version of get_sort_by_year_list: one item per month under year headers, with
        /// months taken from Exif.
        /// </summary>
        public static ObservableCollection<VideoItem> get_sort_by_year_list(ObservableCollection<VideoItem> list)
        {
            if (list == null)
            {
                return null;
            }
            DateTime previousDate = DateTime.MaxValue;
            ObservableCollection<VideoItem> tlist = new ObservableCollection<Model.baseModel.VideoItem>();
            lock (list)
            {
                try
                {
                    foreach (var f in list)
                    {
                        try
                        {
                            DateTime currentDate = TimeStamp.UnixTimeStampUTCMS_DataTime(f.Exif.ToString());
                            bool isYearChanged = (previousDate.Year == currentDate.Year) ? false : true;
                            bool isMonthChanged = (previousDate.Year == currentDate.Year) && (previousDate.Month == currentDate.Month) ? false : true;
                            if (isYearChanged == true)
                            {
                                // Add year label
                                VideoItem pitem = new VideoItem()
                                {
                                    DateTitle = currentDate.Year.ToString()
                                };
                                tlist.Add(pitem);
                            }
                            if (isMonthChanged == true)
                            {
                                tlist.Add(f);
                                previousDate = currentDate;
                            }
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                    return list;
                }
            }
            return tlist;
        }
        /// <summary>
        /// Keeps the videos whose Exif falls in the year and month of
        /// MemoryObject.currentVideoQueryMonth, which is separate from the photo query month.
        /// </summary>
        public static ObservableCollection<VideoItem> get_specific_month_list(ObservableCollection<VideoItem> list)
        {
            if (list == null)
            {
                return null;
            }
            ObservableCollection<VideoItem> tlist = new ObservableCollection<Model.baseModel.VideoItem>();
            lock (list)
            {
                try
                {
                    foreach (var f in list)
                    {
                        try
                        {
                            DateTime currentDate = TimeStamp.UnixTimeStampUTCMS_DataTime(f.Exif.ToString());
                            if (MemoryObject.currentVideoQueryMonth.Year == currentDate.Year && MemoryObject.currentVideoQueryMonth.Month == currentDate.Month)
                            {
                                tlist.Add(f);
                            }
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                    return list;
                }
            }
            return tlist;
        }
        /// <summary>
        /// Serializes the video duplicate pass. Photo and video passes use different locks, so they
        /// do not wait on each other.
        /// </summary>
        public static object lckMemoryMgrVideoGUILck = new object();
        /// <summary>
        /// Collapses runs of adjacent videos with equal Exif and Name into their first member, in
        /// the same way as the photo version. One item is returned as the same collection, and null
        /// or empty input gives null.
        /// </summary>
        public static ObservableCollection<VideoItem> get_duplicated_list(ObservableCollection<VideoItem> list)
        {
            lock (lckMemoryMgrVideoGUILck)
            {
                if (list == null)
                {
                    return null;
                }
                if (list.Count <= 0)
                {
                    return null;
                }
                if (list.Count == 1)
                {
                    return list;
                }
                VideoItem last = list[0];
                if (last.dupList == null)
                {
                    last.dupList = new List<CategoryItem>();
                }
                last.dupList.Clear();
                last.dupList.Add(last);
                last.DuplicatedNum = last.dupList.Count - 1;
                ObservableCollection<VideoItem> photos = new ObservableCollection<VideoItem>();
                for (int i = 1; i < list.Count; i++)
                {
                    if (list[i].Exif == last.Exif && list[i].Name == last.Name)
                    {
                        if (last.dupList == null)
                        {
                            last.dupList = new List<CategoryItem>();
                        }
                        if (last.dupList.Count == 0)
                        {
                            last.dupList.Add(last);
                        }
                        last.dupList.Add(list[i]);
                        last.DuplicatedNum = last.dupList.Count - 1;
                        list[i].dupList = last.dupList;
                    }
                    else
                    {
                        photos.Add(last);
                        last = list[i];
                        if (last.dupList == null)
                        {
                            last.dupList = new List<CategoryItem>();
                        }
                        last.dupList.Clear();
                        last.dupList.Add(last);
                        last.DuplicatedNum = last.dupList.Count - 1;
                    }
                }
                photos.Add(last);
                return photos;
            }
        }

        /// <summary>
        /// Video version of get_timeline_list. Here the snapshot is re-sorted by Exif rather than
        /// ExifSort, and each header is a new VideoItem carrying only DateTitle.
        /// </summary>
        public static ObservableCollection<VideoItem> get_timeline_list(ObservableCollection<VideoItem> list)
        {
            if (list == null)
            {
                return null;
            }
            string previousDate = "";
            ObservableCollection<VideoItem> tlist = new ObservableCollection<Model.baseModel.VideoItem>();
            lock (list)
            {
                try
                {
                    foreach (var f in list.OrderByDescending(f => f.Exif).ToList())
                    {
                        if (f.DateTitle != "")
                        {
                            continue;
                        }
                        try
                        {
                            string currentDate = TimeStamp.UnixTimeStampUTCMS_DataTime(f.Exif.ToString()).ToString("MMMM yyyy");
                            if (currentDate != previousDate)
                            {
                                VideoItem pitem = new VideoItem()
                                {
                                    DateTitle = currentDate
                                };
                                tlist.Add(pitem);
                                previousDate = currentDate;
                            }
                        }
                        catch
                        {
                        }
                        tlist.Add(f);
                    }
                }
                catch
                {
                    return list;
                }
            }
            return tlist;
        }
    }
}
