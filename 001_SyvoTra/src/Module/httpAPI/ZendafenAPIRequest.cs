/*
 * Runs file transfers against an HTTP server and reports each outcome through OnRequestCallback.
 * There are plain downloads, downloads resumed by byte range, PUT and POST uploads, and a chunked
 * POST upload that keeps its position on disk between requests. Download results arrive as a
 * WebHeaderCollection in the callback's third argument; upload results arrive as a JObject in its
 * first argument. Both carry an "X-SMB-Download" or "X-SMB-Upload" entry set to "OK" or "Fault".
 * The WebClient completion handlers write fault, status-code and cancel markers into the sending
 * client's Headers, and each transfer's task continuation copies those markers into the result it
 * reports. The public size fields are shared with the two progress handlers, which use them to
 * turn one request's percentage into a percentage of the whole file.
 */
using SyvoTra.Helpers;
using static SyvoTra.Helpers.Utilities;
using CommonClass;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using ZetaLongPaths;

namespace SyvoTra.Module.httpAPI
{
    /// <summary>
    /// Members such as accessUrl, xAuthToken, webClient, httpClient, _cts and usingWebClient are
    /// inherited from httpBaseRequest; the transfer methods start work asynchronously and return
    /// before it finishes, so callers learn the outcome only through the callbacks.
    /// </summary>
    public class ZendafenAPIRequest : httpBaseRequest
    {
        /// <summary>
        /// Total byte size of the file being transferred. putForUpload sets it from the local file,
        /// and getAndResume checks the finished download against it. Chunked progress divides by
        /// it, and a value of 0 turns chunked progress reporting off.
        /// </summary>
        public long requestFileSize = 0 ;
        /// <summary>
        /// Bytes of the file finished before the current request started. postForChunkUpload sets
        /// it to the chunk offset, and getAndResume counts it as data already on disk.
        /// </summary>
        public long processedSize = 0;
        /// <summary>
        /// When true, the progress handlers report progress across the whole file instead of
        /// passing on the single request's percentage.
        /// </summary>
        public bool isChunk = false;
        /// <summary>
        /// Byte length of the chunk the current request is sending, set by postForChunkUpload; the
        /// progress handlers scale the request's percentage by it.
        /// </summary>
        public long processingSize = 0;
        /// <summary>
        /// Last percentage passed to OnProgressCallback. The handlers compare against it so that an
        /// unchanged value is not reported twice.
        /// </summary>
        public int processPercentage = 0;
        public ZendafenAPIRequest() : base()
        {

        }

        /// <summary>
        /// The handler is added to requestCallback with +=, so several handlers can be attached and
        /// all of them are invoked.
        /// </summary>
        public ZendafenAPIRequest(httpBaseRequest.requestHandler callBack) : base()
        {
            requestCallback += callBack;
        }

        /// <summary>
        /// The token is sent as the "x-auth-token" header by every transfer method in this class,
        /// and only when it is non-empty.
        /// </summary>
        public ZendafenAPIRequest(String authToken, httpBaseRequest.requestHandler callBack) : base()
        {
            this.xAuthToken = authToken;
            this.requestCallback += callBack;
        }

        /// <summary>
        /// This is the only constructor that attaches the progress handlers to the shared
        /// webClient, creating that client if the base left it null. The transfer methods also
        /// attach the handlers to the per-call clients they create.
        /// </summary>
        public ZendafenAPIRequest(String authToken,httpBaseRequest.requestProgressHandler progressCb, httpBaseRequest.requestHandler callBack) : base()
        {
            this.xAuthToken = authToken;
            this.requestCallback += callBack;
            this.progressCallback += progressCb;
            if ( this.webClient == null)
            {
                this.webClient = new WebClient();
            }
            this.webClient.DownloadProgressChanged += this.downloadProgressChanged;
            this.webClient.UploadProgressChanged += this.uploadProgressChanged;
        }

        /// <summary>
        /// Negative percentages are dropped. In chunk mode the chunk's percentage is added onto the
        /// bytes already done, using whole-number long arithmetic that truncates before the double
        /// cast. For example, processedSize 4096000, processingSize 4096000, requestFileSize
        /// 10000000 and a 50% event give (4096000 + 2048000) * 100 / 10000000 = 61.
        /// </summary>
        void downloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            if (e.ProgressPercentage < 0 )
            {
                return;
            }
            if ( !isChunk )
            {
                if (this.processPercentage != e.ProgressPercentage)
                {
                    this.processPercentage = e.ProgressPercentage;
                    this.OnProgressCallback(this.processPercentage);
                }
            }else
            {
                // Guards against dividing by zero when no total size is known.
                if (this.requestFileSize != 0 )
                {
                    int percentageValue = Convert2.ToInt32((double)((processedSize + e.ProgressPercentage * this.processingSize / 100) * 100 / this.requestFileSize));
                    if ( this.processPercentage != percentageValue )
                    {
                        this.processPercentage = percentageValue;
                        this.OnProgressCallback(this.processPercentage);

                    }
                }
            }
        }

