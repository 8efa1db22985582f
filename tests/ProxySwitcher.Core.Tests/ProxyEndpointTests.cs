using ProxySwitcher.Core;

namespace ProxySwitcher.Core.Tests;

public class ProxyEndpointTests
{
    [Fact]
    public void CreateNormalizesHostAndRefusesUnconfigured()
    {
        var endpoint = ProxyEndpoint.Create(" Proxy.Example.COM ", 8080, ProxyProtocol.Http, false);
        Assert.Equal("proxy.example.com", endpoint.Host);
        Assert.Throws<ArgumentException>(() => ProxyEndpoint.Create(
            ProxyEndpoint.Unconfigured.Host, ProxyEndpoint.Unconfigured.Port,
            ProxyEndpoint.Unconfigured.Protocol, ProxyEndpoint.Unconfigured.UseTls));
    }
}
