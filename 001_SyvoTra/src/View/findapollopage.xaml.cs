/*
 * Code-behind for the device search page: it connects the view model's back and list-device events
 * to navigation, posting each through the page's dispatcher.
 */
using SyvoTra.Module;
using SyvoTra.Properties;
using CefSharp;
using System;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using System.Windows;
using System.Windows.Interop;
using SyvoTra.Model;
using CefSharp.Wpf;
using SyvoTra.ViewModel;
using System.Windows.Controls;

namespace SyvoTra.View
{
    /// <summary>
    /// findApolloPage.xaml 的互動邏輯
    /// </summary>
    public partial class findApolloPage : Page
    {
        private bool bInit = false;

        public findApolloPage()
        {
            InitializeComponent();
            if (!bInit)
            {
                initialize();
            }
        }
        /// <summary>
        /// Subscribes the view model's two navigation events; nothing is wired when the DataContext
        /// is still null after InitializeComponent.
        /// </summary>
        private void initialize()
        {
            if (this.DataContext != null)
            {
                var viewmodel = (findApolloPageViewModel)this.DataContext;
                if (viewmodel != null)
                {
                    viewmodel.navBackEventHandler += this.navBack;
                    viewmodel.navListDeviceEventHandler += this.navListDevice;
                }
            }
            bInit = true;
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
        }
        /// <summary>
        /// Navigates to a newly created list page on each call rather than reusing one.
        /// </summary>
        private void navListDevice()
        {
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                NavigationService.Navigate(new listApolloPage());
            }));
        }

        /// <summary>
        /// Goes back only when the back stack has an entry.
        /// </summary>
        private void navBack()
        {
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                if (NavigationService.CanGoBack)
                {
                    NavigationService.GoBack();
                }
            }));
        }
    }
}
