/*
 * Per-category state record: a read-only CategoryType fixed by the constructor, plus an index,
 * three counters and thread and last-index flags, all starting at zero or false. It does no work
 * of its own.
 */
namespace SyvoTra.Module.ListCategoryMgr
{
    internal class ListCategoryMgrData
    {
        public readonly CategoryType TYPE;
        public int currentIndex { get; set; }
        public int updateKey { get; set; }
        public int lastCompletelyUpdateKey { get; set; }
        public bool isThreadAlive { get; set; }
        public bool threadQuit { get; set; }
        public bool isLastIndex { get; set; }

        public ListCategoryMgrData( CategoryType type )
        {
            TYPE = type;
            currentIndex = 0;
            updateKey = 0;
            lastCompletelyUpdateKey = 0;
            isThreadAlive = false;
            threadQuit = false;
            isLastIndex = false;
        }
    }
}
