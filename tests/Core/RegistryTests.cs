using System.Linq;
using Microsoft.Win32;
using PSVCore;
using Xunit;

namespace Tests.Core
{
    // The engine's cycles read the settings (PsvConfig's registry values, through RegistryUtility)
    // on several threads at once: each read gives the stored value.
    public class RegistryTests
    {
        [Fact]
        public void ValueReadFromEightThreadsIsTheStoredOne()
        {
            const string subKey = @"SOFTWARE\PrintFleetTests";
            RegistryUtility.SetValue(RegistryUtility.HKEY_LOCAL_MACHINE, subKey, RegistryBitVersion.x64, "Conn", RegistryDataType.REG_SZ, "stored");
            try
            {
                int misses = Enumerable.Range(0, 8 * 300).AsParallel().WithDegreeOfParallelism(8).Count(i =>
                    !"stored".Equals(RegistryUtility.GetValue(RegistryUtility.HKEY_LOCAL_MACHINE, subKey, "Conn", RegistryBitVersion.x64)));
                Assert.Equal(0, misses);
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(subKey, false);
            }
        }

        // The pages ask whether the engine's service is installed (its ImagePath) before they send
        // to it, from several sessions at once while settings are read: each finds it installed.
        [Fact]
        public void ServiceAskedFromEightThreadsIsInstalled()
        {
            const string subKey = @"SYSTEM\CurrentControlSet\Services\PrintFleetTests";
            RegistryUtility.SetValue(RegistryUtility.HKEY_LOCAL_MACHINE, subKey, RegistryBitVersion.x64, "ImagePath", RegistryDataType.REG_SZ, "/bin/true");
            try
            {
                int misses = Enumerable.Range(0, 8 * 300).AsParallel().WithDegreeOfParallelism(8).Count(i => i % 2 == 0
                    ? !System.ServiceProcess.ServiceControllerExtension.IsInstalled("PrintFleetTests")
                    : RegistryUtility.GetValue(RegistryUtility.HKEY_LOCAL_MACHINE, subKey, "ImagePath", RegistryBitVersion.x64) == null);
                Assert.Equal(0, misses);
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(subKey, false);
            }
        }
    }
}
