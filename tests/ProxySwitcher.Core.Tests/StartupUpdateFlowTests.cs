/*
 * Runs CommittedStartupSurfaceFlow and StartupUpdateFlow against a ZipReleaseFixture copy with
 * release 1.0.0 installed. Host records every surface call as a string and every observed state.
 * It passes inspection, preparation and claiming through to the real ZipUpdateTransaction. The
 * tests compare the exact call order for an empty queue, a ready queue and a failing preparation.
 * Committed is the state the copy starts in, and it is expected again after each flow.
 */
using ProxySwitcher.Core;

namespace ProxySwitcher.Core.Tests;

public class StartupUpdateFlowTests
{
    /// <summary>A startup surface over a ZIP copy's transaction that records what the flows ask of it.</summary>
    private sealed class Host(ZipUpdateTransaction transaction, string pending) : ICommittedStartupSurfaceHost
    {
        public List<string> Calls { get; } = [];
        public List<StartupUpdateState> States { get; } = [];
        /// <summary>
        /// This host never asks to exit and always allows the current release to continue.
        /// </summary>
        public bool ExitRequested => false;
        public bool CanContinueCurrent => true;
        public void Observe(StartupUpdateState state) => States.Add(state);

        public async Task<QueuedUpdateInspection> InspectAsync(CancellationToken token)
        {
            // Without pending.json nothing is queued. Otherwise the offer's version comes from the
            // transaction, and the hex of pending.json's bytes is passed along with it.
            if (!File.Exists(pending)) return new(QueuedUpdateKind.NoQueue);
            var offer = await transaction.ReadQueuedOfferAsync(token);
            return new(QueuedUpdateKind.Ready, offer.Version, ZipReleaseFixture.Hex(File.ReadAllBytes(pending)));
        }

        public Task PrepareAsync(QueuedUpdateInspection offer, IProgress<ZipPreparationProgress> progress, CancellationToken token) =>
            transaction.PrepareQueuedReleaseAsync(offer, progress, token);
        public Task<StartupUpdateClaim> ClaimAsync(QueuedUpdateInspection offer, bool explicitRetry, CancellationToken token) =>
            transaction.ClaimStartupUpdateAsync(offer, explicitRetry, token);
        public Task OpenStatusAsync(QueuedUpdateInspection offer, CancellationToken token) => Record("open-status");
        public Task AbortStatusAsync(CancellationToken token) => Record("abort-status");
        /// <summary>
        /// Stopping the component always succeeds in these tests.
        /// </summary>
        public Task<bool> StopComponentAsync(CancellationToken token) => Task.FromResult(true);
        public Task ArmStatusAsync(StartupUpdateAttempt attempt, CancellationToken token) => Record("arm-status " + attempt.Version);
        public Task HandoffAsync(CancellationToken token) => Record("handoff");
        public void CloseForHandoff() => Calls.Add("close-for-handoff");
        public Task PresentAsync(CancellationToken token) => Record("present");
        public Task ConfirmCurrentReadyAsync(CancellationToken token) => Record("confirm-current");
        public Task CompleteCommittedAsync(CancellationToken token) => Record("complete-committed");
        /// <summary>
        /// Always continues the current release. The recorded flags show which choices the flow
        /// offered.
        /// </summary>
        public Task<StartupSurfaceChoice> ChooseRecoveryAsync(bool continueAllowed, bool retryAllowed, CancellationToken token)
        {
            Calls.Add($"choose {continueAllowed} {retryAllowed}");
            return Task.FromResult(StartupSurfaceChoice.ContinueCurrent);
        }
        public void ShowMainWindow() => Calls.Add("main-window");
        public void ResumeCurrentServices() => Calls.Add("resume");
        public void CloseSurface() => Calls.Add("close-surface");
        public void ExitApplication() => Calls.Add("exit");

