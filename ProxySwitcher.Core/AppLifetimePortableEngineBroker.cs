/*
 * Wraps a lazily created engine broker so the app can start it once, forward its events, run one
 * operation on it at a time, and shut it down with proof that any engine it started has exited.
 * InitializeAsync runs the factory on a background task and stores the result as the inner broker.
 * It then moves the state through Initializing to Ready, and a polling loop marks Failed once the
 * inner broker stops reporting ready. A startup failure triggers a shutdown request. Shutdown
 * waits for a pending startup, then for the operations semaphore, disposes the inner broker and
 * waits for a failed startup's process exit. All flags are read and written under one lock.
 */
using System.Runtime.ExceptionServices;

namespace ProxySwitcher.Core;

public sealed class AppLifetimePortableEngineBroker : IPortableEngineBroker, IAsyncDisposable
{
    private readonly Func<CancellationToken, Task<IPortableEngineBroker>> factory;
    private readonly object sync = new();
    /// <summary>
    /// Not readonly because a retry after declined elevation replaces a cancelled source.
    /// </summary>
    private CancellationTokenSource lifetime = new();
    /// <summary>
    /// Single-slot semaphore: operations on the inner broker and the disposal in shutdown never
    /// overlap.
    /// </summary>
    private readonly SemaphoreSlim operations = new(1, 1);
    private Task? initialization;
    private Task<bool>? shutdown;
    private Task? startupExit;
    private IPortableEngineBroker? inner;
    /// <summary>
    /// Ownership taken from a PortableBrokerStartupFailure, which shutdown uses to wait for the
    /// exit of whatever the failed factory call started.
    /// </summary>
    private IPortableBrokerStartupOwnership? failedStartup;
    private bool factoryInvoked;
    private bool shutdownRequested;
    private bool everReady;
    /// <summary>
    /// Set when the factory was called but neither returned a broker nor reported startup
    /// ownership, so exit can never be proven.
    /// </summary>
    private bool unknownFactoryOutcome;
    private AppLifetimeBrokerState state = AppLifetimeBrokerState.NotInitialized;
    private Exception? initializationFailure;

    public AppLifetimePortableEngineBroker(
        Func<CancellationToken, Task<IPortableEngineBroker>> factory)
    {
        this.factory = factory;
    }

    public event Action<AppLifetimeBrokerState>? StateChanged;
    public event Action<string>? EngineOutput;
    public event Action<RoutingInvalidationReason>? NetworkInvalidated;
    public event Action<Ipv4RoutingPlan>? NetworkPlanChanged;
    public AppLifetimeBrokerState State { get { lock (sync) return state; } }
    public Exception? InitializationFailure { get { lock (sync) return initializationFailure; } }
    public bool HasBeenReady { get { lock (sync) return everReady; } }
    public bool IsStartupPending
    {
        get { lock (sync) return initialization is { IsCompleted: false }; }
    }
    public bool IsReady
    {
        get { lock (sync) return !shutdownRequested && state == AppLifetimeBrokerState.Ready && inner?.IsReady == true; }
    }
    public IEngineInstance? OwnedEngine { get { lock (sync) return inner?.OwnedEngine; } }
    public PortableBrokerFailureException? PrimaryFailure
    {
        get { lock (sync) return inner?.PrimaryFailure; }
    }
    public RoutingInvalidationNotice? RoutingNotice
    {
        get { lock (sync) return inner?.RoutingNotice; }
    }

    /// <summary>
    /// An engine that is not running but whose state is unconfirmed still counts as not stopped.
    /// </summary>
    private bool EngineStopped()
    {
        var engine = inner?.OwnedEngine;
        return engine is null || !engine.IsRunning && engine.IsStateConfirmed;
    }

    /// <summary>
    /// Requires all of these: startup finished or never began, engine stopped, and exit confirmed
    /// by the inner broker, else by failed-startup ownership, else true only if the factory was
    /// never called. An unknown factory outcome still forces false. Callers must hold sync.
    /// </summary>
    private bool ExitProof()
    {
        if ((initialization?.IsCompleted ?? true) && EngineStopped() &&
            (inner?.IsExitConfirmed ?? failedStartup?.IsExitConfirmed ?? !factoryInvoked))
        {
            return !unknownFactoryOutcome;
        }
        return false;
    }
    public bool IsExitConfirmed { get { lock (sync) return shutdownRequested && ExitProof(); } }
    /// <summary>
    /// Without exit proof, closing is still allowed when the broker never reached Ready, provided
    /// startup has finished and the engine is stopped.
    /// </summary>
    public bool CanClose
    {
        get
        {
            lock (sync)
                return (initialization?.IsCompleted ?? true) && EngineStopped() &&
                       (ExitProof() || !everReady);
        }
    }
    public bool CloseHasUnconfirmedStartupOutcome => CanClose && !IsExitConfirmed;

