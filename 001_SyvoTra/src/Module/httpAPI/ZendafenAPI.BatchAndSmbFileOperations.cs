/*
 * Sends file operations to the server at info.hostname and info.zendafenPort as HTTPS form posts
 * carrying info.zendafenToken: batch delete, move and copy, rename, single-path delete, SMB-style
 * move, and listing or setting a file revision. The task-based calls read a taskid from the first
 * response and then, inside that response handler, poll getTaskStatus once per round, blocking on
 * a ManualResetEvent until each status reply arrives. Polling stops when the status repeats, when
 * status replies keep failing, after 120 rounds, or when ConnMgr reports all_quit. The last
 * JObject goes to the caller's callback, with fault flags added when no usable response came back.
 * The revision calls hand the caller's callback straight to the request and do no polling.
 */
using SyvoTra.Module.ConnectionMgr;
using CommonClass;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;

namespace SyvoTra.Module.httpAPI
{
    public partial class ZendafenAPI
    {
        /// <summary>
        /// Joins every path into one "src" field and posts it to fileop/v1/Delete. The returned
        /// request has already been posted, and the result arrives only through callback. The
        /// handler decides among four exits: no response, no task id, synchronous completion, or
        /// polling the task until it settles.
        /// </summary>
        public static httpBaseRequest deleteBatch(FCInfo info, List<string> fileArray, httpBaseRequest.requestHandler callback = null)
        {
            List<KeyValuePair<string, string>> data = new List<KeyValuePair<string, string>>();

            // The separator goes only between entries. For paths A, B and C the loop builds A +
            // sep + B + sep + C, where each entry is first passed through getZendafenPath with
            // true. With an empty list the loop never runs, so "src" carries no paths.
            string sConcateString = ZendafenMisc.getConcateString();
            string postfileList = "";
            for (int i = 0; i < fileArray.Count; ++i)
            {
                //此处需要获取带绝对目录的路径
                postfileList += (i == 0 ? ZendafenMisc.getZendafenPath(info, fileArray[i], true) : sConcateString + ZendafenMisc.getZendafenPath(info, fileArray[i], true));
            }

            data.Add(new KeyValuePair<string, string>("src", postfileList));
            data.Add(new KeyValuePair<string, string>("delete_client",  "Windows"));

            FormUrlEncodedContent content = new FormUrlEncodedContent(data);
            string url = string.Format("https://{0}:{1}/fileop/v1/Delete", info.hostname, info.zendafenPort);
            // This lambda runs when the first response arrives. The wait it later does for the
            // status polls blocks whichever thread runs it, for up to the full polling time.
            var request = new ZendafenAPIRequest(info.zendafenToken, (jObj, headers, wcHeaders) =>
            {
                // A null response becomes a fresh object flagged with Delete-Fault and FC-Fault.
                // It is passed on with null headers because there is no response to take them
                // from.
                if (jObj == null)
                {
                    jObj = new JObject();
                    jObj.Add(new JProperty("Delete-Fault", true));
                    jObj.Add(new JProperty("FC-Fault", true));
                    if (callback != null)
                        callback(jObj, null, null);
                    return;
                }

                string taskID = jObj.GetValue("taskid", "");
                string no_async = jObj.GetValue("no_async", "");

                // With no task id there is nothing to poll, so the server's own object is returned
                // with fault flags added. JObject.Add throws if the property already exists, and
                // the empty catch swallows that so the callback still runs.
                if (taskID == "")
                {
                    try
                    {
                        jObj.Add(new JProperty("Delete-Fault", true));
                        jObj.Add(new JProperty("FC-Fault", true));
                    }
                    catch
                    {
                    }

                   
                    if (callback != null)
                        callback(jObj, headers, null);
                    return;
                }
                // When the server reports no_async as "1", the first response is already the final
                // one. It is forwarded as is and no status polling happens.
                if (no_async == "1")   //非异步
                {
                    if (callback != null)
                    {
                        callback(jObj, headers, null);
                    }
                    return;
                }

                // failCount counts null status replies and rounds where a non-running status
                // repeats unchanged. It resets whenever the status changes or reads "running".
                // keeyoldstatus holds the status from the previous round for that comparison.
                int failCount = 0;//因解析Json为空而出错的次数
                string keeyoldstatus = "";
                // The loop allows at most 120 rounds with an 800 ms sleep before each. That is
                // about 96 seconds of sleeping alone, plus the time each status request takes.
                for (int i = 0; i < 120; ++i)
                {
                    // On all_quit the handler returns without ever invoking callback. A caller
                    // waiting on the callback gets no result in that case.
                    if (ConnMgr.instance.all_quit)
                    {
                        return;
                    }
                    System.Threading.Thread.Sleep(800);
                    // A new event is created for every round. WaitOne below releases only after
                    // this round's status callback has set it.
                    System.Threading.ManualResetEvent restevent = new System.Threading.ManualResetEvent(false);
                    // The status callback assigns jObj, failCount and keeyoldstatus, which are
                    // captured from the enclosing handler. These writes are seen after WaitOne
                    // returns because the event is set only after they are made.
                    getTaskStatus(info, taskID, (resjObj, resheaders, reswcHeaders) =>
                    {
                        if (resjObj == null)
                        {
                            // A null status reply replaces the result with a fault object and
                            // clears keeyoldstatus. The next non-null status therefore counts as a
                            // change and resets failCount.
                            jObj = new JObject();
                            jObj.Add(new JProperty("Delete-Fault", true));
                            jObj.Add(new JProperty("FC-Fault", true));

                            failCount++;
                            keeyoldstatus = "";
                        }
                        else
                        {
                            string status = resjObj.GetValue("status", "");

                            // Example: the replies "running", "ok", "ok", "ok", "ok" leave
                            // failCount at 0, 0, 1, 2, 3, so the loop breaks on the fourth "ok". A
                            // finished task is reported only after its final status has repeated
                            // three more times.
                            if (keeyoldstatus != status || status == "running")
                            {
                                failCount = 0;
                                keeyoldstatus = status;
                            }
                            else
                            {
                                failCount++;
                            }


                            // On "ok" any FC-Fault key the status reply carries is removed before
                            // it becomes the result. Remove on an absent key does not throw.
                            if (status == "ok")
                                resjObj.Remove("FC-Fault");
                            jObj = resjObj;
                        }

                        // Set is called only while the event's handle is still valid and open.
                        if ((null != restevent) && (!restevent.SafeWaitHandle.IsInvalid) && (!restevent.SafeWaitHandle.IsClosed))
                        {
                            restevent.Set();
                        }

                    });

                    // The event is disposed right after the wait because a new one is made each
                    // round.
                    restevent.WaitOne();
                    restevent.Dispose();

                    // Three strikes end the polling early. They can come from repeated identical
                    // statuses, null replies, or both. For example, null, null, null also reaches
                    // 3, because each null clears keeyoldstatus and increments the count.
                    if (failCount >= 3)
                    {
                        break;
                    }
                }

                // The final result is whatever the last round stored. If all 120 rounds pass
                // without three strikes, that may still be a "running" status. The status reply's
                // headers are never forwarded; only the first response's headers reach the caller.
                if (callback != null)
                    callback(jObj, headers, null);
                return;
            });

            request.accessUrl = url;
            request.post(content);

            return request;
        }