        /// <summary>
        /// Uses the same mapping as downloadProgressChanged, with upload events. In chunk mode a
        /// 50% event on the last chunk of a file is scaled by that chunk's length, not by the file
        /// size.
        /// </summary>
        void uploadProgressChanged(object sender, UploadProgressChangedEventArgs e)
        {
            if (e.ProgressPercentage < 0)
            {
                return ;
            }
            if ( !isChunk)
            {
                if (this.processPercentage != e.ProgressPercentage)
                {
                    this.processPercentage = e.ProgressPercentage;
                    this.OnProgressCallback(this.processPercentage);
                }
            } else
            {
                if ( this.requestFileSize != 0 )
                {
                    int percentageValue = Convert2.ToInt32((double)((processedSize + e.ProgressPercentage * this.processingSize / 100) * 100 / this.requestFileSize));

                    if (this.processPercentage != percentageValue)
                    {
                        this.processPercentage = percentageValue;
                        this.OnProgressCallback(this.processPercentage);
                    }
                }
            }
        }
        /// <summary>
        /// Each header is set separately, and an exception from one key is swallowed so that the
        /// remaining keys are still applied.
        /// </summary>
        public void setHeaders( Dictionary<String,String> headers )
        {
            foreach (String key in headers.Keys)
            {
                try
                {
                    this.setHeader(key, headers[key]);
                }catch
                {

                }
            }
        }

