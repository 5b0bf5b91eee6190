/*
 * Lets its view model drive navigation: a sync event opens a new landing page, and a back event
 * returns to the previous journal entry. Handlers are subscribed once, right after
 * InitializeComponent, and only if the DataContext has been set by then.
 */
using System;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Navigation;

using SyvoTra.ViewModel;

namespace SyvoTra.View
{
    /// <summary>
    /// Interaction logic for selectLocalSyncFolderPage.xaml
    /// </summary>
    public partial class selectLocalSyncFolderPage : Page
    {
        private bool bInit = false;

        public selectLocalSyncFolderPage()
        {
            this.InitializeComponent();
            if (!bInit) initialize();
        }

        private void initialize()
        {
            // If the DataContext is still null after InitializeComponent, neither event is hooked
            // and the view model cannot navigate this page.
            if (this.DataContext != null)
            {
                selectLocalSyncFolderPageViewModel vm = (selectLocalSyncFolderPageViewModel)this.DataContext;

                if (vm != null)
                {
                    vm.navSyncEventHandler += navSync;
                    vm.navBackEventHandler += navBack;
                }
            }

            bInit = true;
        }

        void Page_Loaded(object sender, RoutedEventArgs e)
        {

        }
        #region private method
        private void navBack()
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                if(NavigationService.CanGoBack)
                    NavigationService.GoBack();
            }));
        }
        private void navSync()
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Each sync event builds a new landingPage with both constructor flags false,
                // instead of reusing an earlier instance.
                NavigationService.Navigate(new landingPage(false,false));
            }));
        }
        #endregion

    }
}
