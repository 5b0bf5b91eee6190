/*
 * Gates the start of mirror setup on four checkboxes and then routes the user onward. Each
 * checkbox handler stores its box's state in a matching flag and re-checks all four, so the start
 * button is enabled only while every flag is true. On start, a true result from
 * SettingMgrUtil.isNewFW() shows a modal warning that can lead to the settings page; otherwise the
 * mirror search page opens. All navigation is queued on the page's dispatcher.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;

using SyvoTra.Module.SettingMgr;
using SyvoTra.View.dialog;

namespace SyvoTra.View.Preferences
{
    /// <summary>
    /// Interaction logic for mirrorPage0.xaml
    /// </summary>
    public partial class mirrorPage0 : Page
    {
        /// <summary>
        /// The four flags start false, so checkAllCon keeps the start button disabled until each
        /// matching checkbox has raised its handler with IsChecked true.
        /// </summary>
        private bool con1Uncliam = false;
        private bool con1Capacity = false;
        private bool con1PowerNt = false;
        private bool con2ContPwr = false;

        public mirrorPage0()
        {
            this.InitializeComponent();
        }

        #region PRIVATE

        void Page_Loaded(object sender, RoutedEventArgs e)
        {

        }
        private void prevPage_click(object sender, RoutedEventArgs e)
        {
            this.navPrefEntryPage();
        }

        private void con1Uncliam_Checked(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, so comparing with true treats both false and the
            // indeterminate null state as unset.
            if (((CheckBox)sender).IsChecked == true)
            {
                con1Uncliam = true;
            }
            else
            {
                con1Uncliam = false;
            }
            // Re-checking after every change keeps the button in step with the latest flag,
            // whether it was just set or cleared.
            checkAllCon();
        }

        private void con1Capacity_Checked(object sender, RoutedEventArgs e)
        {
            if (((CheckBox)sender).IsChecked == true)
            {
                con1Capacity = true;
            }
            else
            {
                con1Capacity = false;
            }
            checkAllCon();
        }

        private void con1PowerNt_Checked(object sender, RoutedEventArgs e)
        {
            if (((CheckBox)sender).IsChecked == true)
            {
                con1PowerNt = true;
            }
            else
            {
                con1PowerNt = false;
            }
            checkAllCon();
        }

        private void con2ContPwr_Checked(object sender, RoutedEventArgs e)
        {
            if (((CheckBox)sender).IsChecked == true)
            {
                con2ContPwr = true;
            }
            else
            {
                con2ContPwr = false;
            }
            checkAllCon();

        }

        private void checkAllCon()
        {
            // All four must hold; for example, with three boxes ticked and con2ContPwr false, the
            // else branch disables the button again.
            if (con1Uncliam && con1Capacity && con1PowerNt && con2ContPwr)
            {
                Console.WriteLine("Good to go next step2");
                StartBtn.IsEnabled = true;
            }
            else
            {
                StartBtn.IsEnabled = false;
            }
        }

        private void start_Click(object sender, RoutedEventArgs e)
        {
            // When this reports true the search page is not opened and the user gets the warning
            // dialog instead.
            if (SettingMgrUtil.isNewFW())
            {
                // ShowDialog blocks until the dialog closes and returns a nullable result, and the
                // dialog is centred over the main window, its owner.
                bool? res = new messageDialog(Properties.Resources.com_warning, Properties.Resources.more_mirror_upgradefw) { Owner = Application.Current.MainWindow, WindowStartupLocation = WindowStartupLocation.CenterOwner }.ShowDialog();
                // Only an explicit true result leads to the settings page, while false or null
                // leaves the user on this page.
                if (res == true)
                {
                    navSettingsPage();
                }
            }
            else
            {
                navMirrorPage1Search();
            }
        }

        private void navPrefEntryPage()
        {
            // BeginInvoke queues the navigation to run after the current handler returns, rather
            // than navigating inside it.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                // The preferences page is looked up from pageManager by type, while the search
                // page below is built new on each start.
                Page prefEntryPage = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.PREFERENCES);

                NavigationService.Navigate(prefEntryPage);
            }));
        }

        private void navMirrorPage1Search()
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                mirrorPage1Search mPage1Search = new mirrorPage1Search();

                NavigationService.Navigate(mPage1Search);
            }));
        }

        private void navSettingsPage()
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                Page settingsPage = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.PERF_SETTINGS);

                NavigationService.Navigate(settingsPage);
            }));
        }

        #endregion
        #region UI event
        private void sp_WhatisMirror_MouseEnter(object sender, MouseEventArgs e)
        {
            // Closing an already open popup before reopening it means each mouse entry sets IsOpen
            // from false to true.
            if (popupWhatisMirror.IsOpen)
            {
                popupWhatisMirror.IsOpen = false;
            }
            popupWhatisMirror.IsOpen = true;
        }
        private void sp_WhatisMirror_MouseLeave(object sender, MouseEventArgs e)
        {
            popupWhatisMirror.IsOpen = false;
        }
        #endregion
    }
}
