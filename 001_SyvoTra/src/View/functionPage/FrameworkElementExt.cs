using System.Windows;
using System.Windows.Controls;

namespace SyvoTra.View.functionPage
{
    public static class FrameworkElementExt
    {
        /// <summary>
        /// finds a parent of a given item on the visual tree.
        /// </summary>
        /// <param name="child">. A direct or indirect child of the
        /// queried item.</param>
        /// <param name="type">.the targeted parent type that we are going to serach for</param>
        /// <returns>
        /// The first parent item that matches the submitted
        /// type, the first parent that has a templated parent, or null.
        /// </returns>
        public static FrameworkElement FindAncestor(this FrameworkElement child, System.Type type)
        {
            // Only the logical Parent is followed, so elements reached only through the visual
            // tree are not found.
            DependencyObject parentObject = child.Parent;
            if (parentObject != null)
            {
                // A parent that is not a FrameworkElement makes this null and the GetType call
                // throws.
                var parent = parentObject as FrameworkElement;
                //check if the parent matches the type we're looking for
                if (parent.GetType() == type)
                {
                    // The type match is exact, so a subclass of the requested type does not count.
                    return parent;
                }
                else
                {
                    //找到templated parent元素
                    if (parent.TemplatedParent != null)
                        return parent;
                    else
                        return FindAncestor(parent, type);
                }
            }

            return null;
        }
    }
}
