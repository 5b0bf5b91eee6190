/*
 * Hands out WPF pages by an enum key and keeps one instance of each, so going back to a page
 * returns the same object with whatever state it held. Callers reach the single shared manager
 * through Instance and ask getPageByType for a page. That method looks in the cache first and
 * builds the page only on a miss. removePage drops a cached page, so the next request for that
 * type builds a fresh one.
 */
using SyvoTra.View.functionPage;
using System.Collections.Generic;
using System.Windows.Controls;
using memoryAlbumPage = SyvoTra.View.functionPage.memoryAlbumPage;
using IPCamHistoryPage=SyvoTra.View.IPCamPage.IPCamHistoryPage;
using IPCamTrimVideoPage=SyvoTra.View.IPCamPage.IPCamTrimVideoPage;
using IPCamRenamePage=SyvoTra.View.IPCamPage.IPCamRenamePage;
using IPCamQualityPage=SyvoTra.View.IPCamPage.IPCamQualityPage;

namespace SyvoTra.View {
  public class pageManager {
    /// <summary>
    /// Backing field for Instance; it stays null until Instance is first read.
    /// </summary>
    private static pageManager _instance;
    /// <summary>
    /// Creates the manager on first access and returns that same object on every later access.
    /// There is no locking around the null check.
    /// </summary>
    public static pageManager Instance {
      get {
        if (_instance == null) {
          _instance = new pageManager();
        }
        return _instance;
      }
    }

    /// <summary>
    /// Keys for the page cache. UNKNOWN, MEMORIES and PERFERENCES have no case in getPageByType, so
    /// asking for them returns null and nothing is cached. PERFERENCES and PREFERENCES are separate
    /// members with different values, 11 and 12.
    /// </summary>
    public enum PAGE_TYPE {
      UNKNOWN = -1,
      MAINPAGE = 0,
      HOME = 1,
      FILES = 2,
      MEMORIES = 3,
      MEMORIESPHOTO = 4,
      MEMORIESVIDEO = 5,
      MEMORIESALBUM = 6,
      MEDIAVIEWER = 7,
      FAVORITE = 8,
      TRASH = 9,
      MYSHARE = 10,
      PERFERENCES = 11,
      PREFERENCES = 12,
      NOTIFICATION = 13,
      HELP = 14,
      MEMBERS = 15,
      PROFILE = 16,
      FILEDETAIL = 17,
      FAVDETAIL = 18,
      FORGETEMAIL = 19,
      FORGETPWD = 20,
      PERF_SETTINGS = 21,
      PERF_SYNC = 22,
      PERF_TMACHINE = 23,
      PERF_MIRROR = 24,
      PERF_USBTRFR1 = 25,
      PERF_USBTRFR1A = 26,
      PERF_BKRES0 = 27,
      PERF_BKRES1 = 28,

      IPCAM_CAMLIST = 29,
      IPCAM_ADDCAM = 30,
      IPCAM_MANUALADDCAM=31,
      IPCAM_AUTH=32,
      IPCAM_DURATIONSETTING = 33,
      IPCAM_CONTAINER = 34,
      IPCAM_DAYBRIEF = 35,
      IPCAM_LIVEVIEW = 36,
      IPCAM_HISTORY = 37,
      IPCAM_TRIM = 38,
      IPCAM_RENAME=39,
      IPCAM_Quality = 40,
      IPCAM_SETTION=41,
    }

    /// <summary>
    /// Holds at most one Page per PAGE_TYPE. An entry lives until removePage evicts it, and it is
    /// never replaced while present.
    /// </summary>
    private Dictionary<PAGE_TYPE, Page> _pageDic;

    /// <summary>
    /// Private so that the only instance is the one Instance creates.
    /// </summary>
    private pageManager() {
      _pageDic = new Dictionary<PAGE_TYPE, Page>();
    }

