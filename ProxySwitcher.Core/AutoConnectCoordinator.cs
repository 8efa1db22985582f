/*
 * Gates one automatic connection on launch intent, opt-in, task eligibility and the mayConnect
 * callback, then reads the saved profile, optionally waits for the broker, waits for the network,
 * checks permission and the profile again, and calls the connect delegate. Every step publishes a
 * phase and reason through Report, and a gate failure ends in Ineligible. After that, any exit
 * ends in Terminal. The claimed and cancelled flags and the one cancellation source are shared
 * between the run and Cancel, which may be called from another thread at any time.
 */
namespace ProxySwitcher.Core;

/// <summary>
/// Phases in the order a run reports them: Claimed, WaitingBroker (only when a broker wait is
/// supplied), WaitingNetwork, Connecting, then Terminal. Ineligible is both the starting value and
/// the result of a failed gate check.
/// </summary>
public enum AutoConnectPhase
{
    Ineligible,
    Claimed,
    WaitingBroker,
    WaitingNetwork,
    Connecting,
    Terminal
}

/// <summary>
/// None goes with non-terminal phases. RequestStarted is the only reason reported after the connect
/// delegate returns normally without cancellation.
/// </summary>
public enum AutoConnectReason
{
    None,
    Disabled,
    LaunchIneligible,
    TaskUnknown,
    BrokerUnavailable,
    NetworkTimeout,
    Cancelled,
    SavedProfileInvalid,
    SavedProfileChanged,
    Failed,
    ConnectTimeout,
    RequestStarted
}

public sealed record AutoConnectObservation(
    AutoConnectPhase Phase, AutoConnectReason Reason);

/// <summary>
/// Runs at most one automatic connect per instance, with time limits on the network wait and the
/// connect.
/// </summary>
public sealed class AutoConnectCoordinator : IDisposable
{
    private readonly ISavedConnectionProvider saved;
    private readonly INetworkAvailability network;
    private readonly Func<SavedConnectionSnapshot, CancellationToken, Task> connect;
    private readonly Func<bool> mayConnect;
    private readonly TimeSpan networkTimeout;
    private readonly TimeSpan connectTimeout;
    private readonly CancellationTokenSource cancellation = new();
    /// <summary>
    /// Swapped from 0 to 1 by the first Run call and never reset, so a second run on the same
    /// instance cannot start.
    /// </summary>
    private int claimed;
    /// <summary>
    /// Set to 1 once by Cancel and read by Report to hold back non-Cancelled events.
    /// </summary>
    private int cancelled;
    public AutoConnectObservation Observation
    { get; private set; } = new(AutoConnectPhase.Ineligible, AutoConnectReason.None);
    public event Action<AutoConnectObservation>? Changed;

    public AutoConnectCoordinator(
        ISavedConnectionProvider saved,
        INetworkAvailability network,
        Func<SavedConnectionSnapshot, CancellationToken, Task> connect,
        Func<bool> mayConnect,
        TimeSpan? networkTimeout = null,
        TimeSpan? connectTimeout = null)
    {
        this.saved = saved;
        this.network = network;
        this.connect = connect;
        this.mayConnect = mayConnect;
        this.networkTimeout = networkTimeout ?? TimeSpan.FromSeconds(60);
        this.connectTimeout = connectTimeout ?? TimeSpan.FromSeconds(120);
        // Limits must be positive and no larger than the defaults of 60 s and 120 s.
        if (this.networkTimeout <= TimeSpan.Zero ||
            this.networkTimeout > TimeSpan.FromSeconds(60))
            throw new ArgumentOutOfRangeException(nameof(networkTimeout));
        if (this.connectTimeout <= TimeSpan.Zero ||
            this.connectTimeout > TimeSpan.FromSeconds(120))
            throw new ArgumentOutOfRangeException(nameof(connectTimeout));
    }

    /// <summary>
    /// The checks run in a fixed order and the first failing one picks the reason. For example, an
    /// ineligible launch with optedIn false reports LaunchIneligible, not Disabled. No broker wait
    /// is passed, so WaitingBroker is never reported here.
    /// </summary>
    public async Task RunAsync(
        PortableLaunchContext context,
        bool optedIn,
        PortableUserAutoStartState task)
    {
        // The first call of either Run method claims the instance; later calls return without
        // reporting.
        if (Interlocked.CompareExchange(ref claimed, 1, 0) != 0) return;
        if (!context.EligibleIntent)
        {
            Report(AutoConnectPhase.Ineligible, AutoConnectReason.LaunchIneligible);
            return;
        }
        if (!optedIn)
        {
            Report(AutoConnectPhase.Ineligible, AutoConnectReason.Disabled);
            return;
        }
        if (!task.AutomaticConnectionEligible)
        {
            Report(AutoConnectPhase.Ineligible, AutoConnectReason.TaskUnknown);
            return;
        }
        await ExecuteCoreAsync(waitForBrokerReadyAsync: null);
    }

    /// <summary>
    /// This path skips the launch-intent and task checks, and only opt-in gates it.
    /// </summary>
    public async Task RunStartupAsync(
        bool optedIn,
        Func<CancellationToken, Task<bool>>? waitForBrokerReadyAsync = null)
    {
        if (Interlocked.CompareExchange(ref claimed, 1, 0) != 0) return;
        if (!optedIn)
        {
            Report(AutoConnectPhase.Ineligible, AutoConnectReason.Disabled);
            return;
        }
        await ExecuteCoreAsync(waitForBrokerReadyAsync);
    }

