/*
 * Wraps the device's HTTP endpoints for firmware upgrade, file search and counting, album editing
 * and sharing, system status, smart albums, service reports and Google Drive and Dropbox sync as
 * static factory methods on the partial ZendafenAPI class. Each method packs its arguments into a
 * form-encoded body, or sends no body for the GET calls, picks the endpoint path, and hands both
 * to a new ZendafenAPIRequest, whose post or get call sends it. The file-count call and the
 * EditAlbum, EditAlbumCover, List, Modify, GetShared and Share album calls also pass their URL
 * through ZendafenMisc.getZendafenURL. The other calls use the formatted URL as is. Two methods
 * convert a caller path with ZendafenMisc.getZendafenPath. The methods keep no state of their own
 * and read everything from the FCInfo argument, except that ShareAlbum and removeSharedAlbum
 * return null instead of a request when no album id is given.
 */
using CommonClass;
using System.Collections.Generic;
using System.Net.Http;

namespace SyvoTra.Module.httpAPI
{
    public partial class ZendafenAPI
    {        
        /// <summary>
        /// Each method builds one request, starts it and returns it without waiting, so the result
        /// reaches the caller only through the callback. Every request carries info.zendafenToken,
        /// and the URL is built from info.hostname and info.zendafenPort.
        /// </summary>
        public static httpBaseRequest fwSetAutoUpgrade(FCInfo info, string enable, httpBaseRequest.requestHandler callback = null)
        {
            // The caller's value string is forwarded unchanged, so the caller chooses its format;
            // func is fixed to set, which makes this call a write of the auto-upgrade setting
            // rather than a read.
            var param = new FormUrlEncodedContent(new List<KeyValuePair<string, string>> {
                new KeyValuePair<string, string>("func", "set"),
                new KeyValuePair<string, string>("value", enable)                
            });            
            string accessUrl = string.Format("https://{0}:{1}/fw/v1//FIRMWARE/AUTOUPGRADE", info.hostname, info.zendafenPort);
            // The token and callback go into the constructor, and the URL is assigned afterwards
            // but before post, so the request is fully set up before it is sent.
            ZendafenAPIRequest request = new ZendafenAPIRequest(info.zendafenToken, callback);
            request.accessUrl = accessUrl;
            // The object returned is the one the callback is attached to, so a caller can keep
            // this reference while waiting for the response.
            request.post(param);
            return request;
        }

        /// <summary>
        /// post() is called with no content here, unlike every other POST method in this class, so
        /// the upgrade request names its action only through the URL path.
        /// </summary>
        public static httpBaseRequest fwUpgrade(FCInfo info, httpBaseRequest.requestHandler callback = null)
        {
            string accessUrl = string.Format("https://{0}:{1}/fw/v1/FIRMWARE/UPGRADE", info.hostname, info.zendafenPort);
            ZendafenAPIRequest request = new ZendafenAPIRequest(info.zendafenToken, callback);
            request.accessUrl = accessUrl;
            request.post();
            return request;
        }
        /// <summary>
        /// Polls upgrade progress with a GET. This is the only method here that calls setTimeout;
        /// the timeout argument defaults to 10 and is passed straight through, in whatever unit
        /// setTimeout uses.
        /// </summary>
        public static httpBaseRequest fwProgress(FCInfo info, httpBaseRequest.requestHandler callback = null, int timeout = 10)
        {
            string accessUrl = string.Format("https://{0}:{1}/fw/v1/FIRMWARE/UPGRADE_PROGRESS", info.hostname, info.zendafenPort);
            ZendafenAPIRequest request = new ZendafenAPIRequest(info.zendafenToken, callback);
            // The timeout is set before get() starts the request, and the URL is assigned in
            // between; the GET carries no body.
            request.setTimeout(timeout);
            request.accessUrl = accessUrl;
            request.get();
            return request;
        }

