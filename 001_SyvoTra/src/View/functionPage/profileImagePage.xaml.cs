using System;
using System.Windows;
using System.Windows.Controls;
using CommonClass;
using Newtonsoft.Json.Linq;
using SyvoTra.Helpers;
using SyvoTra.Model;
using SyvoTra.Module.Dialog;
using SyvoTra.Module.httpAPI;
using SyvoTra.ViewModel;

namespace SyvoTra.View.functionPage
{
    /// <summary>
    /// Changes the signed-in user's picture on the active box: the chosen image is uploaded, the
    /// cached copy is fetched again and the profile and main pages show it.
    /// </summary>
    public partial class profileImagePage : Page
    {
        private bool bInit = false;
        private Dialog dialog;

        public profileImagePage()
        {
            InitializeComponent();
            if (!bInit)
            {
                initialize();
            }
            dialog = new Dialog();
        }

        private void initialize()
        {
            if (this.DataContext != null)
            {
                var vm = (profileImagePageViewModel)this.DataContext;
                if (vm != null)
                {
                    vm.navAddeEventHandler += navAdd;
                    vm.navCancelEventHandler += navCancel;
                }
            }
            bInit = true;
        }

        private void navAdd()
        {
            if (serverInfoManager.instance.ActiveServer == null)
                return;

            Microsoft.Win32.OpenFileDialog fileDialog = new Microsoft.Win32.OpenFileDialog();
            fileDialog.Filter = "Images|*.jpg;*.jpeg;*.png;*.bmp";
            if (fileDialog.ShowDialog() != true)
                return;

            FCInfo info = serverInfoManager.instance.ActiveServer.shallowCopy();
            mainWindowHelper.instance.showBusyIndicator();
            ZendafenAPI.uploadProfileImage(info, fileDialog.FileName, (JObject jObj, System.Net.Http.Headers.HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders) =>
            {
                if (!ZendafenMisc.isUploadSuccess(jObj))
                {
                    dialog.Msg1btn(Properties.Resources.com_error, Properties.Resources.login_tryagainlater);
                    return;
                }
                imageCacheHelper.instance.downloadProfileImage(info, info.username, (jObj2, headers2, wcHeaders2) =>
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        mainWindowHelper.instance.hideBusyIndicator();
                        ((mainPage2)pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.MAINPAGE)).reloadProfileImage();
                        navCancel();
                    }));
                });
            });
        }

        /// <summary>
        /// Back to the cached profile page, shown again with the current picture.
        /// </summary>
        private void navCancel()
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                profilePage page = (profilePage)pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.PROFILE);
                page.reloadPage();
                NavigationService.Navigate(page);
            }));
        }
    }
}