    private async Task ExecuteCoreAsync(
        Func<CancellationToken, Task<bool>>? waitForBrokerReadyAsync)
    {
        Report(AutoConnectPhase.Claimed, AutoConnectReason.None);
        try
        {
            // A Cancel made before the run throws here, so the outer handler reports Cancelled.
            // The Claimed report above raises no event in that case because its reason is None.
            cancellation.Token.ThrowIfCancellationRequested();
            if (!mayConnect())
            {
                Report(AutoConnectPhase.Terminal, AutoConnectReason.Cancelled);
                return;
            }
            // The profile is read before the waits so that a change made during them is caught by
            // IsCurrent.
            SavedConnectionSnapshot? snapshot = saved.Read();
            if (snapshot is null)
            {
                Report(AutoConnectPhase.Terminal, AutoConnectReason.SavedProfileInvalid);
                return;
            }
            if (waitForBrokerReadyAsync is not null)
            {
                Report(AutoConnectPhase.WaitingBroker, AutoConnectReason.None);
                // This wait has no time limit of its own and ends only through Cancel or the
                // callback. A non-cancellation exception from it ends in Failed.
                bool brokerReady = await waitForBrokerReadyAsync(cancellation.Token);
                cancellation.Token.ThrowIfCancellationRequested();
                if (!brokerReady)
                {
                    Report(AutoConnectPhase.Terminal,
                        AutoConnectReason.BrokerUnavailable);
                    return;
                }
            }

            // Linked to the coordinator token so Cancel also ends the wait. With the 60 s default,
            // a network still down after 60 s cancels only this source, so the filter below
            // matches and NetworkTimeout is reported.
            using var networkDeadline = CancellationTokenSource.CreateLinkedTokenSource(
                cancellation.Token);
            networkDeadline.CancelAfter(networkTimeout);
            Report(AutoConnectPhase.WaitingNetwork, AutoConnectReason.None);
            // Only the time limit counts as NetworkTimeout. Cancelling this coordinator falls
            // through to the outer Cancelled handler.
            try { await network.WaitAsync(networkDeadline.Token); }
            catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
            {
                Report(AutoConnectPhase.Terminal, AutoConnectReason.NetworkTimeout);
                return;
            }
            cancellation.Token.ThrowIfCancellationRequested();
            // Rechecked because permission may have changed during the waits.
            if (!mayConnect())
            {
                Report(AutoConnectPhase.Terminal, AutoConnectReason.Cancelled);
                return;
            }
            if (!saved.IsCurrent(snapshot))
            {
                Report(AutoConnectPhase.Terminal, AutoConnectReason.SavedProfileChanged);
                return;
            }
            // Checked on both sides of the Connecting report, so a Cancel made by a Changed
            // handler during that report stops the run before connect is called.
            cancellation.Token.ThrowIfCancellationRequested();
            Report(AutoConnectPhase.Connecting, AutoConnectReason.None);
            cancellation.Token.ThrowIfCancellationRequested();
            using var connectDeadline = CancellationTokenSource
                .CreateLinkedTokenSource(cancellation.Token);
            connectDeadline.CancelAfter(connectTimeout);
            // A cancellation exception that matches neither condition, for example one thrown
            // after Cancel, falls through to the outer handler as Cancelled.
            try
            {
                await connect(snapshot, connectDeadline.Token);
            }
            catch (OperationCanceledException)
                when (!cancellation.IsCancellationRequested &&
                      connectDeadline.IsCancellationRequested)
            {
                Report(AutoConnectPhase.Terminal, AutoConnectReason.ConnectTimeout);
                return;
            }
            // A completed connect call means the request started, not that the connection is up.
            Report(AutoConnectPhase.Terminal,
                cancellation.IsCancellationRequested
                    ? AutoConnectReason.Cancelled
                    : AutoConnectReason.RequestStarted);
        }
        catch (OperationCanceledException)
        {
            Report(AutoConnectPhase.Terminal, AutoConnectReason.Cancelled);
        }
        catch
        {
            // Any other exception, from mayConnect, the profile reads, the waits or connect, ends
            // the run as Failed.
            Report(AutoConnectPhase.Terminal, AutoConnectReason.Failed);
        }
    }

    public void Cancel()
    {
        // Only the first call cancels the source.
        if (Interlocked.Exchange(ref cancelled, 1) == 0) cancellation.Cancel();
    }

    private void Report(AutoConnectPhase phase, AutoConnectReason reason)
    {
        Observation = new AutoConnectObservation(phase, reason);
        // After Cancel, Observation is still updated, but only Cancelled reports raise Changed.
        if (Volatile.Read(ref cancelled) != 0 &&
            reason != AutoConnectReason.Cancelled)
            return;
        foreach (Action<AutoConnectObservation> handler in
                 Changed?.GetInvocationList() ?? [])
        {
            try { handler(Observation); } catch { }
        }
    }

    /// <summary>
    /// Dispose only cancels, like Cancel, and repeat calls do nothing further.
    /// </summary>
    public void Dispose() => Cancel();
}
