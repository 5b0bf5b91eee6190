/*
 * Page where the user enters a validation code. The constructor stores device info, the encoded SN
 * and the key on the view model, and wires its page-4 and page-0 events to navigation. The next
 * button passes the typed text to checkValidateCode, and the view model then decides the outcome
 * through its events. The resend button first asks for confirmation in a modal dialog. Going on to
 * mirrorPage4 passes only the device info.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using SyvoTra.View;
using CommonClass;
using SyvoTra.View.dialog;

namespace SyvoTra.View.Preferences
{
    /// <summary>
    /// mirrorPage3.xaml에 대한 상호 작용 논리
    /// </summary>

    public partial class mirrorPage3 : Page
    {
        #region single page constructor
        public mirrorPage3(FCInfo mirrorDevInfo)
        {
            InitializeComponent();
            initialize(mirrorDevInfo, null, null);
        }
        public mirrorPage3(FCInfo mirrorDevInfo, string esn, string key)
        {
            InitializeComponent();
            initialize(mirrorDevInfo, esn, key);
        }
        
        #endregion

        /// <summary>
        /// The same null-DataContext rule as on the earlier pages applies: with none, the values
        /// are lost and no events are wired.
        /// </summary>
        void initialize(FCInfo mDevInfo, string esn, string key)
        {
            if (this.DataContext != null)
            {
                ViewModel.mirrorPage3ViewModel vm = (ViewModel.mirrorPage3ViewModel)this.DataContext;
                if (vm != null)
                {
                    vm.unclaimFCInfo = mDevInfo;                // unclaimFCInfo from mirrorPage1.xaml.cs
                    vm._esn = esn;
                    vm._key = key;
                    vm.navMirrorPage4EventHandler += navMirrorPage4;
                    vm.navMirrorPage0EventHandler += navMirrorFirstPage;
                }
            }
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void sendAgain_Click(object sender, RoutedEventArgs e)
        {
            string title = Properties.Resources.login_notgetcode;
            string body = Properties.Resources.login_checkspam;
            string yes = Properties.Resources.login_sendagain;
            string no = Properties.Resources.com_close;
            messageDialog dlg = new messageDialog(title, body, yes, no, true);
            dlg.Owner = Application.Current.MainWindow;
            dlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // ShowDialog returns a nullable bool; only an explicit false skips the resend, so true
            // or null goes on to sendAgain.
            System.Nullable<bool> result = dlg.ShowDialog();
            if (result == false)
                return;
            ((ViewModel.mirrorPage3ViewModel)this.DataContext).sendAgain();
        }

        private void validateCodeTxt_GotFocus(object sender, RoutedEventArgs e)
        {
            // The Tag is emptied on focus, and losing focus does not put it back.
            validateCodeTxt.Tag = "";
        }

        private void validateCodeTxt_LostFocus(object sender, RoutedEventArgs e)
        {

        }

        private void next_Click(object sender, RoutedEventArgs e)
        {
            // No length check is made here; the text is passed on as it is, and the view model
            // decides whether it is valid.
            Console.WriteLine("validateCodeTxt.Text length  =  {0}", validateCodeTxt.Text.Length);
            ((ViewModel.mirrorPage3ViewModel)this.DataContext).checkValidateCode(validateCodeTxt.Text);
        }

        private void cancel_Click(object sender, RoutedEventArgs e)
        {
            //Mirorring 처음 페이지로 이동
            navMirrorFirstPage();
        }

        #region navigation codnition
        private void navMirrorFirstPage()
        {
            Dispatcher.BeginInvoke((Action)delegate ()
            {
                Page pageBack = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.PERF_MIRROR);
                // The first page is fetched from pageManager by type, the same way as on the
                // earlier steps.
                NavigationService.Navigate(pageBack);
            });
        }

        private void navMirrorPage2()
        {
            Dispatcher.BeginInvoke((Action)delegate ()
            {
                mirrorPage2 mp2 = new mirrorPage2(((ViewModel.mirrorPage3ViewModel)this.DataContext).unclaimFCInfo);
                NavigationService.Navigate(mp2);
            });
        }

        private void navMirrorPage4()
        {
            Dispatcher.BeginInvoke((Action)delegate ()
            {
                // Only unclaimFCInfo is handed to mirrorPage4; the code and key held on this view
                // model are not passed on.
                mirrorPage4 mp4 = new mirrorPage4(((ViewModel.mirrorPage3ViewModel)this.DataContext).unclaimFCInfo);
                NavigationService.Navigate(mp4);
            });
        }
        #endregion
    }
}
