/*
 * Builds HTTPS requests against a device's user, profile, device, event, trash and sharing
 * endpoints, and starts each one. Each static method forms its URL from info.hostname and
 * info.zendafenPort plus a fixed path, and packs its arguments into a form-encoded body when one
 * is sent. It then creates a ZendafenAPIRequest around the caller's callback, calls post, get,
 * putForUpload or getAndSave on it, and returns it. Most methods pass info.zendafenToken into the
 * request; getAccessToken, getProfileImageData, getDeviceStatusTKUIDSN, getDeviceName,
 * getSerialNum and getActiveMonitor construct it with only the callback. The methods hold no state
 * of their own, and only getTrashCanList calls another of them, getTrashCanList2.
 */
namespace SyvoTra.Module.httpAPI
{
    using CommonClass;
    using System.Collections.Generic;
    using System.IO;
    using System.Net.Http;

    public partial class ZendafenAPI
    {
        /// <summary>
        /// Logs in with the account's own credentials, so the request is built without a token. The
        /// uuid and desc fields are sent only when ZendafenMisc.no_uuid_authorize is false, and the
        /// device identifier goes in the User-Agent header rather than in the form body.
        /// </summary>
        public static httpBaseRequest getAccessToken(FCInfo info, string client_uuid, string desc, httpBaseRequest.requestHandler callback = null)
        {
            // The form always carries id and pwd from info. The uuid field comes from the
            // client_uuid argument, while the header below uses info.uuid, so the two values need
            // not be the same.
            List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>>();
            parameters.Add(new KeyValuePair<string, string>("id", info.username));
            parameters.Add(new KeyValuePair<string, string>("pwd", info.password));
            if (!ZendafenMisc.no_uuid_authorize)
            {
                parameters.Add(new KeyValuePair<string, string>("uuid", client_uuid));
                parameters.Add(new KeyValuePair<string, string>("desc", desc));
            }
            Dictionary<string, string> header = new Dictionary<string, string> {
                {
                    "User-Agent",
                    info.uuid
                }
            };
            FormUrlEncodedContent content = new FormUrlEncodedContent(parameters);
            string token = string.Format("https://{0}:{1}/user/v1/AUTHORIZE", info.hostname, info.zendafenPort);
            // isAuthReq marks this as the login call and the request is created without
            // info.zendafenToken, since no token exists before this call returns.
            ZendafenAPIRequest req = new ZendafenAPIRequest(callback)
            {
                accessUrl = token,
                isAuthReq = true
            };
            req.post(content);
            return req;
        }

        public static httpBaseRequest userDelete(FCInfo info, string userID, httpBaseRequest.requestHandler callback = null)
        {
            // The user removed is the one named by the userID argument, not info.username; info
            // only supplies the host, port and token for the call.
            List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>> {
                new KeyValuePair<string, string>("id", userID)
            };
            FormUrlEncodedContent content = new FormUrlEncodedContent(parameters);
            string deleteUserUrl = string.Format("https://{0}:{1}/user/v1/DELUSER", info.hostname, info.zendafenPort);
            ZendafenAPIRequest req = new ZendafenAPIRequest(info.zendafenToken, callback)
            {
                accessUrl = deleteUserUrl
            };
            req.post(content);
            return req;
        }

        public static httpBaseRequest userChangePassword(FCInfo info, string userID, string password, httpBaseRequest.requestHandler callback = null)
        {
            // The target account comes from userID rather than info, so the same session can
            // change another user's password by passing that user's id. FormUrlEncodedContent
            // escapes characters such as & or = in either value.
            List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>> {
                new KeyValuePair<string, string>("id", userID),
                new KeyValuePair<string, string>("pwd", password)
            };
            FormUrlEncodedContent content = new FormUrlEncodedContent(parameters);
            string changePasswordUrl = string.Format("https://{0}:{1}/user/v1/CHGPASSWD", info.hostname, info.zendafenPort);
            ZendafenAPIRequest req = new ZendafenAPIRequest(info.zendafenToken, callback)
            {
                accessUrl = changePasswordUrl
            };
            req.post(content);
            return req;
        }

