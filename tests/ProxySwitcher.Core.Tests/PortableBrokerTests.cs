using System.Diagnostics;
using System.IO.Pipes;
using System.Net;
using ProxySwitcher.Core;

namespace ProxySwitcher.Core.Tests;

/// <summary>
/// The program's PortableBroker and the broker side (PortableBrokerServer) joined over the named
/// pipe the launch creates; the broker side runs in this process, with a network snapshot of the
/// test's own, and starts the sing-box stand-in.
/// </summary>
public class PortableBrokerTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);

    /// <summary>Ethernet and Wi-Fi, each with a default route and its LAN; the lower metric carries the internet.</summary>
    private static Ipv4RawSnapshot Network(uint ethernetMetric = 25, uint wifiMetric = 50, bool addresses = true, params Ipv4RawRoute[] extra) => new(
        [
            new(0x11, 5, ethernetMetric, Guid.NewGuid(), true, false, 6, "Ethernet"),
            new(0x22, 9, wifiMetric, Guid.NewGuid(), true, false, 71, "Wi-Fi")
        ],
        [
            new(0, 0, 0xC0A8_0101, 0, 0),
            new(0, 0, 0xC0A8_3201, 0, 1),
            new(0xC0A8_0100, 24, 0, 256, 0),
            new(0xC0A8_3200, 24, 0, 256, 1),
            .. extra
        ],
        addresses
            ? [new(0xC0A8_010A, 24, 0, WindowsIpv4Planner.IpDadStatePreferred, false), new(0xC0A8_320A, 24, 1, WindowsIpv4Planner.IpDadStatePreferred, false)]
            : []);

    private sealed class Session : IAsyncDisposable
    {
        public required PortableBrokerServer Server { get; init; }
        public PortableBroker Broker { get; private set; } = null!;
        public Ipv4RawSnapshot Snapshot { get; set; } = Network();
        private Task<int>? served;

        public static async Task<Session> StartAsync()
        {
            Session? session = null;
            session = new Session { Server = new PortableBrokerServer(ConfigBuilderTests.EnginePath, () => session!.Snapshot) };
            session.Broker = (PortableBroker)await PortableBroker.LaunchAsync((pipe, token) =>
            {
                session.served = Task.Run(async () =>
                {
                    await using var client = new NamedPipeClientStream(".", pipe, PipeDirection.InOut, PipeOptions.Asynchronous);
                    await client.ConnectAsync();
                    return await session.Server.RunAsync(client, token, default);
                });
                return null;
            }, default);
            return session;
        }

        /// <summary>Closing the program's side ends the broker, which exits with 0: no engine is left running.</summary>
        public async ValueTask DisposeAsync()
        {
            await Broker.DisposeAsync();
            Assert.Equal(0, await served!.WaitAsync(Wait));
        }
    }

    [Fact]
    public async Task PreparedPlanStartsTheEngineWhoseLinesArriveAndStopConfirmsItsExit()
    {
        await using var session = await Session.StartAsync();
        var broker = session.Broker;
        var started = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        broker.EngineOutput += line => { if (line.Contains("sing-box started")) started.TrySetResult(); };
        Assert.True(broker.IsReady);

        var plan = await broker.PrepareNetworkAsync(default);
        Assert.True(WindowsIpv4Planner.TryBuildPlan(session.Snapshot, 1, out var expected, out _));
        Assert.True(plan.SemanticallyEquals(expected!));
        Assert.Equal("Ethernet", plan.SelectInterface(IPAddress.Parse("93.184.216.34")).Alias);

        var engine = await broker.StartAsync(new AppSettings { ProxyHost = "proxy.example", ProxyAllPc = true },
            40123, new string('b', 64), CoreControlOptions.Create(), default);
        await started.Task.WaitAsync(Wait);
        Assert.Same(engine, broker.OwnedEngine);
        Assert.True(engine.IsRunning && engine.IsStateConfirmed);
        Assert.NotNull(engine.ControllerPort);
        var pid = engine.ProcessId!.Value;
        Assert.False(Process.GetProcessById(pid).HasExited);

        await engine.DisposeAsync();
        Assert.False(engine.IsRunning);
        Assert.True(engine.IsStateConfirmed);
        Assert.Throws<ArgumentException>(() => Process.GetProcessById(pid));
        Assert.True(broker.IsReady);
    }

    [Fact]
    public async Task ArmedPlanReportsAnUpdatedPlanThenWithdrawsItOnARouteChange()
    {
        await using var session = await Session.StartAsync();
        var broker = session.Broker;
        var changed = new TaskCompletionSource<Ipv4RoutingPlan>(TaskCreationOptions.RunContinuationsAsynchronously);
        var invalidated = new TaskCompletionSource<RoutingInvalidationReason>(TaskCreationOptions.RunContinuationsAsynchronously);
        broker.NetworkPlanChanged += plan => changed.TrySetResult(plan);
        broker.NetworkInvalidated += reason => invalidated.TrySetResult(reason);
        var prepared = await broker.PrepareNetworkAsync(default);

        // Wi-Fi's metric drops below Ethernet's: the internet leaves through Wi-Fi, the captured
        // prefixes stay, so the plan is updated.
        session.Snapshot = Network(ethernetMetric: 50, wifiMetric: 25);
        await session.Server.NetworkChangedAsync(RoutingInvalidationReason.InterfaceChanged, 0);
        var updated = await changed.Task.WaitAsync(Wait);
        Assert.Equal("Wi-Fi", updated.SelectInterface(IPAddress.Parse("93.184.216.34")).Alias);
        Assert.True(updated.Generation > prepared.Generation);
        Assert.True(broker.IsReady);

        // A new route changes what is captured, which the running engine cannot follow.
        session.Snapshot = Network(50, 25, true, new Ipv4RawRoute(0x0A00_0000, 8, 0xC0A8_0101, 1, 0));
        await session.Server.NetworkChangedAsync(RoutingInvalidationReason.RouteChanged, 1);
        Assert.Equal(RoutingInvalidationReason.RouteChanged, await invalidated.Task.WaitAsync(Wait));
        var failure = broker.PrimaryFailure!;
        Assert.Equal(PortableBrokerFailureCode.RoutingInvalidated, failure.Code);
        Assert.Equal(RoutingInvalidationOrigin.ChangeNotification, broker.RoutingNotice!.Origin);
        Assert.False(broker.IsReady);
    }

    [Fact]
    public async Task PlanWithoutSourceAddressIsRejectedWithItsPlannerCode()
    {
        await using var session = await Session.StartAsync();
        session.Snapshot = Network(addresses: false);

        var error = await Assert.ThrowsAsync<PortableBrokerFailureException>(() => session.Broker.PrepareNetworkAsync(default));
        Assert.Equal(PortableBrokerFailureCode.NetworkPreparationRejected, error.Code);
        Assert.Equal(new NetworkPreparationFailure(NetworkPreparationStage.PlanBuild, NetworkPreparationStatusKind.Planner, 6), error.NetworkPreparation);
        // A refused preparation leaves the broker ready, and no engine starts without a plan.
        Assert.True(session.Broker.IsReady);
        await Assert.ThrowsAsync<IOException>(() => session.Broker.StartAsync(new AppSettings { ProxyHost = "proxy.example" },
            40123, new string('b', 64), CoreControlOptions.Create(), default));
    }

    [Fact]
    public async Task CorruptFrameEndsTheSessionAsProtocolInvalid()
    {
        var closed = new TaskCompletionSource<RoutingInvalidationReason>(TaskCreationOptions.RunContinuationsAsynchronously);
        var subscribed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var broker = (PortableBroker)await PortableBroker.LaunchAsync((pipe, token) =>
        {
            _ = Task.Run(async () =>
            {
                // A broker that greets properly, then sends a frame with a wrong magic number.
                await using var client = new NamedPipeClientStream(".", pipe, PipeDirection.InOut, PipeOptions.Asynchronous);
                await client.ConnectAsync();
                await PortableBrokerProtocol.WriteAsync(client, PortableBrokerProtocol.Hello, 0, System.Text.Encoding.ASCII.GetBytes(token), default);
                Assert.Equal(PortableBrokerProtocol.Acknowledge, (await PortableBrokerProtocol.ReadAsync(client, default)).Type);
                await subscribed.Task;
                await client.WriteAsync(new byte[16]);
                await Assert.ThrowsAsync<EndOfStreamException>(() => client.ReadExactlyAsync(new byte[1]).AsTask());
            });
            return null;
        }, default);
        await using var owned = broker;
        broker.NetworkInvalidated += reason => closed.TrySetResult(reason);
        subscribed.SetResult();

        Assert.Equal(RoutingInvalidationReason.BrokerChannelClosed, await closed.Task.WaitAsync(Wait));
        Assert.Equal(PortableBrokerFailureCode.ProtocolInvalid, broker.PrimaryFailure!.Code);
        Assert.False(broker.IsReady);
        await Assert.ThrowsAsync<PortableBrokerFailureException>(() => broker.PrepareNetworkAsync(default));
    }

    [Fact]
    public async Task BrokerExitingDuringTheHandshakeIsReportedAsExited()
    {
        // The program's own wrapper, as the window creates it; the "broker" exits with code 2 at once.
        await using var broker = new AppLifetimePortableEngineBroker(ct => PortableBroker.LaunchAsync(
            (_, _) => Process.Start(new ProcessStartInfo(ConfigBuilderTests.EnginePath) { RedirectStandardError = true }), ct));
        var stopped = AppLifetimePortableEngineBrokerTests.Reaches(broker, AppLifetimeBrokerState.Stopped);

        var error = await Assert.ThrowsAsync<PortableBrokerFailureException>(() => broker.InitializeAsync());
        Assert.Equal((PortableBrokerFailureCode.BrokerExited, 2), (error.Code, error.BrokerExitCode));
        await stopped;
        Assert.True(broker.IsExitConfirmed);
    }
}
