/*
 * Runs the main window of a desktop sync client. On load it restores the saved window geometry,
 * stops the program if an earlier install is still present or a required native library is
 * missing, hooks the window procedure, carries older login data over once, starts the sync agent
 * and picks the first page. A device link, taken from the command line or from another process
 * through WM_COPYDATA, runs through CBezlink, then CBmap, then CBvalid, and then connectionChecker
 * polls every 3 seconds for up to 30 seconds. Separate one-shot timers refresh the device table,
 * enable WebDAV access and time out the WebClient reply, and they share state through
 * webclient_rtn and the login flags. The tray icon, its menu and balloon messages follow sync
 * status and are always updated on the dispatcher thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.ServiceModel;
using System.Net.Http.Headers;
using System.Net;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.IO;
using System.Drawing;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using CommonClass;
using ZetaLongPaths;
using Vlc.DotNet.Wpf;

using SyvoTra.Module.ConnectionMgr;
using SyvoTra.Module.SyncAgent;
using SyvoTra.Module.EZLink;
using SyvoTra.Module.httpAPI;
using SyvoTra.Module.NotificationMgr;
using SyvoTra.ViewModel;
using SyvoTra.Module.Dialog;
using SyvoTra.View;
using SyvoTra.View.dialog;
using SyvoTra.Module.LoginDevice;
using SyvoTra.Module.ClaimDevice;
using SyvoTra.Module.DllMgr;
using SyvoTra.Module.Webdav;
using SyvoTra.Helpers;
using SyvoTra.Model;


namespace SyvoTra
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Window handle, set in Window_Loaded once the native window exists and used there to
        /// attach WndProc.
        /// </summary>
        private IntPtr myHandle;
        /// <summary>
        /// Wraps DataContext; the getter yields null if the DataContext is not a
        /// MainWindowViewModel.
        /// </summary>
        private MainWindowViewModel ViewModel
        {
            get { return this.DataContext as MainWindowViewModel; }
            set { this.DataContext = value; }
        }

        /// <summary>
        /// Window messages WndProc reacts to: WM_COPYDATA carries text commands from other
        /// processes, and each of the other five triggers a popup realignment.
        /// </summary>
        private const int WM_COPYDATA = 0x004A;
        private const int WM_WININICHANGE = 0x001A;
        private const int WM_DEVICECHANGE = 0x0219;
        private const int WM_DISPLAYCHANGE = 0x007E;
        private const int WM_THEMECHANGED = 0x031A;
        private const int WM_SYSCOLORCHANGE = 21;

        /// <summary>
        /// Stored credentials read in Window_Loaded; they may be replaced by older-generation
        /// values, and together they decide whether the landing page starts a relogin.
        /// </summary>
        String strEmail;
        String strPassword;
        /// <summary>
        /// Stamped in CBvalid; connectionChecker gives up once 30 seconds have passed since this
        /// time.
        /// </summary>
        DateTime connectStartTime;
        /// <summary>
        /// One-shot timer that runs CBezlink 1 second after a link arrives; CBezlink stops it first
        /// thing.
        /// </summary>
        System.Threading.Timer _ezlinkTimer;
        System.Threading.Timer _webdavTimer;
        Dialog dialog;
        /// <summary>
        /// One-shot 60-second timer created by timerCheck; updateCheck re-arms it through
        /// timerCheck while someone is logged in.
        /// </summary>
        System.Threading.Timer _updateTimer;
        System.Threading.Timer _connectionTimer;
        /// <summary>
        /// While false, a close request only hides the window to the tray; it is set to true before
        /// Close so that Window_Closing ends the process instead.
        /// </summary>
        public bool is_exit_confirm;
        /// <summary>
        /// Makes the "running in background" balloon appear at most once per run.
        /// </summary>
        bool is_show_trayicon_tip;

        /// <summary>
        /// Last link text received through WM_COPYDATA.
        /// </summary>
        string _ezlinkArg = "";

        /// <summary>
        /// Ten-second wait for the WebClient reply; WndProc stops it when the reply comes in first.
        /// </summary>
        System.Threading.Timer _webclientTimer;
        bool is_show_mount_dialog;
        /// <summary>
        /// "wait" while a WebClient reply is pending, "ok" or "fail" once WndProc has the reply,
        /// and "" after CBwebclient times out.
        /// </summary>
        string webclient_rtn = "";

        KeyboardHookHelper kh = KeyboardHookHelper.Instance;
        FileMoniterHelper fmh = FileMoniterHelper.Instance;
        MainWindowViewModel vm;

        /// <summary>
        /// Copied from relogin at the end of Window_Loaded; timerCheck and updateCheck stop the
        /// update timer only when both this and serverInfoManager report no login.
        /// </summary>
        bool logined = false;

        /// <summary>
        /// Tray icons shared by change_trayicon and loaded once in the constructor; each is null if
        /// its resource failed to load.
        /// </summary>
        public static System.Drawing.Icon icon_synced;
        public static System.Drawing.Icon icon_syncing;
        public static System.Drawing.Icon icon_pause;

        /// <summary>
        /// Reflection handle to the private static field behind SystemParameters.MenuDropAlignment;
        /// it is null if the field does not exist, and then the alignment is left alone.
        /// </summary>
        private readonly System.Reflection.FieldInfo _menuDropAlignmentField;

        /// <summary>
        /// Sets the view model before InitializeComponent, so the bindings it creates find the
        /// DataContext at once, and loads the three tray icons before any handler can need them.
        /// </summary>
        public MainWindow()
        {
            Utilities.SysLogUtil.instance.initSysLog();
            Utilities.SysDebugUtil.NoUuidAuthorize();

            ViewModel = new MainWindowViewModel();
            InitializeComponent();

            // vm caches the same object the ViewModel property returns, typed once.
            vm = (MainWindowViewModel)this.DataContext;
            this.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
            this.Title = "Apollo Cloud";
            this.dialog = new Dialog();

            icon_synced = loadIcon(SyncAgent.SyncStatus.synced);
            icon_syncing = loadIcon(SyncAgent.SyncStatus.syncing);
            icon_pause = loadIcon(SyncAgent.SyncStatus.syncpause);

            serverUpdater.instance.startUpdate();

            // Looked up once and reused by every later EnsureStandardPopupAlignment call.
            _menuDropAlignmentField = typeof(SystemParameters).GetField("_menuDropAlignment", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            EnsureStandardPopupAlignment();
            // Any change to a SystemParameters static property can bring the system menu alignment
            // back, so the override is reapplied on each change.
            SystemParameters.StaticPropertyChanged += SystemParameters_StaticPropertyChanged;
        }

        private void SystemParameters_StaticPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            EnsureStandardPopupAlignment();
        }

        /// <summary>
        /// When the system reports right-aligned menu drops, the cached private value is
        /// overwritten with false, so WPF menus and popups drop with standard alignment; later
        /// reads of MenuDropAlignment then return false and skip the write.
        /// </summary>
        private void EnsureStandardPopupAlignment()
        {
            if (SystemParameters.MenuDropAlignment && _menuDropAlignmentField != null)
            {
                _menuDropAlignmentField.SetValue(null, false);
            }
        }
        
        /// <summary>
        /// Startup runs in a fixed order. Every check that fails shows a dialog, asks the window to
        /// exit and returns false, and the return here skips the remaining setup. A link argument
        /// ends the method before login handling, the sync agent and the update timer are set up.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.loadWindowState();

            Win32Tray.RefreshTrayArea(); //mitigate ghost tray icon

            if (!check_Gen1Alive())
            {
                return;
            }

            if (!check_vlc())
            {
                return;
            }

            if (!check_cef())
            {
                return;
            }

            if (!check_p2p())
            {
                return;
            }

            if (!check_vs2012())
            {
                return;
            }

            // Reached only after every install and library check has passed.
            WebdavMgr.instance.init();

            // Tray messages come from any thread; the balloon is shown on the window's thread.
            NotificaitonMgr.instance.trayMessageEventHandler += new NotificaitonMgr.trayMessageEvent(msg => Application.Current.Dispatcher.BeginInvoke(new Action(() => display_trayicon_message(msg))));

            // The handle is valid only after the window is loaded, which is why the hook is
            // attached here and not in the constructor.
            myHandle = new WindowInteropHelper(this).Handle;
            HwndSource src = HwndSource.FromHwnd(myHandle);
            src.AddHook(WndProc);

            // Starts as the current sync folder and may be replaced by the older-generation folder
            // during the move below.
            String localSyncFolderPath = SyncAgentDB.get_local_syncfolder();

            // The first argument that parses as a link decides the start. Without a sync folder
            // the folder page opens; otherwise CBezlink runs one second later. In both cases the
            // rest of Window_Loaded is skipped.
            foreach (String arg in System.Environment.GetCommandLineArgs())
            {
                if (EZlinkUtil.parse_uri(arg))
                {
                    if ((localSyncFolderPath == "") || (localSyncFolderPath == null))
                    {
                        contentframe.NavigationService.Navigate(new selectLocalSyncFolderPage());
                        return;
                    }

                    // As a link handed on later: CBezlink gets the device's information, then the mapping.
                    _ezlinkTimer = new System.Threading.Timer(CBezlink, null, 1000, -1);
                    return;
                }
            }

            // relogin is true only when both the stored email and the stored password are
            // non-empty.
            bool relogin = false;
            strEmail = LoginDeviceDB.get_login_email();
            strPassword = LoginDeviceDB.get_login_password();
            
            if(((strEmail != null)&&(strEmail != "")) && ((strPassword != null) && (strPassword != "")))
                relogin = true;

            if (!relogin)
            {
                // relogin for gen1 to gen2 upgrade
                if (!LoginDeviceDB.get_restore_flag())
                {
                    // Done once, guarded by the restore flag: each older-generation value is
                    // copied only when it is non-empty, and the flag is set even if nothing was
                    // copied.
                    String gen1_strEmail = LoginDeviceDB.get_gen1_login_email();
                    String gen1_strPassword = LoginDeviceDB.get_gen1_login_password();
                    String gen1_localSyncFolderPath = SyncAgentDB.get_local_syncfolder_gen1();

                    if ((gen1_strEmail != null) && (gen1_strEmail != ""))
                    {
                        LoginDeviceDB.set_login_email(gen1_strEmail);
                        strEmail = gen1_strEmail;
                    }

                    if ((gen1_strPassword != null) && (gen1_strPassword != ""))
                    {
                        LoginDeviceDB.set_login_password(gen1_strPassword);
                        strPassword = gen1_strPassword;
                    }
                    if ((gen1_localSyncFolderPath != null) && (gen1_localSyncFolderPath != ""))
                    {
                        SyncAgentDB.set_local_syncfolder(gen1_localSyncFolderPath);
                        localSyncFolderPath = gen1_localSyncFolderPath;
                    }

                    // Re-evaluated after the copy; for example, a stored email with an empty
                    // password plus an older-generation password now counts as a relogin.
                    if (((strEmail != null) && (strEmail != "")) && ((strPassword != null) && (strPassword != "")))
                        relogin = true;

                    LoginDeviceDB.set_restore_flag();
                }
            }

            // move select sync flags for gen1 to gen2 upgrade
            if (!LoginDeviceDB.get_restore_select_sync_flag())
            {
                // The selected-folder database is moved only if the folder move succeeds, and the
                // flag is set either way, so the move is tried just once.
                String gen1_strEmail = LoginDeviceDB.get_gen1_login_email();
                String gen1_localSyncFolderPath = SyncAgentDB.get_local_syncfolder_gen1();

                if(SyncAgentDB.move_gen1_folder(gen1_strEmail,gen1_localSyncFolderPath))
                {
                    SyncAgentDB.move_gen1_select_folder_db(gen1_strEmail);
                }

                LoginDeviceDB.set_restore_select_sync_flag();
            }
            
            
            // The icon starts as paused until the agent reports its own status through the event
            // wired below.
            this.change_trayicon(SyncAgent.SyncStatus.syncpause);
            SyncAgent.instance.init();
            // The agent reports from its own thread; the tray icon changes on the window's thread.
            SyncAgent.instance.trayIconEventHanlder += new SyncAgent.trayIconEvent(status => Application.Current.Dispatcher.BeginInvoke(new Action(() => change_trayicon(status))));

            // Without a sync folder the folder page opens and any stored email or password is
            // cleared in both the database and serverInfoManager; otherwise the landing page is
            // opened with relogin true or false.
            if ((localSyncFolderPath == "") || (localSyncFolderPath == null))
            {
                contentframe.NavigationService.Navigate(new selectLocalSyncFolderPage());
                
                if(((strEmail != "") && (strEmail != null)))
                {
                    LoginDeviceDB.set_login_email("");
                    serverInfoManager.instance.login_email = "";
                }

                if (((strPassword != "") && (strPassword != null)))
                {
                    LoginDeviceDB.set_login_password("");
                    serverInfoManager.instance.login_password = "";
                }
            }
            else if (relogin)
            {
                contentframe.NavigationService.Navigate(new landingPage(true, false));
                
            }
            else 
            {
                contentframe.NavigationService.Navigate(new landingPage(false, false));
            }

            // A null value means the WebDAV window has never been opened; CBwebdav then runs 3
            // seconds later and records that it has been opened.
            if (LoginDeviceDB.get_openwebdavwindow() == null)
            {
                if (_webdavTimer == null)
                {
                    _webdavTimer = new System.Threading.Timer(CBwebdav, null, 3000, -1);
                }
            }

            // Read by timerCheck and updateCheck, which is why it must be set before the call
            // below starts the update cycle.
            this.logined = relogin;
                  
            this.timerCheck();
        }

        /// <summary>
        /// Runs on a thread-pool thread. Until someone is logged in it re-arms itself every 3
        /// seconds. After login it waits 3 more seconds, sets the flag so later starts skip this
        /// step, and then opens the mount-status flow on the UI thread.
        /// </summary>
        private void CBwebdav(object obj)
        {
            if (!serverInfoManager.instance.isLogin())
            {
                _webdavTimer.Change(3000, -1);
                return;
            }

            //wait for mainPage2        
            Thread.Sleep(3000);
            LoginDeviceDB.set_openwebdavwindow();
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                this.trayicon_show_mount_status(this, null);
            }), null);
        }

        /// <summary>
        /// Shuts down the sync agent and the connection manager and hides the tray icon.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            SyncAgent.instance.quit();
            ConnMgr.instance.quit();

            this.trayicon.Visibility = System.Windows.Visibility.Collapsed;
        }
        /// <summary>
        /// Opens the local sync folder in the shell. A failed database read or a failed
        /// Process.Start is ignored, and nothing happens if the folder is missing; ZlpIOHelper is
        /// used for the existence check so long paths are accepted.
        /// </summary>
        private void trayicon_show_syncfolder(object sender, RoutedEventArgs e)
        {
            string path = null;
            
            try
            {
                path = SyncAgentDB.get_local_syncfolder();
            }
            catch
            {  
            }

            if (path != null && ZetaLongPaths.ZlpIOHelper.DirectoryExists(path))
            {
                Console.WriteLine("Open local sync folder = " + path);
                try
                {
                    System.Diagnostics.Process.Start(path);
                }
                catch
                {                   
                }
            }
        }

        /// <summary>
        /// Keys are local drive paths and values are remote paths; a backslash is added so that,
        /// for example, "Z:" opens as "Z:\" and each mapped drive opens in the shell.
        /// </summary>
        private void trayicon_show_webdav_anywhere(object sender, RoutedEventArgs e)
        {
            Dictionary<String, String> list = WebdavUtil.get_webdav_drive();
            if (list.Count > 0)
            {
                foreach (String localPath in list.Keys.ToList())
                {
                    Console.WriteLine(" local drive = {0}  , remote path = {1}", localPath, list[localPath]);
                    System.Diagnostics.Process.Start(localPath + "\\");
                }
            }
        }

        /// <summary>
        /// Always returns IntPtr.Zero and never sets handled, so WPF still processes every message
        /// after this hook has looked at it.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_COPYDATA)
            {
                CommonClass.MessageSender.COPYDATASTRUCT cds = new CommonClass.MessageSender.COPYDATASTRUCT();
                // Copies the COPYDATASTRUCT that lParam points to; a message without text is
                // ignored.
                cds = (CommonClass.MessageSender.COPYDATASTRUCT)Marshal.PtrToStructure(lParam, cds.GetType());
                
                if (cds.lpData != null)
                {
                    Console.WriteLine("MainGUI receives message = " + cds.lpData);
                }
                else {
                    return IntPtr.Zero; 
                }

                // The text is tested by substring in a fixed order and the first match wins.
                // "software upgrade" ends this process at once.
                if (cds.lpData.IndexOf("software upgrade") >= 0)
                {
                    System.Diagnostics.Process proc = System.Diagnostics.Process.GetCurrentProcess();
                    proc.Kill();
                    return IntPtr.Zero;
                }

                // WebClient result: rtn 0 stops the 10-second wait and opens the mount dialog, and
                // rtn 1 stops the wait and shows the failure message. Setting webclient_rtn keeps
                // CBwebclient from also reporting a timeout.
                if (cds.lpData.IndexOf("WebClient : rtn : 0") >= 0)
                {
                    webclient_rtn = "ok";
                    if (_webclientTimer != null)
                    {
                        _webclientTimer.Change(-1, -1);
                    }
                    show_mount_dialog();
                }
                else if (cds.lpData.IndexOf("WebClient : rtn : 1") >= 0)
                {
                    webclient_rtn = "fail";
                    if (_webclientTimer != null)
                    {
                        _webclientTimer.Change(-1, -1);
                    }

                    this.dialog.Msg(Properties.Resources.com_warning, Properties.Resources.more_enablewebdav_fail);
                }
                else if (cds.lpData.IndexOf("show gui") >= 0)
                {
                    // Handled like the tray "show" action, including re-arming the update timer.
                    Show();
                    Activate();
                    mainWindowHelper.instance.raiseMainWindowShow();
                    timerCheck();
                }
                else if (!EZlinkUtil.parse_uri(cds.lpData))
                {
                    // Text that is neither a known command nor a link is passed to the connection
                    // manager.
                    ConnMgr.instance.p2p_cb_test2(cds.lpData);
                }
                else
                {
                    // A new link restarts the one-second delay, so several links within that
                    // second lead to a single CBezlink run.
                    _ezlinkArg = cds.lpData;
                    if (_ezlinkTimer == null)
                    {
                        _ezlinkTimer = new System.Threading.Timer(CBezlink, null, 1000, -1);
                    }
                    else
                    {
                        _ezlinkTimer.Change(1000, -1);
                    }

                }
            }
            else if (msg == WM_WININICHANGE || msg == WM_DEVICECHANGE || msg == WM_DISPLAYCHANGE
                     || msg == WM_THEMECHANGED || msg == WM_SYSCOLORCHANGE
                    )
            {
                // Used for every message in this group, so a burst of setting changes schedules
                // one realignment per message.
                System.Threading.Timer timer = null;
                // A one-shot timer runs the alignment 2 ms later, off the message loop. The timer
                // disposes of itself, and the captured variable lets the callback reach it: it is
                // made stopped and started once the variable holds it.
                timer = new System.Threading.Timer((x) =>
                {
                    //re-aline start menu popup menu
                    Utilities.SetAlignment();
                    timer.Dispose();
                }, null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
                // Due after 2 ms with a period of -1, so the callback runs exactly once.
                timer.Change(TimeSpan.FromMilliseconds(2), TimeSpan.FromMilliseconds(-1));
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Runs on the timer thread. It stops the timer so that it cannot fire again while working,
        /// fetches the linked device's information with the stored link owner, user, password and
        /// tkuid, and records the model ID when the device answers. It then asks for the mapping of
        /// owner and user, and CBmap receives the result.
        /// </summary>
        public void CBezlink(object stateInfo)
        {
            _ezlinkTimer.Change(-1, -1);
            mainWindowHelper.instance.showBusyIndicator();           
            
            FCInfo fcinfo = ClaimDeviceUtil.get_device_info(
                serverInfoManager.instance.ezlink_owner, 
                serverInfoManager.instance.ezlink_user,
                serverInfoManager.instance.ezlink_pass, 
                serverInfoManager.instance.ezlink_tkuid);
            if (fcinfo != null)
            {
                serverInfoManager.instance.ezlink_modelID = fcinfo.modelID.ToString();
            }
            
            PubAPI.getMappingInfo(
                new FCInfo { 
                    ownerId = serverInfoManager.instance.ezlink_owner, 
                    username= serverInfoManager.instance.ezlink_user
                    }
                , CBmap);
        }

        /// <summary>
        /// Decides what a link leads to. If the mapping names an email and a password is stored, it
        /// shows either "already signed in" (same email) or "bound to another device"; with no
        /// password stored, it adopts the email and opens the landing page. With no mapped email,
        /// stored credentials start email validation unless the device is already in serverDic;
        /// otherwise the member-join agreement page opens.
        /// </summary>
        public void CBmap(JObject jsonObj, HttpResponseHeaders headers, WebHeaderCollection wcHeaders)
        {
            if (jsonObj == null)
            {
                this.dialog.jsonNull();
                return;
            }

            int rtn = jsonObj.GetValue("rtn", -1);
            String ezLinkEmail = jsonObj.GetValue("email", "");

            String currEmail = LoginDeviceDB.get_login_email();
            String currPassword = LoginDeviceDB.get_login_password();

            if (ezLinkEmail != "")
            {
                // Example: mapped email a@x, stored email a@x, stored password set leads to
                // "already signed in"; stored email b@x with a password set leads to "bound".
                if ((ezLinkEmail == currEmail) && (ezLinkEmail != "") && (currPassword != "") && (currPassword != null))
                {
                    //so same device 
                    this.dialog.Msg(Properties.Resources.com_warning, Properties.Resources.login_alreadysignin, false, null);
                    return;
                }
                else if(((ezLinkEmail != "")&&(ezLinkEmail != currEmail)&&(currPassword != null) && (currPassword != "")))
                {
                    //other device
                    this.dialog.Msg(Properties.Resources.com_warning, Properties.Resources.login_devbinded, false, null);
                    return;                    
                }
                // Reached only when no password is stored, so the mapped email becomes the login
                // email.
                LoginDeviceDB.set_login_email(ezLinkEmail);
                serverInfoManager.instance.login_email = ezLinkEmail;
                System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    mainWindowHelper.instance.hideBusyIndicator();
                    this.contentframe.NavigationService.Navigate(new landingPage(false, false));
                }), null);

                return;
            }
            else if ((currPassword != "") && (currPassword != null)
                         &&(currEmail != "") && (currEmail != null))
            {
                bool exist = false;
                // serverDic is shared with other threads, and connectionChecker locks the same
                // object.
                lock (serverInfoManager.instance.serverDic) { 
                    exist = serverInfoManager.instance.serverDic.ContainsKey(serverInfoManager.instance.ezlink_tkuid); 
                }
                if (exist)
                {
                    this.dialog.Msg(Properties.Resources.com_warning, Properties.Resources.login_alreadysignin);
                    return;
                }
                // The stored credentials become the active login before validation; CBvalid later
                // copies them into the claim fields.
                serverInfoManager.instance.login_email = currEmail;
                serverInfoManager.instance.login_password = currPassword;
                mainWindowHelper.instance.showBusyIndicator();
                PubAPI.sendValidateEmail(currEmail, CBvalid);
                return;
            }

            // Here ezLinkEmail is empty, so the stored login email is cleared before the join
            // flow.
            LoginDeviceDB.set_login_email(ezLinkEmail);
            serverInfoManager.instance.login_email = ezLinkEmail;
            serverInfoManager.instance.is_member_join = true;
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                mainWindowHelper.instance.hideBusyIndicator();
                this.contentframe.NavigationService.Navigate(new agreementPage());
            }), null);
        }

        /// <summary>
        /// Runs on every close request. Without is_exit_confirm the close is cancelled, the window
        /// hides to the tray and the one-time tip appears; with it the process is killed.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The update timer is stopped on every close attempt, including hide-to-tray;
            // showing the window again re-arms it through timerCheck.
            if (_updateTimer != null)
            {
                _updateTimer.Change(-1, -1);
            }
            
            // Geometry is saved on hide-to-tray as well, so a later start restores it either way.
            this.saveCurrentWindowState();

            if (!is_exit_confirm)
            {
                e.Cancel = true;
                Hide();
                mainWindowHelper.instance.raiseMainWindowHide();
                display_trayicon_tip();

                return;
            }

            //fixed shell open window cause close slow issue
            Process proc = Process.GetCurrentProcess();
            proc.Kill();
        }

        /// <summary>
        /// Reads size, position and state from the settings key. A missing value reads as "" and
        /// skips its group, and any exception leaves the XAML defaults in place. Size is capped to
        /// the virtual screen, so a saved width of 3000 on a 1920-wide desktop becomes 1920;
        /// position is not capped.
        /// </summary>
        void loadWindowState()
        {
            try
            {
                RegistryKey settingKey = this.getApolloCurrentSettingKey();
                if (settingKey != null)
                {
                    //size
                    string width = settingKey.GetValue("width", "").ToString();
                    string height = settingKey.GetValue("height", "").ToString();
                    if ((width != "") && (height != ""))
                    {
                        double width_d = Utilities.Convert2.ToDouble(width);
                        double height_d = Utilities.Convert2.ToDouble(height);

                        //screen too small
                        width_d = width_d > SystemParameters.VirtualScreenWidth ? SystemParameters.VirtualScreenWidth : width_d;
                        height_d = height_d > SystemParameters.VirtualScreenHeight ? SystemParameters.VirtualScreenHeight : height_d;

                        this.Width = width_d;
                        this.Height = height_d;
                    }

                    //position
                    string top = settingKey.GetValue("top", "").ToString();
                    string left = settingKey.GetValue("left", "").ToString();
                    if ((top != "") && (left != ""))
                    {
                        this.Top = Utilities.Convert2.ToDouble(top);
                        this.Left = Utilities.Convert2.ToDouble(left);
                    }

                    //state
                    string state = settingKey.GetValue("state", "").ToString();
                    if ("" != state)
                    {
                        int loadedState = Utilities.Convert2.ToInt32(state);

                        // The WindowState is applied through the dispatcher, after the current
                        // loading work, as the enum value saved earlier.
                        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            this.WindowState = (WindowState)loadedState;
                        }), null);
                    }
                }
            }
            catch { 
            }   
        }

        /// <summary>
        /// Writes width, height, top, left and state as DWORD values and closes the key; any
        /// exception is ignored, which leaves the earlier values.
        /// </summary>
        void saveCurrentWindowState()
        {
            try
            {
                RegistryKey settingKey = this.getApolloCurrentSettingKey();
                if (settingKey != null)
                {
                    settingKey.SetValue("width", this.Width, RegistryValueKind.DWord);
                    settingKey.SetValue("height", this.Height, RegistryValueKind.DWord);
                    settingKey.SetValue("top", this.Top, RegistryValueKind.DWord);
                    settingKey.SetValue("left", this.Left, RegistryValueKind.DWord);
                    settingKey.SetValue("state",this.WindowState, RegistryValueKind.DWord);
                    settingKey.Close();
                }

            }
            catch { 
            }   
        }

        /// <summary>
        /// Setting the flag first makes the following Close end the process instead of hiding the
        /// window.
        /// </summary>
        private void trayicon_exit_window(object sender, RoutedEventArgs e)
        {
            this.is_exit_confirm = true;
            this.Close();
        }

        /// <summary>
        /// Brings the window back from the tray, notifies listeners and re-arms the update timer
        /// that Window_Closing stopped.
        /// </summary>
        private void trayicon_show_window(object sender, RoutedEventArgs e)
        {
            Show();
            Activate();
            mainWindowHelper.instance.raiseMainWindowShow();

            timerCheck();
        }

        /// <summary>
        /// Update-timer callback: it stops the timer when nobody is logged in, and otherwise lets
        /// timerCheck re-arm it and maybe refresh.
        /// </summary>
        public void updateCheck(object info)
        {
            if (!logined && !serverInfoManager.instance.isLogin())
            {
                _updateTimer.Change(-1, -1);
                return;
            }

            timerCheck();
        }
        /// <summary>
        /// Creates the timer on first use, stops it when nobody is logged in and otherwise re-arms
        /// it for 60 seconds. Example: with a login, each 60-second tick calls back here, but the
        /// connection table is requested only when more than 10 minutes have passed.
        /// </summary>
        public void timerCheck()
        {
            if (_updateTimer == null)
            {
                _updateTimer = new System.Threading.Timer(updateCheck, null, 60000, -1);
            }

            if (!logined && !serverInfoManager.instance.isLogin())
            {
                _updateTimer.Change(-1, -1);
                return;
            }

            _updateTimer.Change(60000, -1);

            // At most every ten minutes; App.updateTimer is reset before the request is sent.
            if ((DateTime.Now - App.updateTimer).TotalMinutes > 10) {
                App.updateTimer = DateTime.Now;

                // The time stamp is already reset, so a missing active server also delays the next
                // try by 10 minutes.
                if (serverInfoManager.instance.ActiveServer == null)
                {
                    return;
                }
                PubAPI.getMapConnTableFromEmail(serverInfoManager.instance.ActiveServer.shallowCopy().ownerId, CBConnTable);            
            }            
        }

        /// <summary>
        /// Handles the connection-table reply. Only rtn 0 with a euid_list is used. Each entry
        /// becomes an FCInfo that carries the active server's password, entries without a uuid are
        /// skipped, and the rest are updated in serverInfoManager and added to ConnMgr. The main
        /// page's device list is then refreshed on the UI thread. Losing the active server midway
        /// stops the work.
        /// </summary>
        private void CBConnTable(JObject jsonObj, HttpResponseHeaders resHeader, WebHeaderCollection wcResHeader)
        {
            if (jsonObj != null)
            {
                int rtn = jsonObj.GetValue("rtn", -1);
                if (rtn == 0)
                {    
                    //refresh server dic
                    JToken euidList = jsonObj.GetValue("euid_list");
                    if (euidList == null)
                    {
                        return;
                    }
                    
                    // Each list item is cast to JObject, so the list is expected to hold objects
                    // only.
                    foreach (JObject item in euidList)
                    {
                        if (serverInfoManager.instance.ActiveServer == null)
                        {
                            return;
                        }
                        FCInfo tmpInfo = serverInfoManager.instance.ActiveServer.shallowCopy();

                        FCInfo newInfo = FCInfo.getInfoFromObject(item, tmpInfo.password);
                        if ((newInfo.uuid == null) || (newInfo.uuid == ""))
                        {
                            continue;
                        }

                        KeyValuePair<string, FCInfo> newKV = new KeyValuePair<string, FCInfo>(newInfo.uuid, newInfo);
                        serverInfoManager.instance.updateServerInfo(newKV);
                        ConnMgr.instance.add_fcinfo(newKV.Value, false);
                    }

                    //check current device mirror before update
                    if (serverInfoManager.instance.serverDic != null)
                    {
                        if (serverInfoManager.instance.ActiveServer == null)
                        {
                            return;
                        }
                        FCInfo activeInfo = serverInfoManager.instance.ActiveServer.shallowCopy();
                        if (String.Copy(activeInfo.mirrorID) == String.Empty)
                        {
                            foreach (FCInfo info in serverInfoManager.instance.serverDic.Values)
                            {
                                if (info.macAddr == activeInfo.macAddr)
                                {
                                    String mirrorID = String.Copy(info.mirrorID);
                                    break;
                                }
                            }
                        }
                    }

                    //server list should be modified in main window ui
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            // Only a registered main page of type mainPage2 has its device list
                            // rebuilt.
                            Page page = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.MAINPAGE);
                            if (page is mainPage2)
                            {
                                ((mainPage2)page).UpdateDeviceList();
                            }
                        }), null);
                    }), null);
                }
            }
        }

        /// <summary>
        /// Handles the validation-email reply. A non-zero rtn shows the five-minute resend warning
        /// when debug is "ignore request", and a general failure message otherwise. On success it
        /// copies the login into the claim fields, sets up peer-to-peer for the linked device and
        /// starts, or restarts, the 3-second connection polling.
        /// </summary>
        public void CBvalid(JObject jsonObj, HttpResponseHeaders headers, WebHeaderCollection wcHeaders)
        {
            if (jsonObj == null)
            {
                this.dialog.jsonNull();
                return;
            }

            int rtn = jsonObj.GetValue("rtn", -1);
            String debug = jsonObj.GetValue("debug", "");

            if (rtn != 0)
            {
                if (debug == "ignore request")
                {
                    this.dialog.Msg1btn(Properties.Resources.com_warning, Properties.Resources.login_sendcode_5min);
                }
                else
                {
                    this.dialog.Msg1btn(Properties.Resources.login_sendcode_fail, Properties.Resources.login_tryagainlater);
                }             
                return;
            }
            serverInfoManager.instance.claim_device_email = serverInfoManager.instance.login_email;
            serverInfoManager.instance.claim_device_password = serverInfoManager.instance.login_password;

            EZlinkUtil.set_ezlink_device_p2p();
            this.connectStartTime = DateTime.Now;
            if (_connectionTimer == null)
            {
                _connectionTimer = new System.Threading.Timer(connectionChecker, null, 3000, -1);
            }
            else
            {
                _connectionTimer.Change(3000, -1);
            }
        }

        //for p2p stun patch
        private void connectionChecker(object stateInfo)
        {
            // Stopped first so that it cannot fire again while this check runs; it is re-armed at
            // the end only if it should keep polling.
            _connectionTimer.Change(-1, -1);

            bool accessible = false;
            // Uses the link's tkuid, or the claim tkuid when the link's tkuid is empty.
            String uuid = serverInfoManager.instance.ezlink_tkuid;
            if (serverInfoManager.instance.ezlink_tkuid == "")
            {
                uuid = serverInfoManager.instance.claim_device_tkuid;
            }
                
            lock (serverInfoManager.instance.serverDic)
            {
                // Searches a copy of the values while holding the lock; a matching uuid counts
                // only if that entry is accessible.
                foreach (FCInfo info in serverInfoManager.instance.serverDic.Values.ToList())
                {
                    if (info.uuid == uuid)
                    {
                        if (info.accessible)
                        {
                            accessible = true;
                            break;
                        }                    
                    }
                }
            }

            // Once the device is reachable, the busy indicator is hidden and the code-verify page
            // opens.
            if (accessible)
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    mainWindowHelper.instance.hideBusyIndicator();
                    this.contentframe.NavigationService.Navigate(new codeVerifyPage2());
                }), null);
                return;
            }

            // Gives up 30 seconds after connectStartTime.
            if ((DateTime.Now - this.connectStartTime).TotalSeconds > 30)
            {
                this.dialog.Msg(Properties.Resources.login_createconnection_fail, Properties.Resources.login_nonetwork + Properties.Resources.login_tryagainlater);
                return;
            }

            // Example: the first check runs about 3 seconds after CBvalid, and the checks repeat
            // about every 3 seconds until about 30 seconds have passed.
            _connectionTimer.Change(3000, -1);
        }

        /// <summary>
        /// Returns false when its native library is missing. After the warning dialog closes with
        /// true or false, it starts the downloader if one is present and exits the program.
        /// </summary>
        private bool check_vlc()
        {
            if (!DllUtil.check_vlc_dll())
            {
                messageDialog messagedialog = new messageDialog(Properties.Resources.com_warning, Properties.Resources.more_reinstallagent, false);
                messagedialog.Owner = Application.Current.MainWindow;
                messagedialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                messagedialog.ShowDialog();

                if (messagedialog.DialogResult == true || messagedialog.DialogResult == false)
                {
                    if (DllUtil.check_downloader())
                    {
                        string path = DllUtil.get_downloaderexe_path();
                        if (System.IO.File.Exists(path))
                        {
                            System.Diagnostics.Process.Start(path);
                        }
                    }
                    this.is_exit_confirm = true;
                    this.Close();
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same flow as check_vlc, but for the library reported by check_vs2012_dll.
        /// </summary>
        private bool check_vs2012()
        {
            if (!DllUtil.check_vs2012_dll())
            {
                messageDialog messagedialog = new messageDialog(Properties.Resources.com_warning, Properties.Resources.more_reinstallagent, false);
                messagedialog.Owner = Application.Current.MainWindow;
                messagedialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                messagedialog.ShowDialog();

                if (messagedialog.DialogResult == true || messagedialog.DialogResult == false)
                {
                    if (DllUtil.check_downloader())
                    {
                        string path = DllUtil.get_downloaderexe_path();
                        if (System.IO.File.Exists(path))
                        {
                            System.Diagnostics.Process.Start(path);
                        }
                    }
                    this.is_exit_confirm = true;
                    this.Close();
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same flow as check_vlc, but for the library reported by check_cef_dll.
        /// </summary>
        private bool check_cef()
        {
            if (!DllUtil.check_cef_dll())
            {
                messageDialog messagedialog = new messageDialog(Properties.Resources.com_warning, Properties.Resources.more_reinstallagent, false);
                messagedialog.Owner = Application.Current.MainWindow;
                messagedialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                messagedialog.ShowDialog();

                if (messagedialog.DialogResult == true || messagedialog.DialogResult == false)
                {
                    if (DllUtil.check_downloader())
                    {
                        string path = DllUtil.get_downloaderexe_path();
                        if (System.IO.File.Exists(path))
                        {
                            System.Diagnostics.Process.Start(path);
                        }
                    }
                    this.is_exit_confirm = true;
                    this.Close();
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns false when an earlier install is detected. After the warning dialog closes with
        /// true or false, it launches that install's setup program from a fixed path under the
        /// 32-bit Program Files folder with removal arguments, if the file exists, and exits. A
        /// launch error is ignored.
        /// </summary>
        public bool check_Gen1Alive()
        {
            if (isGen1Alive())
            {
                messageDialog messagedialog = new messageDialog(Properties.Resources.com_warning, "Previous version of Apollo Cloud hasn't been uninstalled yet. Apollo Cloud 2.0.0 is currently halted.");
                messagedialog.Owner = Application.Current.MainWindow;
                messagedialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                messagedialog.ShowDialog();

                if (messagedialog.DialogResult == true || messagedialog.DialogResult == false)
                {
                    try
                    {
                        string path = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)
                            + "\\" + "InstallShield Installation Information" + "\\{AE80E138-DF2F-4B9F-B454-374275E349EB}" + "\\" + "setup.exe";

                        if (File.Exists(path))
                        {
                            Process.Start(path, "-runfromtemp -l0x0404  -removeonly");
                        }
                    }
                    catch { }
                    this.is_exit_confirm = true;
                    this.Close();
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Searches both the 32-bit and the native uninstall lists under HKEY_LOCAL_MACHINE for an
        /// entry whose Publisher and DisplayName both match fixed strings, ignoring case. A missing
        /// value converts to "" and does not match, and any registry error counts as "not
        /// installed".
        /// </summary>
        public bool isGen1Alive()
        {
            try
            {
                string[] registryKeys = new string[] { @"Software\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall", @"Software\Microsoft\Windows\CurrentVersion\Uninstall" };
                foreach (String registryKey in registryKeys)
                {
                    using (RegistryKey localMachineKey = Registry.LocalMachine.OpenSubKey(registryKey, false))
                    {
                        if (localMachineKey != null)
                        {
                            foreach (string subKeyName in localMachineKey.GetSubKeyNames())
                            {
                                using (RegistryKey subKey = localMachineKey.OpenSubKey(subKeyName))
                                {
                                    if (subKey != null)
                                    {
                                        foreach (string valueName in subKey.GetValueNames())
                                        {
                                            if (Convert.ToString(subKey.GetValue("Publisher")).Equals("Promise", StringComparison.OrdinalIgnoreCase)
                                                && Convert.ToString(subKey.GetValue("DisplayName")).Equals("Apollo Cloud", StringComparison.OrdinalIgnoreCase))
                                            {
                                                return true;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// Requires a login. If the WebClient registry level is already 2 and the service is
        /// running, it opens the mount dialog straight away. Otherwise it enters "wait", starts a
        /// 10-second timeout and asks a helper process to change the setting; the result then
        /// arrives as a WM_COPYDATA message.
        /// </summary>
        private void trayicon_show_mount_status(object sender, RoutedEventArgs e)
        {
            if (!serverInfoManager.instance.isLogin())
            {
                dialog.Msg(Properties.Resources.com_warning, Properties.Resources.openin_signintouse);
                return;
            }

            if (WebdavUtil.get_reg_webclient_authlvl() == 2 && WebdavUtil.is_webclient_running())
            {
                this.webclient_rtn = "ok";
            }
            else
            {
                this.webclient_rtn = "wait";
                // Created before the request so that a fast reply in WndProc finds the timer to
                // stop. Each call creates a new timer.
                _webclientTimer = new System.Threading.Timer(CBwebclient, null, 10000, -1);

                if (!WebdavUtil.set_reg_webclient_authlvl_byprocess())
                {
                    this.dialog.Msg(Properties.Resources.com_warning, Properties.Resources.more_enablewebdav_fail, false, null);
                    return;
                }
            }

            if (this.webclient_rtn == "ok")
            {
                show_mount_dialog();
            }
        }

        /// <summary>
        /// Reports failure only when no reply arrived in time; it resets webclient_rtn so a late
        /// failure does not repeat the message.
        /// </summary>
        void CBwebclient(object obj)
        {
            _webclientTimer.Change(-1, -1);

            if (this.webclient_rtn == "wait")
            {
                this.webclient_rtn = "";
                this.dialog.Msg(Properties.Resources.com_warning, Properties.Resources.more_enablewebdav_fail, false, null);
            }
        }

        /// <summary>
        /// The flag allows only one mount dialog at a time. It is cleared when the dialog closes.
        /// </summary>
        void show_mount_dialog()
        {
            if (is_show_mount_dialog)
            {
                return;
            }
            is_show_mount_dialog = true;
            // Shown through the dispatcher because callers include WndProc; the flag is cleared
            // only after the modal dialog returns.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                mountStatusDialog messagedialog = new mountStatusDialog();
                messagedialog.Owner = Application.Current.MainWindow;
                messagedialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                messagedialog.ShowDialog();

                if (messagedialog.DialogResult == true)
                {
                    messagedialog.Close();
                }
                this.is_show_mount_dialog = false;

            }), null);
        }

        /// <summary>
        /// Same as the tray "show" action, and also closes the context menu that the click may have
        /// opened.
        /// </summary>
        private void trayicon_TrayMouseDoubleClick(object sender, RoutedEventArgs e)
        {
            Show();
            Activate();
            mainWindowHelper.instance.raiseMainWindowShow();
            timerCheck();

            this.trayicon.ContextMenu.IsOpen = false;
        }

        private void trayicon_syncCommand(object sender, RoutedEventArgs e)
        {
            // The current state is detected by comparing the shown status text (where "Stop" reads
            // as paused) with the localized "paused" resource.
            if (vm.syncStatus == Properties.Resources.more_paused)
            {
                SyncAgent.instance.sync();
            }
            else {
                SyncAgent.instance.pause();
            }
        }

        /// <summary>
        /// Refreshes the user and sync-status text shown in the menu just before it opens.
        /// </summary>
        private void trayicon_TrayContextMenuOpen(object sender, RoutedEventArgs e)
        {
            vm.udpate_login_user();
            vm.update_syncstatus();
        }

        /// <summary>
        /// Same flow as check_vlc for the library reported by check_p2p_dll, but it starts no
        /// downloader before exiting.
        /// </summary>
        private bool check_p2p()
        {
            if (!DllUtil.check_p2p_dll())
            {
                messageDialog messagedialog = new messageDialog(Properties.Resources.com_warning, Properties.Resources.more_reinstallagent, false);
                messagedialog.Owner = Application.Current.MainWindow;
                messagedialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                messagedialog.ShowDialog();

                if (messagedialog.DialogResult == true || messagedialog.DialogResult == false)
                {
                    this.is_exit_confirm = true;
                    this.Close();
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// A left click also opens the context menu, after the same refresh as TrayContextMenuOpen.
        /// </summary>
        private void trayicon_TrayLeftMouseDown(object sender, RoutedEventArgs e)
        {
            vm.udpate_login_user();
            vm.update_syncstatus();

            this.trayicon.ContextMenu.IsOpen = true;
        }

        private void windowRoot_StateChanged(object sender, EventArgs e)
        {
            mainWindowHelper.instance.raiseMainWindowStateChanged(this.WindowState);
        }

        /// <summary>
        /// The first location change only arms this flag and is not forwarded; every later change
        /// passes position and actual size to mainWindowHelper.
        /// </summary>
        private bool _canRecordPosition = false;
        private void windowRoot_LocationChanged(object sender, EventArgs e)
        {
            if (!_canRecordPosition)
            {
                this._canRecordPosition = true;
                return;
            }

            mainWindowHelper.instance.raiseMainWindowLocationChanged(this.Left, this.Top, this.ActualWidth, this.ActualHeight);
        }

        /// <summary>
        /// Returns the writable per-user settings key. If it is missing, each level (SOFTWARE, the
        /// vendor key, then the product key) is opened or created in turn, each handle is closed,
        /// and the key is reopened. It returns null if any level cannot be made or on any error;
        /// the caller owns the returned key.
        /// </summary>
        private RegistryKey getApolloCurrentSettingKey()
        {
            try
            {
                RegistryKey userRootKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Promise\\Apollo2", true);
                if (userRootKey == null)
                {
                    //create SOFTWARE key
                    RegistryKey software = Registry.CurrentUser.OpenSubKey(@"SOFTWARE", true);
                    if (software == null)
                    {
                        software = Registry.CurrentUser.CreateSubKey("SOFTWARE");
                    }

                    if (software != null)
                    {
                        software.Close();
                    }
                    else
                    {
                        return null;
                    }

                    //create vendor key
                    software = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Promise", true);
                    if (software == null)
                    {
                        software = Registry.CurrentUser.CreateSubKey("SOFTWARE\\Promise");
                    }

                    if (software != null)
                    {
                        software.Close();
                    }
                    else
                    {
                        return null;
                    }

                    //create Apollo2 key
                    software = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Promise\Apollo2", true);
                    if (software == null)
                    {
                        software = Registry.CurrentUser.CreateSubKey("SOFTWARE\\Promise\\Apollo2");
                    }

                    if (software == null)
                    {
                        return null;
                    }
                    software.Close();

                    //reopen Apollo2 key
                    userRootKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Promise\Apollo2", true);
                }

                return userRootKey;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Shows the background notice once per run, the first time the window hides to the tray.
        /// </summary>
        void display_trayicon_tip()
        {
            if (is_show_trayicon_tip)
            {
                return;
            }

            is_show_trayicon_tip = true;

            display_trayicon_message(Properties.Resources.more_appisinbg);
        }

        /// <summary>
        /// The leading newline places the message below the balloon's title, which is the window
        /// title. The 32×32 logo is built from the resource stream, which is then disposed.
        /// </summary>
        void display_trayicon_message(String text)
        {
            text = "\n" + text;

            Stream iconStream = Application.GetResourceStream(new Uri("pack://application:,,,/SyvoTra;component/Logo32.ico")).Stream;
            Icon trayicon_m = new Icon(iconStream, 32, 32);
            iconStream.Dispose();

            this.trayicon.ShowBalloonTip(this.Title, text, trayicon_m, true);
        }


        /// <summary>
        /// Maps syncing, synced and paused to their 16×16 tray resources. Any other status, or a
        /// failed load, returns null.
        /// </summary>
        private System.Drawing.Icon loadIcon(SyncAgent.SyncStatus status) {
            String uriResource = "";
            if(status == SyncAgent.SyncStatus.syncing)
            {
                uriResource = "pack://application:,,,/SyvoTra;component/resource/image/trayicon/skin1_tray_icons_syncing.ico";
            }else if(status == SyncAgent.SyncStatus.synced)
            {
                uriResource = "pack://application:,,,/SyvoTra;component/resource/image/trayicon/skin1_tray_icons_done.ico";
            }
            else if (status == SyncAgent.SyncStatus.syncpause) {
                uriResource = "pack://application:,,,/SyvoTra;component/resource/image/trayicon/skin1_tray_icons_pause.ico";
            }
            else {
                return null;
            }

            try
            {
                using (Stream iconStream = Application.GetResourceStream(new Uri(uriResource)).Stream)
                {
                    System.Drawing.Icon trayicon_m = new System.Drawing.Icon(iconStream, 16, 16);
                    return trayicon_m;
                }
            }
            catch {
                return null;
            }
        }

        /// <summary>
        /// Synced and paused or stopped each set an icon and, when popups are enabled, show a
        /// balloon; syncing only swaps the icon. Any other status leaves the icon unchanged.
        /// Stopped uses the pause icon because loadIcon has none for it.
        /// </summary>
        void change_trayicon(SyncAgent.SyncStatus status)
        {            
            if (status == SyncAgent.SyncStatus.synced)
            {
                this.trayicon.Icon = icon_synced;

                if (NotificaitonMgr.instance.isEnablePopupMsg)
                {
                    display_trayicon_message(Properties.Resources.more_apollosync + " : " + Properties.Resources.more_sync_done);
                }
            }
            else if (status == SyncAgent.SyncStatus.syncing)
            {
                this.trayicon.Icon = icon_syncing;
            }
            else if ((status == SyncAgent.SyncStatus.syncpause) || (status == SyncAgent.SyncStatus.syncstop))
            {
                this.trayicon.Icon = icon_pause;

                if (NotificaitonMgr.instance.isEnablePopupMsg)
                {
                    display_trayicon_message(Properties.Resources.more_apollosync + " : " + Properties.Resources.more_paused);
                }
            }
        }
    }
}