        public static httpBaseRequest userAddWithAlias(FCInfo info, string userID, string password, string alias, httpBaseRequest.requestHandler callback = null)
        {
            // Sends id, pwd and alias in that order to ADDUSER2. A null alias goes into the form
            // as it is, whereas setUserAlias replaces a null alias with an empty string.
            List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>> {
                new KeyValuePair<string, string>("id", userID),
                new KeyValuePair<string, string>("pwd", password),
                new KeyValuePair<string, string>("alias", alias)
            };
            FormUrlEncodedContent content = new FormUrlEncodedContent(parameters);
            string addUserAliasUrl = string.Format("https://{0}:{1}/user/v1/ADDUSER2", info.hostname, info.zendafenPort);
            ZendafenAPIRequest req = new ZendafenAPIRequest(info.zendafenToken, callback)
            {
                accessUrl = addUserAliasUrl
            };
            req.post(content);
            return req;
        }

        public static httpBaseRequest getUserAlias(FCInfo info, bool isListAll, httpBaseRequest.requestHandler callback = null)
        {
            List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>>();
            // With isListAll true the request is a GET with no body, so the form built here is
            // only sent on the POST branch, where its sole field is self=1.
            if (!isListAll)
            {
                parameters.Add(new KeyValuePair<string, string>("self", "1"));
            }
            FormUrlEncodedContent content = new FormUrlEncodedContent(parameters);
            string getUserAliasUrl = string.Format("https://{0}:{1}/user/v1/GETALIASNAME", info.hostname, info.zendafenPort);
            ZendafenAPIRequest req = new ZendafenAPIRequest(info.zendafenToken, callback);
            req.accessUrl = getUserAliasUrl;
            // The HTTP method depends on the flag: GET for the full list, POST carrying self=1
            // otherwise. Both go to the same GETALIASNAME URL with the session token.
            if (isListAll)
            {
                req.get();
            }
            else
            {
                req.post(content);
            }
            return req;
        }

        public static httpBaseRequest setUserAlias(FCInfo info, string username, string alias, httpBaseRequest.requestHandler callback = null)
        {
            List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>>();
            // id is added only when username is non-empty and equal to FCInfo.OWNER; any other
            // name, null or empty, leaves id out and the form carries alias alone. For example, a
            // username equal to OWNER with alias Home posts both id and alias=Home.
            if ((username != null) && ((username.Length > 0) && (username == FCInfo.OWNER)))
            {
                parameters.Add(new KeyValuePair<string, string>("id", username));
            }
            // A null alias is sent as an empty alias field, so the alias key is present in every
            // request this method builds.
            if (alias != null)
            {
                parameters.Add(new KeyValuePair<string, string>("alias", alias));
            }
            else
            {
                parameters.Add(new KeyValuePair<string, string>("alias", ""));
            }
            FormUrlEncodedContent content = new FormUrlEncodedContent(parameters);
            string setUserAliasUrl = string.Format("https://{0}:{1}/user/v1/SETALIASNAME", info.hostname, info.zendafenPort);
            ZendafenAPIRequest req = new ZendafenAPIRequest(info.zendafenToken, callback)
            {
                accessUrl = setUserAliasUrl
            };
            req.post(content);
            return req;
        }

        public static httpBaseRequest userList2(FCInfo info, httpBaseRequest.requestHandler callback = null)
        {
            // GET with no body and the session token. userList2 and userList3 differ only in the
            // path, LISTUSER2 versus LISTUSER3.
            string listUserUrl = string.Format("https://{0}:{1}/user/v1/LISTUSER2", info.hostname, info.zendafenPort);
            ZendafenAPIRequest req = new ZendafenAPIRequest(info.zendafenToken, callback)
            {
                accessUrl = listUserUrl
            };
            req.get();
            return req;
        }

        public static httpBaseRequest userList3(FCInfo info, httpBaseRequest.requestHandler callback = null)
        {
            string listUserUrl = string.Format("https://{0}:{1}/user/v1/LISTUSER3", info.hostname, info.zendafenPort);
            ZendafenAPIRequest req = new ZendafenAPIRequest(info.zendafenToken, callback)
            {
                accessUrl = listUserUrl
            };
            req.get();
            return req;
        }

