using System.Windows;
using System.Windows.Controls;

namespace SyvoTra.View.functionPage
{
    public class memberPermissonListTemplateSelector : DataTemplateSelector
    {
        public DataTemplate modfiyTemplate { get; set; }
        public DataTemplate normalTemplate { get; set; }
        /// <summary>
        /// Like an If Statement, we select an item and if a certain condition is met, we return a Template
        /// </summary>
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // Any item that is not a folderPermissionItem, including null, makes citem null and
            // the next line throws.
            Model.folderPermissionItem citem = item as  Model.folderPermissionItem;
                if (citem.Type== Model.folderPermissionItem.ItemType.Modify)
                    return modfiyTemplate;
                if (citem.Type == Model.folderPermissionItem.ItemType.NormalTemplate)
                    return normalTemplate;
            // Types other than Modify and NormalTemplate get no template from this selector.
            return null;
        }
    }
}
