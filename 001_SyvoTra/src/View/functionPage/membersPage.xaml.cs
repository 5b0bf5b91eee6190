using System.Windows;
using System.Windows.Controls;

namespace SyvoTra.View.functionPage
{
    /// <summary>
    /// All members of the active box with their usage: the dashboard's member strips in full, so
    /// the page shows the dashboard's view model.
    /// </summary>
    public partial class membersPage : Page
    {
        public membersPage()
        {
            InitializeComponent();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            Page home = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.HOME);
            this.DataContext = home.DataContext;
        }

        private void prevBtn_Click(object sender, RoutedEventArgs e)
        {
            if (this.NavigationService != null && this.NavigationService.CanGoBack)
                this.NavigationService.GoBack();
        }
    }
}