        /// <summary>
        /// Sends the quota as a decimal string built with long.ToString(). Unlike the other calls,
        /// the URL also passes through ZendafenMisc.getZendafenURL with an empty path argument.
        /// </summary>
        public static httpBaseRequest setUserQuqta(FCInfo info, string userID, long quota, httpBaseRequest.requestHandler callback = null)
        {
            // The user key here is uid, not the id used by the user/v1 calls. The long is written
            // in decimal, so a quota of 5368709120 is sent as quota=5368709120.
            List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>> {
                new KeyValuePair<string, string>("uid", userID),
                new KeyValuePair<string, string>("quota", quota.ToString())
            };
            FormUrlEncodedContent content = new FormUrlEncodedContent(parameters);
            string setUserQuotaUrl = string.Format("https://{0}:{1}/fcuser/v1/SetUserQuota", info.hostname, info.zendafenPort);
            ZendafenAPIRequest req = new ZendafenAPIRequest(info.zendafenToken, callback)
            {
                accessUrl = ZendafenMisc.getZendafenURL(info, setUserQuotaUrl, "")
            };
            req.post(content);
            return req;
        }

        public static httpBaseRequest uploadProfileImage(FCInfo info, string image_path, httpBaseRequest.requestHandler callback = null)
        {
            // A missing file returns null before any request is created, so the callback is never
            // attached to a request and the caller must check the return value for null.
            if (!File.Exists(image_path))
            {
                return null;
            }
            ZendafenAPIRequest req = new ZendafenAPIRequest(info.zendafenToken, callback);
            string uploadProfileImageUrl = string.Format("https://{0}:{1}/profile/v1/Upload2", info.hostname, info.zendafenPort);
            // Among these methods only this upload sets processedSize. It starts the request's
            // count at zero before putForUpload is given the file path.
            req.processedSize = 0L;
            req.accessUrl = uploadProfileImageUrl;
            req.putForUpload(image_path);
            return req;
        }

        public static httpBaseRequest checkProfileImage(FCInfo info, string timestamp, httpBaseRequest.requestHandler callback = null)
        {
            // The timestamp string is posted unchanged; this method does no parsing or checking of
            // its format.
            List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>> {
                new KeyValuePair<string, string>("timestamp", timestamp)
            };
            FormUrlEncodedContent content = new FormUrlEncodedContent(parameters);
            string checkProfileImageUrl = string.Format("https://{0}:{1}/profile/v1/Check", info.hostname, info.zendafenPort);
            ZendafenAPIRequest req = new ZendafenAPIRequest(info.zendafenToken, callback)
            {
                accessUrl = checkProfileImageUrl
            };
            req.post(content);
            return req;
        }

        public static httpBaseRequest getProfileImageData(FCInfo info, string username, string destPath, httpBaseRequest.requestHandler callback = null)
        {
            string hereKeyUploadProfileImageUrl = string.Format("https://{0}:{1}/profile/{2}.jpg", info.hostname, info.zendafenPort, username);
            ZendafenAPIRequest req = new ZendafenAPIRequest(callback)
            {
                accessUrl = hereKeyUploadProfileImageUrl
            };
            // No form body is built for this call. destPath is handed to getAndSave, which is the
            // only place the local destination enters the request.
            req.getAndSave(destPath);
            return req;
        }

        public static httpBaseRequest getDeviceStatusTKUIDSN(FCInfo info, httpBaseRequest.requestHandler callback = null, int timeout = 10)
        {
            // Built without info.zendafenToken. timeout defaults to 10 and is passed to setTimeout
            // before get is called; it is the only method here that sets a timeout.
            string deviceClaimUrl = string.Format("https://{0}:{1}/device_claim/v1/DeviceStatusTKUIDSN", info.hostname, info.zendafenPort);
            ZendafenAPIRequest req = new ZendafenAPIRequest(callback)
            {
                accessUrl = deviceClaimUrl
            };
            req.setTimeout(timeout);
            req.get();
            return req;
        }

