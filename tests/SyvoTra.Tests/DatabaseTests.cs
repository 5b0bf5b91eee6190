using System;
using System.IO;
using SyvoTra.Module.DataBase;
using Xunit;

namespace SyvoTra.Tests
{
    public class DatabaseTests
    {
        static DatabaseTests()
        {
            if (Environment.GetEnvironmentVariable("SYVOTRA_DATA_FOLDER") == null)
            {
                Environment.SetEnvironmentVariable("SYVOTRA_DATA_FOLDER", Path.Combine(Path.GetTempPath(), "syvotra-tests-" + Guid.NewGuid().ToString("N")));
            }
        }

        [Fact]
        public void CommonSettingIsStoredInARealFile()
        {
            CommonDBHelper.set_value("k", "v1");
            CommonDBHelper.set_value("k", "v2");
            Assert.Equal("v2", CommonDBHelper.get_value("k"));
            Assert.True(File.Exists(DBHelper.Instance.getCommonDBPath()));
        }
    }
}
