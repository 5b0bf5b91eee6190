using CommonClass;
using Newtonsoft.Json.Linq;

namespace SyvoTra.ViewModel.dialog
{
    /// <summary>
    /// One folder or file of the box's USB drive in the USB path selector.
    /// </summary>
    public class usbPathItem
    {
        public enum PathType
        {
            ROOT = 0,
            PATH,
        }

        public PathType Type { get; set; }
        /// <summary>
        /// The whole path on the USB drive, as the box names it (for example "/USB/photos/a.jpg").
        /// </summary>
        public string FolderPath { get; set; }
        public string DisplayName { get; set; }
        public bool isDir { get; set; }

        public usbPathItem(PathType t, string folderPath, string displayName)
        {
            Type = t;
            FolderPath = folderPath;
            DisplayName = displayName;
            isDir = true;
        }

        /// <summary>
        /// An entry of the box's USB listing: "name" (the whole path) and "is_folder" ("true" for
        /// a folder).
        /// </summary>
        public usbPathItem(PathType t, JObject obj, string queryPath)
        {
            Type = t;
            FolderPath = obj.GetValue<string>("name", "");
            DisplayName = PathHelper.GetFileName(FolderPath);
            isDir = obj.GetValue<string>("is_folder", "") == "true";
        }
    }
}
