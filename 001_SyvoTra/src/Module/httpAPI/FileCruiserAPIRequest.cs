/*
 * Sends authenticated HTTP uploads and downloads through WebClient, covering chunked and
 * whole-file uploads and chunked and whole-file downloads. Results go to OnRequestCallback:
 * uploads report a JObject and downloads a WebHeaderCollection, each carrying an "X-FC-Upload" or
 * "X-FC-Download" value of "OK" or "Fault". Each transfer method adds the x-auth-token to
 * webClient.Headers, hands those headers to a new WebClient, starts a task-based request and
 * judges the outcome in a ContinueWith. The completed-event handlers tag the sending client's
 * Headers with markers (X-FC-OverQuota, X-FC-NoPerm, X-Status-Code, cancel), and the continuations
 * look these up to enrich a fault reply. Chunked transfers continue by passing this same instance
 * to the static uploadChunkFileWithSameRequest or downloadChunkFileWithSameRequest, while the
 * progress handlers use the public size fields to turn per-request progress into whole-file
 * progress.
 */
using SyvoTra.Helpers;
using static SyvoTra.Helpers.Utilities;
using CommonClass;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows;

namespace SyvoTra.Module.httpAPI
{
    /// <summary>
    /// For file cruiser public API
    /// </summary>
    public class FileCruiserAPIRequest : httpBaseRequest
    {
        /// <summary>
        /// Total byte length of the whole file. Only the chunked progress formula reads it, and a
        /// value of zero suppresses chunked progress reports, so that formula never divides by
        /// zero.
        /// </summary>
        public long requestFileSize;
        /// <summary>
        /// Selects the progress mode. When false, WebClient's own percentage is forwarded; when
        /// true, that percentage is combined with processedSize and processingSize into a
        /// whole-file percentage.
        /// </summary>
        public bool isChunk = false;
        /// <summary>
        /// Acts as the fixed base of the chunked progress formula: bytes of chunks finished before
        /// the current request.
        /// </summary>
        public long processedSize = 0;          //檔案已經處理完之大小
        /// <summary>
        /// The progress formula multiplies this by the current request's percentage and divides by
        /// 100, so a correct result needs the current chunk's full length here, e.g. 4,096,000
        /// bytes for a full chunk.
        /// </summary>
        public long processingSize = 0;         //檔案處理中,當前的 chunk 的已經下載或上傳之大小
        /// <summary>
        /// Last percentage passed to OnProgressCallback. Both progress handlers compare against it,
        /// so the callback fires only when the value changes.
        /// </summary>
        public int processPercentage = 0;

        public FileCruiserAPIRequest() : base()
        {
            // The Accept header goes on the base class's httpClient; the WebClient transfers below
            // take their headers from webClient.Headers instead.
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        }
        public FileCruiserAPIRequest(requestHandler callBack) : base()
        {
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // Subscribes with +=, so the handler is added alongside any already on requestCallback
            // rather than replacing them.
            this.requestCallback += callBack;
        }
        /// <summary>
        /// FileCruiserAPIRequest with xauth token
        /// </summary>
        /// <param name="authToken">xauthtoken for x-auth-token</param>
        /// <param name="callBack">Callback for request</param>
        public FileCruiserAPIRequest(string authToken, requestHandler callBack)
        {
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // Every transfer method adds this token as an x-auth-token header, but only when it is
            // a non-empty string.
            this.xAuthToken = authToken;
            this.requestCallback += callBack;
        }

        /// <summary>
        /// FileCruiserAPIRequest with xauth token
        /// </summary>
        /// <param name="authToken">xauthtoken for x-auth-token</param>
        /// <param name="callBack">Callback for request</param>
        public FileCruiserAPIRequest(string authToken, requestProgressHandler progressCb, requestHandler callBack)
        {
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            this.xAuthToken = authToken;
            this.progressCallback += progressCb;
            this.requestCallback += callBack;
            // Reuses webClient if it is already set and creates one only when it is null; either
            // way the progress handlers below are attached to it.
            if (webClient == null)
            {
                webClient = new WebClient();
            }
            // The transfer methods also subscribe these same handlers on each new WebClient they
            // create, so progress reaches this instance from those clients too.
            webClient.DownloadProgressChanged += downloadProgressChanged;
            webClient.UploadProgressChanged += uploadProgressChanged;
        }

