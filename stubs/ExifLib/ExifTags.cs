// Stand-in for ExifLib.ExifTags (the ExifLib library is not served by any registry).
// Only the tags SyvoTra reads; each value is the tag's number in the EXIF standard.
namespace ExifLib
{
    public enum ExifTags
    {
        Orientation = 0x0112,
    }
}
