/*
 * Two list categories; PHOTOS is 0 and VIDEOS is 1 by default.
 */
namespace SyvoTra.Module.ListCategoryMgr
{
    internal enum CategoryType
    {
        PHOTOS,
        VIDEOS
    }
}
