/*
 * Builds and starts HTTPS requests against the device named in an FCInfo: folder and category
 * listings, favourites, recent files, used size, USB backup, restore, ingest, download, upload and
 * schedule calls, delta cursors, thumbnails, streaming links, task status and rename. Most methods
 * follow one path: collect key/value pairs into a form body, format a URL from info.hostname and
 * info.zendafenPort, create a ZendafenAPIRequest with info.zendafenToken and the caller's
 * callback, set accessUrl, start it with get, post, postAndSave or putForUpload, and return the
 * request. Device paths are passed through ZendafenMisc.getZendafenPath, and some URLs through
 * getZendafenURL. modelID and isFileBaseOP choose other endpoints or hand the call to SMB-style
 * methods. rename adds a blocking poll of getTaskStatus inside its response callback.
 */
using SyvoTra.Helpers;
using SyvoTra.Module.ConnectionMgr;
using CommonClass;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;

namespace SyvoTra.Module.httpAPI
{
    public partial class ZendafenAPI
    {
        /// <summary>
        /// Posts a listing request for one folder. The path is mapped by getZendafenPath for the
        /// body and also given to getZendafenURL when the URL is built. The request is started
        /// before it is returned, so results arrive only through the callback.
        /// </summary>
        public static httpBaseRequest zendafenLoadMetadata(FCInfo info, string path, bool isPaging, int fromIndex, int toIndex, int folderOnly, bool isMongoDB, bool queryUSB, httpBaseRequest.requestHandler callback = null)
        {
            List<KeyValuePair<string, string>> list = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("folder_only", folderOnly.ToString()),
                new KeyValuePair<string, string>("path", ZendafenMisc.getZendafenPath(info, path, true))
            };
            // The MongoDB switch goes as "1" or "0", while folderOnly is sent as its decimal text
            // without being normalised.
            list.Add(new KeyValuePair<string, string>("mongodb", isMongoDB ? "1" : "0"));
            
            // Without paging, both bounds are sent as -1, whatever the caller passed.
            if (!isPaging)
            {
                fromIndex = -1;
                toIndex = -1;
            }
            else
            {
                // Paging bounds are clamped so that they start at 1 and form a non-empty range:
                // from 0, to 5 becomes 1..5; from 10, to 3 becomes 10..10; from -2, to -7 becomes
                // 1..1.
                if (fromIndex < 1) fromIndex = 1;
                if (toIndex < 1) toIndex = 1;
                // Raising the upper bound, rather than lowering the lower one, keeps the caller's
                // start position.
                if (fromIndex > toIndex) toIndex = fromIndex;
            }

            list.Add(new KeyValuePair<string, string>("from", fromIndex.ToString()));
            list.Add(new KeyValuePair<string, string>("to", toIndex.ToString()));

            // FormUrlEncodedContent encodes the pairs as application/x-www-form-urlencoded, in
            // list order.
            FormUrlEncodedContent content = new FormUrlEncodedContent(list);
            string url = string.Format("https://{0}:{1}/fcuser/v1/MetaData", info.hostname, info.zendafenPort);
            // accessUrl is set in the initializer so that it is in place before post starts the
            // request.
            ZendafenAPIRequest private_request = new ZendafenAPIRequest(info.zendafenToken, callback)
            {
                accessUrl = ZendafenMisc.getZendafenURL(info, url, path)
            };
            private_request.post(content);

            return private_request;
        }

        /// <summary>
        /// For modelID 2 the call is handed to listfavoriteSMBFiles with false, and the paging
        /// arguments are ignored. Otherwise the favourites list is posted, with an empty path given
        /// to getZendafenURL.
        /// </summary>
        public static httpBaseRequest zendafenLoadFavorite(FCInfo info, bool isPaging, int fromIndex, int toIndex, httpBaseRequest.requestHandler callback = null)
        {
            if(info.modelID == 2)
                return ZendafenAPI.listfavoriteSMBFiles(info, false, callback);

            List<KeyValuePair<string, string>> list = new List<KeyValuePair<string, string>>();
            // Paging bounds are sent as given, without the clamping that zendafenLoadMetadata
            // applies, so the caller must supply a valid range. Without paging, both bounds are
            // again -1.
            if (isPaging)
            {
                list.Add(new KeyValuePair<string, string>("from", fromIndex.ToString()));
                list.Add(new KeyValuePair<string, string>("to", toIndex.ToString()));
            }
            else
            {
                list.Add(new KeyValuePair<string, string>("from", "-1"));
                list.Add(new KeyValuePair<string, string>("to", "-1"));
            }

            FormUrlEncodedContent content = new FormUrlEncodedContent(list);
            string url = string.Format("https://{0}:{1}/fcuser/v1/Favorite", info.hostname, info.zendafenPort);
            ZendafenAPIRequest private_request = new ZendafenAPIRequest(info.zendafenToken, callback)
            {
                accessUrl = ZendafenMisc.getZendafenURL(info, url, "")
            };
            private_request.post(content);

            return private_request;
        }