        /// <summary>
        /// Posts the source paths as "src" and one destination as "det" to fileop/v1/Move. It then
        /// polls the returned task the same way deleteBatch does.
        /// </summary>
        public static httpBaseRequest moveBatch(FCInfo info, List<string> sPathArray, string dPath, httpBaseRequest.requestHandler callback = null)
        {

            List<KeyValuePair<string, string>> data = new List<KeyValuePair<string, string>>();

            string sConcateString = ZendafenMisc.getConcateString();
            string postfileList = "";
            for (int i = 0; i < sPathArray.Count; ++i)
            {
                postfileList += (i == 0 ? ZendafenMisc.getZendafenPath(info, sPathArray[i], true) : sConcateString + ZendafenMisc.getZendafenPath(info, sPathArray[i], true));
            }
            data.Add(new KeyValuePair<string, string>("src", postfileList));
            // The destination goes through the same getZendafenPath conversion, with true, as each
            // source.
            data.Add(new KeyValuePair<string, string>("det", ZendafenMisc.getZendafenPath(info, dPath, true)));

            FormUrlEncodedContent content = new FormUrlEncodedContent(data);

            string url = string.Format("https://{0}:{1}/fileop/v1/Move", info.hostname, info.zendafenPort);

            // Unlike deleteBatch, this handler never checks no_async. Once a task id is present it
            // always enters the polling loop.
            var request = new ZendafenAPIRequest(info.zendafenToken, (jObj, headers, wcHeaders) =>
            {
                // With no response at all, the caller receives a fault object and null headers.
                if (jObj == null)
                {
                    jObj = new JObject();
                    jObj.Add(new JProperty("Delete-Fault", true));
                    jObj.Add(new JProperty("FC-Fault", true));
                    if (callback != null)
                        callback(jObj, null, null);
                    return;
                }

                string taskID = jObj.GetValue("taskid", "");



                // The result of a failed JObject.Add is ignored here as in deleteBatch. The object
                // still reaches callback, with or without the flags added.
                if (taskID == "")
                {
                    try
                    {
                        jObj.Add(new JProperty("Delete-Fault", true));
                        jObj.Add(new JProperty("FC-Fault", true));
                    }
                    catch
                    {
                    }

                    if (callback != null)
                        callback(jObj, headers, null);
                    return;
                }

                int failCount = 0;//因解析Json为空而出错的次数
                string keeyoldstatus = "";
                // Same 120-round, 800 ms polling. A status has to repeat three times after it
                // first appears before the loop ends early.
                for (int i = 0; i < 120; ++i)
                {
                    // Returning here skips the final callback entirely.
                    if (ConnMgr.instance.all_quit)
                    {
                        return;
                    }
                    System.Threading.Thread.Sleep(800);
                    System.Threading.ManualResetEvent restevent = new System.Threading.ManualResetEvent(false);
                    // jObj is overwritten from inside this callback. After WaitOne returns, it
                    // holds the latest status reply or a fault object.
                    getTaskStatus(info, taskID, (resjObj, resheaders, reswcHeaders) =>
                    {
                        if (resjObj == null)
                        {
                            jObj = new JObject();
                            jObj.Add(new JProperty("Delete-Fault", true));
                            jObj.Add(new JProperty("FC-Fault", true));

                            failCount++;

                            keeyoldstatus = "";
                        }
                        else
                        {
                            string status = resjObj.GetValue("status", "");
                            // A status of "running" always resets failCount, so a task that keeps
                            // running is polled for all 120 rounds.
                            if (keeyoldstatus != status || status == "running")
                            {
                                failCount = 0;
                                keeyoldstatus = status;
                            }
                            else
                            {
                                failCount++;
                            }


                            if (status == "ok")
                                resjObj.Remove("FC-Fault");

                            jObj = resjObj;
                        }
                        if ((null != restevent) && (!restevent.SafeWaitHandle.IsInvalid) && (!restevent.SafeWaitHandle.IsClosed))
                        {
                            restevent.Set();
                        }
                    });
                    restevent.WaitOne();
                    restevent.Dispose();

                    if (failCount >= 3)
                    {
                        break;
                    }
                }

                // Runs after a three-strike break or after the last round, with the first
                // response's headers.
                if (callback != null)
                    callback(jObj, headers, null);
            });

            request.accessUrl = url;
            request.post(content);

            return request;
        }