        public static httpBaseRequest unclaim(FCInfo info, httpBaseRequest.requestHandler callback = null)
        {
            // unclaim and claim post to the same Claim URL; the value field, disable here and
            // enable in claim, sets them apart. unclaim sends no credentials and no raid_type.
            List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>> {
                new KeyValuePair<string, string>("value", "disable")
            };
            FormUrlEncodedContent content = new FormUrlEncodedContent(parameters);
            string deviceClaimUrl = string.Format("https://{0}:{1}/device_claim/v1/Claim", info.hostname, info.zendafenPort);
            ZendafenAPIRequest req = new ZendafenAPIRequest(info.zendafenToken, callback)
            {
                accessUrl = deviceClaimUrl
            };
            req.post(content);
            return req;
        }

        public static httpBaseRequest claim(FCInfo info, string raidLevel, httpBaseRequest.requestHandler callback = null)
        {
            List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>> {
                new KeyValuePair<string, string>("value", "enable")
            };
            // id and pwd come from info and are each added only when non-empty, so a claim with no
            // stored credentials posts just value and raid_type.
            if ((info.username != null) && (info.username.Length > 0))
            {
                parameters.Add(new KeyValuePair<string, string>("id", info.username));
            }
            if ((info.password != null) && (info.password.Length > 0))
            {
                parameters.Add(new KeyValuePair<string, string>("pwd", info.password));
            }
            // Only the exact empty string selects RAID_TYPE_LEVEL_1. Any other value, including
            // null, takes the first branch and is placed in raid_type as given. For example,
            // raidLevel "" posts raid_type set to RAID_TYPE_LEVEL_1's value.
            if (string.Empty != raidLevel)
            {
                parameters.Add(new KeyValuePair<string, string>("raid_type", raidLevel));
            }
            else
            {
                parameters.Add(new KeyValuePair<string, string>("raid_type", RAID_TYPE_LEVEL_1));
            }
            FormUrlEncodedContent content = new FormUrlEncodedContent(parameters);
            string deviceClaimUrl = string.Format("https://{0}:{1}/device_claim/v1/Claim", info.hostname, info.zendafenPort);
            ZendafenAPIRequest req = new ZendafenAPIRequest(info.zendafenToken, callback)
            {
                accessUrl = deviceClaimUrl
            };
            req.post(content);
            return req;
        }

        public static httpBaseRequest getDeviceName(FCInfo info, httpBaseRequest.requestHandler callback = null)
        {
            // getDeviceName, getSerialNum and getActiveMonitor construct the request with only the
            // callback, so no token goes with them, while setDeviceName passes info.zendafenToken.
            string deviceNameUrl = string.Format("https://{0}:{1}/device_name/v1/DEVNAME/GET", info.hostname, info.zendafenPort);
            ZendafenAPIRequest req = new ZendafenAPIRequest(callback)
            {
                accessUrl = deviceNameUrl
            };
            req.get();
            return req;
        }

        public static httpBaseRequest setDeviceName(FCInfo info, string deviceName, httpBaseRequest.requestHandler callback = null)
        {
            // deviceName is posted as devname to DEVNAME/SET, the counterpart of the DEVNAME/GET
            // path that getDeviceName reads with a plain GET.
            List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>> {
                new KeyValuePair<string, string>("devname", deviceName)
            };
            FormUrlEncodedContent content = new FormUrlEncodedContent(parameters);
            string deviceNameUrl = string.Format("https://{0}:{1}/device_name/v1/DEVNAME/SET", info.hostname, info.zendafenPort);
            ZendafenAPIRequest req = new ZendafenAPIRequest(info.zendafenToken, callback)
            {
                accessUrl = deviceNameUrl
            };
            req.post(content);
            return req;
        }

        public static httpBaseRequest getSerialNum(FCInfo info, httpBaseRequest.requestHandler callback = null)
        {
            // Shares the device_name/v1 prefix with getDeviceName but reads SN/GET, again as a
            // token-less GET with no body.
            string deviceNameUrl = string.Format("https://{0}:{1}/device_name/v1/SN/GET", info.hostname, info.zendafenPort);
            ZendafenAPIRequest req = new ZendafenAPIRequest(callback)
            {
                accessUrl = deviceNameUrl
            };
            req.get();
            return req;
        }

