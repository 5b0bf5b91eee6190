/*
 * Provides shared model definitions: a type converter that turns enum values into localized
 * display strings, a sort-order enum, folder-name and size-limit constants, and recording-day
 * bounds. The converter handles only conversion to string and passes every other target type to
 * the base EnumConverter. For a string target, it finds the enum member's field by name and reads
 * that field's first DescriptionAttribute. It then replaces three known descriptions with resource
 * strings.
 */
using SyvoTra.Properties;
using System;
using System.ComponentModel;
using System.Globalization;

namespace SyvoTra.Model.baseModel
{
    public class EnumDescriptionTypeConverter : EnumConverter
    {
        public EnumDescriptionTypeConverter(Type type)
            : base(type)
        {
        }
        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string))
            {
                if (value != null)
                {
                    // GetField finds a member only when ToString returns a single declared name.
                    // For an undefined number or a combined flags value it returns null, and the
                    // method falls through to the empty string.
                    var fi = value.GetType().GetField(value.ToString());
                    if (fi != null)
                    {
                        // The member name is the default. It is returned when there is no
                        // description or when the description is not one of the three mapped ones.
                        var result = value.ToString();

                        // Only attributes declared directly on the field are read, and only the
                        // first one is used.
                        var attributes = fi.GetCustomAttributes(typeof(DescriptionAttribute), false) as DescriptionAttribute[];
                        if ((attributes != null) && (attributes.Length > 0) && !string.IsNullOrEmpty(attributes[0].Description))
                        {
                            if (attributes[0].Description == "Off")
                            {
                                result = Resources.com_off;
                            }
                            else if (attributes[0].Description == "View")
                            {
                                result = Resources.com_view;
                            }
                            else if (attributes[0].Description == "View&Edit")
                            {
                                result = Resources.share_viewedit;
                            }
                        }

                        return result;
                    }
                }
                return string.Empty;
            }
            else
            {
                return base.ConvertTo(context, culture, value, destinationType);
            }
        }
    }
    public class CommonTypes
    {
        public enum SortType
        {
            None, Name, ModTime, Size, Owner, Permission
        }

        public const string APOLLO_SYNC_FOLDER = "Apollo Sync Folder";
        public const string APOLLO_ANYWHERE_FOLDER = "Apollo Anywhere";
        public const string CAMERA_UPLOAD = "Camera_Upload";
        public const string VIDEOS_FOLDER = "videos";
        public const string DOWNLOAD_TEMP_FILE = "tempDownloadFile";
        public const string TRANS_VIDEO_FOLDER = "videos";
        public const string ALBUM_FOLDER = "::ALBUMS";
        public const string DROPBOX_FOLDER = "Dropbox";
        public const string GOOGLEDRIVE_FOLDER = "Google Drive";
        public const string BACKUP_SUBFOLDER = "Folder Backup";
        public const string BTDOWNLOAD = "BTDownload";
        /// <summary>
        /// Evaluates to 1073741824 (1024 cubed). The GEN2 limit below is twice that, 2147483648.
        /// </summary>
        public const double MAXIMUM_PUBLIC_SHARED_SIZE = 1.0f * 1024 * 1024 * 1024;
        public const double MAXIMUM_PUBLIC_SHARED_SIZE_GEN2 = 2.0f * 1024 * 1024 * 1024;
    }

    public class CommonDefinition
    {
        public const double IPCAM_MINIMUM_RECORD_DAYS = 1;
        public const double IPCAM_MAXIMUM_RECORD_DAYS = 30;
    }
}
