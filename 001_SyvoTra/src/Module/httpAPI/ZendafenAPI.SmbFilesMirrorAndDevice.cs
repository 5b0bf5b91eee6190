/*
 * Wraps a device's HTTPS endpoints for file copy, folder creation, download, upload, comments,
 * favourites, mirror pairing, disk status, LED and firmware queries, and hands each result to a
 * caller-supplied callback. Most methods build a URL from info.hostname and info.zendafenPort,
 * encode form fields whose paths go through ZendafenMisc.getZendafenPath, create a
 * ZendafenAPIRequest with or without info.zendafenToken, set accessUrl and start a post or get,
 * then return the request. copySMBFiles polls getTaskStatus inside its response handler until the
 * task settles. smbDownloadFile keeps a hashed temp file beside the target so an interrupted
 * download can resume, and may return null after finishing or failing locally. smbloadFile and
 * smbUploadFile choose between two sibling methods by path suffix or by file size.
 */
using SyvoTra.Helpers;
using CommonClass;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using ZetaLongPaths;
using System.Net;
using SyvoTra.Module.SettingMgr;
using SyvoTra.Module.ConnectionMgr;

namespace SyvoTra.Module.httpAPI
{
    public partial class ZendafenAPI
    {
        /// <summary>
        /// Starts a server-side copy of every source path into destFolder, then waits in the
        /// response handler for the task to finish. The callback gets one final JObject: the last
        /// task status, or a synthesized object with Copy-Fault and FC-Fault set to true when the
        /// copy could not start or polling failed.
        /// </summary>
        public static httpBaseRequest copySMBFiles(CommonClass.FCInfo info, List<string> sourceFolder, string destFolder, httpBaseRequest.requestHandler callback = null)
        {
            // The concat string goes only between entries because the first entry has none, so
            // ["a","b"] becomes mapped(a) + sep + mapped(b). An empty sourceFolder list sends an
            // empty "src".
            string sourceUpdate = "";
            List<KeyValuePair<string, string>> paramList = new List<KeyValuePair<string, string>>();
            string concateString = ZendafenMisc.getConcateString();
            for (int i = 0; i < sourceFolder.Count; i++)
            {
                sourceUpdate += i == 0 ? ZendafenMisc.getZendafenPath(info, sourceFolder[i]) : concateString + ZendafenMisc.getZendafenPath(info, sourceFolder[i]);
            }
            paramList.Add(new KeyValuePair<string, string>("src", sourceUpdate));
            paramList.Add(new KeyValuePair<string, string>("det", ZendafenMisc.getZendafenPath(info, destFolder)));
            FormUrlEncodedContent newContent = new FormUrlEncodedContent(paramList);
            string zendafenUrl = String.Format("https://{0}:{1}/fbfileop/v1/Copy", info.hostname, info.zendafenPort);
            // This handler runs once the Copy request completes. It blocks its thread for up to
            // 120 polls with at least 0.8 s of sleep each, so it can hold that thread for well
            // over a minute and a half.
            var req = new ZendafenAPIRequest(info.zendafenToken, (jObj, headers, wcHeaders) =>
            {
                // A null reply means the Copy call produced nothing usable, so a fault object is
                // built and reported with null headers, and no polling happens.
                if (jObj == null)
                {
                    jObj = new JObject();
                    jObj.Add(new JProperty("Copy-Fault", true));
                    jObj.Add(new JProperty("FC-Fault", true));
                    if (callback != null)
                        callback(jObj, null, null);
                    return;
                }

                // Without a task id there is nothing to poll. The flags are added inside try
                // because JObject.Add throws when the property already exists, and that exception
                // is swallowed so the callback still runs.
                string taskid = jObj.GetValue<string>("taskid", "");
                if (taskid == "")
                {
                    try
                    {
                        jObj.Add(new JProperty("Copy-Fault", true));
                        jObj.Add(new JProperty("FC-Fault", true));
                    }
                    catch
                    {

                    }
                    if (callback != null)
                        callback(jObj, headers, null);
                    return;
                }

                // count is the number of consecutive polls that showed no change (or failed);
                // oldstatus holds the last status seen. Both are shared with the poll callback
                // below through the closure.
                int count = 0;
                string oldstatus = "";

                for (int i = 0; i < 120; i++)
                {
                    // A global quit stops polling immediately and returns without invoking the
                    // callback at all.
                    if (ConnMgr.instance.all_quit)
                        return;

                    System.Threading.Thread.Sleep(800);//設備升級測試時,0.6秒拷贝疯狂退出接口，单次300MB没传完会被终止后再传;保险起见延长睡眠时间到0.8秒

                    // A fresh event per poll turns the asynchronous getTaskStatus into a blocking
                    // call, so count, oldstatus and jObj are updated before the count >= 3 check
                    // reads them. WaitOne has no timeout and returns once the callback sets the
                    // event.
                    System.Threading.ManualResetEvent restevent = new System.Threading.ManualResetEvent(false);
                    getTaskStatus(info, taskid, (resjObj, resheaders, reswcHeaders) =>
                    {
                        // A failed poll replaces the result with a fault object and counts toward
                        // the limit. Clearing oldstatus makes the next real status count as a
                        // change, so null, null, "ok" ends with count 0, not 3.
                        if (resjObj == null)
                        {
                            jObj = new JObject();
                            jObj.Add(new JProperty("Copy-Fault", true));
                            jObj.Add(new JProperty("FC-Fault", true));
                            count++;
                            oldstatus = "";
                        }
                        else
                        {
                            string status = resjObj.GetValue<string>("status", "");
                            // "running" always resets the counter, and so does any change of
                            // status. A repeated final status raises it. Trace for running,
                            // running, ok, ok, ok, ok: counts 0, 0, 0, 1, 2, 3, and the loop
                            // breaks after the fourth "ok".
                            if (oldstatus != status || status == "running")
                            {
                                count = 0;
                                oldstatus = status;
                            }
                            else
                            {
                                count++;
                            }
                            // Only the "ok" status has FC-Fault removed from the status object.
                            // Any other final status is passed through with whatever fields the
                            // server returned.
                            if (status == "ok")
                            {
                                //传输成功
                                resjObj.Remove("FC-Fault");
                            }
                            // The latest status object becomes the result, so the callback sees
                            // the final poll's reply rather than the Copy response body.
                            jObj = resjObj;
                        }

                        // The handle checks keep Set from running on an event whose handle is
                        // closed or invalid.
                        if (restevent != null && restevent.SafeWaitHandle.IsInvalid == false && restevent.SafeWaitHandle.IsClosed == false)
                        {
                            restevent.Set();
                        }

                    });
                    restevent.WaitOne();
                    // The event is disposed right after the wait, so each iteration uses and frees
                    // its own handle.
                    restevent.Dispose();

                    // The loop ends here when the same non-running status repeats three more
                    // times, or after three counted failures. Otherwise it runs all 120 polls and
                    // reports whatever the last poll left in jObj.
                    if (count >= 3)
                    {
                        //三次相同失败，暂停回报，改为callback(jObj, headers, null);
                        break;
                    }
                }


                // The headers here are those of the original Copy response, not of any status
                // poll.
                if (callback != null)
                    callback(jObj, headers, null);
            });
            // Unlike the download and upload methods, this URL is passed through getZendafenURL
            // with an empty third argument before use.
            req.accessUrl = ZendafenMisc.getZendafenURL(info, zendafenUrl, "");
            req.post(newContent);
            return req;
        }

