/*
 * Runs one upload job for an upload group (UploaderGUIItem) and reports its progress, status and
 * outcome back to that group. ExecuteUpload takes one of two paths, fixed by the constructor used.
 * The file path sends a local file through FileCruiserAPI or the SMB call, then may send a 320x320
 * JPEG thumbnail for image files. The USB path starts a server-side USB copy job and polls it
 * until it ends. Each remote call is asynchronous, so the calling thread blocks on an
 * AutoResetEvent that the call's callback signals, and ExecuteUpload returns only when the whole
 * job is over. Results leave through progressChangeHandler, fileUploadedHandler, tray
 * notifications, the owner's Status and task list, and a background database write made by
 * setStatus.
 */
using System;
using System.Collections.Generic;
using System.Text;

using System.IO;
using ZetaLongPaths;
using System.Text.RegularExpressions;
using CommonClass;
using SyvoTra.Model;
using SyvoTra.Helpers;
using SyvoTra.Module.httpAPI;
using System.Drawing;
using System.Threading;
using SyvoTra.ViewModel;
using Newtonsoft.Json.Linq;
using System.Windows;
using System.Net.Http.Headers;
using SyvoTra.Module.ExifMgr;

namespace SyvoTra.Module.UploadMgr
{
    public class UploaderTaskItem
    {
        /// <summary>
        /// Raised once per successful file upload, and only while UploadManager.Instance.filesVM is
        /// non-null; the FileItem passed is built from the local source file, and the USB path
        /// never raises it.
        /// </summary>
        public delegate void fileUploadedEvent(SyvoTra.Model.baseModel.FileItem item);
        public event fileUploadedEvent fileUploadedHandler;
        public delegate void progressChanged(object sender, int progress);
        /// <summary>
        /// Receives percentages from the upload API's progress callback and from USB polling;
        /// progressCallbackHandler stores the same value in Progress before the event fires.
        /// </summary>
        public event progressChanged progressChangeHandler;
        public enum UploadTaskStatus
        {
            WAIT_TO_START = 0,
            UPLOADING,
            FAILED,
            CANCEL,
            FINISHED
        }
        private void RaiseProgressChanged(int progress)
        {
            progressChangeHandler?.Invoke(this, progress);
        }

        /// <summary>
        /// Chooses the call in syncUploadItem: false uses FileCruiserAPI.uploadFile with separate
        /// folder and file name, true uses ZendafenAPI.smbUploadFile with one joined path.
        /// </summary>
        private bool _isGen1SMBShare = false;
        public bool isGen1SMBShare
        {
            get { return _isGen1SMBShare; }
            set { _isGen1SMBShare = value; }
        }

        public string ServerUID { get; set; }
        public string SourcePath { get; set; }
        public string DestinationPath { get; set; }
        public string FileName { get; set; }
        public string OwnerUID { get; set; }
        public long FileSize { get; set; }
        public int Progress { get; set; }

        /// <summary>
        /// Holds the request currently in flight so cancelItem can cancel it; the thumbnail upload
        /// and every USB progress poll overwrite it, so a cancel reaches only the latest call.
        /// </summary>
        httpBaseRequest _apiRequest = null;

        public UploaderGUIItem _owner = null;
        public bool bUploadToUSB = false;
        private bool bUploadToUSBQuit = false;
        /// <summary>
        /// Set true when the USB job fails to start or ends with an error text; nothing in this
        /// class resets it.
        /// </summary>
        public bool bUploadToUSBFail = false;

        private UploadTaskStatus _status = UploadTaskStatus.WAIT_TO_START;
        /// <summary>
        /// Assigning Status only stores the value, unlike setStatus, which also updates the owner's
        /// task list, the owner's uploaded size and the database.
        /// </summary>
        public UploadTaskStatus Status {
            get { return _status; }
            set { _status = value; } }

        /// <summary>
        /// Set by both the over-quota and the no-permission replies; while true, the thumbnail step
        /// after the upload is skipped.
        /// </summary>
        public bool bOverQuota = false;

        /// <summary>
        /// Private and empty, so outside code must use a constructor that supplies an owner.
        /// </summary>
        private UploaderTaskItem()
        {

        }

        #region def

