/*
 * Picks the XAML template for each row of a member permission list. The return-button row gets
 * ownerTemplate and member rows get memberTemplate, except PHOTOS rows whose folder lies under one
 * of two folders of the active server's root, which get memberNoEditTemplate.
 */
using SyvoTra.Model;
using System.Windows;
using System.Windows.Controls;

namespace SyvoTra.View.functionPage
{
    public class memberTypeTemplateSelector : DataTemplateSelector
    {
        public DataTemplate ownerTemplate { get; set; }
        public DataTemplate memberTemplate { get; set; }
        public DataTemplate memberNoEditTemplate { get; set; }
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            memberPermissionGUIItem p = item as memberPermissionGUIItem;
            if (p.ItemType == memberPermissionGUIItem.PermissionGUIItemType.RETURNBTN)
            {
                return ownerTemplate;
            }
            else if (p.ItemType == memberPermissionGUIItem.PermissionGUIItemType.MEMBER)
            {
                // With no active server there is no root folder to compare against, so member rows
                // fall back to the editable template.
                if (serverInfoManager.instance.ActiveServer == null)
                {
                    return memberTemplate;
                }
                // Both paths are built as root/name with a forward slash, so FolderPath must use
                // the same root and separator for the prefix test to match.
                string photosPaht = string.Format("{0}/{1}", serverInfoManager.instance.ActiveServer.getRootFolder(), Properties.Resources.more_camerarolls);
                string uploadPath = string.Format("{0}/{1}", serverInfoManager.instance.ActiveServer.getRootFolder(), "Camera_Upload");
                //照片库
                if (p.SourceType == memberPermissionGUIItem.DATASOURCE_TYPE.PHOTOS)
                {
                    // This is a prefix test, so a nested folder such as root/Camera_Upload/sub
                    // also gets the no-edit template.
                    if (p.FolderPath.StartsWith(photosPaht) || p.FolderPath.StartsWith(uploadPath))
                    {
                        return memberNoEditTemplate;
                    }
                }
                return memberTemplate;
            }
            // Item types other than RETURNBTN and MEMBER get no template from this selector.
            return null;
        }
    }

}