        /// <summary>
        /// Posts a single "det" field holding the mapped path. The server reply goes straight to
        /// the callback without local post-processing.
        /// </summary>
        public static httpBaseRequest smbCreateFolder(FCInfo info, string path, httpBaseRequest.requestHandler callback = null)
        {
            FormUrlEncodedContent content = new FormUrlEncodedContent(new List<KeyValuePair<string, string>>()
            {
                new KeyValuePair<string, string>("det", ZendafenMisc.getZendafenPath(info, path))
            });

            string zendafenUrl = String.Format("https://{0}:{1}/fbfileop/v1/CreateFolder", info.hostname, info.zendafenPort);
            var req = new ZendafenAPIRequest(info.zendafenToken, callback);
            req.accessUrl = ZendafenMisc.getZendafenURL(info, zendafenUrl, "");
            req.post(content);
            return req;
        }

        /// <summary>
        /// Used for server paths ending in .php (see smbloadFile). The mapped source path goes in
        /// the POST body, and postAndSaveProgress writes the response to toLocalPath while
        /// reporting progress. The URL is used as formatted, without getZendafenURL.
        /// </summary>
        public static httpBaseRequest smbPostDownloadFile(FCInfo info, string serverPath, string rev, Int64 fileSize, string toLocalPath, httpBaseRequest.requestProgressHandler progressCallback, httpBaseRequest.requestHandler callback = null)
        {
            FormUrlEncodedContent content = new FormUrlEncodedContent(new List<KeyValuePair<string, string>>()
            {
                new KeyValuePair<string, string>("src", ZendafenMisc.getZendafenPath(info, serverPath))
            });

            string zendafenUrl = String.Format("https://{0}:{1}/fbfileop/v1/Download", info.hostname, info.zendafenPort);

            var req = new ZendafenAPIRequest(info.zendafenToken, progressCallback, callback);
            req.accessUrl = zendafenUrl;
            // The expected total size is handed to the request along with the progress callback.
            req.requestFileSize = fileSize;

            req.postAndSaveProgress(content, toLocalPath);
            return req;
        }

