/*
 * Sends one HTTP request per call to the address in accessUrl using a shared HttpClient, and
 * reports every outcome through the requestCallback event rather than a return value. Each verb
 * method adds the x-auth-token header when a token is set, sends with the _cts cancellation token,
 * and handles the reply in a ContinueWith continuation. There the body becomes a JObject: the
 * parsed object, arrays wrapped as {"list": [...]}, or an empty object, with FC-Fault marking
 * failed transports or fault-like keys. The save variants write the body to a file and report
 * through a WebHeaderCollection. Headers and timeout must be set before a verb is called, because
 * each verb's using block disposes httpClient once its continuation finishes, so an instance
 * serves one request.
 */
using CommonClass;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SyvoTra.Module.httpAPI
{
    public class httpBaseRequest
    {
        /// <summary>
        /// The response headers argument is null when no response arrived, for example on a
        /// transport failure, timeout or cancel. The WebHeaderCollection argument is filled only by
        /// postAndSave and postAndSaveProgress.
        /// </summary>
        public delegate void requestHandler(JObject jsonObj, HttpResponseHeaders resHeader, WebHeaderCollection wcResHeader = null);

        /// <summary>
        /// Name of the header that carries the reply's status name, e.g. "OK".
        /// </summary>
        public static readonly string HEADER_STATUS = "X-Status-Code";
        /// <summary>
        /// Raised from inside each verb's continuation, on a thread-pool thread, so handlers must
        /// not assume they run on the calling thread.
        /// </summary>
        public event httpBaseRequest.requestHandler requestCallback;

        /// <summary>
        /// In this class the progress value is only ever 100, raised by postAndSaveProgress when
        /// its request finishes or fails.
        /// </summary>
        public delegate void requestProgressHandler(int progreess);
        public event httpBaseRequest.requestProgressHandler progressCallback;

        /// <summary>
        /// Shared by every verb call on this instance and cancelled by cancel(). A cancelled source
        /// stays cancelled, so any verb started afterwards gets a cancelled task straight away and
        /// reports FC-Fault.
        /// </summary>
        public CancellationTokenSource _cts = new CancellationTokenSource();

        /// <summary>
        /// Parsed with new Uri at the start of each verb, so the empty default from the
        /// parameterless constructor must be replaced with an absolute address before sending.
        /// </summary>
        public string accessUrl { get; set; }

        /// <summary>
        /// When non-empty, each verb adds it to httpClient's default headers as x-auth-token just
        /// before sending.
        /// </summary>
        public string xAuthToken { get; set; }

        /// <summary>
        /// All verbs send through this client; webClient only mirrors headers from setHeader and,
        /// like usingWebClient, is cancelled by cancel().
        /// </summary>
        public HttpClient httpClient;
        public WebClient webClient;
        public WebClient usingWebClient;

        /// <summary>
        /// True marks an authentication request. It stops a 401 reply from triggering the token
        /// refresh and lets the post overloads add X-Auth-Fail.
        /// </summary>
        public bool isAuthReq;
        /// <summary>
        /// A non-empty value, together with isAuthReq false, makes a 401 reply in get or
        /// post(HttpContent) call refresh_all_token for this device.
        /// </summary>
        public string deviceUUID = "";

        /// <summary>
        /// SecurityProtocol is a static ServicePointManager setting, so each construction sets TLS
        /// 1.2 for the whole process and not just for this instance.
        /// </summary>
        public httpBaseRequest()
        {
            httpClient = new HttpClient();
            webClient = new WebClient();
            accessUrl = "";
            xAuthToken = "";
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
        }

        public httpBaseRequest(string url)
        {
            httpClient = new HttpClient();
            webClient = new WebClient();
            accessUrl = url;
            xAuthToken = "";
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// Subscribes cb to requestCallback, so a caller needs no separate += before calling a
        /// verb.
        /// </summary>
        public httpBaseRequest(string url, httpBaseRequest.requestHandler cb)
        {
            httpClient = new HttpClient();
            webClient = new WebClient();
            accessUrl = url;
            xAuthToken = "";
            this.requestCallback += cb;
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// Also removes an x-auth-token added by an earlier verb call, because that header lives in
        /// the same default header collection.
        /// </summary>
        public void clearHeader()
        {
            if (httpClient != null)
            {
                httpClient.DefaultRequestHeaders.Clear();
            }

            if (webClient != null)
            {
                webClient.Headers.Clear();
            }
        }

        /// <summary>
        /// TryAddWithoutValidation skips format checks, and it appends to any existing values of
        /// the same name, so calling this twice with one key leaves two values on httpClient but
        /// only the latest on webClient.
        /// </summary>
        public void setHeader(string key, string value)
        {
            if (httpClient == null)
            {
                httpClient = new System.Net.Http.HttpClient();
            }

            httpClient.DefaultRequestHeaders.TryAddWithoutValidation(key, value);

            if (webClient == null)
            {
                webClient = new WebClient();
            }

            // Assigning through the indexer replaces an existing value, whereas Add would append
            // to it; this branch keeps the WebClient copy single-valued.
            if (webClient.Headers[key] != null)
            {
                webClient.Headers[key] = value;
            }
            else
            {
                webClient.Headers.Add(key, value);
            }
        }

        /// <summary>
        /// unit:seconds
        /// default 100 seconds
        /// </summary>
        /// <param name="timeoutSeconds"></param>
        public void setTimeout(int timeoutSeconds)
        {
            if (httpClient == null)
            {
                httpClient = new HttpClient();
            }
            // Seconds are normalised by TimeSpan, so 150 becomes 2 minutes 30 seconds. HttpClient
            // rejects zero or negative values and refuses changes once it has sent a request, so
            // call this before any verb.
            httpClient.Timeout = new TimeSpan(0, 0, timeoutSeconds);
        }

        /// <summary>
        /// GET that parses a JSON reply. This is the only verb that adds FC-Timeout, which sets a
        /// timeout apart from a cancel() call.
        /// </summary>
        public async void get()
        {
            Uri httpUrl = new Uri(accessUrl);
            
            if (this.xAuthToken != null && this.xAuthToken.Length > 0)
            {
                // Goes into the default headers, so the token is sent with this request and with
                // any later one made on the same client.
                this.httpClient.DefaultRequestHeaders.Add("x-auth-token", this.xAuthToken);
            }

            using (HttpClient hct = this.httpClient)
            {
                // ContinueWith runs whether the request succeeded, failed or was cancelled, so
                // outcomes are read from the task's state and exceptions never reach the await.
                await hct.GetAsync(httpUrl, this._cts.Token).ContinueWith(
                    (getTask) => {
                        JObject jsonObj = null;
                        // IsFaulted and IsCanceled are tested before Result, because reading
                        // Result on a faulted or cancelled task would throw.
                        if (getTask.IsFaulted == true || getTask.IsCanceled == true || getTask.Result == null)
                        {
                            jsonObj = new JObject();

                            // A cancelled task while _cts has not been cancelled means
                            // HttpClient's own Timeout expired, so FC-Timeout is added alongside
                            // FC-Fault. After cancel() only FC-Fault is set.
                            if (getTask.IsCanceled == true)
                            {
                                if (this._cts.IsCancellationRequested == false)
                                {
                                    jsonObj.Add(new JProperty("FC-Timeout", true));
                                }
                            }
                            jsonObj.Add(new JProperty("FC-Fault", true));
                            requestCallback?.Invoke(jsonObj, null);
                            return;
                        }

                        HttpResponseMessage response = getTask.Result;

                        // Stores the status enum's name, for example "OK" for 200 or "NotFound"
                        // for 404, so callbacks can read the status from the headers alone.
                        response.Headers.Add("X-Status-Code", response.StatusCode.ToString());

                        // Matching the name "Unauthorized" catches a 401 reply.
                        if (response.StatusCode.ToString().IndexOf("Unauthorized") >= 0 && this.deviceUUID != "" && this.isAuthReq == false)
                        {
                            ConnectionMgr.ConnMgr.instance.refresh_all_token(this.deviceUUID);
                        }

                        HttpResponseHeaders header = response.Headers;

                        jsonObj = new JObject();

                        try
                        {
                            Task<string> jsonString = response.Content.ReadAsStringAsync();

                            // Blocks the continuation's thread until the whole body is read, so
                            // the parse below sees the complete text.
                            jsonString.Wait();

                            // The first character picks the parse. For example, [1,2] becomes
                            // {"list":[1,2]}. A body starting with anything else, such as plain
                            // text, leaves an empty object. An empty body throws on index 0 and
                            // lands in the catch.
                            if ('[' == jsonString.Result[0])
                            {
                                JArray jsonArr = JArray.Parse(jsonString.Result);

                                jsonObj = new JObject();
                                jsonObj.Add("list", jsonArr);
                            }
                            else if ('{' == jsonString.Result[0])
                            {
                                jsonObj = JObject.Parse(jsonString.Result);
                            }

                            // A key holding "fault" or "error_code" sets FC-Fault (isFaultReply).
                            if (isFaultReply(jsonObj, jsonString.Result))
                            {
                                jsonObj.Add(new JProperty("FC-Fault", true));
                            }
                        }
                        catch (Exception)
                        {
                            // A body that fails to parse is reported as an empty object without
                            // FC-Fault, so the caller must check X-Status-Code to tell it apart
                            // from success.
                            jsonObj = new JObject();
                        }

                        // The headers passed on include the X-Status-Code entry added above.
                        requestCallback?.Invoke(jsonObj, header);
                    });
            }
        }

        /// <summary>
        /// Streams a GET reply into localPath. The callback gets an empty object on success and
        /// FC-Fault on transport or write failure.
        /// </summary>
        public virtual async void getAndSave(string localPath)
        {
            Uri httpUrl = new Uri(accessUrl);

            if (this.xAuthToken != null && this.xAuthToken.Length > 0)
            {
                this.httpClient.DefaultRequestHeaders.Add("x-auth-token", this.xAuthToken);
            }

            using (HttpClient hct = this.httpClient)
            {
                await hct.GetAsync(httpUrl, this._cts.Token).ContinueWith(
                    (getTask) =>
                    {
                        JObject jsonObj = new JObject();

                        // Unlike get, a timeout and a cancel() both report only FC-Fault.
                        if (getTask.IsFaulted == true || getTask.IsCanceled == true || getTask.Result == null)
                        {
                            jsonObj.Add(new JProperty("FC-Fault", true));
                            requestCallback?.Invoke(jsonObj, null);
                            return;
                        }

                        HttpResponseMessage response = getTask.Result;

                        response.Headers.Add("X-Status-Code", response.StatusCode.ToString());

                        try
                        {
                            // A non-2xx status throws here and skips the file write. The catch
                            // below then reports an empty object with no FC-Fault, so the status
                            // is visible only through X-Status-Code.
                            response.EnsureSuccessStatusCode();

                            // The continuation runs however the file write ends, faulted or not,
                            // and the callback receives the response headers plus a JObject that
                            // is empty, or carries FC-Fault when the write failed.
                            response.Content.ReadAsFileAsync(localPath, true).ContinueWith(readTask => {
                                HttpResponseHeaders header = response.Headers;
                                if (readTask.Exception != null || readTask.IsCanceled)
                                {
                                    jsonObj.Add(new JProperty("FC-Fault", true));
                                }
                                requestCallback?.Invoke(jsonObj, header);
                            });
                        }
                        catch (HttpRequestException hre)
                        {
                            // Only the exception message and request URI are written to the
                            // console; the callback still fires with the response headers.
                            Console.WriteLine("Http GetAndSave -> {0} , URL : {1} ", hre.Message, response.RequestMessage.RequestUri);
                            requestCallback?.Invoke(jsonObj, response.Headers);
                        }
                    });
            }

        }

        /// <summary>
        /// POST with no body.
        /// </summary>
        public async void post()
        {
            Uri httpUrl = new Uri(this.accessUrl);

            if (this.xAuthToken != null && this.xAuthToken.Length > 0)
            {
                this.httpClient.DefaultRequestHeaders.Add("x-auth-token", this.xAuthToken);
            }

            StringContent jsonContent = new StringContent("", Encoding.UTF8, "application/json");

            // ServerCertificateValidationCallback is a process-wide static.
            // ValidateServerCertificate accepts a certificate only when there are no SSL policy
            // errors.
            System.Net.ServicePointManager.ServerCertificateValidationCallback = httpBaseRequest.ValidateServerCertificate;

            using (HttpClient hct = this.httpClient)
            {
                // A null content sends the POST with no body.
                await hct.PostAsync(httpUrl, null, this._cts.Token).ContinueWith(
                    (postTask) =>
                    {
                        JObject jsonObj = new JObject();
                        if (postTask.IsFaulted == true || postTask.IsCanceled == true || postTask.Result == null)
                        {
                            jsonObj = new JObject();
                            jsonObj.Add(new JProperty("FC-Fault", true));
                            requestCallback?.Invoke(jsonObj, null);
                            return;
                        }

                        HttpResponseMessage response = postTask.Result;

                        response.Headers.Add("X-Status-Code", response.StatusCode.ToString());

                        HttpResponseHeaders header = response.Headers;

                        try
                        {
                            Task<string> jsonString = response.Content.ReadAsStringAsync();

                            jsonString.Wait();

                            // An empty reply skips parsing and leaves an empty object. A reply
                            // that is a JSON array makes JObject.Parse throw and is also reported
                            // as empty.
                            if ("" != jsonString.Result)
                            {                                                                
                                jsonObj = JObject.Parse(jsonString.Result);

                                if (isFaultReply(jsonObj, jsonString.Result))
                                {
                                    jsonObj.Add(new JProperty("FC-Fault", true));
                                }
                                else if (hct.DefaultRequestHeaders.Contains("X-FC-Commit"))
                                {
                                    jsonObj.Add("X-FC-Upload", "OK");
                                }
                            }
                        }
                        catch (Exception)
                        {
                            jsonObj = new JObject();
                        }

                        requestCallback?.Invoke(jsonObj, header);
                    });
            }
        }

        /// <summary>
        /// A reply signals a fault when one of the keys of json, the body as read, holds "fault" or
        /// "error_code", ignoring case. Values, such as the names and paths of files, are not read.
        /// A body that was not read as JSON (json null) is searched whole.
        /// </summary>
        public static bool isFaultReply(JObject json, string body)
        {
            // Descendants walks nested objects and arrays, so {"data":{"error_code":5}} matches.
            // {"status":"fault"} does not, since only property names are collected.
            IEnumerable<string> texts = json == null ? new[] { body } : json.Descendants().OfType<JProperty>().Select(p => p.Name);
            // The substring test is case-insensitive, so keys like "faultString" or "Error_Code"
            // also match.
            return texts.Any(t => t.IndexOf("fault", StringComparison.OrdinalIgnoreCase) >= 0
                || t.IndexOf("error_code", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Returns true only when the TLS handshake reported no policy errors, for example no name
        /// mismatch and no untrusted chain.
        /// </summary>
        public static bool ValidateServerCertificate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        /// <summary>
        /// POSTs the JObject as UTF-8 JSON text. The reply must be a JSON object; anything else,
        /// including an empty body, is reported as an empty object.
        /// </summary>
        public async void post(JObject jContent)
        {
            Uri httpUrl = new Uri(this.accessUrl);

            StringContent jsonContent = new StringContent(jContent.ToString(), Encoding.UTF8, "application/json");

            if (this.xAuthToken != null && this.xAuthToken.Length > 0)
            {
                this.httpClient.DefaultRequestHeaders.Add("x-auth-token", this.xAuthToken);
            }

            System.Net.ServicePointManager.ServerCertificateValidationCallback = httpBaseRequest.ValidateServerCertificate;

            using (HttpClient hct = this.httpClient)
            {
                await hct.PostAsync(httpUrl, jsonContent, this._cts.Token).ContinueWith(
                    (postTask) =>
                    {
                        JObject jsonObj = new JObject();
                        if (postTask.IsFaulted == true || postTask.IsCanceled == true || postTask.Result == null)
                        {
                            jsonObj = new JObject();
                            jsonObj.Add(new JProperty("FC-Fault", true));
                            requestCallback?.Invoke(jsonObj, null);
                            return;
                        }

                        HttpResponseMessage response = postTask.Result;
                        HttpResponseHeaders header = response.Headers;

                        try
                        {
                            Task<string> jsonString = response.Content.ReadAsStringAsync();

                            jsonString.Wait();

                            // There is no first-character check here, so an array or an empty
                            // reply throws and is caught below.
                            jsonObj = JObject.Parse(jsonString.Result);

                            // The "Unauthorized" test looks at the body text, not the status code.
                            // This overload adds no X-Status-Code header and never calls the token
                            // refresh.
                            if (this.isAuthReq == true && jsonString.Result.IndexOf("Unauthorized") >= 0)
                            {
                                jsonObj.Add(new JProperty("X-Auth-Fail", true));
                            }

                            if (isFaultReply(jsonObj, jsonString.Result))
                            {
                                jsonObj.Add(new JProperty("FC-Fault", true));
                            }
                        }
                        catch (Exception)
                        {
                            jsonObj = new JObject();
                        }

                        requestCallback?.Invoke(jsonObj, header);
                    });
            }
        }

        /// <summary>
        /// POSTs caller-supplied content, for example a multipart form. Non-2xx replies are
        /// reported without reading the body.
        /// </summary>
        public async void post(System.Net.Http.HttpContent content)
        {
            Uri httpUrl = new Uri(this.accessUrl);

            if (this.xAuthToken != null && this.xAuthToken.Length > 0)
            {
                this.httpClient.DefaultRequestHeaders.Add("x-auth-token", this.xAuthToken);
            }

            System.Net.ServicePointManager.ServerCertificateValidationCallback = httpBaseRequest.ValidateServerCertificate;

            using (HttpClient hct = this.httpClient)
            {
                await hct.PostAsync(httpUrl, content, this._cts.Token).ContinueWith(
                    (postTask) =>
                    {
                        // Starts as null, so a body beginning with neither [ nor { stays null. In
                        // that case isFaultReply scans the raw text, and the null check further
                        // down supplies an empty object.
                        JObject jsonObj = null;
                        if (postTask.IsFaulted == true || postTask.IsCanceled == true || postTask.Result == null)
                        {
                            jsonObj = new JObject();
                            jsonObj.Add(new JProperty("FC-Fault", true));
                            requestCallback?.Invoke(jsonObj, null);
                            return;
                        }

                        HttpResponseMessage response = postTask.Result;

                        response.Headers.Add("X-Status-Code", response.StatusCode.ToString());

                        if (response.StatusCode.ToString().IndexOf("Unauthorized") >= 0 && this.deviceUUID != "" && this.isAuthReq == false)
                        {
                            ConnectionMgr.ConnMgr.instance.refresh_all_token(this.deviceUUID);
                        }

                        HttpResponseHeaders header = response.Headers;

                        try
                        {
                            // On a non-2xx status the callback gets an empty object, plus
                            // X-Auth-Fail for a 401 on an authentication request, and the body is
                            // never read.
                            response.EnsureSuccessStatusCode();
                        }
                        catch (HttpRequestException)
                        {
                            jsonObj = new JObject();
                            if (this.isAuthReq == true && response.StatusCode == HttpStatusCode.Unauthorized)
                            {
                                jsonObj.Add(new JProperty("X-Auth-Fail", true));
                            }                            
                            requestCallback?.Invoke(jsonObj, header);
                            return;
                        }

                        try
                        {
                            Task<string> jsonString = response.Content.ReadAsStringAsync();

                            jsonString.Wait();

                            if ('[' == jsonString.Result[0])
                            {
                                JArray jsonArr = JArray.Parse(jsonString.Result);

                                jsonObj = new JObject();
                                jsonObj.Add("list", jsonArr);
                            }
                            else if ('{' == jsonString.Result[0])
                            {
                                jsonObj = JObject.Parse(jsonString.Result);
                            }

                            if (isFaultReply(jsonObj, jsonString.Result))
                            {
                                jsonObj.Add(new JProperty("FC-Fault", true));
                            }
                        }
                        catch (Exception)
                        {
                            jsonObj = new JObject();
                        }

                        // Covers bodies that matched neither bracket, so the callback never
                        // receives null.
                        if (jsonObj == null)
                        {
                            jsonObj = new JObject();
                        }

                        requestCallback?.Invoke(jsonObj, header);
                    });
            }
        }


        /// <summary>
        /// POSTs content and saves the reply to localPath. The outcome is carried in the
        /// WebHeaderCollection: X-SMB-Download "OK" or "Fault", plus FC-Fault when no response
        /// arrived.
        /// </summary>
        public async void postAndSave(System.Net.Http.HttpContent content, string localPath)
        {
            Uri httpUrl = new Uri(this.accessUrl);

            if (this.xAuthToken != null && this.xAuthToken.Length > 0)
            {
                this.httpClient.DefaultRequestHeaders.Add("x-auth-token", this.xAuthToken);
            }

            System.Net.ServicePointManager.ServerCertificateValidationCallback = httpBaseRequest.ValidateServerCertificate;

            using (HttpClient hct = this.httpClient)
            {
                await hct.PostAsync(httpUrl, content, this._cts.Token).ContinueWith(
                    (postTask) =>
                    {
                        JObject jsonObj = new JObject();
                        // A fresh collection per call, so these entries never carry over from an
                        // earlier request.
                        WebHeaderCollection whc = new WebHeaderCollection();
                        if (postTask.IsFaulted == true || postTask.IsCanceled == true || postTask.Result == null)
                        {
                            whc.Add("X-SMB-Download", "Fault");
                            whc.Add("FC-Fault", "Fault");
                            requestCallback?.Invoke(jsonObj, null, whc);
                            return;
                        }

                        HttpResponseMessage response = postTask.Result;

                        response.Headers.Add("X-Status-Code", response.StatusCode.ToString());

                        HttpResponseHeaders header = response.Headers;
                        
                        try
                        {
                            // A non-2xx status throws into the catch below, which reports
                            // X-SMB-Download "Fault" with the response headers and writes no file.
                            response.EnsureSuccessStatusCode();
                            // The continuation runs however the write task ends; X-SMB-Download
                            // is "OK" only when the file write completed.
                            response.Content.ReadAsFileAsync(localPath, true).ContinueWith(readTask => {
                                HttpResponseHeaders readHeader = response.Headers;
                                // The write's outcome is known only in this inner continuation, so
                                // the callback fires later than the outer continuation ends.
                                whc.Add("X-SMB-Download", (readTask.Exception != null || readTask.IsCanceled) ? "Fault" : "OK");
                                requestCallback?.Invoke(jsonObj, readHeader, whc);
                            });
                        }
                        catch (HttpRequestException hre)
                        {
                            whc.Add("X-SMB-Download", "Fault");
                            Console.WriteLine("HTTP POST SAVE error -> {0} , URL : {1} ", hre.Message, response.RequestMessage.RequestUri);
                            requestCallback?.Invoke(jsonObj, header, whc);
                        }

                    });
            }
        }


        /// <summary>
        /// Same as postAndSave, except that progressCallback gets 100 on every finishing path:
        /// transport failure, non-2xx status, or write completion. No intermediate values are
        /// reported.
        /// </summary>
        public async void postAndSaveProgress(System.Net.Http.HttpContent content, string localPath)
        {
            Uri httpUrl = new Uri(this.accessUrl);

            if (this.xAuthToken != null && this.xAuthToken.Length > 0)
            {
                this.httpClient.DefaultRequestHeaders.Add("x-auth-token", this.xAuthToken);
            }

            System.Net.ServicePointManager.ServerCertificateValidationCallback = httpBaseRequest.ValidateServerCertificate;

            using (HttpClient hct = this.httpClient)
            {
                await hct.PostAsync(httpUrl, content, this._cts.Token).ContinueWith(
                    (postTask) =>
                    {
                        WebHeaderCollection whc = new WebHeaderCollection();
                        JObject jsonObj = new JObject();
                        if (postTask.IsFaulted == true || postTask.IsCanceled == true || postTask.Result == null)
                        {
                            // Reports 100 before the failure callback, so a progress display
                            // closes even when nothing downloaded. Unlike postAndSave, FC-Fault is
                            // not added here.
                            OnProgressCallback(100);
                            whc.Add("X-SMB-Download", "Fault");
                            requestCallback?.Invoke(jsonObj, null, whc);
                            return;
                        }

                        HttpResponseMessage response = postTask.Result;

                        response.Headers.Add("X-Status-Code", response.StatusCode.ToString());

                        HttpResponseHeaders header = response.Headers;

                        try
                        {
                            response.EnsureSuccessStatusCode();
                            response.Content.ReadAsFileAsync(localPath, true).ContinueWith(readTask => {
                                
                                // Raised before requestCallback, so progress handlers see
                                // completion first.
                                OnProgressCallback(100);
                        
                                HttpResponseHeaders readHeader = response.Headers;
                                whc.Add("X-SMB-Download", (readTask.Exception != null || readTask.IsCanceled) ? "Fault" : "OK");
                                requestCallback?.Invoke(jsonObj, readHeader, whc);
                            });
                        }
                        catch (HttpRequestException hre)
                        {
                            OnProgressCallback(100);
                            whc.Add("X-SMB-Download", "Fault");
                            Console.WriteLine("HTTP POST SAVE error -> {0} , URL : {1} ", hre.Message, response.RequestMessage.RequestUri);
                            requestCallback?.Invoke(jsonObj, header, whc);
                        }

                    });
            }
        }

        /// <summary>
        /// PUT with no body. It adds no X-Status-Code header and checks no fault keys.
        /// </summary>
        public async void put()
        {
            Uri httpUrl = new Uri(this.accessUrl);

            if (this.xAuthToken != null && this.xAuthToken.Length > 0)
            {
                this.httpClient.DefaultRequestHeaders.Add("x-auth-token", this.xAuthToken);
            }

            System.Net.ServicePointManager.ServerCertificateValidationCallback = httpBaseRequest.ValidateServerCertificate;

            using (HttpClient hct = this.httpClient)
            {
                await hct.PutAsync(httpUrl, null, this._cts.Token).ContinueWith(
                    (putTask) =>
                    {
                        JObject jsonObj = new JObject();
                        if (putTask.IsFaulted == true || putTask.IsCanceled == true || putTask.Result == null)
                        {
                            jsonObj.Add(new JProperty("FC-Fault", true));
                            requestCallback?.Invoke(jsonObj, null);
                            return;
                        }

                        HttpResponseMessage response = putTask.Result;
                        HttpResponseHeaders header = putTask.Result.Headers;

                        try
                        {
                            Task<string> jsonString = response.Content.ReadAsStringAsync();

                            jsonString.Wait();

                            // If parsing throws, the empty catch leaves the empty object created
                            // earlier, because the assignment never happens.
                            jsonObj = JObject.Parse(jsonString.Result);
                        }
                        catch (Exception)
                        {
                        }

                        requestCallback?.Invoke(jsonObj, header);
                    });
            }
        }

        /// <summary>
        /// PUTs the JObject as UTF-8 JSON. Reply handling matches put(): a parsed object, or an
        /// empty one if parsing fails.
        /// </summary>
        public async void put(JObject jContent)
        {
            Uri httpUrl = new Uri(this.accessUrl);

            if (this.xAuthToken != null && this.xAuthToken.Length > 0)
            {
                this.httpClient.DefaultRequestHeaders.Add("x-auth-token", this.xAuthToken);
            }

            System.Net.ServicePointManager.ServerCertificateValidationCallback = httpBaseRequest.ValidateServerCertificate;

            StringContent jsonContent = new StringContent(jContent.ToString(), Encoding.UTF8, "application/json");

            using (HttpClient hct = this.httpClient)
            {
                await hct.PutAsync(httpUrl, jsonContent, this._cts.Token).ContinueWith(
                    (putTask) =>
                    {
                        JObject jsonObj = new JObject();
                        if (putTask.IsFaulted == true || putTask.IsCanceled == true || putTask.Result == null)
                        {
                            jsonObj.Add(new JProperty("FC-Fault", true));
                            requestCallback?.Invoke(jsonObj, null);
                            return;
                        }

                        HttpResponseMessage response = putTask.Result;
                        HttpResponseHeaders header = putTask.Result.Headers;

                        try
                        {
                            Task<string> jsonString = response.Content.ReadAsStringAsync();

                            jsonString.Wait();

                            jsonObj = JObject.Parse(jsonString.Result);
                        }
                        catch (Exception)
                        {
                        }

                        requestCallback?.Invoke(jsonObj, header);
                    });
            }
        }

        /// <summary>
        /// DELETE that parses an object reply and adds FC-Fault for fault-like keys, as post()
        /// does.
        /// </summary>
        public async void delete()
        {
            Uri httpUrl = new Uri(this.accessUrl);

            if (this.xAuthToken != null && this.xAuthToken.Length > 0)
            {
                this.httpClient.DefaultRequestHeaders.Add("x-auth-token", this.xAuthToken);
            }

            System.Net.ServicePointManager.ServerCertificateValidationCallback = httpBaseRequest.ValidateServerCertificate;

            using (HttpClient hct = this.httpClient)
            {
                await hct.DeleteAsync(httpUrl, this._cts.Token).ContinueWith(
                    (deleteTask) =>
                    {
                        JObject jsonObj = new JObject();
                        if (deleteTask.IsFaulted == true || deleteTask.IsCanceled == true || deleteTask.Result == null)
                        {
                            jsonObj.Add(new JProperty("FC-Fault", true));
                            requestCallback?.Invoke(jsonObj, null);
                            return;
                        }

                        HttpResponseMessage response = deleteTask.Result;
                        response.Headers.Add("X-Status-Code", response.StatusCode.ToString());

                        HttpResponseHeaders header = response.Headers;

                        try
                        {
                            Task<string> jsonString = response.Content.ReadAsStringAsync();

                            jsonString.Wait();

                            // An empty body, common for DELETE, skips parsing and yields an empty
                            // object. A parse error is swallowed with the same result.
                            if ("" != jsonString.Result)
                            {
                                jsonObj = JObject.Parse(jsonString.Result);

                                if (isFaultReply(jsonObj, jsonString.Result))
                                {
                                    jsonObj.Add(new JProperty("FC-Fault", true));
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }

                        requestCallback?.Invoke(jsonObj, header);
                    });
            }
        }
        /// <summary>
        /// Passes all three callback arguments through to requestCallback when at least one handler
        /// is attached.
        /// </summary>
        protected virtual void OnRequestCallback(JObject jsonObj, HttpResponseHeaders resHeader, WebHeaderCollection wcHeaders)
        {
            if (requestCallback != null)
            {
                requestCallback(jsonObj, resHeader, wcHeaders);
            }
        }

        /// <summary>
        /// Forwards the value to progressCallback subscribers when any are attached.
        /// </summary>
        protected virtual void OnProgressCallback(int progress)
        {
            if (progressCallback != null)
            {
                progressCallback(progress);
            }
        }


        /// <summary>
        /// Cancelling _cts makes a pending HttpClient task finish as cancelled, which get reports
        /// as FC-Fault without FC-Timeout. CancelAsync stops any pending asynchronous WebClient
        /// operation on either client.
        /// </summary>
        public void cancel()
        {
            this._cts.Cancel();

            if (this.webClient != null)
            {
                this.webClient.CancelAsync();
            }

            if (this.usingWebClient != null)
            {
                this.usingWebClient.CancelAsync();
            }
        }

    }
}