        public static httpBaseRequest getActiveMonitor(FCInfo info, httpBaseRequest.requestHandler callback = null)
        {
            string activeMonitorUrl = string.Format("https://{0}:{1}/device_info/v1/ActivityMonitor", info.hostname, info.zendafenPort);
            ZendafenAPIRequest req = new ZendafenAPIRequest(callback)
            {
                accessUrl = activeMonitorUrl
            };
            req.get();
            return req;
        }

        public static httpBaseRequest changeOwnerEmail(FCInfo info, string email, string code, httpBaseRequest.requestHandler callback = null)
        {
            List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>>();
            // email and code are each added only when non-empty. A call may therefore send email
            // alone, code alone, both, or an empty form when neither is given.
            if ((email != null) && (email.Length > 0))
            {
                parameters.Add(new KeyValuePair<string, string>("email", email));
            }
            if ((code != null) && (code.Length > 0))
            {
                parameters.Add(new KeyValuePair<string, string>("code", code));
            }
            FormUrlEncodedContent content = new FormUrlEncodedContent(parameters);
            string changeOwnerEmailUrl = string.Format("https://{0}:{1}/user/v1/CHGOWNEREMAIL3", info.hostname, info.zendafenPort);
            ZendafenAPIRequest req = new ZendafenAPIRequest(info.zendafenToken, callback)
            {
                accessUrl = changeOwnerEmailUrl
            };
            req.post(content);
            return req;
        }

        public static httpBaseRequest getEventListNotify(FCInfo info, httpBaseRequest.requestHandler callback = null)
        {
            List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>>();
            // timestamps=1 is added only when info.release is at least FCInfo.FW_VER_TSEVENT_API.
            // Below that version the POST goes out with an empty form.
            if (info.release >= FCInfo.FW_VER_TSEVENT_API)
            {
                parameters.Add(new KeyValuePair<string, string>("timestamps", "1"));
            }
            FormUrlEncodedContent content = new FormUrlEncodedContent(parameters);
            string getNotifyListUrl = string.Format("https://{0}:{1}/event/v1/LISTNOTIFY", info.hostname, info.zendafenPort);
            ZendafenAPIRequest req = new ZendafenAPIRequest(info.zendafenToken, callback)
            {
                accessUrl = getNotifyListUrl
            };
            req.post(content);
            return req;
        }

        public static httpBaseRequest setCursor(FCInfo info, httpBaseRequest.requestHandler callback = null)
        {
            // setCursor posts an empty form with the session token; the SETCURSOR path is the only
            // thing that distinguishes this call.
            List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>>();
            FormUrlEncodedContent content = new FormUrlEncodedContent(parameters);
            string setCursorUrl = string.Format("https://{0}:{1}/event/v1/SETCURSOR", info.hostname, info.zendafenPort);
            ZendafenAPIRequest req = new ZendafenAPIRequest(info.zendafenToken, callback)
            {
                accessUrl = setCursorUrl
            };
            req.post(content);
            return req;
        }

        public static httpBaseRequest delAllEventMsg(FCInfo info, httpBaseRequest.requestHandler callback = null)
        {
            // An empty form to DEL_MSG. delEventMsgByID and delAlbumMsgByID post to the same path,
            // so the form contents are the only difference among the three calls.
            List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>>();
            FormUrlEncodedContent content = new FormUrlEncodedContent(parameters);
            string delAllNotifyMsgUrl = string.Format("https://{0}:{1}/event/v1/DEL_MSG", info.hostname, info.zendafenPort);
            ZendafenAPIRequest req = new ZendafenAPIRequest(info.zendafenToken, callback)
            {
                accessUrl = delAllNotifyMsgUrl
            };
            req.post(content);
            return req;
        }