        /// <summary>
        /// owner must be non-null because its ItemUID is read here. The initial WAIT_TO_START is
        /// set with updateDB false, so building an item writes nothing to the database.
        /// </summary>
        public UploaderTaskItem(UploaderGUIItem owner, string serverUid, string srcPath, string destPath, string fileName, long fileSize, bool smbshare)
        {
            this._owner = owner;
            ServerUID = serverUid;
            SourcePath = srcPath;
            DestinationPath = destPath;
            FileName = fileName;
            FileSize = fileSize;
            Progress = 0;
            OwnerUID = owner.ItemUID;
            isGen1SMBShare = smbshare;
            setStatus(UploadTaskStatus.WAIT_TO_START, false);
        }

        /// <summary>
        /// The USB variant leaves FileSize at 0 and uses a fixed label as FileName; SourcePath and
        /// DestinationPath go to the server's USB job unchanged.
        /// </summary>
        public UploaderTaskItem(UploaderGUIItem owner, string serverUid, string srcPath, string destPath, bool USB, bool smbshare)
        {
            this._owner = owner;
            ServerUID = serverUid;
            SourcePath = srcPath;
            DestinationPath = destPath;
            FileName = "Upload To USB";
            this.bUploadToUSB = true;
            Progress = 0;
            OwnerUID = owner.ItemUID;
            isGen1SMBShare = smbshare;
            setStatus(UploadTaskStatus.WAIT_TO_START, false);
        }
        #endregion

        /// <summary>
        /// Blocks its caller until the chosen path has finished, including any thumbnail upload or
        /// USB polling.
        /// </summary>
        public void ExecuteUpload()
        {
            if (bUploadToUSB == false)
                syncUploadItem();
            else
                syncUSBUploadItem();
        }

        /// <summary>
        /// Given to the upload APIs as the progress callback and also called by USB polling;
        /// Progress is updated first, so a listener that reads Progress inside the event sees the
        /// new value.
        /// </summary>
        private void progressCallbackHandler(int pg)
        {
            this.Progress = pg;
            RaiseProgressChanged(pg);
        }

