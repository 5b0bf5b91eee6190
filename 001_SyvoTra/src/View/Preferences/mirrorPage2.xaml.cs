/*
 * Code-behind for a mirroring step that receives device info, and optionally an encoded SN and a
 * key, and stores them on its view model. When the view model raises its page-3 event, the page
 * forwards the same three values to mirrorPage3; its page-0 event and the cancel button return to
 * the first mirroring page.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace SyvoTra.View.Preferences
{
    public partial class mirrorPage2 : Page
    {
        #region Multiple page constructor
        /// <summary>
        /// With only device info, the code and key stored on the view model are null.
        /// </summary>
        public mirrorPage2(CommonClass.FCInfo mirrorDevInfo)
        {
            InitializeComponent();
            initialize(mirrorDevInfo, null, null);
        }
        public mirrorPage2(CommonClass.FCInfo mirrorDevInfo, string esn, string key)
        {
            InitializeComponent();
            initialize(mirrorDevInfo, esn, key);
        }
        #endregion
        void initialize(CommonClass.FCInfo mDevInfo, string esn, string key)
        {
            // With no DataContext, the passed values are dropped and no navigation handlers are
            // attached.
            if (this.DataContext != null)
            {
                ViewModel.mirrorPage2ViewModel vm = (ViewModel.mirrorPage2ViewModel)this.DataContext;
                if (vm != null)
                {
                    vm.unclaimFCInfo = mDevInfo;                // unclaimFCInfo from mirrorPage1.xaml.cs
                    vm._esn = esn;
                    vm._key = key;
                    vm.navMirrorPage0EventHandler += navMirrorFirstPage;
                    vm.navMirrorPage3EventHandler += navMirrorPage3;
                }
            }
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {

        }

        private void cancel_Click(object sender, RoutedEventArgs e)
        {
            navMirrorFirstPage();
        }

        #region navigation condition
        private void navMirrorFirstPage()
        {
            Dispatcher.BeginInvoke((Action)delegate ()
            {
                Page pageBack = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.PERF_MIRROR);
                NavigationService.Navigate(pageBack);
            });
        }

        private void navMirrorPage3()
        {
            Dispatcher.BeginInvoke((Action)delegate ()
            {
                ViewModel.mirrorPage2ViewModel vm = (ViewModel.mirrorPage2ViewModel)this.DataContext;
                mirrorPage3 mp3 = new mirrorPage3(vm.unclaimFCInfo, vm._esn, vm._key);
                // If the page is no longer hosted in a navigator when the queued delegate runs,
                // NavigationService is null and the navigation is skipped.
                if (NavigationService != null)
                {
                    NavigationService.Navigate(mp3);
                }
            });
        }
        #endregion
    }
}