        /// <summary>
        /// Searches files by keyword in a folder. When info.modelID is 2, the call is handed to
        /// listGen2SearchResult and qType is dropped, because that method sends no type field. For
        /// any other modelID, all three query fields go to fcuser/v1/ListSearch2.
        /// </summary>
        public static httpBaseRequest listSearchResult(FCInfo info, string qType, string qKeyword, string qFolder, httpBaseRequest.requestHandler callback = null)
        {
            //Gen2 api using other way
            if (info.modelID == 2) return listGen2SearchResult(info, qKeyword, qFolder, callback);

            // Each value is sent exactly as given; nothing here checks for empty or null keywords
            // or folders.
            var param = new FormUrlEncodedContent(new List<KeyValuePair<string, string>> {
                new KeyValuePair<string, string>("type", qType),
                new KeyValuePair<string, string>("keyword", qKeyword),
                new KeyValuePair<string, string>("folder", qFolder)                
            });            
            string accessUrl = string.Format("https://{0}:{1}/fcuser/v1/ListSearch2", info.hostname, info.zendafenPort);
            ZendafenAPIRequest request = new ZendafenAPIRequest(info.zendafenToken, callback);
            request.accessUrl = accessUrl;
            request.post(param);
            return request;
        }

        /// <summary>
        /// Sends keyword and folder to fbuser/v1/ListSearch with a fixed from of 1 and to of 100.
        /// The caller cannot ask for any other window, so one call covers only that range.
        /// </summary>
        public static httpBaseRequest listGen2SearchResult(FCInfo info, string qKeyword, string qFolder, httpBaseRequest.requestHandler callback = null)
        {
            var param = new FormUrlEncodedContent(new List<KeyValuePair<string, string>> {
                new KeyValuePair<string, string>("keyword", qKeyword),
                new KeyValuePair<string, string>("from", "1"),
                new KeyValuePair<string, string>("to", "100"),
                new KeyValuePair<string, string>("folder", qFolder)                
            });
            string accessUrl = string.Format("https://{0}:{1}/fbuser/v1/ListSearch", info.hostname, info.zendafenPort);
            ZendafenAPIRequest request = new ZendafenAPIRequest(info.zendafenToken, callback);
            request.accessUrl = accessUrl;
            request.post(param);
            return request;
        }

        /// <summary>
        /// Posts an empty form body instead of issuing a GET, so the request still goes out as a
        /// POST to fbuser/v1/GetShared, with the token and nothing else.
        /// </summary>
        public static httpBaseRequest getSharedFromList(FCInfo info, httpBaseRequest.requestHandler callback = null)
        {
            var param = new FormUrlEncodedContent(new List<KeyValuePair<string, string>> { });
            string accessUrl = string.Format("https://{0}:{1}/fbuser/v1/GetShared", info.hostname, info.zendafenPort);
            ZendafenAPIRequest request = new ZendafenAPIRequest(info.zendafenToken, callback);
            request.accessUrl = accessUrl;
            request.post(param);
            return request;
        }


        /// <summary>
        /// Counts files under a path. The caller's path is first converted with
        /// getZendafenPath(info, path, false); addFolderAlbum passes true to the same helper
        /// instead.
        /// </summary>
        public static httpBaseRequest listTotalFileCount(FCInfo info, string path, httpBaseRequest.requestHandler callback = null)
        {
            var param = new FormUrlEncodedContent(new List<KeyValuePair<string, string>> {
                new KeyValuePair<string, string>("path", ZendafenMisc.getZendafenPath(info, path, false))
            });


            string accessUrl = string.Format("https://{0}:{1}/fbuser/v1/ListCount", info.hostname, info.zendafenPort);
            // Example: with info.modelID of 1, the formatted ".../fbuser/v1/ListCount" becomes
            // ".../fcuser/v1/ListCount"; for any other modelID the fbuser path is kept.
            if(info.modelID == 1) accessUrl = accessUrl.Replace("fbuser", "fcuser");
            ZendafenAPIRequest request = new ZendafenAPIRequest(info.zendafenToken, callback);
            // Unlike the firmware and smart-album calls, this URL also passes through
            // getZendafenURL.
            request.accessUrl = ZendafenMisc.getZendafenURL(info, accessUrl, "");
            request.post(param);
            return request;
        }

