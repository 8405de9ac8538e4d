using EmbeddedHttpServer.Utils;
using Xunit;

namespace Magasin.Tests.EmbeddedHttpServer
{
    public class IPSubnetTests
    {
        [Theory]
        [InlineData("192.168.16.0/20", "192.168.31.200", true)]
        [InlineData("192.168.16.0/20", "192.168.32.1", false)]
        [InlineData("10.0.0.1", "10.0.0.1", true)]
        [InlineData("10.0.0.1", "10.0.0.2", false)]
        [InlineData("localhost", "::1", true)]
        [InlineData("none", "127.0.0.1", false)]
        [InlineData("any", "8.8.8.8", true)]
        [InlineData("0.0.0.0", "192.168.1.10", true)]
        [InlineData("::1/128", "127.0.0.1", false)]
        public void IsOnSubnet_SuitLaNotationCIDR(string subnet, string address, bool attendu)
        {
            Assert.Equal(attendu, new IPSubnet(subnet).IsOnSubnet(address));
        }
    }
}
