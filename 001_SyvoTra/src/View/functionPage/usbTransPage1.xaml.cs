/*
 * Holds the first USB-transfer page. The back button navigates to the preferences page supplied by
 * pageManager. Hovering the "what is USB transfer" panel opens its popup.
 */
using SyvoTra.Helpers.customControl;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SyvoTra.View.functionPage
{
    /// <summary>
    /// usbTransPage1.xaml 的交互逻辑
    /// </summary>
    public partial class usbTransPage1 : Page
    {
        private bool bMouseEnter; //马克滑鼠是否有进入控件

        public usbTransPage1()
        {
            this.InitializeComponent();
        }

        private void prevPage_Click(object sender, RoutedEventArgs e)
        {
            Page page1 = pageManager.Instance.getPageByType(pageManager.PAGE_TYPE.PREFERENCES);
            NavigationService.Navigate(page1);
        }

        private void sp_WhatisUSBTransfer_MouseEnter(object sender, MouseEventArgs e)
        {
            // Setting IsOpen to false first makes the next assignment a change from false to true.
            // A popup that is already open is therefore closed and opened again instead of being
            // left as it was.
            if (popupWhatisUSBTransfer.IsOpen)
                popupWhatisUSBTransfer.IsOpen = false;
            popupWhatisUSBTransfer.IsOpen = true;
        }

        private void sp_WhatisUSBTransfer_MouseLeave(object sender, MouseEventArgs e)
        {

        }

    }
}
