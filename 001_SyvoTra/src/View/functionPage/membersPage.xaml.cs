using System;
using System.Windows;
using System.Windows.Controls;
using CommonClass;
using Newtonsoft.Json.Linq;
using SyvoTra.Model;
using SyvoTra.Model.baseModel;
using SyvoTra.Module.httpAPI;
using SyvoTra.View.dialog;
using SyvoTra.ViewModel;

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

        /// <summary>
        /// The member chosen in the list shown; the box's owner alone manages members.
        /// </summary>
        private memberItem chosenMember()
        {
            FCInfo info = serverInfoManager.instance.ActiveServer;
            if (info == null || !info.isOwner())
                return null;
            memberItem member = (member2.Visibility == Visibility.Visible ? member2.SelectedItem : member1.SelectedItem) as memberItem;
            if (member == null || member.MemberID == info.username)
                return null;
            return member;
        }

        /// <summary>
        /// The capacity dialog gives the member's new quota in bytes, up to the box's size.
        /// </summary>
        private void changeCapacity_Click(object sender, RoutedEventArgs e)
        {
            memberItem member = chosenMember();
            if (member == null)
                return;
            FCInfo info = serverInfoManager.instance.ActiveServer.shallowCopy();
            var dlg = new changeCapacityDialog(member.Name) { Owner = Application.Current.MainWindow };
            dlg.MaxSize = info.totalSize;
            dlg.UserQuota = member.UserQuota > 0 ? member.UserQuota : info.totalSize;
            if (dlg.ShowDialog() != true)
                return;
            long quota = (long)dlg.UserQuota;
            ZendafenAPI.setUserQuqta(info, member.MemberID, quota, (jObj, headers, wcHeaders) =>
            {
                if (jObj != null && jObj.GetValue<int>("rtn", -1) == 0)
                    Application.Current.Dispatcher.BeginInvoke(new Action(() => { member.UserQuota = quota; }));
            });
        }

        /// <summary>
        /// Deleting asks for CONFIRM to be typed; the member list is loaded again afterwards.
        /// </summary>
        private void deleteMember_Click(object sender, RoutedEventArgs e)
        {
            memberItem member = chosenMember();
            if (member == null)
                return;
            FCInfo info = serverInfoManager.instance.ActiveServer.shallowCopy();
            var dlg = new deleteMemberDialog() { Owner = Application.Current.MainWindow };
            if (dlg.ShowDialog() != true)
                return;
            ZendafenAPI.userDelete(info, member.MemberID, (jObj, headers, wcHeaders) =>
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() => { ((homePageViewModel)DataContext).reloadPage(); }));
            });
        }

        private void prevBtn_Click(object sender, RoutedEventArgs e)
        {
            if (this.NavigationService != null && this.NavigationService.CanGoBack)
                this.NavigationService.GoBack();
        }
    }
}
