/*
 * Drives the forgotten-password flow across four pages. Each page only turns view model events
 * into navigation and leaves requests and checks to its view model. forgetPasswordPage1 leads to
 * forgetPasswordPage2, whose view model raises either a success event for forgetPasswordPage3 or
 * an error event for forgetPasswordPage2Error. The error page also continues to
 * forgetPasswordPage3, and page three's completion event opens a new landingPage. Every page wires
 * its handlers once in initialize right after InitializeComponent, and every navigation is queued
 * on the dispatcher so it runs on the UI thread. The error page copies
 * serverInfoManager.forgetpwd_email into its view model, and forgetPasswordPage3 pushes both
 * password entries into its own.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;

using SyvoTra.Helpers;
using SyvoTra.Module;
using SyvoTra.Module.Dialog;
using SyvoTra.Module.httpAPI;
using SyvoTra.Model;
using SyvoTra.ViewModel;
using CommonClass;
using Newtonsoft.Json.Linq;


namespace SyvoTra.View
{
    //===============================
    public partial class forgetPasswordPage1 : System.Windows.Controls.Page
    {
        #region Member
        private Boolean bInit = false;

        /// <summary>
        /// Kept in a field because the Enter key handler reads enbSend and calls navForgetPwd1 on
        /// it.
        /// </summary>
        private forgetPasswordPage1ViewModel vm;
        #endregion

        #region init
        public forgetPasswordPage1()
        {
            InitializeComponent();

            // bInit is false on every new page, so initialize always runs once per instance, after
            // the markup has loaded.
            if (!bInit)
                initialize();
        }

        private void initialize()
        {
            if (this.DataContext != null)
            {
                // A DataContext of another type makes this cast throw; if there is none, vm stays
                // null and no events are wired.
                vm = (forgetPasswordPage1ViewModel)this.DataContext;

                if (vm != null)
                {
                    vm.navForgetPwd1EventHandler += navPwd1;
                    vm.navBackEventHnadler += navBack;
                }
            }
            bInit = true;
        }
        #endregion

        #region utilty function
        #endregion

        //==================================================================
        //==================================================================
        //==================================================================
        #region Widget Event
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {

        }

        #region nav
        private void navBack()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // CanGoBack guards against an empty journal, where GoBack would throw.
                if (NavigationService.CanGoBack)
                    NavigationService.GoBack();
            }));
        }
        private void navPwd1()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Each send opens a new forgetPasswordPage2 instance rather than reusing one.
                NavigationService.Navigate(new forgetPasswordPage2());
            }));
        }

        #endregion
        private void txtBoxEmail_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Return)
            {
                // Enter follows the same enbSend gate, so it does nothing while sending is not
                // enabled; null is passed as the argument.
                if (vm.enbSend == true)
                    vm.navForgetPwd1(null);
            }
        }
        #endregion
        //==================================================================
        //==================================================================
        //==================================================================
        #region Callback
        #endregion
    }

    //===============================
    public partial class forgetPasswordPage2 : System.Windows.Controls.Page
    {
        #region Member
        private Boolean bInit = false;

        /// <summary>
        /// Held for the Enter key handler, which calls Verify on it.
        /// </summary>
        private forgetPasswordPage2ViewModel vm;
        #endregion

        #region init
        public forgetPasswordPage2()
        {
            InitializeComponent();

            if (!bInit)
                initialize();
        }

        private void initialize()
        {
            if (this.DataContext != null)
            {
                vm = (forgetPasswordPage2ViewModel)this.DataContext;

                if (vm != null)
                {
                    vm.navBackEventHnadler += navBack;
                    // The view model's two outcomes lead to different pages: the success event to
                    // forgetPasswordPage3, the error event to forgetPasswordPage2Error.
                    vm.navForgetPwd2EventHandler += navPwd2;
                    vm.navForgetPwd2ErrorEventHandler += navPwd2Error;
                }
            }
            bInit = true;
        }
        #endregion

        #region utilty function
        #endregion

        //==================================================================
        //==================================================================
        //==================================================================
        #region Widget Event
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {

        }

        #region nav
        private void navBack()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (NavigationService.CanGoBack)
                    NavigationService.GoBack();
            }));
        }
        private void navPwd2()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                NavigationService.Navigate(new forgetPasswordPage3());
            }));
        }
        private void navPwd2Error()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                NavigationService.Navigate(new forgetPasswordPage2Error());
            }));
        }

        #endregion
        private void txtBoxEmail_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Return)
            {
                // Unlike the first page there is no enable check here, so every Enter press calls
                // Verify with a null argument.
                vm.Verify(null);
            }
        }
        #endregion
        //==================================================================
        //==================================================================
        //==================================================================
        #region Callback
        #endregion
    }



    //===============================
    public partial class forgetPasswordPage2Error : System.Windows.Controls.Page
    {
        #region Member
        private Boolean bInit = false;
        #endregion

        #region init
        public forgetPasswordPage2Error()
        {
            InitializeComponent();

            if (!bInit)
                initialize();
        }

        private void initialize()
        {
            if (this.DataContext != null)
            {
                // The view model is only needed during setup, so it is not kept in a field.
                var vm = (forgetPasswordPage2ErrorViewModel)this.DataContext;

                if (vm != null)
                {
                    // The address the code went to, as step one stored it.
                    vm.strEmail = serverInfoManager.instance.forgetpwd_email;
                    // Back from the error page returns through the journal, normally to the code
                    // entry page that navigated here.
                    vm.navBackEventHnadler += navBack;
                    vm.navForgetPwd2EventHandler += navPwd2;
                }
            }
            bInit = true;
        }
        #endregion

        #region utilty function
        #endregion

        //==================================================================
        //==================================================================
        //==================================================================
        #region Widget Event
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {

        }

        #region nav
        private void navBack()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (NavigationService.CanGoBack)
                    NavigationService.GoBack();
            }));
        }
        /// <summary>
        /// Continuing from the error page opens the same forgetPasswordPage3 that the success path
        /// reaches.
        /// </summary>
        private void navPwd2()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                NavigationService.Navigate(new forgetPasswordPage3());
            }));
        }

        #endregion

        #endregion
        //==================================================================
        //==================================================================
        //==================================================================
        #region Callback
        #endregion
    }


    //===============================
    public partial class forgetPasswordPage3 : System.Windows.Controls.Page
    {
        #region Member
        private Boolean bInit = false;

        /// <summary>
        /// Held so the password handlers can push each entry to strPass1 and strPass2 and call
        /// checkPass.
        /// </summary>
        private forgetPasswordPage3ViewModel vm;

        /// <summary>
        /// Local copies of the two entries, used only to decide the inline warnings.
        /// </summary>
        private string _pass1 = "";
        private string _pass2 = "";
        #endregion

        #region init
        public forgetPasswordPage3()
        {
            InitializeComponent();

            if (!bInit)
                initialize();
        }

        private void initialize()
        {
            if (this.DataContext != null)
            {
                vm = (forgetPasswordPage3ViewModel)this.DataContext;

                if (vm != null)
                {
                    vm.navBackEventHnadler += navBack;
                    vm.navForgetPwd2EventHandler += navPwd2;
                }
            }
            bInit = true;
        }
        #endregion

        #region utilty function
        #endregion

        //==================================================================
        //==================================================================
        //==================================================================
        #region Widget Event
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {

        }

        #region nav
        private void navBack()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (NavigationService.CanGoBack)
                    NavigationService.GoBack();
            }));
        }
        private void navPwd2()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Completion opens a new landing page instead of returning back through the
                // earlier steps.
                NavigationService.Navigate(new landingPage(false, false));
            }));
        }
        #endregion

        #region Password Box
        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // Trimming to 32 characters raises PasswordChanged again, so the nested call pushes
            // the trimmed text; the outer call then repeats the same work with that value.
            if (((PasswordBox)sender).Password.Length > 32)
                ((PasswordBox)sender).Password = ((PasswordBox)sender).Password.Substring(0, 32);

            // The view model receives every change, including an empty entry, before the warning
            // is decided.
            vm.strPass1 = ((PasswordBox)sender).Password;

            _pass1 = ((PasswordBox)sender).Password;

            // An empty entry hides the warning; otherwise vm.checkPass decides, so an entry it
            // rejects shows invald_text1 until it is edited into one the rule accepts.
            if (_pass1.Length == 0)
            {
                invald_text1.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                if (vm.checkPass(_pass1) == false)
                {
                    invald_text1.Visibility = System.Windows.Visibility.Visible;
                }
                else
                {
                    invald_text1.Visibility = System.Windows.Visibility.Collapsed;
                }
            }
        }
        private void PasswordBox_PasswordChanged2(object sender, RoutedEventArgs e)
        {
            // Same steps as the first box, applied to the second entry and invald_text2; this
            // handler does not compare the two entries.
            if (((PasswordBox)sender).Password.Length > 32)
                ((PasswordBox)sender).Password = ((PasswordBox)sender).Password.Substring(0, 32);

            vm.strPass2 = ((PasswordBox)sender).Password;

            _pass2 = ((PasswordBox)sender).Password;

            if (_pass2.Length == 0)
            {
                invald_text2.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                if (vm.checkPass(_pass2) == false)
                {
                    invald_text2.Visibility = System.Windows.Visibility.Visible;
                }
                else
                {
                    invald_text2.Visibility = System.Windows.Visibility.Collapsed;
                }
            }
        }
        #endregion
        #endregion
        //==================================================================
        //==================================================================
        //==================================================================
        #region Callback
        #endregion
    }

}
