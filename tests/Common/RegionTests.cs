using System;
using System.IO;
using OBTAVEL.Common;
using Xunit;

namespace Tests.Common
{
    // The edition, region, brand and version of the install (Engine.ReadRegionTxt, read by the
    // settings at start from Data\Region.txt: the edition gates what the pages show).
    public class RegionTests
    {
        static void Read(string text, out string region, out int brand, out string edition, out string version)
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                if (text != null) File.WriteAllText(Path.Combine(dir, "Region.txt"), text);
                Engine.ReadRegionTxt(dir + "\\", out region, out brand, out edition, out version);
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void RegionFileGivesRegionBrandLowerCaseEditionAndVersion()
        {
            string region, edition, version;
            int brand;
            Read("13\r\n16\r\nENT\r\n4.1\r\n", out region, out brand, out edition, out version);

            Assert.Equal("13", region);
            Assert.Equal(16, brand);
            Assert.Equal("ent", edition);
            Assert.Equal("4.1", version);
        }

        // No file: English region 11, brand 11, the pro edition; a region under 11 or a blank
        // edition line keeps those defaults.
        [Fact]
        public void MissingOrBadValuesKeepTheDefaults()
        {
            string region, edition, version;
            int brand;
            Read(null, out region, out brand, out edition, out version);
            Assert.Equal(new object[] { "11", 11, "pro", "" }, new object[] { region, brand, edition, version });

            Read("5\r\n16\r\n \r\n4.1\r\n", out region, out brand, out edition, out version);
            Assert.Equal(new object[] { "11", 16, "pro" }, new object[] { region, brand, edition });
        }
    }
}