        /// <summary>
        /// Turns download progress into OnProgressCallback calls. When not chunked, the request's
        /// own percentage is forwarded. When chunked, it is rescaled to the whole file as
        /// (processedSize + pct × processingSize / 100) × 100 / requestFileSize. Example: with
        /// requestFileSize 10,000,000, processedSize 4,096,000, processingSize 4,096,000 and 50%,
        /// this gives (4,096,000 + 2,048,000) × 100 / 10,000,000 = 61 after integer division.
        /// </summary>
        private void downloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // A negative percentage is dropped without touching processPercentage or raising a
            // callback.
            if (e.ProgressPercentage < 0)
            {
                //error 無法得知檔案大小
                return;
            }
            if (!isChunk)
            {
                // Repeated events that carry the same percentage produce only one callback.
                if (processPercentage != e.ProgressPercentage)
                {
                    processPercentage = e.ProgressPercentage;
                    OnProgressCallback(processPercentage);
                }
            }
            else
            {
                //chunk file report
                if (requestFileSize != 0)
                {
                    //(processPercentageByBytes / total bytes) * 100 %
                    //如何得到 (processPercentageByBytes / total bytes)
                    //downloaded bytes = processedSize + X byte
                    //https://forum.qt.io/topic/36866/how-to-calculate-percentage-when-downloading-file-in-qnetworkreply/3
                    //(processedSize + X byte) / total bytes
                    int localProgress = Convert2.ToInt32((((processedSize + (e.ProgressPercentage * processingSize / 100)) * 100) / requestFileSize));
                    // The arithmetic is done in long, so the division truncates: 61.44 becomes 61.
                    // The callback fires only when this truncated whole-file value moves, e.g.
                    // from 60 to 61.
                    if (localProgress != processPercentage)
                    {
                        processPercentage = localProgress;
                        OnProgressCallback(processPercentage);
                    }
                }
            }
        }
        /// <summary>
        /// Uses the same logic as downloadProgressChanged, applied to upload events. Both handlers
        /// read and write the one processPercentage field, so upload and download progress on a
        /// single instance share the last-reported value.
        /// </summary>
        private void uploadProgressChanged(object sender, UploadProgressChangedEventArgs e)
        {
            if (e.ProgressPercentage < 0)
            {
                //error 無法得知檔案大小
                return;
            }
            // When not chunked, WebClient's upload percentage is forwarded as is whenever it
            // changes.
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
                //chunk file report
                if (requestFileSize != 0)
                {
                    //(processPercentageByBytes / total bytes) * 100 %
                    //如何得到 (processPercentageByBytes / total bytes)
                    //downloaded bytes = processedSize + X byte
                    //https://forum.qt.io/topic/36866/how-to-calculate-percentage-when-downloading-file-in-qnetworkreply/3
                    //(processedSize + X byte) / total bytes
                    int localProgress = Convert2.ToInt32((((processedSize + (e.ProgressPercentage * processingSize / 100)) * 100) / requestFileSize));
                    // Uses the same whole-file formula as the download handler. For example, with
                    // chunk 3 of a 10,000,000-byte file (processedSize 8,192,000, processingSize
                    // 1,808,000) at 100%, it reports exactly 100.
                    if (localProgress != processPercentage)
                    {
                        processPercentage = localProgress;
                        OnProgressCallback(processPercentage);
                    }
                }
            }
        }

        /// <summary>
        /// Records why an upload failed by adding marker headers to the sending WebClient's
        /// Headers, which the continuations in postForChunkUpload and putForUpload later check. The
        /// error body is read as text and matched by substring: the quota message adds
        /// X-FC-OverQuota and the share-path write message adds X-FC-NoPerm, each together with
        /// X-FC-Upload: Fault. Any other error body adds no marker.
        /// </summary>
        private void WebClient_UploadDataCompleted(object sender, UploadDataCompletedEventArgs e)
        {
            JObject response = new JObject();
            if (e.Error != null)
            {
                // Only a WebException that carries a server response is inspected. Other
                // exceptions, or a WebException with no response, leave the headers untouched.
                if (e.Error is WebException exception)
                {
                    if (exception.Response != null)
                    {
                        // Reads the whole server error body as text; the reader is disposed at the
                        // end of the block.
                        using (var streamReader = new StreamReader(exception.Response.GetResponseStream()))
                        {
                            string result = streamReader.ReadToEnd();
                            // The quota check comes first, so a body matching both substrings adds
                            // only the quota marker because of the else-if.
                            if (result.IndexOf("Exceed quota limit") >= 0)
                            {
                                if (sender is WebClient wc)
                                {
                                    if (wc.Headers != null)
                                    {
                                        // Any exception from adding the markers is swallowed; the
                                        // only effect is that the continuation will not see that
                                        // marker.
                                        try
                                        {
                                            wc.Headers.Add("X-FC-Upload", "Fault");
                                            wc.Headers.Add("X-FC-OverQuota", "True");
                                        }
                                        catch
                                        {
                                        }
                                    }
                                }
                            }
                            else if (result.IndexOf("write file into this share_file path") >= 0)
                            {
                                if (sender is WebClient wc)
                                {
                                    if (wc.Headers != null)
                                    {
                                        try
                                        {
                                            wc.Headers.Add("X-FC-Upload", "Fault");
                                            wc.Headers.Add("X-FC-NoPerm", "True");
                                        }
                                        catch
                                        {
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Cancellation is checked separately from the error branch, so a cancelled upload adds
            // X-FC-Upload: Fault and cancel: 1 whether or not markers were added above.
            if (e.Cancelled)
            {
                if (sender is WebClient wc)
                {
                    if (wc.Headers != null)
                    {
                        try
                        {
                            wc.Headers.Add("X-FC-Upload", "Fault");
                            wc.Headers.Add("cancel", "1");
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Applies the same marker logic as WebClient_UploadDataCompleted, but is attached to the
        /// UploadFileCompleted event.
        /// </summary>
        private void WebClient_UploadFileCompleted(object sender, UploadFileCompletedEventArgs e)
        {
            JObject response = new JObject();
            if (e.Error != null)
            {
                if (e.Error is WebException exception)
                {
                    if (exception.Response != null)
                    {
                        using (var streamReader = new StreamReader(exception.Response.GetResponseStream()))
                        {
                            string result = streamReader.ReadToEnd();
                            // Uses the same substring checks as the data variant: quota first,
                            // then share-path permission.
                            if (result.IndexOf("Exceed quota limit") >= 0)
                            {
                                if (sender is WebClient wc)
                                {
                                    if (wc.Headers != null)
                                    {
                                        try
                                        {
                                            wc.Headers.Add("X-FC-Upload", "Fault");
                                            wc.Headers.Add("X-FC-OverQuota", "True");
                                        }
                                        catch
                                        {
                                        }
                                    }
                                }
                            }
                            else if (result.IndexOf("write file into this share_file path") >= 0)
                            {
                                if (sender is WebClient wc)
                                {
                                    if (wc.Headers != null)
                                    {
                                        try
                                        {
                                            wc.Headers.Add("X-FC-Upload", "Fault");
                                            wc.Headers.Add("X-FC-NoPerm", "True");
                                        }
                                        catch
                                        {
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // A cancelled upload-file completion is tagged with Fault and cancel: 1.
            if (e.Cancelled)
            {
                if (sender is WebClient wc)
                {
                    if (wc.Headers != null)
                    {
                        try
                        {
                            wc.Headers.Add("X-FC-Upload", "Fault");
                            wc.Headers.Add("cancel", "1");
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Tags the sending WebClient's Headers after a failed or cancelled download.
        /// X-FC-Download: Fault is always added, plus X-Status-Code when the error carries an
        /// HttpWebResponse. The download continuations copy X-Status-Code and cancel from these
        /// headers into the reply they send.
        /// </summary>
        private void WebClient_DownloadDataCompleted(object sender, DownloadDataCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                if (e.Error is WebException exception)
                {
                    if (exception.Response is HttpWebResponse httpWebResponse)
                    {
                        // Calling ToString on the enum gives the status name rather than its
                        // number, e.g. "NotFound" for 404, and that name is what the reply
                        // carries.
                        HttpStatusCode statusCode = httpWebResponse.StatusCode;

                        if (sender is WebClient wc)
                        {
                            if (wc.Headers != null)
                            {
                                try
                                {
                                    wc.Headers.Add("X-FC-Download", "Fault");
                                    wc.Headers.Add("X-Status-Code", statusCode.ToString());
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                    else
                    {
                        // A WebException without an HTTP response, such as a failed connection,
                        // gets only the fault marker and no status.
                        if (sender is WebClient wc)
                        {
                            if (wc.Headers != null)
                            {
                                try
                                {
                                    wc.Headers.Add("X-FC-Download", "Fault");
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                }
            }

            // The cancel marker set here is what the download continuations copy into their fault
            // reply as "cancel".
            if (e.Cancelled)
            {
                if (sender is WebClient wc)
                {
                    if (wc.Headers != null)
                    {
                        try
                        {
                            wc.Headers.Add("X-FC-Download", "Fault");
                            wc.Headers.Add("cancel", "1");
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Applies the same tagging as WebClient_DownloadDataCompleted, for the
        /// DownloadFileCompleted event used by the file-based downloads.
        /// </summary>
        private void WebClient_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                if (e.Error is WebException exception)
                {
                    if (exception.Response is HttpWebResponse httpWebResponse)
                    {
                        HttpStatusCode statusCode = httpWebResponse.StatusCode;

                        if (sender is WebClient wc)
                        {
                            if (wc.Headers != null)
                            {
                                try
                                {
                                    wc.Headers.Add("X-FC-Download", "Fault");
                                    // The status name stored here is read back by the
                                    // continuations of getForFirstChunkDownload and getAndSave.
                                    wc.Headers.Add("X-Status-Code", statusCode.ToString());
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                    else
                    {
                        if (sender is WebClient wc)
                        {
                            if (wc.Headers != null)
                            {
                                try
                                {
                                    wc.Headers.Add("X-FC-Download", "Fault");
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                }
            }

            if (e.Cancelled)
            {
                if (sender is WebClient wc)
                {
                    if (wc.Headers != null)
                    {
                        try
                        {
                            wc.Headers.Add("X-FC-Download", "Fault");
                            wc.Headers.Add("cancel", "1");
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Applies each pair through the base class's setHeader in the dictionary's enumeration
        /// order; an empty dictionary changes nothing.
        /// </summary>
        public void setHeaders(Dictionary<string, string> headers)
        {
            foreach (string key in headers.Keys)
            {
                setHeader(key, headers[key]);
            }
        }

        /// <summary>
        /// Builds a query string by plain concatenation, with no URL encoding of keys or values.
        /// Example: "/files" with {path: a, rev: 3} yields "/files?path=a&amp;rev=3", and an empty
        /// dictionary returns uri unchanged. A '?' is appended even if uri already contains one.
        /// </summary>
        public static string urlWithParams(string uri, Dictionary<string, string> parameters)
        {
            string urlWithParams = uri;
            if (parameters.Count > 0)
            {
                // The first flag keeps the '&' separator off the first pair only.
                bool first = true;
                urlWithParams += "?";
                foreach (string key in parameters.Keys)
                {
                    if (!first)
                    {
                        urlWithParams += "&";
                    }
                    urlWithParams += String.Format("{0}={1}", key, parameters[key]);
                    first = false;
                }
            }
            return urlWithParams;
        }

        /// <summary>
        /// Uploads one chunk of up to 4,096,000 bytes, chosen by chunkIdx, as the body of a POST to
        /// accessUrl. A reply with a non-empty upload_id means the chain continues, so this
        /// instance goes to uploadChunkFileWithSameRequest with chunkIdx + 1. Otherwise the reply
        /// is the final result and is sent to OnRequestCallback tagged OK or Fault. A failure to
        /// read the local file is reported as X-FC-FileLock instead.
        /// </summary>
        public void postForChunkUpload(string localFilePath, int chunkIdx, string fileName, string path, string parentRev, FCInfo info, requestProgressHandler progressCallback,
            requestHandler callback = null)
        {
            // The token goes into webClient.Headers; wbc receives it below when it is handed
            // webClient.Headers.
            if (this.xAuthToken is string && this.xAuthToken.Length > 0)
            {
                webClient.Headers.Add("x-auth-token", this.xAuthToken);
            }
            Uri uri = new Uri(this.accessUrl);

            // Removing the handler before adding it keeps it subscribed once on webClient, even
            // when one instance handles many chunks.
            webClient.UploadDataCompleted -= this.WebClient_UploadDataCompleted;
            webClient.UploadDataCompleted += this.WebClient_UploadDataCompleted;

            byte[] bytes = null;
            try
            {
                ZetaLongPaths.ZlpFileInfo localInfo = new ZetaLongPaths.ZlpFileInfo(localFilePath);
                // Example with a 10,000,000-byte file: chunkIdx 2 starts at 8,192,000 and leaves
                // 1,808,000 bytes. chunkIdx 0 leaves 10,000,000, which is capped to 4,096,000. The
                // L suffix keeps the offset in long, so large files do not overflow int.
                long bytesToRead = localInfo.Length - (chunkIdx * 4096000L);
                if (bytesToRead > 4096000)
                {
                    bytesToRead = 4096000;
                }

                // Opened with FileShare.ReadWrite, so a file another process holds open for
                // writing can still be read. Any failure while sizing, opening or reading ends
                // with the X-FC-FileLock reply below.
                using (FileStream fs = Alphaleonis.Win32.Filesystem.File.Open(localFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    bytes = new byte[bytesToRead];
                    fs.Seek(chunkIdx * 4096000L, SeekOrigin.Begin);
                    fs.Read(bytes, 0, (int)bytesToRead);
                }
            }
            catch
            {
                // The file-read failure is reported synchronously through OnRequestCallback, and
                // no request is sent.
                JObject err = new JObject();
                err.Add("X-FC-Upload", "Fault");
                err.Add("X-FC-FileLock", "True");
                OnRequestCallback(err, null, null);
                return;
            }

            // Each chunk gets a new WebClient that carries the headers, completion handler and
            // progress handler. The completion handler's markers land on wbc.Headers, which the
            // continuation reads.
            using (var wbc = new WebClient())
            {
                usingWebClient = wbc;
                wbc.Headers = webClient.Headers;
                wbc.UploadDataCompleted += this.WebClient_UploadDataCompleted;
                wbc.UploadProgressChanged += this.uploadProgressChanged;
                wbc.UploadDataTaskAsync(uri, "POST", bytes).ContinueWith(uploadTask =>
                {
                    JObject json = new JObject();
                    // A fault reply lists each marker the completion handler left on wbc.Headers.
                    // X-FC-OverQuota and X-FC-NoPerm become JSON booleans, and X-Status-Code is
                    // copied as text.
                    if (uploadTask.IsFaulted || uploadTask.IsCanceled)
                    {
                        json.Add("X-FC-Upload", "Fault");
                        if (wbc.Headers.AllKeys.Contains("X-FC-OverQuota"))
                        {
                            json.Add("X-FC-OverQuota", true);
                        }
                        if (wbc.Headers.AllKeys.Contains("X-FC-NoPerm"))
                        {
                            json.Add("X-FC-NoPerm", true);
                        }
                        if (wbc.Headers.AllKeys.Contains("X-Status-Code"))
                        {
                            // string.Concat joins GetValues' array with no separator, so a single
                            // value comes through unchanged.
                            string statusCode = string.Concat(wbc.Headers.GetValues("X-Status-Code"));
                            json.Add("X-Status-Code", statusCode);
                        }

                        OnRequestCallback(json, null, null);
                        return;
                    }
                    byte[] aa = uploadTask.Result;
                    // The response is decoded as UTF-8 and must be a JSON object; any other body
                    // ends the chain as a fault.
                    string responseStr = System.Text.Encoding.UTF8.GetString(aa);

                    try
                    {
                        // A body that is not a JSON object ends the chain with a Fault reply and
                        // no further chunk request.
                        json = JObject.Parse(responseStr);
                    }
                    catch
                    {
                        json.Add("X-FC-Upload", "Fault");
                        OnRequestCallback(json, null, null);
                        return;
                    }

                    // A missing upload_id reads as "" and ends the chain; offset is passed on to
                    // the next chunk call only when the chain continues.
                    string uploadId = json.GetValue("upload_id", "");
                    ulong offset = Convert2.ToUInt64(json.GetValue("offset", ""));
                    if ("" != uploadId)
                    {
                        // Passing this instance keeps xAuthToken, the progress fields and the
                        // callbacks for the next chunk, and chunkIdx + 1 moves the read window
                        // forward by 4,096,000 bytes.
                        FileCruiserAPI.uploadChunkFileWithSameRequest(this, uploadId, offset, (chunkIdx + 1), fileName, path,
                            parentRev, localFilePath, info, progressCallback, callback);
                    }
                    else
                    {
                        // The final response counts as a failure if one of its keys holds
                        // "fault" or "error_code", ignoring case (isFaultReply).
                        if (isFaultReply(json, responseStr))
                        {
                            json.Add("X-FC-Upload", "Fault");
                        }
                        else
                        {
                            json.Add("X-FC-Upload", "OK");
                        }
                        OnRequestCallback(json, null, null);
                    }
                    return;
                });
            }
        }
        /// <summary>
        /// Sends the whole local file in one PUT to accessUrl after reading it fully into memory.
        /// The reply has the same shape as postForChunkUpload's final reply: a JObject with
        /// X-FC-Upload set to OK or Fault, or X-FC-FileLock when the file cannot be read. No
        /// follow-up request is made.
        /// </summary>
        public void putForUpload(string localFilePath)
        {
            if (this.xAuthToken is string && this.xAuthToken.Length > 0)
            {
                webClient.Headers.Add("x-auth-token", this.xAuthToken);
            }

            webClient.UploadDataCompleted += this.WebClient_UploadDataCompleted;
            Uri uri = new Uri(this.accessUrl);
            byte[] bytes = null;

            try
            {
                using (FileStream fs = Alphaleonis.Win32.Filesystem.File.Open(localFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    bytes = new byte[fs.Length];
                    // The whole file goes into one array, and its length is cast to int, so it
                    // must fit in an int.
                    fs.Read(bytes, 0, (int)fs.Length);
                }
            }
            catch
            {
                JObject err = new JObject();
                err.Add("X-FC-Upload", "Fault");
                err.Add("X-FC-FileLock", "True");
                OnRequestCallback(err, null, null);
                return;
            }

            using (var wbc = new WebClient())
            {
                wbc.Headers = webClient.Headers;
                wbc.UploadDataCompleted += this.WebClient_UploadDataCompleted;
                wbc.UploadProgressChanged += this.uploadProgressChanged;
                wbc.UploadFileCompleted += WebClient_UploadFileCompleted;
                // The outer catch only covers exceptions thrown while starting the request. A
                // request that fails later arrives as a faulted task in the continuation.
                try
                {
                    wbc.UploadDataTaskAsync(this.accessUrl, "PUT", bytes).ContinueWith(uploadTask =>
                    {
                        JObject json = new JObject();

                        // Fault markers are copied from wbc.Headers exactly as in the chunked POST
                        // path.
                        if (uploadTask.IsFaulted || uploadTask.IsCanceled)
                        {
                            json.Add("X-FC-Upload", "Fault");

                            if (wbc.Headers.AllKeys.Contains("X-FC-OverQuota"))
                            {
                                json.Add("X-FC-OverQuota", true);
                            }
                            if (wbc.Headers.AllKeys.Contains("X-FC-NoPerm"))
                            {
                                json.Add("X-FC-NoPerm", true);
                            }
                            if (wbc.Headers.AllKeys.Contains("X-Status-Code"))
                            {
                                string statusCode = string.Concat(wbc.Headers.GetValues("X-Status-Code"));
                                json.Add("X-Status-Code", statusCode);
                            }
                            OnRequestCallback(json, null, null);
                        }
                        else
                        {
                            byte[] aa = uploadTask.Result;
                            string responseStr = System.Text.Encoding.UTF8.GetString(aa);
                            // If the body is not valid JSON, the parse exception is swallowed and
                            // the callback receives an empty object with no X-FC-Upload key.
                            try
                            {
                                json = JObject.Parse(responseStr);
                                if (isFaultReply(json, responseStr))
                                {
                                    json.Add("X-FC-Upload", "Fault");
                                }
                                else
                                {
                                    json.Add("X-FC-Upload", "OK");
                                }
                            }
                            catch
                            {
                            }
                            OnRequestCallback(json, null, null);
                        }
                    });
                }
                catch
                {
                    JObject json = new JObject();
                    json.Add("X-FC-Upload", "Fault");
                    OnRequestCallback(json, null, null);
                }
            }
        }

        /// <summary>
        /// Fetches one chunk from accessUrl into memory and appends it to a temp file named from
        /// the MD5 of destPath, the same name getForFirstChunkDownload writes to, so chunks
        /// accumulate in order. When the temp file reaches fileSize it is moved to destPath and OK
        /// is reported. Otherwise the Chunkid response header and this instance are passed to
        /// downloadChunkFileWithSameRequest for the next chunk.
        /// </summary>
        public void getForChunkDownload(string path, string rev, string destPath, long fileSize, FCInfo info, requestProgressHandler progressCallback, requestHandler callback = null)
        {
            if (this.xAuthToken is string && this.xAuthToken.Length > 0)
            {
                webClient.Headers.Add("x-auth-token", this.xAuthToken);
            }

            Uri uri = new Uri(this.accessUrl);

            string localSaveFolder = PathUtil.getSafeFolderByPath(destPath);
            // The name depends on destPath alone, so the first chunk and every later chunk for one
            // destination land on the same temp file.
            string localSaveFileName = imageCacheHelper.getMD5(destPath) + ".apollodownloadfile";
            string savefile = localSaveFolder + "\\" + localSaveFileName;

            using (var wbct = new WebClient())
            {
                usingWebClient = wbct;
                wbct.Headers = webClient.Headers;
                wbct.DownloadDataCompleted += this.WebClient_DownloadDataCompleted;
                wbct.DownloadFileCompleted += this.WebClient_DownloadFileCompleted;
                wbct.DownloadProgressChanged += this.downloadProgressChanged;
                try
                {
                    wbct.DownloadDataTaskAsync(uri).ContinueWith(getTask =>
                    {
                        WebHeaderCollection headerCollection = new WebHeaderCollection();

                        // A fault reply carries over any X-Status-Code and cancel markers that the
                        // completion handlers left on wbct.Headers.
                        if (getTask.IsFaulted || getTask.IsCanceled)
                        {
                            headerCollection.Add("X-FC-Download", "Fault");
                            if (wbct.Headers.AllKeys.Contains("X-Status-Code"))
                            {
                                string statusCode = string.Concat(wbct.Headers.GetValues("X-Status-Code"));
                                headerCollection.Add("X-Status-Code", statusCode);
                            }
                            if (wbct.Headers.AllKeys.Contains("cancel"))
                            {
                                string cancelValue = string.Concat(wbct.Headers.GetValues("cancel"));
                                headerCollection.Add("cancel", cancelValue);
                            }

                            OnRequestCallback(null, null, headerCollection);
                        }
                        else
                        {
                            //FC 最新 api 會回傳 Error code http status = 206 (http.PartialContent)
                            //去確認是否回傳標準 http.OK
                            HttpStatusCode code = HttpStatusCode.OK;
                            HttpWebResponse httpResponse = null;
                            //note: Private variable so need to use Reflection to get handle

                            System.Reflection.FieldInfo responseField = wbct.GetType().GetField("m_WebResponse", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                            // WebClient has no public status code for a successful request, so the
                            // status is read from its non-public m_WebResponse field through
                            // reflection.
                            if (null != responseField)
                            {
                                httpResponse = responseField.GetValue(wbct) as HttpWebResponse;
                                if (null != httpResponse)
                                {
                                    code = httpResponse.StatusCode;
                                    headerCollection.Add("X-Status-Code", httpResponse.StatusCode.ToString());

                                    // Any success status other than 200, such as 206
                                    // PartialContent, is reported as a fault with its status name
                                    // and stops the chain.
                                    if (HttpStatusCode.OK != code) //HttpStatusCode.PartialContent
                                    {
                                        headerCollection.Add("X-FC-Download", "Fault");
                                        //不用再往下檢查
                                        OnRequestCallback(null, null, headerCollection);
                                        return;
                                    }

                                    byte[] bytes = getTask.Result;
                                    bool wholeFileDownload = false;
                                    // FileMode.Append creates the temp file if it is absent and
                                    // writes at its end, so Position afterwards is the file's
                                    // total length. For fileSize 10,000,000, successive chunks
                                    // bring it to 4,096,000, then 8,192,000, then 10,000,000,
                                    // which is >= fileSize and finishes the download.
                                    using (FileStream Stream = new FileStream(savefile, FileMode.Append))
                                    {
                                        Stream.Write(bytes, 0, bytes.Length);
                                        if (Stream.Position >= fileSize)
                                        {
                                            wholeFileDownload = true;
                                        }
                                    }

                                    if (wholeFileDownload)
                                    {
                                        // The destination folder is created if needed; a failure
                                        // here is ignored and shows up as a failed move below.
                                        string destFolder = ZetaLongPaths.ZlpPathHelper.GetDirectoryPathNameFromFilePath(destPath);
                                        if (!ZetaLongPaths.ZlpIOHelper.DirectoryExists(destFolder))
                                        {
                                            try
                                            {
                                                ZetaLongPaths.ZlpIOHelper.CreateDirectory(destFolder);
                                            }
                                            catch (Exception e)
                                            {
                                            }
                                        }
                                        string result = "OK";
                                        try
                                        {
                                            // The move overwrites any existing file at destPath.
                                            // If it fails, the temp file is deleted and the
                                            // download is reported as a fault.
                                            ZetaLongPaths.ZlpIOHelper.MoveFile(savefile, destPath, true);
                                        }
                                        catch (Exception e)
                                        {
                                            try
                                            {
                                                // After a failed move, the temp file is deleted on a
                                                // best-effort basis, so a later first-chunk download
                                                // starts from scratch.
                                                ZetaLongPaths.ZlpIOHelper.DeleteFile(savefile);
                                            }
                                            catch
                                            {
                                            }
                                            Console.WriteLine("can not move download temp file " + savefile + " to " + destPath);
                                            result = "Fault";
                                        }

                                        // The result is "OK" unless the move threw.
                                        headerCollection.Add("X-FC-Download", result);
                                        OnRequestCallback(null, null, headerCollection);
                                    }
                                    else
                                    {

                                        //get chunkid
                                        //如果有 header 記錄回下來的 chunkid
                                        //  表示已經是已經從 chunk server 起進行下載, 並不是從 server proxy 開始
                                        string chunkId = wbct.ResponseHeaders.Get("Chunkid");
                                        // If the Chunkid header is absent, Get returns null and
                                        // that null is passed on unchanged.
                                        FileCruiserAPI.downloadChunkFileWithSameRequest(this, chunkId, path, rev, destPath, fileSize, info, progressCallback, callback);
                                    }
                                }
                            }
                        }
                    });

                }
                catch
                {
                    WebHeaderCollection headerCollection = new WebHeaderCollection();
                    headerCollection.Add("X-FC-Download", "Fault");
                    OnRequestCallback(null, null, headerCollection);
                }
            }
        }

        /// <summary>
        /// Starts a chunked download by writing the first response straight into the temp file with
        /// DownloadFileTaskAsync, which replaces any earlier file of that name. It never finishes
        /// the download itself: on a 200 it always hands over to downloadChunkFileWithSameRequest,
        /// and getForChunkDownload appends the later chunks. A destination folder that cannot be
        /// created ends the task with a fault before any request.
        /// </summary>
        public void getForFirstChunkDownload(string path, string rev, string destPath, long fileSize, FCInfo info, requestProgressHandler progressCallback, requestHandler callback = null)
        {
            if (this.xAuthToken is string && this.xAuthToken.Length > 0)
            {
                webClient.Headers.Add("x-auth-token", this.xAuthToken);
            }
            Uri uri = new Uri(this.accessUrl);

            string destFolder = ZetaLongPaths.ZlpPathHelper.GetDirectoryPathNameFromFilePath(destPath);
            // The folder is created before the request, so the temp-file move at the end of the
            // chain has a place to go.
            if (!ZetaLongPaths.ZlpIOHelper.DirectoryExists(destFolder))
            {
                try
                {
                    ZetaLongPaths.ZlpIOHelper.CreateDirectory(destFolder);
                }
                catch
                {
                    Console.WriteLine("can not create download folder = " + destFolder + " , give up download task " + destPath);
                    WebHeaderCollection headerCollection = new WebHeaderCollection();
                    headerCollection.Add("X-FC-Download", "Fault");
                    OnRequestCallback(null, null, headerCollection);
                    return;
                }
            }

            string localSaveFolder = PathUtil.getSafeFolderByPath(destPath);
            // Uses the same MD5-based temp name as getForChunkDownload, which is what lets the
            // later chunks append to this file.
            string localSaveFileName = imageCacheHelper.getMD5(destPath) + ".apollodownloadfile";
            string savefile = localSaveFolder + "\\" + localSaveFileName;

            using (var wbct = new WebClient())
            {
                usingWebClient = wbct;
                wbct.Headers = webClient.Headers;
                wbct.DownloadDataCompleted += this.WebClient_DownloadDataCompleted;
                wbct.DownloadFileCompleted += this.WebClient_DownloadFileCompleted;
                wbct.DownloadProgressChanged += this.downloadProgressChanged;
                try
                {
                    wbct.DownloadFileTaskAsync(uri, savefile).ContinueWith(getTask =>
                    {
                        WebHeaderCollection headerCollection = new WebHeaderCollection();
                        // Fault markers are copied from wbct.Headers in the same way as in
                        // getForChunkDownload.
                        if (getTask.IsFaulted || getTask.IsCanceled)
                        {
                            headerCollection.Add("X-FC-Download", "Fault");

                            if (wbct.Headers.AllKeys.Contains("X-Status-Code"))
                            {
                                string statusCode = string.Concat(wbct.Headers.GetValues("X-Status-Code"));
                                headerCollection.Add("X-Status-Code", statusCode);
                            }
                            if (wbct.Headers.AllKeys.Contains("cancel"))
                            {
                                string cancelValue = string.Concat(wbct.Headers.GetValues("cancel"));
                                headerCollection.Add("cancel", cancelValue);
                            }
                            OnRequestCallback(null, null, headerCollection);
                        }
                        else
                        {
                            //FC 最新 api 會回傳 Error code http status = 206 (http.PartialContent)
                            //去確認是否回傳標準 http.OK
                            HttpStatusCode code = HttpStatusCode.OK;
                            HttpWebResponse httpResponse = null;
                            //note: Private variable so need to use Reflection to get handle

                            System.Reflection.FieldInfo responseField = wbct.GetType().GetField("m_WebResponse", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                            if (null != responseField)
                            {
                                httpResponse = responseField.GetValue(wbct) as HttpWebResponse;
                                if (null != httpResponse)
                                {
                                    code = httpResponse.StatusCode;
                                    headerCollection.Add("X-Status-Code", httpResponse.StatusCode.ToString());

                                    // A non-200 status, such as 206, stops the download here with
                                    // a fault and the status name.
                                    if (HttpStatusCode.OK != code) //HttpStatusCode.PartialContent
                                    {
                                        headerCollection.Add("X-FC-Download", "Fault");
                                        OnRequestCallback(null, null, headerCollection);
                                        return;
                                    }

                                    //get chunkid
                                    //如果有 header 記錄回下來的 chunkid
                                    //  表示已經是已經從 chunk server 起進行下載, 並不是從 server proxy 開始
                                    string chunkId = wbct.ResponseHeaders.Get("Chunkid");
                                    // No size check is made here, so even a file that fits in one
                                    // chunk goes through downloadChunkFileWithSameRequest.
                                    FileCruiserAPI.downloadChunkFileWithSameRequest(this, chunkId, path, rev, destPath, fileSize, info, progressCallback, callback);
                                    //下載第一個 chunk file 還無法直接將 http 回應的檔案大小與現有的檔案大小進行比較
                                    //http 回應只會有第一個 chunk file (4096000 bytes) 的大小
                                }
                                else
                                {
                                    // A response that is not an HttpWebResponse, or a missing
                                    // m_WebResponse field, is reported as a fault rather than
                                    // assumed to be OK.
                                    headerCollection.Add("X-FC-Download", "Fault");
                                    OnRequestCallback(null, null, headerCollection);
                                }
                            }
                            else
                            {
                                headerCollection.Add("X-FC-Download", "Fault");
                                OnRequestCallback(null, null, headerCollection);
                            }
                        }
                    });
                }
                catch
                {
                    WebHeaderCollection headerCollection = new WebHeaderCollection();
                    headerCollection.Add("X-FC-Download", "Fault");
                    OnRequestCallback(null, null, headerCollection);
                }
            }
        }

        /// <summary>
        /// Downloads the whole resource at accessUrl into a temp file, then moves it onto
        /// localPath, overwriting any file there. Only a 200 response counts as success; any other
        /// status, an unreadable status or a failed move yields X-FC-Download: Fault. When the
        /// request completes without a 200, the temp file is deleted.
        /// </summary>
        public override void getAndSave(string localPath)
        {
            if (this.xAuthToken is string && this.xAuthToken.Length > 0)
            {
                webClient.Headers.Add("x-auth-token", this.xAuthToken);
            }
            Uri uri = new Uri(this.accessUrl);

            string destFolder = ZetaLongPaths.ZlpPathHelper.GetDirectoryPathNameFromFilePath(localPath);
            // Creates localPath's folder first; if that fails, the method reports a fault and
            // returns before any request.
            if (!ZetaLongPaths.ZlpIOHelper.DirectoryExists(destFolder))
            {
                try
                {
                    ZetaLongPaths.ZlpIOHelper.CreateDirectory(destFolder);
                }
                catch
                {
                    Console.WriteLine("can not create download folder = " + destFolder + " , give up download task " + localPath);
                    WebHeaderCollection headerCollection = new WebHeaderCollection();
                    headerCollection.Add("X-FC-Download", "Fault");
                    OnRequestCallback(null, null, headerCollection);
                    return;
                }
            }

            // The temp name comes from the MD5 of localPath, so repeated downloads to the same
            // path reuse one temp file.
            string localSaveFolder = PathUtil.getSafeFolderByPath(localPath);
            string localSaveFileName = imageCacheHelper.getMD5(localPath) + ".apollodownloadfile";
            string savefile = localSaveFolder + "\\" + localSaveFileName;

            //確認如果目錄不存在, 建立目錄
            if (!ZetaLongPaths.ZlpIOHelper.DirectoryExists(localSaveFolder))
            {
                // The temp folder is checked separately from localPath's folder above; a failure
                // to create it ends with a fault before any request.
                try
                {
                    ZetaLongPaths.ZlpIOHelper.CreateDirectory(localSaveFolder);
                }
                catch
                {
                    WebHeaderCollection headerCollection = new WebHeaderCollection();
                    headerCollection.Add("X-FC-Download", "Fault");
                    OnRequestCallback(null, null, headerCollection);
                    return;
                }
            }

            //暫時使用下面方式
            using (var wbct = new WebClient())
            {
                wbct.Headers = webClient.Headers;
                wbct.DownloadDataCompleted += this.WebClient_DownloadDataCompleted;
                wbct.DownloadFileCompleted += this.WebClient_DownloadFileCompleted;
                wbct.DownloadProgressChanged += this.downloadProgressChanged;
                try
                {
                    wbct.DownloadFileTaskAsync(uri, savefile).ContinueWith(getTask =>
                    {
                        //FC 最新 api 會回傳 Error code http status = 206 (http.PartialContent)
                        //去確認是否回傳標準 http.OK
                        bool httpOk = false;
                        WebHeaderCollection headerCollection = new WebHeaderCollection();
                        // A failed or cancelled request returns here with the copied markers, so
                        // the temp-file handling below is not reached.
                        if (getTask.IsFaulted || getTask.IsCanceled)
                        {
                            headerCollection.Add("X-FC-Download", "Fault");

                            if (wbct.Headers.AllKeys.Contains("X-Status-Code"))
                            {
                                string statusCode = string.Concat(wbct.Headers.GetValues("X-Status-Code"));
                                headerCollection.Add("X-Status-Code", statusCode);
                            }
                            if (wbct.Headers.AllKeys.Contains("cancel"))
                            {
                                string cancelValue = string.Concat(wbct.Headers.GetValues("cancel"));
                                headerCollection.Add("cancel", cancelValue);
                            }
                            OnRequestCallback(null, null, headerCollection);
                            return;
                        }
                        else
                        {
                            HttpStatusCode code = HttpStatusCode.OK;
                            HttpWebResponse httpResponse = null;
                            //note: Private variable so need to use Reflection to get handle
                            System.Reflection.FieldInfo responseField = wbct.GetType().GetField("m_WebResponse", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                            // The status is read through reflection, as in the chunked download
                            // methods.
                            if (null != responseField)
                            {
                                httpResponse = responseField.GetValue(wbct) as HttpWebResponse;
                                if (null != httpResponse)
                                {
                                    code = httpResponse.StatusCode;
                                    headerCollection.Add("X-Status-Code", httpResponse.StatusCode.ToString());

                                    if (HttpStatusCode.OK != code) //HttpStatusCode.PartialContent
                                    {
                                        headerCollection.Add("X-FC-Download", "Fault");
                                    }
                                    else
                                    {
                                        headerCollection.Add("X-FC-Download", "OK");
                                        httpOk = true;
                                    }
                                }
                                else
                                {
                                    headerCollection.Add("X-FC-Download", "Fault");
                                }
                            }
                            else
                            {
                                headerCollection.Add("X-FC-Download", "Fault");
                            }
                        }

                        // httpOk is true only for a 200 read from the response.
                        if (httpOk)
                        {
                            try
                            {
                                //移到真正的檔名
                                ZetaLongPaths.ZlpIOHelper.MoveFile(savefile, localPath, true);
                            }
                            catch
                            {
                                // A failed move turns the reply into a fault.
                                Console.WriteLine("can not move download temp file " + savefile + " to " + localPath);
                                // Set replaces the earlier "OK" with "Fault"; Add would keep both
                                // values under the same name.
                                headerCollection.Set("X-FC-Download", "Fault");
                            }
                        }
                        else
                        {
                            // The temp file is removed after a non-200 or unreadable status; a
                            // failed delete is ignored.
                            try
                            {
                                ZetaLongPaths.ZlpIOHelper.DeleteFile(savefile);
                            }
                            catch
                            {
                            }
                        }

                        // On the completion path, this is the single callback carrying the final
                        // status.
                        OnRequestCallback(null, null, headerCollection);
                    });
                }
                catch
                {
                    // Handles an exception raised while starting the download: it reports a fault
                    // and then attempts to clean up the temp file.
                    WebHeaderCollection headerCollection = new WebHeaderCollection();
                    headerCollection.Add("X-FC-Download", "Fault");
                    OnRequestCallback(null, null, headerCollection);
                    try
                    {
                        ZetaLongPaths.ZlpIOHelper.DeleteFile(savefile);
                    }
                    catch
                    {
                    }
                }
            }
        }
    }
}