        private Task Record(string call)
        {
            Calls.Add(call);
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// The state a fresh 1.0.0 install reads back. It is compared after the flows to show that
    /// nothing was activated.
    /// </summary>
    private static readonly ZipCurrentState Committed = new(new(1, 0, 0), new(1, 0, 0), false);

    private static Host Start(ZipReleaseFixture copy, out ZipUpdateTransaction transaction)
    {
        // The copy is installed as 1.0.0 before its transaction is created.
        copy.Install("1.0.0");
        transaction = copy.Transaction();
        return new Host(transaction, copy.UpdatesFile("pending.json"));
    }

    [Fact]
    public async Task StartWithNothingQueuedContinuesTheCurrentRelease()
    {
        using var copy = new ZipReleaseFixture();
        var host = Start(copy, out _);
        Assert.True(await CommittedStartupSurfaceFlow.RunAsync(host, Committed, new(1, 0, 0), CancellationToken.None));
        // With nothing queued, the flow presents, confirms and completes the current release, then
        // opens the main window, resumes services and closes the surface.
        Assert.Equal(["present", "confirm-current", "complete-committed", "main-window", "resume", "close-surface"], host.Calls);
    }

    [Fact]
    public async Task StartWithAReadyQueuePreparesTheReleaseAndHandsOff()
    {
        using var copy = new ZipReleaseFixture();
        var host = Start(copy, out var transaction);
        await copy.QueueAsync(transaction, copy.Release("1.1.0"));

        Assert.True(await CommittedStartupSurfaceFlow.RunAsync(host, Committed, new(1, 0, 0), CancellationToken.None));
        // With a ready queue, after committing, the flow opens the status, arms it for 1.1.0,
        // hands off and exits instead of showing the main window.
        Assert.Equal(["present", "confirm-current", "complete-committed", "open-status", "arm-status 1.1.0", "handoff", "close-for-handoff", "exit"], host.Calls);
        Assert.Contains(host.States, state => state.Progress?.Stage == ZipPreparationStage.Prepared);
        Assert.Equal(StartupUpdatePhase.HandingOff, host.States[^1].Phase);
        // Preparing extracts the release but leaves activation to the new process.
        Assert.True(File.Exists(Path.Combine(copy.Root, "releases", "1.1.0", "release.json")));
        Assert.Equal(Committed, transaction.ReadCurrentState());

        // An automatic start does not claim the same release twice; it is held for the user.
        host.Calls.Clear();
        Assert.Equal(StartupUpdateDisposition.HeldForUser, await StartupUpdateFlow.RunAsync(host, false, CancellationToken.None));
        Assert.Equal(["open-status", "abort-status"], host.Calls);
        Assert.Equal(StartupUpdatePhase.PreviousAttempt, host.States[^1].Phase);
    }

    [Fact]
    public async Task FailedPreparationKeepsTheCurrentRelease()
    {
        using var copy = new ZipReleaseFixture();
        Start(copy, out var transaction);
        await copy.QueueAsync(transaction, copy.Release("1.1.0"));
        // The volume has no room left for the new release when the next start prepares it.
        var full = new ZipUpdateTransaction(copy.Root, copy.Configuration, () => DateTimeOffset.UtcNow, () => 0, null, PortableUserFilePolicy.Production);
        var host = new Host(full, copy.UpdatesFile("pending.json"));

        Assert.True(await CommittedStartupSurfaceFlow.RunAsync(host, Committed, new(1, 0, 0), CancellationToken.None));
        // A failed preparation leads to a recovery choice that allows both continue and retry.
        // Continuing then opens the main window, as in the empty-queue case.
        Assert.Equal(["present", "confirm-current", "complete-committed", "choose True True", "main-window", "resume", "close-surface"], host.Calls);
        Assert.Contains(host.States, state => state.Phase == StartupUpdatePhase.Failed);
        Assert.Equal(Committed, transaction.ReadCurrentState());
        // Nothing of the failed release remains under releases.
        Assert.False(Directory.Exists(Path.Combine(copy.Root, "releases", "1.1.0")));
    }
}