        public static httpBaseRequest delEventMsgByID(FCInfo info, string msgKey, string msgValue, httpBaseRequest.requestHandler callback = null)
        {
            // The field name is the caller's msgKey, so msgKey id with msgValue 42 posts id=42.
            // The key is not checked here for null, emptiness or a clash with other fields.
            List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>> {
                new KeyValuePair<string, string>(msgKey, msgValue)
            };
            FormUrlEncodedContent content = new FormUrlEncodedContent(parameters);
            string setCursorUrl = string.Format("https://{0}:{1}/event/v1/DEL_MSG", info.hostname, info.zendafenPort);
            ZendafenAPIRequest req = new ZendafenAPIRequest(info.zendafenToken, callback)
            {
                accessUrl = setCursorUrl
            };
            req.post(content);
            return req;
        }

        public static httpBaseRequest delAlbumMsgByID(FCInfo info, string albumId, string msgId, httpBaseRequest.requestHandler callback = null)
        {
            // albumId is sent as album_id and msgId as comment_uid, in that order, to the shared
            // DEL_MSG path.
            List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>> {
                new KeyValuePair<string, string>("album_id", albumId),
                new KeyValuePair<string, string>("comment_uid", msgId)
            };
            FormUrlEncodedContent content = new FormUrlEncodedContent(parameters);
            string setCursorUrl = string.Format("https://{0}:{1}/event/v1/DEL_MSG", info.hostname, info.zendafenPort);
            ZendafenAPIRequest req = new ZendafenAPIRequest(info.zendafenToken, callback)
            {
                accessUrl = setCursorUrl
            };
            req.post(content);
            return req;
        }

        /// <summary>
        /// Returns the fbfileop TrashList result when ZendafenMisc.isFileBaseOP says so, and
        /// otherwise uses the older fcuser Trashcan endpoint. The callback is passed through either
        /// way.
        /// </summary>
        public static httpBaseRequest getTrashCanList(FCInfo info, httpBaseRequest.requestHandler callback = null)
        {
            // isFileBaseOP is called with an empty path argument. When it returns true, the
            // request from getTrashCanList2 is returned and no Trashcan request is built.
            if (ZendafenMisc.isFileBaseOP(info, ""))
            {
                return getTrashCanList2(info, callback);
            }
            List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>>();
            FormUrlEncodedContent content = new FormUrlEncodedContent(parameters);
            string fetchTrashCanUrl = string.Format("https://{0}:{1}/fcuser/v1/Trashcan", info.hostname, info.zendafenPort);
            ZendafenAPIRequest req = new ZendafenAPIRequest(info.zendafenToken, callback)
            {
                accessUrl = fetchTrashCanUrl
            };
            req.post(content);
            return req;
        }

        public static httpBaseRequest getTrashCanList2(FCInfo info, httpBaseRequest.requestHandler callback = null)
        {
            // Calling getTrashCanList2 directly skips the isFileBaseOP check; it always posts an
            // empty form to fbfileop/v1/TrashList.
            List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>>();
            FormUrlEncodedContent content = new FormUrlEncodedContent(parameters);
            string fetchTrashCanUrl = string.Format("https://{0}:{1}/fbfileop/v1/TrashList", info.hostname, info.zendafenPort);
            ZendafenAPIRequest req = new ZendafenAPIRequest(info.zendafenToken, callback)
            {
                accessUrl = fetchTrashCanUrl
            };
            req.post(content);
            return req;
        }

        public static httpBaseRequest trashRestore(FCInfo info, string trashID, httpBaseRequest.requestHandler callback = null)
        {
            // A null or empty trashID returns null without building a request. trashRestore and
            // trashDelete share this check and the id field, and differ only in the path.
            if ((trashID == null) || (trashID.Length == 0))
            {
                return null;
            }
            List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>> {
                new KeyValuePair<string, string>("id", trashID)
            };
            FormUrlEncodedContent content = new FormUrlEncodedContent(parameters);
            string trashRestoreUrl = string.Format("https://{0}:{1}/fbfileop/v1/TrashRestore", info.hostname, info.zendafenPort);
            ZendafenAPIRequest req = new ZendafenAPIRequest(info.zendafenToken, callback)
            {
                accessUrl = trashRestoreUrl
            };
            req.post(content);
            return req;
        }

