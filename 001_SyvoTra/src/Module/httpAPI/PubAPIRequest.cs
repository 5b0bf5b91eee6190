/*
 * Uploads a local file to an HTTP endpoint with PUT, reports progress as a whole-number
 * percentage, and hands the outcome to the request callback as a JObject. putForUpload starts the
 * upload on its own WebClient and subscribes the completion and progress handlers to it. On error
 * or cancellation, the completion handler writes marker entries into that client's Headers. The
 * task continuation then reads those markers back to build the failure object. Progress state
 * lives in the public fields, which chunked callers set before each part.
 */
using CommonClass;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

using System.Net;
using ZetaLongPaths;
using static SyvoTra.Helpers.Utilities;
using System.IO.Compression;
using System.Windows;
using Microsoft.Win32;
using System.Linq;
using SyvoTra.Helpers;
using Newtonsoft.Json;

namespace SyvoTra.Module.httpAPI
{
    public class PubAPIRequest : httpBaseRequest
    {
        /// <summary>
        /// Total byte length of the file being sent; putForUpload sets it, and it is the
        /// denominator for the chunked percentage.
        /// </summary>
        public long requestFileSize = 0;
        /// <summary>
        /// In chunked mode, the bytes already sent by earlier parts, and processingSize is the size
        /// of the part now in flight.
        /// </summary>
        public long processedSize = 0;
        public bool isChunk = false;
        public long processingSize = 0;
        /// <summary>
        /// Last percentage reported; starting at 0 means a first progress event of 0% is not
        /// forwarded.
        /// </summary>
        public int processPercentage;
        public PubAPIRequest()
        {
        }

        public PubAPIRequest(requestHandler callBack)
        {
            // Uses += so the callback is added to any handlers already attached, not put in place
            // of them.
            this.requestCallback += callBack;
        }

        public void setHeaders(Dictionary<string, string> headers)
        {
            foreach (var item in headers.Keys)
            {
                // Each header is tried on its own, so a header that setHeader rejects is skipped
                // while the rest are still applied; a null dictionary still throws from the loop.
                try
                {
                    setHeader(item, headers[item]);
                }
                catch { }
            }
        }

