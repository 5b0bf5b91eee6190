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
    }
}
