/*
 * Connects the app to a separate helper process and checks who launched it. Receives framed helper
 * output, splits log bytes into text lines, and reports one termination reason per receive run.
 * Races the startup handshake against the helper's exit, and turns broker state into user-facing
 * text. Encodes and reads fixed 8-byte launch-context frames. Verifies through Win32 that a
 * process ID is a live process of the same user, session, executable and integrity level.
 * Interfaces carry default members, so an implementation overrides only the features it supports.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace ProxySwitcher.Core;

public interface IPortableEngineBroker
{
    bool IsReady { get; }
    IEngineInstance? OwnedEngine { get; }
    event Action<string>? EngineOutput;
    Task<IEngineInstance> StartAsync(AppSettings settings, int gatewayPort, string gatewayToken, CoreControlOptions control, CancellationToken cancellationToken);
    /// <summary>
    /// Defaults below report exit as unconfirmed and give no failure or routing notice. Event
    /// subscriptions are ignored. Connect preparation and guard configuration do nothing, and
    /// legacy cleanup returns false. PrepareNetworkAsync alone fails, and it does so by returning a
    /// faulted task, not by throwing.
    /// </summary>
    public bool IsExitConfirmed => false;
    public PortableBrokerFailureException? PrimaryFailure => null;
    public RoutingInvalidationNotice? RoutingNotice => null;
    public event Action<RoutingInvalidationReason>? NetworkInvalidated { add { } remove { } }
    public event Action<Ipv4RoutingPlan>? NetworkPlanChanged { add { } remove { } }
    public Task PrepareForConnectAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    public Task<Ipv4RoutingPlan> PrepareNetworkAsync(CancellationToken cancellationToken) => Task.FromException<Ipv4RoutingPlan>(Ipv4Prefix.Invalid());
    public Task ConfigureGuardAsync(AppSettings guardSettings, CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task<bool> CleanupLegacyInstallationAsync(CancellationToken cancellationToken = default) => Task.FromResult(false);
}

internal static class PortableBrokerReceiver
{
    internal static async Task RunAsync(Stream input, Action<PortableBrokerProtocol.Frame> onFrame, Action<string> line, Action terminal, CancellationToken cancellationToken)
    {
        // Adapter for callers that only need to know the receive loop ended, not why.
        await RunAsync(input, onFrame, line, _ => terminal(), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The loop can only leave by an exception, so terminal runs exactly once, from finally, with
    /// the mapped reason. Protocol and UTF-8 errors give ProtocolInvalid, and IOException gives
    /// TransportFailed. Anything else, including cancellation and exceptions thrown by onFrame or
    /// line, leaves ConnectionLost.
    /// </summary>
    internal static async Task RunAsync(
        Stream input,
        Action<PortableBrokerProtocol.Frame> onFrame,
        Action<string> line,
        Action<PortableBrokerFailureCode> terminal,
        CancellationToken cancellationToken)
    {
        var decoder = new BrokerOutputLines(line);
        var reason = PortableBrokerFailureCode.ConnectionLost;
        try
        {
            while (true)
            {
                var frame = await PortableBrokerProtocol.ReadAsync(input, cancellationToken).ConfigureAwait(false);
                // Type 21 carries helper log text, 1 to 4096 bytes. Types 20 and 22 to 25 go to
                // onFrame unchanged.
                if (frame.Type == PortableBrokerProtocol.Output)
                {
                    var length = frame.Payload.Length;
                    if (length < 1 || length > 4096)
                        throw PortableBrokerProtocol.Invalid();
                    // A partial UTF-8 sequence at the end of this payload stays in the decoder and
                    // is completed by the next Output frame.
                    decoder.Feed(frame.Payload);
                }
                else if (frame.Type is not (PortableBrokerProtocol.Reply or PortableBrokerProtocol.RoutingInvalidated or PortableBrokerProtocol.NetworkPlan
                         or PortableBrokerProtocol.NetworkPreparationFailure or PortableBrokerProtocol.NetworkUpdated))
                {
                    // An unlisted type stops reading; the throw after the loop turns it into
                    // ProtocolInvalid.
                    break;
                }
                else
                {
                    onFrame(frame);
                }
            }

            throw PortableBrokerProtocol.Invalid();
        }
        catch (PortableBrokerProtocolException)
        {
            reason = PortableBrokerFailureCode.ProtocolInvalid;
        }
        catch (DecoderFallbackException)
        {
            reason = PortableBrokerFailureCode.ProtocolInvalid;
        }
        catch (IOException)
        {
            reason = PortableBrokerFailureCode.TransportFailed;
        }
        catch (Exception)
        {
        }
        finally
        {
            terminal(reason);
        }
    }
}

/// <summary>
/// Turns a stream of UTF-8 chunks into emitted lines, keeping decoder and partial-line state
/// between Feed calls.
/// </summary>
internal sealed class BrokerOutputLines
{
    private readonly Action<string> _emit;
    private readonly Decoder _decoder;
    private readonly StringBuilder _line = new();
    private bool _discard;

    public BrokerOutputLines(Action<string> emit)
    {
        _emit = emit;
        // throwOnInvalidBytes is true, so malformed UTF-8 raises DecoderFallbackException, which
        // the receiver maps to ProtocolInvalid.
        _decoder = new UTF8Encoding(false, true).GetDecoder();
    }

    internal void Feed(ReadOnlySpan<byte> bytes)
    {
        Span<char> characters = stackalloc char[4096];
        while (!bytes.IsEmpty)
        {
            // flush is false so trailing incomplete bytes stay in decoder state. The outer loop
            // repeats in case the character buffer fills before every byte is used.
            _decoder.Convert(bytes, characters, false, out var used, out var produced, out _);
            bytes = bytes[used..];
            for (var index = 0; index < produced; index++)
            {
                var value = characters[index];
                if (value == '\n')
                {
                    // Empty lines and discarded lines are not emitted, and the discard flag is
                    // cleared so the next line starts fresh.
                    if (!_discard && _line.Length > 0)
                        _emit(_line.ToString());
                    _line.Clear();
                    _discard = false;
                    continue;
                }

                // Carriage returns are dropped, so CRLF and LF endings give the same lines.
                if (value == '\r' || _discard)
                    continue;
                // Example: a 20,000-character line buffers 16,384 characters, then the next one
                // clears the buffer and sets discard. The rest is skipped, and its newline emits
                // nothing. Text without a trailing newline waits for a later Feed.
                if (_line.Length >= 16_384)
                {
                    _line.Clear();
                    _discard = true;
                    continue;
                }

                _line.Append(value);
            }
        }
    }
}

/// <summary>
/// Carries the original cause together with the ownership object, so a caller can still wait for or
/// check the helper's exit after startup fails.
/// </summary>
internal sealed class PortableBrokerStartupFailure : IOException
{
    public PortableBrokerStartupFailure(Exception cause, IPortableBrokerStartupOwnership ownership)
        : base("Запуск сетевого компонента не подтверждён.", cause) => Ownership = ownership;
    internal Exception Cause => InnerException!;
    internal IPortableBrokerStartupOwnership Ownership { get; }
}

internal sealed class PortableBrokerStartupOwnership : IPortableBrokerStartupOwnership
{
    private Process? _child;
    /// <summary>
    /// An int instead of a bool so it can be read and written with Volatile across threads.
    /// </summary>
    private int _confirmed;

    public PortableBrokerStartupOwnership(Process? child, bool dispatchPossible)
    {
        _child = child;
        // Confirmed from the start only when there is no child and no dispatch could have started
        // one. With no child but dispatch possible it stays unconfirmed, since WaitForExitAsync
        // returns without setting it.
        _confirmed = _child is null && !dispatchPossible ? 1 : 0;
    }

    public bool IsExitConfirmed => Volatile.Read(ref _confirmed) != 0;

    public async Task WaitForExitAsync()
    {
        if (_child is null) return;
        await _child.WaitForExitAsync().ConfigureAwait(false);
        // Set before Dispose, so a reader that sees confirmation knows the exit was actually
        // observed.
        Volatile.Write(ref _confirmed, 1);
        _child.Dispose();
    }
}

internal readonly record struct PortableBrokerExitObservation(bool Confirmed, int? Code);

internal static class PortableBrokerStartupRace
{
    internal static async Task WaitAsync(
        Task handshakeStep,
        Task<PortableBrokerExitObservation> childExit,
        CancellationToken cancellationToken)
    {
        try
        {
            // An already-canceled token throws before either task is inspected.
            cancellationToken.ThrowIfCancellationRequested();
            var winner = await Task.WhenAny(handshakeStep, childExit).WaitAsync(cancellationToken).ConfigureAwait(false);
            if (ReferenceEquals(winner, childExit))
            {
                // A confirmed exit reports the helper's exit code. An unconfirmed one is treated
                // as a lost connection.
                var observed = await childExit.ConfigureAwait(false);
                throw observed.Confirmed
                    ? PortableBrokerFailureException.Exited(observed.Code)
                    : new PortableBrokerFailureException(PortableBrokerFailureCode.ConnectionLost);
            }

            // Awaiting rethrows any handshake failure instead of treating completion as success.
            await handshakeStep.ConfigureAwait(false);
            // A handshake finishing just as cancellation fires still reports cancellation.
            cancellationToken.ThrowIfCancellationRequested();
        }
        finally
        {
            // Attaches an observer, not awaited, so a fault from a handshake that lost the race or
            // was abandoned does not go unobserved.
            _ = ObserveLosingStepAsync(handshakeStep);
        }
    }

    private static async Task ObserveLosingStepAsync(Task task)
    {
        try { await task.ConfigureAwait(false); }
        catch { }
    }
}

public static class PortableBrokerStatusText
{
    public static string? FailureText(
        AppLifetimeBrokerState state,
        bool hasBeenReady,
        string? phase,
        string? sessionError)
    {
        // This check runs before the ready check, so an unknown stop is reported even if the
        // broker was never ready. Example: state ShutdownUnknown, phase "running", sessionError
        // "x" gives the generic text, because sessionError is used only when phase is exactly
        // "stop_unknown".
        if (phase == "stop_unknown" || state == AppLifetimeBrokerState.ShutdownUnknown)
            return string.Equals(phase, "stop_unknown", StringComparison.Ordinal) && !string.IsNullOrEmpty(sessionError)
                ? sessionError
                : "Остановка сетевого компонента не подтверждена. Состояние сетевого маршрута неизвестно.";
        // Before the first ready, any other failure yields no text.
        if (!hasBeenReady)
            return null;
        if (!string.IsNullOrEmpty(sessionError))
            return sessionError;

        // A session error takes precedence; otherwise only the Failed state produces the generic
        // preparation message.
        return state == AppLifetimeBrokerState.Failed
            ? "Сетевой компонент остановил подготовку подключения. Сетевой маршрут не подтверждён. Подробности записаны в журнал."
            : null;
    }
}

public sealed record PortableLaunchContext(
    PortableLaunchIntent Intent,
    PortableRecoveryOutcome RecoveryOutcome,
    bool ReadyCommitted)
{
    /// <summary>
    /// Default for a launch with no committed context; ReadyCommitted false keeps EligibleIntent
    /// false.
    /// </summary>
    public static PortableLaunchContext Uncommitted { get; } = new(PortableLaunchIntent.Normal, PortableRecoveryOutcome.Clean, false);

    /// <summary>
    /// All four conditions must hold, including the G2BaselineCompatibility switch.
    /// </summary>
    public bool EligibleIntent => G2BaselineCompatibility.SupportsAuthenticatedLogonIntent
        && ReadyCommitted
        && Intent == PortableLaunchIntent.LogonRequested
        && RecoveryOutcome == PortableRecoveryOutcome.Clean;
}

public static class PortableLaunchContextCodec
{
    /// <summary>
    /// Both frames are a 4-byte ASCII tag followed by four value bytes.
    /// </summary>
    public const int FrameLength = 8;
    public static byte[] EncodeIntent(PortableLaunchIntent intent)
    {
        if (!Enum.IsDefined(intent)) throw Invalid();
        // Intent byte, then three zero bytes that decoding requires.
        return ["PSI3"u8[0], "PSI3"u8[1], "PSI3"u8[2], "PSI3"u8[3], (byte)intent, 0, 0, 0];
    }

    public static PortableLaunchIntent DecodeIntent(ReadOnlySpan<byte> bytes)
    {
        // Bounds are literal rather than Enum.IsDefined: only intent bytes 0 or 1 with zero
        // padding are accepted.
        if (bytes.Length != FrameLength || !bytes[..4].SequenceEqual("PSI3"u8) || bytes[4] > 1 || bytes[5] != 0 || bytes[6] != 0 || bytes[7] != 0)
            throw Invalid();
        return (PortableLaunchIntent)bytes[4];
    }

    public static byte[] EncodeCommitted(PortableLaunchContext context)
    {
        // Only committed contexts can be encoded. Byte 6 is always 1 as the commit marker, and
        // decoding rejects anything else.
        if (!context.ReadyCommitted || !Enum.IsDefined(context.Intent) || !Enum.IsDefined(context.RecoveryOutcome)) throw Invalid();
        return ["PSL3"u8[0], "PSL3"u8[1], "PSL3"u8[2], "PSL3"u8[3], (byte)context.Intent, (byte)context.RecoveryOutcome, 1, 0];
    }

    public static PortableLaunchContext DecodeCommitted(ReadOnlySpan<byte> bytes)
    {
        // Accepts intent 0 to 1 and recovery outcome 0 to 2; the result always has ReadyCommitted
        // true.
        if (bytes.Length != FrameLength || !bytes[..4].SequenceEqual("PSL3"u8) || bytes[4] > 1 || bytes[5] > 2 || bytes[6] != 1 || bytes[7] != 0)
            throw Invalid();
        return new((PortableLaunchIntent)bytes[4], (PortableRecoveryOutcome)bytes[5], true);
    }

    public static async Task<PortableLaunchIntent> ReadIntentAsync(Stream stream, CancellationToken cancellationToken)
    {
        var bytes = new byte[FrameLength];
        // ReadExactlyAsync throws EndOfStreamException if fewer than 8 bytes arrive, before any
        // decoding.
        await stream.ReadExactlyAsync(bytes, cancellationToken).ConfigureAwait(false);
        return DecodeIntent(bytes);
    }

    public static async Task<PortableLaunchContext> ReadCommittedAsync(Stream stream, CancellationToken cancellationToken)
    {
        var bytes = new byte[FrameLength];
        await stream.ReadExactlyAsync(bytes, cancellationToken).ConfigureAwait(false);
        return DecodeCommitted(bytes);
    }

    private static InvalidDataException Invalid() => new("Неверный контекст запуска g3.");
}

public static class PortableProcessIdentity
{
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeProcessHandle OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint GetProcessId(SafeProcessHandle process);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint WaitForSingleObject(SafeProcessHandle process, uint milliseconds);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetProcessTimes(SafeProcessHandle process, out long created, out long exited, out long kernel, out long user);
    [DllImport("kernel32.dll", EntryPoint = "QueryFullProcessImageNameW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryFullProcessImageName(SafeProcessHandle process, uint flags, StringBuilder path, ref uint count);
    [DllImport("kernel32.dll")]
    private static extern bool ProcessIdToSessionId(uint pid, out uint session);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(SafeProcessHandle process, uint access, out SafeAccessTokenHandle token);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(SafeAccessTokenHandle token, int information, nint buffer, uint length, out uint required);

    public static void RequireMedium()
    {
        PortableUserToken.Current().DemandMedium();
        using var process = Process.GetCurrentProcess();
        // The returned handle is disposed at once; the call is made for its checks, which must
        // pass for the current process as non-elevated.
        using var lifetime = Require(process.Id, process.StartTime.ToUniversalTime().ToFileTimeUtc(), Environment.ProcessPath, false);
    }

    public static IDisposable Require(int pid, long creationFileTime, string? executable, bool elevated)
    {
        if (!OperatingSystem.IsWindows() || pid <= 0 || creationFileTime <= 0) throw Invalid();
        // SYNCHRONIZE plus PROCESS_QUERY_LIMITED_INFORMATION, enough for the wait, times, image
        // name and token query in ValidateHeld.
        var handle = OpenProcess(0x00101000, false, pid);
        try
        {
            ValidateHeld(handle, pid, creationFileTime, executable, elevated);
            // Returning the open handle keeps the process object alive, so its PID cannot be
            // reused while the caller holds it. Any failed check disposes it instead.
            return handle;
        }
        catch
        {
            handle.Dispose();
            throw;
        }
    }

    public static SafeProcessHandle OpenMediumParent(int pid, long creationFileTime, string? executable)
    {
        if (!OperatingSystem.IsWindows() || pid <= 0 || creationFileTime <= 0) throw Invalid();
        // Same checks as Require, always non-elevated, with PROCESS_CREATE_PROCESS (0x0080) added
        // to the access mask.
        var handle = OpenProcess(0x00101080, false, pid);
        try
        {
            ValidateHeld(handle, pid, creationFileTime, executable, false);
            return handle;
        }
        catch
        {
            handle.Dispose();
            throw;
        }
    }

    public static void ValidateHeld(SafeProcessHandle process, int pid, long creationFileTime, string? executable, bool elevated)
    {
        // 258 is WAIT_TIMEOUT, so a zero-millisecond wait that times out means the process still
        // runs. The creation time must match exactly, which rejects a different process that
        // reused the PID.
        if (!OperatingSystem.IsWindows() || process.IsInvalid || pid <= 0 || creationFileTime <= 0
            || GetProcessId(process) != pid || WaitForSingleObject(process, 0) != 258
            || !GetProcessTimes(process, out var created, out _, out _, out _) || created != creationFileTime)
            throw Invalid();

        var name = new StringBuilder(32_768);
        var size = (uint)name.Capacity;
        // A null executable never matches. The process must be in the current process's session,
        // and its token is opened with TOKEN_QUERY (0x0008).
        if (!QueryFullProcessImageName(process, 0, name, ref size)
            || !name.ToString().Equals(executable, StringComparison.OrdinalIgnoreCase)
            || !ProcessIdToSessionId((uint)pid, out var session)
            || !ProcessIdToSessionId((uint)Environment.ProcessId, out var currentSession)
            || session != currentSession
            || !OpenProcessToken(process, 0x0008, out var token))
            throw Invalid();

        using (token)
        {
            int TokenInt(int kind)
            {
                var memory = Marshal.AllocHGlobal(sizeof(int));
                try { return GetTokenInformation(token, kind, memory, sizeof(int), out _) ? Marshal.ReadInt32(memory) : throw Invalid(); }
                finally { Marshal.FreeHGlobal(memory); }
            }

            using var tokenIdentity = new WindowsIdentity(token.DangerousGetHandle());
            using var currentIdentity = WindowsIdentity.GetCurrent();
            // Classes 20 and 26 are TokenElevation and TokenUIAccess. The expression parses as
            // (TokenInt(20) != 0) != elevated, so the elevation flag must equal the requested one,
            // and UI access must be off.
            if (tokenIdentity.User != currentIdentity.User || PortableUserToken.HasEnabledAdministrators(token) != elevated
                || TokenInt(20) != 0 != elevated || TokenInt(26) != 0)
                throw Invalid();

            // The first call is a size probe and is expected to fail; the reported size must be
            // between 16 and 4096 bytes.
            GetTokenInformation(token, 25, 0, 0, out var needed);
            if (needed < 16 || needed > 4096) throw Invalid();
            var buffer = Marshal.AllocHGlobal((int)needed);
            try
            {
                if (!GetTokenInformation(token, 25, buffer, needed, out _))
                    throw Invalid();
                // TOKEN_MANDATORY_LABEL starts with a SID pointer; the integrity level is the last
                // dash-separated part of that SID's string.
                var sid = new SecurityIdentifier(Marshal.ReadIntPtr(buffer)).Value;
                var separator = sid.LastIndexOf('-') + 1;
                var integrity = int.Parse(sid[separator..], CultureInfo.InvariantCulture);
                // Example: "S-1-16-8192" gives 8192, which passes non-elevated (8192 up to below
                // 12288) and fails elevated (12288 or more required).
                if (elevated ? integrity < 12_288 : integrity is < 8_192 or >= 12_288)
                    throw Invalid();
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }
    }

    private static IOException Invalid() => new("Не подтверждена учётная запись, права или процесс запуска ProxySwitcher.");
}

public interface IPortableUpdateMonitor : IUpdateMonitor, IDisposable
{
    Task<bool> QueueAsync(ZipUpdateTransaction transaction, CancellationToken cancellationToken);
    /// <summary>
    /// Defaults: nothing to restore, and user-folder transactions fault with NotSupportedException
    /// unless overridden.
    /// </summary>
    Task<bool> RestoreReadyAsync(CancellationToken cancellationToken = default) => Task.FromResult(false);
    Task<bool> QueueAsync(PortableUserUpdateTransaction transaction, CancellationToken cancellationToken) =>
        Task.FromException<bool>(new NotSupportedException("Этот монитор не поддерживает обновление пользовательской portable-папки."));
}

internal readonly record struct UpdateTransferProgress(UpdateStage Stage, long DownloadedBytes, long TotalBytes);
