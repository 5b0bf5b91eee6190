using CommonClass;
using Newtonsoft.Json.Linq;

namespace SyvoTra.ViewModel.dialog
{
    /// <summary>
    /// A folder or file of the USB drive, or the drive's root, as the USB folder picker lists it.
    /// </summary>
    public class usbPathItem
    {
        public enum PathType
        {
            ROOT,
            PATH
        }

        public PathType Type { get; set; }

        public string FolderPath { get; set; }

        public string DisplayName { get; set; }

        public bool isDir { get; set; }

        /// <summary>
        /// The root entry: always a folder.
        /// </summary>
        public usbPathItem(PathType t, string fp, string n)
        {
            Type = t;
            FolderPath = fp;
            DisplayName = n;
            isDir = true;
        }

        /// <summary>
        /// An entry of a GetUSBList reply: "name" is the entry's full path on the drive, and only
        /// "is_folder" "true" marks a folder. A name without a leading "/" is taken as relative to
        /// the listed folder, e.g. "/USB" and "a" give "/USB/a".
        /// </summary>
        public usbPathItem(PathType t, JObject obj, string queryPath)
        {
            Type = t;
            string name = obj.GetValue<string>("name", "");
            FolderPath = name.StartsWith("/") ? name : queryPath + "/" + name;
            DisplayName = PathHelper.GetFileName(FolderPath);
            isDir = obj.GetValue<string>("is_folder", "") == "true";
        }
    }
}
