using OBTAVEL.Common;
using OBTAVEL.Web;
using Xunit;

namespace Tests.WebPages
{
    // Device settings from a template (ConfigureDevices, ExportImport: TemplateMarkers): a value
    // with {ADDRESS}, {NAME} or {LOCATION}, in any case, gets the device's own.
    public class TemplateMarkersTests
    {
        [Fact]
        public void DeviceMarkersAreReplacedWhateverTheirCase()
        {
            var p = new PSVPrinter("127.0.0.1", "IP") { Name = "P-12", Location = "Floor 3" };
            string value = "scan-{name}@{Address} ({LOCATION}) {name}";

            Assert.True(TemplateMarkers.HasMarkers(value));
            Assert.False(TemplateMarkers.HasMarkers("plain"));
            Assert.Equal("scan-P-12@127.0.0.1 (Floor 3) P-12", TemplateMarkers.ReplaceMarkers(p, value, null));
        }
    }
}
