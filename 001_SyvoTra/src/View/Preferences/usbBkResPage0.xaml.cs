/*
 * A page whose back button returns to the page pageManager gives for PREFERENCES, navigating from
 * a queued Dispatcher call rather than inside the click handler.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace SyvoTra.View.Preferences
{
    /// <summary>
    /// usbBkResPage0.xaml 的交互逻辑
    /// </summary>
    public partial class usbBkResPage0 : Page
    {
        public usbBkResPage0()
        {
            InitializeComponent();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {

        }

        private void prevPage_click(object sender, RoutedEventArgs e)
        {
            navPrefEntryPage();
        }

        private void navPrefEntryPage()
        {
            // BeginInvoke queues the lookup and navigation, so they run after the click handler
            // has returned rather than during the event.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                Page pp = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.PREFERENCES);
                NavigationService.Navigate(pp);
            }));
        }
    }
}
