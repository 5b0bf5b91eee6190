using CommonClass;
using System.Collections.Generic;
using System.Configuration;
using System.Net.Http;

namespace SyvoTra.Module.httpAPI
{
    /// <summary>
    /// Static wrappers for the account cloud: sign-up and reset codes, the account-to-device
    /// mapping and the connection table. Every call POSTs a form (getSWversion GETs a file) and
    /// reports only through the callback, with the same JSON handling as the device calls.
    /// </summary>
    public static class PubAPI
    {
        /// <summary>
        /// The cloud's address. The appSettings key PubAPIBaseUrl in the program's App.config
        /// replaces it, for example with https://127.0.0.1:port for a local server.
        /// </summary>
        private static readonly string PUBAPI_BASE_URL = "https://cloud.vendor.example";
        private static readonly string PUBAPI_BASE_URL_KEY = "PubAPIBaseUrl";

        /// <summary>
        /// Reads the setting on every call, so a changed App.config value takes effect once the
        /// section is refreshed.
        /// </summary>
        private static string getBaseUrl()
        {
            string baseUrl = ConfigurationManager.AppSettings[PUBAPI_BASE_URL_KEY];
            if (baseUrl == null || baseUrl == "")
            {
                baseUrl = PUBAPI_BASE_URL;
            }
            return baseUrl.TrimEnd('/');
        }

        private static httpBaseRequest postForm(string action, List<KeyValuePair<string, string>> parameters, httpBaseRequest.requestHandler callback)
        {
            FormUrlEncodedContent content = new FormUrlEncodedContent(parameters);
            string url = string.Format("{0}/pubapi/v1/{1}", getBaseUrl(), action);
            PubAPIRequest req = new PubAPIRequest(callback)
            {
                accessUrl = url
            };
            req.post(content);
            return req;
        }

        /// <summary>
        /// rtn 0 means the e-mail has an account; the reply then carries encstr and euid_list.
        /// </summary>
        public static httpBaseRequest getMapConnTableFromEmail(string email, httpBaseRequest.requestHandler callback = null)
        {
            List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>> {
                new KeyValuePair<string, string>("email", email)
            };
            return postForm("GetMapConnTable", parameters, callback);
        }

        /// <summary>
        /// A repeat within the wait time answers with debug "ignore request".
        /// </summary>
        public static httpBaseRequest sendValidateEmail(string email, httpBaseRequest.requestHandler callback = null)
        {
            List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>> {
                new KeyValuePair<string, string>("email", email)
            };
            return postForm("SendValidateEmail", parameters, callback);
        }

        /// <summary>
        /// A right code answers rtn 0 and status "auth ok".
        /// </summary>
        public static httpBaseRequest validatedEmail(string email, string code, httpBaseRequest.requestHandler callback = null)
        {
            List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>> {
                new KeyValuePair<string, string>("email", email),
                new KeyValuePair<string, string>("code", code)
            };
            return postForm("ValidateEmail", parameters, callback);
        }

        /// <summary>
        /// Binds the e-mail to the device user info.ownerId / info.username once the code checks.
        /// isOwner is true when a new device is claimed with the e-mail as owner, false when a user
        /// of an existing device (EZLink) is bound.
        /// </summary>
        public static httpBaseRequest validatedCodeMapping(FCInfo info, string email, string code, bool isOwner, httpBaseRequest.requestHandler callback = null)
        {
            List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>> {
                new KeyValuePair<string, string>("owner_id", info.ownerId),
                new KeyValuePair<string, string>("username", info.username),
                new KeyValuePair<string, string>("email", email),
                new KeyValuePair<string, string>("code", code),
                new KeyValuePair<string, string>("is_owner", isOwner ? "1" : "0")
            };
            return postForm("ValidateCodeMapping", parameters, callback);
        }

        public static httpBaseRequest sendResetPasswordEmail(string email, httpBaseRequest.requestHandler callback = null)
        {
            List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>> {
                new KeyValuePair<string, string>("email", email)
            };
            return postForm("SendResetPasswordEmail", parameters, callback);
        }

        public static httpBaseRequest validatedRestPasswordEmail(string email, string code, httpBaseRequest.requestHandler callback = null)
        {
            List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>> {
                new KeyValuePair<string, string>("email", email),
                new KeyValuePair<string, string>("code", code)
            };
            return postForm("ValidateResetPasswordEmail", parameters, callback);
        }

        /// <summary>
        /// code is the reset code that validatedRestPasswordEmail accepted.
        /// </summary>
        public static httpBaseRequest resetNewPassword(string email, string password, string code, httpBaseRequest.requestHandler callback = null)
        {
            List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>> {
                new KeyValuePair<string, string>("email", email),
                new KeyValuePair<string, string>("password", password),
                new KeyValuePair<string, string>("code", code)
            };
            return postForm("ResetPassword", parameters, callback);
        }

        /// <summary>
        /// The reply's email is the account bound to info.ownerId / info.username, "" when none.
        /// </summary>
        public static httpBaseRequest getMappingInfo(FCInfo info, httpBaseRequest.requestHandler callback = null)
        {
            List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>> {
                new KeyValuePair<string, string>("owner_id", info.ownerId),
                new KeyValuePair<string, string>("username", info.username)
            };
            return postForm("GetMappingInfo", parameters, callback);
        }

        /// <summary>
        /// The devices of info.ownerId / info.username come back in the list "euid".
        /// </summary>
        public static httpBaseRequest getConnectionTable(FCInfo info, httpBaseRequest.requestHandler callback = null)
        {
            List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>> {
                new KeyValuePair<string, string>("owner_id", info.ownerId),
                new KeyValuePair<string, string>("username", info.username)
            };
            return postForm("GetConnTable", parameters, callback);
        }

        /// <summary>
        /// Asks the cloud to set the password of the device user on the device with this MAC
        /// address; rtn 0 and status "ok" mean done.
        /// </summary>
        public static httpBaseRequest resetOneDeviceNewPassword(string macAddr, string password, string username, httpBaseRequest.requestHandler callback = null)
        {
            List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>> {
                new KeyValuePair<string, string>("mac", macAddr),
                new KeyValuePair<string, string>("password", password),
                new KeyValuePair<string, string>("username", username)
            };
            return postForm("ResetDevicePassword", parameters, callback);
        }

        /// <summary>
        /// Saves the published program version text to tmpFile; the callback runs once the file is
        /// written, or with FC-Fault when nothing arrived.
        /// </summary>
        public static httpBaseRequest getSWversion(string tmpFile, httpBaseRequest.requestHandler callback = null)
        {
            string url = string.Format("{0}/pubapi/v1/SWVersion", getBaseUrl());
            PubAPIRequest req = new PubAPIRequest(callback)
            {
                accessUrl = url
            };
            req.getAndSave(tmpFile);
            return req;
        }
    }
}
