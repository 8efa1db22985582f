namespace ProxySwitcher.Core;

/// <summary>Serializes automatic and manual update checks and publishes immutable UI observations.</summary>
public interface IUpdateMonitor
{
    event Action? Changed;
    UpdateObservation Observation { get; }
    bool IsBusy { get; }
    void Start();
    Task CheckAsync();
    Task<VerifiedUpdatePackage?> DownloadAsync(UpdatePackageCache cache, CancellationToken cancellationToken = default);
    void Dispose();
}

/// <summary>
/// Checks and downloads share one busy flag, so at most one runs at a time. A call made while busy
/// returns at once without waiting.
/// </summary>
public sealed class UpdateMonitor : IUpdateMonitor, IDisposable
{
    public event Action? Changed;
    public static TimeSpan CheckInterval => TimeSpan.FromHours(2);
    private readonly object sync = new();
    private readonly UpdateClient? client;
    private readonly Version currentVersion;
    private readonly TimeSpan interval;
    private readonly CancellationTokenSource lifetime = new();
    private Task? periodicTask;
    private bool started, busy, disposed;
    private UpdateOffer? offer;
    private UpdateObservation observation;

    public UpdateMonitor(Version currentVersion, UpdateConfiguration? configuration) : this(currentVersion, configuration is null ? null : new UpdateClient(configuration), CheckInterval) { }

    internal UpdateMonitor(Version currentVersion, UpdateClient? client, TimeSpan interval)
    {
        // PeriodicTimer requires a positive period.
        if (interval <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(interval));
        this.currentVersion = currentVersion;
        this.client = client;
        this.interval = interval;
        // Without a client the monitor stays NotConfigured, and Start, CheckAsync and
        // DownloadAsync all return at once.
        observation = client is null
            ? new UpdateObservation(UpdateStatus.NotConfigured, "Обновления ещё не настроены.")
            : new UpdateObservation(UpdateStatus.Idle, $"Проверка при запуске и каждые {(int)CheckInterval.TotalHours} часа.");
    }

    public UpdateObservation Observation { get { lock (sync) return observation; } }
    public bool IsBusy { get { lock (sync) return busy; } }

    public void Start()
    {
        lock (sync)
        {
            if (started || disposed || client is null) return;
            started = true;
        }
        // The first check runs and notifies at once, so it starts outside the lock.
        periodicTask = RunPeriodicAsync();
    }

