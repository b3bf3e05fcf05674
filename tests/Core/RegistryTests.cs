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
    }
}
