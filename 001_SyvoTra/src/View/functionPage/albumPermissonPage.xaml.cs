/*
 * Chooses which of two templates shows each album permission entry, based on the entry's Type:
 * Modify and Normal entries each get their own template, and any other type gets none.
 */
using SyvoTra.Model.baseModel;
using System.Windows;
using System.Windows.Controls;

namespace SyvoTra.View.functionPage
{
    public class albumPermissonListTemplateSelector : DataTemplateSelector
    {
        /// <summary>
        /// If either template is left unset, entries of the matching type also get null.
        /// </summary>
        public System.Windows.DataTemplate modfiyTemplate { get; set; }
        public System.Windows.DataTemplate normalTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, System.Windows.DependencyObject container)
        {
            albumPermissionItem permissionItem = item as albumPermissionItem;


            if (permissionItem.Type == albumPermissionItem.ItemType.Modify)
            {
                return modfiyTemplate;
            }
            else if (permissionItem.Type == albumPermissionItem.ItemType.Normal)
            {
                return normalTemplate;
            }
            return null;
        }


    }
}