        /// <summary>
        /// Returns without touching Status when the server UID is missing from serverDic. Otherwise
        /// it starts the upload, waits until the callback signals, marks any unclassified failure,
        /// and then tries the thumbnail, all with one shallow copy of the server info.
        /// </summary>
        private void syncUploadItem()
        {
            if ((serverInfoManager.instance.serverDic == null) || !serverInfoManager.instance.serverDic.ContainsKey(ServerUID))
                return;

            CommonClass.FCInfo info = serverInfoManager.instance.serverDic[ServerUID].shallowCopy();
            AutoResetEvent _event = new AutoResetEvent(false);

            // Written by the callback and read after the wait; it stays false when no request
            // object came back or the reply was null.
            bool uploadSuccess = false;

            if (isGen1SMBShare == false)
            {
                _apiRequest = FileCruiserAPI.uploadFile(FileName, DestinationPath, null, SourcePath, info, progressCallbackHandler,
                    (jObj, fcheaders, wcheaders) =>
                    {
                        if(jObj != null)
                        {
                            // A failed reply that is neither over quota nor no-permission leaves
                            // Status alone here; the check after the wait marks it FAILED.
                            uploadSuccess = ZendafenMisc.isUploadSuccess(jObj);
                            if(uploadSuccess && UploadManager.Instance.filesVM != null)
                            {
                                SyvoTra.Model.baseModel.FileItem newItem = createUploadedItem(info);
                                if (fileUploadedHandler != null) //windows will remove the fileUploadedHandler if that window is closed. plus lot of other task may need this too in future.
                                {
                                    fileUploadedHandler(newItem);
                                }                                                           
                            }else if(uploadSuccess == false)
                            {
                                // The no-permission branch also sets bOverQuota, so either reply
                                // suppresses the thumbnail; Status is assigned directly, so no
                                // database write or task-list change happens here.
                                if(ZendafenMisc.isOverQuota(jObj))
                                {
                                    this.bOverQuota = true;
                                    NotificationMgr.NotificaitonMgr.instance.addTrayMessage(Properties.Resources.files_overquota);
                                    Status = UploadTaskStatus.FAILED;
                                    _owner.Status = UploaderGUIItem.UploadStatus.FAILED;
                                }
                                else if(ZendafenMisc.isNoPermission(jObj))
                                {
                                    this.bOverQuota = true;
                                    NotificationMgr.NotificaitonMgr.instance.addTrayMessage(Properties.Resources.errorcodemsg3004);
                                    Status = UploadTaskStatus.FAILED;
                                    _owner.Status = UploaderGUIItem.UploadStatus.FAILED;
                                }
                            }
                        }

                        // Signalled on every reply, including a null one, so the waiting thread is
                        // released whatever the outcome.
                        Utilities.safeSetAutoEvent(ref _event);
                    }
                    );
            }
            else
            {
                // The SMB call takes one full path, so a slash is added only when missing:
                // "/share/docs" with "a.txt" becomes "/share/docs/a.txt", while "/share/docs/" is
                // used as is.
                string destPath = this.DestinationPath;
                if (destPath.EndsWith("/") == false)
                    destPath += "/";
                this._apiRequest = ZendafenAPI.smbUploadFile(info, destPath + FileName, null, SourcePath, progressCallbackHandler,
                    (jObj, fcheaders, wcheaders) =>
                    {
                        if (jObj != null)
                        {
                            uploadSuccess = ZendafenMisc.isUploadSuccess(jObj);
                            if (uploadSuccess && UploadManager.Instance.filesVM != null)
                            {
                                SyvoTra.Model.baseModel.FileItem newItem = createUploadedItem(info);
                                if (fileUploadedHandler != null) //windows will remove the fileUploadedHandler if that window is closed. plus lot of other task may need this too in future.
                                {
                                    fileUploadedHandler(newItem);
                                }
                            }
                            else if (uploadSuccess == false)
                            {
                                if (ZendafenMisc.isOverQuota(jObj))
                                {
                                    this.bOverQuota = true;
                                    NotificationMgr.NotificaitonMgr.instance.addTrayMessage(Properties.Resources.files_overquota);
                                    Status = UploadTaskStatus.FAILED;
                                    _owner.Status = UploaderGUIItem.UploadStatus.FAILED;
                                }
                                else if (ZendafenMisc.isNoPermission(jObj))
                                {
                                    this.bOverQuota = true;
                                    NotificationMgr.NotificaitonMgr.instance.addTrayMessage(Properties.Resources.errorcodemsg3004);
                                    Status = UploadTaskStatus.FAILED;
                                    _owner.Status = UploaderGUIItem.UploadStatus.FAILED;
                                }
                            }
                        }


                        Utilities.safeSetAutoEvent(ref _event);
                    }
                    );
            }

            // When no request object came back, no callback will signal the event, so the wait is
            // skipped and uploadSuccess is still false.
            if (this._apiRequest != null)
                _event.WaitOne();
            _event.Dispose();
            // Marks every failure the callback did not already classify; when _owner is null,
            // Status is left as it was.
            if(uploadSuccess == false && _owner != null)
            {
                Status = UploadTaskStatus.FAILED;
                _owner.Status = UploaderGUIItem.UploadStatus.FAILED;
            }

            //upload the thumbnail if it is defined
            if (this.bOverQuota == false && isImageType(this.FileName) == true)
            {
                // The thumbnail step checks only bOverQuota and the file extension, so it also
                // runs after a failed upload that was not over quota or denied. makeResizeImage
                // returns an empty string when it produces no thumbnail.
                string tmp = makeResizeImage(SourcePath);
                if(tmp != "")
                {
                    AutoResetEvent _event2 = new AutoResetEvent(false);
                    // Unlike the SMB branch, the thumbnail target is always DestinationPath + "/"
                    // + FileName, without checking for an existing trailing slash.
                    this._apiRequest = ZendafenAPI.uploadThumbnail(info, tmp, DestinationPath + "/" + this.FileName, 
                        (jObj, fcheaders, wcheaders) =>
                        {
                            ZendafenMisc.isUploadSuccess(jObj);
                            // The reply is not used. The event is set only while its handle is
                            // neither invalid nor closed, because the event is disposed as soon as
                            // the wait ends.
                            if(_event2 != null && _event2.SafeWaitHandle.IsInvalid == false && _event2.SafeWaitHandle.IsClosed == false)
                                _event2.Set(); //do not care about what happend
                        }
                        );
                    if (this._apiRequest != null)
                        _event2.WaitOne();
                    _event2.Dispose();

                    // The temporary JPEG is removed after the thumbnail call whatever its result,
                    // and a failed delete is ignored.
                    try
                    {
                        File.Delete(tmp);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Starts a server-side USB job and waits for the start reply. If the job started, it polls
        /// progress until a finish reply, repeated errors or a quit flag ends the loop. Like
        /// syncUploadItem, it returns silently when the server is unknown.
        /// </summary>
        private void syncUSBUploadItem()
        {
            bool isOK = false;
            
            if ((serverInfoManager.instance.serverDic == null) || !serverInfoManager.instance.serverDic.ContainsKey(ServerUID))
                return;
            
            CommonClass.FCInfo info = serverInfoManager.instance.serverDic[ServerUID].shallowCopy();
            AutoResetEvent _event = new AutoResetEvent(false);
            _apiRequest = ZendafenAPI.runUSBUpload(info, SourcePath, DestinationPath, 
                (jObj, fcheaders, wcheader) =>
            {
                    if (jObj != null)
                    {
                        // The job counts as started only when rtn is "0" and status contains "job
                        // start after"; a missing rtn defaults to "-1" and so counts as not
                        // started.
                        string rtn = jObj.GetValue<string>("rtn", "-1");
                        string status = jObj.GetValue<string>("status", "");
                        if(rtn == "0" && status.IndexOf("job start after") >= 0)
                        {
                            isOK = true;
                        }
                        // The duplicate-job notice is shown whatever rtn holds, and it does not
                        // set isOK by itself.
                        if (status.IndexOf("another usb") >= 0)
                        {
                            SyvoTra.Module.NotificationMgr.NotificaitonMgr.instance.addTrayMessage(SyvoTra.Properties.Resources.notify_backup_fail_dup);
                        }
                    }
                if (_event != null && !_event.SafeWaitHandle.IsInvalid && !_event.SafeWaitHandle.IsClosed)
                {
                    _event.Set();
                }
            }
            );
            _event.WaitOne();
            _event.Dispose();

            if(isOK == true)
            {
                int noprogresscount = 0; //poll the progress every 5 sec
                int error_count = 0;
                bool isFinish = false;

                Module.NotificationMgr.NotificaitonMgr.instance.addTrayMessage("USB " + Properties.Resources.home_fileuploading);

                //need check status
                string error_str = "";
                // Each pass sleeps 500 ms and only every tenth pass queries the server. Leaving
                // through ConnMgr.instance.force_quit or bUploadToUSBQuit reports no failure.
                while (true)
                {
                    Thread.Sleep(500);
                    if (Module.ConnectionMgr.ConnMgr.instance.force_quit || this.bUploadToUSBQuit)
                        break;

                    noprogresscount++;
                    if (noprogresscount >= 10)
                    {
                        _event = new AutoResetEvent(false);
                        _apiRequest = ZendafenAPI.getUSBProgress(info,
                            (jObj, fcheaders, wcheader) =>
                            {
                                if (jObj != null)
                                {
                                    string rtn = jObj.GetValue<string>("rtn", "-1");
                                    string result = jObj.GetValue<string>("result", "");
                                    string percent = jObj.GetValue<string>("progress", "");

                                    // A non-zero rtn sets isFinish and bumps error_count, but the
                                    // loop ends only once error_count passes 5, so the sixth such
                                    // reply ends it. That takes about 30 seconds when the errors
                                    // come back to back, and error_str " " selects the failure
                                    // branch.
                                    if (rtn != "0")
                                    {
                                        error_count++;
                                        isFinish = true;
                                        error_str = " ";
                                    }
                                    else if(result.IndexOf("finish, ok") == 0)
                                    {
                                        //finish
                                        error_count = 0;
                                        error_str = "";
                                        progressCallbackHandler(100);
                                        isFinish = true;
                                    }else if(result.IndexOf("finish, fail") == 0)
                                    {
                                        //fail
                                        error_count = 0;
                                        // The text after "finish, fail." becomes the suffix of the
                                        // failure message, so "finish, fail. disk full" yields "
                                        // disk full".
                                        error_str = result.Replace("finish, fail.", "");
                                        isFinish = true;
                                    }else
                                    {
                                        // Empty values and "999" are ignored; other values are
                                        // parsed as doubles and truncated, so "42.7" reports 42,
                                        // and text that cannot be parsed is dropped by the catch.
                                        if (percent != "" && rtn == "0" && percent != "999")
                                        {
                                            try
                                            {
                                                int pg = (int)Utilities.Convert2.ToDouble(percent);
                                                progressCallbackHandler(pg);
                                            }
                                            catch { }
                                        }
                                    }
                                }
                                if (_event != null && !_event.SafeWaitHandle.IsInvalid && !_event.SafeWaitHandle.IsClosed)
                                {
                                    _event.Set();
                                }
                            }
                            );
                        _event.WaitOne();
                        _event.Dispose();
                        noprogresscount = 0;
                        // isFinish with error_count 0 means a finish reply, and error_count above
                        // 5 means repeated server errors. With 1 to 5 errors, polling goes on, and
                        // a later finish reply resets the count to 0 and ends it.
                        if (isFinish == true && (error_count == 0 || error_count > 5))
                            break;
                    }
                }//while

                // error_str is still empty after a finish-ok reply and also after leaving through
                // a quit flag, so both take this completion branch.
                if(error_str == "")
                {
                    Thread.Sleep(5000);//for the fs event to propagate most cases 2s should be enough
                    if (UploadManager.Instance.filesVM != null)
                    {
                        // The refresh runs on the WPF dispatcher because it changes the files
                        // view, and it re-browses only when that view is showing the destination
                        // folder.
                        System.Windows.Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                        {
                            if (UploadManager.Instance.filesVM.CurrentPath == DestinationPath)
                            {
                                UploadManager.Instance.filesVM.browseFolderPath(DestinationPath);
                            }
                            else
                            {
                                //handle the shared folder exception
                                if (DestinationPath.StartsWith("/shared"))
                                {
                                    // A destination under "/shared" appears in the view prefixed
                                    // with SHARE_PATH, so the prefixed path is compared, and a
                                    // match refreshes the view at its current path.
                                    string npath = filesPageViewModel.SHARE_PATH + DestinationPath;
                                    if (npath == UploadManager.Instance.filesVM.CurrentPath)
                                        UploadManager.Instance.filesVM.browsePath(UploadManager.Instance.filesVM.CurrentPath, true, "");
                                }
                            }
                        }));
                    }

                    string tmp = String.Format(Properties.Resources.files_uploadcomplete, "USB");
                    Module.NotificationMgr.NotificaitonMgr.instance.addTrayMessage(tmp);
                }
                else
                {
                    Module.NotificationMgr.NotificaitonMgr.instance.addTrayMessage("USB " + Properties.Resources.files_uploadfail + error_str);
                    this.bUploadToUSBFail = true;
                }
            }
            else
            {
                // Progress is set to 100 even though the job never started, and bUploadToUSBFail
                // records the failure.
                progressCallbackHandler(100);
                this.bUploadToUSBFail = true;
                Module.NotificationMgr.NotificaitonMgr.instance.addTrayMessage("USB " + Properties.Resources.files_uploadfail);
            }
            
        }



        /// <summary>
        /// Matches the extension at the end of the name, ignoring case, and needs at least one
        /// character before the dot: "Photo.JPG" matches, while ".jpg" and "a.jpg.txt" do not.
        /// </summary>
        private bool isImageType(string filename)
        {
            if (filename == null || filename == "")
                return false;

            Regex regSingle = new Regex(@".+\.(jpg|jpeg|png|bmp|tif|tiff)$", RegexOptions.IgnoreCase);
            Match matchSingle = regSingle.Match(filename);
            if (matchSingle.Success == true)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Writes a 320x320 JPEG thumbnail to the temp folder and returns its path. It returns ""
        /// when the file is missing, when the shorter side is 320 or less, or when any step throws.
        /// The image is scaled so its shorter side is 320, turned by its EXIF rotation, and then
        /// cropped to the centre.
        /// </summary>
        private string makeResizeImage(string source)
        {
            if (File.Exists(source) == false)
                return "";

            try
            {
                Bitmap bitmap;
                string imageRotation = "0";

                //reading the exif info is slow, so only larger images are checked for rotation
                if (new ZlpFileInfo(source).Length > 50000) //may has exif info
                {
                    imageRotation = ExifMgr.ExifMgr.GetImageExifRotate(source);
                }



                using (FileStream fs = File.Open(source, FileMode.Open))
                {
                    System.Drawing.Image img = System.Drawing.Image.FromStream(fs, false, false);

                    System.Drawing.Size newSize = new System.Drawing.Size(0, 0);
                    // Integer scaling keeps the aspect ratio: 4000x3000 gives 4000*320/3000 = 426,
                    // so 426x320, and a 3000x4000 portrait gives 320x426.
                    if (img.Width >= img.Height)
                    {
                        if (img.Height <= 320)
                            return "";

                        int width = img.Width * 320 / img.Height;
                        newSize = new System.Drawing.Size(width, 320);
                    }
                    else
                    {
                        if (img.Width <= 320)
                            return "";

                        int height = img.Height * 320 / img.Width;
                        newSize = new System.Drawing.Size(320, height);
                    }
                    if (newSize.Width != 0)
                    {
                        // Draws the decoded image at the computed size into a new bitmap, which is
                        // then turned and cropped.
                        bitmap = new Bitmap(img, newSize);

                        // The EXIF value maps to the opposite turn: "90" uses Rotate270FlipNone,
                        // "270" uses Rotate90FlipNone and "180" uses Rotate180FlipNone. Any other
                        // value, including the default "0", leaves the bitmap unturned.
                        if (imageRotation == "90")
                        {
                            bitmap.RotateFlip(RotateFlipType.Rotate270FlipNone);
                        }
                        else if (imageRotation == "180")
                        {
                            bitmap.RotateFlip(RotateFlipType.Rotate180FlipNone);
                        }
                        else if (imageRotation == "270")
                        {
                            bitmap.RotateFlip(RotateFlipType.Rotate90FlipNone);
                        }

                        // The centre 320x320 square of the resized image is copied; for 426x320
                        // the source rectangle starts at x 53, y 0. A quarter turn swaps width and
                        // height, so the square is taken from the turned bitmap's own size.
                        Rectangle srcRect = new Rectangle(0, 0, 320, 320);
                        // DrawImage takes the destination rectangle first, so srcRect is where
                        // pixels land in newBitmap and disRect is the region read from bitmap.
                        Rectangle disRect = new Rectangle((bitmap.Width - 320) / 2, (bitmap.Height - 320) / 2, 320, 320);
                        Bitmap newBitmap = new Bitmap(320, 320);
                        using (Graphics graph = Graphics.FromImage(newBitmap))
                        {
                            graph.DrawImage(bitmap, srcRect, disRect, GraphicsUnit.Pixel);
                        }

                        Random rnd = new Random(Guid.NewGuid().GetHashCode());
                        // The file name is a random number below 2000000 plus ".jpg" in the system
                        // temp folder; the generator is seeded from a new Guid's hash code.
                        string tmp = Path.GetTempPath() + rnd.Next(2000000).ToString() + ".jpg";
                        //save as quality 65% (80% also data miss)
                        System.Drawing.Imaging.Encoder myEncoder = System.Drawing.Imaging.Encoder.Quality;
                        using (System.Drawing.Imaging.EncoderParameters myEncoderParameters = new System.Drawing.Imaging.EncoderParameters(1))
                        {
                            using (System.Drawing.Imaging.EncoderParameter myEncoderParameter = new System.Drawing.Imaging.EncoderParameter(myEncoder, 65L))
                            {
                                myEncoderParameters.Param[0] = myEncoderParameter;
                                System.Drawing.Imaging.ImageCodecInfo jpegCodecInfo = GetEncoder(System.Drawing.Imaging.ImageFormat.Jpeg);
                                newBitmap.Save(tmp, jpegCodecInfo, myEncoderParameters);
                            }
                        }
                        bitmap.Dispose();
                        newBitmap.Dispose();
                        img.Dispose();
                        return tmp;
                    }
                }
            }
            catch
            {
            }
            return "";
        }

        /// <summary>
        /// Returns the first entry from ImageCodecInfo.GetImageDecoders whose FormatID equals the
        /// format's Guid, or null when none matches.
        /// </summary>
        private System.Drawing.Imaging.ImageCodecInfo GetEncoder(System.Drawing.Imaging.ImageFormat format)
        {
            var codecs = System.Drawing.Imaging.ImageCodecInfo.GetImageDecoders();
            foreach (System.Drawing.Imaging.ImageCodecInfo codec in codecs)
            {
                if (codec.FormatID == format.Guid)
                {
                    return codec;
                }
            }
            return null;
        }



        /// <summary>
        /// Cancels the request in flight, if any, and then records CANCEL through setStatus, which
        /// also queues a database update.
        /// </summary>
        public void cancelItem()
        {
            if (_apiRequest != null)
                _apiRequest.cancel();

            setStatus(UploadTaskStatus.CANCEL);
        }

        /// <summary>
        /// UPLOADING adds this task to the owner's UploadingTaskList. FINISHED removes it and adds
        /// FileSize to the owner's uploaded total, so UploadedSize 1000 and FileSize 250 give 1250.
        /// FAILED and CANCEL only store the value. Changes to the list and the size happen under a
        /// lock on that list, so the size is read and written back without other code that locks
        /// the same list running in between.
        /// </summary>
        public void setStatus(UploadTaskStatus st, bool updateDB = true)
        {
            _status = st;
            if (st == UploadTaskStatus.WAIT_TO_START)
                Progress = 0;
            else if (st == UploadTaskStatus.UPLOADING)
            {
                if (_owner != null)
                {
                    lock (_owner.UploadingTaskList)
                    {
                        _owner.UploadingTaskList.Add(this);
                    }
                }
            }
            else if (st == UploadTaskStatus.FINISHED)
            {
                if (_owner != null)
                {
                    lock (_owner.UploadingTaskList)
                    {
                        _owner.UploadingTaskList.Remove(this);

                        long sz = _owner.UploadedSize + this.FileSize;
                        _owner.setUploadedSize(sz);
                    }
                }
            }
            
            // The database write runs on the thread pool and is not awaited, so setStatus returns
            // before it completes.
            if (updateDB == true)
                updateToDB();
        }

        /// <summary>
        /// Describes the new remote file from the local source. FullPath is FolderPath + "/" +
        /// Name, so "/docs" and "a.txt" give "/docs/a.txt". If reading the last-write time or the
        /// length throws, that field is set to 0.
        /// </summary>
        private SyvoTra.Model.baseModel.FileItem createUploadedItem(CommonClass.FCInfo info)
        {
            SyvoTra.Model.baseModel.FileItem newItem = new SyvoTra.Model.baseModel.FileItem();
            newItem.ServerUid = info.uuid;
            newItem.OwnerStr = info.ownerId;
            newItem.Name = FileName;
            newItem.FolderPath = DestinationPath;
            newItem.FullPath = string.Format("{0}/{1}", newItem.FolderPath, newItem.Name);
            try
            {
                newItem.ModifiedTime = Utilities.Convert2.ToInt64(TimeStamp.DateTime_UnixTimeStampUTCMS(ZlpIOHelper.GetFileLastWriteTime(SourcePath)));
            }
            catch { newItem.ModifiedTime = 0; }

            try
            {
                newItem.FileSize = ZlpIOHelper.GetFileLength(SourcePath);
            }
            catch { newItem.FileSize = 0; }

            return newItem;
        }

        #region db
        /// <summary>
        /// Hands a batch of items to UploadManager.addUpdateTaskItemList; updateToDB uses it with a
        /// batch of one.
        /// </summary>
        public static void updateUploadTaskItemDB(List<UploaderTaskItem> items)
        {
            UploadManager.addUpdateTaskItemList(items);
        }
        /// <summary>
        /// Starts the single-item update on the thread pool and keeps no handle to the task, so
        /// callers never wait for it, and any exception it throws stays on that task.
        /// </summary>
        private void updateToDB()
        {
            var t = System.Threading.Tasks.Task.Run(new Action(() =>
            {
                updateUploadTaskItemDB(new List<UploaderTaskItem>() { this });
            }));
        }
        #endregion

    }
}
