using System.Collections.Generic;

namespace SyvoTra.Model.baseModel
{
    /// <summary>
    /// The items the media viewer steps through, and the one it shows first.
    /// </summary>
    public class mediaItemManager
    {
        //---------data---------
        private static mediaItemManager _instance;
        public List<mediaItem> mediaList { get; set; }
        public mediaItem activeItem { get; set; }

        public static mediaItemManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new mediaItemManager();
                }
                return _instance;
            }
        }

        public mediaItemManager()
        {
            mediaList = new List<mediaItem>();
        }

        /// <summary>
        /// Takes every photo or video of a memories list; date header rows (no Path) are skipped.
        /// The item whose Path is path becomes the active one.
        /// </summary>
        public void prepareMediaItems(string path, IEnumerable<CategoryItem> items)
        {
            List<mediaItem> list = new List<mediaItem>();
            mediaItem active = null;
            foreach (CategoryItem ci in items)
            {
                if (ci.Path == "")
                    continue;
                mediaItem mi = mediaItem.factory(ci);
                list.Add(mi);
                if (ci.Path == path)
                {
                    active = mi;
                }
            }
            mediaList = list;
            activeItem = active;
        }
    }
}
