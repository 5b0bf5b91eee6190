/*
 * Wraps HTTPS calls to a box's service: binding, pausing and resuming the Dropbox sync of an
 * account email, and discovering, listing, adding, configuring, backing up and removing cameras.
 * The methods are static and keep no state of their own; each reads the hostname, port and token
 * from the FCInfo passed in. The account calls post form-encoded email fields, the camera writes
 * post a JSON object keyed by the camera UID, and the two listing calls are GETs with no body.
 * Results come back through the callback given to the request.
 */
using CommonClass;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Net.Http;

namespace SyvoTra.Module.httpAPI
{
    public partial class ZendafenAPI
    {
		/// <summary>
		/// Each request method builds the URL from the box hostname and zendafenPort, attaches
		/// zendafenToken, starts the request and returns the request object, so the caller can keep
		/// hold of it while the callback reports the result.
		/// </summary>
		public static httpBaseRequest stopDropBoxBind(FCInfo info, string email, httpBaseRequest.requestHandler callback = null)
		{
			// The Dropbox endpoints take a form body with a single email field, unlike the camera
			// endpoints further down, which take JSON.
			FormUrlEncodedContent content = new FormUrlEncodedContent(new List<KeyValuePair<string, string>>{new KeyValuePair<string, string>("email", email)});

			string url = string.Format("https://{0}:{1}/dropbox_api/v1/UNBIND_ACCOUNT", info.hostname, info.zendafenPort);

			ZendafenAPIRequest r = new ZendafenAPIRequest(info.zendafenToken, callback);
			r.accessUrl = url;
			r.post(content);

			return r;
		}

        /// <summary>
        /// The body is the same as in stopDropBoxBind; only the path differs, so pause and resume
        /// act on the account named by the email.
        /// </summary>
        public static httpBaseRequest pauseDropBoxSync(FCInfo info, string email, httpBaseRequest.requestHandler callback = null)
        {
            FormUrlEncodedContent content = new FormUrlEncodedContent(new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("email", email) });

            string url = string.Format("https://{0}:{1}/dropbox_api/v1/ACCOUNT_PAUSE", info.hostname, info.zendafenPort);

            ZendafenAPIRequest r = new ZendafenAPIRequest(info.zendafenToken, callback);
            r.accessUrl = url;
            r.post(content);

            return r;
        }

        public static httpBaseRequest resumeDropBoxSync(FCInfo info, string email, httpBaseRequest.requestHandler callback = null)
        {
            FormUrlEncodedContent content = new FormUrlEncodedContent(new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("email", email) });

            string url = string.Format("https://{0}:{1}/dropbox_api/v1/ACCOUNT_RESUME", info.hostname, info.zendafenPort);

            ZendafenAPIRequest r = new ZendafenAPIRequest(info.zendafenToken, callback);
            r.accessUrl = url;
            r.post(content);

            return r;
        }

        public static httpBaseRequest getCamList (FCInfo info, httpBaseRequest.requestHandler callback = null)
        {
			// This is a GET, so nothing beyond the token identifies the caller, and the returned
			// list is whatever the box discovers.
			string url = string.Format ("https://{0}:{1}/cam/discovery", info.hostname, info.zendafenPort);

			ZendafenAPIRequest r = new ZendafenAPIRequest(info.zendafenToken, callback);
			r.accessUrl = url;
			r.get ();

			return r;
        }

		public static httpBaseRequest getAddedCamList (FCInfo info, httpBaseRequest.requestHandler callback = null)
		{
			// Only the username "owner" may list added cameras; for any other user no request is
			// made, null is returned and the callback is never handed over, so callers must check
			// for null before using the result.
			if(info.username != "owner"){
				return null;
			}
				
			string url = string.Format ("https://{0}:{1}/cam/list", info.hostname, info.zendafenPort);

			ZendafenAPIRequest r = new ZendafenAPIRequest(info.zendafenToken, callback);
			r.accessUrl = url;
			r.get ();

			return r;
		}

		public static httpBaseRequest addCam(FCInfo info, string camID, string account, string password, string xaddr, httpBaseRequest.requestHandler callback = null)
		{
			var url = string.Format ("https://{0}:{1}/cam/addition", info.hostname, info.zendafenPort);


			var r = new ZendafenAPIRequest(info.zendafenToken, callback);

			// On a JObject used through dynamic, each assigned property becomes a JSON key spelled
			// exactly as written, so the mixed casing here (UID, Account, password, XAddr) is what
			// the box receives.
			dynamic json = new JObject();
			json.UID = camID;
			json.Account = account;
			json.password = password;
			json.XAddr = xaddr;
			r.accessUrl = url;
			r.post (json);

			return r;
		}

		public static httpBaseRequest setCamName(FCInfo info, string camID, string name, httpBaseRequest.requestHandler callback = null)
		{
			// setCamName, setDays and setQuality all post to /cam/setup with the UID and one other
			// field, so each call changes a single setting and the box tells them apart by the key
			// that is present.
			var url = string.Format ("https://{0}:{1}/cam/setup", info.hostname, info.zendafenPort);

			var r = new ZendafenAPIRequest(info.zendafenToken, callback);

			dynamic json = new JObject();
			json.UID = camID;
			json.Name = name;
			r.accessUrl = url;
			r.post (json);

			return r;
		}

		public static httpBaseRequest setDays(FCInfo info, string camID, int days, httpBaseRequest.requestHandler callback = null)
		{
			var url = string.Format ("https://{0}:{1}/cam/setup", info.hostname, info.zendafenPort);

			var r = new ZendafenAPIRequest(info.zendafenToken, callback);

			dynamic json = new JObject();
			json.UID = camID;
			// Days is sent as a JSON number, not a string, because the JObject keeps the int type.
			json.Days = days;
			r.accessUrl = url;
			r.post (json);

			return r;
		}

		public static httpBaseRequest setQuality(FCInfo info, string camID, int type, httpBaseRequest.requestHandler callback = null)
		{
			var url = string.Format ("https://{0}:{1}/cam/setup", info.hostname, info.zendafenPort);

			var r = new ZendafenAPIRequest(info.zendafenToken, callback);

			dynamic json = new JObject();
			json.UID = camID;
			json.Quality = type;
			r.accessUrl = url;
			r.post (json);

			return r;
		}

		public static httpBaseRequest startbackup(FCInfo info, string camID, httpBaseRequest.requestHandler callback = null)
		{
			var url = string.Format ("https://{0}:{1}/cam/startbackup", info.hostname, info.zendafenPort);
			
			ZendafenAPIRequest r = new ZendafenAPIRequest(info.zendafenToken, callback);
			// Only the UID is sent; the box is told which camera to back up and nothing else.
			dynamic json = new JObject();
			json.UID = camID;
			r.accessUrl = url;
			r.post (json);
				
			
			return r;
		}

		public static httpBaseRequest removeCam(FCInfo info, string camID, httpBaseRequest.requestHandler callback = null)
		{
			var url = string.Format ("https://{0}:{1}/cam/deletion", info.hostname, info.zendafenPort);


			var r = new ZendafenAPIRequest(info.zendafenToken, callback);

			// As with startbackup, the UID alone identifies the camera to delete from the box's
			// list.
			dynamic json = new JObject();
			json.UID = camID;
			r.accessUrl = url;
			r.post (json);


			return r;
		}
    }
}