        /// <summary>
        /// The body is built step by step so that union_id and file_ids are left out when they
        /// equal the empty string. Only "" is tested, so a null argument is not filtered out. For
        /// example, addAlbum(info, "", ids, t, n) with non-empty ids posts action, file_ids,
        /// album_type and album_name but no union_id. album_type and album_name are always sent.
        /// </summary>
        public static httpBaseRequest addAlbum(FCInfo info, string union_id, string file_ids, string album_type, string album_name, httpBaseRequest.requestHandler callback = null)
        {
            List<KeyValuePair<string, string>> paramList =new List<KeyValuePair<string, string>>();
            paramList.Add(new KeyValuePair<string, string>("action", "add"));
            if(union_id != "") paramList.Add(new KeyValuePair<string, string>("union_id", union_id));
            if(file_ids != "") paramList.Add(new KeyValuePair<string, string>("file_ids", file_ids));
            paramList.Add(new KeyValuePair<string, string>("album_type", album_type));
            paramList.Add(new KeyValuePair<string, string>("album_name", album_name));

            var param = new FormUrlEncodedContent(paramList);
            
            string accessUrl = string.Format("https://{0}:{1}/album/v1/EditAlbum", info.hostname, info.zendafenPort);
            ZendafenAPIRequest request = new ZendafenAPIRequest(info.zendafenToken, callback);
            request.accessUrl = ZendafenMisc.getZendafenURL(info, accessUrl, "");
            request.post(param);
            return request;
        }

        /// <summary>
        /// Creates an album from a folder. The path goes through getZendafenPath with true, and
        /// album_type is fixed to "9" rather than taken from the caller; the call goes to the same
        /// EditAlbum endpoint as addAlbum.
        /// </summary>
        public static httpBaseRequest addFolderAlbum(FCInfo info, string path, httpBaseRequest.requestHandler callback = null)
        {
            var param = new FormUrlEncodedContent(new List<KeyValuePair<string, string>> {
                new KeyValuePair<string, string>("action", "add"),
                new KeyValuePair<string, string>("folder_name", ZendafenMisc.getZendafenPath(info, path, true)),
                new KeyValuePair<string, string>("album_type", "9"),

            });

            string accessUrl = string.Format("https://{0}:{1}/album/v1/EditAlbum", info.hostname, info.zendafenPort);
            ZendafenAPIRequest request = new ZendafenAPIRequest(info.zendafenToken, callback);
            request.accessUrl = ZendafenMisc.getZendafenURL(info, accessUrl, "");
            request.post(param);
            return request;
        }

        /// <summary>
        /// Deletes an album through the EditAlbum endpoint shared with add, rename and hide. The
        /// action field, here "del", is what tells these calls apart, and album_id is sent
        /// unchecked.
        /// </summary>
        public static httpBaseRequest delAlbum(FCInfo info, string album_id, httpBaseRequest.requestHandler callback = null)
        {
            var param = new FormUrlEncodedContent(new List<KeyValuePair<string, string>> {
                new KeyValuePair<string, string>("action", "del"),
                new KeyValuePair<string, string>("album_id", album_id)
            });

            string accessUrl = string.Format("https://{0}:{1}/album/v1/EditAlbum", info.hostname, info.zendafenPort);
            ZendafenAPIRequest request = new ZendafenAPIRequest(info.zendafenToken, callback);
            request.accessUrl = ZendafenMisc.getZendafenURL(info, accessUrl, "");
            request.post(param);
            return request;
        }

        /// <summary>
        /// The action "mod" goes to EditAlbum with album_id and the new album_name, both sent as
        /// given with no empty or null check.
        /// </summary>
        public static httpBaseRequest renAlbum(FCInfo info, string album_id, string album_name, httpBaseRequest.requestHandler callback = null)
        {
            var param = new FormUrlEncodedContent(new List<KeyValuePair<string, string>> {
                new KeyValuePair<string, string>("action", "mod"),
                new KeyValuePair<string, string>("album_id", album_id),
                new KeyValuePair<string, string>("album_name", album_name)
            });

            string accessUrl = string.Format("https://{0}:{1}/album/v1/EditAlbum", info.hostname, info.zendafenPort);
            ZendafenAPIRequest request = new ZendafenAPIRequest(info.zendafenToken, callback);
            request.accessUrl = ZendafenMisc.getZendafenURL(info, accessUrl, "");
            request.post(param);
            return request;
        }