        /// <summary>
        /// Builds the same "src" and "det" form as moveBatch but posts it to fileop/v1/Copy. It
        /// then follows the same taskid polling with no no_async shortcut.
        /// </summary>
        public static httpBaseRequest copyBatch(FCInfo info, List<string> sPathArray, string dPath, httpBaseRequest.requestHandler callback = null)
        {
            List<KeyValuePair<string, string>> data = new List<KeyValuePair<string, string>>();

            string sConcateString = ZendafenMisc.getConcateString();
            string postfileList = "";

            for (int i = 0; i < sPathArray.Count; ++i)
            {
                // The entries are joined with the separator from getConcateString, so two paths P
                // and Q become P + sep + Q.
                postfileList+= i == 0 ? ZendafenMisc.getZendafenPath(info,sPathArray[i], true) : sConcateString + ZendafenMisc.getZendafenPath(info, sPathArray[i], true);
            }
            data.Add(new KeyValuePair<string, string>("src", postfileList));
            data.Add(new KeyValuePair<string, string>("det", ZendafenMisc.getZendafenPath(info, dPath, true)));

            FormUrlEncodedContent content = new FormUrlEncodedContent(data);

            string url = string.Format("https://{0}:{1}/fileop/v1/Copy", info.hostname, info.zendafenPort);

            var request = new ZendafenAPIRequest(info.zendafenToken, (jObj, headers, wcHeaders) =>
            {
                // A missing first response gives the caller a fault object with null headers and
                // no polling.
                if (jObj == null)
                {
                    jObj = new JObject();
                    jObj.Add(new JProperty("Delete-Fault", true));
                    jObj.Add(new JProperty("FC-Fault", true));
                    if (callback != null)
                        callback(jObj, null, null);
                    return;
                }

                string taskID = jObj.GetValue("taskid", "");



                // Without a task id, the response is handed back with fault flags after an
                // attempted add, and no polling happens.
                if (taskID == "")
                {
                    try
                    {
                        jObj.Add(new JProperty("Delete-Fault", true));
                        jObj.Add(new JProperty("FC-Fault", true));
                    }
                    catch
                    {
                    }

                    if (callback != null)
                        callback(jObj, headers, null);
                    return;
                }

                int failCount = 0;//因解析Json为空而出错的次数
                string keeyoldstatus = "";
                // The sleep comes before each status request, so even a task that is already done
                // waits 800 ms before the first check.
                for (int i = 0; i < 120; ++i)
                {
                    if (ConnMgr.instance.all_quit)
                    {
                        return;
                    }
                    System.Threading.Thread.Sleep(800);
                    System.Threading.ManualResetEvent restevent = new System.Threading.ManualResetEvent(false);
                    // Each round blocks on this call's callback through restevent before deciding
                    // whether to continue.
                    getTaskStatus(info, taskID, (resjObj, resheaders, reswcHeaders) =>
                    {
                        if (resjObj == null)
                        {
                            jObj = new JObject();
                            jObj.Add(new JProperty("Delete-Fault", true));
                            jObj.Add(new JProperty("FC-Fault", true));

                            failCount++;

                            keeyoldstatus = "";
                        }
                        else
                        {
                            // The status is compared with the previous round to decide whether
                            // failCount grows or resets.
                            string status = resjObj.GetValue("status", "");
                            if (keeyoldstatus != status || status == "running")
                            {
                                failCount = 0;
                                keeyoldstatus = status;
                            }
                            else
                            {
                                failCount++;
                            }


                            if (status == "ok")
                                resjObj.Remove("FC-Fault");

                            jObj = resjObj;
                        }
                        if ((null != restevent) && (!restevent.SafeWaitHandle.IsInvalid) && (!restevent.SafeWaitHandle.IsClosed))
                        {
                            restevent.Set();
                        }
                    });
                    restevent.WaitOne();
                    restevent.Dispose();

                    if (failCount >= 3)
                    {
                        break;
                    }
                }

                // Delivers the last stored result. Like moveBatch, this handler has no trailing
                // return, but it ends here anyway.
                if (callback != null)
                    callback(jObj, headers, null);
            });

            request.accessUrl = url;
            request.post(content);

            return request;
        }

