/*
 * Window that lists mount states and forwards mount and unmount clicks to its view model, which it
 * takes from DataContext during construction. While the window is loaded, it subscribes the view
 * model's updateGUICB to the mount status event of WebdavMgr. It removes that subscription when
 * unloaded, so status changes reach the view model only while the window is on screen.
 */
using SyvoTra.Module.Webdav;
using SyvoTra.ViewModel.dialog;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace SyvoTra.View.dialog
{
    public partial class mountStatusDialog : Window, INotifyPropertyChanged
    {
        #region INotifyPropertyChanged members
        public event PropertyChangedEventHandler PropertyChanged;
        private void RaisePropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion

        private mountStatusDialogViewModel vm = null;
        private bool bInit = false;
        
        public mountStatusDialog()
        {
            this.InitializeComponent();
            if (false == bInit)
            {
                this.initialize();
            }
        }


        /// <summary>
        /// DataContext is read only once, here. If it is still null at that point, vm stays null
        /// and the Loaded and Unloaded handlers skip the event subscription.
        /// </summary>
        private void initialize()
        {
            if (this.DataContext != null)
            {
                this.vm = (mountStatusDialogViewModel)this.DataContext;
            }
            this.bInit = true;
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }

        private void btnMount_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag carries the uuid of the box whose drive is mounted or unmounted.
            string uuid = (string)(sender as Button).Tag;
            vm.mountIt(uuid);
        }

        private void btnDisMount_Click(object sender, RoutedEventArgs e)
        {
            string uuid = (string)(sender as Button).Tag;
            vm.unmountIt(uuid);
        }

        private void windowRoot_Loaded(object sender, RoutedEventArgs e)
        {
            if (vm != null)
            {
                WebdavMgr.instance.mountStatusChangedHandler += new WebdavMgr.mountStatusChangedEvent(vm.updateGUICB);
            }
        }

        private void windowRoot_Unloaded(object sender, RoutedEventArgs e)
        {
            if (vm != null)
            {
                // A new delegate instance can remove the earlier one because delegates compare
                // equal by target and method, so the handler added on Loaded is removed here.
                WebdavMgr.instance.mountStatusChangedHandler -= new WebdavMgr.mountStatusChangedEvent(vm.updateGUICB);
            }
        }
    }



}
