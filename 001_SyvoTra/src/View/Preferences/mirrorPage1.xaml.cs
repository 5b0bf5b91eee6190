/*
 * Code-behind for a page where the user types an SN and key by hand to start mirroring. If a
 * DataContext exists once the constructor runs, the page subscribes its navigation methods to the
 * view model's events. On load it asks the view model to prepare device info. The start button is
 * enabled only while the SN is 12 characters and the key is 7. On start it encodes the SN, fills
 * the device info and stores the code and key on the view model, then opens mirrorPage2 with them.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SyvoTra.View.Preferences
{
    public partial class mirrorPage1 : Page
    {
        public mirrorPage1()
        {
            InitializeComponent();
            // This must run after InitializeComponent, because only a DataContext that exists by
            // then is seen; when it is null, no handlers are attached and view model events will
            // not move the page.
            initialize();
        }

        void initialize()
        {
            if (this.DataContext != null)
            {
                // The direct cast throws InvalidCastException if the DataContext is of another
                // type.
                ViewModel.mirrorPage1ViewModel vm = (ViewModel.mirrorPage1ViewModel)this.DataContext;
                if (vm != null)
                {
                    vm.navMirrorPage0EventHandler += navMirrorFirstPage;
                    vm.navMirrorPage2EventHandler += navMirrorPage2;
                }
            }
        }

        /// <summary>
        /// Loaded can fire on each visit to the page, so the device info is prepared again every
        /// time the page is shown.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            ((ViewModel.mirrorPage1ViewModel)this.DataContext).initUnclaimFCInfo();                 // fill up FCinfo with device infomation
        }

        private void txtKey_GotFocus(object sender, RoutedEventArgs e)
        {
            txtKey.Tag = "";
        }

        private void txtKey_LostFocus(object sender, RoutedEventArgs e)
        {
            // The key field's Tag is set back to the login_key resource whenever focus leaves,
            // even if text has been typed.
            txtKey.Tag = Properties.Resources.login_key; // input key
        }

        private void txtSN_GotFocus(object sender, RoutedEventArgs e)
        {
            txtSN.Tag = "";
        }

        private void txtSN_LostFocus(object sender, RoutedEventArgs e)
        {
            txtSN.Tag = Properties.Resources.com_sn;    //input SN
        }

        protected void txtKey_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Both text boxes run the same check on every change, so the start button always
            // reflects the current lengths of both fields.
            checkInputValidate();
        }

        private void txtSN_TextChanged(object sender, TextChangedEventArgs e)
        {
            checkInputValidate();
        }

        private void autoSearch_Click(object sender, RoutedEventArgs e)
        {
            //Search SN and KEY Automatically 
            navMirrorPage1Search();
        }

        private void start_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.mirrorPage1ViewModel vm = (ViewModel.mirrorPage1ViewModel)this.DataContext;
            // The SN is read from the text box at click time; the encoded result is assigned to
            // the view model only after fillupFCInfo has run.
            string esnCode = vm.encodeSN(txtSN.Text);
            vm.fillupFCInfo(txtSN.Text);
            vm.esnCode = esnCode;
            vm.randomKey = txtKey.Text;
            // navMirrorPage2 reads unclaimFCInfo, esnCode and randomKey back from the view model
            // inside a deferred delegate, so all three must be set before this call.
            navMirrorPage2();
        }

        #region private user functions
        /// <summary>
        /// 모든 영역이 유효성 체크가 완료되었는지 판단하여 시작버튼 상태 갱신.
        /// </summary>
        private void checkInputValidate()
        {
            // Only lengths are checked, not characters: a 12-character SN with a 6-character key
            // leaves the button disabled.
            if (txtSN.Text.Length == 12 && txtKey.Text.Length == 7)
                StartBtn.IsEnabled = true;
            else
                StartBtn.IsEnabled = false;
        }
        #endregion

        #region navigation condition
        private void navMirrorFirstPage()
        {
            // BeginInvoke queues the navigation on the page's dispatcher instead of running it
            // inline, so the caller returns before the page changes.
            Dispatcher.BeginInvoke((Action)delegate ()
            {
                // The first mirroring page is obtained from pageManager by type rather than
                // constructed here.
                Page pageBack = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.PERF_MIRROR);
                NavigationService.Navigate(pageBack);
            });
        }

        private void navMirrorPage1Search()
        {
            Dispatcher.BeginInvoke((Action)delegate ()
            {
                // A new search page is built on every call.
                mirrorPage1Search temp = new mirrorPage1Search();
                NavigationService.Navigate(temp);
            });
        }

        private void navMirrorPage2()
        {
            Dispatcher.BeginInvoke((Action)delegate ()
            {
                ViewModel.mirrorPage1ViewModel vm = (ViewModel.mirrorPage1ViewModel)this.DataContext;
                mirrorPage2 mp2 = new mirrorPage2(vm.unclaimFCInfo, vm.esnCode, vm.randomKey);
                NavigationService.Navigate(mp2);
            });
        }
        #endregion

        private void sp_whereissnkey_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The help dialog is modal and centred on the main window; ShowDialog blocks until it
            // closes, and its result is ignored.
            dialog.manualFindDialog findDialog = new dialog.manualFindDialog();
            findDialog.Owner = Application.Current.MainWindow;
            findDialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            findDialog.ShowDialog();
        }
    }
}