        /// <summary>
        /// Requests the revision list for one file by posting path and action=list to
        /// fbfileop/v1/RevisionOp. The caller's callback is handed straight to the request, so it
        /// sees the raw response without any fault flags or polling.
        /// </summary>
        public static httpBaseRequest getRevision(FCInfo info, string filePath, httpBaseRequest.requestHandler callback = null)
        {
            // The path is converted with the flag false, unlike the fileop and SMB calls in this
            // file, which pass true.
            var dataStream = new FormUrlEncodedContent(new List<KeyValuePair<string, string>> {
                new KeyValuePair<string, string>("path", ZendafenMisc.getZendafenPath(info,filePath,false)),
                new KeyValuePair<string, string>("action", "list")
            });
             

            var request = new ZendafenAPIRequest(info.zendafenToken, callback);
            string url = string.Format("https://{0}:{1}/fbfileop/v1/RevisionOp", info.hostname, info.zendafenPort); 
            // The final URL goes through getZendafenURL, unlike the fileop batch calls, which post
            // to the formatted URL directly.
            request.accessUrl = ZendafenMisc.getZendafenURL(info, url, "");
            request.post(dataStream);

            return request;
        }

        /// <summary>
        /// Sets a file's revision by posting path, action=set and the caller's revision string to
        /// the same RevisionOp endpoint as getRevision. The response goes directly to callback.
        /// </summary>
        public static httpBaseRequest setRevision(FCInfo info, string filePath, string revision, httpBaseRequest.requestHandler callback = null)
        {
            var dataStream = new FormUrlEncodedContent(new List<KeyValuePair<string, string>> {
                new KeyValuePair<string, string>("path", ZendafenMisc.getZendafenPath(info, filePath,false)),
                new KeyValuePair<string, string>("action", "set"),
                new KeyValuePair<string, string>("set_revision", revision)
            });


            // No handler wraps the callback here, so a null response reaches the caller as null,
            // not as a fault object.
            var request = new ZendafenAPIRequest(info.zendafenToken, callback);
            string url = string.Format("https://{0}:{1}/fbfileop/v1/RevisionOp", info.hostname, info.zendafenPort);
            request.accessUrl = ZendafenMisc.getZendafenURL(info, url, "");
            request.post(dataStream);

            return request;
        }