        /// <summary>
        /// Resumable download through a temp file beside the target. The method returns null
        /// whenever it finishes or stops before a network request: with an X-SMB-Download header of
        /// OK or Fault on some paths, and without invoking the callback on others. Otherwise it
        /// returns a ranged GET request that resumes from the temp file's current length.
        /// </summary>
        public static httpBaseRequest smbDownloadFile(FCInfo info, string serverPath, string rev, Int64 fileSize, string toLocalPath, httpBaseRequest.requestProgressHandler progressCallback, httpBaseRequest.requestHandler callback = null)
        {
            Int64 processedSize = 0;

            #region 建立下載檔案的資料夾位置
            // The parent folder of the target must exist before the temp file can be written.
            var folderInfo = ZlpPathHelper.GetDirectoryPathNameFromFilePath(toLocalPath);

            if (!ZlpIOHelper.DirectoryExists(folderInfo))
            {
                try
                {
                    ZlpIOHelper.CreateDirectory(folderInfo);
                }
                catch
                {
                    // If creation threw but the folder exists anyway, the download carries on.
                    // Only a folder that is still missing ends the task with a Fault header and a
                    // null return.
                    if (!ZlpIOHelper.DirectoryExists(folderInfo))
                    {
                        System.Console.WriteLine("can not create download folder = " + folderInfo + " , give up download task " + toLocalPath);
                        var headers_val = new WebHeaderCollection();
                        headers_val.Add("X-SMB-Download", "Fault");
                        callback?.Invoke(null, null, headers_val);
                        return null;
                    }
                }
            }
            #endregion 建立下載檔案的資料夾位置

            //temp file name specific for this file.
            string downloadFilePath = PathUtil.getSafeFolderByPath(toLocalPath);
            // The temp name is the MD5 of the target path with the size's digits appended. For
            // example, "C:\d\a.txt" at 1024 bytes hashes "C:\d\a.txt1024", so the same target at a
            // different size gets a separate temp file.
            string tempToLocalPath = toLocalPath + fileSize.ToString();
            tempToLocalPath = imageCacheHelper.getMD5(tempToLocalPath);
            tempToLocalPath = downloadFilePath + @"\" + tempToLocalPath + ".apollodownloadfile";
            // The .resume file sits next to the temp file and holds data that is folded into it
            // below before the size check.
            string tempToLocalPath_resume = tempToLocalPath + ".resume";

            bool fw_use_old_restful = false;
            // For firmware older than the version given, both leftover files are deleted and
            // deletion errors are ignored. With no temp file left, processedSize stays 0 and no
            // byte range is sent.
            if (SettingMgrUtil.FWverComp(info.deviceVer, "0.01.0004.49") < 0)
            {
                fw_use_old_restful = true; //for 存在FW已經release .resume 回APP，APP卻無法使用PHP下載，所以把PHP下來的.resume給砍掉
                if (ZlpIOHelper.FileExists(tempToLocalPath_resume))
                {
                    try
                    {
                        ZlpIOHelper.DeleteFile(tempToLocalPath_resume);
                    }
                    catch
                    {

                    }
                }

                if (ZlpIOHelper.FileExists(tempToLocalPath))
                {
                    try
                    {
                        ZlpIOHelper.DeleteFile(tempToLocalPath);
                    }
                    catch
                    {

                    }
                }
            }

            // Existing .resume data is appended to the temp file and then removed. A failed append
            // or delete returns null without invoking the callback, leaving both files for a later
            // attempt.
            if (ZlpIOHelper.FileExists(tempToLocalPath_resume))
            {
                if (ZendafenMisc.appendFile(tempToLocalPath_resume, tempToLocalPath))
                {
                    try
                    {
                        ZlpIOHelper.DeleteFile(tempToLocalPath_resume);
                    }
                    catch
                    {
                        return null;
                    }
                }
                else
                {
                    return null;
                }
            }



            // The temp file's length decides what comes next: equal to fileSize means finish
            // locally, larger means discard it, smaller means resume from that offset.
            if (System.IO.File.Exists(tempToLocalPath))
            {
                // A length that cannot be read returns null without invoking the callback.
                Int64 nowfileSize = 0;
                try
                {
                    ZlpFileInfo fi = new ZlpFileInfo(tempToLocalPath);
                    nowfileSize = fi.Length;
                }
                catch
                {
                    return null;
                }

                var headers_val = new WebHeaderCollection();


                // The temp file is already complete, so it replaces any existing target, progress
                // is reported as 100, and the callback gets an OK header. No request is sent. A
                // failure during delete or move reports Fault instead.
                if (nowfileSize == fileSize)
                {
                    //完成
                    try
                    {
                        if (ZlpIOHelper.FileExists(toLocalPath))
                        {
                            ZlpIOHelper.DeleteFile(toLocalPath);
                        }
                        ZlpIOHelper.MoveFile(tempToLocalPath, toLocalPath, false);
                        if (progressCallback != null)
                            progressCallback(100);
                        headers_val.Add("X-SMB-Download", "OK");
                    }
                    catch
                    {
                        headers_val.Add("X-SMB-Download", "Fault");
                    }
                    callback?.Invoke(null, null, headers_val);
                    return null;
                }
                else if (nowfileSize > fileSize)
                {
                    //檔案已經比原檔大，原位置刪除
                    try
                    {
                        // If the oversized temp file cannot be deleted, the task ends with a Fault
                        // header. Otherwise execution falls through to the offset assignment
                        // below.
                        ZlpIOHelper.DeleteFile(tempToLocalPath);
                    }
                    catch
                    {
                        headers_val.Add("X-SMB-Download", "Fault");
                        callback?.Invoke(null, null, headers_val);
                        return null;
                    }
                }
                // The measured length becomes the offset the request resumes from.
                processedSize = nowfileSize;
            }

            string bytes_string = "";
            // A range is only sent when resuming. For example, 4000 of 10000 bytes on disk gives
            // "bytes=4000-10000"; a fresh start passes an empty string.
            if (processedSize != 0)
            {
                bytes_string = @"bytes=" + processedSize.ToString() + "-" + fileSize.ToString();
            }

            string zendafenUrl;
            zendafenUrl = String.Format("https://{0}:{1}/fbfileop/v1/ChunkDownload", info.hostname, info.zendafenPort);
            // The flag set by the firmware check switches from ChunkDownload to the older Download
            // endpoint.
            if (fw_use_old_restful)
            {
                zendafenUrl = String.Format("https://{0}:{1}/fbfileop/v1/Download", info.hostname, info.zendafenPort);
            }
            var paramDic = new Dictionary<string, string>();
            // "rev" is sent only when non-empty. "src" is escaped with EscapeDataString before
            // urlWithParams adds it to the query string.
            if (rev != null && "" != rev)
            {
                paramDic.Add("rev", rev);
            }
            paramDic.Add("src", Uri.EscapeDataString(ZendafenMisc.getZendafenPath(info, serverPath)));
            zendafenUrl = FileCruiserAPIRequest.urlWithParams(zendafenUrl, paramDic);

            var req = new ZendafenAPIRequest(info.zendafenToken, progressCallback, callback);
            req.accessUrl = zendafenUrl;
            req.requestFileSize = fileSize;
            req.processedSize = processedSize;
            // processingSize is the remaining byte count, for example 10000 - 4000 = 6000 when
            // resuming at 4000.
            req.processingSize = fileSize - processedSize;
            req.isChunk = true;
            // getAndResume receives the final target path, not the temp path, together with the
            // range string.
            req.getAndResume(toLocalPath, bytes_string);
            return req;
        }
        /// <summary>
        /// Picks the download route by a case-insensitive ".php" suffix on the server path. Note
        /// that this method's parameter order differs from the two it calls.
        /// </summary>
        public static httpBaseRequest smbloadFile(string serverPath, string rev, string toLocalPath, Int64 fileSize, FCInfo info, httpBaseRequest.requestProgressHandler progressCallback, httpBaseRequest.requestHandler callback = null)
        {
            if (serverPath.ToLower().EndsWith(".php"))
            {
                return smbPostDownloadFile(info, serverPath, rev, fileSize, toLocalPath, progressCallback, callback);
            }
            else
            {
                return smbDownloadFile(info, serverPath, rev, fileSize, toLocalPath, progressCallback, callback);
            }
        }