        /// <summary>
        /// Posts a category listing. type, from and to are sent unchanged, with no range checks.
        /// </summary>
        public static httpBaseRequest getCategoryMetadata(FCInfo info, string type, int from, int to, httpBaseRequest.requestHandler callback = null)
        {
            FormUrlEncodedContent content = new FormUrlEncodedContent(new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("type", type),
                new KeyValuePair<string, string>("from", from.ToString()),
                new KeyValuePair<string, string>("to", to.ToString())
            });
            string url = string.Format("https://{0}:{1}/fcuser/v1/ListCategory", info.hostname, info.zendafenPort);
            ZendafenAPIRequest private_request = new ZendafenAPIRequest(info.zendafenToken, callback)
            {
                accessUrl = ZendafenMisc.getZendafenURL(info, url, "")
            };
            private_request.post(content);

            return private_request;
        }

        /// <summary>
        /// Chooses the endpoint family by modelID: 2 uses the fbuser path and 1 the fcuser path.
        /// For any other modelID, url stays the empty string, and that empty string is what
        /// accessUrl receives.
        /// </summary>
        public static httpBaseRequest getUserUsedSize(FCInfo info, httpBaseRequest.requestHandler callback = null)
        {
            string url = "";
            if (2 == info.modelID)
            {
                url = string.Format("https://{0}:{1}/fbuser/v1/ListUserUsedSize", info.hostname, info.zendafenPort);
            }
            else if (1 == info.modelID)
            {
                url = string.Format("https://{0}:{1}/fcuser/v1/ListUserUsedSize", info.hostname, info.zendafenPort);
            }

            // Unlike the listing calls, the URL is used directly without getZendafenURL, and the
            // request is a GET with no body.
            ZendafenAPIRequest private_request = new ZendafenAPIRequest(info.zendafenToken, callback)
            {
                accessUrl = url
            };

            private_request.get();

            return private_request;
        }

        /// <summary>
        /// Posts to the fbuser Recent endpoint regardless of modelID, with the URL passed through
        /// getZendafenURL with an empty path.
        /// </summary>
        public static httpBaseRequest zendafenRecentFiles(FCInfo info, int count, long cursorTime, httpBaseRequest.requestHandler callback = null)
        {
            List<KeyValuePair<string, string>> pair_list = new List<KeyValuePair<string, string>>();
            // A non-positive value means the field is not set and it is left out. count 0 and
            // cursorTime 0 give an empty form body; count 20 and cursorTime 0 send only count=20.
            if (count > 0)
            {
                pair_list.Add(new KeyValuePair<string, string>("count", count.ToString()));
            }
            if (cursorTime > 0)
            {
                pair_list.Add(new KeyValuePair<string, string>("cursor_time", cursorTime.ToString()));
            }

            FormUrlEncodedContent content = new FormUrlEncodedContent(pair_list);
            string url = string.Format("https://{0}:{1}/fbuser/v1/Recent", info.hostname, info.zendafenPort);
            ZendafenAPIRequest private_request = new ZendafenAPIRequest(info.zendafenToken, callback)
            {
                accessUrl = ZendafenMisc.getZendafenURL(info, url, "")
            };
            private_request.post(content);

            return private_request;
        }

        /// <summary>
        /// A plain GET with no parameters to the USB CheckUSB endpoint. Like every USB call here,
        /// its URL bypasses getZendafenURL.
        /// </summary>
        public static httpBaseRequest checkUSBStatus(FCInfo info, httpBaseRequest.requestHandler callback = null)
        {
            string url = string.Format("https://{0}:{1}/usb/v1/CheckUSB", info.hostname, info.zendafenPort);
            ZendafenAPIRequest private_request = new ZendafenAPIRequest(info.zendafenToken, callback)
            {
                accessUrl = url
            };
            private_request.get();

            return private_request;
        }

        /// <summary>
        /// GET with no parameters, so the server receives only the token that the request object
        /// carries.
        /// </summary>
        public static httpBaseRequest getUSBBackupList(FCInfo info, httpBaseRequest.requestHandler callback = null)
        {            
            string url = string.Format("https://{0}:{1}/usb/v1/GetBackupList", info.hostname, info.zendafenPort);
            ZendafenAPIRequest private_request = new ZendafenAPIRequest(info.zendafenToken, callback)
            {
                accessUrl = url
            };
            private_request.get();

            return private_request;
        }

        /// <summary>
        /// Starts the backup endpoint with a GET and no body, so nothing about what to back up is
        /// chosen on this side.
        /// </summary>
        public static httpBaseRequest runUSBBackup(FCInfo info, httpBaseRequest.requestHandler callback = null)
        {
            string url = string.Format("https://{0}:{1}/usb/v1/RunBackup", info.hostname, info.zendafenPort);
            ZendafenAPIRequest private_request = new ZendafenAPIRequest(info.zendafenToken, callback)
            {
                accessUrl = url
            };
            private_request.get();

            return private_request;
        }

        /// <summary>
        /// The folder is sent as given, without getZendafenPath mapping, unlike the device paths in
        /// the listing calls.
        /// </summary>
        public static httpBaseRequest runUSBRestore(FCInfo info, string folder, httpBaseRequest.requestHandler callback = null)
        {
            FormUrlEncodedContent content = new FormUrlEncodedContent(new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("folder", folder)
            });
            string url = string.Format("https://{0}:{1}/usb/v1/RunRestore", info.hostname, info.zendafenPort);
            ZendafenAPIRequest private_request = new ZendafenAPIRequest(info.zendafenToken, callback)
            {
                accessUrl = url
            };
            private_request.post(content);

            return private_request;
        }

        /// <summary>
        /// timestamp is passed through as text, and this method does not check its format.
        /// </summary>
        public static httpBaseRequest runUSBIngest(FCInfo info, string timestamp, httpBaseRequest.requestHandler callback = null)
        {
            FormUrlEncodedContent content = new FormUrlEncodedContent(new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("timestamp", timestamp)
            });
            string url = string.Format("https://{0}:{1}/usb/v1/RunIngest", info.hostname, info.zendafenPort);
            ZendafenAPIRequest private_request = new ZendafenAPIRequest(info.zendafenToken, callback)
            {
                accessUrl = url
            };
            private_request.post(content);

            return private_request;
        }

        public static httpBaseRequest runUSBDownload(FCInfo info, string sourcePath, string destPath, httpBaseRequest.requestHandler callback = null)
        { 
            // Strips the team prefix before mapping the path, so that getZendafenPath receives the
            // path without it.
            sourcePath = sourcePath.Replace("/team/zendafen_team", ""); 

            // The mapped source goes in select and the unmapped destPath in folder. The body is a
            // MyFormUrlEncodedContent rather than a FormUrlEncodedContent.
            MyFormUrlEncodedContent content = new MyFormUrlEncodedContent(new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("select", ZendafenMisc.getZendafenPath(info, sourcePath, true)),
                new KeyValuePair<string, string>("folder", destPath)
            });
            string url = string.Format("https://{0}:{1}/usb/v1/RunDownload", info.hostname, info.zendafenPort);
            ZendafenAPIRequest private_request = new ZendafenAPIRequest(info.zendafenToken, callback)
            {
                accessUrl = url
            };
            private_request.post(content);

            return private_request;
        }

        /// <summary>
        /// Each call creates and starts a new request object; nothing is kept between calls.
        /// </summary>
        public static httpBaseRequest getUSBProgress(FCInfo info, httpBaseRequest.requestHandler callback = null)
        {
            string url = string.Format("https://{0}:{1}/usb/v1/GetProgress", info.hostname, info.zendafenPort);
            ZendafenAPIRequest private_request = new ZendafenAPIRequest(info.zendafenToken, callback)
            {
                accessUrl = url
            };
            private_request.get();

            return private_request;
        }

        /// <summary>
        /// All five fields are always sent. periodVal is unsigned, so a negative period cannot be
        /// passed. timeZoneInHour becomes text through double.ToString(), which uses the current
        /// culture, so 5.5 is sent as "5.5" or "5,5" depending on that culture.
        /// </summary>
        public static httpBaseRequest setUSBSchedule(FCInfo info, string actionType, string periodType, uint periodVal, string runtime, double timeZoneInHour, httpBaseRequest.requestHandler callback = null)
        {
            FormUrlEncodedContent content = new FormUrlEncodedContent(new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("action_type", actionType),
                new KeyValuePair<string, string>("period_type", periodType),
                new KeyValuePair<string, string>("period_value", periodVal.ToString()),
                new KeyValuePair<string, string>("run_time", runtime),
                new KeyValuePair<string, string>("tz", timeZoneInHour.ToString())
            });
            string url = string.Format("https://{0}:{1}/usb/v1/SetSchedule", info.hostname, info.zendafenPort);
            ZendafenAPIRequest private_request = new ZendafenAPIRequest(info.zendafenToken, callback)
            {
                accessUrl = url
            };
            private_request.post(content);

            return private_request;
        }

		/// <summary>
		/// Reads the schedule for one action type with a POST, so that action_type travels in the
		/// form body.
		/// </summary>
		public static httpBaseRequest getUSBSchedule(FCInfo info, string actionType, httpBaseRequest.requestHandler callback = null)
        {
            FormUrlEncodedContent content = new FormUrlEncodedContent(new List<KeyValuePair<string, string>>
            { 
                new KeyValuePair<string, string>("action_type", actionType)
            });
            string url = string.Format("https://{0}:{1}/usb/v1/GetSchedule", info.hostname, info.zendafenPort);
            ZendafenAPIRequest private_request = new ZendafenAPIRequest(info.zendafenToken, callback)
            {
                accessUrl = url
            };
            private_request.post(content);

            return private_request;
        }

        /// <summary>
        /// Null or empty arguments are left out of the body rather than sent empty. Filelist goes
        /// unmapped into select, while dFolder is mapped with getZendafenPath with false as its
        /// last argument, where the other calls here pass true.
        /// </summary>
        public static httpBaseRequest runUSBUpload(FCInfo info, string Filelist, string dFolder, httpBaseRequest.requestHandler callback = null)
        { 
            List<KeyValuePair<string, string>> uParams = new List<KeyValuePair<string, string>>();
            if ((Filelist != null) && (Filelist.Length > 0))
            {
                uParams.Add(new KeyValuePair<string, string>("select", Filelist));
            }
            if ((dFolder != null) && (dFolder.Length > 0))
            {  
                uParams.Add(new KeyValuePair<string, string>("folder", ZendafenMisc.getZendafenPath(info, dFolder, false) ));
            } 
            // With both arguments null or empty, an empty body is posted to RunIngest2.
            MyFormUrlEncodedContent content = new MyFormUrlEncodedContent(uParams);
            string url = string.Format("https://{0}:{1}/usb/v1/RunIngest2", info.hostname, info.zendafenPort);
            ZendafenAPIRequest private_request = new ZendafenAPIRequest(info.zendafenToken, callback)
            {
                accessUrl = url
            };
            private_request.post(content);

            return private_request;
        }
        
        /// <summary>
        /// The empty collection initializer yields a form body with no fields, so the POST carries
        /// only the request's own token.
        /// </summary>
        public static httpBaseRequest getLastCursor(FCInfo info, httpBaseRequest.requestHandler callback = null)
        {
            FormUrlEncodedContent content = new FormUrlEncodedContent(new List<KeyValuePair<string, string>>
            {
            });
            string url = string.Format("https://{0}:{1}/fbfileop/v1/GetLastDeltaCursor", info.hostname, info.zendafenPort);
            ZendafenAPIRequest private_request = new ZendafenAPIRequest(info.zendafenToken, callback)
            {
                accessUrl = url
            };
            private_request.post(content);

            return private_request;
        }

        /// <summary>
        /// The cursor string is sent unchanged, and a null or empty cursor is not filtered out
        /// here.
        /// </summary>
        public static httpBaseRequest getDelta(FCInfo info, string cursor, httpBaseRequest.requestHandler callback = null)
        {
            FormUrlEncodedContent content = new FormUrlEncodedContent(new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("cursor", cursor) 
            });
            string url = string.Format("https://{0}:{1}/fbfileop/v1/Delta", info.hostname, info.zendafenPort);
            ZendafenAPIRequest private_request = new ZendafenAPIRequest(info.zendafenToken, callback)
            {
                accessUrl = url
            };
            private_request.post(content);

            return private_request;
        }

        /// <summary>
        /// The album id string and destPath are both sent unmapped, unlike runUSBDownload, which
        /// maps its source path.
        /// </summary>
        public static httpBaseRequest runUSBDownloadAlbum(FCInfo info, string aidString, string destPath, httpBaseRequest.requestHandler callback = null)
        {
            MyFormUrlEncodedContent content = new MyFormUrlEncodedContent(new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("album_id", aidString),
                new KeyValuePair<string, string>("folder", destPath)
            });
            string url = string.Format("https://{0}:{1}/usb/v1/RunDownloadAlbum", info.hostname, info.zendafenPort);
            ZendafenAPIRequest private_request = new ZendafenAPIRequest(info.zendafenToken, callback)
            {
                accessUrl = url
            };
            private_request.post(content);

            return private_request;
        }

        /// <summary>
        /// A null or empty destFolder leaves out the folder field, so an empty body is posted.
        /// </summary>
        public static httpBaseRequest getUSBFolderList(FCInfo info, string destFolder, httpBaseRequest.requestHandler callback = null)
        {
            List<KeyValuePair<string, string>> pair_list = new List<KeyValuePair<string, string>>();
            if ((destFolder != null) && (destFolder.Length > 0))
            {
                pair_list.Add(new KeyValuePair<string, string>("folder", destFolder));
            } 
            FormUrlEncodedContent content = new FormUrlEncodedContent(pair_list);
            string url = string.Format("https://{0}:{1}/usb/v1/GetUSBList", info.hostname, info.zendafenPort);
            ZendafenAPIRequest private_request = new ZendafenAPIRequest(info.zendafenToken, callback)
            {
                accessUrl = url
            };
            private_request.post(content);

            return private_request;
        }

        /// <summary>
        /// The three thumbnail calls share one shape and differ only by endpoint: the mapped path
        /// is posted, and postAndSave is given destPath as the place for the response.
        /// </summary>
        public static httpBaseRequest getHiResThumbnail(string path, string destPath, FCInfo info, httpBaseRequest.requestHandler callback = null)
        {
            FormUrlEncodedContent content = new FormUrlEncodedContent(new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("path", ZendafenMisc.getZendafenPath(info, path, true))
            });
            string url = string.Format("https://{0}:{1}/fcuser/v1/GetHiResThumbnail", info.hostname, info.zendafenPort);
            ZendafenAPIRequest private_request = new ZendafenAPIRequest(info.zendafenToken, callback)
            {
                accessUrl = ZendafenMisc.getZendafenURL(info, url, "")
            };
            private_request.postAndSave(content, destPath);

            return private_request;
        }

        public static httpBaseRequest getQuickViewThumbnail(string path, string destPath, FCInfo info, httpBaseRequest.requestHandler callback = null)
        {
            FormUrlEncodedContent content = new FormUrlEncodedContent(new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("path", ZendafenMisc.getZendafenPath(info, path, true))
            });

            string url = string.Format("https://{0}:{1}/fcuser/v1/GetQuickViewThumbnail", info.hostname, info.zendafenPort);
            ZendafenAPIRequest private_request = new ZendafenAPIRequest(info.zendafenToken, callback)
            {
                accessUrl = ZendafenMisc.getZendafenURL(info, url, "")
            };
            private_request.postAndSave(content, destPath);

            return private_request;
        }

        public static httpBaseRequest getThumbnail(string path, string destPath, FCInfo info, httpBaseRequest.requestHandler callback = null)
        {
            FormUrlEncodedContent content = new FormUrlEncodedContent(new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("path", ZendafenMisc.getZendafenPath(info, path, true))
            });

            string url = string.Format("https://{0}:{1}/fcuser/v1/GetThumbnail", info.hostname, info.zendafenPort);
            ZendafenAPIRequest private_request = new ZendafenAPIRequest(info.zendafenToken, callback)
            {
                accessUrl = ZendafenMisc.getZendafenURL(info, url, "")
            };
            private_request.postAndSave(content, destPath);

            return private_request;
        }

        /// <summary>
        /// Returns null when the local source file does not exist, before any request is created.
        /// In that case the callback is never invoked, so callers must check for null.
        /// </summary>
        public static httpBaseRequest uploadThumbnail(FCInfo info, string sourcePath, string serverPath, httpBaseRequest.requestHandler callback = null)
        {
            if (!System.IO.File.Exists(sourcePath))
                return null;

            Dictionary<string, string> headers = new Dictionary<string, string>();
            // The server path is mapped and then escaped with Uri.EscapeDataString so that
            // characters outside the allowed header set survive; for example, a space becomes %20.
            // X-Url-Encode "1" is sent alongside it.
            headers.Add("X-Thumbnail-Fullname", Uri.EscapeDataString(ZendafenMisc.getZendafenPath(info, serverPath, true)));
            headers.Add("X-Url-Encode", "1");

            ZendafenAPIRequest private_request = new ZendafenAPIRequest(info.zendafenToken, callback);
            string url = string.Format("https://{0}:{1}/fcuser/v1/UploadHiResThumbnail", info.hostname, info.zendafenPort); 
            // processedSize is reset to 0, and the URL and headers are set before putForUpload
            // starts the upload.
            private_request.processedSize = 0;
            private_request.accessUrl = ZendafenMisc.getZendafenURL(info, url, "");
            private_request.setHeaders(headers); 
            private_request.putForUpload(sourcePath);

            return private_request;
        }

        /// <summary>
        /// Posts the mapped path to get a video link. notrans adds notrans=1 when true and is
        /// otherwise left out.
        /// </summary>
        public static httpBaseRequest streaming(string path, FCInfo info, bool notrans, httpBaseRequest.requestHandler callback = null)
        {
            List<KeyValuePair<string, string>> pair_list = new List<KeyValuePair<string, string>>();
            pair_list.Add(new KeyValuePair<string, string>("path", ZendafenMisc.getZendafenPath(info, path, true)));
            if (notrans)
            {
                pair_list.Add(new KeyValuePair<string, string>("notrans", "1"));
            }

            FormUrlEncodedContent content = new FormUrlEncodedContent(pair_list);

            string url = string.Format("https://{0}:{1}/fcuser/v1/GetStreamVideoLink", info.hostname, info.zendafenPort);            
            // When isFileBaseOP holds for the path, the fbfileop Stream endpoint replaces the
            // default one. The body is the same for both, and neither URL goes through
            // getZendafenURL.
            if( ZendafenMisc.isFileBaseOP(info, path) )
                    url = string.Format("https://{0}:{1}/fbfileop/v1/Stream", info.hostname, info.zendafenPort); 

            ZendafenAPIRequest private_request = new ZendafenAPIRequest(info.zendafenToken, callback)
            {
                accessUrl = url,

            };
            private_request.post(content);

            return private_request;
        }

        /// <summary>
        /// taskID must not be null, because Contains is called on it before any request is made.
        /// </summary>
        public static httpBaseRequest getTaskStatus(FCInfo info, string taskID, httpBaseRequest.requestHandler callback = null)
        {
            FormUrlEncodedContent content = new FormUrlEncodedContent(new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("taskid", taskID)
            });
 
            // Any task id containing "fbop_" is sent to the fbfileop GetFileOpRes endpoint; all
            // other ids go to the fileop one.
            string url = taskID.Contains("fbop_") ? string.Format("https://{0}:{1}/fbfileop/v1/GetFileOpRes", info.hostname, info.zendafenPort) 
                                        : string.Format("https://{0}:{1}/fileop/v1/GetFileOpRes", info.hostname, info.zendafenPort);

            ZendafenAPIRequest private_request = new ZendafenAPIRequest(info.zendafenToken, callback)
            {
                accessUrl = url
            };
            private_request.post(content);

            return private_request;
        }

        /// <summary>
        /// For paths where isFileBaseOP holds, the call is handed to renameSMBFiles. Otherwise the
        /// rename is posted, and the wrapping callback below turns an asynchronous server task into
        /// one final callback to the caller.
        /// </summary>
        public static httpBaseRequest rename(FCInfo info, string oldName, string newName, httpBaseRequest.requestHandler callback = null)
        {
            if( ZendafenMisc.isFileBaseOP(info, oldName) )
                return ZendafenAPI.renameSMBFiles(info, oldName, newName, callback);

            // Both src and det are mapped with getZendafenPath using true.
            FormUrlEncodedContent content = new FormUrlEncodedContent(new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("src", ZendafenMisc.getZendafenPath(info, oldName, true)),
                new KeyValuePair<string, string>("det", ZendafenMisc.getZendafenPath(info, newName, true))
            });
            string url = string.Format("https://{0}:{1}/fileop/v1/Rename", info.hostname, info.zendafenPort);
            ZendafenAPIRequest private_request = new ZendafenAPIRequest(info.zendafenToken, ( JObject jObj, System.Net.Http.Headers.HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders) =>
            {
                // A null response is reported to the caller as a new object with Rename-Fault and
                // FC-Fault set, and with null headers.
                if (jObj == null)
                {
                    jObj = new JObject();
                    jObj.Add(new JProperty("Rename-Fault",true));
                    jObj.Add(new JProperty("FC-Fault", true));
                    callback?.Invoke(jObj, null, null);
                    return;
                }

                string taskid = jObj.GetValue<string>("taskid", "");
                string no_async = jObj.GetValue<string>("no_async", "");

                // Without a task id, the response itself is returned with fault flags added. The
                // try/catch covers JObject.Add throwing when the response already has a property
                // of that name.
                if ( taskid == "" )
                {
                    try
                    {
                        jObj.Add(new JProperty("Rename-Fault", true));
                        jObj.Add(new JProperty("FC-Fault", true));
                    }
                    catch { }
                    callback?.Invoke(jObj, headers, null);
                    return;
                }

                // no_async "1" marks the response as final, so it is passed on without polling.
                if (no_async == "1")
                {
                    callback?.Invoke(jObj, headers, null);
                    return;
                }

                // Polls up to 120 times with 800 ms between polls, which is about 96 seconds of
                // sleep in the worst case. count tracks polls that bring no news, meaning a repeat
                // of a non-running status or a null response.
                int count = 0;
                string oldstatus = "";
                for (int i = 0; i < 120; i++)
                {
                    // Once all_quit is set, polling stops and the caller's callback is never
                    // invoked.
                    if (ConnMgr.instance.all_quit)
                        return;

                    Thread.Sleep(800);
                    // A fresh event for each poll lets this thread wait for the status callback
                    // before it decides whether to continue.
                    ManualResetEvent resetevent = new ManualResetEvent(false);
                    getTaskStatus(info, taskid, (JObject resjObj, System.Net.Http.Headers.HttpResponseHeaders resheaders, System.Net.WebHeaderCollection reswcHeaders) => {
                        // A null status response replaces the result with a new fault object and
                        // clears oldstatus, so the next real status counts as a change and resets
                        // count.
                        if (resjObj == null) 
                        {
                            jObj = new JObject();
                            jObj.Add(new JProperty("Rename-Fault", true));
                            jObj.Add(new JProperty("FC-Fault", true)); 
                            oldstatus = "";
                            count++;
                        }
                        else
                        {
                            string status = resjObj.GetValue<string>("status", "");
                            // Trace for the statuses running, ok, ok, ok, ok: running sets count
                            // to 0, the first ok is a change and also leaves it at 0, and the next
                            // three ok raise it to 1, 2 and 3, which ends the loop. A repeated
                            // running never counts.
                            if (oldstatus != status || status == "running")
                            {
                                count = 0;
                                oldstatus = status;
                            }
                            else
                                count++;

                            // On ok, any FC-Fault property in the status response is removed, and
                            // the latest status response becomes the result.
                            if (status == "ok")
                                resjObj.Remove("FC-Fault");
                            jObj = resjObj;
                        }

                        // The handle checks keep Set from being called on an event that has
                        // already been closed.
                        if(resetevent != null && !resetevent.SafeWaitHandle.IsInvalid && !resetevent.SafeWaitHandle.IsClosed)
                            resetevent.Set();

                    });
                    resetevent.WaitOne();
                    resetevent.Dispose(); 

                    // Three polls without news end the loop. From i = 51, the 52nd poll after
                    // about 41.6 s of sleep, each further poll adds Timeout-Fault to the current
                    // result object, and the loop continues until 120 polls unless count reaches
                    // 3.
                    if (count >= 3)
                        break;
                    else if (i > 50)
                    {
                        if(jObj != null)
                            jObj.Add(new JProperty("Timeout-Fault", true));
                    }
                } 
                // The last result, with any fault flags, goes to the caller together with the
                // headers of the original rename response.
                callback?.Invoke(jObj, headers, null);

            });
            // The rename is posted only after its callback has been built, and that callback runs
            // the whole poll loop.
            private_request.post(content);

            return private_request;
        }
    }
}