        /// <summary>
        /// The action "switch" sets album_hide from the bool: true sends "1" and false sends "3";
        /// no other values can be produced.
        /// </summary>
        public static httpBaseRequest hideAlbum(FCInfo info, string album_id, bool hide, httpBaseRequest.requestHandler callback = null)
        {
            var param = new FormUrlEncodedContent(new List<KeyValuePair<string, string>> {
                new KeyValuePair<string, string>("action", "switch"),
                new KeyValuePair<string, string>("album_id", album_id),
                new KeyValuePair<string, string>("album_hide", ((hide==true)? "1" : "3")),
            });

            string accessUrl = string.Format("https://{0}:{1}/album/v1/EditAlbum", info.hostname, info.zendafenPort);
            ZendafenAPIRequest request = new ZendafenAPIRequest(info.zendafenToken, callback);
            request.accessUrl = ZendafenMisc.getZendafenURL(info, accessUrl, "");
            request.post(param);
            return request;
        }

        /// <summary>
        /// Goes to a separate EditAlbumCover endpoint with no action field. The cover is named by
        /// file_id together with album_id, both passed through unchanged.
        /// </summary>
        public static httpBaseRequest editAlbumCover(FCInfo info, string album_id, string file_id, httpBaseRequest.requestHandler callback = null)
        {
            var param = new FormUrlEncodedContent(new List<KeyValuePair<string, string>> {
                new KeyValuePair<string, string>("album_id", album_id),
                new KeyValuePair<string, string>("file_id", file_id),

            });

            string accessUrl = string.Format("https://{0}:{1}/album/v1/EditAlbumCover", info.hostname, info.zendafenPort);
            ZendafenAPIRequest request = new ZendafenAPIRequest(info.zendafenToken, callback);
            request.accessUrl = ZendafenMisc.getZendafenURL(info, accessUrl, "");
            request.post(param);
            return request;
        }

        /// <summary>
        /// Lists albums in the range from..to, optionally filtered by album_type, which is left out
        /// when it equals "". The range is normalised before it is sent.
        /// </summary>
        public static httpBaseRequest listAlbum(FCInfo info, string album_type, int from, int to, httpBaseRequest.requestHandler callback = null)
        {
            List<KeyValuePair<string, string>> plist = new List<KeyValuePair<string, string>>();
            if(album_type != "") plist.Add(new KeyValuePair<string, string>("album_type", album_type));
            // From is first capped at to. Then, unless both are -1, a negative to resets both to
            // 1. Examples: (1,20) is sent unchanged. (0,-1) caps to (-1,-1), which passes through.
            // (5,-3) becomes (-3,-3) and then (1,1). (-5,-1) becomes (1,1) because from differs
            // from to. A negative from with a non-negative to, such as (-3,10), is sent as is.
            if (from > to) from = to;
            if (from != to || to != -1)
            {
                if(to < 0)
                {
                    from = to = 1;
                }
            }

            // The normalised values are sent as decimal strings after the optional album_type, so
            // the body always ends with from and to.
            plist.Add(new KeyValuePair<string, string>("from", from.ToString()));
            plist.Add(new KeyValuePair<string, string>("to", to.ToString()));

            var param = new FormUrlEncodedContent(plist);
            string accessUrl = string.Format("https://{0}:{1}/album/v1/List", info.hostname, info.zendafenPort);

            ZendafenAPIRequest request = new ZendafenAPIRequest(info.zendafenToken, callback);
            request.accessUrl = ZendafenMisc.getZendafenURL(info, accessUrl, "");
            request.post(param);
            return request;
        }

        /// <summary>
        /// Applies the same range rules as listAlbum to one album. album_id is always the first
        /// field, even when empty, and the request goes to the same album/v1/List URL; the two
        /// methods differ only in this body field.
        /// </summary>
        public static httpBaseRequest listAlbumDetail(FCInfo info, string album_id, int from, int to, httpBaseRequest.requestHandler callback = null)
        {
            List<KeyValuePair<string, string>> plist = new List<KeyValuePair<string, string>>() { new KeyValuePair<string, string>("album_id", album_id) };
            // Example: (10,5) caps from to 5; to is not negative, so (5,5) is sent.
            if (from > to) from = to;
            if (from != to || to != -1)
            {
                if (to < 0)
                {
                    from = to = 1;
                }
            }

            plist.Add(new KeyValuePair<string, string>("from", from.ToString()));
            plist.Add(new KeyValuePair<string, string>("to", to.ToString()));

            var param = new FormUrlEncodedContent(plist);


            string accessUrl = string.Format("https://{0}:{1}/album/v1/List", info.hostname, info.zendafenPort);

            ZendafenAPIRequest request = new ZendafenAPIRequest(info.zendafenToken, callback);
            request.accessUrl = ZendafenMisc.getZendafenURL(info, accessUrl, "");
            request.post(param);
            return request;
        }


