/*
 * Code-behind that ties the home page to a homePageViewModel taken from its DataContext. The view
 * model raises two navigation events, and the page turns them into NavigationService navigations
 * to pages that pageManager looks up by type. Load and unload switch the view model's event
 * hookups on and off through addEvent. Size changes feed layout values back to the view model: a
 * center X, a property-change notice for the second member grid, and whether each "more members"
 * control is visible. Every handler uses vm, so the DataContext must already be a
 * homePageViewModel when InitializeComponent returns.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SyvoTra.ViewModel;
using SyvoTra.Model;

namespace SyvoTra.View.functionPage
{
    /// <summary>
    /// homePage.xaml 的互動邏輯
    /// </summary>
    public partial class homePage : Page
    {
        homePageViewModel vm;
        /// <summary>
        /// This is false when the constructor runs, so initialize always runs once for each
        /// instance.
        /// </summary>
        private bool bInit = false;

        public homePage()
        {
            InitializeComponent();
            if (!bInit)
            {
                this.initialize();
            }
        }

        private void initialize()
        {
            if (this.DataContext != null)
            {
                // The cast throws InvalidCastException if the XAML sets any other DataContext
                // type.
                vm = (homePageViewModel)this.DataContext;
                if (vm != null)
                {
                    vm.navSettingEventHandler += new homePageViewModel.navSettingHandler(navSettingPage);
                    vm.navSupportEventHandler += new homePageViewModel.navSupportHandler(navSupportPage);
                }
            }
            bInit = true;
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // addEvent is called with true on load and false on unload, so the view model's
            // hookups stay active only while the page is loaded.
            vm.addEvent(true);
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            vm.addEvent(false);
        }

        public void reloadPage()
        {
            vm.reloadPage();
        }
        private void gd_gen2_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The center is half the grid's new width, for example 800 becomes 400, and
            // updateCapacityUI then redraws using it.
            vm.center.X = e.NewSize.Width / 2;
            vm.updateCapacityUI();
        }

        private void navSettingPage()
        {
            var p = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.PERF_SETTINGS);
            this.NavigationService.Navigate(p);
        }

        private void navSupportPage()
        {
            var p = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.HELP);
            // The main page's active background is cleared after the navigation to the help page,
            // and only then does the feedback dialog open on that help page.
            this.NavigationService.Navigate(p);
            ((mainPage2)pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.MAINPAGE)).clearMainPageActiveBG();
            // Casting null yields null, so the check below covers a null lookup result; any other
            // page type would throw here.
            helpPage v = (helpPage)p;
            if (v != null)
            {
                v.showSendfeedbacksDailog();
            }
        }

        private void Page_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            vm.RaisePropertyChanged("visGD2Member");
        }

        private void member2_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The 30 is added before dividing by the 135-pixel slot. For example, ActualWidth 510
            // gives 540 / 135 = 4.0. With 3 members, 4.0 > 3 and the "more" control collapses.
            // With 4 members, 4.0 > 4 is false and it shows.
            double width = member2.ActualWidth + 30;
            int itemWidth = 135;//user icon width = 115 , margin 20
            if (vm.memberlist2 == null)
            {
                vm.visMoreMember2 = Visibility.Collapsed;
            }
            else
            {
                if ((width / itemWidth) > vm.memberlist2.Count)
                {
                    vm.visMoreMember2 = Visibility.Collapsed;
                }
                else
                {
                    vm.visMoreMember2 = Visibility.Visible;
                }
            }

        }

        private void btnMoreMember_Click(object sender, RoutedEventArgs e)
        {
            var p = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.MEMBERS);
            this.NavigationService.Navigate(p);
        }

        private void member1_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Same rule as member2_SizeChanged, applied to the first member list and its own
            // "more" control.
            double width = member1.ActualWidth + 30;
            int itemWidth = 135;//user icon width = 115 , margin 20
            if (vm.memberlist1 == null)
            {
                vm.visMoreMember1 = Visibility.Collapsed;
            }
            else
            {
                if ((width / itemWidth) > vm.memberlist1.Count)
                {
                    vm.visMoreMember1 = Visibility.Collapsed;
                }
                else
                {
                    vm.visMoreMember1 = Visibility.Visible;
                }
            }
        }
    }
}
