/*
 * Holds shared settings for the HTTP API client (host address, timeouts, concurrency limits,
 * upload chunk size, job names, USB schedule actions and periods, RAID type names) and a set of
 * camera endpoint calls. Each camera method builds an https URL from the device's hostname and
 * port in FCInfo and creates a ZendafenAPIRequest carrying the stored token and the optional
 * callback. POST calls fill a JSON body, set accessUrl, then call post. The one GET call sends no
 * body. Every method returns the request object so callers can keep or track it.
 */
using CommonClass;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace SyvoTra.Module.httpAPI
{
    public partial class ZendafenAPI
    {
        public static readonly string LOCAL_HOSTNAME = "127.0.0.1";

        /// <summary>
        /// These limits are static but not readonly, so any code can change them at runtime, and
        /// later requests see the new values.
        /// </summary>
        public static double TIMEOUT_INTERVAL = 60;
        public static double TRANSMISSION_TIMEOUT_INTERVAL = 60;
        public static double AUTH_TIMEOUT_INTERVAL = 60;
        public static int MAX_CONCURRENT_FEED = 5;
        public static int MAX_CONCURRENT_DOWNLOAD = 5;
        public static int MAX_CONCURRENT_UPLOAD = 5;
        /// <summary>
        /// 4096 * 1000 gives 4,096,000, which is a little less than 4 MiB (4,194,304).
        /// </summary>
        public static int CHUNK_SIZE = 4096 * 1000;

        public static readonly string JOB_USB_BACKUP = "USB backup";
        public static readonly string JOB_USB_RESTORE = "USB restore";
        public static readonly string JOB_USB_INGEST = "USB ingest";
        public static readonly string JOB_USB_DOWNLOAD = "USB download";
        
        public static readonly string USB_SCHEDULE_ACT_BACKUP = "usb_backup";
        public static readonly string USB_SCHEDULE_ACT_RESTORE = "usb_restore";
        public static readonly string USB_SCHEDULE_ACT_DOWNLOAD = "usb_download";
        public static readonly string USB_SCHEDULE_ACT_UPLOAD = "usb_upload";

        public static readonly string USB_SCHEDULE_PERIOD_DAY = "day";
        public static readonly string USB_SCHEDULE_PERIOD_WEEK = "week";
        public static readonly string USB_SCHEDULE_PERIOD_MONTH = "month";
        public static readonly string USB_SCHEDULE_PERIOD_RESET = "reset";

        /// <summary>
        /// The JBOD constant holds the string "LVM2", not "JBOD", so code comparing against it must
        /// use this value.
        /// </summary>
        public static readonly string RAID_TYPE_JBOD = "LVM2";
        public static readonly string RAID_TYPE_LEVEL_0 = "RAID0";
        public static readonly string RAID_TYPE_LEVEL_1 = "RAID1";

        #region Cam API
        /// <summary>
        /// Sends the camera ID, the share credentials, the expiry string and the list of item IDs
        /// as one JSON object. expirationDate is passed through unchanged, so the caller must
        /// supply the format the server expects.
        /// </summary>
        public static httpBaseRequest shareCamItems(FCInfo info, string camID, string userName, string password, string expirationDate, List<string> idList, httpBaseRequest.requestHandler callback = null)
        {
            // https://192.168.1.113:40008/cam/saveshare?token=*&UID=cam_iphone_S024x000x
            string url = string.Format("https://{0}:{1}/cam/saveshare", info.hostname, info.zendafenPort);
            ZendafenAPIRequest request = new ZendafenAPIRequest(info.zendafenToken, callback);
            // Because the JObject is dynamic, each property assignment below creates a JSON key
            // with exactly that name and casing.
            dynamic postObject = new JObject();
            postObject.UID = camID; //"cam_iphone_S024x000x";
            postObject.User = userName; // "user01";
            postObject.Password = password; // "123456";
            postObject.Exp = expirationDate; // "2017-05-15T09:19:55Z";
            
            JArray fileArray = new JArray();
            // Each ID is copied into a JArray in list order. An empty list sends an empty LinkID
            // array, and a null list throws before any request is made.
            foreach (string f in idList)
            {
                fileArray.Add(f);
            }

            postObject.LinkID = fileArray;
           

            request.accessUrl = url;
            request.post(postObject);

            return request;
        }

        /// <summary>
        /// Asks for quick-view records of one camera, starting from the given index.
        /// </summary>
        public static httpBaseRequest getQuickViewDetailList(FCInfo info, string camID, string targetItemIndex, httpBaseRequest.requestHandler callback = null)
        {
            // https://192.168.1.113:40008/cam/quickviewrecords?token=*
            string url = string.Format("https://{0}:{1}/cam/quickviewrecords", info.hostname, info.zendafenPort);
            ZendafenAPIRequest request = new ZendafenAPIRequest(info.zendafenToken, callback);
            dynamic postObject = new JObject();
            postObject.UID = camID; //"cam_iphone_S024x000x";
            // The index is sent as a JSON string, for example "0", not as a number.
            postObject.QVIndex = targetItemIndex; //"0";
            

            request.accessUrl = url;
            request.post(postObject);

            return request;
        }

        /// <summary>
        /// Sets new login credentials for an IP camera. The keys are Account and lowercase
        /// "password", unlike the "Password" key in shareCamItems.
        /// </summary>
        public static httpBaseRequest changeIPCamAuth(FCInfo info, string camID, string username, string password, httpBaseRequest.requestHandler callback = null)
        {          
            // https://192.168.1.113:40008/cam/change?token=*
            string url = string.Format("https://{0}:{1}/cam/change", info.hostname, info.zendafenPort);
            ZendafenAPIRequest request = new ZendafenAPIRequest(info.zendafenToken, callback);
            dynamic postObject = new JObject();
            postObject.UID = camID; //"cam_iphone_S024x000x";
            postObject.Account = username; // "user01";
            postObject.password = password; // "123456";

            request.accessUrl = url;
            request.post(postObject);

            return request;
        }

        /// <summary>
        /// Fetches the list of supported cameras with a GET request, so only the token and the URL
        /// are sent.
        /// </summary>
        public static httpBaseRequest getSupportedCamList(FCInfo info, httpBaseRequest.requestHandler callback = null)
        {
            string url = string.Format("https://{0}:{1}/cam/supportlist", info.hostname, info.zendafenPort);
            ZendafenAPIRequest request = new ZendafenAPIRequest(info.zendafenToken, callback);

            request.accessUrl = url;

            request.get();

            return request;
        }

        /// <summary>
        /// Registers a camera by brand, model, address and credentials instead of by discovery. It
        /// uses the same Account and lowercase "password" keys as changeIPCamAuth.
        /// </summary>
        public static httpBaseRequest manualAddIPCam(FCInfo info, string brand, string model, string ip, string port, string username, string password, httpBaseRequest.requestHandler callback = null)
        {
            // https://localhost:40008/cam/manualaddition
            string url = string.Format("https://{0}:{1}/cam/manualaddition", info.hostname, info.zendafenPort);
            ZendafenAPIRequest request = new ZendafenAPIRequest(info.zendafenToken, callback);
            dynamic postObject = new JObject();
            postObject.Brand = brand; //"ACTi";
            postObject.Model = model; //"E-213";
            postObject.IP = ip; //"192.168.1.200";
            // The port goes out as a string, for example "80", exactly as the caller passes it.
            postObject.Port = port; //"80";
            postObject.Account = username; //"U101";
            postObject.password = password; //"Aa123456";

            request.accessUrl = url;
            request.post(postObject);

            return request;
        }
        #endregion
    }
}