        /// <summary>
        /// Both action and fileids are passed through unchanged to album/v1/Modify, so the caller
        /// must supply values that endpoint accepts; nothing is validated here.
        /// </summary>
        public static httpBaseRequest modifyAlbum(FCInfo info, string album_id, string action, string fileids, httpBaseRequest.requestHandler callback = null)
        {
            var param = new FormUrlEncodedContent(new List<KeyValuePair<string, string>> {
                new KeyValuePair<string, string>("action", action),
                new KeyValuePair<string, string>("album_id", album_id),
                new KeyValuePair<string, string>("file_ids", fileids),
            });


            string accessUrl = string.Format("https://{0}:{1}/album/v1/Modify", info.hostname, info.zendafenPort);

            ZendafenAPIRequest request = new ZendafenAPIRequest(info.zendafenToken, callback);
            request.accessUrl = ZendafenMisc.getZendafenURL(info, accessUrl, "");
            request.post(param);
            return request;
        }

        /// <summary>
        /// album_id is added only when it is neither null nor empty. Otherwise the POST goes out
        /// with an empty form body.
        /// </summary>
        public static httpBaseRequest listSharedAlbum(FCInfo info, string album_id, httpBaseRequest.requestHandler callback = null)
        {
            List<KeyValuePair<string, string>> plist = new List<KeyValuePair<string, string>>();

            if(album_id != null && "" != album_id)
            {
                plist.Add(new KeyValuePair<string, string>("album_id", album_id));
            }
            // FormUrlEncodedContent is built even from an empty list, so the request is still a
            // POST with content.
            var param = new FormUrlEncodedContent(plist);
            
            string accessUrl = string.Format("https://{0}:{1}/album/v1/GetShared", info.hostname, info.zendafenPort);

            ZendafenAPIRequest request = new ZendafenAPIRequest(info.zendafenToken, callback);
            request.accessUrl = ZendafenMisc.getZendafenURL(info, accessUrl, "");
            request.post(param);
            return request;
        }


        /// <summary>
        /// Returns null before building anything when album_id is null or empty. In that case no
        /// request is sent and the callback is never invoked, so callers must check the return
        /// value. userId is not checked.
        /// </summary>
        public static httpBaseRequest ShareAlbum(FCInfo info, string album_id, string userId, bool canWrite, httpBaseRequest.requestHandler callback = null)
        {
            if (album_id == null || "" == album_id) return null;

            // canWrite true sends permission "rw", and false sends "ro".
            string permAccess = (canWrite == true)? "rw":"ro";

            var param = new FormUrlEncodedContent(new List<KeyValuePair<string, string>> {
                new KeyValuePair<string, string>("album_id", album_id),
                new KeyValuePair<string, string>("to_user", userId),
                new KeyValuePair<string, string>("action", "add"),
                new KeyValuePair<string, string>("permission", permAccess),
            });
            string accessUrl = string.Format("https://{0}:{1}/album/v1/Share", info.hostname, info.zendafenPort);

            ZendafenAPIRequest request = new ZendafenAPIRequest(info.zendafenToken, callback);
            request.accessUrl = ZendafenMisc.getZendafenURL(info, accessUrl, "");
            request.post(param);
            return request;
        }

        /// <summary>
        /// Uses the same early null return as ShareAlbum and the same Share endpoint, but sends
        /// action "del" with to_user and no permission field.
        /// </summary>
        public static httpBaseRequest removeSharedAlbum(FCInfo info, string album_id, string userId, httpBaseRequest.requestHandler callback = null)
        {
            if (album_id == null || "" == album_id) return null;
            
            var param = new FormUrlEncodedContent(new List<KeyValuePair<string, string>> {
                new KeyValuePair<string, string>("album_id", album_id),
                new KeyValuePair<string, string>("to_user", userId),
                new KeyValuePair<string, string>("action", "del"),
            });
            string accessUrl = string.Format("https://{0}:{1}/album/v1/Share", info.hostname, info.zendafenPort);

            ZendafenAPIRequest request = new ZendafenAPIRequest(info.zendafenToken, callback);
            request.accessUrl = ZendafenMisc.getZendafenURL(info, accessUrl, "");
            request.post(param);
            return request;
        }


