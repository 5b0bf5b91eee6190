using SyvoTra.Helpers;
using SyvoTra.Model;
using SyvoTra.Properties;

using CommonClass;

namespace SyvoTra.ViewModel.functionPage
{
    /// <summary>
    /// One row of the public-link list on the my-share page: a link to a folder, a file or an
    /// album. Times are in milliseconds; an expireTime of 0 never expires.
    /// </summary>
    public class publicShareGUIItem
    {
        public publicSharedData Data { get; set; }

        public publicShareGUIItem(publicSharedData data)
        {
            Data = data;
        }

        /// <summary>
        /// The last part of the shared path; an album link names its album id.
        /// </summary>
        public string Name
        {
            get { return Data.objPath.Substring(Data.objPath.LastIndexOf('/') + 1); }
        }

        public bool isDir
        {
            get { return Data.isDir; }
        }

        public long modTime
        {
            get { return Data.date; }
        }

        public long size
        {
            get { return Data.size; }
        }

        public long expireTime
        {
            get { return Data.expireDate; }
        }

        public string url
        {
            get { return Data.url; }
        }

        public string modTimeStr
        {
            get { return DateUtil.getDispDateTime(TimeStamp.UnixTimeStampUTCMS_DataTime(modTime.ToString()), true); }
        }

        /// <summary>
        /// Folders and albums show no size.
        /// </summary>
        public string sizeStr
        {
            get { return (isDir || Data.dataType == publicSharedData.DataType.ALBUM) ? "" : Utilities.convertByteUnit(size); }
        }

        public string expireTimeStr
        {
            get
            {
                if (expireTime == 0)
                    return Resources.home_unlimited;
                return DateUtil.getDispDateTime(TimeStamp.UnixTimeStampUTCMS_DataTime(expireTime.ToString()), true);
            }
        }

        /// <summary>
        /// A link with a password is only opened with it; the others by anyone with the link.
        /// </summary>
        public string permissionStr
        {
            get { return string.IsNullOrEmpty(Data.pwd) ? Resources.com_view : Resources.com_view + " (password)"; }
        }
    }
}
