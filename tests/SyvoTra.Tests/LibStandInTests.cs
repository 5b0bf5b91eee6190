using System.IO;
using SyvoTra.Module.ExifMgr;
using Xunit;

namespace SyvoTra.Tests
{
    public class LibStandInTests
    {
        /// <summary>
        /// A JPEG of markers only, with an EXIF APP1 segment whose IFD0 holds the orientation tag
        /// (0x0112, SHORT), or without the segment for orientation 0.
        /// </summary>
        private static string WriteJpeg(ushort orientation)
        {
            byte[] tiff = { (byte)'I', (byte)'I', 0x2A, 0, 8, 0, 0, 0, 1, 0, 0x12, 0x01, 3, 0, 1, 0, 0, 0,
                (byte)orientation, 0, 0, 0, 0, 0, 0, 0 };
            var jpeg = new MemoryStream();
            jpeg.Write(new byte[] { 0xFF, 0xD8 });
            if (orientation != 0)
            {
                jpeg.Write(new byte[] { 0xFF, 0xE1, 0, (byte)(2 + 6 + tiff.Length), (byte)'E', (byte)'x', (byte)'i', (byte)'f', 0, 0 });
                jpeg.Write(tiff);
            }
            jpeg.Write(new byte[] { 0xFF, 0xD9 });
            string path = Path.Combine(Path.GetTempPath(), "exif-" + Path.GetRandomFileName() + ".jpg");
            File.WriteAllBytes(path, jpeg.ToArray());
            return path;
        }

        [Theory]
        [InlineData(6, "270")]
        [InlineData(0, "0")]
        public void ExifMgrTurnsThePhotosOrientationTagIntoARotation(ushort orientation, string rotation)
        {
            string path = WriteJpeg(orientation);
            try
            {
                Assert.Equal(rotation, ExifMgr.GetImageExifRotate(path));
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
