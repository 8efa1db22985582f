using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ProxySwitcher.Core.Tests;

public sealed class ConnectGatewayTests(ProxyDaemons daemons) : IClassFixture<ProxyDaemons>
{
    private static CancellationToken Soon => new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token;

    private ConnectGateway Gateway(string kind, string? password = ProxyDaemons.Password, bool trust = true,
        DiagnosticLog? log = null)
    {
        var (port, protocol, tls) = kind switch
        {
            "http" => (daemons.Http, ProxyProtocol.Http, false),
            "https" => (daemons.Https, ProxyProtocol.Https, true),
            "socks5" => (daemons.Socks5, ProxyProtocol.Socks5, false),
            "socks5+tls" => (daemons.Socks5Tls, ProxyProtocol.Socks5, true),
            _ => (daemons.Socks4, ProxyProtocol.Socks4, false)
        };
        var gateway = new ConnectGateway(ProxyDaemons.User, protocol == ProxyProtocol.Socks4 ? "" : password!,
            ProxyEndpoint.Create("127.0.0.1", port, protocol, tls), trust ? daemons.Root : null, log);
        gateway.AllowIsolatedTransport();
        return gateway;
    }

    /// <summary>
    /// Sends a CONNECT to the started gateway's listener, as the engine's "nl" outbound does, and
    /// returns the stream with the reply header (empty when the gateway closed without one).
    /// </summary>
    private static Task<(NetworkStream, string)> LocalConnect(ConnectGateway gateway, string target, bool token = true) =>
        LocalConnect(gateway.Port, target, token
            ? Convert.ToBase64String(Encoding.ASCII.GetBytes(ConnectGateway.LocalUsername + ":" + gateway.Token))
            : null);