    private async Task RunPeriodicAsync()
    {
        using var timer = new PeriodicTimer(interval);
        try
        {
            // The first check runs immediately, then one per interval. Cancelling the lifetime
            // token ends the loop quietly.
            await CheckAsync();
            while (await timer.WaitForNextTickAsync(lifetime.Token)) await CheckAsync();
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
    }

    public async Task CheckAsync()
    {
        lock (sync)
        {
            if (disposed || busy || client is null) return;
            busy = true;
            // Clearing the offer means a download cannot start from a stale result while a check
            // runs.
            offer = null;
            observation = new UpdateObservation(UpdateStatus.Checking, "Проверяем обновления…");
        }
        Notify();
        try
        {
            var result = await client.CheckAsync(currentVersion, lifetime.Token);
            lock (sync)
            {
                // Dispose may run during the await. A disposed monitor keeps its last observation.
                if (disposed) return;
                offer = result;
                observation = result is null
                    ? new UpdateObservation(UpdateStatus.Current, "Установлена актуальная версия.")
                    : new UpdateObservation(UpdateStatus.Available, $"Доступна версия {result.Version.ToString(3)}. Нажмите «Обновить», когда будете готовы.", result.Version);
            }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch
        {
            // Any other error reports Failed and leaves the offer cleared, so DownloadAsync
            // returns null until a later check succeeds.
            lock (sync) if (!disposed) observation = new UpdateObservation(
                UpdateStatus.Failed,
                "Не удалось проверить обновления. Подключение прокси продолжает работать; повторите проверку вручную.");
        }
        finally
        {
            // Busy is always cleared, even after disposal, before notifying. Notify does nothing
            // once disposed.
            lock (sync) busy = false;
            Notify();
        }
    }

    /// <summary>Explicitly downloads and verifies the offered installer.</summary>
    public async Task<VerifiedUpdatePackage?> DownloadAsync(UpdatePackageCache cache, CancellationToken cancellationToken = default)
    {
        UpdateOffer selected;
        lock (sync)
        {
            if (disposed || busy || client is null || offer is null) return null;
            busy = true;
            selected = offer;
            observation = new UpdateObservation(UpdateStatus.Downloading, "Загружаем и проверяем обновление…", selected.Version);
        }
        Notify();
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, cancellationToken);
        try
        {
            var package = await client.DownloadAsync(selected, cache, cancellation.Token);
            lock (sync)
            {
                // A package finished after Dispose is released here, and the caller gets null
                // instead.
                if (disposed) { package.Dispose(); return null; }
                observation = new UpdateObservation(UpdateStatus.Ready, "Обновление проверено. Для установки приложение будет закрыто.", selected.Version);
            }
            return package;
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // Cancellation and failure both return to Available with the offer kept, so the user
            // can retry.
            lock (sync) if (!disposed) observation = new UpdateObservation(UpdateStatus.Available, "Загрузка отменена. Для повтора нажмите «Обновить».", selected.Version);
            return null;
        }
        catch
        {
            lock (sync) if (!disposed) observation = new UpdateObservation(UpdateStatus.Available, "Обновление не загружено или не прошло проверку. Установка не запускалась.", selected.Version);
            return null;
        }
        finally
        {
            lock (sync) busy = false;
            Notify();
        }
    }

    private void Notify()
    {
        // The delegate is copied under the lock and invoked outside it, so subscribers may read
        // Observation. A throwing subscriber does not stop the rest.
        Action? changed;
        lock (sync) changed = disposed ? null : Changed;
        if (changed is not null) foreach (Action subscriber in changed.GetInvocationList())
            try { subscriber(); } catch { }
    }

    public void Dispose()
    {
        lock (sync)
        {
            if (disposed) return;
            disposed = true;
            // After this, Notify sends nothing and DownloadAsync returns null. Cancelling lifetime
            // stops pending checks and the timer loop.
            Changed = null;
            offer = null;
        }
        lifetime.Cancel();
        client?.Dispose();
    }
}

public sealed record UpdateDiagnosticSnapshot
{
    public string Status { get; }
    public string ErrorCode { get; }
    public int? HttpStatus { get; }

    private UpdateDiagnosticSnapshot(string status, string errorCode, int? httpStatus)
        => (Status, ErrorCode, HttpStatus) = (status, errorCode, httpStatus);

    public static UpdateDiagnosticSnapshot From(UpdateObservation observation) => new(
        observation.Status switch
        {
            UpdateStatus.NotConfigured => "not_configured",
            UpdateStatus.Idle => "idle",
            UpdateStatus.Checking => "checking",
            UpdateStatus.Current => "current",
            UpdateStatus.Available => "available",
            UpdateStatus.Downloading => "downloading",
            UpdateStatus.Ready => "ready",
            UpdateStatus.Failed => "failed",
            _ => "unknown"
        },
        CodeName(observation.FailureCode),
        ValidHttpStatus(observation.HttpStatus));

    public static string CodeName(UpdateFailureCode code) => code switch
    {
        UpdateFailureCode.None => "none",
        UpdateFailureCode.HttpError => "http_error",
        UpdateFailureCode.ResponseSize => "response_size",
        UpdateFailureCode.ResponseEncoding => "response_encoding",
        UpdateFailureCode.Transport => "transport",
        UpdateFailureCode.Timeout => "timeout",
        UpdateFailureCode.ManifestInvalid => "manifest_invalid",
        UpdateFailureCode.PackageInvalid => "package_invalid",
        UpdateFailureCode.Cancelled => "cancelled",
        _ => "unknown"
    };

    /// <summary>
    /// Codes outside 100–599, for example 0 or 999, become null.
    /// </summary>
    internal static int? ValidHttpStatus(int? status) => status is >= 100 and <= 599 ? status : null;

    /// <summary>
    /// Empty for code none. Otherwise it reads, for example, " Код: http_error; HTTP 503."
    /// </summary>
    public string DisplaySuffix => ErrorCode == "none" ? "" : $" Код: {ErrorCode}{(HttpStatus is { } status ? $"; HTTP {status}" : "")}.";
}
