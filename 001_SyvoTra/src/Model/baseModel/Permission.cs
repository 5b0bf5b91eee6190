/*
 * Three access levels numbered 0 to 2, each with a Description text for
 * EnumDescriptionTypeConverter.
 */
using System.ComponentModel;

namespace SyvoTra.Model.baseModel
{
    [TypeConverter(typeof(EnumDescriptionTypeConverter))]
    public enum Permission
    {
        [Description("Off")]
        None = 0,
        [Description("View")]
        Read = 1,
        [Description("View&Edit")]
        ReadWrite = 2
    }
}
