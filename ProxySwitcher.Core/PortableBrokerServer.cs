using System.Buffers.Binary;
using System.ComponentModel;
using System.Text;
using System.Threading.Channels;

namespace ProxySwitcher.Core;

/// <summary>
/// The broker's side of the protocol, run by ProxySwitcher.Broker.exe over the program's pipe: it
/// prepares the IPv4 plan, runs the engine in TUN mode for that plan and, while the plan is armed,
/// reports network changes. Replies (20) carry four little-endian uints: status, kind, diag and
/// zero. Status 0 means the engine was stopped, 1 that none runs, 2 that it runs with diag as its
/// process id, 4 a refusal whose kind names the request: 1 one not served here, 2 Start, 3 Stop.
/// </summary>
internal sealed class PortableBrokerServer
{
    private readonly string enginePath;
    private readonly Func<Ipv4RawSnapshot> capture;
    private readonly bool live;
    /// <summary>Requests and network changes are handled one at a time.</summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>Replies, output lines and notices leave in order through one writer.</summary>
    private readonly Channel<(ushort Type, uint Id, byte[] Payload)> outgoing =
        Channel.CreateUnbounded<(ushort, uint, byte[])>(new UnboundedChannelOptions { SingleReader = true });
    private EngineProcess? engine;
    private Ipv4RoutingPlan? armed;
    private IDisposable? monitor;
    private ulong generation;

    /// <summary>
    /// Without a capture the snapshot is Windows' own and RouteMonitor watches for changes; with
    /// one, changes are reported through NetworkChangedAsync.
    /// </summary>
    internal PortableBrokerServer(string enginePath, Func<Ipv4RawSnapshot>? capture = null)
    {
        this.enginePath = enginePath;
        live = capture is null;
        this.capture = capture ?? (() => OperatingSystem.IsWindows()
            ? WindowsIpv4Planner.CaptureLiveSnapshot()
            : throw new PlatformNotSupportedException());
    }