        /// <summary>
        /// Renames one path to another by posting a single "src" and "det" to fbfileop/v1/Rename.
        /// It marks failures with Rename-Fault and FC-Fault, and polls the returned task unless the
        /// server says no_async is "1".
        /// </summary>
        public static httpBaseRequest renameSMBFiles(FCInfo info, string sourceFolder, string destFolder, httpBaseRequest.requestHandler callback = null)
        {
            // Both paths are converted with getZendafenPath using true. Neither is joined with a
            // separator, since each field holds one path.
            var dataStream = new FormUrlEncodedContent(new List<KeyValuePair<string, string>> {
                new KeyValuePair<string, string>("src", ZendafenMisc.getZendafenPath(info, sourceFolder,true)),
                new KeyValuePair<string, string>("det", ZendafenMisc.getZendafenPath(info, destFolder,true))
            });

            var request = new ZendafenAPIRequest(info.zendafenToken, (jObj, headers, wcHeaders) =>
            {
                // A null first response yields Rename-Fault and FC-Fault with null headers.
                if (jObj == null)
                {
                    jObj = new JObject();
                    jObj.Add(new JProperty("Rename-Fault", true));
                    jObj.Add(new JProperty("FC-Fault", true));
                    if (callback != null)
                        callback(jObj, null, null);
                    return;
                }

                string taskID = jObj.GetValue("taskid", "");
                string no_async = jObj.GetValue("no_async", "");

                // An empty task id returns the server's object with the rename fault flags added
                // where possible.
                if (taskID == "")
                {
                    try
                    {
                        jObj.Add(new JProperty("Rename-Fault", true));
                        jObj.Add(new JProperty("FC-Fault", true));
                    }
                    catch
                    {
                    }
                    if (callback != null)
                        callback(jObj, headers, null);
                    return;
                }
                // A synchronous rename is finished already, so its first response is the result.
                if (no_async == "1")   //非异步
                {
                    if (callback != null)
                    {
                        callback(jObj, headers, null);
                    }
                    return;
                }

                int failCount = 0;//因解析Json为空而出错的次数
                string keeyoldstatus = "";
                // Same polling rules as the batch calls. Three strikes, 120 rounds or all_quit end
                // it, and all_quit returns without calling back.
                for (int i = 0; i < 120; ++i)
                {
                    if (ConnMgr.instance.all_quit)
                    {
                        return;
                    }
                    System.Threading.Thread.Sleep(800);
                    System.Threading.ManualResetEvent restevent = new System.Threading.ManualResetEvent(false);
                    getTaskStatus(info, taskID, (resjObj, resheaders, reswcHeaders) =>
                    {
                        // A null status reply turns the result into a rename fault object and
                        // counts as one strike.
                        if (resjObj == null)
                        {
                            jObj = new JObject();
                            jObj.Add(new JProperty("Rename-Fault", true));
                            jObj.Add(new JProperty("FC-Fault", true));

                            failCount++;

                            keeyoldstatus = "";
                        }
                        else
                        {
                            string status = resjObj.GetValue("status", "");
                            // A changed or "running" status resets the strike count.
                            if (keeyoldstatus != status || status == "running")
                            {
                                failCount = 0;
                                keeyoldstatus = status;
                            }
                            else
                            {
                                failCount++;
                            }
                            // A finished rename drops FC-Fault from the reply that becomes the
                            // result.
                            if (status == "ok")
                                resjObj.Remove("FC-Fault");

                            jObj = resjObj;
                        }

                        // The event is set only while its handle is still usable, which releases
                        // the WaitOne below.
                        if ((null != restevent) && (!restevent.SafeWaitHandle.IsInvalid) && (!restevent.SafeWaitHandle.IsClosed))
                        {
                            restevent.Set();
                        }
                    });

                    restevent.WaitOne();
                    restevent.Dispose();

                    if (failCount >= 3)
                    {
                        break;
                    }
                }

                // Hands over the latest result, whether the loop broke on three strikes or ran out
                // of rounds.
                if (callback != null)
                    callback(jObj, headers, null);
                return;
            });

            // The URL is built after the handler is defined but before posting. It is passed
            // through getZendafenURL like the other fbfileop calls.
            string url = string.Format("https://{0}:{1}/fbfileop/v1/Rename", info.hostname, info.zendafenPort);
            request.accessUrl = ZendafenMisc.getZendafenURL(info, url, "");
            request.post(dataStream);

            return request;
        }

