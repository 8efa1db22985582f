/*
 * Runs one proxy session at a time: a check, a connect or a stop takes the one-slot `operations`
 * semaphore, holds an exclusive lock file, builds a ConnectGateway from the user's credentials and
 * an endpoint, and (for a connect) asks the broker or a local EngineProcess to prepare an IPv4
 * plan and run the engine. Broker invalidations and plan changes, gateway failures and engine
 * exits arrive on other threads. They are published under failurePublicationLock into
 * `terminalFailure` and a phase string. Their cleanups then re-enter through the same semaphore.
 * PublishState turns all of this into one diagnostic state record on every phase or status change
 * and on a five-second heartbeat. Internal constructors build fixtures that skip the network or
 * accept only a loopback proxy.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Text.Json;

namespace ProxySwitcher.Core;

/// <summary>
/// DisposeAsync stops any running session, so an instance should be disposed rather than dropped
/// while connected.
/// </summary>
public sealed class SessionController : IAsyncDisposable
{
    /// <summary>
    /// Admits one check, connect, stop or background cleanup at a time. ConfigureProxy uses
    /// Wait(0), so it fails at once instead of queueing behind a running action.
    /// </summary>
    private readonly SemaphoreSlim operations = new(1, 1);
    /// <summary>
    /// Guards only the `action` field, so that CancelCurrentAction never reads a source while
    /// CleanupAsync is disposing and nulling it.
    /// </summary>
    private readonly object actionLock = new();
    /// <summary>
    /// Serializes state writes in PublishState with the ownership toggles, update snapshots and the
    /// gateway counters reset in CleanupAsync.
    /// </summary>
    private readonly object diagnosticLock = new();
    /// <summary>
    /// Every failure source takes this lock before reading or changing `stopping`, `engine`,
    /// `phase` or `terminalFailure`. Those sources are broker invalidation, plan changes, engine
    /// exit and the start of CleanupAsync. A late callback therefore sees a settled view and stays
    /// silent.
    /// </summary>
    private readonly object failurePublicationLock = new();
    private readonly ProxyExitIpMonitor exitIp = new();
    /// <summary>
    /// When false, PublishState writes nothing. RelinquishDiagnostics and ResumeDiagnostics toggle
    /// it.
    /// </summary>
    private bool ownsDiagnostics = true;
    private readonly string enginePath;
    private readonly string stateDirectory;
    private readonly IPortableEngineBroker? broker;
    /// <summary>
    /// Public instances look up the exit IP through this service after connecting. Fixtures set it
    /// to null or to their own delegate, and null skips the lookup entirely.
    /// </summary>
    private readonly Func<ConnectGateway, CancellationToken, Task<string>>? exitIpLookup
        = ProxyExitIpService.GetExitIpAsync;
    /// <summary>
    /// Set by both fixture constructors. CheckAsync then refuses to run and ConnectAsync refuses
    /// unless an engine is already running.
    /// </summary>
    private readonly bool isolatedOwnershipFixture;
    /// <summary>
    /// Set only by the memory fixture constructor. ConnectAsync always refuses such an instance,
    /// while the *ForMemoryChecks members require it.
    /// </summary>
    private readonly bool isolatedMemoryFailureFixture;
    private readonly DiagnosticLog? diagnostics;
    private readonly DateTimeOffset appStartedUtc = DateTimeOffset.UtcNow;
    /// <summary>
    /// Created only when diagnostics are supplied, since its only job is to call PublishState every
    /// five seconds.
    /// </summary>
    private readonly System.Threading.Timer? heartbeat;
    /// <summary>
    /// The endpoint used whenever no isolated endpoint is set. ConfigureProxy replaces it while
    /// idle, and ConnectAsync replaces it from the frozen settings.
    /// </summary>
    private ProxyEndpoint configuredEndpoint = ProxyEndpoint.Unconfigured;
    /// <summary>
    /// The lastFailed* fields describe the most recent target that the proxy refused, as reported
    /// by the gateway's rejection events. ConnectAsync clears them at the start of each attempt.
    /// </summary>
    private int lastFailedHttpStatus;
    private int lastFailedProtocolStatus;
    private DateTimeOffset? lastFailedAtUtc;
    private string lastFailedTarget = "";
    private string lastFailedProxyProtocol = "";
    /// <summary>
    /// Gateway counters copied by CaptureGateway, so the published state still shows them after the
    /// gateway has been disposed.
    /// </summary>
    private int lastAttempts;
    private int lastEstablished;
    private int lastActive;
    private int lastHttpStatus;
    private int lastProtocolStatus;
    /// <summary>
    /// The isolated* fields are set only by the loopback fixture constructor. A non-null
    /// isolatedEndpoint switches off the broker, the routing plan and the network probe.
    /// </summary>
    private ProxyEndpoint? isolatedEndpoint;
    private X509Certificate2? isolatedRoot;
    private int isolatedMixedPort;
    private Func<ConnectGateway, CancellationToken, Task>? isolatedProbe;
    /// <summary>
    /// Linked to the caller's token for the current check or connect, and cancelled by StopAsync
    /// and network invalidation. CleanupAsync disposes it and sets it to null.
    /// </summary>
    private CancellationTokenSource? action;
    private ConnectGateway? gateway; private IEngineInstance? engine;
    private Ipv4RoutingPlan? networkPlan;
    /// <summary>
    /// RouteViaVpn captured when connecting, so that later plan transitions reuse the session's
    /// choice and not the caller's current settings.
    /// </summary>
    private volatile bool activeRouteViaVpn;
    /// <summary>
    /// Broker callbacks act only while this is true. ConnectAsync sets it for non-isolated
    /// sessions, and CleanupAsync clears it.
    /// </summary>
    private volatile bool networkSessionArmed;
    /// <summary>
    /// A 0/1 flag driven by Interlocked. The first OnNetworkInvalidated of a session swaps it to 1
    /// and every later one is ignored. ConnectAsync resets it, and CleanupAsync consumes it.
    /// </summary>
    private int networkInvalidated;
    /// <summary>
    /// True unless the invalidation reason was BrokerChannelClosed. It chooses between the routing
    /// messages and the channel-interrupted messages, and decides whether a later connect error may
    /// overwrite the message.
    /// </summary>
    private bool genuineRoutingInvalidation;
    /// <summary>
    /// Exclusive handle on session.lock, held from Acquire until CleanupAsync disposes it.
    /// </summary>
    private FileStream? ownership;
    /// <summary>
    /// Free-form phase names. "stop_unknown" is terminal: invalidation, plan changes, engine exit
    /// and background cleanup all leave it in place.
    /// </summary>
    private volatile string phase = "disconnected";
    private volatile string lastStatus = "Не подключено.";
    private volatile string lastWarning = "";
    private volatile bool stopping;
    private volatile string? terminalFailure;
    private volatile bool tunObserved;
    private volatile bool applicationFailed;
    /// <summary>
    /// Latest update-check outcome, replaced under diagnosticLock and reported by PublishState.
    /// </summary>
    private UpdateDiagnosticSnapshot updateDiagnostics = UpdateDiagnosticSnapshot.From(new UpdateObservation(UpdateStatus.Idle, "", null));
    private string lastGatewayState = "stopped";
    private string lastTarget = "";
    private string lastGatewayStage = "";
    /// <summary>
    /// Summary of the frozen routing settings of the last connect. It is still published after
    /// disconnecting.
    /// </summary>
    private volatile RoutingSummary? lastRouting;
    /// <summary>
    /// Set only after the engine's state is confirmed. PublishState reports it only while the
    /// engine is running.
    /// </summary>
    private volatile bool routingConfigurationApplied;
    public ConnectionMonitor Connections { get; }
    /// <summary>
    /// Background cleanups started by invalidation and engine exit, exposed so that fixtures can
    /// await them.
    /// </summary>
    internal Task? RoutingStopCompletion { get; private set; }
    internal Task? EngineExitStopCompletion { get; private set; }

    /// <summary>
    /// Builds a new AppSettings from the caller's one in which every field has passed its validator
    /// or normaliser. ProxyEndpoint.Create may throw ArgumentException for a bad endpoint, and null
    /// lists become empty lists. ConnectAsync uses only this result for the rest of the attempt.
    /// </summary>
    private static AppSettings FreezeSettings(AppSettings settings)
    {
        ProxyEndpoint endpoint = ProxyEndpoint.Create(
            settings.ProxyHost,
            settings.ProxyPort,
            settings.ProxyProtocol,
            settings.ProxyUseTls);
        return new AppSettings(
            settings.TelegramEnabled,
            ConfigBuilder.ValidateTelegramPath(settings.TelegramPath),
            DomainRules.NormalizeAll(settings.Domains ?? new List<string>()))
        {
            ProxyHost = endpoint.Host,
            ProxyPort = endpoint.Port,
            ProxyProtocol = endpoint.Protocol,
            ProxyUseTls = endpoint.UseTls,
            ProxyApplications = ApplicationRules.NormalizeAll(
                settings.ProxyApplications ?? new List<string>()),
            GuardedPresets = GuardPresetRules.NormalizeAll(
                settings.GuardedPresets ?? new List<string>()),
            ProxyAllPc = settings.ProxyAllPc,
            RouteViaVpn = settings.RouteViaVpn,
            SuppressIpv6Dns = settings.SuppressIpv6Dns,
        };
    }

    /// <summary>
    /// Condenses the frozen settings into a fingerprint and short samples for the state record.
    /// </summary>
    private static RoutingSummary SummarizeRouting(AppSettings settings)
    {
        // Domains are sorted ordinally and applications case-insensitively, so that the same sets
        // given in a different order hash to the same fingerprint.
        string[] domains = settings.Domains.Order(StringComparer.Ordinal).ToArray();
        string[] applications = settings.ProxyApplications
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        List<string> presets = GuardPresetRules.NormalizeAll(
            settings.GuardedPresets);
        // The fingerprint is the lowercase hex SHA-256 of the JSON of every routing-relevant
        // field. The samples hold the first 24 domains and the first 12 application names, the
        // same limits PublishState uses for its "omitted" flags. An empty Telegram path is
        // reported as Telegram.exe.
        return new RoutingSummary(
            Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(
                new
                {
                    settings.TelegramEnabled,
                    settings.TelegramPath,
                    settings.ProxyHost,
                    settings.ProxyPort,
                    settings.ProxyProtocol,
                    settings.ProxyUseTls,
                    settings.ProxyAllPc,
                    settings.RouteViaVpn,
                    settings.SuppressIpv6Dns,
                    domains,
                    applications,
                    presets,
                }))).ToLowerInvariant(),
            DateTimeOffset.UtcNow,
            settings.ProxyAllPc,
            settings.TelegramEnabled,
            Name(settings.TelegramPath.Length == 0
                ? "Telegram.exe"
                : settings.TelegramPath),
            domains.Length,
            applications.Length,
            domains.Take(24).ToArray(),
            applications.Take(12)
                .Select(Name)
                .ToArray());
        // Keeps only the file name portion. A 300-character name becomes its first 254 characters
        // plus an ellipsis, 255 characters in all.
        static string Name(string path)
        {
            string name = Path.GetFileName(path);
            return name.Length > 255 ? name[..254] + "…" : name;
        }
    }
    public event Action<string>? StatusChanged;
    public event Action? ExitIpChanged;
    public ProxyExitIpObservation ExitIp => exitIp.Current;
    internal Task ExitIpCompletion => exitIp.Completion;
    public void ClearExitIp() => exitIp.Clear();
    public bool IsRunning => engine?.IsRunning == true;
    /// <summary>
    /// Reports (null, true) when the engine claims to be running but has no process id or has not
    /// confirmed its state. The record then says the state cannot be observed instead of asserting
    /// that the engine runs. Otherwise it returns the running flag with false.
    /// </summary>
    internal (bool? Core, bool Unobservable) ObserveCore()
    {
        if (IsRunning && (engine is not { ProcessId: not null } || !engine.IsStateConfirmed))
        {
            return (null, true);
        }
        return (IsRunning, false);
    }

    internal (IEngineInstance? Engine, ConnectGateway? Gateway, bool Owns) OwnedResources
        => (engine, gateway, ownership != null);
    public string PhaseName => phase; public string GatewayState => gateway?.State ?? "stopped";
    public string LastWarning => lastWarning;
    public string? LastError => terminalFailure;
    /// <summary>
    /// Stores a snapshot of the update outcome and republishes it, so the state record shows update
    /// failures even when no session is active.
    /// </summary>
    public void ObserveUpdate(UpdateObservation observation)
    {
        lock (diagnosticLock)
        {
            updateDiagnostics = UpdateDiagnosticSnapshot.From(observation);
        }
        PublishState();
    }
    internal int? CoreProcessId => engine?.ProcessId;
    /// <summary>
    /// Changes the proxy only while idle. If another action holds the semaphore, Wait(0) fails and
    /// this throws, and a running session is also refused. The endpoint is rebuilt through Create
    /// for validation, and the exit IP is cleared because it belonged to the old proxy.
    /// </summary>
    public void ConfigureProxy(ProxyEndpoint endpoint)
    {
        if (!operations.Wait(0))
            throw new UserVisibleException("Сначала завершите текущее действие.");
        try
        {
            if (IsRunning)
                throw new UserVisibleException("Перед сменой прокси отключите сеанс.");
            configuredEndpoint = ProxyEndpoint.Create(
                endpoint.Host,
                endpoint.Port,
                endpoint.Protocol,
                endpoint.UseTls);
            exitIp.Clear();
        }
        finally { operations.Release(); }
    }

    /// <summary>
    /// The broker event subscriptions made here are removed again in DisposeAsync. session.lock
    /// lives under LocalApplicationData\ProxySwitcher. The heartbeat's first tick comes five
    /// seconds after construction.
    /// </summary>
    public SessionController(
        string enginePath,
        DiagnosticLog? diagnostics = null,
        IPortableEngineBroker? broker = null)
    {
        this.enginePath = Path.GetFullPath(enginePath); this.diagnostics = diagnostics;
        this.broker = broker;
        if (broker is not null)
        {
            broker.EngineOutput += OnBrokerOutput;
            broker.NetworkInvalidated += OnNetworkInvalidated;
            broker.NetworkPlanChanged += OnNetworkPlanChanged;
        }
        exitIp.Changed += () =>
        {
            PublishState();
            ExitIpChanged?.Invoke();
        };
        Connections = new ConnectionMonitor(diagnostics);
        stateDirectory = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "ProxySwitcher");
        if (diagnostics is not null)
            heartbeat = new System.Threading.Timer(
                _ => PublishState(),
                null,
                TimeSpan.FromSeconds(5),
                TimeSpan.FromSeconds(5));
    }
    /// <summary>
    /// Memory fixture: it has no engine path, no state directory and no exit-IP lookup, and listens
    /// only for invalidation. A supplied fake engine gets the same exit handler that a real connect
    /// attaches.
    /// </summary>
    internal SessionController(
        IsolatedConnectionFailureMemoryFixture fixture,
        IPortableEngineBroker? fakeBroker = null,
        IEngineInstance? fakeEngine = null)
    {
        ArgumentNullException.ThrowIfNull(fixture);
        enginePath = "";
        stateDirectory = "";
        Connections = new ConnectionMonitor(null);
        isolatedOwnershipFixture = true;
        isolatedMemoryFailureFixture = true;
        exitIpLookup = null;
        broker = fakeBroker;
        engine = fakeEngine;
        if (engine is not null)
        {
            AttachEngineExit(engine);
        }
        if (broker is not null) broker.NetworkInvalidated += OnNetworkInvalidated;
    }
    /// <summary>
    /// Swaps the engine under failurePublicationLock, so that OnEngineExited's identity check sees
    /// either the old engine or the new one, never a half-made change.
    /// </summary>
    internal void SetEngineForMemoryChecks(IEngineInstance? value)
    {
        if (!isolatedMemoryFailureFixture)
        {
            throw new InvalidOperationException();
        }
        lock (failurePublicationLock)
        {
            engine = value;
            if (value is not null) AttachEngineExit(value);
        }
    }

    /// <summary>
    /// Repeats the part of ConnectAsync that arms broker callbacks: it stores the plan, arms the
    /// session and creates a linked action. The token returned is the one OnNetworkInvalidated
    /// cancels.
    /// </summary>
    internal CancellationToken ArmNetworkForMemoryChecks(
        Ipv4RoutingPlan plan,
        CancellationToken caller = default)
    {
        if (!isolatedMemoryFailureFixture)
        {
            throw new InvalidOperationException();
        }

        networkPlan = plan;
        networkSessionArmed = true;
        genuineRoutingInvalidation = false;
        action = CancellationTokenSource.CreateLinkedTokenSource(caller);
        return action.Token;
    }

    /// <summary>
    /// Runs the same classify, cleanup and publish path that ConnectAsync's catch block uses.
    /// </summary>
    internal Task<Exception> ObserveConnectionFailureForMemoryChecksAsync(
        Exception error,
        bool actualCallerCancelled)
    {
        if (!isolatedMemoryFailureFixture)
        {
            throw new InvalidOperationException("Нужна отдельная memory fixture состояния ошибки.");
        }
        return CompleteConnectFailureAsync(error, actualCallerCancelled);
    }

    /// <summary>
    /// Loopback fixture. It chains to the public constructor, so it has no broker. The host must be
    /// an IP literal that is loopback, and host names fail TryParse. A mixedPort of 0 makes the
    /// readiness loop look for the ProxySwitcher interface. Any other port makes it poll that
    /// loopback port instead.
    /// </summary>
    internal SessionController(string enginePath, ProxyEndpoint endpoint, X509Certificate2 root,
        string isolatedStateDirectory, int mixedPort = 0,
        Func<ConnectGateway, CancellationToken, Task>? probe = null,
        DiagnosticLog? diagnostics = null,
        Func<ConnectGateway, CancellationToken, Task<string>>? exitIpLookup = null) : this(enginePath, diagnostics)
    {
        if (!System.Net.IPAddress.TryParse(endpoint.Host, out var parsed) ||
            !System.Net.IPAddress.IsLoopback(parsed))
            throw new ArgumentException("Изолированная проверка допускает только loopback.");
        if (mixedPort is < 0 or > 65535)
            throw new ArgumentOutOfRangeException(nameof(mixedPort));
        isolatedEndpoint = endpoint; isolatedRoot = root; stateDirectory = isolatedStateDirectory;
        isolatedMixedPort = mixedPort; isolatedProbe = probe;
        this.exitIpLookup = exitIpLookup;
    }

    /// <summary>
    /// Ownership fixture. It accepts only an unstarted gateway (port 0, no attempts, state
    /// "unverified") and an empty, read-write stream whose full path is session.lock in the given
    /// directory, compared case-insensitively. Routing callbacks are armed only when a plan is
    /// supplied.
    /// </summary>
    internal SessionController(string enginePath, string isolatedStateDirectory,
        IPortableEngineBroker isolatedBroker, ConnectGateway unstartedGateway,
        FileStream isolatedOwnership, Ipv4RoutingPlan? isolatedRoutingPlan = null) : this(enginePath, broker: isolatedBroker)
    {
        var expectedDirectory = Path.GetFullPath(isolatedStateDirectory);
        if (unstartedGateway.Port != 0 || unstartedGateway.Attempted != 0 ||
            unstartedGateway.State != "unverified" || !isolatedOwnership.CanRead ||
            !isolatedOwnership.CanWrite || isolatedOwnership.Length != 0 ||
            !string.Equals(Path.GetFullPath(isolatedOwnership.Name),
            Path.Combine(expectedDirectory, "session.lock"), StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Нужны отдельные неактивные ресурсы изолированной проверки владения.");
        stateDirectory = expectedDirectory;
        gateway = unstartedGateway;
        ownership = isolatedOwnership;
        isolatedOwnershipFixture = true;
        networkPlan = isolatedRoutingPlan;
        networkSessionArmed = isolatedRoutingPlan is not null;
        exitIpLookup = null;
    }

    /// <summary>
    /// The message passes through the log's redaction before it is stored, written or raised. Each
    /// call also republishes the state.
    /// </summary>
    private void Status(string message)
    {
        message = diagnostics?.Redact(message) ?? message;
        lastStatus = message; diagnostics?.Write("session.status", message);
        PublishState(); StatusChanged?.Invoke(message);
    }
    private void Phase(string value) { phase = value; diagnostics?.Write("session.phase", value); PublishState(); }
    /// <summary>
    /// Registers the user name, the password and their joined user:password form, so that the log
    /// can redact the combined string as well.
    /// </summary>
    private void RegisterCredentials(string username, string password)
    {
        diagnostics?.RegisterSecret(username);
        diagnostics?.RegisterSecret(password);
        diagnostics?.RegisterSecret(username + ":" + password);
    }

    /// <summary>
    /// The gateway is read into a local once, so a cleanup that nulls the field during the copy
    /// cannot cause a null dereference.
    /// </summary>
    private void CaptureGateway()
    {
        var currentGateway = gateway;
        if (currentGateway is null) return;
        lastGatewayState = currentGateway.State;
        lastAttempts = currentGateway.Attempted;
        lastEstablished = currentGateway.Established;
        lastActive = currentGateway.ActiveConnections;
        lastHttpStatus = currentGateway.LastHttpStatus;
        lastProtocolStatus = currentGateway.LastProtocolStatus;
        lastTarget = currentGateway.LastTarget;
        lastGatewayStage = currentGateway.LastStage;
    }
    private void PublishState()
    {
        // Without a log there is nothing to write. A relinquished log is left to another owner.
        if (diagnostics is null) return;
        lock (diagnosticLock)
        {
            if (!ownsDiagnostics)
            {
                return;
            }
            // The counters are refreshed from the live gateway before each write. After cleanup
            // they keep their last values, except the state and active count that CleanupAsync
            // resets.
            CaptureGateway();
            var routing = lastRouting;
            // Details of the state record: proxy fields prefer the isolated endpoint. tunObserved
            // is reported only without a mixed port, while localListenerObserved is just "a mixed
            // port is set". directOrderingApplied is "direct" for all-PC routing and
            // "selected-before-direct" otherwise, even when no routing summary exists yet.
            var core = ObserveCore();
            diagnostics.WriteState(new
            {
                schemaVersion = 1,
                generatedUtc = DateTimeOffset.UtcNow,
                appStartedUtc = appStartedUtc, processId = Environment.ProcessId,
                buildVersion = typeof(SessionController).Assembly.GetName().Version!.ToString(3),
                phase = phase,
                status = lastStatus,
                terminalFailure = terminalFailure,
                warning = lastWarning,
                updateStatus = updateDiagnostics.Status,
                updateErrorCode = updateDiagnostics.ErrorCode,
                updateHttpStatus = updateDiagnostics.HttpStatus,
                exitStatus = exitIp.Current.Status switch
                {
                    ProxyExitIpStatus.Detecting => "pending",
                    ProxyExitIpStatus.Detected => "available",
                    ProxyExitIpStatus.Failed => "failed",
                    _ => "not_determined",
                },
                proxyHost = (isolatedEndpoint ?? configuredEndpoint).Host,
                proxyPort = (isolatedEndpoint ?? configuredEndpoint).Port,
                proxyProtocol = (isolatedEndpoint ?? configuredEndpoint).Protocol.ToString(),
                proxyUseTls = (isolatedEndpoint ?? configuredEndpoint).UseTls,
                coreProcessId = engine?.ProcessId,
                coreRunning = core.Core,
                coreObservationUnavailable = core.Unobservable,
                tunObserved = isolatedMixedPort == 0 && tunObserved,
                localListenerObserved = isolatedMixedPort != 0,
                gatewayState = lastGatewayState,
                gatewayAttempts = lastAttempts,
                gatewayEstablished = lastEstablished,
                gatewayActiveConnections = lastActive,
                lastHttpStatus = lastHttpStatus,
                lastProtocolStatus = lastProtocolStatus,
                lastTarget = lastTarget,
                lastStage = lastGatewayStage,
                failureOverflow = false,
                failedFailures = 0,
                lastFailedTarget = lastFailedTarget,
                lastFailedHttpStatus = lastFailedHttpStatus,
                lastFailedProtocolStatus = lastFailedProtocolStatus,
                lastFailedProxyProtocol = lastFailedProxyProtocol,
                lastFailedAtUtc = lastFailedAtUtc,
                handshakeAuthorized = (bool?)null,
                limitationMode = "ipv6-excluded", resourceScope = "system",
                killSwitchPresent = false,
                truthModelVersion = "ipv4-vpn-coexistence-v2",
                routingConfigurationApplied = IsRunning && routingConfigurationApplied,
                routingPreparedUtc = routing?.PreparedUtc,
                routingFingerprint = routing?.Fingerprint,
                routingMode = routing is null ? null : routing.ProxyAllPc ? "all-pc" : "selective",
                proxyAllPc = routing?.ProxyAllPc,
                directOrderingApplied = routing?.ProxyAllPc == true ? "direct" : "selected-before-direct",
                telegramEnabled = routing?.TelegramEnabled,
                telegramExecutable = routing?.TelegramExecutable,
                domainCount = routing?.DomainCount,
                applicationCount = routing?.ApplicationCount,
                domainSample = routing?.DomainSample,
                applicationSample = routing?.ApplicationSample,
                additionalDomainsOmitted = routing?.DomainCount > 24,
                additionalApplicationsOmitted = routing?.ApplicationCount > 12,
                connectionsAvailable = Connections.IsAvailable,
                connectionsUpdatedUtc = Connections.UpdatedUtc,
                uploadBytes = Connections.UploadedBytes,
                downloadBytes = Connections.DownloadedBytes,
                currentLog = Path.GetFileName(diagnostics.CurrentFilePath),
                diagnosticsAvailable = diagnostics.IsAvailable,
            });
        }
    }
    /// <summary>
    /// Stops both publishing and the heartbeat, so another owner can write the state record without
    /// being overwritten.
    /// </summary>
    public void RelinquishDiagnostics()
    {
        lock (diagnosticLock)
        {
            ownsDiagnostics = false;
            heartbeat?.Change(Timeout.Infinite, Timeout.Infinite);
        }
    }
    /// <summary>
    /// Restarts the heartbeat with a zero due time and publishes once more right away.
    /// </summary>
    public void ResumeDiagnostics()
    {
        lock (diagnosticLock)
        {
            ownsDiagnostics = true;
            heartbeat?.Change(TimeSpan.Zero, TimeSpan.FromSeconds(5));
        }
        PublishState();
    }
    /// <summary>
    /// Besides publishing the crash, it sets applicationFailed. That flag blocks the exit-IP start
    /// condition and makes DisposeAsync end in "application_crashed" rather than "closed".
    /// </summary>
    public void ReportApplicationFailure()
    {
        applicationFailed = true;
        exitIp.Clear();
        terminalFailure = "Приложение аварийно завершается. Системного kill switch нет: закройте защищаемые приложения. Подробности исключения записаны в журнал.";
        Phase("application_crashed");
    }
    /// <summary>
    /// Appends a suffix that depends on what is still running. An isolated listener, an observed
    /// TUN and an unconfirmed TUN each get their own wording, and nothing is added once the engine
    /// has stopped.
    /// </summary>
    private string FailureStatus() => terminalFailure + (IsRunning
        ? isolatedMixedPort != 0
            ? " Изолированное ядро остаётся запущено; выбранные соединения блокируются."
            : tunObserved
                ? " TUN остаётся включён: выбранные IPv4-соединения блокируются. IPv6 вне приложения. Для изменения реквизитов сначала закройте выбранные приложения и нажмите «Отключить»."
                : " Ядро остаётся запущено; готовность TUN ещё не подтверждена. Новые соединения через шлюз закрыты."
        : "");

    /// <summary>
    /// FileShare.None makes a second instance fail with IOException, which becomes the user-visible
    /// message. OpenOrCreate means an existing lock file left by an earlier run does not block
    /// anything by itself. Only an open handle does.
    /// </summary>
    private void Acquire()
    {
        Directory.CreateDirectory(stateDirectory);
        try { ownership = new FileStream(Path.Combine(stateDirectory, "session.lock"),
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException) { throw new UserVisibleException("Другой экземпляр ProxySwitcher выполняет проверку или подключение. Сначала остановите его."); }
    }

    /// <summary>
    /// Probes the proxy with the given credentials, then always tears everything down again, so a
    /// check leaves no gateway, lock file or action behind. Credentials are registered before
    /// waiting, so they are redacted even from logs written while queued.
    /// </summary>
    public async Task CheckAsync(string username, string password, CancellationToken ct)
    {
        if (isolatedOwnershipFixture)
            throw new InvalidOperationException("Fixture владения не выполняет сетевые проверки.");
        RegisterCredentials(username, password);
        await operations.WaitAsync(ct);
        // A running session is refused before the try block. That way the shared cleanup in the
        // finally below cannot tear down a live connection.
        if (IsRunning) { operations.Release(); throw new UserVisibleException("Сначала отключите соединение."); }
        try
        {
            try
            {
                terminalFailure = null;
                var endpoint = isolatedEndpoint ?? configuredEndpoint;
                // The result is discarded. The call only validates the endpoint, and a bad value
                // surfaces as the ArgumentException handled below.
                ProxyEndpoint.Create(endpoint.Host, endpoint.Port, endpoint.Protocol, endpoint.UseTls);
                lastWarning = "";
                Phase("checking");
                Acquire();
                lock (actionLock)
                    action = CancellationTokenSource.CreateLinkedTokenSource(ct);
                gateway = CreateGateway(username, password);
                await gateway.ProbeAsync(action.Token);
                Phase("checked");
            }
            catch (UserVisibleException error)
            {
                diagnostics?.Exception("check.local", error);
                terminalFailure = error.Message;
                Phase("error");
                Status(error.Message);
                throw;
            }
            catch (OperationCanceledException error)
            {
                diagnostics?.Exception("check.cancelled", error);
                // The ??= keeps a message already set during the probe, for example by the
                // gateway's Failed event.
                terminalFailure ??= "Проверка отменена. Повтор доступен сразу вручную.";
                Phase("cancelled");
                Status(terminalFailure);
                throw;
            }
            catch (ArgumentException error)
            {
                diagnostics?.Exception("check.input", error);
                terminalFailure = "Проверьте тип прокси, TLS и формат реквизитов. HTTP/HTTPS/SOCKS5: логин и пароль вместе либо оба пустые; SOCKS4: только User ID. Управляющие символы запрещены.";
                Phase("error");
                Status(terminalFailure);
                throw;
            }
            catch (Exception error)
            {
                diagnostics?.Exception("check.failed", error);
                terminalFailure ??= "Проверка не завершена: не удалось подготовить локальные ресурсы. Проверьте журнал диагностики.";
                Phase("error");
                Status(terminalFailure);
                throw;
            }
        }
        finally
        {
            // Cleanup comes first and the release sits in its own finally. The semaphore is then
            // freed even when CleanupAsync throws because an engine stop was not confirmed.
            try { await CleanupAsync(); }
            finally { operations.Release(); }
        }
    }

    /// <summary>
    /// Builds a gateway for the active endpoint and routes its events into the status text, the
    /// lastFailed* fields and the connection monitor. An isolated endpoint also opts the gateway
    /// into isolated transport.
    /// </summary>
    private ConnectGateway CreateGateway(string username, string password)
    {
        var created = new ConnectGateway(username, password,
            isolatedEndpoint ?? configuredEndpoint,
            isolatedRoot, diagnostics);
        if (isolatedEndpoint is not null) created.AllowIsolatedTransport();
        created.Stage += Status;
        created.TargetFailed += message => { lastWarning = message; Status(message); };
        // A plain rejection records the same code as both the HTTP status and the protocol status,
        // and reports it to Connections as Https.
        created.TargetRejected += (target, code) =>
        {
            lastFailedTarget = target;
            lastFailedHttpStatus = code;
            lastFailedProtocolStatus = code;
            lastFailedProxyProtocol = created.Protocol.ToString();
            lastFailedAtUtc = DateTimeOffset.UtcNow;
            Connections.TargetFailed(target, code, ProxyProtocol.Https);
        };
        // A protocol-specific rejection records HTTP status 0 and reports the protocol the gateway
        // named.
        created.TargetProtocolRejected += (target, protocol, code) =>
        {
            lastFailedTarget = target;
            lastFailedHttpStatus = 0;
            lastFailedProtocolStatus = code;
            lastFailedProxyProtocol = protocol.ToString();
            lastFailedAtUtc = DateTimeOffset.UtcNow;
            Connections.TargetFailed(target, code, protocol);
        };
        created.Failed += message =>
        {
            // An old callback must not clear or classify a newer verification.
            if (ReferenceEquals(gateway, created)) exitIp.Clear();
            terminalFailure = message; Phase("blocked");
            Status(FailureStatus());
        };
        return created;
    }
    private void OnBrokerOutput(string line) => diagnostics?.CoreLine("broker", line);

    /// <summary>
    /// Accepts a new plan only while a session is armed, not stopping, not invalidated and not in
    /// stop_unknown. The plan and gateway are captured under the failure lock and the token under
    /// actionLock. The gateway transition then runs without awaiting, so the broker's callback
    /// returns at once.
    /// </summary>
    private void OnNetworkPlanChanged(Ipv4RoutingPlan updatedPlan)
    {
        ConnectGateway? affected;
        CancellationToken cancellation;
        lock (failurePublicationLock)
        {
            if (!networkSessionArmed || stopping ||
                Volatile.Read(ref networkInvalidated) != 0 || phase == "stop_unknown")
            {
                return;
            }
            networkPlan = updatedPlan;
            affected = gateway;
        }
        lock (actionLock) cancellation = action?.Token ?? CancellationToken.None;
        Connections.UpdateRouting(updatedPlan);
        if (affected is not null)
        {
            _ = TransitionGatewayPlanSafeAsync(
                affected,
                updatedPlan,
                activeRouteViaVpn,
                cancellation);
        }
    }

    /// <summary>
    /// Moves the gateway to the new plan with the session's RouteViaVpn choice and republishes the
    /// state. IOException and cancellation are logged only when the session is not stopping and the
    /// token was not cancelled, so normal teardown stays quiet.
    /// </summary>
    private async Task TransitionGatewayPlanSafeAsync(
        ConnectGateway targetGateway,
        Ipv4RoutingPlan updatedPlan,
        bool routeViaVpn,
        CancellationToken token)
    {
        try
        {
            await targetGateway.TransitionRoutingAsync(updatedPlan, routeViaVpn, token)
                .ConfigureAwait(false);
            PublishState();
        }
        catch (Exception error) when (error is IOException or OperationCanceledException)
        {
            if (!stopping && !token.IsCancellationRequested)
            {
                diagnostics?.Exception("session.routing.transition", error);
            }
        }
    }

    /// <summary>
    /// Handles the first invalidation of an armed session and ignores later ones. Under the failure
    /// lock it closes the gateway's routing, clears the exit IP and logs the broker's primary
    /// failure. It also publishes a routing or channel message unless stop_unknown already holds.
    /// It then cancels the current action and starts a background cleanup.
    /// </summary>
    private void OnNetworkInvalidated(RoutingInvalidationReason reason)
    {
        ConnectGateway? affected;
        var cancelOperation = false;
        try
        {
            lock (failurePublicationLock)
            {
                if (!networkSessionArmed)
                {
                    return;
                }
                if (Interlocked.Exchange(ref networkInvalidated, 1) != 0)
                {
                    return;
                }

                cancelOperation = true;
                affected = gateway;
                affected?.InvalidateRouting();
                var primaryFailure = broker?.PrimaryFailure;
                var primaryNotice = broker?.RoutingNotice;
                exitIp.Clear();
                // A closed broker channel is treated as an interruption, not as a real routing
                // change. This choice picks the messages here and in CleanupAsync, and decides
                // whether CompleteConnectFailureAsync may overwrite the failure text.
                genuineRoutingInvalidation = reason != RoutingInvalidationReason.BrokerChannelClosed;
                if (primaryFailure is not null)
                {
                    diagnostics?.Exception("session.routing.primary", primaryFailure);
                }
                // The notice is logged separately only when it is not the same object already
                // attached to the primary failure, which keeps one event from being logged twice.
                if (primaryNotice is not null &&
                    !ReferenceEquals(primaryFailure?.RoutingInvalidation, primaryNotice))
                {
                    diagnostics?.Exception(
                        "session.routing.notice",
                        new PortableBrokerFailureException(primaryNotice));
                }
                if (phase != "stop_unknown")
                {
                    terminalFailure = genuineRoutingInvalidation
                        ? "План маршрутов IPv4 больше не подтверждён. "
                        + "Новые запросы закрыты; собственное ядро останавливается. "
                        + "Для нового подключения перезапустите приложение после подтверждённой остановки; "
                        + "прямого переключения нет."
                        : "Связь с сетевым компонентом прервана. "
                        + "Сеанс останавливается.";
                    Phase(genuineRoutingInvalidation ? "routing_invalidated" : "channel_interrupted");
                    Status(terminalFailure);
                }
            }
        }
        finally
        {
            // Cancellation happens in a finally after the lock is released, so callbacks
            // registered on the token do not run while failurePublicationLock is held.
            if (cancelOperation)
            {
                CancelCurrentAction();
            }
        }
        // Cleanup runs in the background so this callback can return before
        // the session is torn down.
        RoutingStopCompletion = CleanupInvalidatedAsync(affected);
    }

    private void AttachEngineExit(IEngineInstance selectedEngine)
    {
        // Only the still-current Core can publish its exit.
        selectedEngine.Exited += () => OnEngineExited(selectedEngine);
    }

    /// <summary>
    /// Publishes a crash only for the current engine, and only when no stop, invalidation or
    /// stop_unknown has already claimed the session. The guard is repeated after exitIp.Clear, so a
    /// same-thread change made during the clear still suppresses the report; Monitor locks are
    /// re-entrant. Cleanup is then queued outside the lock.
    /// </summary>
    private void OnEngineExited(IEngineInstance selectedEngine)
    {
        lock (failurePublicationLock)
        {
            if (stopping || !ReferenceEquals(engine, selectedEngine)
                || Volatile.Read(ref networkInvalidated) != 0 || phase == "stop_unknown")
            {
                return;
            }
            exitIp.Clear();
            if (stopping || !ReferenceEquals(engine, selectedEngine)
                || Volatile.Read(ref networkInvalidated) != 0 || phase == "stop_unknown")
            {
                return;
            }
            terminalFailure = "Ядро остановилось. Системного kill switch нет: закройте защищаемые приложения. Автоподключение выключено.";
            Phase("crashed"); Status(terminalFailure);
        }
        EngineExitStopCompletion = CleanupAfterExitAsync(selectedEngine);
    }

    /// <summary>
    /// Waits for the semaphore, so it runs after the cancelled connect or check has finished its
    /// own cleanup. It does nothing if that cleanup already disarmed the session or a different
    /// gateway is current. Otherwise it cleans up and republishes, because CleanupAsync may have
    /// replaced terminalFailure with the post-routing message.
    /// </summary>
    private async Task CleanupInvalidatedAsync(ConnectGateway? affected)
    {
        await operations.WaitAsync().ConfigureAwait(false);
        try
        {
            if (phase == "stop_unknown" || !networkSessionArmed ||
                !ReferenceEquals(gateway, affected))
            {
                return;
            }

            try
            {
                await CleanupAsync().ConfigureAwait(false);
                Phase(genuineRoutingInvalidation ? "routing_invalidated" : "channel_interrupted");
                Status(terminalFailure);
            }
            catch (UserVisibleException)
            {
                // CleanupAsync already publishes the terminal stop_unknown
                // failure. Do not replace that state or enable a new connect.
            }
        }
        finally
        {
            operations.Release();
        }
    }
    /// <summary>
    /// Each step must succeed before the next, and any exception goes to
    /// CompleteConnectFailureAsync. The steps are: freeze settings, take the lock file, arm
    /// routing, prepare the broker and its plan, verify the engine, prepare the gateway, dry-check
    /// a config, probe the proxy, start the gateway and start the engine with the real port. After
    /// that comes confirming the engine state and routing, waiting for readiness, and starting the
    /// exit-IP lookup.
    /// </summary>
    public async Task ConnectAsync(AppSettings settings,
        string username, string password, CancellationToken ct)
    {
        // The memory fixture is always refused. The ownership fixture with a running engine falls
        // through to the "already running" refusal below.
        if (isolatedMemoryFailureFixture || isolatedOwnershipFixture && !IsRunning)
            throw new InvalidOperationException("Fixture владения не запускает сеть или ядро.");
        RegisterCredentials(username, password);
        await operations.WaitAsync(ct);
        if (IsRunning) { operations.Release(); throw new UserVisibleException("Соединение уже запущено."); }
        try
        {
            terminalFailure = null; exitIp.Clear(); routingConfigurationApplied = false;
            // Everything after this point reads only appliedSettings, so changes to the caller's
            // object during the connect are not seen.
            var appliedSettings = FreezeSettings(settings);
            activeRouteViaVpn = appliedSettings.RouteViaVpn;
            lastRouting = SummarizeRouting(appliedSettings);
            lastWarning = "";
            Phase("connecting"); Connections.Reset();
            lastFailedTarget = "";
            lastFailedHttpStatus = 0;
            lastFailedProtocolStatus = 0;
            lastFailedProxyProtocol = "";
            lastFailedAtUtc = null;
            stopping = false;
            tunObserved = false;
            Acquire();
            lock (actionLock)
                action = CancellationTokenSource.CreateLinkedTokenSource(ct);
            if (isolatedEndpoint is null)
                configuredEndpoint = ProxyEndpoint.Create(
                    appliedSettings.ProxyHost,
                    appliedSettings.ProxyPort,
                    appliedSettings.ProxyProtocol,
                    appliedSettings.ProxyUseTls);
            // The invalidation flag is reset before the session is armed. A leftover flag from an
            // earlier session then cannot abort this one, and any invalidation arriving after
            // arming is counted.
            Interlocked.Exchange(ref networkInvalidated, 0);
            genuineRoutingInvalidation = false;
            networkSessionArmed = isolatedEndpoint is null;
            if (isolatedEndpoint is null && broker is not null)
            {
                await broker.PrepareForConnectAsync(action.Token);
            }
            // The pattern also matches a null broker, so a non-isolated connect without a broker
            // stops here.
            if (isolatedEndpoint is null && broker is not { IsReady: true })
            {
                throw new UserVisibleException("Проверенный сетевой компонент не готов. Перезапустите корневой ProxySwitcher.exe и подтвердите Windows UAC.");
            }
            networkPlan = isolatedEndpoint != null ? null : await broker!.PrepareNetworkAsync(action.Token);
            Connections.ConfigureRouting(networkPlan);
            action.Token.ThrowIfCancellationRequested();
            // An invalidation delivered while the broker was preparing aborts the connect even if
            // it did not reach the token in time.
            if (Volatile.Read(ref networkInvalidated) != 0)
            {
                throw Ipv4Prefix.Invalid();
            }
            Status("Проверяется целостность ядра и конфигурация. TUN ещё не запущен.");
            EngineProcess.Verify(enginePath);
            gateway = CreateGateway(username, password);
            if (networkPlan is not null)
                await gateway.PrepareRoutingAsync(
                    networkPlan,
                    appliedSettings.RouteViaVpn,
                    action.Token);
            diagnostics?.Write("network.policy", "Перехватывается только IPv4. IPv6 остаётся в системной сети, включая выбранные приложения; доступность IPv6 не проверяется.");
            diagnostics?.Write("routing.mode", appliedSettings.ProxyAllPc ? "Весь ПК: интернет IPv4 TCP через прокси; UDP/ICMP блокируются. Локальная сеть и служебные подключения напрямую; IPv6 вне приложения." : "По правилам: выбранные IPv4 TCP через прокси; выбранные UDP/ICMP блокируются. Остальное напрямую; IPv6 вне приложения.");
            var control = CoreControlOptions.Create();
            diagnostics?.RegisterSecret(control.Secret);
            // This build passes a fixed value in the port position, because the gateway has no
            // port until Start. It is used only for EngineProcess.CheckAsync. The build at the
            // next Start call is the one given to the engine.
            var json = ConfigBuilder.Build(appliedSettings, 12345, gateway.Token,
                isolatedMixedPort == 0,
                isolatedMixedPort, null, control, networkPlan);
            await EngineProcess.CheckAsync(enginePath, json, action.Token, diagnostics);
            Status("Конфигурация принята ядром. TUN ещё не включён.");
            // An isolated probe, when supplied, replaces the gateway's own network probe.
            if (isolatedProbe is not null) await isolatedProbe(gateway, action.Token);
            else await gateway.ProbeAsync(action.Token);
            gateway.Start();
            json = ConfigBuilder.Build(appliedSettings, gateway.Port, gateway.Token,
                isolatedMixedPort == 0,
                isolatedMixedPort, null, control, networkPlan);
            // A broker starts its engine inside StartBrokerEngineAsync. A local EngineProcess is
            // only constructed here and started below with the final config.
            engine = broker is not null
                ? await StartBrokerEngineAsync(
                    appliedSettings,
                    gateway.Port,
                    gateway.Token,
                    control,
                    action.Token)
                : new EngineProcess(diagnostics);
            var currentEngine = engine;
            // The controller port may be reported later. It is attached only if this engine is
            // still current and no stop has begun.
            engine.ControllerReady += port =>
            {
                if (!stopping && ReferenceEquals(engine, currentEngine))
                {
                    Connections.Attach(port, control.Secret);
                }
            };
            AttachEngineExit(currentEngine);
            if (engine is EngineProcess localEngine)
            {
                await localEngine.StartAsync(enginePath, json, action.Token);
            }
            action.Token.ThrowIfCancellationRequested();
            // The engine must be running and must have confirmed its state, with no invalidation
            // in between. Otherwise the connect fails with Ipv4Prefix.Invalid().
            if (Volatile.Read(ref networkInvalidated) != 0 ||
                !engine.IsStateConfirmed || !engine.IsRunning)
            {
                throw Ipv4Prefix.Invalid();
            }
            if (networkPlan is not null)
            {
                gateway.ConfirmRouting(networkPlan.Generation);
            }
            if (engine.ControllerPort is int controllerPort)
            {
                Connections.Attach(controllerPort, control.Secret);
            }
            routingConfigurationApplied = true;
            Status("Процесс ядра запущен. Ожидание интерфейса TUN…");
            // Sessions without an isolated endpoint start with tun=true and skip the loop, relying
            // on the confirmed engine state above. Isolated sessions poll up to 40 times at 250
            // ms, about ten seconds. They look for the ProxySwitcher interface when no mixed port
            // is set, and otherwise for a loopback connection to that port.
            bool tun = isolatedEndpoint is null;
            for (int i=0;!tun && i<40;i++) {
                action.Token.ThrowIfCancellationRequested();
                if (!IsRunning || engine?.IsStateConfirmed != true)
                {
                    throw new IOException("Запуск ядра не подтверждён или связь с сетевым компонентом потеряна.");
                }
                if (isolatedMixedPort == 0) tun =
                    NetworkInterface.GetAllNetworkInterfaces().Any(n =>
                    n.Name=="ProxySwitcher" && n.OperationalStatus==OperationalStatus.Up);
                else try { using var probe=new System.Net.Sockets.TcpClient();
                    await probe.ConnectAsync(System.Net.IPAddress.Loopback,isolatedMixedPort,action.Token); tun=true; }
                catch(System.Net.Sockets.SocketException) {}
                if (tun) break; await Task.Delay(250,action.Token);
            } if (!tun) throw new IOException("Готовность TUN не подтверждена.");
            tunObserved = true;
            // A gateway failure reported during startup has already set terminalFailure, so the
            // session is published as "blocked" with FailureStatus instead of "connected".
            Phase(terminalFailure is null ? "connected" : "blocked");
            Status(terminalFailure is null ? (isolatedMixedPort == 0
                ? $"IPv4 TUN обнаружен; IPv6 вне приложения. {(gateway.UseTls ? "TLS прокси проверен. " : "До прокси открытый TCP без TLS. ")}Допуск прокси и TLS example.com проверены. {(appliedSettings.ProxyAllPc ? "Режим всего ПК: интернет IPv4 TCP через прокси, UDP/ICMP блокируются; локальная сеть и служебные подключения напрямую. Маршрут проверьте вручную; системного kill switch нет." : "Маршрут выбранных приложений/сайтов проверьте вручную; системного kill switch нет.")}"
                : "Изолированное ядро готово (без TUN).") : FailureStatus());
            // The gateway is captured, so the second delegate can check that this same gateway is
            // still current, authorized and in the "connected" phase, with no failure or stop. The
            // lookup runs under the action token, which CleanupAsync disposes.
            var observedGateway = gateway;
            if (exitIpLookup is { } lookup && terminalFailure is null)
                exitIp.Start(
                    token => lookup(observedGateway, token),
                    () => ReferenceEquals(gateway, observedGateway) && IsRunning
                        && !stopping && !applicationFailed
                        && terminalFailure is null && phase == "connected"
                        && observedGateway.State == "authorized",
                    action.Token);
        }
        catch (Exception error)
        {
            var classified = await CompleteConnectFailureAsync(
                error,
                ct.IsCancellationRequested);
            // The bare throw keeps the original stack trace when classification returned the same
            // exception.
            if (ReferenceEquals(classified, error))
            {
                throw;
            }
            throw classified;
        } finally { operations.Release(); }
    }

    /// <summary>
    /// Logs the error and any cause that differs from it, cleans up, then picks the message. If
    /// CleanupAsync throws for an unconfirmed stop, its stop_unknown state stands and that
    /// exception propagates instead.
    /// </summary>
    private async Task<Exception> CompleteConnectFailureAsync(
        Exception error,
        bool actualCallerCancelled)
    {
        var classified = SessionConnectFailure.Classify(error, actualCallerCancelled);
        diagnostics?.Exception("session.connect.failed", error);
        if (!ReferenceEquals(classified, error))
        {
            diagnostics?.Exception("session.connect.cause", classified);
        }
        await CleanupAsync();
        // An actual local activation/coexistence defect must not be replaced
        // by an incidental channel failure during cleanup. Every other
        // invalidation retains its safe terminal error.
        if (genuineRoutingInvalidation
            && (classified is not PortableBrokerFailureException
            {
                Code: PortableBrokerFailureCode.NetworkPreparationRejected
            })
            && !(classified is OperationCanceledException && actualCallerCancelled))
        {
            terminalFailure ??= SessionConnectFailure.Display(classified);
        }
        else
        {
            terminalFailure = SessionConnectFailure.Display(classified);
        }
        Phase(classified is OperationCanceledException ? "cancelled" : "error");
        Status(terminalFailure);
        return classified;
    }
    /// <summary>
    /// Cancels first, before waiting for the semaphore, so a connect or check holding it aborts and
    /// releases it instead of running to completion. The final status depends on whether a failure
    /// was recorded. If cleanup throws, stop_unknown stays published and the exception reaches the
    /// caller.
    /// </summary>
    public async Task StopAsync()
    {
        CancelCurrentAction();
        exitIp.Clear();
        await operations.WaitAsync();
        try{Phase("stopping");await CleanupAsync();Phase("disconnected");Status(terminalFailure is null?"Отключено. TUN остановлен; выбранные приложения могут подключаться напрямую. Автоматического подключения нет.":terminalFailure + " Сеанс остановлен. Выбранные приложения могут подключаться напрямую.");}finally{operations.Release();}
    }

    /// <summary>
    /// Reads the source under the lock but cancels outside it, so token callbacks cannot run while
    /// actionLock is held.
    /// </summary>
    private void CancelCurrentAction()
    {
        CancellationTokenSource? current;
        lock (actionLock)
        {
            current = action;
        }
        try
        {
            current?.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // A concurrent stop or dispose consumed the current action.
        }
    }

    /// <summary>
    /// Runs after any action in progress. It cleans up only if the exited engine is still the
    /// current one, so a stop or reconnect that already replaced it is left alone.
    /// </summary>
    private async Task CleanupAfterExitAsync(IEngineInstance exited)
    {
        await operations.WaitAsync();
        try
        {
            if (ReferenceEquals(engine, exited))
            {
                await CleanupAsync();
            }
        }
        finally
        {
            operations.Release();
        }
    }
    /// <summary>
    /// If the broker fails after creating an engine, its OwnedEngine is adopted when no engine is
    /// set yet, so CleanupAsync still disposes it. Without a broker, this throws
    /// InvalidOperationException.
    /// </summary>
    internal async Task<IEngineInstance> StartBrokerEngineAsync(
        AppSettings settings,
        int port,
        string token,
        CoreControlOptions control,
        CancellationToken cancellationToken)
    {
        try
        {
            return await (broker ?? throw new InvalidOperationException())
                .StartAsync(settings, port, token, control, cancellationToken);
        }
        catch
        {
            engine ??= broker?.OwnedEngine;
            throw;
        }
    }
    /// <summary>
    /// Tears the session down in a fixed order. `stopping` is set under the failure lock first, so
    /// callbacks go quiet. The engine is disposed before the gateway and the monitor, and the lock
    /// file and action go last. `stopping` is not cleared here; only ConnectAsync clears it.
    /// </summary>
    private async Task CleanupAsync()
    {
        lock (failurePublicationLock) stopping = true;
        exitIp.Clear();
        if (engine is not null)
        {
            try
            {
                // If disposal throws, the engine handle is kept and the gateway suspended. The
                // session is published as stop_unknown and the method throws, skipping the rest,
                // so the lock file stays held.
                await engine.DisposeAsync();
                engine = null;
            }
            catch
            {
                // Keep the unverified handle: do not claim another connection or TUN-off state.
                gateway?.SuspendForUnconfirmedStop();
                lock (failurePublicationLock)
                {
                    terminalFailure = "Остановка сетевого компонента не подтверждена. Шлюз блокирует новые запросы; состояние TUN неизвестно. Закройте защищаемые приложения.";
                    Phase("stop_unknown");
                    Status("Остановка сетевого компонента не подтверждена. Шлюз блокирует новые запросы; состояние TUN неизвестно. Закройте защищаемые приложения.");
                    PublishState();
                }
                throw new UserVisibleException("Остановка сетевого компонента не подтверждена. Шлюз блокирует новые запросы; состояние TUN неизвестно. Закройте защищаемые приложения.");
            }
        }
        // Reached only after a confirmed engine stop, so the routing flags and the plan can be
        // dropped.
        routingConfigurationApplied = false;
        networkSessionArmed = false;
        networkPlan = null;
        tunObserved = false;
        await Connections.StopAsync();
        if (gateway is not null){await gateway.DisposeAsync();gateway=null;}
        lock (diagnosticLock)
        {
            lastGatewayState = "stopped";
            lastActive = 0;
        }
        ownership?.Dispose(); ownership = null;
        lock (actionLock)
        {
            action?.Dispose(); action = null;
        }
        // Exchange both reads and clears the flag. For example, a routing invalidation leaves it
        // at 1 with the genuine flag true, so the message here replaces the earlier one. A channel
        // closure clears the flag but keeps its own message.
        if (Interlocked.Exchange(ref networkInvalidated, 0) != 0 &&
            genuineRoutingInvalidation)
        {
            terminalFailure = "Сеанс остановлен после изменения маршрутов. Трафик снова следует системным маршрутам; системного kill switch нет. Повторное подключение возможно вручную.";
        }
        PublishState();
    }

    /// <summary>
    /// The heartbeat is disposed first, so no timer tick publishes during shutdown. If StopAsync
    /// throws, the broker handlers stay subscribed and the final phase is not written.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (heartbeat is not null) await heartbeat.DisposeAsync();
        await StopAsync();
        if (broker is not null)
        {
            broker.EngineOutput -= OnBrokerOutput;
            broker.NetworkInvalidated -= OnNetworkInvalidated;
            broker.NetworkPlanChanged -= OnNetworkPlanChanged;
        }
        Phase(applicationFailed ? "application_crashed" : "closed");
    }

    /// <summary>
    /// Snapshot of the frozen routing settings: a fingerprint, counts and truncated samples, as
    /// shown in the state record.
    /// </summary>
    private sealed record RoutingSummary(
        string Fingerprint,
        DateTimeOffset PreparedUtc,
        bool ProxyAllPc,
        bool TelegramEnabled,
        string TelegramExecutable,
        int DomainCount,
        int ApplicationCount,
        string[] DomainSample,
        string[] ApplicationSample);
}