    /// <summary>
    /// One session: Hello with the token, the program's Acknowledge, then requests until the
    /// channel ends. The engine is stopped at the end; the result, the process exit code, is 0
    /// only when no engine is left running.
    /// </summary>
    internal async Task<int> RunAsync(Stream channel, string token, CancellationToken cancellationToken)
    {
        var writer = WriteAllAsync(channel);
        try
        {
            Send(PortableBrokerProtocol.Hello, 0, Encoding.ASCII.GetBytes(token));
            if ((await PortableBrokerProtocol.ReadAsync(channel, cancellationToken).ConfigureAwait(false)).Type !=
                PortableBrokerProtocol.Acknowledge)
                throw PortableBrokerProtocol.Invalid();
            while (true)
            {
                var request = await PortableBrokerProtocol.ReadAsync(channel, cancellationToken).ConfigureAwait(false);
                await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
                try { await HandleAsync(request).ConfigureAwait(false); }
                finally { gate.Release(); }
            }
        }
        catch (Exception)
        {
            // The channel ended or carried something other than the protocol; either way the
            // engine must not outlive the session.
        }
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            Disarm();
            outgoing.Writer.TryComplete();
            await writer.ConfigureAwait(false);
            if (engine is null) return 0;
            try { await engine.DisposeAsync().ConfigureAwait(false); }
            catch (IOException) { return 1; }
            return 0;
        }
        finally { gate.Release(); }
    }

    /// <summary>Anything but a request (a reply or an event from the program) ends the session.</summary>
    private async Task HandleAsync(PortableBrokerProtocol.Frame request)
    {
        switch (request.Type)
        {
            case PortableBrokerProtocol.Start:
                await StartAsync(request).ConfigureAwait(false);
                break;
            case PortableBrokerProtocol.Stop:
                await StopAsync(request.RequestId).ConfigureAwait(false);
                break;
            case PortableBrokerProtocol.Status:
                Reply(request.RequestId, engine is { IsRunning: true, ProcessId: int id } ? (2u, 0u, (uint)id) : (1u, 0u, 0u));
                break;
            case PortableBrokerProtocol.PrepareNetwork:
                Prepare(request.RequestId);
                break;
            case PortableBrokerProtocol.ConfigureGuard or PortableBrokerProtocol.CleanupLegacyInstall:
                Reply(request.RequestId, (4, 1, 0));
                break;
            default:
                throw PortableBrokerProtocol.Invalid();
        }
    }

    /// <summary>
    /// The engine starts only for the armed plan, which the request names by its generation, and
    /// only when none runs. Its configuration is the TUN one for that plan.
    /// </summary>
    private async Task StartAsync(PortableBrokerProtocol.Frame request)
    {
        var start = PortableBrokerProtocol.DecodeStart(request.Payload);
        if (armed is null || armed.Generation != start.RoutingGeneration || engine is { IsRunning: true })
        {
            Reply(request.RequestId, (4, 2, 0));
            return;
        }
        if (engine is not null) await engine.DisposeAsync().ConfigureAwait(false);
        engine = null;
        var started = new EngineProcess();
        started.OutputLine += Forward;
        try
        {
            var json = ConfigBuilder.Build(start.Settings, start.GatewayPort, start.GatewayToken, true, 0, null,
                new CoreControlOptions(start.ApiToken), armed);
            await started.StartAsync(enginePath, json, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception error) when (error is IOException or Win32Exception or ArgumentException or InvalidOperationException)
        {
            await started.DisposeAsync().ConfigureAwait(false);
            Reply(request.RequestId, (4, 2, 0));
            return;
        }
        engine = started;
        Reply(request.RequestId, (2, 0, (uint)started.ProcessId!.Value));
    }

    private async Task StopAsync(uint id)
    {
        if (engine is not null)
        {
            try { await engine.DisposeAsync().ConfigureAwait(false); }
            catch (IOException)
            {
                Reply(id, (4, 3, 0));
                return;
            }
            engine = null;
            Disarm();
            Reply(id, (0, 0, 0));
            return;
        }
        Disarm();
        Reply(id, (1, 0, 0));
    }

    /// <summary>
    /// Answers with the plan (23), armed from then on, or with the structured failure (24): a
    /// capture that fails at its first table, the planner's code, or a watch that cannot start.
    /// </summary>
    private void Prepare(uint id)
    {
        Disarm();
        var plan = Replan(out var failure);
        if (plan is null)
        {
            Send(PortableBrokerProtocol.NetworkPreparationFailure, id, EncodePreparationFailure(failure!));
            return;
        }
        if (live && OperatingSystem.IsWindows())
        {
            try { monitor = new RouteMonitor((reason, type) => _ = NetworkChangedAsync(reason, type)); }
            catch (Win32Exception error)
            {
                Send(PortableBrokerProtocol.NetworkPreparationFailure, id, EncodePreparationFailure(new(
                    NetworkPreparationStage.SessionArm, NetworkPreparationStatusKind.Win32, (uint)error.NativeErrorCode)));
                return;
            }
        }
        armed = plan;
        Send(PortableBrokerProtocol.NetworkPlan, id, PortableBrokerProtocol.EncodeNetworkPlan(plan));
    }

    private Ipv4RoutingPlan? Replan(out NetworkPreparationFailure? failure)
    {
        failure = null;
        Ipv4RawSnapshot snapshot;
        try { snapshot = capture(); }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            failure = new(NetworkPreparationStage.InterfaceTable, NetworkPreparationStatusKind.None, 0);
            return null;
        }
        if (WindowsIpv4Planner.TryBuildPlan(snapshot, ++generation, out var plan, out var code)) return plan;
        failure = new(NetworkPreparationStage.PlanBuild, NetworkPreparationStatusKind.Planner, code);
        return null;
    }

    /// <summary>
    /// A change of routes, interfaces or addresses while a plan is armed: the plan is built again.
    /// The same plan says nothing; one that keeps the interfaces and the captured prefixes, which
    /// the running engine holds, goes out as an update (25); anything else withdraws the plan (22).
    /// </summary>
    internal async Task NetworkChangedAsync(RoutingInvalidationReason reason, uint notificationType)
    {
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (armed is not { } current) return;
            var plan = Replan(out var failure);
            if (plan is not null && plan.SemanticallyEquals(current)) return;
            if (plan is not null && plan.Interfaces.SequenceEqual(current.Interfaces) && plan.Capture.SequenceEqual(current.Capture))
            {
                armed = plan;
                Send(PortableBrokerProtocol.NetworkUpdated, 0, PortableBrokerProtocol.EncodeNetworkPlan(plan));
                return;
            }
            Disarm();
            Send(PortableBrokerProtocol.RoutingInvalidated, 0, plan is null
                ? EncodeNotice(RoutingInvalidationReason.ProofMismatch, RoutingInvalidationOrigin.Replan,
                    100 + (uint)failure!.Stage, failure.StatusKind, failure.Status, current.Generation, 0)
                : EncodeNotice(reason, RoutingInvalidationOrigin.ChangeNotification, 0, NetworkPreparationStatusKind.None, 0,
                    current.Generation, notificationType));
        }
        finally { gate.Release(); }
    }

    private void Disarm()
    {
        armed = null;
        monitor?.Dispose();
        monitor = null;
    }

    /// <summary>Each line goes out with its newline, in frames of at most 4096 bytes.</summary>
    private void Forward(string line)
    {
        var bytes = Encoding.UTF8.GetBytes(line + "\n");
        for (var offset = 0; offset < bytes.Length; offset += 4096)
            Send(PortableBrokerProtocol.Output, 0, bytes[offset..Math.Min(offset + 4096, bytes.Length)]);
    }

    private void Reply(uint id, (uint Status, uint Kind, uint Diag) reply)
    {
        var payload = new byte[16];
        BinaryPrimitives.WriteUInt32LittleEndian(payload, reply.Status);
        BinaryPrimitives.WriteUInt32LittleEndian(payload.AsSpan(4), reply.Kind);
        BinaryPrimitives.WriteUInt32LittleEndian(payload.AsSpan(8), reply.Diag);
        Send(PortableBrokerProtocol.Reply, id, payload);
    }

    private void Send(ushort type, uint id, byte[] payload) => outgoing.Writer.TryWrite((type, id, payload));

    private async Task WriteAllAsync(Stream channel)
    {
        try
        {
            await foreach (var (type, id, payload) in outgoing.Reader.ReadAllAsync().ConfigureAwait(false))
                await PortableBrokerProtocol.WriteAsync(channel, type, id, payload, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception error) when (error is IOException or ObjectDisposedException) { }
    }

    /// <summary>The 16-byte frame 24 that NetworkPreparationFailure.Decode reads.</summary>
    private static byte[] EncodePreparationFailure(NetworkPreparationFailure failure)
    {
        var bytes = new byte[16];
        BinaryPrimitives.WriteUInt32LittleEndian(bytes, 1);
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(4), (uint)failure.Stage);
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(8), (uint)failure.StatusKind);
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(12), failure.Status);
        return bytes;
    }

    /// <summary>
    /// The 80-byte notice that RoutingInvalidationNotice decodes, with the armed generation
    /// (presence 64) and, for a change notification, its trigger (presence 32).
    /// </summary>
    private static byte[] EncodeNotice(RoutingInvalidationReason reason, RoutingInvalidationOrigin origin, uint proof,
        NetworkPreparationStatusKind kind, uint status, ulong generation, uint notificationType)
    {
        var bytes = new byte[80];
        var trigger = origin == RoutingInvalidationOrigin.ChangeNotification;
        void Word(int offset, uint value) => BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(offset), value);
        Word(0, 1);
        Word(4, (uint)reason);
        Word(8, (uint)origin);
        Word(12, (uint)kind);
        Word(16, status);
        Word(20, trigger ? 96u : 64u);
        BinaryPrimitives.WriteUInt64LittleEndian(bytes.AsSpan(24), generation);
        if (trigger)
        {
            Word(64, (uint)reason);
            Word(68, notificationType);
        }
        Word(76, proof);
        return bytes;
    }
}