        /// <summary>
        /// Single-request upload. It reads the local file's size and last-write time first and
        /// returns null, without invoking the callback, if the file info cannot be read.
        /// </summary>
        public static httpBaseRequest smbUploadSmallFile(FCInfo info, string serverPath, string rev, string fromLocalPath, httpBaseRequest.requestProgressHandler progressCallback, httpBaseRequest.requestHandler callback = null)
        {
            string zendafenUrl = String.Format("https://{0}:{1}/fbfileop/v1/UploadFile", info.hostname, info.zendafenPort);
            Int64 fileSize = 0;

            DateTime dt;
            try
            {
                ZlpFileInfo fi = new ZlpFileInfo(fromLocalPath);
                dt = fi.LastWriteTime;
                fileSize = fi.Length;
            }
            catch
            {
                return null;
            }

            // The local last-write time is sent as a UTC Unix timestamp in X-Mtime. The mapped
            // server path is URL-escaped into X-Fullname.
            string xMtime = CommonClass.TimeStamp.DateTime_UnixTimeStampUTC(dt);

            Dictionary<string, string> headerDic = new Dictionary<string, string>();
            headerDic.Add("X-Mtime", xMtime);
            serverPath = ZendafenMisc.getZendafenPath(info, serverPath);
            headerDic.Add("X-Fullname", Uri.EscapeDataString(serverPath));


            var req = new ZendafenAPIRequest(info.zendafenToken, progressCallback, callback);
            req.accessUrl = zendafenUrl;
            req.requestFileSize = fileSize;
            req.processedSize = 0;
            // Headers are cleared before the two custom headers are set, so only X-Mtime and
            // X-Fullname are set by this method.
            req.clearHeader();
            req.setHeaders(headerDic);
            req.postForUpload(fromLocalPath);

            return req;
        }
        /// <summary>
        /// Chunked variant of smbUploadSmallFile. It uses the same size and time reads, the same
        /// null return on failure and the same headers, but targets ChunkUploadFile and sets
        /// isChunk.
        /// </summary>
        public static httpBaseRequest smbUploadChunkFile(FCInfo info, string serverPath, string rev, string fromLocalPath, httpBaseRequest.requestProgressHandler progressCallback, httpBaseRequest.requestHandler callback = null)
        {
            string zendafenUrl = String.Format("https://{0}:{1}/fbfileop/v1/ChunkUploadFile", info.hostname, info.zendafenPort);
            Int64 fileSize = 0;

            DateTime dt;
            try
            {
                ZlpFileInfo fi = new ZlpFileInfo(fromLocalPath);
                fileSize = fi.Length;
                dt = fi.LastWriteTime;
            }
            catch
            {
                return null;
            }

            string xMtime = CommonClass.TimeStamp.DateTime_UnixTimeStampUTC(dt);

            Dictionary<string, string> headerDic = new Dictionary<string, string>();
            headerDic.Add("X-Mtime", xMtime);
            // serverPath is replaced by its mapped form here, so postForChunkUpload below receives
            // the mapped, unescaped path.
            serverPath = ZendafenMisc.getZendafenPath(info, serverPath);
            headerDic.Add("X-Fullname", Uri.EscapeDataString(serverPath));


            var req = new ZendafenAPIRequest(info.zendafenToken, progressCallback, callback);
            req.accessUrl = zendafenUrl;
            req.requestFileSize = fileSize;
            req.processedSize = 0;
            req.clearHeader();
            req.setHeaders(headerDic);
            req.isChunk = true;
            req.postForChunkUpload(fromLocalPath, serverPath);

            return req;
        }