        /// <summary>
        /// A GET with no body to hw_led/v1/SYS_STATUS/GET; the status comes back only through the
        /// callback.
        /// </summary>
        public static httpBaseRequest getSysStatus(FCInfo info, httpBaseRequest.requestHandler callback = null)
        {
            string accessUrl = string.Format("https://{0}:{1}/hw_led/v1/SYS_STATUS/GET", info.hostname, info.zendafenPort);
            ZendafenAPIRequest request = new ZendafenAPIRequest(info.zendafenToken, callback);
            request.accessUrl = accessUrl;
            request.get();
            return request;
        }

        /// <summary>
        /// The smart-album calls use the formatted URL directly without getZendafenURL, like the
        /// firmware, status, report and cloud-sync calls, even though they share the album/v1
        /// prefix.
        /// </summary>
        public static httpBaseRequest getSmartAlbum(FCInfo info, httpBaseRequest.requestHandler callback = null)
        {
            string accessUrl = string.Format("https://{0}:{1}/album/v1/GetSmartAlbum", info.hostname, info.zendafenPort);
            ZendafenAPIRequest request = new ZendafenAPIRequest(info.zendafenToken, callback);
            request.accessUrl = accessUrl;
            request.get();
            return request;
        }

        /// <summary>
        /// Writes the smart-album setting: enable true sends config "on", and false sends "off".
        /// </summary>
        public static httpBaseRequest setSmartAlbum(FCInfo info, bool enable, httpBaseRequest.requestHandler callback = null)
        {
            var param = new FormUrlEncodedContent(new List<KeyValuePair<string, string>> {
                new KeyValuePair<string, string>("config", (enable == true) ? "on":"off" ),                
            });

            string accessUrl = string.Format("https://{0}:{1}/album/v1/SetSmartAlbum", info.hostname, info.zendafenPort);
            ZendafenAPIRequest request = new ZendafenAPIRequest(info.zendafenToken, callback);
            request.accessUrl = accessUrl;
            request.post(param);
            return request;
        }

        /// <summary>
        /// Queries slide status by posting album_id rather than using a GET; album_id is not
        /// checked for null or empty.
        /// </summary>
        public static httpBaseRequest getSmartAlbumSlideStatus(FCInfo info, string album_id, httpBaseRequest.requestHandler callback = null)
        {
            var param = new FormUrlEncodedContent(new List<KeyValuePair<string, string>> {
                new KeyValuePair<string, string>("album_id", album_id ),
            });

            string accessUrl = string.Format("https://{0}:{1}/album/v1/GetSmartAlbumSlideStatus", info.hostname, info.zendafenPort);
            ZendafenAPIRequest request = new ZendafenAPIRequest(info.zendafenToken, callback);
            request.accessUrl = accessUrl;
            request.post(param);
            return request;
        }

        /// <summary>
        /// Sends the same one-field body as getSmartAlbumSlideStatus to a different endpoint,
        /// ChangeSmartAlbumSlide.
        /// </summary>
        public static httpBaseRequest changeSmartAlbumSlide(FCInfo info, string album_id, httpBaseRequest.requestHandler callback = null)
        {
            var param = new FormUrlEncodedContent(new List<KeyValuePair<string, string>> {
                new KeyValuePair<string, string>("album_id", album_id ),
            });

            string accessUrl = string.Format("https://{0}:{1}/album/v1/ChangeSmartAlbumSlide", info.hostname, info.zendafenPort);
            ZendafenAPIRequest request = new ZendafenAPIRequest(info.zendafenToken, callback);
            request.accessUrl = accessUrl;
            request.post(param);
            return request;
        }

        /// <summary>
        /// The comment text is posted as is in the comment field to factory/v1/SendServiceReport,
        /// with no length or empty check.
        /// </summary>
        public static httpBaseRequest sendDeviceReport(FCInfo info, string comment, httpBaseRequest.requestHandler callback = null)
        {
            var param = new FormUrlEncodedContent(new List<KeyValuePair<string, string>> {
                new KeyValuePair<string, string>("comment", comment ),
            });

            string accessUrl = string.Format("https://{0}:{1}/factory/v1/SendServiceReport", info.hostname, info.zendafenPort);
            ZendafenAPIRequest request = new ZendafenAPIRequest(info.zendafenToken, callback);
            request.accessUrl = accessUrl;
            request.post(param);
            return request;
        }