        public static httpBaseRequest trashDelete(FCInfo info, string trashID, httpBaseRequest.requestHandler callback = null)
        {
            // Same guard as trashRestore, so callers get null and no callback when trashID is
            // missing.
            if ((trashID == null) || (trashID.Length == 0))
            {
                return null;
            }
            List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>> {
                new KeyValuePair<string, string>("id", trashID)
            };
            FormUrlEncodedContent content = new FormUrlEncodedContent(parameters);
            string trashDeleteUrl = string.Format("https://{0}:{1}/fbfileop/v1/TrashDelete", info.hostname, info.zendafenPort);
            ZendafenAPIRequest req = new ZendafenAPIRequest(info.zendafenToken, callback)
            {
                accessUrl = trashDeleteUrl
            };
            req.post(content);
            return req;
        }

        /// <summary>
        /// permission true maps to rw and false to ro. The path is rewritten by
        /// ZendafenMisc.getZendafenPath before it is sent.
        /// </summary>
        public static httpBaseRequest shareFile(string filePath, string userName, bool permission, FCInfo info, httpBaseRequest.requestHandler callback = null)
        {
            string permStr = permission ? "rw" : "ro";
            // getZendafenPath is called with true as its third argument in each of shareFile,
            // shareUpdate, shareBreak and getAnonymousSharedLink, so all four send the path in the
            // same rewritten form.
            List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>> {
                new KeyValuePair<string, string>("action", "add"),
                new KeyValuePair<string, string>("path", ZendafenMisc.getZendafenPath(info, filePath, true)),
                new KeyValuePair<string, string>("to_user", userName),
                new KeyValuePair<string, string>("permission", permStr)
            };
            FormUrlEncodedContent content = new FormUrlEncodedContent(parameters);
            string addFileToFav = string.Format("https://{0}:{1}/fbuser/v1/ShareOp", info.hostname, info.zendafenPort);
            ZendafenAPIRequest req = new ZendafenAPIRequest(info.zendafenToken, callback)
            {
                accessUrl = addFileToFav
            };
            req.post(content);
            return req;
        }

        public static httpBaseRequest shareUpdate(string filePath, string userName, bool permission, FCInfo info, httpBaseRequest.requestHandler callback = null)
        {
            string permStr = permission ? "rw" : "ro";
            // Posts the same four fields as shareFile, with action add and the same rw or ro
            // mapping, to ShareOp.
            List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>> {
                new KeyValuePair<string, string>("action", "add"),
                new KeyValuePair<string, string>("path", ZendafenMisc.getZendafenPath(info, filePath, true)),
                new KeyValuePair<string, string>("to_user", userName),
                new KeyValuePair<string, string>("permission", permStr)
            };
            FormUrlEncodedContent content = new FormUrlEncodedContent(parameters);
            string addFileToFav = string.Format("https://{0}:{1}/fbuser/v1/ShareOp", info.hostname, info.zendafenPort);
            ZendafenAPIRequest req = new ZendafenAPIRequest(info.zendafenToken, callback)
            {
                accessUrl = addFileToFav
            };
            req.post(content);
            return req;
        }

        public static httpBaseRequest shareBreak(string filePath, string userName, bool permission, FCInfo info, httpBaseRequest.requestHandler callback = null)
        {
            string permStr = permission ? "rw" : "ro";
            // Uses action del where shareFile uses add. The permission flag is still mapped to rw
            // or ro and included in the form.
            List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>> {
                new KeyValuePair<string, string>("action", "del"),
                new KeyValuePair<string, string>("path", ZendafenMisc.getZendafenPath(info, filePath, true)),
                new KeyValuePair<string, string>("to_user", userName),
                new KeyValuePair<string, string>("permission", permStr)
            };
            FormUrlEncodedContent content = new FormUrlEncodedContent(parameters);
            string addFileToFav = string.Format("https://{0}:{1}/fbuser/v1/ShareOp", info.hostname, info.zendafenPort);
            ZendafenAPIRequest req = new ZendafenAPIRequest(info.zendafenToken, callback)
            {
                accessUrl = addFileToFav
            };
            req.post(content);
            return req;
        }