        /// <summary>
        /// Chooses chunked or single-request upload by asking FileCruiserAPI.isChunkSize about this
        /// host and the file's length. The file info is read outside any try block here.
        /// </summary>
        public static httpBaseRequest smbUploadFile(FCInfo info, string serverPath, string rev, string fromLocalPath, httpBaseRequest.requestProgressHandler progressCallback, httpBaseRequest.requestHandler callback = null)
        {
            ZlpFileInfo fi = new ZlpFileInfo(fromLocalPath);
            if(FileCruiserAPI.isChunkSize(info.hostname, fi.Length, false))
            {
                return ZendafenAPI.smbUploadChunkFile(info, serverPath, rev, fromLocalPath, progressCallback, callback);
            }
            else
            {
                return ZendafenAPI.smbUploadSmallFile(info, serverPath, rev, fromLocalPath, progressCallback, callback);
            }
        }

        /// <summary>
        /// Lists comments for a mapped folder path. Devices with modelID 1 use the fbfileop route;
        /// every other model uses fbuser.
        /// </summary>
        public static httpBaseRequest getSMBCommentList(FCInfo info, string destFolder, httpBaseRequest.requestHandler callback = null)
        {

            FormUrlEncodedContent content = new FormUrlEncodedContent(new List<KeyValuePair<string, string>>()
            {
                new KeyValuePair<string, string>("action", "list"),
                new KeyValuePair<string, string>("path", ZendafenMisc.getZendafenPath(info, destFolder)),
            });

            string zendafenUrl = String.Format("https://{0}:{1}/fbuser/v1/CommentOp", info.hostname, info.zendafenPort);
            if (info.modelID == 1)
            {
                zendafenUrl = String.Format("https://{0}:{1}/fbfileop/v1/CommentOp", info.hostname, info.zendafenPort);
            }
            var req = new ZendafenAPIRequest(info.zendafenToken, callback);
            req.accessUrl = zendafenUrl;
            req.post(content);
            return req;
        }

        /// <summary>
        /// Adds a comment to a mapped folder path, with the same modelID-based route choice as the
        /// list call.
        /// </summary>
        public static httpBaseRequest addSMBComment(FCInfo info, string destFolder, string smbComment, httpBaseRequest.requestHandler callback = null)
        {

            FormUrlEncodedContent content = new FormUrlEncodedContent(new List<KeyValuePair<string, string>>()
            {
                new KeyValuePair<string, string>("action", "add"),
                new KeyValuePair<string, string>("path", ZendafenMisc.getZendafenPath(info, destFolder)),
                new KeyValuePair<string, string>("mesg", smbComment),
            });

            string zendafenUrl = String.Format("https://{0}:{1}/fbuser/v1/CommentOp", info.hostname, info.zendafenPort);
            if (info.modelID == 1)
            {
                zendafenUrl = String.Format("https://{0}:{1}/fbfileop/v1/CommentOp", info.hostname, info.zendafenPort);
            }
            var req = new ZendafenAPIRequest(info.zendafenToken, callback);
            req.accessUrl = zendafenUrl;
            req.post(content);
            return req;
        }