        /// <summary>
        /// email defaults to "", and the field is still sent with an empty value rather than left
        /// out, unlike the optional fields of addAlbum and listSharedAlbum.
        /// </summary>
        public static httpBaseRequest getGoogleDriveProgress(FCInfo info, string email = "", httpBaseRequest.requestHandler callback = null)
        {
            var param = new FormUrlEncodedContent(new List<KeyValuePair<string, string>> {
                new KeyValuePair<string, string>("email", email ),
            });

            string accessUrl = string.Format("https://{0}:{1}/gdrivesync/v1/GetProgress", info.hostname, info.zendafenPort);
            ZendafenAPIRequest request = new ZendafenAPIRequest(info.zendafenToken, callback);
            request.accessUrl = accessUrl;
            request.post(param);
            return request;
        }

        /// <summary>
        /// Posts the email to gdrivesync/v1/StartSync; this method does not require the email to be
        /// non-empty.
        /// </summary>
        public static httpBaseRequest startGoogleDriveSync(FCInfo info, string email, httpBaseRequest.requestHandler callback = null)
        {
            var param = new FormUrlEncodedContent(new List<KeyValuePair<string, string>> {
                new KeyValuePair<string, string>("email", email ),
            });

            string accessUrl = string.Format("https://{0}:{1}/gdrivesync/v1/StartSync", info.hostname, info.zendafenPort);
            ZendafenAPIRequest request = new ZendafenAPIRequest(info.zendafenToken, callback);
            request.accessUrl = accessUrl;
            request.post(param);
            return request;
        }

        /// <summary>
        /// The code string is posted unchanged to BindAccount; this method does not obtain or check
        /// it.
        /// </summary>
        public static httpBaseRequest bindGoogleDriveAccount(FCInfo info, string code, httpBaseRequest.requestHandler callback = null)
        {
            var param = new FormUrlEncodedContent(new List<KeyValuePair<string, string>> {
                new KeyValuePair<string, string>("code", code ),
            });

            string accessUrl = string.Format("https://{0}:{1}/gdrivesync/v1/BindAccount", info.hostname, info.zendafenPort);
            ZendafenAPIRequest request = new ZendafenAPIRequest(info.zendafenToken, callback);
            request.accessUrl = accessUrl;
            request.post(param);
            return request;
        }

        /// <summary>
        /// A GET with no body to GetAuthURL; whatever the device returns reaches the caller only
        /// through the callback.
        /// </summary>
        public static httpBaseRequest authGoogleDrive(FCInfo info, httpBaseRequest.requestHandler callback = null)
        {
            string accessUrl = string.Format("https://{0}:{1}/gdrivesync/v1/GetAuthURL", info.hostname, info.zendafenPort);
            ZendafenAPIRequest request = new ZendafenAPIRequest(info.zendafenToken, callback);
            request.accessUrl = accessUrl;
            request.get();
            return request;
        }

        /// <summary>
        /// Posts the email to gdrivesync/v1/StopSync, using the same body shape as StartSync.
        /// </summary>
        public static httpBaseRequest stopGoogleDriveSync(FCInfo info, string email, httpBaseRequest.requestHandler callback = null)
        {
            var param = new FormUrlEncodedContent(new List<KeyValuePair<string, string>> {
                new KeyValuePair<string, string>("email", email ),
            });

            string accessUrl = string.Format("https://{0}:{1}/gdrivesync/v1/StopSync", info.hostname, info.zendafenPort);
            ZendafenAPIRequest request = new ZendafenAPIRequest(info.zendafenToken, callback);
            request.accessUrl = accessUrl;
            request.post(param);
            return request;
        }

        /// <summary>
        /// A GET with no body to CheckBinding, so the binding is looked up with only the token.
        /// </summary>
        public static httpBaseRequest checkGoogleDriveBind(FCInfo info, httpBaseRequest.requestHandler callback = null)
        {
            string accessUrl = string.Format("https://{0}:{1}/gdrivesync/v1/CheckBinding", info.hostname, info.zendafenPort);
            ZendafenAPIRequest request = new ZendafenAPIRequest(info.zendafenToken, callback);
            request.accessUrl = accessUrl;
            request.get();
            return request;
        }

