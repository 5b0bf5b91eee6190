/*
 * Code-behind for a page that searches for unclaimed devices and lists up to four of them for the
 * user to choose from. On load it prepares device info, shows the manual-entry button when
 * apolloGen is above 1, and starts the search on the view model. The view model answers through
 * events: showUnclaimList fills fixed named slots from UnclaimDevList, disableStartBtn turns off
 * Next, and two more events trigger navigation. Choosing a radio button stores its slot index in
 * UnclaimDevIdx. The manual button opens mirrorPage1, cancel goes back to the first page, and the
 * page-2 event opens mirrorPage2 with the view model's info, code and key.
 */
using SyvoTra.Model;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace SyvoTra.View.Preferences
{
    public partial class mirrorPage1Search : Page
    {
        #region Single page constructors
        public mirrorPage1Search()
        {
            InitializeComponent();
            initialize();
        }
        #endregion

        void initialize()
        {
            if (this.DataContext != null)
            {
                // The cast throws if the DataContext is of another type; with no DataContext, no
                // events are wired and search results never reach the page.
                ViewModel.mirrorPage1SearchViewModel vm = (ViewModel.mirrorPage1SearchViewModel)this.DataContext;
                if (vm != null)
                {
                    vm.showUnclaimApolloListEventHandler += showUnclaimList;
                    vm.noUnclaimApolloEventHandler += disableStartBtn;
                    vm.navMirrorPage0EventHandler += navMirrorFirstPage;
                    vm.navMirrorPage2EventHandler += navMirrorPage2;
                }
            }
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            ViewModel.mirrorPage1SearchViewModel vm = (ViewModel.mirrorPage1SearchViewModel)this.DataContext;
            vm.initUnclaimFCInfo();
            // With apolloGen at 1 or less, the manual button keeps whatever visibility the XAML
            // gives it.
            if (vm.apolloGen > 1)
                btnFindManually.Visibility = Visibility.Visible;
            // The search starts only after initUnclaimFCInfo, and its results arrive through the
            // events wired in initialize.
            vm.findUnclaimDev();
        }

        private void ApoDevRadioBtn_CheckedChanged(object sender, EventArgs e)
        {
            // Next is enabled for any checked change, including one from a name that matches no
            // slot.
            NextBtn.IsEnabled = true;
            string name = ((RadioButton)sender).Name;
            ViewModel.mirrorPage1SearchViewModel vm = (ViewModel.mirrorPage1SearchViewModel)this.DataContext;
            // Slot names map to indices 0 to 3 in the same order showUnclaimList fills them, so
            // ApoDev2RadioBtn sets index 2, which is the third entry of UnclaimDevList.
            if (name == "ApoDev0RadioBtn")
            {
                vm.UnclaimDevIdx = 0;
                Console.WriteLine("1st unclaim Apollo selected");
            }
            else if (name == "ApoDev1RadioBtn")
            {
                vm.UnclaimDevIdx = 1;
                Console.WriteLine("2nd unclaim Apollo selected");
            }
            else if (name == "ApoDev2RadioBtn")
            {
                vm.UnclaimDevIdx = 2;
                Console.WriteLine("3rd unclaim Apollo selected");
            }
            else if (name == "ApoDev3RadioBtn")
            {
                vm.UnclaimDevIdx = 3;
                Console.WriteLine("4th unclaim Apollo selected");
            }
            else
                Console.WriteLine("WTH, Mucky finger you have");
        }

        private void cancel_Click(object sender, RoutedEventArgs e)
        {
            navMirrorFirstPage();
        }

        private void disableStartBtn()
        {
            NextBtn.IsEnabled = false;
        }

        private void showUnclaimList()
        {
            // With no active server the method returns before touching the slots, so nothing is
            // shown and Next keeps its current state.
            if (serverInfoManager.instance.ActiveServer == null)
                return;
            ViewModel.mirrorPage1SearchViewModel vm = (ViewModel.mirrorPage1SearchViewModel)this.DataContext;

            int idx = 0;
            foreach (ViewModel.mirrorPage1SearchViewModel.unclaimDev dv in vm.UnclaimDevList)
            {
                // Only four slots exist, so a fifth device and any after it are not shown.
                if (idx > 3) break;
                string tmpStr = "ApoDevStr" + idx.ToString();
                // Each slot's controls are found by name, built from a prefix and the slot index.
                TextBlock tb = (TextBlock)this.FindName(tmpStr);
                tb.Text = dv.sn;
                tmpStr = "spApoDev" + idx.ToString();
                StackPanel sp = (StackPanel)this.FindName(tmpStr);
                sp.Visibility = Visibility.Visible;
                tmpStr = "icon" + idx.ToString();
                Image iconImage = (Image)this.FindName(tmpStr);
                BitmapImage imgIcon = new BitmapImage();
                imgIcon.BeginInit();
                // modelID 1 gets one icon image, and every other model gets the second.
                if (serverInfoManager.instance.ActiveServer.modelID == 1)
                    imgIcon.UriSource = new Uri("pack://application:,,,/SyvoTra;component/resource/Image/apollo47.png");
                else
                    imgIcon.UriSource = new Uri("pack://application:,,,/SyvoTra;component/resource/Image/apollo47b.png");
                imgIcon.EndInit();
                iconImage.Source = imgIcon;
                idx++;
            }
            // Slots left over are collapsed; with two devices found, slots 2 and 3 are hidden.
            for (int i = idx; i < 4; i++)
            {
                string tmpStr = "spApoDev" + i.ToString();
                StackPanel sp = (StackPanel)this.FindName(tmpStr);
                sp.Visibility = Visibility.Collapsed;
            }
            // The list header and panel are made visible only when at least one device was placed;
            // they are not hidden here when none was.
            if (idx > 0)
                setspDestListVisbility(Visibility.Visible);
            // Next is turned off after each refresh, so a radio selection is needed before going
            // on.
            NextBtn.IsEnabled = false;
        }

        private void findManually_Click(object sender, RoutedEventArgs e)
        {
            navMirrorPage1();
        }

        #region common function
        private void setspDestListVisbility(Visibility type)
        {
            spDestListTtl.Visibility = type;
            spDestApoList.Visibility = type;
        }
        #endregion

        #region navigation codnition
        private void navMirrorFirstPage()
        {
            Dispatcher.BeginInvoke((Action)delegate ()
            {
                Page pageBack = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.PERF_MIRROR);
                NavigationService.Navigate(pageBack);
            });
        }

        private void navMirrorPage1()
        {
            Dispatcher.BeginInvoke((Action)delegate ()
            {
                // A fresh manual-entry page is built, and its own constructor wires its view
                // model.
                mirrorPage1 temp = new mirrorPage1();
                NavigationService.Navigate(temp);
            });
        }

        private void navMirrorPage2()
        {
            Dispatcher.BeginInvoke((Action)delegate ()
            {
                // The info, code and key are read when the delegate runs, not when the event was
                // raised.
                ViewModel.mirrorPage1SearchViewModel vm = (ViewModel.mirrorPage1SearchViewModel)this.DataContext;
                mirrorPage2 mp2 = new mirrorPage2(vm.unclaimFCInfo, vm.esnCode, vm.randomKey);
                NavigationService.Navigate(mp2);
            });
        }
        #endregion
    }
}
