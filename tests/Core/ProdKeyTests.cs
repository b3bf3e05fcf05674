using PSVCore;
using Xunit;

namespace Tests.Core
{
    // The product-key check that the settings run (PsvConfig.ProdKey, IsEntEditionEnabled): a
    // missing key or one that fails its checksum is refused and grants no edition.
    public class ProdKeyTests
    {
        [Theory]
        [InlineData(null)]
        [InlineData("")]
        [InlineData("ABCDEF-GHIJKL-MNOPQR-STUVW2")]
        public void MissingOrGarbageKeyIsRefused(string key)
        {
            bool match, enterprise, legacy;

            Assert.False(ProdKey.TestKey(key, out match, out enterprise, out legacy));
            Assert.False(match);
            Assert.False(enterprise);
            Assert.False(legacy);
        }
    }
}
