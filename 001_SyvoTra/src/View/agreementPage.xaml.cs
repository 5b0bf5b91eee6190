using SyvoTra.Helpers;
using SyvoTra.Module;
using SyvoTra.Model;
using SyvoTra.ViewModel;
using CommonClass;
using Newtonsoft.Json.Linq;
using System;
using System.Windows;
using SyvoTra.Module.Dialog;
using System.Windows.Controls;
using SyvoTra.Properties;
using System.Threading;

namespace SyvoTra.View
{
    /// <summary>
    /// agreementPage.xaml 的交互逻辑
    /// </summary>
    public partial class agreementPage : Page
    {
        /// <summary>
        /// Checked only in the constructor and never set here, so initialize runs for every new
        /// page.
        /// </summary>
        bool bInit = false;
        private string email = "";

        SyvoTra.Module.Dialog.Dialog dialog = new Module.Dialog.Dialog();
        public agreementPage()
        {
            InitializeComponent();

            if (!bInit)
            {
                this.initialize();
            }
        }


        void initialize()
        {
        }


        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // The licence text is loaded on each Loaded event, so it follows the culture current
            // at that moment.
            txtEula.Text = this.initContentLP();
        }

        /// <summary>
        /// Picks the licence text by exact culture name. Only neutral names and zh-CN/zh-TW match,
        /// so a name such as "de-DE" falls to the English text.
        /// </summary>
        private string initContentLP()
        {
            var lpstr = "";
            switch (Thread.CurrentThread.CurrentCulture.Name)
            {
                case "de":
                    lpstr = Properties.Resources.eula_de;
                    break;
                case "en":
                    lpstr = Properties.Resources.eula_en;
                    break;
                case "es":
                    lpstr = Properties.Resources.eula_es;
                    break;
                case "fr":
                    lpstr = Properties.Resources.eula_fr;
                    break;
                case "hu":
                    lpstr = Properties.Resources.eula_hu;
                    break;
                case "it":
                    lpstr = Properties.Resources.eula_it;
                    break;
                case "ja":
                    lpstr = Properties.Resources.eula_ja;
                    break;
                case "ko":
                    lpstr = Properties.Resources.eula_ko;
                    break;
                case "pl":
                    lpstr= Properties.Resources.eula_pl;
                    break;
                case "pt":
                    lpstr = Properties.Resources.eula_pt;
                    break;
                case "ru":
                    lpstr= Properties.Resources.eula_ru;
                    break;
                case "zh-CN":
                    lpstr = Properties.Resources.eula_zh_cn;
                    break;
                case "zh-TW":
                    lpstr = Properties.Resources.eula_zh_tw;
                    break;
                default:
                    lpstr = Properties.Resources.eula_en;
                    break;
            }
            return lpstr;
        }


        private void btnBack_Click(object sender, RoutedEventArgs e)
        {
            if (this.NavigationService.CanGoBack)
            {
                this.NavigationService.GoBack();
            }
        }

        /// <summary>
        /// Going ahead to account creation depends on btnNext, which ckbAgree_Click enables only
        /// while the box is ticked.
        /// </summary>
        private void btnNext_Click(object sender, RoutedEventArgs e)
        {
            // Navigation is queued on the dispatcher, so it runs after the click handler has
            // returned.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                this.NavigationService.Navigate(new createAccountPage());

            }));

        }


        private void ckbAgree_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool; null counts as unticked and disables Next.
            if ((sender as CheckBox).IsChecked == true)
            {
                this.btnNext.IsEnabled = true;
            }
            else
            {
                this.btnNext.IsEnabled = false;
            }
        }
    }
}
