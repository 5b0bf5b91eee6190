/*
 * Shows the accounts for one public cloud type and embeds a Chromium browser that is used to sign
 * in. The constructor starts CefSharp, takes the view model from the XAML DataContext, subscribes
 * to its three navigation events and gives a RequestHandler the same view model. The view model
 * then drives the page through those events. A URL shows the login page in the browser, the detail
 * event opens publicCloudDetailPage for the chosen cloud, and the go-back event returns to
 * publicCloudChoosePage. A double-click on an account either restarts login or makes that account
 * current in PublicCloudMgr and then opens the detail page.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using SyvoTra.Model;
using SyvoTra.Module.Dialog;
using SyvoTra.ViewModel.Preferences;
using SyvoTra.Helpers;
using SyvoTra.Module.PublicCloudMgr;
using CefSharp;
using CefSharp.Wpf;
using Alphaleonis.Win32.Filesystem;
using ZetaLongPaths;
using System.Reflection;

namespace SyvoTra.View.Preferences
{
    /// <summary>
    /// publicCloudAccountPage.xaml 的互動邏輯
    /// </summary>
    public partial class publicCloudAccountPage : Page
    {
        /// <summary>
        /// Comes from the DataContext that InitializeComponent sets up. The event handlers and the
        /// RequestHandler all share this one instance.
        /// </summary>
        private publicCloudAccountPageViewModel vm = null;
        /// <summary>
        /// Set by the caller and copied into the view model. NavDetailViewEventHandler uses it to
        /// choose which detail page to open.
        /// </summary>
        private CloudType cloudType;
        private Dialog dialog = new Dialog();

        public publicCloudAccountPage(CloudType type)
        {
            cloudType = type;

            // The locales folder and the browser subprocess path are both built from the directory
            // of the executing assembly, so the CefSharp files must sit next to it.
            CefSettings cefSetting = new CefSettings();
            string cefSubFolder = ZlpPathHelper.GetDirectoryPathNameFromFilePath(Assembly.GetExecutingAssembly().Location);
            cefSetting.LocalesDirPath = Directory.GetParent(Assembly.GetExecutingAssembly().Location) + "\\locales"; //取得Cef的位置
            cefSetting.BrowserSubprocessPath = cefSubFolder + "\\CefSharp.BrowserSubprocess.exe";

            // Any exception from Cef.Initialize is discarded and construction continues. Every new
            // instance of this page runs this call again, including those created by the choose
            // and detail pages.
            try {
                Cef.Initialize(cefSetting, false, null);
            }
            catch {
            }
            InitializeComponent();

            // cloudType is set before RaisePropertyChanged, so bindings on cloudTitle re-read the
            // title with the new type.
            if (this.DataContext != null)
            {
                vm = ((publicCloudAccountPageViewModel)this.DataContext);
                vm.navWebViewEventHandler += new publicCloudAccountPageViewModel.navWebViewHandler(NavWebViewEventHandler);
                vm.navDetailViewEventHandler += new publicCloudAccountPageViewModel.navDetailViewHandler(NavDetailViewEventHandler);
                vm.navGoBackEventHandler += new publicCloudAccountPageViewModel.navGoBackHandler(NavGoBackEventHandler);
                vm.cloudType = cloudType;
                vm.RaisePropertyChanged("cloudTitle");
                // The page starts with the browser hidden and pointed at about:blank, which also
                // clears cookies through NavWebViewEventHandler.
                hideWebBrowser();
            }

            // The request handler gets the same view model, so requests seen by the browser can
            // reach it.
            RequestHandler reHandler = new RequestHandler();
            reHandler.vm = vm;
            mWebBrowser.RequestHandler = reHandler;
        }

        /// <summary>
        /// Checks accounts for the type stored in the view model, which the constructor copied from
        /// the page argument.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            vm.checkAccount(vm.cloudType);
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Builds a fresh choose page instead of going back in the navigation history.
        /// </summary>
        private void prevPage_click(object sender, RoutedEventArgs e)
        {
            this.NavigationService.Navigate(new publicCloudChoosePage());
        }

        private void btnAdd_Click(object sender, RoutedEventArgs e)
        {
            vm.login();
        }

        /// <summary>
        /// sender is cast directly to ListViewItem, and only AccountItem content is acted on.
        /// </summary>
        protected void HandleDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (sender != null)
            {
                ListViewItem item = (ListViewItem)sender;
                if (item.Content != null)
                {
                    if(item.Content is AccountItem)
                    {
                        AccountItem itemContent = (AccountItem)item.Content;
                        // The add-account entry is a placeholder row and has no account to open.
                        if(itemContent.isAddAccount == true)
                        {
                            return;
                        }

                        // An account whose status is exactly "reauth" needs a new sign-in instead
                        // of the detail view.
                        if(itemContent.AccStatus == "reauth")
                        {
                            vm.login();
                        }
                        else
                        {
                            // The detail page and its StatusTemplateSelector read PublicCloudMgr's
                            // current account, so it must be set before navigating.
                            PublicCloudMgr.Instance.setCurrentAccount(itemContent.Email);
                            NavDetailViewEventHandler();
                        }

                    }                    
                }
            }
        }

        /// <summary>
        /// Url may be a string or a Uri. Any other type leaves the browser address unchanged,
        /// though cookies are still cleared. The work is posted to the dispatcher so the view model
        /// may raise this event from any thread.
        /// </summary>
        private void NavWebViewEventHandler(object Url)
        {
            Application.Current.Dispatcher.BeginInvoke(
                   new Action(
                              delegate ()
                              {
                                  //每次導回到login browser時先清除所有cookie,避免影響登入判斷
                                  Cef.GetGlobalCookieManager().DeleteCookies("", "", null);

                                  if (Url is string)
                                  {
                                      mWebBrowser.Address = (string)Url;
                                  }
                                  else if (Url is Uri)
                                  {
                                      mWebBrowser.Address = Url.ToString();
                                  }                                
                          }
                      ));
        }

        /// <summary>
        /// The busy indicator is hidden at once on the calling thread, while the navigation itself
        /// is queued on the UI dispatcher.
        /// </summary>
        private void NavGoBackEventHandler()
        {
            mainWindowHelper.instance.hideBusyIndicator();
            //新增完成後回到搜尋點
            Application.Current.Dispatcher.BeginInvoke(
                    new Action(
                               delegate ()
                               {
                                   this.NavigationService.Navigate(new publicCloudChoosePage());
                               }
                       ));
        }

        

        /// <summary>
        /// Only GoogleDrive and DropBox have a detail page. For any other type nothing is
        /// navigated, but the browser is still hidden. hideWebBrowser runs inside the same queued
        /// action, after Navigate is requested.
        /// </summary>
        private void NavDetailViewEventHandler()
        {
            //成功新增account後導回搜尋點
            Application.Current.Dispatcher.BeginInvoke(
                    new Action(
                               delegate ()
                               {
                                   if(cloudType == CloudType.GoogleDrive)
                                   {
                                       this.NavigationService.Navigate(new publicCloudDetailPage(CloudType.GoogleDrive));
                                   }
                                   else if(cloudType == CloudType.DropBox)
                                   {
                                       this.NavigationService.Navigate(new publicCloudDetailPage(CloudType.DropBox));
                                   }
                                   
                                   hideWebBrowser();
                               }
                       ));
        }

        /// <summary>
        /// Clears the view model's visibility flag and then blanks the browser, so a later login
        /// starts from about:blank with no cookies.
        /// </summary>
        private void hideWebBrowser()
        {
            vm.WebViewVisible = false;
            NavWebViewEventHandler("about:blank");

        }
    }

    /// <summary>
    /// Picks the list template per item: the add-account placeholder gets its own template and
    /// every other account gets the normal one. Each item is cast directly to AccountItem.
    /// </summary>
    public class accountDataTemplateSelector : DataTemplateSelector
    {
        public DataTemplate addAccountTemplate { get; set; }
        public DataTemplate normalAccountTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (((AccountItem)item).isAddAccount)
            {
                return addAccountTemplate;
            }
            else
            {
                return normalAccountTemplate;
            }
        }
    }
}
