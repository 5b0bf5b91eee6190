/*
 * Picks the data template for each member-permission row: owner rows get the owner template, and
 * member rows get the editable template unless they match the read-only rule. A member row is
 * read-only only when an active server exists, its source is ALL, and its folder path falls under
 * one of two camera-roll folders beneath the server root.
 */
using SyvoTra.Model;
using SyvoTra.Properties;
using System.Windows;
using System.Windows.Controls;

namespace SyvoTra.View.dialog
{
    public class memberTypeTemplateSelector : DataTemplateSelector
    {
        #region Property

        public DataTemplate ownerTemplate { get; set; }

        public DataTemplate memberTemplate { get; set; }

        public DataTemplate memberNoEditTemplate { get; set; }

        #endregion Property



        #region Public Methods

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            memberPermissionGUIItem data = item as memberPermissionGUIItem;

            if(data.ItemType == memberPermissionGUIItem.PermissionGUIItemType.OWNER)
            {
                return ownerTemplate;
            }
            else if(data.ItemType == memberPermissionGUIItem.PermissionGUIItemType.MEMBER)
            {
                // With no active server there is no root folder to build prefixes from, so member
                // rows stay editable.
                if(serverInfoManager.instance.ActiveServer == null)
                    return memberTemplate;

                // Both checks are prefix matches: if the root is "/r", then
                // "/r/Camera_Upload/2020" matches, and so does "/r/Camera_UploadX".
                string more_camerarolls = string.Format("{0}/{1}", serverInfoManager.instance.ActiveServer.getRootFolder(), Resources.more_camerarolls);
                string camera_upload = string.Format("{0}/{1}", serverInfoManager.instance.ActiveServer.getRootFolder(), "Camera_Upload");
                if(data.SourceType == memberPermissionGUIItem.PermissionSourceType.ALL)
                {
                    if(data.FolderPath.StartsWith(more_camerarolls) ||
                        data.FolderPath.StartsWith(camera_upload))
                    {
                        return memberNoEditTemplate;
                    }
                }
                return memberTemplate;
            }
            // Any other item type returns null, so no template is chosen for it here.
            return null;
        }


        #endregion Public Methods

    }
}
