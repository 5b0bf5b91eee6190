/*
 * Access levels without an edit option; each value carries a Description text for
 * EnumDescriptionTypeConverter.
 */
using System.ComponentModel;

namespace SyvoTra.Model.baseModel
{
    [TypeConverter(typeof(EnumDescriptionTypeConverter))]
    public enum NoEditPermission
    {
        [Description("Off")]
        None = 0,
        [Description("View")]
        Read = 1
    }
}
