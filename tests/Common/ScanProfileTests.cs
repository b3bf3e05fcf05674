using System.Collections.Generic;
using OBTAVEL.Common.Scanning;
using Xunit;

namespace Tests.Common
{
    // Scan profiles sent to an MC860 (OkiScanDevice.Sync through MC860ProfileCompare): only the
    // device's form fields that differ from the stored profile are written; a new protocol
    // brings its encryption and centre-erase settings.
    public class ScanProfileTests
    {
        [Fact]
        public void OnlyChangedFieldsAreWrittenAndANewProtocolBringsItsSettings()
        {
            var stored = new ScanProfile { Protocol = "ftp", Address = "127.0.0.1", Folder = "Scans", Port = 21, Username = "scan", Password = "pw" };
            var device = new ScanProfileInDevice("Scans", 1, new Dictionary<string, string> {
                { "WLSPROFILEPROTOCOL", "1375" }, { "WLSPROFILETARGETURL", "//127.0.0.1/scans" },
                { "WLSPROFILEPORT", "445" }, { "WLSPROFILEUSERID", "SCAN" } });

            var changes = new MC860ProfileCompare().Compare(stored, device);

            Assert.Equal(new Dictionary<string, string> {
                { "WLSPROFILEPROTOCOL", "1376" }, { "WLSPROFILEENCIPHER", "1423" },
                { "WLSSCANTOFUNCCENTERERASEMM", "1" }, { "WLSSCANTOFUNCCENTERERASEINCH", "0.1" },
                { "WLSPROFILEPORT", "21" }, { "WLSPROFILEPASSWD", "pw" } }, changes);
            stored.Port = 445;
            stored.Protocol = "CIFS";
            stored.Password = null;
            Assert.Empty(new MC860ProfileCompare().Compare(stored, device));
        }
    }
}