        /// <summary>
        /// Deletes a single path through fbfileop/v1/Delete. It uses the same Delete-Fault flags,
        /// no_async shortcut and polling loop as deleteBatch, but sends only one "src" entry with
        /// no separator.
        /// </summary>
        public static httpBaseRequest smbDeletePath(FCInfo info, string destFolder, httpBaseRequest.requestHandler callback = null)
        {
            var dataStream = new FormUrlEncodedContent(new List<KeyValuePair<string, string>> {
                new KeyValuePair<string, string>("src", ZendafenMisc.getZendafenPath(info, destFolder,true)),
            });

            // The handler follows deleteBatch's four exits: null response, empty task id,
            // synchronous result, or polled task.
            var request = new ZendafenAPIRequest(info.zendafenToken, (jObj, headers, wcHeaders) =>
            {
                if (jObj == null)
                {
                    jObj = new JObject();
                    jObj.Add(new JProperty("Delete-Fault", true));
                    jObj.Add(new JProperty("FC-Fault", true));
                    if (callback != null)
                        callback(jObj, null, null);
                    return;
                }
                string taskID = jObj.GetValue("taskid", "");
                string no_async = jObj.GetValue("no_async", "");

                // Without a task id, the object reaches callback whether or not the fault flags
                // could be added.
                if (taskID == "")
                {
                    try
                    {
                        jObj.Add(new JProperty("Delete-Fault", true));
                        jObj.Add(new JProperty("FC-Fault", true));
                    }
                    catch
                    {
                    }

                    if (callback != null)
                        callback(jObj, headers, null);
                    return;
                }
                // With no_async set to "1", the first response is the final result and the status
                // is not polled.
                if (no_async == "1")   //非异步
                {
                    if (callback != null)
                    {
                        callback(jObj, headers, null);
                    }
                    return;
                }
                // Strikes count null status replies and unchanged non-running statuses. Three
                // strikes in a row end polling early.
                int failCount = 0;//因解析Json为空而出错的次数
                string keeyoldstatus = "";
                for (int i = 0; i < 120; ++i)
                {
                    // Quitting here leaves callback uncalled.
                    if (ConnMgr.instance.all_quit)
                    {
                        return;
                    }
                    System.Threading.Thread.Sleep(800);
                    System.Threading.ManualResetEvent restevent = new System.Threading.ManualResetEvent(false);
                    // The status reply replaces jObj, so the caller finally sees the task status
                    // object, not the first delete response.
                    getTaskStatus(info, taskID, (resjObj, resheaders, reswcHeaders) =>
                    {
                        if (resjObj == null)
                        {
                            jObj = new JObject();
                            jObj.Add(new JProperty("Delete-Fault", true));
                            jObj.Add(new JProperty("FC-Fault", true));

                            failCount++;

                            keeyoldstatus = "";
                        }
                        else
                        {
                            string status = resjObj.GetValue("status", "");
                            // For example, "running", "running", "ok" keep failCount at 0, and
                            // three more "ok" replies raise it to 3.
                            if (keeyoldstatus != status || status == "running")
                            {
                                failCount = 0;
                                keeyoldstatus = status;
                            }
                            else
                            {
                                failCount++;
                            }
                            if (status == "ok")
                                resjObj.Remove("FC-Fault");

                            jObj = resjObj;
                        }
                        // The set happens after jObj and the counters are updated, so the waiting
                        // loop reads their final values.
                        if ((null != restevent) && (!restevent.SafeWaitHandle.IsInvalid) && (!restevent.SafeWaitHandle.IsClosed))
                        {
                            restevent.Set();
                        }
                    });

                    restevent.WaitOne();
                    restevent.Dispose();

                    if (failCount >= 3)
                    {
                        break;
                    }
                }
                // Called with the first response's headers and whichever result the last round
                // stored.
                if (callback != null)
                    callback(jObj, headers, null);
                return;

            });

            string url = string.Format("https://{0}:{1}/fbfileop/v1/Delete", info.hostname, info.zendafenPort);
            request.accessUrl = ZendafenMisc.getZendafenURL(info, url, "");
            request.post(dataStream);

            return request;
        }

