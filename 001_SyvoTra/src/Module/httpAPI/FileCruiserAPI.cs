/*
 * Builds HTTPS requests against a device's keystone and fileop endpoints. Each call creates and
 * starts a FileCruiserAPIRequest and returns it. Most file operations first ask ZendafenMisc
 * whether the path is file-based, a Gen1 SMB share, or whether the device has modelID 2. In those
 * cases the call is handed to ZendafenAPI and no request is built here. Paths are mapped through
 * ZendafenMisc.getZendafenPath and percent-escaped before they are appended to the endpoint URL.
 * Files above a size limit are transferred in chunks of CHUNK_SIZE. The first chunk is started by
 * a private method. Later chunks, and the commit of a chunked upload, reuse that same request
 * object through the public WithSameRequest methods. Apart from constants, the class holds no
 * state; all per-device data arrives in the FCInfo argument.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;
using CommonClass;
using ZetaLongPaths;
using System.Net;
using SyvoTra.Helpers;

namespace SyvoTra.Module.httpAPI
{
    //local server api
    public class FileCruiserAPI
    {
        /// <summary>
        /// Team name sent as the "team" query value by trashRestore and trashDelete. It is escaped
        /// with escapePath before being appended.
        /// </summary>
        public static readonly string ZENDAFEN_TEAMNAME = "zendafen_team";
        /// <summary>
        /// isChunkSize compares hostnames to this loopback address. A device reached here gets the
        /// smaller TUTK-mode limits; any other hostname gets the LAN-mode limits.
        /// </summary>
        public static readonly string LOCAL_HOSTNAME = "127.0.0.1";

        /// <summary>
        /// Bytes per chunk in chunked transfers. The later-chunk methods cap processingSize at this
        /// value, so the final chunk carries only the remaining bytes.
        /// </summary>
        public const long CHUNK_SIZE =  4096000 ;
        /// <summary>
        /// isChunkSize uses strict comparisons against these limits. A file of exactly 16384000
        /// bytes on a LAN host is therefore still sent in one request.
        /// </summary>
        public const long MAX_LAN_MODE_UPLOAD_SIZE = 16384000;   // 16M
        public const long MAX_LAN_MODE_DOWNLOAD_SIZE = 16384000;   // 16M
        /// <summary>
        /// The TUTK limits are half the LAN ones, and 8192000 is exactly two CHUNK_SIZE chunks.
        /// </summary>
        public const long MAX_TUTK_MODE_UPLOAD_SIZE = 8192000;
        public const long MAX_TUTK_MODE_DOWNLOAD_SIZE = 8192000;

        /// <summary>
        /// Uri.EscapeDataString percent-encodes every reserved character, including "/". For
        /// example, "/a b/c" becomes "%2Fa%20b%2Fc", so the whole mapped path goes into one URL
        /// segment.
        /// </summary>
        public static string escapePath(string path)
        {
            return Uri.EscapeDataString(path);
        }

        /// <summary>
        /// Returns the keystone v3 token body:
        /// {"auth":{"identity":{"password":{"user":{...}},"methods":["password"]},"scope":{"project":{...}}}}.
        /// The user and the scoped project both carry info.username, and both sit in the domain
        /// named "local".
        /// </summary>
        public static JObject createAuthJsonBody(FCInfo info)
        {
            var domain = new JObject { { "name", "local" } };
            var userDomain = new JObject { { "domain", domain }, { "name", info.username }, { "password", info.password } };
            var user = new JObject { { "user", userDomain } };
            var pMethods = new JValue("password");      //only use password to login
            var methods = new JArray();
            methods.Add(pMethods);
            var identity = new JObject { { "password", user }, { "methods", methods } };

            // The project name is the username itself, so the token is scoped to a project with
            // the user's own name.
            var project = new JObject { { "domain", domain }, { "name", info.username } };
            var scope = new JObject { { "project", project } };

            var body = new JObject { { "auth", new JObject { { "identity", identity }, { "scope", scope } } } };

            return body;
        }

        public static bool isChunkSize(string hostname, long fileSize, bool bIsDownload)
        {
            bool bIsChunk = false;

            // The download and upload branches differ only in which pair of constants they
            // compare. The constants shown here hold equal values for both directions.
            if (bIsDownload)
            {
                if (hostname == LOCAL_HOSTNAME)
                {
                    if (fileSize > MAX_TUTK_MODE_DOWNLOAD_SIZE)
                    {
                        bIsChunk = true;
                    }
                }
                else
                {
                    if (fileSize > MAX_LAN_MODE_DOWNLOAD_SIZE)
                    {
                        bIsChunk = true;
                    }
                }
            }
            else
            {
                if (hostname == LOCAL_HOSTNAME)
                {
                    if (fileSize > MAX_TUTK_MODE_UPLOAD_SIZE)
                    {
                        bIsChunk = true;
                    }
                }
                else
                {
                    if (fileSize > MAX_LAN_MODE_UPLOAD_SIZE)
                    {
                        bIsChunk = true;
                    }
                }
            }
            // bIsChunk stays false unless one of the four comparisons above sets it.
            return bIsChunk;
        }

        /// <summary>
        /// POSTs the auth body to the keystone tokens endpoint. This is the only request built with
        /// the constructor that takes no token, and the only one flagged isAuthReq. The request is
        /// started before it is returned to the caller.
        /// </summary>
        public static httpBaseRequest authenticateUser(FCInfo info, httpBaseRequest.requestHandler callback = null)
        {
            var body = createAuthJsonBody(info);
            var url = String.Format("https://{0}:{1}/keystone/v3/auth/tokens",
                                        info.hostname, info.webport);

            var req = new FileCruiserAPIRequest(callback);
            req.accessUrl = url;
            req.isAuthReq = true;
            req.post(body);
 
            return req;
        }

        /// <summary>
        /// GETs the metadata endpoint for one path, with the mapped, escaped path appended directly
        /// after "/metadata". The parameters sort_type and paras are never added to the URL below.
        /// </summary>
        public static httpBaseRequest loadMetadata(string path, Dictionary<string, string> paras,
                                                   bool dirOnlyFlag, FCInfo info, uint sort_type, int page,
                                                   httpBaseRequest.requestHandler callback = null)
        {
            // Callers must pass a non-empty path, because Substring(0, 1) throws on an empty
            // string. A path lacking a leading "/" gets one, so "docs" is mapped as "/docs".
            if (path.Substring(0, 1) != "/")
            {
                path = "/" + path;
            }

            var url = String.Format("https://{0}:{1}/fileop/v1/metadata",info.hostname, info.webport);

            url += escapePath(ZendafenMisc.getZendafenPath(info, path, true));

            // A page of -1 means no paging. Any other value adds a query, for example page 3 gives
            // "...?page=3".
            if (page != -1)
            {
                url = String.Format("{0}?page={1}", url, page);
            }

            if (dirOnlyFlag && paras == null)
            {
                paras = new Dictionary<string, string>();
            }


            // Besides getShareFileList, this is the only request that also carries the device
            // UUID.
            var req = new FileCruiserAPIRequest(info.authToken, callback);
            req.deviceUUID = info.uuid;
            req.accessUrl = url;
            req.get();
            return req;
        }
        

        /// <summary>
        /// Model 2 devices get their cursor from ZendafenAPI instead of this endpoint.
        /// </summary>
        public static httpBaseRequest loadCursor(FCInfo info, httpBaseRequest.requestHandler callback = null)
        {
            if (info.modelID == 2)
            {
                return ZendafenAPI.getLastCursor(info, callback);
            }

            // Devices other than model 2 GET the cursor endpoint directly, authenticated with
            // info.authToken.
            var url = String.Format("https://{0}:{1}/fileop/v1/cursor", info.hostname, info.webport);

            var req = new FileCruiserAPIRequest(info.authToken, callback);
            req.accessUrl = url;
            req.get();

            return req;
        }

        
        /// <summary>
        /// A null or empty cursor sends the delta request with no cursor parameter. Model 2 devices
        /// are routed to ZendafenAPI first.
        /// </summary>
        public static httpBaseRequest loadDelta(string cursor, FCInfo info, httpBaseRequest.requestHandler callback = null)
        {
            if (info.modelID == 2)
            {
                return ZendafenAPI.getDelta(info, cursor, callback);
            }
            var url = String.Format("https://{0}:{1}/fileop/v1/delta",  info.hostname, info.webport);

            if (cursor != null && cursor.Length > 0)
            {
                var querys = new Dictionary<string, string>();
                querys.Add("cursor", cursor);
                // urlWithParams attaches the cursor as a "cursor" query parameter.
                url = FileCruiserAPIRequest.urlWithParams(url, querys);
            }

            var req = new FileCruiserAPIRequest(info.authToken, callback);
            req.accessUrl = url;
            // The delta is requested with POST and no body. The cursor, if any, travels only in
            // the URL.
            req.post();

            return req;
        }


        /// <summary>
        /// Downloads the whole file in one GET and saves it to destPath. Progress starts at
        /// processedSize 0 out of requestFileSize fileSize, with isChunk false.
        /// </summary>
        static private httpBaseRequest downloadSmallFile(string path, string rev, string destPath, long fileSize,
                                                        FCInfo info, httpBaseRequest.requestProgressHandler progressCallback,
                                                        httpBaseRequest.requestHandler callback = null)
        {
            var url = String.Format("https://{0}:{1}/fileop/v1/files", info.hostname, info.webport);

            url += escapePath(ZendafenMisc.getZendafenPath(info, path, true));

            // A rev that is null, empty or the literal "fake" is left out, so the request is sent
            // without a rev parameter.
            if (rev != null && ("fake" != rev) && "" != rev)
            {

                var querys = new Dictionary<string, string>();
                querys.Add("rev", rev);
                url = FileCruiserAPIRequest.urlWithParams(url, querys);
            }

            var headers = new Dictionary<string, string>();
            headers.Add("X-File-Size", fileSize.ToString());

            var req = new FileCruiserAPIRequest(info.authToken, progressCallback, callback);
            req.accessUrl = url;
            req.isChunk = false;
            req.requestFileSize = fileSize;
            req.processedSize = 0;
            req.getAndSave(destPath);

            return req;
        }


        /// <summary>
        /// Starts a chunked download by sending the fixed chunk id "1/0" plus the total size as
        /// headers. It expects the first chunk to cover CHUNK_SIZE bytes from offset 0.
        /// </summary>
        static private httpBaseRequest downloadFirstChunkFile(string path, string rev, string destPath, long fileSize,
                                                        FCInfo info, httpBaseRequest.requestProgressHandler progressCallback,
                                                        httpBaseRequest.requestHandler callback = null)
        {
            var url = String.Format("https://{0}:{1}/fileop/v1/files", info.hostname, info.webport);

            url += escapePath(ZendafenMisc.getZendafenPath(info, path, true));

            if ((rev != null) && ("" != rev) && ("fake" != rev))
            {
                var querys = new Dictionary<string, string>();
                querys.Add("rev", rev);
                url = FileCruiserAPIRequest.urlWithParams(url, querys);
            }

            var headers = new Dictionary<string, string>();
            headers.Add("X-Chunk-Download", "1/0");
            headers.Add("X-File-Size", fileSize.ToString());

            var req = new FileCruiserAPIRequest(info.authToken, progressCallback, callback);
            req.setHeaders(headers);
            req.accessUrl = url;
            req.isChunk = true;
            req.requestFileSize = fileSize;
            req.processedSize = 0;
            req.processingSize = CHUNK_SIZE;
            // All original arguments and both callbacks are passed into getForFirstChunkDownload
            // along with the request.
            req.getForFirstChunkDownload(path, rev, destPath, fileSize, info, progressCallback, callback);

            return req;
        }


        /// <summary>
        /// Continues a chunked download on an existing request. It resumes from the length of the
        /// partial file named after the MD5 of destPath plus ".apollodownloadfile", kept in the
        /// safe folder for destPath.
        /// </summary>
        public static void downloadChunkFileWithSameRequest(FileCruiserAPIRequest req,
                                                            string chunkId,  string path, string rev, string destPath, long fileSize,
                                                            FCInfo info, httpBaseRequest.requestProgressHandler progressCallback,
                                                            httpBaseRequest.requestHandler callback = null)
        {
            long alreadyDownLoadedSize = 0;
            try
            {
                var folder = PathUtil.getSafeFolderByPath(destPath);
                var fileHandle = imageCacheHelper.getMD5(destPath) + ".apollodownloadfile";
                var acFile = new ZetaLongPaths.ZlpFileInfo(folder + @"\" + fileHandle);
                // This length becomes processedSize below, so the partial file's current size
                // decides where the next chunk starts.
                alreadyDownLoadedSize = acFile.Length;
            }
            catch
            {
                // If the partial file cannot be read, no request is sent. Instead, callback
                // receives null, null and a header collection holding "X-FC-Download: Fault". This
                // means callback must not be null on this path.
                WebHeaderCollection h = new WebHeaderCollection();
                h.Add("X-FC-Download", "Fault");
                callback(null, null, h);
                return;
            }

            var url = String.Format("https://{0}:{1}/fileop/v1/files", info.hostname, info.webport);

            url += escapePath(ZendafenMisc.getZendafenPath(info, path, true));


            if ((rev != null) && ("fake" != rev) && ("" != rev))
            {
                var querys = new Dictionary<string, string>();
                querys.Add("rev", rev);
                url = FileCruiserAPIRequest.urlWithParams(url, querys);
            }

            var headers = new Dictionary<string, string>();
            // Unlike the first request's fixed "1/0", later chunks send the chunkId supplied by
            // the caller.
            headers.Add("X-Chunk-Download", chunkId);
            headers.Add("X-File-Size", fileSize.ToString());

            // The reused request's headers are cleared before this chunk's two headers are set.
            req.clearHeader();
            req.setHeaders(headers);
            req.accessUrl = url;
            req.isChunk = true;
            req.requestFileSize = fileSize;
            req.processedSize = alreadyDownLoadedSize;
            // The chunk is the smaller of CHUNK_SIZE and the bytes still missing. Example: a
            // fileSize of 10,000,000 with 8,192,000 already saved leaves 1,808,000, which becomes
            // processingSize. With 0 saved, processingSize is 4,096,000.
            req.processingSize = (fileSize - alreadyDownLoadedSize) > CHUNK_SIZE ? CHUNK_SIZE : (fileSize - alreadyDownLoadedSize);
            req.getForChunkDownload(path, rev, destPath, fileSize, info, progressCallback, callback);
        }


        /// <summary>
        /// Chooses the download route. File-based paths and Gen1 SMB shares both go to
        /// ZendafenAPI.smbloadFile. Other files are downloaded chunked or whole, depending on
        /// isChunkSize for a download.
        /// </summary>
        static public httpBaseRequest loadFile(string path, string rev, string destPath, long fileSize, FCInfo info, 
                                               httpBaseRequest.requestProgressHandler progressCallback, httpBaseRequest.requestHandler callback = null)
        {
            // The checks run in order, so a path matching both ZendafenMisc tests takes the first
            // branch. Both branches make the same call.
            if (ZendafenMisc.isFileBaseOP(info, path))
            {
                return ZendafenAPI.smbloadFile(path, rev, destPath, fileSize, info,progressCallback, callback);
            }

            if (ZendafenMisc.isGen1SMBShare(info, path))
            {
                return ZendafenAPI.smbloadFile(path, rev, destPath, fileSize, info,progressCallback, callback);
            }

            if (isChunkSize(info.hostname, fileSize, true))
            {
                return downloadFirstChunkFile(path, rev, destPath, fileSize, info, progressCallback, callback);
            }


            else
            {
                return downloadSmallFile(path, rev, destPath, fileSize, info, progressCallback, callback);
            }
        }

        /// <summary>
        /// POSTs create_folder with the mapped path as a "path" query parameter. Here the path is
        /// escaped before being passed to urlWithParams rather than appended to the URL path.
        /// </summary>
        static public httpBaseRequest createFolder(string path, FCInfo info, httpBaseRequest.requestHandler callback = null)
        {
            if (ZendafenMisc.isFileBaseOP(info, path))
            {
                return ZendafenAPI.smbCreateFolder(info, path, callback);
            }

            var url = String.Format("https://{0}:{1}/fileop/v1/fileops/create_folder", info.hostname, info.webport);

            var querys = new Dictionary<string, string>();
            querys.Add("path", Uri.EscapeDataString(ZendafenMisc.getZendafenPath(info, path, true)));
            url = FileCruiserAPIRequest.urlWithParams(url, querys);

            var req = new FileCruiserAPIRequest(info.authToken, callback);
            req.accessUrl = url;
            req.post();

            return req;
        }
        /// <summary>
        /// This class builds no HTTP request for deletion. Non-file-based paths go to
        /// ZendafenAPI.deleteBatch as a one-element list.
        /// </summary>
        static public httpBaseRequest deletePath(string path, FCInfo info, httpBaseRequest.requestHandler callback = null)
        {
            if (ZendafenMisc.isFileBaseOP(info, path))
            {
                return ZendafenAPI.smbDeletePath(info, path,callback);
            }

            return ZendafenAPI.deleteBatch(info, new List<string> { path }, callback);
        }

        /// <summary>
        /// Only the directory part of toPath is sent as the move target, with backslashes turned
        /// into "/". For example, a helper result of "\docs\sub" becomes "/docs/sub".
        /// </summary>
        static public httpBaseRequest movePath(string fromPath, string toPath, FCInfo info, httpBaseRequest.requestHandler callback = null)
        {
            string folder = ZlpPathHelper.GetDirectoryPathNameFromFilePath(toPath);
            folder = folder.Replace("\\", "/");

            // The SMB move is used if either the source or the destination is file-based.
            if (ZendafenMisc.isFileBaseOP(info, fromPath) || ZendafenMisc.isFileBaseOP(info, toPath))
            {
                return ZendafenAPI.moveSMBFiles(info,  new List<String> {fromPath}, folder, callback);
            
            }

            return ZendafenAPI.moveBatch(info,  new List<String> {fromPath}, folder, callback);
        }

        /// <summary>
        /// Mirrors movePath: only the folder of toPath is sent, and either side being file-based
        /// selects the SMB copy.
        /// </summary>
        public static httpBaseRequest copyPath(string fromPath, string toPath, FCInfo info, httpBaseRequest.requestHandler callback = null)
        {
            string folder = ZlpPathHelper.GetDirectoryPathNameFromFilePath(toPath);
            folder = folder.Replace("\\", "/");

            if (ZendafenMisc.isFileBaseOP(info, fromPath) || ZendafenMisc.isFileBaseOP(info, toPath))
            {
                return ZendafenAPI.copySMBFiles(info, new List<String> { fromPath }, folder, callback);

            }

            return ZendafenAPI.copyBatch(info, new List<String> { fromPath }, folder, callback);
        }

        /// <summary>
        /// Returns null without any request when sourcePath is a directory or no file exists there.
        /// Otherwise it routes file-based and Gen1 SMB targets to ZendafenAPI.smbUploadFile.
        /// Remaining files go to a chunked or whole upload, based on the local file length.
        /// </summary>
        public static httpBaseRequest uploadFile(string fileName, string path, string parentRev, string sourcePath,
                                        FCInfo info, httpBaseRequest.requestProgressHandler progressCallback,
                                        httpBaseRequest.requestHandler callback = null)
        {
            if (ZlpIOHelper.DirectoryExists(sourcePath) || !ZlpIOHelper.FileExists(sourcePath))
            {
                return null;
            }

            if (ZendafenMisc.isFileBaseOP(info, path))
            {
                // path is made to end in "/" before the file name is appended, here and in the
                // Gen1 branch below.
                if (!path.EndsWith("/"))
                {
                    path = path + "/";
                }

                return ZendafenAPI.smbUploadFile(info, path + fileName, parentRev, sourcePath, progressCallback, callback);

            }

            if (ZendafenMisc.isGen1SMBShare(info, path))
            {

                // TrimEnd removes all trailing slashes before one is added back. For example,
                // "/share//" plus "a.txt" gives "/share/a.txt", while the file-based branch above
                // would keep "/share//a.txt".
                return ZendafenAPI.smbUploadFile(info, path.TrimEnd('/') + "/" + fileName, parentRev, sourcePath, progressCallback, callback);

            }

            try
            {
                var acFile = new ZetaLongPaths.ZlpFileInfo(sourcePath);

                if (isChunkSize(info.hostname, acFile.Length, false))
                {
                    return uploadFirstChunkFile(fileName, path, parentRev, sourcePath, info, progressCallback, callback);
                }

                else
                {
                    return uploadSmallFile(fileName, path, parentRev, sourcePath, info, progressCallback, callback);
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Sends the whole file in one PUT to files_put, with the file's timestamps in
        /// X-Meta-FC-Mtime. Returns null if the file's attributes cannot be read.
        /// </summary>
        static private httpBaseRequest uploadSmallFile(string fileName, string path, string parentRev, string sourcePath,
                                    FCInfo info, httpBaseRequest.requestProgressHandler progressCallback,
                                    httpBaseRequest.requestHandler callback = null)
        {

            DateTime accessTime, updateTime, createTime;
            long fileSize = 0;
            try
            {
                ZetaLongPaths.ZlpFileInfo acFile = new ZetaLongPaths.ZlpFileInfo(sourcePath);
                accessTime = acFile.LastAccessTime;
                updateTime = acFile.LastWriteTime;
                createTime = acFile.CreationTime;
                fileSize = acFile.Length;
            }
            catch
            {
                return null;
            }

            var headers = new Dictionary<string, string>();
            // The header value is three millisecond UTC stamps from
            // TimeStamp.DateTime_UnixTimeStampUTCMS_FC, in the order last write, creation, last
            // access, joined by "#". The chunk and commit methods build the same value.
            var fcMtime = String.Format("{0}#{1}#{2}", TimeStamp.DateTime_UnixTimeStampUTCMS_FC(updateTime),
                                            TimeStamp.DateTime_UnixTimeStampUTCMS_FC(createTime),
                                            TimeStamp.DateTime_UnixTimeStampUTCMS_FC(accessTime));
           
            headers.Add("X-Meta-FC-Mtime", fcMtime);


            // The target path is formed by joining the folder and the file name with "/", then
            // mapping and escaping the result.
            var filePath = path + "/" + fileName;

            var url = String.Format("https://{0}:{1}/fileop/v1/files_put", info.hostname, info.webport);
            url += escapePath(ZendafenMisc.getZendafenPath(info, filePath, true));

            var req = new FileCruiserAPIRequest(info.authToken, progressCallback, callback);
            req.requestFileSize = fileSize;
            req.isChunk = false;
            req.processedSize = 0;

            req.accessUrl = url;
            req.setHeaders(headers);
            req.putForUpload(sourcePath);

            return req;
        }

        /// <summary>
        /// Starts a chunked upload by POSTing chunk index 0 to chunked_upload with no upload_id or
        /// offset in the URL. The total size and timestamps are sent as headers.
        /// </summary>
        static private httpBaseRequest uploadFirstChunkFile(string fileName, string path, string parentRev, string sourcePath,
                                            FCInfo info, httpBaseRequest.requestProgressHandler progressCallback,
                                            httpBaseRequest.requestHandler callback = null)
        {
            DateTime accessTime, updateTime, createTime;
            long fileSize = 0;

            try
            {
                var acFile = new ZetaLongPaths.ZlpFileInfo(sourcePath);
                accessTime = acFile.LastAccessTime;
                updateTime = acFile.LastWriteTime;
                createTime = acFile.CreationTime;
                fileSize = acFile.Length;
            }
            catch
            {
                return null;
            }

            var headers = new Dictionary<string, string>();
            var fcMtime = String.Format("{0}#{1}#{2}", TimeStamp.DateTime_UnixTimeStampUTCMS_FC(updateTime),
                                            TimeStamp.DateTime_UnixTimeStampUTCMS_FC(createTime),
                                            TimeStamp.DateTime_UnixTimeStampUTCMS_FC(accessTime));
            headers.Add("X-Meta-FC-Mtime", fcMtime);

            headers.Add("X-FILE-SIZE", fileSize.ToString());

            headers.Add("Content-Type", "application/octet-stream");

            var filePath = path + "/" + fileName;

            var url = String.Format("https://{0}:{1}/fileop/v1/chunked_upload", info.hostname, info.webport);
            url += escapePath(ZendafenMisc.getZendafenPath(info, filePath, true));

            var req = new FileCruiserAPIRequest(info.authToken, progressCallback, callback);
            req.accessUrl = url;
            req.setHeaders(headers);
            req.processedSize = 0;
            // processingSize is set to a full chunk with no minimum check. When reached through
            // uploadFile, the file was already larger than 8192000 bytes, which is more than one
            // chunk.
            req.processingSize = CHUNK_SIZE;
            req.isChunk = true;
            req.requestFileSize = fileSize;

            req.postForChunkUpload(sourcePath, 0, fileName, path, parentRev, info, progressCallback, callback);

            return req;
        }


        /// <summary>
        /// Sends the chunk at offset on the reused request, adding upload_id and offset to the URL.
        /// When offset has reached the file's length, it commits instead. The current file length
        /// is re-read on every call.
        /// </summary>
        public static void uploadChunkFileWithSameRequest(FileCruiserAPIRequest req, string uploadId, ulong offset, int chunkIdx,
                                                            string fileName, string path, string parentRev, string sourcePath,
                                                            FCInfo info, httpBaseRequest.requestProgressHandler progressCallback,
                                                            httpBaseRequest.requestHandler callback = null)
        {
            DateTime accessTime, updateTime, createTime;
            long fileSize = 0;

            try
            {
                var acFile = new ZetaLongPaths.ZlpFileInfo(sourcePath);
                accessTime = acFile.LastAccessTime;
                updateTime = acFile.LastWriteTime;
                createTime = acFile.CreationTime;
                fileSize = acFile.Length;
            }
            catch
            {
                // Here a read failure reaches callback as a JObject {"X-FC-Upload":"Fault"} in the
                // first argument with nulls after it. The download path uses the third argument
                // instead. In both cases callback must not be null.
                var d = new JObject();
                d.Add("X-FC-Upload", "Fault");
                callback(d, null, null);
                return;
            }

            // Once offset is at or past the file length, every byte has been sent, so the upload
            // is committed. For example, a fileSize of 10,000,000 with an offset of 12,288,000
            // commits.
            if ((ulong)fileSize <= offset)
            {
                commitChunkUploadWithSameRequest(req, uploadId, fileName, path, sourcePath, info, callback);
                return;
            }

            var headers = new Dictionary<string, string>();
            var fcMtime = String.Format("{0}#{1}#{2}", TimeStamp.DateTime_UnixTimeStampUTCMS_FC(updateTime),
                                            TimeStamp.DateTime_UnixTimeStampUTCMS_FC(createTime),
                                            TimeStamp.DateTime_UnixTimeStampUTCMS_FC(accessTime));
            headers.Add("X-Meta-FC-Mtime", fcMtime);

            headers.Add("X-FILE-SIZE", fileSize.ToString());

            headers.Add("Content-Type", "application/octet-stream");

            var filePath = path + "/" + fileName;

            var url = String.Format("https://{0}:{1}/fileop/v1/chunked_upload", info.hostname, info.webport);
            url += escapePath(ZendafenMisc.getZendafenPath(info, filePath, true));
            // The query is added after the escaped path, with the offset written in decimal.
            url += string.Format("?upload_id={0}&offset={1}", uploadId, offset.ToString());

            req.clearHeader();
            req.accessUrl = url;
            req.processedSize = (long)offset;
            req.requestFileSize = fileSize;
            // For example, a fileSize of 10,000,000 at offset 8,192,000 leaves 1,808,000 bytes,
            // which becomes processingSize. At offset 4,096,000, the result is a full 4,096,000.
            req.processingSize = (fileSize - (long)offset) > CHUNK_SIZE? CHUNK_SIZE : (fileSize - (long)offset);
            req.isChunk = true;
            req.setHeaders(headers);

            req.postForChunkUpload(sourcePath, chunkIdx, fileName, path, parentRev, info, progressCallback, callback);
        }




        /// <summary>
        /// POSTs commit_chunked_upload with the upload_id and no body. The headers carry the final
        /// size, the timestamps, X-Meta-FC-Encrypt false and X-FC-Commit true. It re-reads the
        /// source file, and on failure it reports through callback the same way as the chunk
        /// method.
        /// </summary>
        public static void commitChunkUploadWithSameRequest(FileCruiserAPIRequest req, string uploadId, string fileName, string path,
                                                            string sourcePath,
                                             FCInfo info, httpBaseRequest.requestHandler callback = null)
        {
            var filePath = path + "/" + fileName;

            DateTime accessTime, updateTime, createTime;
            long fileSize = 0;

            try
            {
                var acFile = new ZetaLongPaths.ZlpFileInfo(sourcePath);
                accessTime = acFile.LastAccessTime;
                updateTime = acFile.LastWriteTime;
                createTime = acFile.CreationTime;
                fileSize = acFile.Length;
            }
            catch
            {
                var d = new JObject();
                d.Add("X-FC-Upload", "Fault");
                callback(d, null, null);
                return;
            }

            var headers = new Dictionary<string, string>();
            headers.Add("X-File-Size", fileSize.ToString());

            var fcMtime = String.Format("{0}#{1}#{2}", TimeStamp.DateTime_UnixTimeStampUTCMS_FC(updateTime),
                                            TimeStamp.DateTime_UnixTimeStampUTCMS_FC(createTime),
                                            TimeStamp.DateTime_UnixTimeStampUTCMS_FC(accessTime));
            headers.Add("X-Meta-FC-Mtime", fcMtime);
            headers.Add("X-Meta-FC-Encrypt", "false");

            headers.Add("X-FC-Commit", "true");

            var url = String.Format("https://{0}:{1}/fileop/v1/commit_chunked_upload", info.hostname, info.webport);
            url += escapePath(ZendafenMisc.getZendafenPath(info, filePath, true));
            url += string.Format("?upload_id={0}", uploadId);

            // clearHeader has to run before setHeaders. Reversing the two calls would wipe the
            // commit headers just set.
            req.accessUrl = url;
            req.clearHeader();
            req.setHeaders(headers);
            req.post();
        }

        /// <summary>
        /// POSTs lock with the mapped, escaped path and no body. Unlike most operations here, there
        /// is no file-based check, so every path uses this endpoint.
        /// </summary>
        static public httpBaseRequest lockPath(string path, FCInfo info, httpBaseRequest.requestHandler callback = null)
        {
            var url = String.Format("https://{0}:{1}/fileop/v1/fileops/lock", info.hostname, info.webport);

            url += escapePath(ZendafenMisc.getZendafenPath(info, path, true));

            var req = new FileCruiserAPIRequest(info.authToken, callback);
            req.accessUrl = url;
            req.post();

            return req;
        }

        /// <summary>
        /// Same shape as lockPath, but POSTs to the unlock endpoint.
        /// </summary>
        static public httpBaseRequest unlockPath(string path, FCInfo info, httpBaseRequest.requestHandler callback = null)
        {
            var url = String.Format("https://{0}:{1}/fileop/v1/fileops/unlock", info.hostname, info.webport);

            url += escapePath(ZendafenMisc.getZendafenPath(info, path, true));

            var req = new FileCruiserAPIRequest(info.authToken, callback);
            req.accessUrl = url;
            req.post();

            return req;
        }

        /// <summary>
        /// File-based paths are favorited through ZendafenAPI. Others POST the favorite endpoint
        /// with the path in the URL.
        /// </summary>
        static public httpBaseRequest addFavorite(string path, FCInfo info, httpBaseRequest.requestHandler callback = null)
        {
            if (ZendafenMisc.isFileBaseOP(info, path))
            {
                return ZendafenAPI.favoriteSMBFiles(info, path, callback);
            }

            var url = String.Format("https://{0}:{1}/fileop/v1/favorite", info.hostname, info.webport);

            url += escapePath(ZendafenMisc.getZendafenPath(info, path, true));

            var req = new FileCruiserAPIRequest(info.authToken, callback);
            req.accessUrl = url;
            req.post();

            return req;
        }

        /// <summary>
        /// Deletes a favorite by id when favID is non-empty, otherwise by the escaped path. If both
        /// are empty, the DELETE is sent with no query parameters.
        /// </summary>
        static public httpBaseRequest removeFavorite(string path, string favID, FCInfo info, httpBaseRequest.requestHandler callback = null)
        {
            if (ZendafenMisc.isFileBaseOP(info, path))
            {
                return ZendafenAPI.unfavoriteSMBFiles(info, path, callback);
            }

            var url = String.Format("https://{0}:{1}/fileop/v1/favorite", info.hostname, info.webport);

            var querys = new Dictionary<string, string>();
            if (favID != null && favID.Length > 0)
            {
                querys.Add("id", favID);
            }
            else if (path != null && path.Length > 0)
            {
                querys.Add("path", Uri.EscapeDataString(ZendafenMisc.getZendafenPath(info, path, true)));
            }

            url = FileCruiserAPIRequest.urlWithParams(url, querys);

            var req = new FileCruiserAPIRequest(info.authToken, callback);
            req.accessUrl = url;
            req.delete();

            return req;
        }

        /// <summary>
        /// Fetches the comment list. File-based paths ask ZendafenAPI; others GET the comment
        /// endpoint for the path.
        /// </summary>
        static public httpBaseRequest Comment(string path,  FCInfo info, httpBaseRequest.requestHandler callback = null)
        {
            if (ZendafenMisc.isFileBaseOP(info, path))
            {
                return ZendafenAPI.getSMBCommentList(info, path, callback);
            }

            var url = String.Format("https://{0}:{1}/fileop/v1/fileops/comment", info.hostname, info.webport);
            url += escapePath(ZendafenMisc.getZendafenPath(info, path, true));

            var req = new FileCruiserAPIRequest(info.authToken, callback);
            req.accessUrl = url;
            req.get();

            return req;
        }

        static public httpBaseRequest addComment(string path, string msg,  FCInfo info, httpBaseRequest.requestHandler callback = null)
        {
            if (ZendafenMisc.isFileBaseOP(info, path))
            {
                return ZendafenAPI.addSMBComment(info, path,  msg, callback);
            }


            // The POST body is {"msg": msg}, and the target path travels in the URL.
            dynamic body = new JObject();
            body.msg = msg;


            var url = String.Format("https://{0}:{1}/fileop/v1/fileops/comment", info.hostname, info.webport);
            url += escapePath(ZendafenMisc.getZendafenPath(info, path, true));

            var req = new FileCruiserAPIRequest(info.authToken, callback);
            req.accessUrl = url;
            req.post(body);


            return req;
        }

        #region Sharing

        /// <summary>
        /// GETs the domain endpoint with the auth token; nothing is added to the URL.
        /// </summary>
        static public httpBaseRequest getLocalDomainID(FCInfo info, httpBaseRequest.requestHandler callback = null)
        {
            var url = String.Format("https://{0}:{1}/fileop/v1/domain", info.hostname, info.webport);

            var req = new FileCruiserAPIRequest(info.authToken, callback);
            req.accessUrl = url;
            req.get();

            return req;
        }



        /// <summary>
        /// The write permission is sent as 1 or 0 inside a nested "permission" object. The file
        /// path is mapped through getZendafenPath but not URL-escaped, because it goes in the body.
        /// </summary>
        static public httpBaseRequest shareFile(string filePath, string userName, string domainID, bool permission, string description, FCInfo info,
                                                httpBaseRequest.requestHandler callback = null)
        {
            dynamic body = new JObject();
            body.write = (permission == true) ? 1 : 0;

            // The resulting body is {"file_path":..., "user":..., "domain_id":...,
            // "permission":{"write":1 or 0}, "description":...}. Here "body" holds only the nested
            // permission object.
            dynamic file = new JObject();
            file.file_path = ZendafenMisc.getZendafenPath(info, filePath, true);
            file.user = userName;
            file.domain_id = domainID;
            file.permission = body;
            file.description = description;

            var url = String.Format("https://{0}:{1}/fileop/v1/fileops/share_file", info.hostname, info.webport);

            var req = new FileCruiserAPIRequest(info.authToken, callback);
            req.accessUrl = url;
            req.post(file);

            return req;
        }

        //delete sharing record
        static public httpBaseRequest deleteShareFileRecord(string shareID, FCInfo info, httpBaseRequest.requestHandler callback = null)
        {
            // An empty or null shareID returns null and sends nothing, so callers must handle a
            // null request.
            if (shareID == null || shareID.Length == 0)
            {
                return null;
            }

            var url = String.Format("https://{0}:{1}/fileop/v1/fileops/share_file", info.hostname, info.webport);
            // shareID is appended as the final path segment exactly as given.
            url += string.Format("/{0}", shareID);

            var req = new FileCruiserAPIRequest(info.authToken, callback);
            req.accessUrl = url;
            req.delete();

            return req;
        }


        //update sharing permission
        static public httpBaseRequest updateShareFilePermission(string shareID, bool permission, string description, FCInfo info,
                                        httpBaseRequest.requestHandler callback = null)
        {
            if (shareID == null || shareID.Length == 0)
            {
                return null;
            }

            // Only the permission object and the description are sent. The PUT body has the same
            // shape as in shareFile, minus the path, user and domain fields.
            dynamic body = new JObject();
            body.write = (permission == true) ? 1 : 0;

            dynamic file = new JObject();
            file.permission = body;
            file.description = description;

            var url = String.Format("https://{0}:{1}/fileop/v1/fileops/share_file", info.hostname, info.webport);
            url += string.Format("/{0}", shareID);

            var req = new FileCruiserAPIRequest(info.authToken, callback);
            req.accessUrl = url;
            req.put(file);

            return req;
        }

        //list share files
        static public httpBaseRequest getShareFileList(FCInfo info, string teamName, httpBaseRequest.requestHandler callback = null)
        {
            var url = String.Format("https://{0}:{1}/fileop/v1/fileops/share_file", info.hostname, info.webport);

            // The team filter is optional. When present, its value is escaped and added as a
            // "team" query parameter.
            if (teamName != null && teamName.Length > 0)
            {
                url += "?team=";
                url += escapePath(teamName);
            }

            var req = new FileCruiserAPIRequest(info.authToken, callback);
            req.deviceUUID = info.uuid;
            req.accessUrl = url;
            req.get();

            return req;
        }


        #endregion


        #region Version control

        /// <summary>
        /// File-based paths get their revision list from ZendafenAPI. Other paths use the revisions
        /// endpoint.
        /// </summary>
        public static httpBaseRequest getRevision(FCInfo info, string filePath,  httpBaseRequest.requestHandler callback = null)
        {
            if (ZendafenMisc.isFileBaseOP(info, filePath))
            {
                return ZendafenAPI.getRevision(info, filePath, callback);
            }

            // Non-file-based paths GET the revisions endpoint, with the mapped and escaped path
            // appended.
            var url = String.Format("https://{0}:{1}/fileop/v1/revisions", info.hostname, info.webport);

            url += escapePath(ZendafenMisc.getZendafenPath(info, filePath, true));

            var req = new FileCruiserAPIRequest(info.authToken, callback);
            req.accessUrl = url;
            req.get();

            return req;
        }


        //Restore the file to a previous version.
        public static httpBaseRequest setRevision(FCInfo info, string filePath, string revision, httpBaseRequest.requestHandler callback = null)
        {
            // File-based paths restore through ZendafenAPI. Others POST the restore endpoint with
            // the revision in a rev query.
            if (ZendafenMisc.isFileBaseOP(info, filePath))
            {
                return ZendafenAPI.setRevision(info, filePath, revision, callback);
            }

            var url = String.Format("https://{0}:{1}/fileop/v1/restore", info.hostname, info.webport);

            url += escapePath(ZendafenMisc.getZendafenPath(info, filePath, true));

            // The revision string is appended after "?rev=" exactly as passed in.
            url += "?rev=";
            url += revision;
            var req = new FileCruiserAPIRequest(info.authToken, callback);
            req.accessUrl = url;
            req.post();

            return req;
        }

        #endregion

        #region Trash
        /// <summary>
        /// The file-based check comes before the trashID check, so an empty id still reaches
        /// ZendafenAPI.trashRestore. Only the HTTP branch returns null for it.
        /// </summary>
        public static httpBaseRequest trashRestore(FCInfo info, string trashID, string path, httpBaseRequest.requestHandler callback = null)
        {
            if (ZendafenMisc.isFileBaseOP(info, path))
            {
                return ZendafenAPI.trashRestore(info, trashID, callback);
            }

            if (trashID == null || trashID.Length == 0)
            {
                return null;
            }

            // The team is always the fixed ZENDAFEN_TEAMNAME, whatever account is signed in.
            var url = String.Format("https://{0}:{1}/fileop/v1/fileops/trash/{2}?team=", info.hostname, info.webport, trashID);
            url += escapePath(ZENDAFEN_TEAMNAME);

            var req = new FileCruiserAPIRequest(info.authToken, callback);
            req.accessUrl = url;
            // Restoring uses PUT on the trash item's URL, while trashDelete uses DELETE on the
            // same URL.
            req.put();

            return req;
        }
        /// <summary>
        /// Follows the same order as trashRestore. The file-based check on oriPath comes first, so
        /// an empty trashID still reaches ZendafenAPI.trashDelete, and only the HTTP branch returns
        /// null for it.
        /// </summary>
        public static httpBaseRequest trashDelete(FCInfo info, string trashID, string oriPath, httpBaseRequest.requestHandler callback = null)
        {
            if (ZendafenMisc.isFileBaseOP(info, oriPath))
            {
                return ZendafenAPI.trashDelete(info, trashID, callback);
            }

            if (trashID == null || trashID.Length == 0)
            {
                return null;
            }

            // The trash item id goes into the path, and the team is always ZENDAFEN_TEAMNAME.
            var url = String.Format("https://{0}:{1}/fileop/v1/fileops/trash/{2}?team=", info.hostname, info.webport, trashID);
            url += escapePath(ZENDAFEN_TEAMNAME);

            var req = new FileCruiserAPIRequest(info.authToken, callback);
            req.accessUrl = url;
            req.delete();

            return req;
        }
#endregion
    }
}