    /// <summary>A CONNECT to a local port, with Basic authorization when it is given.</summary>
    internal static async Task<(NetworkStream, string)> LocalConnect(int port, string target, string? authorization)
    {
        var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, port, Soon);
        var stream = client.GetStream();
        await stream.WriteAsync(Encoding.ASCII.GetBytes($"CONNECT {target} HTTP/1.1\r\nHost: {target}\r\n" +
            (authorization is null ? "" : $"Proxy-Authorization: Basic {authorization}\r\n") + "\r\n"), Soon);
        var reply = new StringBuilder();
        var one = new byte[1];
        while (!reply.ToString().EndsWith("\r\n\r\n") && await stream.ReadAsync(one, Soon) == 1)
            reply.Append((char)one[0]);
        return (stream, reply.ToString());
    }

    internal static async Task<string> Echo(Stream stream, string text)
    {
        await stream.WriteAsync(Encoding.ASCII.GetBytes(text), Soon);
        var buffer = new byte[text.Length];
        await stream.ReadExactlyAsync(buffer, Soon);
        return Encoding.ASCII.GetString(buffer);
    }

    [Theory]
    [InlineData("http")]
    [InlineData("https")]
    [InlineData("socks5")]
    [InlineData("socks5+tls")]
    [InlineData("socks4")]
    public async Task Tunnel_CarriesBytesThroughEachProxyKind(string kind)
    {
        await using var gateway = Gateway(kind);
        gateway.Start();
        var (stream, reply) = await LocalConnect(gateway, $"127.0.0.1:{daemons.Echo}");
        using (stream)
        {
            Assert.StartsWith("HTTP/1.1 200 ", reply);
            Assert.Equal("ping through " + kind, await Echo(stream, "ping through " + kind));
            Assert.Equal(("authorized", 1, 1), (gateway.State, gateway.Established, gateway.ActiveConnections));
        }
    }

    [Fact]
    public async Task LocalRequestWithoutToken_Gets407AndNeverReachesTheProxy()
    {
        await using var gateway = Gateway("http");
        gateway.Start();
        var (stream, reply) = await LocalConnect(gateway, $"127.0.0.1:{daemons.Echo}", token: false);
        stream.Dispose();
        Assert.StartsWith("HTTP/1.1 407 ", reply);
        Assert.Equal(0, gateway.Attempted);
    }

    [Theory]
    [InlineData("http")]
    [InlineData("socks5")]
    public async Task WrongCredentials_BlockTheGatewayWithOneFailed(string kind)
    {
        await using var gateway = Gateway(kind, password: "wrong");
        var failures = new List<string>();
        gateway.Failed += failures.Add;
        await Assert.ThrowsAsync<UserVisibleException>(() => gateway.ProbeAsync(Soon));
        await Assert.ThrowsAnyAsync<IOException>(() => gateway.OpenAsync($"127.0.0.1:{daemons.Echo}", null, Soon));
        Assert.Equal(("blocked", 1, 1), (gateway.State, failures.Count, gateway.Attempted));
        Assert.Contains("логин или пароль", failures[0]);
    }

    [Theory]
    [InlineData("http", "127.0.0.1:22", 403)]
    [InlineData("socks5", "127.0.0.1:{0}", 5)]
    [InlineData("socks4", "127.0.0.1:{0}", 91)]
    public async Task RejectedTarget_ReachesTargetEventsAndTrace(string kind, string target, int code)
    {
        target = string.Format(target, ProxyDaemons.FreePort());
        using var log = new DiagnosticLog(Path.Combine(daemons.Folder, "log-" + kind));
        await using var gateway = Gateway(kind, log: log);
        var rejected = new List<(string, string, int)>();
        gateway.TargetRejected += (where, status) => rejected.Add((where, "Http", status));
        gateway.TargetProtocolRejected += (where, protocol, status) => rejected.Add((where, protocol.ToString(), status));
        var warnings = new List<string>();
        gateway.TargetFailed += warnings.Add;
        gateway.Start();
        var (stream, reply) = await LocalConnect(gateway, target);
        stream.Dispose();
        var state = gateway.State;
        await gateway.DisposeAsync();

        Assert.Equal("", reply);
        var (where, protocol, status) = Assert.Single(rejected);
        Assert.Equal((target, kind == "http" ? "Http" : gateway.Protocol.ToString()), (where, protocol));
        Assert.Equal(code, status);
        Assert.Contains(target, Assert.Single(warnings));
        Assert.NotEqual("blocked", state);
        Assert.Contains("Outcome=TargetRejected", File.ReadAllText(log.CurrentFilePath));
    }

    [Fact]
    public async Task Probe_ChecksTlsToExampleCom_AndExitIpIsLookedUpThroughTheGateway()
    {
        await using var gateway = Gateway("http");
        await gateway.ProbeAsync(Soon);
        Assert.Equal("authorized", gateway.State);
        Assert.Equal(ProxyDaemons.ExitAddress, await ProxyExitIpService.GetExitIpAsync(gateway, Soon));

        await using var untrusting = Gateway("http", trust: false);
        var error = await Assert.ThrowsAsync<UserVisibleException>(() => untrusting.ProbeAsync(Soon));
        Assert.Contains("TLS", error.Message);
    }

    [Fact]
    public async Task Routing_KeepsTunnelsOnTheCurrentPlan()
    {
        static Ipv4RoutingPlan Plan(ulong generation, ushort loopbackInterface) => new(generation,
            [new(1, 1, "eth0"), new(2, 2, "wlan0")],
            [new(new(0x01000000, 8), 0), new(new(0x7F000000, 8), loopbackInterface)], [new(0x0A000000, 8)]);
        await using var gateway = Gateway("socks5");
        await Assert.ThrowsAsync<IOException>(() => gateway.PrepareRoutingAsync(
            new Ipv4RoutingPlan(1, [new(1, 1, "eth0")], [new(new(0x01000000, 8), 0)], [new(0x0A000000, 8)]), false, Soon));
        await gateway.PrepareRoutingAsync(Plan(1, 0), false, Soon);
        gateway.Start();

        var (kept, _) = await LocalConnect(gateway, $"127.0.0.1:{daemons.Echo}");
        await gateway.TransitionRoutingAsync(Plan(2, 0), false, Soon);
        Assert.Equal("kept", await Echo(kept, "kept"));
        await gateway.TransitionRoutingAsync(Plan(3, 1), false, Soon);
        Assert.Equal(0, await kept.ReadAsync(new byte[1], Soon));

        var (closed, _) = await LocalConnect(gateway, $"127.0.0.1:{daemons.Echo}");
        gateway.InvalidateRouting();
        Assert.Equal(0, await closed.ReadAsync(new byte[1], Soon));
        var (_, refused) = await LocalConnect(gateway, $"127.0.0.1:{daemons.Echo}");
        Assert.Equal(("", "blocked"), (refused, gateway.State));
    }
}
