/*
 * Code-behind for a help page. Four buttons each log a line to the console and then either open
 * one of two fixed web addresses through Process.Start or show a modal dialog that is owned by and
 * centered on the application's main window. On every load, the feedback border is shown only when
 * an active server record exists and its username is "owner". A back button steps back through the
 * hosting NavigationService.
 */
using SyvoTra.Model;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace SyvoTra.View.functionPage
{
    /// <summary>
    /// helpPage.xaml 的互動邏輯
    /// </summary>
    public partial class helpPage : Page
    {
        /// <summary>
        /// Both addresses go unchanged to Process.Start, which opens them with the system's handler
        /// for that address.
        /// </summary>
        private static string SUPPORT_URL = "https://support.vendor.example/";
        private static string WEBSITE_URL = "http://www.vendor.example/product";
        public helpPage()
        {
            InitializeComponent();
        }
        private void openSupportUrl()
        {
            System.Diagnostics.Process.Start(SUPPORT_URL);
        }

        /// <summary>
        /// Public because homePage calls it right after navigating here, so the feedback dialog can
        /// open without a button click.
        /// </summary>
        public void showSendfeedbacksDailog()
        {
            dialog.sendServiceReportDialog infoDialog = new dialog.sendServiceReportDialog();
            // With the main window as Owner and CenterOwner, the dialog is placed over the main
            // window, and ShowDialog blocks until the user closes it.
            infoDialog.Owner = System.Windows.Application.Current.MainWindow;
            infoDialog.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            infoDialog.ShowDialog();
        }
        private void showLegalPage()
        {
            dialog.legalPrivacyDialog infoDialog = new dialog.legalPrivacyDialog();
            infoDialog.Owner = System.Windows.Application.Current.MainWindow;
            infoDialog.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            infoDialog.ShowDialog();
        }
        private void openWebsiteUrl()
        {
            System.Diagnostics.Process.Start(WEBSITE_URL);
        }

        private void SupportBtn_Click(object sender, RoutedEventArgs e)
        {
            Console.WriteLine("Open HELP_Support Page");
            openSupportUrl();
        }
        private void SendfeedbacksBtn_Click(object sender, RoutedEventArgs e)
        {
            Console.WriteLine("open HELP_Sendfeedbacks Dialog");
            showSendfeedbacksDailog();
        }
        private void LegalBtn_Click(object sender, RoutedEventArgs e)
        {
            Console.WriteLine("Navigate to HELP_Legal Page");
            showLegalPage();
        }
        private void WebsiteBtn_Click(object sender, RoutedEventArgs e)
        {
            Console.WriteLine("Open HELP_Website Page");
            openWebsiteUrl();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // This check has to come first, because the username test below dereferences
            // ActiveServer.
            if(serverInfoManager.instance.ActiveServer == null)
            {
                bd_feedback.Visibility = Visibility.Collapsed;
                return;
            }

            if (serverInfoManager.instance.ActiveServer.username != "owner")
            {
                bd_feedback.Visibility = Visibility.Collapsed;
                return;
            }
            // Visibility is set on every load, so a border collapsed on an earlier load appears
            // again once the conditions hold.
            bd_feedback.Visibility = Visibility.Visible;
        }

        private void prevBtn_Click(object sender, RoutedEventArgs e)
        {
            // NavigationService.GoBack throws InvalidOperationException when there is no back
            // entry, so the call is guarded.
            if (this.NavigationService.CanGoBack)
            {
                this.NavigationService.GoBack();
            }
        }
    }
}