        /// <summary>
        /// Returns nothing; it records the outcome on the sending client's Headers, which
        /// getAndSave's continuation reads back. An error that is not a WebException leaves the
        /// headers unchanged.
        /// </summary>
        void WebClient_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                if (e.Error is WebException)
                {
                    WebException webException = (WebException)(e.Error);
                    if ( webException.Response != null && webException.Response is HttpWebResponse )
                    {
                        // The status is stored by its enum name, so a 404 response is recorded as
                        // "NotFound", not as the number.
                        HttpStatusCode httpResponseCode = ((HttpWebResponse)(webException.Response)).StatusCode;

                            if (sender is WebClient)
                            {
                                WebClient wbct = (WebClient)sender;
                                if (wbct.Headers != null)
                                {
                                    try
                                    {
                                        wbct.Headers.Add("X-SMB-Download", "Fault");
                                        wbct.Headers.Add("X-Status-Code", httpResponseCode.ToString());
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                    } else
                    {
                        // Reached for a WebException that has no HTTP response, such as a
                        // connection failure; only the fault marker is recorded, with no status
                        // code.
                        WebClient wbct = (WebClient)sender;
                        if (wbct.Headers != null)
                        {
                            try
                            {
                                wbct.Headers.Add("X-SMB-Download", "Fault");
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }

            // Cancellation is checked separately from the error branch, so a cancelled transfer is
            // marked both as a fault and with "cancel" = "1".
            if (e.Cancelled == true)
            {
                if (sender is WebClient)
                {
                    WebClient wbct = (WebClient)sender;
                    if ( wbct.Headers != null )
                    {
                        try
                        {
                            wbct.Headers.Add("X-SMB-Download", "Fault");
                            wbct.Headers.Add("cancel", "1");
                        }
                        catch
                        {

                        }
                    }
                }
            }
        }

        /// <summary>
        /// Records the same markers as WebClient_DownloadFileCompleted, for the data-download
        /// completion event.
        /// </summary>
        void WebClient_DownloadDataCompleted(object sender, DownloadDataCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                if (e.Error is WebException)
                {
                    WebException webException = (WebException)(e.Error);
                    if (webException.Response != null && webException.Response is HttpWebResponse)
                    {
                        HttpStatusCode httpResponseCode = ((HttpWebResponse)(webException.Response)).StatusCode;

                            if (sender is WebClient)
                            {
                                WebClient wbct = (WebClient)sender;
                                if (wbct.Headers != null)
                                {
                                    try
                                    {
                                        wbct.Headers.Add("X-SMB-Download", "Fault");
                                        wbct.Headers.Add("X-Status-Code", httpResponseCode.ToString());
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                    }
                    else
                    {
                        WebClient wbct = (WebClient)sender;
                        if (wbct.Headers != null)
                        {
                            try
                            {
                                wbct.Headers.Add("X-SMB-Download", "Fault");
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }

            if (e.Cancelled == true)
            {
                if (sender is WebClient)
                {
                    WebClient wbct = (WebClient)sender;
                    if (wbct.Headers != null)
                    {
                        try
                        {
                            wbct.Headers.Add("X-SMB-Download", "Fault");
                            wbct.Headers.Add("cancel", "1");
                        }
                        catch
                        {

                        }
                    }
                }
            }
        }

        /// <summary>
        /// Records the same markers as the download handlers, but under the "X-SMB-Upload" key, for
        /// data uploads such as the POST methods below.
        /// </summary>
        void WebClient_UploadDataCompleted(object sender, UploadDataCompletedEventArgs e)
        {
            JObject retObj = new JObject();
            if (e.Error != null)
            {
                if (e.Error is WebException)
                {
                    WebException webException = (WebException)(e.Error);
                    if (webException.Response != null && webException.Response is HttpWebResponse)
                    {
                        HttpStatusCode httpResponseCode = ((HttpWebResponse)(webException.Response)).StatusCode;

                            if (sender is WebClient)
                            {
                                WebClient wbct = (WebClient)sender;
                                if (wbct.Headers != null)
                                {
                                    try
                                    {
                                        wbct.Headers.Add("X-SMB-Upload", "Fault");
                                        wbct.Headers.Add("X-Status-Code", httpResponseCode.ToString());
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                    }
                    else
                    {
                        WebClient wbct = (WebClient)sender;
                        if (wbct.Headers != null)
                        {
                            try
                            {
                                wbct.Headers.Add("X-SMB-Upload", "Fault");
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }

            if (e.Cancelled == true)
            {
                if (sender is WebClient)
                {
                    WebClient wbct = (WebClient)sender;
                    if (wbct.Headers != null)
                    {
                        try
                        {
                            wbct.Headers.Add("X-SMB-Upload", "Fault");
                            wbct.Headers.Add("cancel", "1");
                        }
                        catch
                        {

                        }
                    }
                }
            }
        }

        /// <summary>
        /// Upload-file counterpart of WebClient_UploadDataCompleted; putForUpload's continuation
        /// reads the markers it writes.
        /// </summary>
        void WebClient_UploadFileCompleted(object sender, UploadFileCompletedEventArgs e)
        {
            JObject retObj = new JObject();
            if (e.Error != null)
            {
                if (e.Error is WebException)
                {
                    WebException webException = (WebException)(e.Error);
                    if (webException.Response != null && webException.Response is HttpWebResponse)
                    {
                        HttpStatusCode httpResponseCode = ((HttpWebResponse)(webException.Response)).StatusCode;

                            if (sender is WebClient)
                            {
                                WebClient wbct = (WebClient)sender;
                                if (wbct.Headers != null)
                                {
                                    try
                                    {
                                        wbct.Headers.Add("X-SMB-Upload", "Fault");
                                        wbct.Headers.Add("X-Status-Code", httpResponseCode.ToString());
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                    }
                    else
                    {
                        WebClient wbct = (WebClient)sender;
                        if (wbct.Headers != null)
                        {
                            try
                            {
                                wbct.Headers.Add("X-SMB-Upload", "Fault");
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }

            if (e.Cancelled == true)
            {
                if (sender is WebClient)
                {
                    WebClient wbct = (WebClient)sender;
                    if (wbct.Headers != null)
                    {
                        try
                        {
                            wbct.Headers.Add("X-SMB-Upload", "Fault");
                            wbct.Headers.Add("cancel", "1");
                        }
                        catch
                        {

                        }
                    }
                }
            }
        }

        /// <summary>
        /// The token is added to the shared webClient's headers, and the per-call client then takes
        /// that header collection, so the token goes out with the request.
        /// </summary>
        public override void getAndSave(String localPath)
        {
            if ( xAuthToken != null && xAuthToken.Length > 0 )
            {
                this.webClient.Headers.Add("x-auth-token", xAuthToken);
            }
            Uri urlObj = new Uri(this.accessUrl);

            using (var wbct = new WebClient())
            {
                wbct.Headers = this.webClient.Headers;
                wbct.DownloadDataCompleted += new DownloadDataCompletedEventHandler(WebClient_DownloadDataCompleted);
                wbct.DownloadFileCompleted += new AsyncCompletedEventHandler(WebClient_DownloadFileCompleted);
                wbct.DownloadProgressChanged += downloadProgressChanged;

                // Downloads straight to localPath. The continuation runs after the transfer ends
                // and is the only place this method reports a result.
                wbct.DownloadFileTaskAsync(accessUrl, localPath).ContinueWith(getTask =>
                {
                    var responseHeaders = new System.Net.WebHeaderCollection();

                    // On failure or cancellation, the markers the completion handler left on
                    // wbct.Headers are copied into a fresh collection. String.Concat joins
                    // multiple values with no separator.
                    if (getTask.IsFaulted || getTask.IsCanceled )
                    {
                        responseHeaders.Add("X-SMB-Download", "Fault");
                        if (wbct.Headers.AllKeys.Contains("X-Status-Code"))
                        {
                            String oldStatusCode = String.Concat(wbct.Headers.GetValues("X-Status-Code"));
                            responseHeaders.Add("X-Status-Code", oldStatusCode);
                        }

                        if (wbct.Headers.AllKeys.Contains("cancel"))
                        {
                            String oldDownloadError = String.Concat(wbct.Headers.GetValues("cancel"));
                            responseHeaders.Add("cancel", oldDownloadError);
                        }
                        this.OnRequestCallback(null, null, responseHeaders);
                        return;
                    }

                    HttpWebResponse webResponse = null;
                    // Reads the status code through reflection from WebClient's non-public
                    // m_WebResponse field. If the field or response is missing, no status is
                    // added. A successful download carries no "X-SMB-Download" entry at all; only
                    // failures set it.
                    var fi = wbct.GetType().GetField("m_WebResponse", BindingFlags.Instance | BindingFlags.NonPublic);
                    if (fi != null)
                    {
                        webResponse = fi.GetValue(wbct) as HttpWebResponse;
                        if (webResponse != null)
                        {
                            responseHeaders.Add("X-Status-Code", webResponse.StatusCode.ToString());
                        }
                    }
                    this.OnRequestCallback(null, null, responseHeaders);
                });
            }
        }

        /// <summary>
        /// Downloads into a temporary file that grows across calls, and moves it to localPath only
        /// once its length equals requestFileSize. Set requestFileSize before calling, because it
        /// is part of the temporary file's name and is used for the final size check.
        /// </summary>
        public async void getAndResume(String localPath , String rangeStr)
        {
            if (xAuthToken != null && xAuthToken.Length > 0)
            {
                httpClient.DefaultRequestHeaders.TryAddWithoutValidation("x-auth-token", this.xAuthToken);
            }
            // The range string is passed through as the HTTP Range header, so a value such as
            // "bytes=600-" asks only for the bytes after those already saved.
            if ( rangeStr != null && rangeStr != "" )
            {
                httpClient.DefaultRequestHeaders.TryAddWithoutValidation("range", rangeStr);
            }

            Uri urlObj = new Uri(this.accessUrl);
            String localFolder = ZlpPathHelper.GetDirectoryPathNameFromFilePath(localPath);
            if ( !ZlpIOHelper.DirectoryExists(localFolder))
            {
                // If creating the folder throws, the download goes ahead as long as the folder
                // exists anyway; only a folder that is still missing ends the task with a fault.
                try
                {
                    ZlpIOHelper.CreateDirectory(localFolder);
                }catch
                {
                    if (!ZlpIOHelper.DirectoryExists(localFolder ))
                    {
                        Console.WriteLine("can not create download folder = " + localFolder + " , give up download task " + localPath);
                        System.Net.WebHeaderCollection whc = new System.Net.WebHeaderCollection();
                        whc.Add("X-SMB-Download", "Fault");
                        this.OnRequestCallback(null, null, whc);
                        return;
                    }
                }
            }

            String targetSafeFolder = PathUtil.getSafeFolderByPath(localPath);

            // The temporary name is the MD5 of the target path joined with the expected size. For
            // example, "C:\d\a.bin" with size 1000 hashes "C:\d\a.bin1000", so a different
            // expected size uses a separate file.
            String tmpfile = localPath + this.requestFileSize.ToString();
            tmpfile = imageCacheHelper.getMD5(tmpfile) + ".apollodownloadfile";
            tmpfile = targetSafeFolder + "\\" + tmpfile;

            // The .resume file holds only this request's body; after the body is read fully it is
            // appended onto tmpfile, which keeps earlier partial data.
            String tmpresumefile = tmpfile + ".resume";

            // The using block disposes the instance's httpClient when the method ends, so each
            // instance serves a single getAndResume call.
            using (System.Net.Http.HttpClient hct = httpClient)
            {
                System.Net.WebHeaderCollection whc = new System.Net.WebHeaderCollection();
                HttpResponseMessage response = null;
                bool bCancel = false;
                try
                {
                    // ResponseHeadersRead returns as soon as the headers arrive, so the body is
                    // streamed to disk instead of being buffered in memory first.
                    response = await hct.GetAsync(urlObj, HttpCompletionOption.ResponseHeadersRead, _cts.Token);
                }
                catch ( TaskCanceledException tce )
                {
                    bCancel = true;
                    Console.WriteLine("get task cancel exception : {0}", tce.Message);
                }
                catch ( Exception ex )
                {
                    Console.WriteLine("get task exception : {0}", ex.Message);
                    whc.Add("X-SMB-Download", "Fault");
                    this.OnRequestCallback(null, null, whc);
                    return;
                }

                // The check on bCancel comes first because response is null after a cancellation.
                // Any non-success status, such as 416 for a range past the end, is reported as a
                // fault.
                if ( bCancel || !response.IsSuccessStatusCode )
                {
                    whc.Add("X-SMB-Download", "Fault");
                    this.OnRequestCallback(null, null, whc);
                    return;
                }

                // Without a Content-Length the total is -1 and no percentages are reported.
                long? total = response.Content.Headers.ContentLength.HasValue ? response.Content.Headers.ContentLength.Value : -1;
                bool canReportProgress = total == -1 ? false : true;

                String dstFolder = ZlpPathHelper.GetDirectoryPathNameFromFilePath(tmpresumefile);
                if (!ZlpIOHelper.DirectoryExists(dstFolder))
                {
                    try
                    {
                        ZlpIOHelper.CreateDirectory(dstFolder);
                    }
                    catch
                    {
                        if (!ZlpIOHelper.DirectoryExists(dstFolder ))
                        {
                            whc.Add("X-SMB-Download", "Fault");
                            this.OnRequestCallback(null, null, whc);
                            return;
                        }
                    }
                }

                using (var stream = await response.Content.ReadAsStreamAsync())
                {
                    long totalRead = 0;
                    byte[] buffer = new byte[65536];
                    bool isMoreToRead = true;
                    bool taskCancel = false;
                    
                    try
                    {
                        // FileMode.Create empties any earlier .resume file, so leftovers from an
                        // interrupted attempt are never appended twice.
                        using (System.IO.Stream fstream = System.IO.File.Open(tmpresumefile, System.IO.FileMode.Create))
                        {
                            do
                            {
                                // Cancellation is checked before each read. When it is found, the
                                // callback gets both "cancel" and the fault marker, and the loop
                                // stops. The partial .resume file is then deleted, while tmpfile
                                // keeps the data it had before.
                                if (_cts.Token.IsCancellationRequested)
                                {
                                    // Canceled.
                                    whc.Add("cancel", "1");
                                    whc.Add("X-SMB-Download", "Fault");
                                    taskCancel = true;
                                    this.OnRequestCallback(null, null, whc);
                                }
                                if (taskCancel)
                                {
                                    break;
                                }

                                // If cancellation is raised inside this read, the exception goes
                                // to the general catch below. That catch reports a plain fault and
                                // leaves the .resume file in place.
                                var read = await stream.ReadAsync(buffer, 0, buffer.Length, _cts.Token);
                                if (read == 0)
                                {
                                    isMoreToRead = false;
                                }
                                else
                                {
                                    // Only the bytes actually read are copied into a new array of
                                    // that exact length, so a short final read writes no stale
                                    // bytes from the buffer.
                                    byte[] data = new byte[read];
                                    buffer.ToList().CopyTo(0, data, 0, read);

                                    await fstream.WriteAsync(data, 0, data.Length);

                                    totalRead += read;

                                    if (canReportProgress)
                                    {
                                        // The percentage covers the whole file: the bytes already
                                        // on disk (processedSize) count as done. For example,
                                        // 32768 read of a 65536 Content-Length after 65536 earlier
                                        // bytes gives 75.
                                        int percent = (int)(((processedSize + totalRead) * 1d) / ((processedSize + total) * 1d) * 100);
                                        this.OnProgressCallback(percent);
                                    }
                                }
                            } while (isMoreToRead);
                        }
                        if (taskCancel)
                        {
                            if (System.IO.File.Exists(tmpresumefile))
                            {
                                try
                                {
                                    ZlpIOHelper.DeleteFile(tmpresumefile);
                                }
                                catch
                                {

                                }
                            }
                            return;
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message);
                        whc.Add("X-SMB-Download", "Fault");
                        this.OnRequestCallback(null, null, whc);
                        return;
                    }
                    // A missing .resume file or a failed append is reported as a fault. The
                    // .resume file is deleted only after its bytes have been added onto tmpfile.
                    try
                    {
                        if (System.IO.File.Exists(tmpresumefile))
                        {
                            if (ZendafenMisc.appendFile(tmpresumefile, tmpfile))
                            {
                                try
                                {
                                    ZlpIOHelper.DeleteFile(tmpresumefile);
                                }catch
                                {

                                }
                            } else
                            {
                                whc.Add("X-SMB-Download", "Fault");
                                this.OnRequestCallback(null, null, whc);
                                return;
                            }
                        }
                        else
                        {
                            whc.Add("X-SMB-Download", "Fault");
                            this.OnRequestCallback(null, null, whc);
                            return;
                        }
                    }catch
                    {
                        whc.Add("X-SMB-Download", "Fault");
                        this.OnRequestCallback(null, null, whc);
                        return;
                    }
                    long tmpfileSize = 0;
                    try
                    {
                        ZlpFileInfo zi = new ZlpFileInfo(tmpfile);
                        tmpfileSize = zi.Length;
                    }catch
                    {
                        whc.Add("X-SMB-Download", "Fault");
                        this.OnRequestCallback(null, null, whc);
                        return;
                    }
                    // A file shorter than requestFileSize is kept so that a later ranged call can
                    // add to it. A longer one cannot be completed, so both files are deleted and
                    // the next attempt starts empty. For example, 600 of 1000 bytes stays on disk,
                    // while 1200 of 1000 is discarded; both cases report a fault.
                    if ( tmpfileSize != requestFileSize )
                    {
                        if ( tmpfileSize > requestFileSize )
                        {
                            try
                            {
                                ZlpIOHelper.DeleteFile(tmpresumefile);

                            }
                            catch
                            {

                            }
                            try
                            {
                                ZlpIOHelper.DeleteFile(tmpfile);

                            }
                            catch
                            {

                            }

                        }
                        whc.Add("X-SMB-Download", "Fault");
                        this.OnRequestCallback(null, null, whc);
                        return;

                    }

                    try
                    {
                        // The old target is deleted before the move. This is the only path that
                        // reports "OK"; if the move fails, the temporary file is removed and the
                        // result is a fault.
                        if (ZlpIOHelper.FileExists(localPath))
                        {
                            ZlpIOHelper.DeleteFile(localPath);
                        }
                        ZlpIOHelper.MoveFile(tmpfile, localPath, true);
                        whc.Add("X-SMB-Download", "OK");
                    }catch
                    {
                        if ( ZlpIOHelper.FileExists(tmpfile ))
                        {
                            try
                            {
                                ZlpIOHelper.DeleteFile(tmpfile);
                            }catch
                            {
                                
                            }
                        }
                     
                        whc.Add("X-SMB-Download", "Fault");
                       
                    }
                    this.OnRequestCallback(null, null, whc);

                }
            }
        }

        /// <summary>
        /// requestFileSize is set from the local file's length before sending, which makes the
        /// chunked branch of uploadProgressChanged usable for this request.
        /// </summary>
        public void putForUpload(String localFilePath)
        {
            ZlpFileInfo fInfo = new ZlpFileInfo(localFilePath);
            requestFileSize = fInfo.Length;

            if (xAuthToken != null && xAuthToken.Length > 0)
            {
                this.webClient.Headers.Add("x-auth-token", xAuthToken);
            }
            Uri urlObj = new Uri(this.accessUrl);
            using (var wbc = new WebClient())
            {
                wbc.Headers = this.webClient.Headers;
                wbc.UploadFileCompleted += new UploadFileCompletedEventHandler(WebClient_UploadFileCompleted);
                wbc.UploadProgressChanged += uploadProgressChanged;

                // Uploads the file as the body of a PUT. The continuation reports a JObject: fault
                // markers on failure, or otherwise the server's JSON with an upload marker added.
                wbc.UploadFileTaskAsync(urlObj, "PUT", localFilePath).ContinueWith(
                    uploadTask =>
                    {
                        JObject rtnObject = new JObject();
                        if (uploadTask.IsFaulted || uploadTask.IsCanceled)
                        {
                            rtnObject.Add("X-SMB-Upload", "Fault");
                            if (wbc.Headers.AllKeys.Contains("X-Status-Code"))
                            {
                                String oldStatusCode = String.Concat( wbc.Headers.GetValues("X-Status-Code"));
                                rtnObject.Add("X-Status-Code", oldStatusCode);
                            }

                            if (wbc.Headers.AllKeys.Contains("cancel"))
                            {
                                String oldUploadError = String.Concat(wbc.Headers.GetValues("cancel"));
                                rtnObject.Add("cancel", oldUploadError);
                            }

                            this.OnRequestCallback(rtnObject, null, null );
                            return;
                        }

                        // Result is the response body, decoded as UTF-8 text before being parsed
                        // as JSON.
                        byte[] s = uploadTask.Result;
                        string jsonStr = Encoding.UTF8.GetString(s);
                        try
                        {
                            rtnObject = JObject.Parse(jsonStr);
                            // Only an "rtn" value of "0" counts as OK; any other value marks the
                            // upload as a fault.
                            if (rtnObject.GetValue<String>("rtn", "1") == "0")
                            {
                                rtnObject.Add("X-SMB-Upload", "OK");
                            }
                            else
                            {
                                rtnObject.Add("X-SMB-Upload", "Fault");
                            }
                        }
                        catch
                        {

                        }
                        this.OnRequestCallback(rtnObject, null, null);

                    });
            }
        }

        public void postForUpload ( String localFilePath)
        {
            if ( xAuthToken != null && xAuthToken.Length > 0 )
            {
                this.webClient.Headers.Add("x-auth-token", xAuthToken);
            }
            Uri urlObj = new Uri(this.accessUrl);
            this.webClient.UploadDataCompleted += new UploadDataCompletedEventHandler(WebClient_UploadDataCompleted);

            // The whole file is read into memory and sent as one POST body. Any failure in reading
            // it reports a fault before a request is made.
            byte[] ffString = null;
            try
            {
                ZlpFileInfo fInfo = new ZlpFileInfo(localFilePath);
                ffString = new byte[fInfo.Length];
                using (System.IO.FileStream fs = Alphaleonis.Win32.Filesystem.File.Open(localFilePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                {
                    fs.Read(ffString, 0, (int)fInfo.Length);
                    fs.Close();
                }
            }
            catch
            {
                JObject getObj = new JObject();
                getObj.Add("X-SMB-Upload", "Fault");
                this.OnRequestCallback(getObj, null, null);
                return;
            }

            // Sends the bytes read above as a POST body. The continuation reports results exactly
            // as putForUpload does.
            using ( var wbc = new WebClient())
            {
                wbc.Headers = this.webClient.Headers;
                wbc.UploadFileCompleted += new UploadFileCompletedEventHandler(WebClient_UploadFileCompleted);
                wbc.UploadDataCompleted += new UploadDataCompletedEventHandler(WebClient_UploadDataCompleted);
                wbc.UploadProgressChanged += uploadProgressChanged;

                var ret = wbc.UploadDataTaskAsync(urlObj, "POST", ffString).ContinueWith(uploadTask =>
                {
                    JObject retObj = new JObject();
                    if (uploadTask.IsFaulted || uploadTask.IsCanceled)
                    {
                        retObj.Add("X-SMB-Upload", "Fault");
                        if (wbc.Headers.AllKeys.Contains("X-Status-Code"))
                        {
                            String oldStatusCode = String.Concat(wbc.Headers.GetValues("X-Status-Code"));
                            retObj.Add("X-Status-Code", oldStatusCode);

                        }
                        if (wbc.Headers.AllKeys.Contains("cancel"))
                        {
                            String oldUploadError = String.Concat(wbc.Headers.GetValues("cancel"));
                            retObj.Add("cancel", oldUploadError);
                        }

                        this.OnRequestCallback(retObj, null, null);
                        return;
                    }

                    byte[]  s = uploadTask.Result ;
                    string jsonStr = Encoding.UTF8.GetString(s);
                    try
                    {
                        retObj = JObject.Parse(jsonStr);
                        if (retObj.GetValue<String>("rtn", "1") == "0")
                        {
                            retObj.Add("X-SMB-Upload", "OK");
                        }
                        else
                        {
                            retObj.Add("X-SMB-Upload", "Fault");
                        }
                    }
                    catch
                    {
                       
                    }
                    this.OnRequestCallback(retObj, null, null);


                });
            }
        }

        /// <summary>
        /// Sends one chunk of at most 4,096,000 bytes per call; after each successful chunk the
        /// continuation saves the next offset and calls this method again. The steps for a
        /// 10,000,000-byte file are offset 0, offset 4096000, offset 8192000 (1,808,000 bytes, the
        /// final chunk), and then a commit request.
        /// </summary>
        public void postForChunkUpload(String localFilePath, String destPath = "")
        {
            if (xAuthToken != null && xAuthToken.Length > 0)
            {
                // Because the method calls itself once for each chunk and the shared headers
                // persist, the token is added only if it is not already there.
                if (!this.webClient.Headers.AllKeys.Contains("x-auth-token"))
                {
                    this.webClient.Headers.Add("x-auth-token", xAuthToken);
                }
            }
            Uri urlObj = new Uri(this.accessUrl);
            this.webClient.UploadDataCompleted += new UploadDataCompletedEventHandler(WebClient_UploadDataCompleted);

            byte[] ffString = null;
            bool isFinal = false;
            JObject jsonObj = new JObject();
            string UploadID = "";
            string strOffset = "";
            bool isCommit = false;
            String tempfile = "";
            String tempfileid = "";
            long fileOffset = 0;
            long uploadLength = 0;
            try
            {
                ZlpFileInfo fInfo = new ZlpFileInfo(localFilePath);
                String lastWriteTimePos = TimeStamp.DateTime_UnixTimeStampUTC(fInfo.LastWriteTime);
                // Progress is kept in the system temp folder, under a name hashed from the file
                // path, the destination and the file's last-write time. The file itself stores the
                // next offset or "commit", and the "_id" file stores the upload key. Changing the
                // local file gives a new name, so the upload starts over.
                tempfile = System.IO.Path.GetTempPath() + imageCacheHelper.getMD5(localFilePath + destPath + lastWriteTimePos);
                tempfileid = tempfile + "_id";
                if (System.IO.File.Exists(tempfile) && System.IO.File.Exists(tempfileid))
                {
                    // Saved progress older than 12 hours is ignored, and the upload starts again
                    // at offset 0 with a new key.
                    if (new ZlpFileInfo(tempfile).LastWriteTime.AddHours(12) > DateTime.Now)
                    {
                        using (var streamReader = new System.IO.StreamReader(tempfile))
                        {
                            strOffset = streamReader.ReadToEnd().Trim();
                        }
                        using (var streamReader = new System.IO.StreamReader(tempfileid))
                        {
                            UploadID = streamReader.ReadToEnd().Trim();
                        }
                    }
                }
                if (strOffset == "")
                {
                    strOffset = "0";
                }
                if (UploadID == "")
                {
                    // A new upload key is the UTC millisecond timestamp followed by one random
                    // digit from 0 to 9.
                    UploadID = TimeStamp.DateTime_UnixTimeStampUTCMS(System.DateTime.Now);
                    int cxa = new System.Random(Guid.NewGuid().GetHashCode()).Next(0, 10);
                    UploadID += cxa.ToString();
                }
                // An offset of "commit" means every byte has been sent. In that case this call
                // posts an empty body, with "x-offset" set to "commit" and "x-length" set to 0.
                if (strOffset != "commit")
                {
                    fileOffset = Convert2.ToInt64(strOffset);
                }
                else
                {
                    isCommit = true;
                }
                if (!isCommit)
                {
                    // A saved offset past the file's current end cannot be continued, so the
                    // upload is reported as a fault.
                    if ( fileOffset > fInfo.Length )
                    {
                        jsonObj.Add("X-SMB-Upload", "Fault");
                        this.OnRequestCallback(jsonObj, null, null);
                        return;
                    }
                    // When exactly 4,096,000 or fewer bytes remain, this chunk is the final one,
                    // because the test is strictly greater than.
                    if (fileOffset < fInfo.Length)
                    {
                        uploadLength = fInfo.Length - fileOffset;
                        if (uploadLength > 4096000 )
                        {
                            uploadLength = 4096000;
                        }
                        else
                        {
                            isFinal = true;
                        }
                    }
                    else
                    {
                        jsonObj.Add("X-SMB-Upload", "OK");
                        this.OnProgressCallback(100);
                        this.OnRequestCallback(jsonObj, null, null);
                        return;
                    }
                }

                // Each header is removed before being added again. The shared collection lives
                // across the recursive calls, and Add would otherwise append a second value to the
                // same header.
                if (this.webClient.Headers.AllKeys.Contains("x-chunk-key"))
                {
                    this.webClient.Headers.Remove("x-chunk-key");
                }
                this.webClient.Headers.Add("x-chunk-key", UploadID);

                if (this.webClient.Headers.AllKeys.Contains("x-offset"))
                {
                    this.webClient.Headers.Remove("x-offset");
                }
                this.webClient.Headers.Add("x-offset", strOffset);

                if (this.webClient.Headers.AllKeys.Contains("x-length"))
                {
                    this.webClient.Headers.Remove("x-length");
                }
                this.webClient.Headers.Add("x-length", uploadLength.ToString());

                // Reads only this chunk, starting at fileOffset. On a commit call the array is
                // empty and the file is not opened.
                ffString = new byte[uploadLength];
                if (uploadLength > 0)
                {
                    using (var fs = Alphaleonis.Win32.Filesystem.File.Open(localFilePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                    {
                        fs.Seek(fileOffset, System.IO.SeekOrigin.Begin);
                        fs.Read(ffString, 0, (int)uploadLength);
                    }
                }
                // Sets the progress fields for the chunk mapping; a commit call leaves them at the
                // values from the last chunk.
                if ( uploadLength > 0 )
                {
                    this.processedSize = fileOffset;
                    this.processingSize = uploadLength;
                }
            }
            catch
            {
                jsonObj.RemoveAll();
                jsonObj.Add("X-SMB-Upload", "Fault");

                this.OnRequestCallback(jsonObj, null, null);
                return;
            }

            using (var wbct = new WebClient())
            {
                // The client sending this chunk is stored in the base's usingWebClient field.
                this.usingWebClient = wbct;
                wbct.Headers = this.webClient.Headers;
                wbct.UploadDataCompleted += new UploadDataCompletedEventHandler(WebClient_UploadDataCompleted);
                wbct.UploadFileCompleted += new UploadFileCompletedEventHandler(WebClient_UploadFileCompleted);
                wbct.UploadProgressChanged += uploadProgressChanged;

                wbct.UploadDataTaskAsync(urlObj, "POST", ffString).ContinueWith(
                    uploadTask =>
                    {

                        jsonObj = new JObject();
                        if (uploadTask.IsFaulted || uploadTask.IsCanceled)
                        {
                            jsonObj.Add("X-SMB-Upload", "Fault");
                            if (wbct.Headers.AllKeys.Contains("X-Status-Code" ))
                            {
                                String oldStatusCode = String.Concat( wbct.Headers.GetValues("X-Status-Code"));
                                jsonObj.Add("X-Status-Code", oldStatusCode);
                            }

                            if ( wbct.Headers.AllKeys.Contains("cancel"))
                            {
                                String oldUploadError = String.Concat(wbct.Headers.GetValues("cancel"));
                                jsonObj.Add("cancel", oldUploadError);
                            }

                            this.OnRequestCallback(jsonObj, null, null);
                            return;
                        }

                        byte[] s = uploadTask.Result;
                        string jsonStr = Encoding.UTF8.GetString(s);
                        // These server messages mean the server no longer accepts this key or
                        // offset. The local state files are deleted so that the next call starts
                        // again at 0. The response is still parsed and reported below.
                        if ( jsonStr.IndexOf("temp file is not existed") >= 0 || jsonStr.IndexOf("offset is invalid") >= 0 )
                        {
                            try
                            {
                                System.IO.File.Delete(tempfile);
                            }catch
                            {

                            }
                            try
                            {
                                System.IO.File.Delete(tempfileid);
                            }catch
                            {

                            }
                        }
                        try
                        {
                            jsonObj = JObject.Parse(jsonStr);
                        }
                        catch
                        {
                            jsonObj.Add("X-SMB-Upload", "Fault");
                            this.OnRequestCallback(jsonObj, null, null);
                            return;
                        }
                        string rtn = jsonObj.GetValue<String>("rtn", "1");
                        // The quota status is checked before "rtn". It shows a tray message from
                        // the resources and reports a fault.
                        if ( jsonObj.GetValue<String>("status", "" ) == "Exceed quota limit" )
                        {
                            NotificationMgr.NotificaitonMgr.instance.addTrayMessage(Properties.Resources.files_overquota);
                            jsonObj.Add("X-SMB-Upload", "Fault");
                            this.OnRequestCallback(jsonObj, null, null);
                            return;
                        }
                        if (rtn != "0")
                        {
                            jsonObj.Add("X-SMB-Upload", "Fault");
                            this.OnRequestCallback(jsonObj, null, null);
                            return;
                        }
                        // After a successful chunk, the next offset is saved, or "commit" after
                        // the final chunk, and the method calls itself to send the next request.
                        // This continuation then reports nothing itself.
                        if (!isCommit)
                        {
                            if (!isFinal)
                            {
                                System.IO.File.WriteAllText(tempfile, (fileOffset + uploadLength).ToString() );
                                System.IO.File.WriteAllText(tempfileid, UploadID);

                                postForChunkUpload(localFilePath, destPath);
                                return;
                            }
                            else
                            {
                                System.IO.File.WriteAllText(tempfile, "commit");
                                System.IO.File.WriteAllText(tempfileid, UploadID);

                                postForChunkUpload(localFilePath, destPath);
                                return;
                            }
                        }
                        else
                        {
                            // A successful commit deletes both state files, so a later upload of
                            // the same unchanged file starts from offset 0.
                            if ( System.IO.File.Exists(tempfile))
                            {
                                System.IO.File.Delete(tempfile);
                            }
                            if (System.IO.File.Exists(tempfileid))
                            {
                                System.IO.File.Delete(tempfileid);
                            }
                            jsonObj.Add("X-SMB-Upload", "OK");
                            this.OnRequestCallback(jsonObj, null, null);
                            return;
                        }

                    });
            }
        }
    }
}
