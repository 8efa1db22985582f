namespace ProxySwitcher.Core;

/// <summary>What a startup found in the update queue.</summary>
public enum QueuedUpdateKind
{
    /// <summary>Nothing is queued.</summary>
    NoQueue,
    /// <summary>The queued release is the one already running.</summary>
    AlreadyCurrent,
    /// <summary>The queued release is not newer than the running one.</summary>
    OlderOrSameQueue,
    /// <summary>A verified newer release is queued; Version and ManifestSha256 are set.</summary>
    Ready,
    /// <summary>Something is queued but does not verify.</summary>
    Invalid
}

/// <summary>The step a startup update has reached, as shown to the user.</summary>
public enum StartupUpdatePhase
{
    Inspecting,
    Preparing,
    OpeningStatus,
    Claiming,
    StoppingComponent,
    HandingOff,
    HandoffCompleted,
    HandoffFailed,
    PreviousAttempt,
    Failed
}

/// <summary>How a startup update pass ended.</summary>
public enum StartupUpdateDisposition
{
    /// <summary>Nothing newer is queued; the current release goes on.</summary>
    ContinueCurrent,
    /// <summary>The update stopped before handoff and waits for the user's choice.</summary>
    HeldForUser,
    /// <summary>The new release took over; this process should exit.</summary>
    HandoffRequested,
    /// <summary>The handoff was accepted but closing for it failed.</summary>
    HandoffCompleted,
    /// <summary>The handoff failed after it may have begun; the current release is kept.</summary>
    HandoffFailedCurrentKept
}

/// <summary>
/// What a startup update pass needs from the program: the queue, its preparation and claim, the
/// status window, the network component and the handoff to the new release.
/// </summary>
public interface IStartupUpdateHost
{
    void Observe(StartupUpdateState state);
    Task<QueuedUpdateInspection> InspectAsync(CancellationToken token);
    Task PrepareAsync(QueuedUpdateInspection offer, IProgress<ZipPreparationProgress> progress, CancellationToken token);
    Task OpenStatusAsync(QueuedUpdateInspection offer, CancellationToken token);
    Task<StartupUpdateClaim> ClaimAsync(QueuedUpdateInspection offer, bool explicitRetry, CancellationToken token);
    Task AbortStatusAsync(CancellationToken token);
    /// <summary>True once the network component is confirmed stopped.</summary>
    Task<bool> StopComponentAsync(CancellationToken token);
    Task ArmStatusAsync(StartupUpdateAttempt attempt, CancellationToken token);
    Task HandoffAsync(CancellationToken token);
    void CloseForHandoff();
}
