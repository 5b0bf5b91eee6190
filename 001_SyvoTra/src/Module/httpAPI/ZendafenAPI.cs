/*
 * Sends the client side of the cloud backup binding flow for Google Drive and Dropbox to the
 * active server's FC_Zendafen endpoints. Each method builds an httpDataRequest from the FCInfo it
 * is given and collects the body fields into a list of JProperty. It takes the target URI from
 * ZendafenAPIURL, posts it with sendRequsetUTF8, and passes the caller's callback through
 * unchanged. The expected order for each provider is: list bound accounts, request authorization,
 * bind with the returned authorization code, then start auto sync. Google Drive's sync flag
 * travels in the URI path, while Dropbox's travels in the body.
 */
using System.Windows;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using System.Net.Http.Headers;
using CommonClass;
using SyvoTra.Helpers;
using SyvoTra.Model;
using SyvoTra.Module.PublicCloudMgr;


namespace SyvoTra.Module.httpAPI
{
    /// <summary>
    /// Static wrappers that POST to the server's FC_Zendafen backup endpoints. Every call returns at
    /// once and reports only through the callback.
    /// </summary>
    public class ZendafenAPI
    {

        #region GoogleDrive
        // google drive
        public static void listGoogleDriveBindList(FCInfo connectionInfo,httpBaseRequest.requestHandler callback) {
            // No body fields are needed; the URI alone selects the provider and the action.
            httpDataRequest request = new httpDataRequest(connectionInfo);
            List<JProperty> parameter = new List<JProperty>() {
            };
            request.sendRequsetUTF8(ZendafenAPIURL.listGoogleDriveBindList_Url(), CommonClass.httpBaseRequest.HttpMethodKind.Post, parameter, callback);
        }

        /// <summary>
        /// Posts an empty body to the same URI that bindGoogleDriveAccount uses, so the two
        /// requests differ only by the authorization_code field.
        /// </summary>
        public static void authGoogleDrive(FCInfo connectionInfo, httpBaseRequest.requestHandler callback)
        {
            httpDataRequest request = new httpDataRequest(connectionInfo);
            List<JProperty> parameter = new List<JProperty>() {
            };
            request.sendRequsetUTF8(ZendafenAPIURL.authGoogleDrive_Url(), CommonClass.httpBaseRequest.HttpMethodKind.Post, parameter, callback);
        }

        /// <summary>
        /// code is sent unchanged in the authorization_code field; the page view model's
        /// bindAccount filters out empty and "denied" codes before this is reached.
        /// </summary>
        public static void bindGoogleDriveAccount(FCInfo connectionInfo,string code, httpBaseRequest.requestHandler callback)
        {
            httpDataRequest request = new httpDataRequest(connectionInfo);
            List<JProperty> parameter = new List<JProperty>() {
                new JProperty("authorization_code", code)
            };
            request.sendRequsetUTF8(ZendafenAPIURL.authGoogleDriveCode_Url(), CommonClass.httpBaseRequest.HttpMethodKind.Post, parameter, callback);
        }

        public static void startGoogleDriveSync(FCInfo connectionInfo, string email, httpBaseRequest.requestHandler callback)
        {
            httpDataRequest request = new httpDataRequest(connectionInfo);
            List<JProperty> parameter = new List<JProperty>() {
            };
            // ""+1 yields the string "1", which becomes the last path segment after
            // start_auto_sync; the email also goes into the path, so the body stays empty.
            request.sendRequsetUTF8(ZendafenAPIURL.setDriveSyncAuto_Url(email, ""+1), CommonClass.httpBaseRequest.HttpMethodKind.Post, parameter, callback);
        }
        #endregion

        #region DropBox

        // DropBox
        public static void listDropBoxBindList(FCInfo connectionInfo, httpBaseRequest.requestHandler callback)
        {
            httpDataRequest request = new httpDataRequest(connectionInfo);
            List<JProperty> parameter = new List<JProperty>() {
            };
            request.sendRequsetUTF8(ZendafenAPIURL.listDropBoxBindList_Url(), CommonClass.httpBaseRequest.HttpMethodKind.Post, parameter, callback);
        }

        /// <summary>
        /// As with the Google Drive pair, this and bindDropBoxAccount post to identical URIs and
        /// are told apart only by the presence of authorization_code.
        /// </summary>
        public static void authDropBox(FCInfo connectionInfo, httpBaseRequest.requestHandler callback)
        {
            httpDataRequest request = new httpDataRequest(connectionInfo);
            List<JProperty> parameter = new List<JProperty>() {
            };
            request.sendRequsetUTF8(ZendafenAPIURL.authDropBox_Url(), CommonClass.httpBaseRequest.HttpMethodKind.Post, parameter, callback);
        }

        public static void bindDropBoxAccount(FCInfo connectionInfo, string code, httpBaseRequest.requestHandler callback)
        {
            httpDataRequest request = new httpDataRequest(connectionInfo);
            List<JProperty> parameter = new List<JProperty>() {
                new JProperty("authorization_code", code)
            };
            request.sendRequsetUTF8(ZendafenAPIURL.authDropBoxCode_Url(), CommonClass.httpBaseRequest.HttpMethodKind.Post, parameter, callback);
        }

        /// <summary>
        /// Fixes both body fields at 1; startDropBoxSyncV3 posts to the same URI but takes
        /// synclastdays from its queryDay argument.
        /// </summary>
        public static void startDropBoxSync(FCInfo connectionInfo, string email, httpBaseRequest.requestHandler callback)
        {
            httpDataRequest request = new httpDataRequest(connectionInfo);
            List<JProperty> parameter = new List<JProperty>() {
                new JProperty("newauto_en", 1),
                new JProperty("synclastdays", 1)
            };
            request.sendRequsetUTF8(ZendafenAPIURL.setDropBoxSyncAuto_Url(email), CommonClass.httpBaseRequest.HttpMethodKind.Post, parameter, callback);
        }

        public static void startDropBoxSyncV3(FCInfo connectionInfo, string email,int queryDay, httpBaseRequest.requestHandler callback)
        {
            httpDataRequest request = new httpDataRequest(connectionInfo);
            // queryDay is passed through with no range check, so zero or negative values reach the
            // server as given.
            List<JProperty> parameter = new List<JProperty>() {
                new JProperty("newauto_en", 1),
                new JProperty("synclastdays", queryDay)
            };
            request.sendRequsetUTF8(ZendafenAPIURL.setDropBoxSyncAuto_Url(email), CommonClass.httpBaseRequest.HttpMethodKind.Post, parameter, callback);
        }

        #endregion
    }
}
