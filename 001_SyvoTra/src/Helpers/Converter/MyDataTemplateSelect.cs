using System.Windows;
using System.Windows.Controls;
using SyvoTra.Model.baseModel;

namespace SyvoTra.Helpers.Converter
{
    /// <summary>
    /// Picks the template of a comment bubble: BindCommentationA for the signed-in user's own
    /// comments (shown without picture and name), BindCommentationB for the others'.
    /// </summary>
    public class MyDataTemplateSelect : DataTemplateSelector
    {
        public DataTemplate BindCommentationA { get; set; }
        public DataTemplate BindCommentationB { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            memberCommentItem comment = item as memberCommentItem;
            if (comment != null && !comment.isShowProfileImage)
            {
                return BindCommentationA;
            }
            return BindCommentationB;
        }
    }
}