        /// <summary>
        /// Joins several source paths into "src", sends one destination as "det", and posts to
        /// fbfileop/v1/Move. It reports failures with Move-Fault and FC-Fault and always polls a
        /// returned task, since there is no no_async check.
        /// </summary>
        public static httpBaseRequest moveSMBFiles(FCInfo info, List<string> sourceFolder, string destFolder, httpBaseRequest.requestHandler callback = null)
        {

            List<KeyValuePair<string, string>> data = new List<KeyValuePair<string, string>>();

            string sConcateString = ZendafenMisc.getConcateString();
            string postfileList = "";
            // Each source is converted with getZendafenPath using true before joining. For two
            // sources S1 and S2, "src" becomes S1 + sep + S2.
            for (int i = 0; i < sourceFolder.Count; ++i)
            {

                postfileList += (i == 0 ? ZendafenMisc.getZendafenPath(info,sourceFolder[i], true) : sConcateString + ZendafenMisc.getZendafenPath(info, sourceFolder[i], true));
            }
            data.Add(new KeyValuePair<string, string>("src", postfileList));
            data.Add(new KeyValuePair<string, string>("det", ZendafenMisc.getZendafenPath(info, destFolder, true)));

            FormUrlEncodedContent content = new FormUrlEncodedContent(data);
            string url = string.Format("https://{0}:{1}/fbfileop/v1/Move", info.hostname, info.zendafenPort);

            var request = new ZendafenAPIRequest(info.zendafenToken, (jObj, headers, wcHeaders) =>
            {
                // When there is no response, the caller gets Move-Fault and FC-Fault with null
                // headers.
                if (jObj == null)
                {
                    jObj = new JObject();
                    jObj.Add(new JProperty("Move-Fault", true));
                    jObj.Add(new JProperty("FC-Fault", true));
                    if (callback != null)
                        callback(jObj, null, null);
                    return;
                }

                string taskID = jObj.GetValue("taskid", "");

                // An empty task id ends the call at once, with fault flags added unless they
                // already exist.
                if (taskID == "")
                {
                    try
                    {
                        jObj.Add(new JProperty("Move-Fault", true));
                        jObj.Add(new JProperty("FC-Fault", true));
                    }
                    catch
                    {
                    }
                    if (callback != null)
                        callback(jObj, headers, null);
                    return;
                }

                int failCount = 0;//因解析Json为空而出错的次数
                string keeyoldstatus = "";
                // Polls up to 120 times, 800 ms apart, stopping on all_quit or after three
                // strikes.
                for (int i = 0; i < 120; ++i)
                {
                    if (ConnMgr.instance.all_quit)
                    {
                        return;
                    }
                    System.Threading.Thread.Sleep(800);
                    System.Threading.ManualResetEvent restevent = new System.Threading.ManualResetEvent(false);
                    getTaskStatus(info, taskID, (resjObj, resheaders, reswcHeaders) =>
                    {
                        // A null status reply becomes a move fault object and one strike.
                        if (resjObj == null)
                        {
                            jObj = new JObject();
                            jObj.Add(new JProperty("Move-Fault", true));
                            jObj.Add(new JProperty("FC-Fault", true));

                            failCount++;

                            keeyoldstatus = "";
                        }
                        else
                        {
                            string status = resjObj.GetValue("status", "");
                            // A "running" status resets the strikes, so a long move is polled
                            // until the rounds run out.
                            if (keeyoldstatus != status || status == "running")
                            {
                                failCount = 0;
                                keeyoldstatus = status;
                            }
                            else
                            {
                                failCount++;
                            }
                            // On "ok", FC-Fault is stripped so the caller does not see a fault
                            // flag on a finished move.
                            if (status == "ok")
                                resjObj.Remove("FC-Fault");

                            jObj = resjObj;
                        }

                        if ((null != restevent) && (!restevent.SafeWaitHandle.IsInvalid) && (!restevent.SafeWaitHandle.IsClosed))
                        {
                            restevent.Set();
                        }
                    });

                    // The loop blocks here until the status callback above sets the event.
                    restevent.WaitOne();
                    restevent.Dispose();

                    if (failCount >= 3)
                    {
                        break;
                    }
                }

                // Delivers the final stored result with the headers of the first Move response.
                if (callback != null)
                    callback(jObj, headers, null);
                return;
            });

            // Unlike moveBatch, this call sends its URL through getZendafenURL before posting.
            request.accessUrl = ZendafenMisc.getZendafenURL(info, url, "");
            request.post(content);

            return request;
        }
    }
}