        /// <summary>
        /// Posts the email to gdrivesync/v1/StopConnect, an endpoint separate from the StopSync one
        /// used by stopGoogleDriveSync.
        /// </summary>
        public static httpBaseRequest stopGoogleDriveBind(FCInfo info, string email, httpBaseRequest.requestHandler callback = null)
        {
            var param = new FormUrlEncodedContent(new List<KeyValuePair<string, string>> {
                new KeyValuePair<string, string>("email", email ),
            });

            string accessUrl = string.Format("https://{0}:{1}/gdrivesync/v1/StopConnect", info.hostname, info.zendafenPort);
            ZendafenAPIRequest request = new ZendafenAPIRequest(info.zendafenToken, callback);
            request.accessUrl = accessUrl;
            request.post(param);
            return request;
        }

        /// <summary>
        /// The Dropbox calls follow the Google Drive ones but use upper-case paths under
        /// dropbox_api/v1. This one is a GET to LIST_BIND_ACCOUNT with no body.
        /// </summary>
        public static httpBaseRequest listDropBoxBindList(FCInfo info, httpBaseRequest.requestHandler callback = null)
        {
            string accessUrl = string.Format("https://{0}:{1}/dropbox_api/v1/LIST_BIND_ACCOUNT", info.hostname, info.zendafenPort);
            ZendafenAPIRequest request = new ZendafenAPIRequest(info.zendafenToken, callback);
            request.accessUrl = accessUrl;
            request.get();
            return request;
        }

        /// <summary>
        /// A GET to GET_AUTHURL with no body, matching authGoogleDrive's use of GET.
        /// </summary>
        public static httpBaseRequest authDropBox(FCInfo info, httpBaseRequest.requestHandler callback = null)
        {
            string accessUrl = string.Format("https://{0}:{1}/dropbox_api/v1/GET_AUTHURL", info.hostname, info.zendafenPort);
            ZendafenAPIRequest request = new ZendafenAPIRequest(info.zendafenToken, callback);
            request.accessUrl = accessUrl;
            request.get();
            return request;
        }

        /// <summary>
        /// The code is posted unchanged in the code field to BIND_ACCOUNT.
        /// </summary>
        public static httpBaseRequest bindDropBoxAccount(FCInfo info, string code, httpBaseRequest.requestHandler callback = null)
        {
            var param = new FormUrlEncodedContent(new List<KeyValuePair<string, string>> {
                new KeyValuePair<string, string>("code", code ),
            });

            string accessUrl = string.Format("https://{0}:{1}/dropbox_api/v1/BIND_ACCOUNT", info.hostname, info.zendafenPort);
            ZendafenAPIRequest request = new ZendafenAPIRequest(info.zendafenToken, callback);
            request.accessUrl = accessUrl;
            request.post(param);
            return request;
        }

        /// <summary>
        /// As in getGoogleDriveProgress, email defaults to "" and is still sent; the request posts
        /// to SYNC_STATUS.
        /// </summary>
        public static httpBaseRequest getDropBoxProgress(FCInfo info, string email = "", httpBaseRequest.requestHandler callback = null)
        {
            var param = new FormUrlEncodedContent(new List<KeyValuePair<string, string>> {
                new KeyValuePair<string, string>("email", email ),
            });

            string accessUrl = string.Format("https://{0}:{1}/dropbox_api/v1/SYNC_STATUS", info.hostname, info.zendafenPort);
            ZendafenAPIRequest request = new ZendafenAPIRequest(info.zendafenToken, callback);
            request.accessUrl = accessUrl;
            request.post(param);
            return request;
        }

        /// <summary>
        /// Posts the email to SYNC_ACCOUNT; the email is neither checked nor defaulted here.
        /// </summary>
        public static httpBaseRequest startDropBoxSync(FCInfo info, string email, httpBaseRequest.requestHandler callback = null)
        {
            var param = new FormUrlEncodedContent(new List<KeyValuePair<string, string>> {
                new KeyValuePair<string, string>("email", email ),
            });

            string accessUrl = string.Format("https://{0}:{1}/dropbox_api/v1/SYNC_ACCOUNT", info.hostname, info.zendafenPort);
            ZendafenAPIRequest request = new ZendafenAPIRequest(info.zendafenToken, callback);
            request.accessUrl = accessUrl;
            request.post(param);
            return request;
        }
    }
}
