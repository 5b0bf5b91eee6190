/*
 * Creates a public share link for a file or folder path, an album, or a set of camera items on a
 * chosen server, then copies the returned link to the clipboard. The window is its own
 * DataContext, so these properties feed the XAML and raise change notices. The caller sets type,
 * serverUid and the matching target (objectPath, albumId, or ipcamUID with ipcamItems) before
 * showing it. publicShareOperation turns ShareDays into an expiry, sends one request and closes
 * the dialog at once. Its callback later copies the link, reports errors and refreshes the
 * shared-data list.
 */
using SyvoTra.Helpers;
using SyvoTra.Model;
using SyvoTra.Module.Dialog;
using SyvoTra.Module.httpAPI;
using SyvoTra.Module.NotificationMgr;
using SyvoTra.Properties;
using CommonClass;
using Microsoft.WindowsAPICodePack.Dialogs;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net.Http.Headers;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SyvoTra.View.dialog
{
    /// <summary>
    /// publicShareSettingDialog.xaml에 대한 상호 작용 논리입니다.
    /// </summary>
    public partial class publicShareSettingDialog : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Message dialog used by the share callbacks to report failures, which can arrive after
        /// this window has closed.
        /// </summary>
        private Module.Dialog.Dialog dialog;
        private String _folderName = "";
        /// <summary>
        /// Chosen day count: 1 to 30 are real days and 31 means no expiry, both in ShareDaysStr and
        /// in publicShareOperation.
        /// </summary>
        private int _shareDays = 1;
        private bool _publicShareWithLink = true;
        private bool _publicShareWithPassword = false;
        private String _publicPassword = "";
        private string _shareLinkUrl;
        /// <summary>
        /// Upper bound for ShareDays exposed to the view; 31 lets the no-expiry value be chosen, 30
        /// keeps it out of reach.
        /// </summary>
        private double _shareDayMaximum = 30;

        public event PropertyChangedEventHandler PropertyChanged;

        private void RaisePropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public enum ItemType
        {
            Folder, Album, IPCamItem
        }

        public publicShareSettingDialog()
        {
            this.InitializeComponent();

            // The command and the OK button both end in publicShareOperation; DataContext = this
            // lets the XAML bindings resolve on the properties below.
            this.cmdPublicShare = new RelayCommand(publicShareOperation);
            // An empty server id makes publicShareOperation return without sending anything, so
            // the caller must set a real one.
            this.serverUid = "";
            this.DataContext = this;
            this.type = ItemType.Folder;

            this.dialog = new Module.Dialog.Dialog();
        }

        public ItemType type { get; set; }

        public string FolderName
        {
            get { return _folderName; }
            set { _folderName = value; RaisePropertyChanged("FolderName"); }
        }

        public int ShareDays
        {
            get { return _shareDays; }
            // ShareDaysStr is derived from this value, so both notifications are raised together.
            set { _shareDays = value; RaisePropertyChanged("ShareDays"); RaisePropertyChanged("ShareDaysStr"); }
        }

        public bool PublicShareWithLink
        {
            set { _publicShareWithLink = value; RaisePropertyChanged("PublicShareWithLink"); }
            get { return _publicShareWithLink; }
        }

        public bool PublicShareWithPassword
        {
            set { _publicShareWithPassword = value; RaisePropertyChanged("PublicShareWithPassword"); }
            get { return _publicShareWithPassword; }
        }

        public String PublicPassword
        {
            set { _publicPassword = value; RaisePropertyChanged("PublicPassword"); }
            get { return _publicPassword; }
        }

        public string ShareLinkUrl
        {
            get { return _shareLinkUrl; }
            set { _shareLinkUrl = value; RaisePropertyChanged("ShareLinkUrl"); }
        }

        /// <summary>
        /// Command exposed to the XAML; executing it calls publicShareOperation.
        /// </summary>
        public RelayCommand cmdPublicShare { get; set; }

        public String serverUid { get; set; }
        public String objectPath { get; set; }
        public String albumId { get; set; }
        public String ipcamUID { get; set; }

        /// <summary>
        /// Item identifiers sent with a camera share; null or empty stops the share before any
        /// request.
        /// </summary>
        public List<String> ipcamItems { get; set; }

        /// <summary>
        /// Size-limit text: the 2 GB text for model 2, the 1 GB text for any other model and when
        /// no server is active.
        /// </summary>
        public String publicShareSizeLimitaion
        {
            get
            {
                if (serverInfoManager.instance.ActiveServer == null)
                    return SyvoTra.Properties.Resources.share_linksharing_1gb;

                if (serverInfoManager.instance.ActiveServer.modelID == 2) //P
                    return SyvoTra.Properties.Resources.share_linksharing_2gb;

                return SyvoTra.Properties.Resources.share_linksharing_1gb;

            }
        }


        public string ShareDaysStr
        {
            get
            {
                // Example: 7 gives the expiry text formatted with "7"; 31 gives the unlimited
                // text.
                if (_shareDays <= 30)
                {
                    return String.Format(SyvoTra.Properties.Resources.share_linkexpirein, _shareDays.ToString());
                }
                else if (_shareDays > 30)
                {
                    return SyvoTra.Properties.Resources.home_unlimited;
                }
                return "";
            }
        }

        public double ShareDaysMaximum
        {
            get { return _shareDayMaximum; }
            // The assigned value is kept only when it is exactly 31; any other value is replaced
            // by a cap from the shared-data counts: 30 once five or more unlimited shares of this
            // kind exist, else 31. Example: assigning 20 for a folder while unlimitedFolderCount
            // is 5 stores 30, so step 31 can't be reached. type must be set first, because it
            // picks the album or folder count.
            set
            {
                if (31 == value)
                {
                    _shareDayMaximum = 31;
                }
                else if (this.type == SyvoTra.View.dialog.publicShareSettingDialog.ItemType.Album)
                {
                    _shareDayMaximum = (publicSharedDataManager.Instance.unlimitedAlbumCount >= 5 ? 30 : 31);
                }
                else
                {
                    _shareDayMaximum = (publicSharedDataManager.Instance.unlimitedFolderCount >= 5 ? 30 : 31);
                }
                RaisePropertyChanged("ShareDaysMaximum");
            }
        }

        /// <summary>
        /// When true, the folder icon is used without looking at the extension of objectPath.
        /// </summary>
        public bool isDir { get; set; }

        public string ImagePath
        {
            get
            {
                // Camera items always show the fixed camera icon; the other types are resolved
                // from isDir or the extension of objectPath.
                if (this.type == ItemType.IPCamItem)
                {
                    return getIconPath(true);
                }
                return getIconPath();
            }
        }

        public void publicShareOperation(Object obj)
        {
            // Without a server id nothing is sent and DialogResult stays unset, so the window
            // stays open.
            if (this.serverUid == "" || this.serverUid == null)
            {
                return;
            }

            if (this.type == ItemType.Folder)
            {
                // The server record is looked up by serverUid, so the request goes to that server
                // even when a different one is active.
                FCInfo myInfo = serverInfoManager.instance.serverDic[this.serverUid];

                // Expiry as Unix seconds: now in UTC plus ShareDays, minus the epoch. Example:
                // ShareDays 7 gives the current epoch seconds plus 604,800. ShareDays 31 sends 0
                // instead.
                DateTime expireDate = (DateTime.UtcNow.AddDays(ShareDays));
                int nExpireDate = -1;

                if (31 == ShareDays)    //제한없이
                {
                    nExpireDate = 0;
                }
                else
                {
                    nExpireDate = (int)(expireDate.Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc))).TotalSeconds;
                }

                // A password is sent only when PublicShareWithLink is false;
                // PublicShareWithPassword isn't read here, and an empty string means link-only
                // access.
                string password = PublicShareWithLink == true ? "" : this._publicPassword;

                // The call returns before the reply arrives; the lambda runs later with the parsed
                // JSON body and the response headers.
                ZendafenAPI.getAnonymousSharedLink(myInfo, objectPath, password, nExpireDate.ToString()
                    , (JObject jObj, HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders) =>
                    {
                        Console.WriteLine("" + jObj);

                        // Missing fields fall back to -1 and "", so a reply without them fails the
                        // ok test and goes on to the refresh below.
                        int rtn = jObj.GetValue<int>("rtn", -1);
                        string status = jObj.GetValue<string>("status", "");

                        if (rtn == 0 && status == "ok")
                        {
                            ShareLinkUrl = jObj.GetValue<string>("url", "");
                            // The WPF clipboard needs the STA UI thread, so the copy and the tray
                            // notice are queued to the application dispatcher; ShareLinkUrl is set
                            // first, so the queued action reads the new link.
                            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                            {
                                Clipboard.SetText(ShareLinkUrl);

                                NotificaitonMgr.instance.addTrayMessage(SyvoTra.Properties.Resources.share_copytoclipboard);
                            }));
                        }
                        else if (rtn == 1 && "selected object is too big" == status)
                        {
                            // Model 1 gets the 1 GB message; any other model gets the 2 GB one.
                            String msg = myInfo.modelID == 1 ? SyvoTra.Properties.Resources.share_linksharing_over1gb : SyvoTra.Properties.Resources.share_linksharing_over2gb;
                            this.dialog.Msg(SyvoTra.Properties.Resources.share_sharingfail, msg);
                            // The error branches return before the refresh, so the list is
                            // reloaded only after success or an unmatched reply.
                            return;
                        }
                        else if (rtn == 1 && "The Resource item doesn't belong to this user." == status)
                        {
                            String msg = SyvoTra.Properties.Resources.share_linksharing + " " + SyvoTra.Properties.Resources.com_error;
                            this.dialog.Msg(SyvoTra.Properties.Resources.share_sharingfail, msg);
                            return;
                        }
                        // updateList is keyed by the server uuid and is called only when the
                        // share's server is the active one.
                        if (serverInfoManager.instance.ActiveServer == null) return;
                        if (myInfo.uuid == serverInfoManager.instance.ActiveServer.uuid)
                        {
                            publicSharedDataManager.Instance.updateList(myInfo.uuid);
                        }
                    });

            }
            else if (ItemType.Album == this.type)
            {
                FCInfo myInfo = serverInfoManager.instance.serverDic[this.serverUid];

                // An empty album id stops before any request and leaves the dialog open.
                if (albumId == null || "" == albumId)
                    return;

                DateTime expireDate = (DateTime.UtcNow.AddDays(ShareDays));
                int nExpireDate = -1;

                if (31 == ShareDays)    //제한없이
                {
                    nExpireDate = 0;
                }
                else
                {
                    // Same expiry rule as the folder branch: Unix seconds of now plus ShareDays,
                    // or 0 for 31.
                    nExpireDate = (int)(expireDate.Subtract(new DateTime(1970, 1, 1))).TotalSeconds;
                }

                string password = PublicShareWithLink == true ? "" : this._publicPassword;


                // Album replies have no specific error branches; anything other than rtn 0 with
                // "ok" falls through to the list refresh.
                ZendafenAPI.getAlbumAnonymousSharedLink(myInfo, albumId, password, nExpireDate.ToString()
                    , (JObject jObj, HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders) =>
                    {
                        Console.WriteLine("" + jObj);

                        int rtn = jObj.GetValue<int>("rtn", -1);
                        string status = jObj.GetValue<string>("status", "");

                        if (rtn == 0 && status == "ok")
                        {
                            ShareLinkUrl = jObj.GetValue<string>("url", "");
                            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                            {
                                Clipboard.SetText(ShareLinkUrl);
                                NotificaitonMgr.instance.addTrayMessage(SyvoTra.Properties.Resources.share_copytoclipboard);
                            }));
                        }
                        if (serverInfoManager.instance.ActiveServer == null) return;
                        if (myInfo.uuid == serverInfoManager.instance.ActiveServer.uuid)
                        {
                            publicSharedDataManager.Instance.updateList(myInfo.uuid);
                        }
                    });

            }
            else if (ItemType.IPCamItem == this.type)
            {
                FCInfo myInfo = serverInfoManager.instance.serverDic[this.serverUid];

                // With no selected camera items there is nothing to share, so it returns and the
                // dialog stays open.
                if (ipcamItems == null || ipcamItems.Count == 0)
                {
                    return;
                }

                DateTime expireDate = (DateTime.UtcNow.AddDays(ShareDays));
                int nExpireDate = -1;

                if (31 == ShareDays)    //제한없이
                {
                    nExpireDate = 0;
                }
                else
                {
                    nExpireDate = (int)(expireDate.Subtract(new DateTime(1970, 1, 1))).TotalSeconds;
                }


                string password = PublicShareWithLink == true ? "" : this._publicPassword;

                // Camera shares also pass the camera uid, the server account's username and the
                // item list.
                ZendafenAPI.shareCamItems(myInfo, ipcamUID, myInfo.username, password, nExpireDate.ToString(), ipcamItems
                    , (JObject jObj, HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders) =>
                    {
                        Console.WriteLine("" + jObj);

                        int rtn = jObj.GetValue<int>("rtn", -1);
                        string status = jObj.GetValue<string>("status", "");

                        if (rtn == 0 && status == "ok")
                        {
                            // Camera replies carry the link under "share_link" rather than "url".
                            ShareLinkUrl = jObj.GetValue<string>("share_link", "");
                            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                            {
                                Clipboard.SetText(ShareLinkUrl);
                                NotificaitonMgr.instance.addTrayMessage(SyvoTra.Properties.Resources.share_copytoclipboard);
                            }));
                        }
                        if (serverInfoManager.instance.ActiveServer == null) return;
                        if (myInfo.uuid == serverInfoManager.instance.ActiveServer.uuid)
                        {
                            publicSharedDataManager.Instance.updateList(myInfo.uuid);
                        }
                    });
            }

            // This is set right after the request starts, not in the callback, so the dialog
            // closes before the result is known. Success and failure are reported afterwards by
            // the tray message or this.dialog.
            base.DialogResult = true;
        }

        public String getIconPath(Boolean isIPcam = false)
        {

            String path = "";

            Helpers.Utilities.FileType fileType = Helpers.Utilities.FileType.NONE;

            System.Reflection.Assembly assembly = Assembly.GetExecutingAssembly();
            if (null == assembly)
            {
                assembly = Assembly.GetCallingAssembly();
            }

            path = "pack://application:,,,/" + assembly.GetName().Name + ";component/" + "resource/image/fileTypes/16/";

            if (isIPcam == true)
            {
                return String.Format("{0}" + "ico-preference-ipcam.png", path);
            }

            if (isDir == true)
            {
                fileType = Helpers.Utilities.FileType.FOLDER;
            }
            else
            {
                // GetExtension returns null only for a null objectPath, which yields an empty
                // path; a name without an extension gives "" and is classified by the helper.
                String ext = System.IO.Path.GetExtension(objectPath);
                if (ext == null) return "";
                fileType = Helpers.Utilities.getFileTypeByExtension(ext);
            }


            switch (fileType)
            {
                case Helpers.Utilities.FileType.FOLDER:
                    return String.Format("{0}" + "ico-path-folder.png", path); ;
                case Helpers.Utilities.FileType.MUSIC:
                    if (serverInfoManager.instance.ActiveServer == null)
                        return "";
                    // Cache location for this file's thumbnail on the active server; the file may
                    // not exist yet.
                    String thumbnailPath = Helpers.imageCacheHelper.instance.getImageCachePath2(serverInfoManager.instance.ActiveServer.uuid, objectPath, "", Helpers.imageCacheHelper.ThumbnailType.Normal);
                    // A cached file is used only if it exists and is larger than 1024 bytes;
                    // anything smaller is downloaded again.
                    if (System.IO.File.Exists(thumbnailPath) == true && (new ZetaLongPaths.ZlpFileInfo(thumbnailPath)).Length > 1024)
                    {
                        return thumbnailPath;
                    }
                    else
                    {
                        FCInfo myInfo = serverInfoManager.instance.ActiveServer;
                        if (myInfo != null)
                        {
                            // The download starts and the generic music icon is returned now. When
                            // the reply's X-Status-Code header is "OK", ImagePath is raised, so
                            // the binding calls this method again and finds the cached file.
                            Helpers.imageCacheHelper.instance.downloadImageThumbnail(myInfo, objectPath, thumbnailPath, Helpers.imageCacheHelper.ThumbnailType.Normal,
                                (jObj, headers, wcHeaders) =>
                                {
                                    if (headers == null)
                                        return;

                                    // GetValues returns every value of the header; joining them
                                    // means a single "OK" matches and repeated values don't.
                                    string strStatusCode = String.Concat(headers.GetValues("X-Status-Code"));
                                    if (strStatusCode != null && "OK" == strStatusCode)
                                    {
                                        RaisePropertyChanged("ImagePath");
                                    }
                                });
                        }
                    }
                    return String.Format("{0}" + "ico-filetype-music.png", path);


                case Helpers.Utilities.FileType.VIDEO:
                    if (serverInfoManager.instance.ActiveServer == null)
                        return "";
                    // Same cached-thumbnail rule as for music: a file over 1024 bytes is returned,
                    // otherwise a download starts and the video icon is shown meanwhile.
                    String thumbnailPath2 = Helpers.imageCacheHelper.instance.getImageCachePath2(serverInfoManager.instance.ActiveServer.uuid, objectPath, "", Helpers.imageCacheHelper.ThumbnailType.Normal);
                    if (System.IO.File.Exists(thumbnailPath2) == true && (new ZetaLongPaths.ZlpFileInfo(thumbnailPath2)).Length > 1024)
                    {
                        return thumbnailPath2;
                    }
                    else
                    {
                        FCInfo myInfo = serverInfoManager.instance.ActiveServer;
                        if (myInfo != null)
                        {
                            Helpers.imageCacheHelper.instance.downloadImageThumbnail(myInfo, objectPath, thumbnailPath2, Helpers.imageCacheHelper.ThumbnailType.Normal,
                                (jObj, headers, wcHeaders) =>
                                {
                                    if (headers == null)
                                        return;

                                    string strStatusCode = String.Concat(headers.GetValues("X-Status-Code"));
                                    if (strStatusCode != null && "OK" == strStatusCode)
                                    {
                                        RaisePropertyChanged("ImagePath");
                                    }
                                });
                        }
                    }
                    return String.Format("{0}" + "ico-filetype-video.png", path);

                case Helpers.Utilities.FileType.TXT:
                    return String.Format("{0}" + "ico-filetype-txt.png", path);

                case Helpers.Utilities.FileType.ZIP:
                    return String.Format("{0}" + "ico-filetype-zip.png", path);

                case Helpers.Utilities.FileType.PDF:
                    return String.Format("{0}" + "ico-filetype-pdf.png", path);

                case Helpers.Utilities.FileType.IMAGE:
                    if (serverInfoManager.instance.ActiveServer == null)
                        return "";
                    // Same cached-thumbnail rule as for music, with the image icon as the
                    // placeholder.
                    String thumbnailPath3 = Helpers.imageCacheHelper.instance.getImageCachePath2(serverInfoManager.instance.ActiveServer.uuid, objectPath, "", Helpers.imageCacheHelper.ThumbnailType.Normal);
                    if (System.IO.File.Exists(thumbnailPath3) == true && (new ZetaLongPaths.ZlpFileInfo(thumbnailPath3)).Length > 1024)
                    {
                        return thumbnailPath3;
                    }
                    else
                    {
                        FCInfo myInfo = serverInfoManager.instance.ActiveServer;
                        if (myInfo != null)
                        {
                            Helpers.imageCacheHelper.instance.downloadImageThumbnail(myInfo, objectPath, thumbnailPath3, Helpers.imageCacheHelper.ThumbnailType.Normal,
                                (jObj, headers, wcHeaders) =>
                                {
                                    if (headers == null)
                                        return;

                                    string strStatusCode = String.Concat(headers.GetValues("X-Status-Code"));
                                    if (strStatusCode != null && "OK" == strStatusCode)
                                    {
                                        RaisePropertyChanged("ImagePath");
                                    }
                                });
                        }
                    }
                    return String.Format("{0}" + "ico-filetype-image.png", path);

                case Helpers.Utilities.FileType.BINARY:
                    return String.Format("{0}" + "ico-filetype-bin.png", path);

                case Helpers.Utilities.FileType.DOC:
                    return String.Format("{0}" + "ico-filetype-doc.png", path);
                case Helpers.Utilities.FileType.PPT:
                    return String.Format("{0}" + "ico-filetype-ppt.png", path);
                case Helpers.Utilities.FileType.XLS:
                    return String.Format("{0}" + "ico-filetype-xls.png", path);
                case Helpers.Utilities.FileType.KEYNOTE:
                    return String.Format("{0}" + "ico-filetype-ketnote.png", path);
                case Helpers.Utilities.FileType.PAGES:
                    return String.Format("{0}" + "ico-filetype-pages.png", path);
                case Helpers.Utilities.FileType.NUMBERS:
                    return String.Format("{0}" + "ico-filetype-numbers.png", path);
                // Unknown and unlisted types share the binary icon.
                case Helpers.Utilities.FileType.UNKNOWN:
                default:
                    return String.Format("{0}" + "ico-filetype-bin.png", path);
            }
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // Runs the same path as cmdPublicShare; publicShareOperation doesn't use its argument.
            publicShareOperation(null);
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Closes with a false result without sending anything.
            base.DialogResult = false;
        }

        private void pwdTxt_KeyUp(object sender, KeyEventArgs e)
        {
        }

        private void viewWithLinkRadioBtn_Checked(object sender, RoutedEventArgs e)
        {
            // Link-only mode needs no password, so both buttons are enabled.
            saveBtn.IsEnabled = true;
            copyButton.IsEnabled = true;
        }

        private void viewWithPasswordRadioBtn_Checked(object sender, RoutedEventArgs e)
        {
            // Password mode keeps save and copy disabled until the box holds non-blank text.
            if (pwdTxt.Text.Trim() == "")
            {
                saveBtn.IsEnabled = false;
                copyButton.IsEnabled = false;
                return;
            }
            saveBtn.IsEnabled = true;
            copyButton.IsEnabled = true;
        }

        private void pwdTxt_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Any non-blank text turns PublicShareWithPassword on; clearing the box disables the
            // buttons but leaves that flag as it was.
            if (pwdTxt.Text != null && pwdTxt.Text.Trim().Length > 0)
            {
                this.PublicShareWithPassword = true;
                saveBtn.IsEnabled = true;
                copyButton.IsEnabled = true;
            }
            else
            {
                saveBtn.IsEnabled = false;
                copyButton.IsEnabled = false;
            }
        }
    }
}
