using System.Buffers.Binary;
using System.Net;
using ProxySwitcher.Core;

namespace ProxySwitcher.Core.Tests;

public class PortableBrokerProtocolTests
{
    private static readonly string GatewayToken = new('a', 64), ApiToken = string.Concat(Enumerable.Repeat("0123456789abcdef", 4));

    internal static byte[] Words(params uint[] values)
    {
        var bytes = new byte[values.Length * 4];
        for (var i = 0; i < values.Length; i++) BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(i * 4), values[i]);
        return bytes;
    }

    /// <summary>An 80-byte notice; fields are (offset, value) pairs over a zeroed body with format 1.</summary>
    private static byte[] Notice(params (int Offset, ulong Value)[] fields)
    {
        var bytes = new byte[80];
        BinaryPrimitives.WriteUInt32LittleEndian(bytes, 1);
        foreach (var (offset, value) in fields)
            if (offset is 24 or 32 or 40) BinaryPrimitives.WriteUInt64LittleEndian(bytes.AsSpan(offset), value);
            else BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(offset), (uint)value);
        return bytes;
    }

    internal static Ipv4RoutingPlan VpnPlan(ulong generation) => new(generation,
        [new(11, 5, "Ethernet"), new(12, 9, "PlanetVPN", true)],
        [new(new(0, 1), 1), new(new(0x8000_0000, 1), 1), new(new(0, 0), 0)],
        [new(0x0800_0000, 8)],
        [new(new(0, 0), 0)]);

    [Fact]
    public void StartRequestCarriesEverySettingToTheBroker()
    {
        var settings = new AppSettings(true, @"C:\Apps\Telegram.exe", ["Example.COM", "chatgpt.com"])
        {
            ProxyHost = "Proxy.Example.net",
            ProxyApplications = ["chrome.exe", "Code.exe"],
            GuardedPresets = ["claude"],
            ProxyAllPc = true,
            RouteViaVpn = true,
            SuppressIpv6Dns = true
        };

        var decoded = PortableBrokerProtocol.DecodeStart(PortableBrokerProtocol.EncodeStart(settings, 40123, GatewayToken, ApiToken, 7));

        Assert.Equal((40123, GatewayToken, ApiToken, 7UL), (decoded.GatewayPort, decoded.GatewayToken, decoded.ApiToken, decoded.RoutingGeneration));
        var s = decoded.Settings;
        Assert.Equal(("proxy.example.net", @"C:\Apps\Telegram.exe", true, true, true, true),
            (s.ProxyHost, s.TelegramPath, s.TelegramEnabled, s.ProxyAllPc, s.RouteViaVpn, s.SuppressIpv6Dns));
        Assert.Equal(["example.com", "chatgpt.com"], s.Domains);
        Assert.Equal(["chrome.exe", "Code.exe"], s.ProxyApplications);
        Assert.Equal(["Claude"], s.GuardedPresets);
    }

    [Theory]
    [InlineData(0)] // trailing byte
    [InlineData(1)] // unknown flag bit
    [InlineData(2)] // zero routing generation
    public void DamagedStartRequestIsProtocolCorruption(int damage)
    {
        var bytes = PortableBrokerProtocol.EncodeStart(new AppSettings { ProxyHost = "proxy.example.net" }, 1080, GatewayToken, ApiToken, 3).ToList();
        if (damage == 0) bytes.Add(0);
        if (damage == 1) bytes[11] |= 0x80;
        if (damage == 2) bytes[0] = 0;
        Assert.Throws<PortableBrokerProtocolException>(() => PortableBrokerProtocol.DecodeStart(bytes.ToArray()));
    }

    [Fact]
    public void PreparedNetworkPlanRoundTripsIntoTheRoutingState()
    {
        var plan = VpnPlan(42);
        var routing = new PortableBrokerRoutingState();
        routing.BeginPreparation();
        using var pending = new PortableBrokerPendingRequest(3, PortableBrokerProtocol.NetworkPlan, onAcceptedPlan: routing.Prepared);

        var payload = PortableBrokerProtocol.EncodeNetworkPlan(plan);
        pending.Accept(new(PortableBrokerProtocol.NetworkPlan, 3, payload));

        Assert.Equal(2U, BinaryPrimitives.ReadUInt32LittleEndian(payload)); // virtual interface needs format 2
        Assert.True(pending.WaitAsync(default, default, default).IsCompletedSuccessfully);
        var received = routing.Plan!;
        Assert.False(routing.IsPreparing);
        Assert.Equal(42UL, received.Generation);
        Assert.True(received.SemanticallyEquals(plan));
        Assert.Equal("PlanetVPN", received.SelectInterface(IPAddress.Parse("8.8.8.8")).Alias);
        Assert.Equal("Ethernet", received.SelectInterface(IPAddress.Parse("8.8.8.8"), true).Alias);
        // A second plan of another generation during the same preparation is corruption.
        Assert.Throws<PortableBrokerProtocolException>(() => routing.ObservePlan(VpnPlan(43)));
    }

    [Fact]
    public void RoutingInvalidationNoticeDecodesIntoItsReason()
    {
        Assert.Equal(RoutingInvalidationReason.InterfaceChanged, PortableBrokerProtocol.DecodeInvalidation(Words(2)));

        // A route notification: origin 1 with its trigger (presence 32) and generation (presence 64).
        var notice = RoutingInvalidationNotice.Decode(Notice((4, 1), (8, 1), (20, 96), (24, 9), (64, 1), (68, 2)));
        Assert.Equal((RoutingInvalidationReason.RouteChanged, RoutingInvalidationOrigin.ChangeNotification, 9UL),
            (notice.Reason, notice.Origin, notice.Generation));
        Assert.Contains("RoutingReason=route_notification; RoutingOrigin=ChangeNotification", notice.DiagnosticText);
        notice.RequireContext(9, preparing: false);
        Assert.Throws<PortableBrokerProtocolException>(() => notice.RequireContext(8, preparing: false));

        // A proof mismatch raised at preparation stage 5 (proof 105) with a Win32 status.
        var stage = RoutingInvalidationNotice.Decode(Notice((4, 5), (8, 10), (12, 1), (16, 5), (20, 64), (24, 9), (76, 105)));
        Assert.Equal((RoutingInvalidationReason.ProofMismatch, NetworkPreparationStatusKind.Win32, 105U), (stage.Reason, stage.StatusKind, stage.LastProof));
    }

    public static TheoryData<byte[]> MalformedNotices => new()
    {
        Words(6),                                                   // reason past 5
        Words(1, 1),                                                // neither 4 nor 80 bytes
        Notice((4, 1), (8, 1), (20, 64), (24, 9)),                  // change notification without its trigger
        Notice((4, 2), (8, 1), (20, 96), (24, 9), (64, 1), (68, 1)), // trigger kind differs from the reason
        Notice((4, 5), (8, 10), (12, 1), (16, 0), (76, 105)),       // Win32 kind without a status
        Notice((4, 5), (8, 10), (76, 130)),                         // proof past the last stage
    };

    [Theory, MemberData(nameof(MalformedNotices))]
    public void MalformedNoticeIsProtocolCorruption(byte[] payload) =>
        Assert.Throws<PortableBrokerProtocolException>(() => RoutingInvalidationNotice.Decode(payload));

    [Fact]
    public async Task ReceiverDeliversFramesThenEndsMalformedChannelAsProtocolCorruption()
    {
        using var stream = new MemoryStream();
        await PortableBrokerProtocol.WriteAsync(stream, PortableBrokerProtocol.Output, 0, "engine "u8.ToArray(), default);
        await PortableBrokerProtocol.WriteAsync(stream, PortableBrokerProtocol.Output, 0, "ready\r\n"u8.ToArray(), default);
        await PortableBrokerProtocol.WriteAsync(stream, PortableBrokerProtocol.RoutingInvalidated, 0, Words(4), default);
        await PortableBrokerProtocol.WriteAsync(stream, PortableBrokerProtocol.Output, 0, "x"u8.ToArray(), default);
        var bytes = stream.ToArray();
        // The last frame, an event, claims a request id.
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(bytes.Length - 5), 4);
        List<string> lines = [];
        List<PortableBrokerProtocol.Frame> frames = [];
        PortableBrokerFailureCode? end = null;

        await PortableBrokerReceiver.RunAsync(new MemoryStream(bytes), frames.Add, lines.Add, code => end = code, default);

        Assert.Equal(["engine ready"], lines);
        Assert.Equal(RoutingInvalidationReason.WatcherLost, PortableBrokerProtocol.DecodeInvalidation(Assert.Single(frames).Payload));
        Assert.Equal(PortableBrokerFailureCode.ProtocolInvalid, end);
    }

    [Fact]
    public async Task PendingRequestIsSettledByItsReply()
    {
        using var pending = new PortableBrokerPendingRequest(5, PortableBrokerProtocol.Reply);
        var ack = Words(2, 0, 4321, 0);
        pending.Accept(new(PortableBrokerProtocol.Reply, 5, ack));
        Assert.Equal(ack, await pending.WaitAsync(default, default, default));
        // A reply for another request never settles this one.
        using var other = new PortableBrokerPendingRequest(6, PortableBrokerProtocol.Reply);
        Assert.Throws<PortableBrokerProtocolException>(() => other.Accept(new(PortableBrokerProtocol.Reply, 5, ack)));
    }

    [Fact]
    public async Task PrepareIsSettledByStructuredPreparationFailure()
    {
        using var pending = new PortableBrokerPendingRequest(8, PortableBrokerProtocol.NetworkPlan);
        pending.Accept(new(PortableBrokerProtocol.NetworkPreparationFailure, 8, Words(1, 21, 3, 4)));

        var error = await Assert.ThrowsAsync<PortableBrokerFailureException>(() => pending.WaitAsync(default, default, default));
        Assert.Equal(PortableBrokerFailureCode.NetworkPreparationRejected, error.Code);
        Assert.Equal(new NetworkPreparationFailure(NetworkPreparationStage.PlanBuild, NetworkPreparationStatusKind.Planner, 4), error.NetworkPreparation);
        Assert.Equal(("network_preparation_rejected", "network_prepare"), (error.DiagnosticCode, error.DiagnosticStage));
        // A structured rejection answers only a Prepare request.
        using var start = new PortableBrokerPendingRequest(9, PortableBrokerProtocol.Reply);
        Assert.Throws<PortableBrokerProtocolException>(() => start.Accept(new(PortableBrokerProtocol.NetworkPreparationFailure, 9, Words(1, 21, 3, 4))));
    }

    [Theory]
    [InlineData(new uint[] { 2, 1, 1, 5 })]  // unknown format
    [InlineData(new uint[] { 1, 30, 1, 5 })] // undefined stage
    [InlineData(new uint[] { 1, 1, 0, 5 })]  // status without a kind
    [InlineData(new uint[] { 1, 21, 3, 3 })] // not a planner code
    [InlineData(new uint[] { 1, 1, 2, 5 })]  // HRESULT that is not a failure
    [InlineData(new uint[] { 1, 1, 1 })]     // short payload
    public void MalformedPreparationFailureIsProtocolCorruption(uint[] words) =>
        Assert.Throws<PortableBrokerProtocolException>(() => NetworkPreparationFailure.Decode(Words(words)));

    [Fact]
    public async Task PendingRequestTimesOutAtItsDeadline()
    {
        using var pending = new PortableBrokerPendingRequest(7, PortableBrokerProtocol.Reply);
        using var deadline = new CancellationTokenSource(TimeSpan.FromMilliseconds(50));
        var error = await Assert.ThrowsAsync<PortableBrokerFailureException>(() => pending.WaitAsync(default, default, deadline.Token));
        Assert.Equal(PortableBrokerFailureCode.RequestTimedOut, error.Code);
    }
}