    /// <summary>
    /// After shutdown is requested, Ready and Failed are dropped so late startup or invalidation
    /// events cannot overwrite shutdown states. Repeating the current state raises no event.
    /// Handlers run outside the lock, each in its own try, so one throwing subscriber does not stop
    /// the rest.
    /// </summary>
    private void SetState(AppLifetimeBrokerState value)
    {
        lock (sync)
        {
            if (shutdownRequested && value is
                    AppLifetimeBrokerState.Ready
                    or AppLifetimeBrokerState.Failed ||
                state == value)
            {
                return;
            }
            if (value == AppLifetimeBrokerState.Ready) everReady = true;
            state = value;
        }
        var handlers = StateChanged;
        if (handlers is not null)
            foreach (Action<AppLifetimeBrokerState> callback in handlers.GetInvocationList())
            {
                try { callback(value); } catch { }
            }
    }

    /// <summary>
    /// Repeat calls return the same task, so the token passed to later calls is ignored. After
    /// shutdown, a faulted task is returned instead of starting.
    /// </summary>
    public Task InitializeAsync(
        CancellationToken cancellationToken = default)
    {
        lock (sync)
        {
            if (initialization is not null) return initialization;
            if (shutdownRequested)
                return Task.FromException(
                    new ObjectDisposedException(nameof(AppLifetimePortableEngineBroker)));
            return initialization = Task.Run(
                () => InitializeCoreAsync(cancellationToken));
        }
    }