        /// <summary>
        /// Album comments are keyed by album_id rather than a path, so no path mapping is applied.
        /// </summary>
        public static httpBaseRequest getAlbumCommentList(FCInfo info, string Aid, httpBaseRequest.requestHandler callback = null)
        {
            FormUrlEncodedContent content = new FormUrlEncodedContent(new List<KeyValuePair<string, string>>()
            {
                new KeyValuePair<string, string>("action", "list"),
                new KeyValuePair<string, string>("album_id", Aid),
            });

            string zendafenUrl = String.Format("https://{0}:{1}/album/v1/CommentOp", info.hostname, info.zendafenPort);
            var req = new ZendafenAPIRequest(info.zendafenToken, callback);
            req.accessUrl = zendafenUrl;
            req.post(content);
            return req;
        }
        /// <summary>
        /// Adds a comment to an album, sending the text as "mesg" alongside album_id.
        /// </summary>
        public static httpBaseRequest addAlbumComment(FCInfo info, string Aid, string smbComment, httpBaseRequest.requestHandler callback = null)
        {
            FormUrlEncodedContent content = new FormUrlEncodedContent(new List<KeyValuePair<string, string>>()
            {
                new KeyValuePair<string, string>("action", "add"),
                new KeyValuePair<string, string>("album_id", Aid),
                new KeyValuePair<string, string>("mesg", smbComment),
            });

            string zendafenUrl = String.Format("https://{0}:{1}/album/v1/CommentOp", info.hostname, info.zendafenPort);
            var req = new ZendafenAPIRequest(info.zendafenToken, callback);
            req.accessUrl = zendafenUrl;
            req.post(content);
            return req;
        }

        /// <summary>
        /// Lists favourites, sending action "list_mem" when memory is true and "list" otherwise.
        /// The same modelID 1 route switch applies as for comments.
        /// </summary>
        public static httpBaseRequest listfavoriteSMBFiles(FCInfo info, bool memory, httpBaseRequest.requestHandler callback = null)
        {
            // 如果 memory true 表示使用 memory 狀態回來的值不準，使用時要注意
            List<KeyValuePair<string, string>> paramList = new List<KeyValuePair<string, string>>();
            if (memory == true)
            {
                paramList.Add(new KeyValuePair<string, string>("action", "list_mem"));
            }
            else
            {
                paramList.Add(new KeyValuePair<string, string>("action", "list"));
            }

            FormUrlEncodedContent content = new FormUrlEncodedContent(paramList);

            string zendafenUrl = String.Format("https://{0}:{1}/fbuser/v1/FavoriteOp", info.hostname, info.zendafenPort);
            if (info.modelID == 1)
            {
                zendafenUrl = String.Format("https://{0}:{1}/fbfileop/v1/FavoriteOp", info.hostname, info.zendafenPort);
            }
            var req = new ZendafenAPIRequest(info.zendafenToken, callback);
            req.accessUrl = zendafenUrl;
            req.post(content);
            return req;
        }

