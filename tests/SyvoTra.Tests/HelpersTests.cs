using System.Globalization;
using Newtonsoft.Json.Linq;
using SyvoTra.Helpers;
using SyvoTra.Properties;
using Xunit;

namespace SyvoTra.Tests
{
    public class HelpersTests
    {
        [Fact]
        public void ResourceTextsLoadFromTheEmbeddedTableAndTakeTheirArguments()
        {
            Assert.Equal("Warning", Resources.com_warning);
            Assert.Equal("3 days ago", string.Format(Resources.time_daysago, "3"));
            Assert.Equal("Bo shared the album Trip with you.", string.Format(Resources.notify_getinvitation_album, "Bo", "Trip"));
        }

        [Fact]
        public void Convert2ReadsDeviceNumbersWhateverTheCultureAndThrowsOnText()
        {
            CultureInfo saved = CultureInfo.CurrentCulture;
            try
            {
                // A comma-decimal culture must not turn the device's "12.5" into 125.
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                Assert.Equal(12.5, Utilities.Convert2.ToDouble("12.5"));
                Assert.Equal(1234567890123L, Utilities.Convert2.ToInt64("1234567890123"));
            }
            finally
            {
                CultureInfo.CurrentCulture = saved;
            }

            JObject json = JObject.Parse("{\"offset\": \"4096\", \"count\": 7, \"ok\": \"True\"}");
            Assert.Equal(4096UL, Utilities.Convert2.ToUInt64(json["offset"]));
            Assert.Equal(7, Utilities.Convert2.ToInt32(json["count"]));
            Assert.True(Utilities.Convert2.ToBoolean(json["ok"]));
            Assert.Equal(0, Utilities.Convert2.ToInt32(null));

            // EZlinkUtil and ClaimDeviceUtil catch this to store model id -1.
            Assert.Throws<System.FormatException>(() => Utilities.Convert2.ToInt32("model-x"));
        }

        [Fact]
        public void ByteUnitsStepBy1024AndTheGigabyteFormStopsAtGb()
        {
            Assert.Equal("512 B", Utilities.convertByteUnit(512).Replace(',', '.'));
            Assert.Equal("1.5 KB", Utilities.convertByteUnit(1536).Replace(',', '.'));
            Assert.Equal("1.2 GB", Utilities.convertByteUnit(1288490189L).Replace(',', '.'));
            Assert.Equal("2 TB", Utilities.convertByteUnit(2199023255552d));
            Assert.Equal("2048 GB", Utilities.convertByteUnitToMaxGigaBytes(2199023255552d));
        }

        [Fact]
        public void Md5NamesAreLowercaseHexOfUtf8()
        {
            Assert.Equal("d41d8cd98f00b204e9800998ecf8427e", Utilities.getMd5tring(""));
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", Utilities.getMd5tring("abc"));
            Assert.NotEqual(Utilities.getMd5tring("amy@example.com"), Utilities.getMd5tring("Amy@example.com"));
        }

        [Fact]
        public void FileTypesComeFromTheExtensionInAnyCase()
        {
            Assert.Equal(Utilities.FileType.IMAGE, Utilities.getFileTypeByExtension(".JPG"));
            Assert.Equal(Utilities.FileType.VIDEO, Utilities.getFileTypeByExtension("mp4"));
            Assert.Equal(Utilities.FileType.KEYNOTE, Utilities.getFileTypeByExtension(".key"));
            Assert.Equal(Utilities.FileType.UNKNOWN, Utilities.getFileTypeByExtension(""));
            Assert.True(Utilities.isImage("/home_amy/Photos/a.jpeg"));
            Assert.False(Utilities.isVideo("/home_amy/Photos/a.jpeg"));
        }
    }
}
