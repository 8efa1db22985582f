/*
 * Runs a queued update at startup as a fixed chain of host calls: inspect, prepare, open status,
 * claim an attempt, stop the network component, arm status, and hand off. Each step is reported to
 * host.Observe before it runs. The returned disposition says whether there was no update, the
 * update was held for the user, or the handoff was requested, completed or failed. Three flags
 * record how far the run got. The single catch, which also receives cancellation, uses them to
 * decide whether to abort the status and which final phase and disposition to report. Preparation
 * progress passes through a throttle that thins out frequent reports.
 */
using System.IO;

namespace ProxySwitcher.Core;

public sealed record StartupUpdateAttempt(
    string Id, Version Version, string ManifestSha256, bool ExplicitRetry);

public sealed record StartupUpdateClaim(
    bool PreviouslyAttempted, StartupUpdateAttempt? Attempt);

public sealed record StartupUpdateState(
    StartupUpdatePhase Phase,
    QueuedUpdateInspection? Queue = null,
    ZipPreparationProgress? Progress = null);

public static class StartupUpdateFlow
{
    public static async Task<StartupUpdateDisposition> RunAsync(
        IStartupUpdateHost host,
        bool explicitRetry,
        CancellationToken token)
    {
        var statusOpened = false;
        var handoffAttempted = false;
        var handoffAccepted = false;
        QueuedUpdateInspection? offer = null;
        try
        {
            host.Observe(new StartupUpdateState(
                StartupUpdatePhase.Inspecting));
            offer = await host.InspectAsync(token);
            // These kinds end quietly with no Failed phase. Every other kind except Ready is shown
            // as Failed and held for the user.
            if (offer.Kind is QueuedUpdateKind.NoQueue or
                QueuedUpdateKind.AlreadyCurrent or
                QueuedUpdateKind.OlderOrSameQueue)
            {
                return StartupUpdateDisposition.NoUpdate;
            }
            if (offer.Kind != QueuedUpdateKind.Ready)
            {
                host.Observe(new StartupUpdateState(
                    StartupUpdatePhase.Failed, offer));
                return StartupUpdateDisposition.HeldForUser;
            }
            // Cancellation here reaches the catch with no flags set, which gives a Failed phase
            // and HeldForUser.
            token.ThrowIfCancellationRequested();
            host.Observe(new StartupUpdateState(
                StartupUpdatePhase.Preparing, offer));
            await host.PrepareAsync(offer, new ThrottledPreparationProgress(host, offer), token);
            host.Observe(new StartupUpdateState(
                StartupUpdatePhase.OpeningStatus, offer));
            // The flag is set before the open call, so a throw while opening still leads to an
            // abort attempt.
            statusOpened = true;
            await host.OpenStatusAsync(offer, token);
            host.Observe(new StartupUpdateState(
                StartupUpdatePhase.Claiming, offer));
            var claim = await host.ClaimAsync(
                offer, explicitRetry, token);
            if (claim.PreviouslyAttempted)
            {
                await host.AbortStatusAsync(token);
                // The flag is cleared so that, if Observe throws, the catch does not abort the
                // status a second time.
                statusOpened = false;
                host.Observe(new StartupUpdateState(
                    StartupUpdatePhase.PreviousAttempt, offer));
                return StartupUpdateDisposition.HeldForUser;
            }
            // The claim must match the offer's version and manifest hash. A mismatch or missing
            // attempt goes to the catch as a failure.
            if (claim.Attempt == null ||
                claim.Attempt.Version != offer.Version ||
                claim.Attempt.ManifestSha256 != offer.ManifestSha256)
                throw new IOException(
                    "Не подтверждена попытка обновления.");
            host.Observe(new StartupUpdateState(
                StartupUpdatePhase.StoppingComponent, offer));
            // A false result is turned into an exception so that it takes the same abort-and-hold
            // path.
            if (!await host.StopComponentAsync(token))
                throw new IOException(
                    "Остановка сетевого компонента не подтверждена.");
            await host.ArmStatusAsync(claim.Attempt, token);
            token.ThrowIfCancellationRequested();
            host.Observe(new StartupUpdateState(
                StartupUpdatePhase.HandingOff, offer));
            // The flag is set before the call, so a throw inside HandoffAsync is reported as
            // HandoffFailed with the current version kept.
            handoffAttempted = true;
            await host.HandoffAsync(token);
            // If CloseForHandoff throws after acceptance, the catch still reports
            // HandoffCompleted.
            handoffAccepted = true;
            host.CloseForHandoff();
            return StartupUpdateDisposition.HandoffRequested;
        }
        catch
        {
            // The status is aborted only if it was opened and the handoff had not started. A fresh
            // 5-second token is used because the caller's token may already be cancelled, and any
            // error is ignored.
            if (statusOpened && !handoffAttempted)
            {
                try
                {
                    using var abort = new CancellationTokenSource(
                        TimeSpan.FromSeconds(5));
                    await host.AbortStatusAsync(abort.Token);
                }
                catch { }
            }
            host.Observe(new StartupUpdateState(
                handoffAccepted
                    ? StartupUpdatePhase.HandoffCompleted
                    : handoffAttempted
                        ? StartupUpdatePhase.HandoffFailed
                        : StartupUpdatePhase.Failed,
                offer));
            return handoffAccepted
                ? StartupUpdateDisposition.HandoffCompleted
                : handoffAttempted
                    ? StartupUpdateDisposition.HandoffFailedCurrentKept
                    : StartupUpdateDisposition.HeldForUser;
        }
    }

    /// <summary>
    /// Forwards preparation progress to the host as Preparing states, but drops reports that come
    /// too often.
    /// </summary>
    private sealed class ThrottledPreparationProgress : IProgress<ZipPreparationProgress>
    {
        private readonly IStartupUpdateHost host;
        private readonly QueuedUpdateInspection offer;
        private long last;
        private ZipPreparationStage? previous;

        public ThrottledPreparationProgress(IStartupUpdateHost host, QueuedUpdateInspection offer)
        {
            this.host = host;
            this.offer = offer;
        }

        public void Report(ZipPreparationProgress value)
        {
            var now = Environment.TickCount64;
            // A report is dropped only when its stage matches the last forwarded one, it is not
            // complete, and under 100 ms have passed. For example, 40 of 100 bytes 50 ms after the
            // last report is dropped, while 100 of 100 is always forwarded.
            if (previous is ZipPreparationStage stage &&
                stage == value.Stage &&
                value.CompletedBytes != value.TotalBytes &&
                unchecked(now - last) < 100)
                return;
            // Only forwarded reports reset the timer, so the 100 ms is measured from the last
            // report the host actually saw.
            last = now;
            previous = value.Stage;
            host.Observe(new StartupUpdateState(
                StartupUpdatePhase.Preparing, offer, value));
        }
    }
}