    /// <summary>
    /// Returns the cached page for type, or builds, caches and returns a new one. The result is
    /// null for types the switch does not handle. For example, the first call with HOME constructs
    /// a homePage and stores it, and a second call returns that same object without constructing
    /// again.
    /// </summary>
    public Page getPageByType(PAGE_TYPE type) {
      // An absent key gives null here, which sends control into the construction switch below.
      Page p = _pageDic.ContainsKey(type) ? _pageDic[type] : null;
      if (p == null) {
        switch (type) {
          case PAGE_TYPE.MAINPAGE:
            p = new mainPage2();
            break;
          case PAGE_TYPE.HOME:
            p = new SyvoTra.View.functionPage.homePage();
            break;
          case PAGE_TYPE.FILES:
            p = new SyvoTra.View.functionPage.filesPage();
            break;
          case PAGE_TYPE.MEDIAVIEWER:
            p = new mediaViewerPage();
            break;
          case PAGE_TYPE.NOTIFICATION:
            p = new SyvoTra.View.functionPage.notificationPage();
            break;
          case PAGE_TYPE.HELP:
            p = new SyvoTra.View.functionPage.helpPage();
            break;
          case PAGE_TYPE.MEMBERS:
            p = new SyvoTra.View.functionPage.membersPage();
            break;
          case PAGE_TYPE.PROFILE:
            p = new SyvoTra.View.functionPage.profilePage();
            break;
          case PAGE_TYPE.FAVORITE:
            p = new SyvoTra.View.functionPage.favoritePage();
            break;
          case PAGE_TYPE.TRASH:
            p = new SyvoTra.View.functionPage.trashPage();
            break;
          case PAGE_TYPE.MYSHARE:
            p = new SyvoTra.View.functionPage.mySharePage();
            break;
          case PAGE_TYPE.PREFERENCES:
            p = new SyvoTra.View.functionPage.preferencesPage();
            break;
          // FILEDETAIL and FAVDETAIL build the same page class. The favorite variant passes the
          // FAVORITE primary type to its constructor, and each is cached under its own key, so the
          // two are independent instances.
          case PAGE_TYPE.FILEDETAIL:
            p = new SyvoTra.View.functionPage.detailPanelPage();
            break;
          case PAGE_TYPE.FAVDETAIL:
            p = new SyvoTra.View.functionPage.detailPanelPage(ViewModel.detailPanelPageViewModel.PRIMARY_TYPE.FAVORITE);
            break;
          case PAGE_TYPE.FORGETEMAIL:
            p = new forgetMailPage();
            break;
          case PAGE_TYPE.FORGETPWD:
            p = new forgetPasswordPage1();
            break;
          case PAGE_TYPE.PERF_SETTINGS:
            p = new SyvoTra.View.Preferences.settingsPage();
            break;
          case PAGE_TYPE.PERF_SYNC:
            p = new SyvoTra.View.preferences.syncFolderPage();
            break;
          // PERF_TMACHINE builds the same settingsPage class as PERF_SETTINGS. Because the cache
          // is keyed by enum value, each key still gets its own separate instance.
          case PAGE_TYPE.PERF_TMACHINE:
            p = new SyvoTra.View.Preferences.settingsPage();
            break;
          case PAGE_TYPE.PERF_MIRROR:
            p = new SyvoTra.View.Preferences.mirrorPage0();
            break;
          case PAGE_TYPE.PERF_USBTRFR1:
            p = new SyvoTra.View.functionPage.usbTransPage1();
            break;
          case PAGE_TYPE.PERF_USBTRFR1A:
            p = new SyvoTra.View.functionPage.usbTransPage1a();
            break;
          case PAGE_TYPE.PERF_BKRES0:
            p = new SyvoTra.View.Preferences.usbBkResPage0();
            break;
          case PAGE_TYPE.PERF_BKRES1:
            p = new SyvoTra.View.Preferences.usbBkResPage1();
            break;
          case PAGE_TYPE.MEMORIESPHOTO:
            p = new SyvoTra.View.functionPage.memoryPhotoPage();
            break;
          case PAGE_TYPE.MEMORIESVIDEO:
            p = new SyvoTra.View.functionPage.memoryVideoPage();
            break;
          case PAGE_TYPE.MEMORIESALBUM:
            p = new SyvoTra.View.functionPage.memoryAlbumPage();
            break;
          
          case PAGE_TYPE.IPCAM_CAMLIST:
            p = new SyvoTra.View.IPCamPage.IPCamListPage();
            break;

          case PAGE_TYPE.IPCAM_ADDCAM:
            p = new SyvoTra.View.IPCamPage.IPCamAddCameraPage();
            break;

          case PAGE_TYPE.IPCAM_MANUALADDCAM:
            p = new SyvoTra.View.IPCamPage.IPCamManualAddCameraPage();
            break;

          case PAGE_TYPE.IPCAM_AUTH:
            p = new SyvoTra.View.IPCamPage.IPCamAuthPage();
            break;

          case PAGE_TYPE.IPCAM_DURATIONSETTING:
            p = new SyvoTra.View.IPCamPage.IPCamDurationSettingPage();
            break;

          case PAGE_TYPE.IPCAM_CONTAINER:
            p = new SyvoTra.View.IPCamPage.IPCamContainerPage();
            break;
          
          case PAGE_TYPE.IPCAM_DAYBRIEF:
            p = new SyvoTra.View.IPCamPage.IPCamDayBriefPage();
            break;

          case PAGE_TYPE.IPCAM_LIVEVIEW:
            p = new SyvoTra.View.IPCamPage.IPCamLivePage();
            break;

          case PAGE_TYPE.IPCAM_HISTORY:
            p = new IPCamHistoryPage();
            break;

          case PAGE_TYPE.IPCAM_TRIM:
            p = new IPCamTrimVideoPage();
            break;

          case PAGE_TYPE.IPCAM_RENAME:
            p = new IPCamRenamePage();
            break;

          case PAGE_TYPE.IPCAM_Quality:
            p = new IPCamQualityPage();
            break;

          case PAGE_TYPE.IPCAM_SETTION:
            p = new SyvoTra.View.IPCamPage.IPCamSettingPage();
            break;

          // Unhandled types leave p null, so the method returns null and nothing is stored.
          default:
            break;
        }
        // Only a page that was actually built is cached, so an unhandled type never leaves a null
        // entry in the dictionary.
        if (p != null) {
          _pageDic[type] = p;
        }
      }
      return p;
    }

    /// <summary>
    /// Evicts the cached page for type, so the next getPageByType call constructs a new instance
    /// with fresh state. Calling it for a type with no cached page does nothing. It only removes
    /// the dictionary entry; anyone still holding the old page object keeps it.
    /// </summary>
    public void removePage(PAGE_TYPE type) {
      Page p = _pageDic.ContainsKey(type) ? _pageDic[type] : null;
      if (p != null) {
        _pageDic.Remove(type);
      }
    }
  }

}
