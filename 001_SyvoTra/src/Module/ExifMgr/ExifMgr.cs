/*
 * Turns the EXIF Orientation tag of an image file into a rotation angle given as a string of
 * degrees. A missing file, a read error or any other orientation value gives "0".
 */
using ExifLib;
using static SyvoTra.Helpers.Utilities;
using ZetaLongPaths;

namespace SyvoTra.Module.ExifMgr
{
    public class ExifMgr
    {
		public static string GetImageExifRotate(string imgpath)
		{
			if (!ZlpIOHelper.FileExists(imgpath)) return "0";

			try
			{
				using (ExifReader reader = new ExifReader(imgpath))
				{
					if (reader != null)
					{
						object val;
						reader.GetTagValue<object>(ExifTags.Orientation, out val);
						int orientation = Convert2.ToInt32(val);

						// Only orientations 1, 3, 6 and 8 are mapped, with 6 giving "270" and 8
						// giving "90". The mirrored values 2, 4, 5 and 7 fall through to "0".
						if (1 == orientation) // Horizontal (Normal)
						{
							return "0";
						}
						else if (6 == orientation) // Rotate 90
						{
							return "270";
						}
						else if (3 == orientation) // Rotate 180
						{
							return "180";
						}
						else if (8 == orientation) // Rotate 270
						{
							return "90";
						}
					}
				}
			}
			catch
			{
			}

			return "0";
		}
    }
}