    private async Task InitializeCoreAsync(
        CancellationToken caller)
    {
        // Linking with lifetime lets ShutdownAsync cancel a startup in progress. The registration
        // reports AwaitingWindowsCompletion only if the factory has already been invoked.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(
            caller, lifetime.Token);
        using var registration = linked.Token.Register(() =>
        {
            bool invoked;
            lock (sync) invoked = factoryInvoked;
            if (invoked) SetState(AppLifetimeBrokerState.AwaitingWindowsCompletion);
        });
        SetState(AppLifetimeBrokerState.Initializing);
        try
        {
            linked.Token.ThrowIfCancellationRequested();
            // Set before the call so that a throw or cancellation inside the factory counts as an
            // unknown outcome, unless the exception carries ownership.
            lock (sync) factoryInvoked = true;
            IPortableEngineBroker created = await factory(linked.Token)
                .ConfigureAwait(false) ?? throw new IOException("Сетевой компонент не создан.");
            // Stored before the readiness checks so that shutdown can dispose it if a check below
            // throws.
            lock (sync) inner = created;
            created.EngineOutput += ForwardOutput;
            created.NetworkInvalidated += ForwardInvalidation;
            created.NetworkPlanChanged += ForwardPlanChanged;
            linked.Token.ThrowIfCancellationRequested();
            if (!created.IsReady)
                throw new PortableBrokerFailureException(PortableBrokerFailureCode.ConnectionLost);
            // A shutdown requested during the factory call cancels startup even if the broker is
            // ready, so Ready is never reported after shutdown began.
            lock (sync)
                if (shutdownRequested)
                    throw new OperationCanceledException(lifetime.Token);
            SetState(AppLifetimeBrokerState.Ready);
            _ = ObserveReadyAsync();
        }
        catch (Exception exception)
        {
            lock (sync)
            {
                Exception failure = exception;
                // For a PortableBrokerStartupFailure, the inner cause is recorded and rethrown
                // with its original stack, and its ownership is kept for shutdown to wait on.
                if (exception is PortableBrokerStartupFailure startup)
                {
                    failedStartup = startup.Ownership;
                    failure = startup.Cause;
                }
                else if (factoryInvoked && inner is null) unknownFactoryOutcome = true;
                initializationFailure = failure;
            }
            SetState(AppLifetimeBrokerState.Failed);
            // Shutdown starts without being awaited; the caller sees the failure through the
            // initialization task.
            _ = RequestShutdown();
            ExceptionDispatchInfo.Capture(
                (exception is PortableBrokerStartupFailure startupFailure
                    ? startupFailure.Cause : exception)).Throw();
            throw;
        }
    }

    /// <summary>
    /// Each subscriber is invoked separately and its exceptions swallowed, so a faulty handler
    /// cannot break the inner broker's event raising.
    /// </summary>
    private void ForwardOutput(string line)
    {
        if (EngineOutput is not null)
            foreach (Action<string> callback in EngineOutput.GetInvocationList())
            {
                try { callback(line); } catch { }
            }
    }

    private void ForwardPlanChanged(Ipv4RoutingPlan plan)
    {
        if (NetworkPlanChanged is not null)
            foreach (Action<Ipv4RoutingPlan> callback in NetworkPlanChanged.GetInvocationList())
            {
                try { callback(plan); } catch { }
            }
    }

    /// <summary>
    /// Any routing invalidation marks the broker Failed before subscribers hear of it, unless
    /// shutdown was already requested.
    /// </summary>
    private void ForwardInvalidation(RoutingInvalidationReason reason)
    {
        SetState(AppLifetimeBrokerState.Failed);
        if (NetworkInvalidated is not null)
            foreach (Action<RoutingInvalidationReason> callback in NetworkInvalidated.GetInvocationList())
            {
                try { callback(reason); } catch { }
            }
    }

    /// <summary>
    /// Polls every 100 ms. Returns quietly on shutdown or lifetime cancellation, and sets Failed
    /// once the inner broker stops reporting ready.
    /// </summary>
    private async Task ObserveReadyAsync()
    {
        try
        {
            while (true)
            {
                await Task.Delay(100, lifetime.Token).ConfigureAwait(false);
                lock (sync)
                {
                    if (shutdownRequested) return;
                    if (inner?.IsReady == true) continue;
                    break;
                }
            }
            SetState(AppLifetimeBrokerState.Failed);
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
    }

    /// <summary>
    /// Only checks readiness and takes no lock; the wrappers below call it while holding the
    /// operations semaphore.
    /// </summary>
    public Task PrepareForConnectAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return IsReady
            ? Task.CompletedTask
            : throw new PortableBrokerFailureException(
                PortableBrokerFailureCode.ConnectionLost);
    }

    public async Task<Ipv4RoutingPlan> PrepareNetworkAsync(
        CancellationToken cancellationToken)
    {
        await operations.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await PrepareForConnectAsync(cancellationToken).ConfigureAwait(false);
            // inner is non-null here because IsReady requires inner to report ready.
            return await inner!.PrepareNetworkAsync(cancellationToken).ConfigureAwait(false);
        }
        finally { operations.Release(); }
    }

    public async Task<IEngineInstance> StartAsync(
        AppSettings settings,
        int port,
        string token,
        CoreControlOptions control,
        CancellationToken cancellationToken)
    {
        await operations.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await PrepareForConnectAsync(cancellationToken).ConfigureAwait(false);
            return await inner!.StartAsync(settings, port, token, control, cancellationToken)
                .ConfigureAwait(false);
        }
        finally { operations.Release(); }
    }

    public async Task ConfigureGuardAsync(
        AppSettings guardSettings,
        CancellationToken cancellationToken = default)
    {
        await operations.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Unlike StartAsync, a broker that is not ready is skipped silently instead of
            // throwing.
            if (!IsReady) return;
            await inner!.ConfigureGuardAsync(guardSettings, cancellationToken)
                .ConfigureAwait(false);
        }
        finally { operations.Release(); }
    }

    public async Task<bool> CleanupLegacyInstallationAsync(
        CancellationToken cancellationToken = default)
    {
        await operations.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return IsReady &&
                   await inner!.CleanupLegacyInstallationAsync(cancellationToken)
                       .ConfigureAwait(false);
        }
        finally { operations.Release(); }
    }

    /// <summary>
    /// Retry is offered only for a broker that never reached Ready, is Stopped with proven exit,
    /// and whose startup failed with WindowsOperationFailed and native error code 1223.
    /// </summary>
    public bool CanRetryDeclinedElevation
    {
        get
        {
            lock (sync)
                return !everReady && state == AppLifetimeBrokerState.Stopped &&
                       ExitProof() &&
                       initializationFailure is PortableBrokerFailureException
                       {
                           Code: PortableBrokerFailureCode.WindowsOperationFailed,
                           NativeErrorCode: 1223
                       };
        }
    }

    /// <summary>
    /// Resets all startup and shutdown bookkeeping under the lock, then runs a fresh
    /// initialization. A cancelled lifetime source is replaced because it cannot be reset. Returns
    /// the current readiness when no retry is allowed, and false if the retry throws.
    /// </summary>
    public async Task<bool> TryRetryDeclinedElevationAsync(
        CancellationToken cancellationToken = default)
    {
        Task attempt;
        lock (sync)
        {
            if (!CanRetryDeclinedElevation) return IsReady;
            if (lifetime.IsCancellationRequested)
            {
                lifetime.Dispose();
                lifetime = new CancellationTokenSource();
            }
            shutdownRequested = false;
            shutdown = null;
            startupExit = null;
            failedStartup = null;
            factoryInvoked = false;
            unknownFactoryOutcome = false;
            initializationFailure = null;
            state = AppLifetimeBrokerState.NotInitialized;
            attempt = initialization =
                Task.Run(() => InitializeCoreAsync(cancellationToken));
        }
        try
        {
            await attempt.ConfigureAwait(false);
            return IsReady;
        }
        catch { return false; }
    }

    /// <summary>
    /// The shutdown core runs at most once; later calls share its task.
    /// </summary>
    private Task<bool> RequestShutdown()
    {
        lock (sync)
        {
            shutdownRequested = true;
            return shutdown ??= Task.Run(ShutdownCoreAsync);
        }
    }
    public async Task<bool> ShutdownAsync(
        CancellationToken cancellationToken = default)
    {
        // The request is made before lifetime is cancelled, so shutdownRequested is already true
        // when cancellation callbacks and the polling loop see the cancellation.
        Task<bool> task = RequestShutdown();
        lifetime.Cancel();
        // Caller cancellation only abandons the wait; the shutdown task keeps running.
        try { await task.WaitAsync(cancellationToken).ConfigureAwait(false); }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        { return false; }
        bool proven = IsExitConfirmed;
        // Stopped is set only with proven exit; otherwise the state left by ShutdownCoreAsync
        // stands.
        if (proven) SetState(AppLifetimeBrokerState.Stopped);
        return proven;
    }

    private async Task<bool> ShutdownCoreAsync()
    {
        Task? startup;
        lock (sync) startup = initialization;
        // The first state shows whether a startup is still in flight. Its exceptions are ignored
        // because InitializeCoreAsync already records them.
        if (startup is { IsCompleted: false })
            SetState(AppLifetimeBrokerState.AwaitingWindowsCompletion);
        else SetState(AppLifetimeBrokerState.ShuttingDown);
        if (startup is not null)
        {
            try { await startup.ConfigureAwait(false); } catch { }
        }
        // Waiting here lets any running operation on the inner broker finish before the broker is
        // disposed.
        await operations.WaitAsync().ConfigureAwait(false);
        try
        {
            SetState(AppLifetimeBrokerState.ShuttingDown);
            if (inner is IAsyncDisposable owner)
            {
                try { await owner.DisposeAsync().ConfigureAwait(false); }
                catch { SetState(AppLifetimeBrokerState.ShutdownUnknown); }
            }
            // Waits at most 8 seconds for the failed startup's exit. A timeout or error sets
            // ShutdownUnknown, though ExitProof is still checked below.
            if (failedStartup is not null)
            {
                startupExit = failedStartup.WaitForExitAsync();
                try
                {
                    await startupExit.WaitAsync(TimeSpan.FromSeconds(8))
                        .ConfigureAwait(false);
                }
                catch { SetState(AppLifetimeBrokerState.ShutdownUnknown); }
            }
            bool proven;
            lock (sync) proven = ExitProof();
            // Handlers are detached only with proven exit, so output from a still-running engine
            // keeps being forwarded.
            if (proven && inner is not null)
            {
                inner.EngineOutput -= ForwardOutput;
                inner.NetworkInvalidated -= ForwardInvalidation;
                inner.NetworkPlanChanged -= ForwardPlanChanged;
            }
            SetState(proven
                ? AppLifetimeBrokerState.Stopped
                : AppLifetimeBrokerState.ShutdownUnknown);
            return proven;
        }
        finally { operations.Release(); }
    }

    public async ValueTask DisposeAsync()
    {
        await ShutdownAsync().ConfigureAwait(false);
    }
}