        /// <summary>
        /// Adds a mapped path to favourites with action "add".
        /// </summary>
        public static httpBaseRequest favoriteSMBFiles(FCInfo info, string sourceFolder, httpBaseRequest.requestHandler callback = null)
        {

            FormUrlEncodedContent content = new FormUrlEncodedContent(new List<KeyValuePair<string, string>>()
            {
                new KeyValuePair<string, string>("action", "add"),
                new KeyValuePair<string, string>("path", ZendafenMisc.getZendafenPath(info, sourceFolder))
            });

            string zendafenUrl = String.Format("https://{0}:{1}/fbuser/v1/FavoriteOp", info.hostname, info.zendafenPort);
            if (info.modelID == 1)
            {
                zendafenUrl = String.Format("https://{0}:{1}/fbfileop/v1/FavoriteOp", info.hostname, info.zendafenPort);
            }
            var req = new ZendafenAPIRequest(info.zendafenToken, callback);
            req.accessUrl = zendafenUrl;
            req.post(content);
            return req;
        }
        /// <summary>
        /// Removes a mapped path from favourites with action "del"; otherwise identical to
        /// favoriteSMBFiles.
        /// </summary>
        public static httpBaseRequest unfavoriteSMBFiles(FCInfo info, string sourceFolder, httpBaseRequest.requestHandler callback = null)
        {

            FormUrlEncodedContent content = new FormUrlEncodedContent(new List<KeyValuePair<string, string>>()
            {
                new KeyValuePair<string, string>("action", "del"),
                new KeyValuePair<string, string>("path", ZendafenMisc.getZendafenPath(info, sourceFolder))
            });

            string zendafenUrl = String.Format("https://{0}:{1}/fbuser/v1/FavoriteOp", info.hostname, info.zendafenPort);
            if (info.modelID == 1)
            {
                zendafenUrl = String.Format("https://{0}:{1}/fbfileop/v1/FavoriteOp", info.hostname, info.zendafenPort);
            }
            var req = new ZendafenAPIRequest(info.zendafenToken, callback);
            req.accessUrl = zendafenUrl;
            req.post(content);
            return req;
        }
        /// <summary>
        /// Claims the device as a mirror without a token, using the owner credentials from info
        /// instead. Each optional field is added only when non-null, so null is omitted while an
        /// empty string is still sent.
        /// </summary>
        public static httpBaseRequest claimMirror(FCInfo info, string sn, string ip, string capacity, httpBaseRequest.requestHandler callback = null)
        {
            var paramList = new List<KeyValuePair<string, string>>();
            paramList.Add(new KeyValuePair<string, string>("value", "mirror_v4"));
            if (info.ownerId != null)
            {
                paramList.Add(new KeyValuePair<string, string>("id", info.ownerId));
            }
            if (info.password != null)
            {
                paramList.Add(new KeyValuePair<string, string>("pwd", info.password));
            }
            if (sn != null)
            {
                paramList.Add(new KeyValuePair<string, string>("sn", sn));
            }
            if (ip != null)
            {
                paramList.Add(new KeyValuePair<string, string>("lanip", ip));
            }
            if (capacity != null)
            {
                paramList.Add(new KeyValuePair<string, string>("capacity", capacity));
            }

            FormUrlEncodedContent paramContent = new FormUrlEncodedContent(paramList);

            string accessUrl = String.Format("https://{0}:{1}/device_claim/v1/Claim", info.hostname, info.zendafenPort);

            var req = new ZendafenAPIRequest(callback);
            req.accessUrl = accessUrl;
            req.post(paramContent);

            return req;
        }

        /// <summary>
        /// Posts to the same Claim endpoint as claimMirror but identifies the peer with "esn" and
        /// "random" in place of sn, lanip and capacity.
        /// </summary>
        public static httpBaseRequest claimMirror2(FCInfo info, string esn, string random, httpBaseRequest.requestHandler callback = null)
        {
            var paramList = new List<KeyValuePair<string, string>>();
            paramList.Add(new KeyValuePair<string, string>("value", "mirror_v4"));
            if (info.ownerId != null)
            {
                paramList.Add(new KeyValuePair<string, string>("id", info.ownerId));
            }
            if (info.password != null)
            {
                paramList.Add(new KeyValuePair<string, string>("pwd", info.password));
            }
            if (esn != null)
            {
                paramList.Add(new KeyValuePair<string, string>("esn", esn));
            }
            if (random != null)
            {
                paramList.Add(new KeyValuePair<string, string>("random", random));
            }

            FormUrlEncodedContent paramContent = new FormUrlEncodedContent(paramList);

            string accessUrl = String.Format("https://{0}:{1}/device_claim/v1/Claim", info.hostname, info.zendafenPort);

            var req = new ZendafenAPIRequest(callback);
            req.accessUrl = accessUrl;
            req.post(paramContent);

            return req;
        }

        /// <summary>
        /// Posts with no body and uses the token.
        /// </summary>
        public static httpBaseRequest breakMirrorRelation(FCInfo info, httpBaseRequest.requestHandler callback = null)
        {
            string accessUrl = String.Format("https://{0}:{1}/mirror_node/v1/BreakMirrorRelation", info.hostname, info.zendafenPort);

            var req = new ZendafenAPIRequest(info.zendafenToken, callback);
            req.accessUrl = accessUrl;
            req.post();
            return req;
        }

        /// <summary>
        /// Posts with no body and without the token.
        /// </summary>
        public static httpBaseRequest getMirrorStatus(FCInfo info, httpBaseRequest.requestHandler callback = null)
        {
            string accessUrl = String.Format("https://{0}:{1}/mirror_node/v1/GetMirrorStatus", info.hostname, info.zendafenPort);

            var req = new ZendafenAPIRequest(callback);
            req.accessUrl = accessUrl;
            req.post();
            return req;
        }

        // 注意： 如果是一台共享性儲存 , 沒有訊號則不會有peer set 有peer set 也不支援此項，需使用getmirrorstatus or apollodevicestatus 
        public static httpBaseRequest getMirrorPeerInfo(FCInfo info, httpBaseRequest.requestHandler callback = null)
        {
            string accessUrl = String.Format("https://{0}:{1}/mirror_node/v1/GetPeerInfo", info.hostname, info.zendafenPort);

            // Created without a token, like getMirrorStatus.
            var req = new ZendafenAPIRequest(callback);
            req.accessUrl = accessUrl;
            req.post();
            return req;
        }