        /// <summary>
        /// Same marking scheme as the file-upload handler, for data uploads: it records failure on
        /// the sender's Headers instead of raising anything, since the event has no other channel
        /// back to the caller.
        /// </summary>
        private void WebClient_UploadDataCompleted(object sender, UploadDataCompletedEventArgs e)
        {
            JObject rtnObject = new JObject();
            if (e.Error != null && e.Error is WebException
                       )
            {
                WebException ex = (WebException)e.Error;
                if (ex.Response != null && ex.Response is HttpWebResponse)
                {
                    HttpStatusCode statusCode = ((HttpWebResponse)ex.Response).StatusCode;
                    if (sender is WebClient)
                    {
                        WebClient temp = (WebClient)sender;
                        if (temp.Headers != null)
                        {
                            try
                            {
                                // The status code is stored as the enum name via ToString, for
                                // example "NotFound", not the number.
                                temp.Headers.Add("X-SMB-Upload", "Fault");
                                temp.Headers.Add("X-Status-Code", statusCode.ToString());
                            }
                            catch { }
                        }
                    }
                }
                else
                {
                    WebClient temp = (WebClient)sender;
                    if (temp.Headers != null)
                    {
                        try
                        {
                            temp.Headers.Add("X-SMB-Upload", "Fault");
                        }
                        catch { }
                    }
                }
            }
            // Cancellation is checked on its own, so a cancelled upload also gets the "cancel"
            // entry besides the fault marker.
            if (e.Cancelled && sender is WebClient)
            {
                WebClient temp = (WebClient)sender;

                if (temp.Headers != null)
                {
                    try
                    {
                        temp.Headers.Add("X-SMB-Upload", "Fault");
                        temp.Headers.Add("cancel", "1");
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// putForUpload's continuation reads the markers written here, so this handler has to have
        /// run before that continuation inspects wbc.Headers.
        /// </summary>
        private void WebClient_UploadFileCompleted(object sender, UploadFileCompletedEventArgs e)
        {
            JObject rtnObject = new JObject();
            if (e.Error != null && e.Error is WebException
                       )
            {
                WebException ex = (WebException)e.Error;
                if (ex.Response != null && ex.Response is HttpWebResponse)
                {
                    HttpStatusCode statusCode = ((HttpWebResponse)ex.Response).StatusCode;
                    if (sender is WebClient)
                    {
                        WebClient temp = (WebClient)sender;
                        if (temp.Headers != null)
                        {
                            try
                            {
                                temp.Headers.Add("X-SMB-Upload", "Fault");
                                temp.Headers.Add("X-Status-Code", statusCode.ToString());
                            }
                            catch { }
                        }
                    }
                }
                else
                {
                    WebClient temp = (WebClient)sender;
                    if (temp.Headers != null)
                    {
                        try
                        {
                            temp.Headers.Add("X-SMB-Upload", "Fault");
                        }
                        catch { }
                    }
                }
            }
            if (e.Cancelled && sender is WebClient)
            {
                WebClient temp = (WebClient)sender;

                if (temp.Headers != null)
                {
                    try
                    {
                        temp.Headers.Add("X-SMB-Upload", "Fault");
                        temp.Headers.Add("cancel", "1");
                    }
                    catch { }
                }
            }
        }

        private void uploadProgressChanged(object sender, UploadProgressChangedEventArgs e)
        {
            // Negative percentages are dropped so they never overwrite the stored value.
            if (e.ProgressPercentage < 0) return;
            // In single-shot mode the client's own percentage is forwarded only when it changes,
            // which avoids repeated callbacks for the same value.
            if (!isChunk)
            {
                if (processPercentage != e.ProgressPercentage)
                {
                    processPercentage = e.ProgressPercentage;
                    OnProgressCallback(processPercentage);
                }
            }
            else
            {
                // A zero total would divide by zero, so an empty file reports no chunked progress
                // at all.
                if (requestFileSize != 0)
                {
                    // Example: total 1000, 400 bytes done, a 200-byte part at 50% gives 400 +
                    // 50*200/100 = 500, and 500*100/1000 = 50 percent; the long division already
                    // truncates before the double cast.
                    long dupProcessSize = processedSize + ((e.ProgressPercentage * processingSize) / 100);
                    int rocessUpdate = Convert2.ToInt32((double)((dupProcessSize * 100) / requestFileSize));
                    if (rocessUpdate != processPercentage)
                    {
                        processPercentage = rocessUpdate;
                        OnProgressCallback(processPercentage);
                    }
                }
            }
        }
        

        #region 上传操作
        public void putForUpload(String localFilePath)
        {
            ZlpFileInfo zlpFileInfo = new ZlpFileInfo(localFilePath);
            this.requestFileSize = zlpFileInfo.Length;
            var uri = new Uri(this.accessUrl);
            using (var wbc = new WebClient())
            {
                // Copies the shared client's headers, so any headers set through setHeaders are
                // sent. The fault markers are written only into this client's own copy.
                wbc.Headers = new WebHeaderCollection();
                wbc.Headers.Add(webClient.Headers);
                wbc.UploadFileCompleted += WebClient_UploadFileCompleted;
                wbc.UploadProgressChanged += uploadProgressChanged;
                wbc.UploadFileTaskAsync(uri, "PUT", localFilePath).ContinueWith(uploadTask =>
                {
                    JObject response = new JObject();
                    // A failed or cancelled task yields an object holding only the markers, with
                    // no server body.
                    if (uploadTask.IsFaulted || uploadTask.IsCanceled)
                    {
                        response.Add("X-SMB-Upload", "Fault");
                        if (wbc.Headers.AllKeys.Contains("X-Status-Code"))
                        {
                            // Concat joins every value stored under the key, which is the single
                            // status string the handler added.
                            string status = string.Concat(wbc.Headers.GetValues("X-Status-Code"));
                            response.Add("X-Status-Code", status);
                        }
                        if (wbc.Headers.AllKeys.Contains("cancel"))
                        {
                            string cancel = string.Concat(wbc.Headers.GetValues("cancel"));
                            response.Add("cancel", cancel);
                        }
                        this.OnRequestCallback(response, null, null);
                    }
                    else
                    {
                        // The response body is decoded as UTF-8, so non-ASCII names come through.
                        string data = System.Text.Encoding.UTF8.GetString(uploadTask.Result);
                        // If parsing throws, response is still the empty object and goes to the
                        // callback with no X-SMB-Upload entry; if the body already has that key,
                        // Add throws and the parsed body goes out unmarked.
                        try
                        {
                            response = JObject.Parse(data);
                            var checkrtn = response.GetValue<string>("rtn", "1");
                            // Only an rtn of "0" counts as success; any other value is marked
                            // Fault even though the HTTP call itself succeeded.
                            if (checkrtn == "0")
                            {
                                response.Add("X-SMB-Upload", "OK");
                            }
                            else
                            {
                                response.Add("X-SMB-Upload", "Fault");
                            }
                        }
                        catch
                        { }

                        this.OnRequestCallback(response, null, null);
                    }
                });
            }
        }
        #endregion
    }
}