        public static httpBaseRequest easyLinkGenerate(FCInfo info, string userID, httpBaseRequest.requestHandler callback = null)
        {
            // userID is posted as id with the session token; this is the only call in this class
            // on the elink v2 path.
            List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>> {
                new KeyValuePair<string, string>("id", userID)
            };
            FormUrlEncodedContent content = new FormUrlEncodedContent(parameters);
            string easyLinkGenerate = string.Format("https://{0}:{1}/elink/v2/USER", info.hostname, info.zendafenPort);
            ZendafenAPIRequest req = new ZendafenAPIRequest(info.zendafenToken, callback)
            {
                accessUrl = easyLinkGenerate
            };
            req.post(content);
            return req;
        }

        public static httpBaseRequest getAnonymousSharedLink(FCInfo info, string filePath, string password, string expirationDate, httpBaseRequest.requestHandler callback = null)
        {
            // object carries the rewritten path, while pwd and exp are sent exactly as given with
            // no check for null or empty, so the format of expirationDate is left to the caller.
            List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>> {
                new KeyValuePair<string, string>("object", ZendafenMisc.getZendafenPath(info, filePath, true)),
                new KeyValuePair<string, string>("pwd", password),
                new KeyValuePair<string, string>("exp", expirationDate)
            };
            FormUrlEncodedContent content = new FormUrlEncodedContent(parameters);
            string addFileToFav = string.Format("https://{0}:{1}/file_sharing/v1/GetShareLink", info.hostname, info.zendafenPort);
            ZendafenAPIRequest req = new ZendafenAPIRequest(info.zendafenToken, callback)
            {
                accessUrl = addFileToFav
            };
            req.post(content);
            return req;
        }

        public static httpBaseRequest getAlbumAnonymousSharedLink(FCInfo info, string albumId, string password, string expirationDate, httpBaseRequest.requestHandler callback = null)
        {
            // Posts to the same GetShareLink path as getAnonymousSharedLink but names the target
            // with album_id instead of object; pwd and exp are sent unchecked in the same way.
            List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>> {
                new KeyValuePair<string, string>("album_id", albumId),
                new KeyValuePair<string, string>("pwd", password),
                new KeyValuePair<string, string>("exp", expirationDate)
            };
            FormUrlEncodedContent content = new FormUrlEncodedContent(parameters);
            string getAlbumLinkUrl = string.Format("https://{0}:{1}/file_sharing/v1/GetShareLink", info.hostname, info.zendafenPort);
            ZendafenAPIRequest req = new ZendafenAPIRequest(info.zendafenToken, callback)
            {
                accessUrl = getAlbumLinkUrl
            };
            req.post(content);
            return req;
        }

        public static httpBaseRequest getAllAnonymousSharedLink(FCInfo info, httpBaseRequest.requestHandler callback = null)
        {
            // An empty form to AllShareLink; info supplies the host, port and session token, and
            // it is the only input to this call.
            List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>>();
            FormUrlEncodedContent content = new FormUrlEncodedContent(parameters);
            string addFileToFav = string.Format("https://{0}:{1}/file_sharing/v1/AllShareLink", info.hostname, info.zendafenPort);
            ZendafenAPIRequest req = new ZendafenAPIRequest(info.zendafenToken, callback)
            {
                accessUrl = addFileToFav
            };
            req.post(content);
            return req;
        }

        /// <summary>
        /// The token here is the share-link token named in the form, not info.zendafenToken, which
        /// authorizes the request.
        /// </summary>
        public static httpBaseRequest deleteAnonymousSharedLink(FCInfo info, string token, httpBaseRequest.requestHandler callback = null)
        {
            List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>> {
                new KeyValuePair<string, string>("token", token)
            };
            FormUrlEncodedContent content = new FormUrlEncodedContent(parameters);
            string delSharedLinkUrl = string.Format("https://{0}:{1}/file_sharing/v1/DelShareLink", info.hostname, info.zendafenPort);
            ZendafenAPIRequest req = new ZendafenAPIRequest(info.zendafenToken, callback)
            {
                accessUrl = delSharedLinkUrl
            };
            req.post(content);
            return req;
        }
    }
}
