/*
 * Tracks update state for a portable copy by combining an update that is already queued on disk
 * with a fresh online check, and by queueing the chosen offer when asked. A background loop
 * started by Start runs CheckAsync once and then on every timer tick. CheckAsync,
 * RestoreReadyAsync and QueueCoreAsync share the busy flag under sync, so only one of them runs at
 * a time and the others return at once. Each of them stores the chosen offer in offer and
 * publishes a new observation record. progressEpoch changes whenever an operation starts, ends or
 * the monitor is disposed, so progress reports from an older operation are dropped. Notify sends
 * state changes to Changed listeners under notificationGate, and Dispose takes the same gates
 * before cancelling lifetime and disposing the client.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace ProxySwitcher.Core;

public sealed class PortableUpdateMonitor : IPortableUpdateMonitor
{
    /// <summary>
    /// Shown both when the client check throws and when the whole check fails unexpectedly.
    /// </summary>
    private const string CheckFailedMessage =
        "Не удалось проверить обновления. Состояние прокси не изменено; доступна ручная и следующая плановая проверка.";

    /// <summary>
    /// Guards every mutable field below. Locks are always taken as notificationGate then sync
    /// (Notify and Dispose), and that order must be kept to avoid deadlock.
    /// </summary>
    private readonly object sync = new();
    /// <summary>
    /// Makes listener dispatch one at a time, and makes Dispose wait for a running dispatch to
    /// finish.
    /// </summary>
    private readonly object notificationGate = new();
    /// <summary>
    /// Cancelled by Dispose, which ends the timer loop and any check, restore or queue still in
    /// flight.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly PortableUpdateClient client;
    private readonly Version currentVersion;
    private readonly string? installedPackageSha256;
    private readonly TimeSpan interval;
    /// <summary>
    /// When null, there is no queued-offer source: ReadReadyAsync yields null and RestoreReadyAsync
    /// returns false.
    /// </summary>
    private readonly Func<CancellationToken, Task<ZipReleaseOffer?>>? readQueued;
    private bool started;
    private bool busy;
    private bool disposed;
    /// <summary>
    /// Operation counter that OnTransferProgress compares against a captured value to reject stale
    /// progress callbacks.
    /// </summary>
    private long progressEpoch;
    private ZipReleaseOffer? offer;
    private UpdateObservation observation = new(UpdateStatus.Idle, "Проверка при запуске и каждые 2 часа.");

    public event Action? Changed;
    /// <summary>
    /// Each update assigns a new record, so a caller gets a consistent snapshot.
    /// </summary>
    public UpdateObservation Observation { get { lock (sync) return observation; } }
    public bool IsBusy { get { lock (sync) return busy; } }

    /// <summary>
    /// Without a portable root there is no queued-offer reader, so only online checks apply.
    /// </summary>
    public PortableUpdateMonitor(Version version, UpdateConfiguration configuration)
        : this(version, new PortableUpdateClient(configuration), UpdateMonitor.CheckInterval)
    {
    }

    public PortableUpdateMonitor(
        Version version,
        UpdateConfiguration configuration,
        string portableRoot,
        string? installedPackageSha256 = null)
        : this(
            version,
            new PortableUpdateClient(configuration),
            UpdateMonitor.CheckInterval,
            async token =>
            {
                // A missing queue file or folder means nothing is queued. Any other exception
                // reaches the caller: CheckAsync ignores it, and RestoreReadyAsync reports the
                // package as invalid.
                try { return await new PortableUserUpdateTransaction(portableRoot).ReadQueuedOfferAsync(token); }
                catch (FileNotFoundException) { return null; }
                catch (DirectoryNotFoundException) { return null; }
                // Anything else is controlled corruption and stays unavailable.
            },
            installedPackageSha256)
    {
    }

    internal PortableUpdateMonitor(
            Version version,
            PortableUpdateClient client,
            TimeSpan interval,
            Func<CancellationToken, Task<ZipReleaseOffer?>>? readQueued = null,
            string? installedPackageSha256 = null)
    {
        // PeriodicTimer needs a positive period, so a bad interval fails here rather than later in
        // RunAsync.
        if (interval <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(interval));
        }

        currentVersion = new Version(
            version.Major,
            version.Minor,
            Math.Max(0, version.Build));
        this.client = client;
        this.interval = interval;
        this.readQueued = readQueued;
        this.installedPackageSha256 = installedPackageSha256;
    }

    public void Start()
    {
        lock (sync)
        {
            // Start is idempotent and does nothing after Dispose, so only one loop ever runs.
            if (disposed || started)
            {
                return;
            }

            started = true;
        }

        _ = RunAsync();
    }

    private async Task RunAsync()
    {
        // The first check runs immediately, then one runs per tick. PeriodicTimer keeps at most
        // one pending tick, so a slow check does not cause a burst of checks.
        using var timer = new PeriodicTimer(interval);
        try
        {
            await CheckAsync();
            // Cancelling lifetime makes this throw, and the filter swallows only that case.
            while (await timer.WaitForNextTickAsync(lifetime.Token))
            {
                await CheckAsync();
            }
        }
        catch (OperationCanceledException)
            when (lifetime.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// A manual check that overlaps the loop's check (busy) returns without waiting for it.
    /// </summary>
    public async Task CheckAsync()
    {
        lock (sync)
        {
            if (disposed || busy)
            {
                return;
            }

            busy = true;
            // Invalidates progress callbacks from any earlier queue operation.
            progressEpoch++;
            observation = new UpdateObservation(
                UpdateStatus.Checking,
                "Проверяем обновления…") with { Stage = UpdateStage.Checking };
        }
        Notify();

        try
        {
            ZipReleaseOffer? ready = null;
            // A broken or unreadable queued offer is ignored so the online check still runs. Only
            // lifetime cancellation propagates.
            try { ready = await ReadReadyAsync(lifetime.Token); }
            catch (OperationCanceledException)
                when (lifetime.IsCancellationRequested)
            {
                throw;
            }
            catch
            {
            }

            ZipReleaseOffer? found = null;
            Exception? checkError = null;
            try
            {
                // Client errors are recorded rather than thrown, so a valid ready offer can still
                // win.
                found = await client
                    .CheckAsync(currentVersion, lifetime.Token, installedPackageSha256);
            }
            catch (OperationCanceledException)
                when (lifetime.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception error)
            {
                checkError = error;
            }
            if (ready is not null)
            {
                // The ready offer is verified once more after the network check. If that fails, it
                // is dropped and the online result is used.
                try { ready = client.VerifyOffer(ready); }
                catch { ready = null; }
            }

            lock (sync)
            {
                // After Dispose, state is left as is. The finally block still clears busy, and
                // Notify finds no listeners.
                if (disposed) return;
                // Priority is ready, then error, then current, then available. Example: no ready
                // offer and a client error leaves found null, so offer becomes null and
                // QueueCoreAsync will return false.
                offer = ready ?? found;
                observation = ready is not null ? Ready(ready)
                    : checkError is not null ? PortableUpdateFailure.Observation(UpdateStatus.Failed, CheckFailedMessage, null, checkError)
                    : found is null ? new UpdateObservation(UpdateStatus.Current, "Установлена актуальная версия.")
                    : new UpdateObservation(
                        UpdateStatus.Available,
                        "Доступна версия " + AppVersionInfo.FormatForDisplay(found.Version) + ". Нажмите «Обновить», когда будете готовы.",
                        found.Version);
                return;
            }
        }
        catch (OperationCanceledException)
            when (lifetime.IsCancellationRequested)
        {
            return;
        }
        catch (Exception error)
        {
            // Unexpected errors while building the result still yield a Failed observation instead
            // of escaping the loop.
            lock (sync)
            {
                if (!disposed)
                    observation = PortableUpdateFailure.Observation(UpdateStatus.Failed, CheckFailedMessage, null, error);
                return;
            }
        }
        finally
        {
            // Always released, including on cancellation or early return, so later operations can
            // start.
            lock (sync) busy = false;
            Notify();
        }
    }

    /// <summary>
    /// Accepts a queued offer only if VerifyOffer passes, it is newer than currentVersion, and its
    /// hash differs case-insensitively from the installed package. Example: with current 1.2.0, a
    /// queued 1.2.0 gives null, and a queued 1.3.0 whose hash matches the installed one in another
    /// case also gives null. Verification errors propagate.
    /// </summary>
    private async Task<ZipReleaseOffer?> ReadReadyAsync(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (readQueued is null) return null;
        var value = await readQueued(token);
        token.ThrowIfCancellationRequested();
        if (value is null) return null;
        value = client.VerifyOffer(value);
        if (value.Version <= currentVersion) return null;
        if (!string.IsNullOrEmpty(installedPackageSha256))
        {
            if (string.Equals(value.Sha256, installedPackageSha256, StringComparison.OrdinalIgnoreCase))
                return null;
        }
        return value;
    }

    /// <summary>
    /// Downloaded and total bytes both equal the package length, so progress shows as complete.
    /// </summary>
    private static UpdateObservation Ready(ZipReleaseOffer value)
        => new(UpdateStatus.Ready, "Обновление проверено и готово. Перезапустите приложение, когда будете готовы.", value.Version)
        {
            Stage = UpdateStage.ReadyToRestart,
            DownloadedBytes = value.Length,
            TotalBytes = value.Length
        };

    /// <summary>
    /// Re-reads only the queued offer, without a network check. It returns true only when a ready
    /// offer is found, and it keeps the previous offer as Available when nothing is ready.
    /// </summary>
    public async Task<bool> RestoreReadyAsync(CancellationToken cancellationToken = default)
    {
        ZipReleaseOffer? previous;
        lock (sync)
        {
            if (disposed || busy || readQueued is null) return false;
            busy = true;
            progressEpoch++;
            previous = offer;
            observation = new UpdateObservation(UpdateStatus.Checking, "Проверяем подготовленное обновление…", previous?.Version)
            { Stage = UpdateStage.Verifying };
        }
        Notify();
        // Either the caller's token or Dispose cancels the read.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, cancellationToken);
        try
        {
            var ready = await ReadReadyAsync(cancellation.Token);
            cancellation.Token.ThrowIfCancellationRequested();
            lock (sync)
            {
                if (disposed) return false;
                offer = ready ?? previous;
                observation = ready is not null ? Ready(ready)
                    : previous is not null ? new UpdateObservation(UpdateStatus.Available, "Готового обновления нет. Можно загрузить его заново.", previous.Version)
                    : new UpdateObservation(UpdateStatus.Idle, "Готового обновления нет. Проверьте доступные обновления.");
            }
            return ready is not null;
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            lock (sync)
            {
                if (!disposed)
                    observation = new UpdateObservation(previous is null ? UpdateStatus.Idle : UpdateStatus.Failed,
                        "Проверка готового обновления отменена.", previous?.Version)
                    { FailureCode = UpdateFailureCode.Cancelled };
            }
            throw;
        }
        catch
        {
            lock (sync)
            {
                if (!disposed)
                    observation = new UpdateObservation(previous is null ? UpdateStatus.Idle : UpdateStatus.Failed,
                        "Подготовленное обновление не прошло проверку. Загрузите его заново.", previous?.Version)
                    { FailureCode = UpdateFailureCode.PackageInvalid };
            }
            return false;
        }
        finally
        {
            lock (sync) busy = false;
            Notify();
        }
    }

    /// <summary>
    /// A portable copy is updated through its queue (QueueAsync) and never by an installer, so
    /// there is no installer to download.
    /// </summary>
    public Task<VerifiedUpdatePackage?> DownloadAsync(UpdatePackageCache cache, CancellationToken cancellationToken = default)
        => Task.FromResult<VerifiedUpdatePackage?>(null);

    /// <summary>
    /// Both overloads hand the transaction's QueueAsync to the client as the step that writes the
    /// package; the client handles transfer and progress.
    /// </summary>
    public Task<bool> QueueAsync(ZipUpdateTransaction transaction, CancellationToken cancellationToken)
        => QueueCoreAsync((offer, token, progress) =>
            client.QueueCoreAsync(offer, transaction.QueueAsync, token, progress), cancellationToken);

    public Task<bool> QueueAsync(PortableUserUpdateTransaction transaction, CancellationToken cancellationToken)
        => QueueCoreAsync((offer, token, progress) =>
            client.QueueCoreAsync(offer, transaction.QueueAsync, token, progress), cancellationToken);

    /// <summary>
    /// Adapter for queue steps that report no progress.
    /// </summary>
    internal Task<bool> QueueCoreAsync(
        Func<ZipReleaseOffer, CancellationToken, Task> queue,
        CancellationToken cancellationToken)
        => QueueCoreAsync((value, token, _) => queue(value, token), cancellationToken);

    internal async Task<bool> QueueCoreAsync(
        Func<ZipReleaseOffer, CancellationToken, Action<UpdateTransferProgress>?, Task> queue,
        CancellationToken cancellationToken)
    {
        long epoch;
        ZipReleaseOffer selected;
        lock (sync)
        {
            if (disposed || busy || offer is null)
            {
                return false;
            }

            busy = true;
            selected = offer;
            // The captured epoch ties progress callbacks to this operation. The finally block
            // increments it, so callbacks arriving after completion are dropped.
            epoch = ++progressEpoch;
            observation = new UpdateObservation(
                UpdateStatus.Downloading,
                "Загружаем обновление…",
                selected.Version)
            { Stage = UpdateStage.Downloading, DownloadedBytes = 0, TotalBytes = selected.Length };
        }
        Notify();
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, cancellationToken);
        try
        {
            ZipReleaseOffer? ready = null;
            try { ready = await ReadReadyAsync(cancellation.Token); }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { throw; }
            catch { }
            // Skips the transfer when the queue already holds the same version and hash. Example:
            // selected 1.3.0 with hash H and queued 1.3.0 with hash H goes straight to
            // verification and Ready.
            if (ready is null || ready.Version != selected.Version || ready.Sha256 != selected.Sha256)
                await queue(
                    selected,
                    cancellation.Token,
                    progress =>
                    {
                        // Progress that arrives after cancellation is ignored so it cannot
                        // overwrite the cancelled state.
                        if (!cancellation.IsCancellationRequested)
                            OnTransferProgress(epoch, progress);
                    });
            cancellation.Token.ThrowIfCancellationRequested();
            // A verification failure becomes ManifestInvalid, which the general catch turns into
            // an Available observation carrying that failure.
            try { selected = client.VerifyOffer(selected); }
            catch { throw new PortableUpdateFailure(UpdateFailureCode.ManifestInvalid); }
            lock (sync)
            {
                if (disposed)
                {
                    return false;
                }

                observation = Ready(selected);
            }
            return true;
        }
        catch (OperationCanceledException)
            when (cancellation.IsCancellationRequested)
        {
            // Cancellation returns false instead of throwing and leaves the offer available to
            // retry.
            lock (sync)
            {
                if (!disposed)
                    observation = new UpdateObservation(UpdateStatus.Available, "Загрузка отменена. Текущая версия не изменена.", selected.Version)
                    { FailureCode = UpdateFailureCode.Cancelled };
            }
            return false;
        }
        catch (Exception error)
        {
            lock (sync)
            {
                if (!disposed)
                    observation = PortableUpdateFailure.Observation(UpdateStatus.Available, "Обновление не загружено или не прошло проверку. Текущая версия не изменена.", selected.Version, error);
            }
            return false;
        }
        finally
        {
            lock (sync)
            {
                progressEpoch++;
                busy = false;
            }
            Notify();
        }
    }

    /// <summary>
    /// Accepts a report only for the current busy operation, with a total equal to the offer
    /// length, downloaded bytes within 0..total, a Downloading or Verifying stage, no decrease in
    /// bytes, and no return from Verifying to Downloading. Example: with length 1000, after 500 a
    /// report of 400 is dropped, 1000 Verifying is accepted, and a later 1000 Downloading is
    /// dropped.
    /// </summary>
    private void OnTransferProgress(long epoch, UpdateTransferProgress progress)
    {
        lock (sync)
        {
            var totalMatchesOffer = offer is not null && progress.TotalBytes == offer.Length;
            if (disposed || !busy || epoch != progressEpoch || offer is null
                || !totalMatchesOffer || progress.DownloadedBytes < 0
                || progress.DownloadedBytes > progress.TotalBytes
                || progress.Stage is not (UpdateStage.Downloading or UpdateStage.Verifying)
                || (observation.DownloadedBytes is long previous &&
                    progress.DownloadedBytes < previous)
                || (observation.Stage == UpdateStage.Verifying &&
                    progress.Stage == UpdateStage.Downloading))
                return;
            observation = new UpdateObservation(
                UpdateStatus.Downloading,
                progress.Stage == UpdateStage.Verifying ? "Проверяем загруженное обновление…" : "Загружаем обновление…",
                offer.Version)
            {
                Stage = progress.Stage,
                DownloadedBytes = progress.DownloadedBytes,
                TotalBytes = progress.TotalBytes
            };
        }
        Notify();
    }

    /// <summary>
    /// Listeners run without holding sync, so they can read Observation. An exception from one
    /// listener is swallowed so the rest still run, and dispatch stops as soon as Dispose has run.
    /// </summary>
    private void Notify()
    {
        lock (notificationGate)
        {
            Action? changed;
            lock (sync) changed = disposed ? null : Changed;
            if (changed is null) return;
            foreach (var listener in changed.GetInvocationList())
            {
                lock (sync) if (disposed) return;
                try { ((Action)listener)(); }
                catch { }
            }
        }
    }

    public void Dispose()
    {
        // Taking notificationGate first makes Dispose wait for any dispatch in progress. Repeated
        // calls return early.
        lock (notificationGate)
            lock (sync)
            {
                if (disposed)
                {
                    return;
                }

                disposed = true;
                // Drops any progress still in flight.
                progressEpoch++;
                Changed = null;
                offer = null;
            }
        // Done outside the locks. This ends the timer loop and every linked operation token.
        lifetime.Cancel();
        client.Dispose();
    }
}
