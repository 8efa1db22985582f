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
    NoUpdate,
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

/// <summary>The user's choice after a startup update was held or failed.</summary>
public enum StartupSurfaceChoice { Cancel, ContinueCurrent, Retry }

/// <summary>
/// The startup surface of a committed ZIP release: it shows itself, confirms the running release,
/// runs the startup update and then either opens the main window or exits for the new release.
/// </summary>
public interface ICommittedStartupSurfaceHost : IStartupUpdateHost
{
    bool ExitRequested { get; }
    /// <summary>Whether the current release may go on after a held update.</summary>
    bool CanContinueCurrent { get; }
    Task PresentAsync(CancellationToken token);
    Task ConfirmCurrentReadyAsync(CancellationToken token);
    Task CompleteCommittedAsync(CancellationToken token);
    Task<StartupSurfaceChoice> ChooseRecoveryAsync(bool continueAllowed, bool retryAllowed, CancellationToken token);
    void ShowMainWindow();
    void ResumeCurrentServices();
    void CloseSurface();
    void ExitApplication();
}