        /// <summary>
        /// Posts with no body and uses the token.
        /// </summary>
        public static httpBaseRequest searchNearByDevice(FCInfo info, httpBaseRequest.requestHandler callback = null)
        {
            string accessUrl = String.Format("https://{0}:{1}/mirror_node/v1/SearchNearByDevice", info.hostname, info.zendafenPort);

            var req = new ZendafenAPIRequest(info.zendafenToken, callback);
            req.accessUrl = accessUrl;
            req.post();
            return req;
        }

        /// <summary>
        /// Reads disk information with a GET and the token.
        /// </summary>
        public static httpBaseRequest getRaidStatus(FCInfo info, httpBaseRequest.requestHandler callback = null)
        {
            string accessUrl = String.Format("https://{0}:{1}/hd_manage/v1/HdInfo/Get", info.hostname, info.zendafenPort);
            var req = new ZendafenAPIRequest(info.zendafenToken, callback);
            req.accessUrl = accessUrl;
            req.get();
            return req;
        }

        /// <summary>
        /// Overload for a device reached by address and port rather than an FCInfo. It passes an
        /// empty string as the token.
        /// </summary>
        public static httpBaseRequest getRaidStatus(string ip, string port, httpBaseRequest.requestHandler callback = null)
        {
            string accessUrl = String.Format("https://{0}:{1}/hd_manage/v1/HdInfo/Get", ip, port);
            var req = new ZendafenAPIRequest("", callback);
            req.accessUrl = accessUrl;
            req.get();
            return req;
        }

        /// <summary>
        /// Posts with no body to LVM2/Check with the token and returns the request.
        /// </summary>
        public static httpBaseRequest getHDDformatStatus(FCInfo info, httpBaseRequest.requestHandler callback = null)
        {
            string accessUrl = String.Format("https://{0}:{1}/hd_manage/v1/LVM2/Check", info.hostname, info.zendafenPort);
            var req = new ZendafenAPIRequest(info.zendafenToken, callback);
            req.accessUrl = accessUrl;
            req.post();
            return req;
        }

        /// <summary>
        /// Sends the caller's status string unchanged as the "led" form field.
        /// </summary>
        public static httpBaseRequest setLedStatus(FCInfo info, string status, httpBaseRequest.requestHandler callback = null)
        {
            FormUrlEncodedContent paramContent = new FormUrlEncodedContent(new List<KeyValuePair<string, string>>()
            {
                new KeyValuePair<string, string>("led", status),
            });

            string accessUrl = String.Format("https://{0}:{1}/hw_led/v1/LED/SET", info.hostname, info.zendafenPort);

            var req = new ZendafenAPIRequest(info.zendafenToken, callback);
            req.accessUrl = accessUrl;
            req.post(paramContent);

            return req;
        }

        /// <summary>
        /// Reads the LED state with a GET and the token.
        /// </summary>
        public static httpBaseRequest getLedStatus(FCInfo info, httpBaseRequest.requestHandler callback = null)
        {
            string accessUrl = String.Format("https://{0}:{1}/hw_led/v1/LED/GET", info.hostname, info.zendafenPort);

            var req = new ZendafenAPIRequest(info.zendafenToken, callback);
            req.accessUrl = accessUrl;
            req.get();
            return req;
        }

        /// <summary>
        /// Reads the firmware version with a GET and the token.
        /// </summary>
        public static httpBaseRequest fwVersion(FCInfo info, httpBaseRequest.requestHandler callback = null)
        {
            string accessUrl = String.Format("https://{0}:{1}/fw/v1/FIRMWARE/CHKVER", info.hostname, info.zendafenPort);
            var req = new ZendafenAPIRequest(info.zendafenToken, callback);
            req.accessUrl = accessUrl;
            req.get();
            return req;
        }

        // 檢查當前版本是否已經是最新版本
        public static httpBaseRequest fwCheckNew(FCInfo info, httpBaseRequest.requestHandler callback = null)
        {
            // Uses a GET with the token and passes the reply straight to the callback.
            string accessUrl = String.Format("https://{0}:{1}/fw/v1/FIRMWARE/CHKNEW", info.hostname, info.zendafenPort);
            var req = new ZendafenAPIRequest(info.zendafenToken, callback);
            req.accessUrl = accessUrl;
            req.get();
            return req;
        }

        public static httpBaseRequest fwGetAutoUpgrade(FCInfo info, httpBaseRequest.requestHandler callback = null)
        {
            // The auto-upgrade setting is read by posting func=get; the endpoint is used exactly
            // as formatted.
            FormUrlEncodedContent paramContent = new FormUrlEncodedContent(new List<KeyValuePair<string, string>>()
            {
                new KeyValuePair<string, string>("func", "get"),
            });

            string accessUrl = String.Format("https://{0}:{1}/fw/v1//FIRMWARE/AUTOUPGRADE", info.hostname, info.zendafenPort);
            var req = new ZendafenAPIRequest(info.zendafenToken, callback);
            req.accessUrl = accessUrl;
            req.post(paramContent);
            return req;
        }
    }
}
