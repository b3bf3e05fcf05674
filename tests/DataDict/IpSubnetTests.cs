using System.Collections;
using OBTAVEL.DataDict;
using Xunit;

namespace Tests.DataDict
{
    // Discovery expands a subnet into the addresses to ask: the /24 rule skips .0 and .255.
    public class IpSubnetTests
    {
        [Fact]
        public void Subnet24ListsTheHostsButNetworkAndBroadcast()
        {
            ArrayList list = IpSubnet.getIPAddressFromSubnet("255.255.255.0", "127.0.5.77");

            Assert.Equal(254, list.Count);
            Assert.Equal("127.0.5.1", list[0]);
            Assert.Equal("127.0.5.254", list[253]);
        }

        // a /24 whose third octet is 0, as in most private networks
        [Fact]
        public void Subnet24WithThirdOctetZeroListsItsHosts()
        {
            Assert.Equal(254, IpSubnet.getIPAddressFromSubnet("255.255.255.0", "127.0.0.77").Count);
        }
    }
}
