using System;
using System.Windows;
using System.Windows.Controls;
using SyvoTra.Module.IPCamMgr;
using SyvoTra.ViewModel.IPCamPage;

namespace SyvoTra.View.IPCamPage
{
    /// <summary>
    /// Second step of adding a camera: its account. Once the box has added it, the camera list is
    /// read again, the new camera becomes the active one and its recording duration is set next.
    /// </summary>
    public partial class IPCamAuthPage : Page
    {
        IPCamAuthPageViewModel vm;
        string addedCamUid;

        public IPCamAuthPage()
        {
            InitializeComponent();
            vm = (IPCamAuthPageViewModel)this.DataContext;
            vm.addCameraDoneHandler += addCameraDoneHandler;
        }

        private void pageRoot_Loaded(object sender, RoutedEventArgs e)
        {
            txtCamName.Text = IPCamManager.Instance.activeUnbindedCam == null ? "" : IPCamManager.Instance.activeUnbindedCam.Name;
            pwdBox.Password = "";
        }

        private void pwdBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            vm.strPassword = pwdBox.Password;
        }

        private void okBtn_Click(object sender, RoutedEventArgs e)
        {
            if (IPCamManager.Instance.activeUnbindedCam == null)
                return;
            addedCamUid = IPCamManager.Instance.activeUnbindedCam.UID;
            vm.addCamera();
        }

        /// <summary>
        /// Raised on the reply's thread.
        /// </summary>
        private void addCameraDoneHandler()
        {
            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
            {
                IPCamManager.Instance.updateMainPageEventHandler += camListUpdatedHandler;
                IPCamManager.Instance.refreshAddedCamList();
            }));
        }

        private void camListUpdatedHandler()
        {
            IPCamManager.Instance.updateMainPageEventHandler -= camListUpdatedHandler;

            IPCamManager.Instance.clearActiveCamDevice();
            IPCamManager.Instance.setActiveCamDevice(addedCamUid);

            IPCamDurationSettingPage nextPage = (IPCamDurationSettingPage)pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.IPCAM_DURATIONSETTING);
            nextPage.isAddStep = true;
            NavigationService.Navigate(nextPage);
        }

        private void prevBtn_Click(object sender, RoutedEventArgs e)
        {
            if (NavigationService.CanGoBack)
                NavigationService.GoBack();
        }
    }
}
