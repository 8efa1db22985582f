/*
 * Polls a local core service's loopback /connections endpoint once a second and keeps a bounded
 * table of connection rows for display. Attach starts a background PollAsync loop, and each
 * response body goes through ApplySnapshot. ApplySnapshot validates and normalizes every entry,
 * marks rows missing from the latest snapshot as finished, and updates the traffic totals.
 * TargetFailed adds synthetic error rows to the same table. All mutable state is guarded by one
 * lock, and StopAsync must run before ConfigureRouting can be called again.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ProxySwitcher.Core;

/// <summary>Loopback-only GET /connections supplied by the local core service.</summary>
public sealed class ConnectionMonitor : IAsyncDisposable
{
    /// <summary>
    /// Prune enforces this cap; open rows are kept ahead of closed ones, and newer rows ahead of
    /// older ones.
    /// </summary>
    public const int MaximumRows = 500;
    /// <summary>
    /// Caps the response body at 4 MiB, checked against the declared Content-Length, while
    /// streaming, and again in ApplySnapshot.
    /// </summary>
    private const int MaximumResponseBytes = 4 * 1024 * 1024;
    private readonly object sync = new();
    /// <summary>
    /// Keyed by the normalized GUID string for core rows, or by a "failure-" prefixed id for rows
    /// added by TargetFailed.
    /// </summary>
    private readonly Dictionary<string, ConnectionSnapshot> rows = new(StringComparer.Ordinal);
    private readonly DiagnosticLog? diagnostics;
    private CancellationTokenSource? cancellation;
    private Task? polling;
    private int currentPort;
    private bool available;
    private long uploaded;
    private long downloaded;
    private DateTimeOffset? updated;
    /// <summary>
    /// This set is replaced as a whole and never mutated, so ApplySnapshot can copy the reference
    /// under the lock and read it outside.
    /// </summary>
    private HashSet<string> directTags = new(StringComparer.Ordinal) { "direct" };
    private string status = "Наблюдение начнётся после подключения. Короткие соединения между снимками могут отсутствовать.";

    public ConnectionMonitor(DiagnosticLog? diagnostics = null)
    {
        this.diagnostics = diagnostics;
    }

    public bool IsAvailable { get { lock (sync) return available; } }
    public long UploadedBytes { get { lock (sync) return uploaded; } }
    public long DownloadedBytes { get { lock (sync) return downloaded; } }
    public DateTimeOffset? UpdatedUtc { get { lock (sync) return updated; } }
    public string Status { get { lock (sync) return status; } }

    public IReadOnlyList<ConnectionSnapshot> Snapshot()
    {
        lock (sync)
        {
            // The first key sorts open rows (no ClosedUtc) before closed ones; the second puts the
            // newest start first. ToArray copies the values so callers never see the live
            // dictionary.
            return rows.Values
                .OrderByDescending(r => !r.ClosedUtc.HasValue)
                .ThenByDescending(r => r.StartedUtc)
                .ToArray();
        }
    }

    /// <summary>
    /// Clears data and routing tags but leaves any running poll loop and its cancellation source
    /// untouched.
    /// </summary>
    internal void Reset()
    {
        lock (sync)
        {
            rows.Clear();
            uploaded = downloaded = 0;
            updated = null;
            available = false;
            directTags = new HashSet<string>(StringComparer.Ordinal) { "direct" };
            status = "Ожидание локального наблюдения ядра…";
        }
    }

    internal void ConfigureRouting(Ipv4RoutingPlan? plan)
    {
        // Without a plan only "direct" counts as a direct route; with a plan the set holds one
        // OutboundTag per interface index and does not include "direct". The set is built before
        // taking the lock.
        HashSet<string> configured = plan is null
            ? new HashSet<string>(StringComparer.Ordinal) { "direct" }
            : Enumerable.Range(0, plan.Interfaces.Count).Select(i => plan.OutboundTag((ushort)i))
                .ToHashSet(StringComparer.Ordinal);
        lock (sync)
        {
            // Rejects reconfiguration while a poll loop exists; StopAsync clears polling, which
            // allows this call again.
            if (polling is not null)
            {
                throw new InvalidOperationException("Сначала остановите прежнее наблюдение соединений.");
            }

            directTags = configured;
        }
    }

    internal void UpdateRouting(Ipv4RoutingPlan? plan)
    {
        HashSet<string> configured = plan is null
            ? new HashSet<string>(StringComparer.Ordinal) { "direct" }
            : Enumerable.Range(0, plan.Interfaces.Count).Select(i => plan.OutboundTag((ushort)i))
                .ToHashSet(StringComparer.Ordinal);
        // Unlike ConfigureRouting, this swaps the tags even while polling, and the next snapshot
        // uses them.
        lock (sync) directTags = configured;
    }

    internal void Attach(int port, string secret)
    {
        if (port is < 1 or > 65535) throw new ArgumentOutOfRangeException(nameof(port));
        // The object is built only so that any exception its constructor throws for the secret
        // stops Attach before any state changes.
        _ = new CoreControlOptions(secret);
        lock (sync)
        {
            // Attaching again to the same port while polling is a no-op, so a different secret
            // passed here is not applied.
            if (polling is not null && currentPort == port) return;
            cancellation?.Cancel();
            cancellation?.Dispose();
            currentPort = port;
            cancellation = new CancellationTokenSource();
            // The previous task is cancelled but not awaited; it exits on its own when it observes
            // its token.
            polling = PollAsync(port, secret, cancellation.Token);
        }
    }

    private async Task PollAsync(int port, string secret, CancellationToken ct)
    {
        using SocketsHttpHandler handler = new()
        {
            UseProxy = false,
            AllowAutoRedirect = false,
            ConnectTimeout = TimeSpan.FromSeconds(2)
        };
        using HttpClient client = new(handler)
        {
            BaseAddress = new Uri($"http://127.0.0.1:{port}/"),
            Timeout = TimeSpan.FromSeconds(3)
        };
        // The loop reuses this client and its bearer header for every poll.
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", secret);
        while (!ct.IsCancellationRequested)
        {
            try
            {
                using CancellationTokenSource requestTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Each request gets its own 3-second deadline linked to the loop token, so a
                // stalled read ends this attempt without stopping the loop.
                requestTimeout.CancelAfter(TimeSpan.FromSeconds(3));
                CancellationToken operation = requestTimeout.Token;
                using HttpResponseMessage message = await client.GetAsync("connections", HttpCompletionOption.ResponseHeadersRead, operation);
                // Non-200 replies and oversize bodies are thrown as IOException so the general
                // catch below handles them the same way.
                if (message.StatusCode != HttpStatusCode.OK) throw new IOException();
                long? declared = message.Content.Headers.ContentLength;
                if (declared > MaximumResponseBytes) throw new IOException();
                await using Stream input = await message.Content.ReadAsStreamAsync(operation);
                using MemoryStream payload = new();
                byte[] buffer = new byte[8192];
                while (true)
                {
                    int bytes = await input.ReadAsync(buffer, operation);
                    if (bytes == 0) break;
                    // The streamed bytes are counted even without a declared length. Example: 4
                    // MiB already buffered plus an 8192-byte read throws.
                    if (payload.Length + bytes > MaximumResponseBytes) throw new IOException();
                    payload.Write(buffer, 0, bytes);
                }
                ApplySnapshot(payload.ToArray(), DateTimeOffset.UtcNow);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation of the loop token ends the loop; a per-request timeout cancels
                // too, but it falls through to the catch below and the loop retries.
                break;
            }
            catch
            {
                lock (sync)
                {
                    // On failure, rows and totals from the last good snapshot stay as they were;
                    // only availability and status change.
                    available = false;
                    status = "Снимок соединений недоступен; показаны последние данные. Это не проверка доступности прокси.";
                }
            }
            // Waits one second between attempts, whether or not the attempt succeeded.
            try { await Task.Delay(1000, ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    internal void ApplySnapshot(ReadOnlySpan<byte> json, DateTimeOffset observed)
    {
        HashSet<string> configuredDirect;
        lock (sync) configuredDirect = directTags;
        // The size is checked again because this method is internal and can be called directly
        // with arbitrary data.
        if (json.Length > MaximumResponseBytes) throw new IOException();
        using JsonDocument document = JsonDocument.Parse(json.ToArray(), new JsonDocumentOptions { MaxDepth = 16 });
        JsonElement root = document.RootElement;
        if (!root.TryGetProperty("connections", out JsonElement array) || array.ValueKind != JsonValueKind.Array) throw new IOException();
        Dictionary<string, ConnectionSnapshot> incoming = new(StringComparer.Ordinal);
        foreach (JsonElement connection in array.EnumerateArray())
        {
            // The whole snapshot is rejected once it reaches 20,000 entries, before the rest is
            // parsed.
            if (incoming.Count >= 20_000) throw new IOException();
            string rawId = Text(connection, "id", 100);
            if (!Guid.TryParse(rawId, out Guid parsedId) || !connection.TryGetProperty("metadata", out JsonElement metadata)
                || metadata.ValueKind != JsonValueKind.Object) throw new IOException();
            // The GUID is reformatted to the standard lowercase hyphenated form, so differently
            // written forms of the same id collide and are rejected as duplicates.
            rawId = parsedId.ToString();
            if (incoming.ContainsKey(rawId)) throw new IOException();
            string host = Text(metadata, "host", 253);
            // An empty host falls back to the destination IP; anything that fails IsHost is shown
            // as a placeholder.
            if (host.Length == 0) host = Text(metadata, "destinationIP", 100);
            if (!IsHost(host)) host = "[цель скрыта]";
            // Unbracketed IPv6 gets brackets so the port suffix stays readable. Example: "::1"
            // with port 443 becomes "[::1]:443".
            if (host.Contains(':') && !host.StartsWith('[')) host = $"[{host}]";
            string portText = Text(metadata, "destinationPort", 16);
            string network = Text(metadata, "network", 16).ToLowerInvariant();
            // NumberStyles.None rejects signs and whitespace. Port 0 is accepted only for icmp,
            // and then no ":port" suffix is added.
            if (!int.TryParse(portText, NumberStyles.None, CultureInfo.InvariantCulture, out int destinationPort)
                || destinationPort is < 0 or > 65535 || (destinationPort == 0 && network != "icmp")) throw new IOException();
            string processPath = Text(metadata, "processPath", 1024);
            string application = processPath.Length == 0 ? "Не определено" : System.IO.Path.GetFileName(processPath);
            string route = "Не определён";
            if (connection.TryGetProperty("chains", out JsonElement chains) && chains.ValueKind == JsonValueKind.Array)
            {
                string[] names = chains.EnumerateArray().Where(c => c.ValueKind == JsonValueKind.String).Select(c => c.GetString()!).ToArray();
                // A chain named "nl" takes precedence over any configured direct tag.
                route = names.Contains("nl") ? "nl"
                    : names.Any(name => name != null && configuredDirect.Contains(name)) ? "direct" : "Не определён";
            }
            DateTimeOffset started = observed;
            // If the start time is missing or cannot be parsed, the observation time is used
            // instead.
            if (DateTimeOffset.TryParse(Text(connection, "start", 64), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTimeOffset parsedStart)) started = parsedStart;
            incoming[rawId] = new ConnectionSnapshot(rawId, Safe(application), Safe(host + (destinationPort == 0 ? "" : ":" + destinationPort)), route, "Подключено", started, null,
                Number(connection, "upload"), Number(connection, "download"), network is "tcp" or "udp" or "icmp" ? network.ToUpperInvariant() : "") { ProcessPath = Safe(processPath) };
        }
        lock (sync)
        {
            // Open core rows missing from this snapshot are marked finished at the observed time.
            // Failure rows are skipped because the core never reports them.
            foreach (ConnectionSnapshot absent in rows.Values.Where(r => !r.ClosedUtc.HasValue
                                                                         && !r.Id.StartsWith("failure-", StringComparison.Ordinal) && !incoming.ContainsKey(r.Id)).ToArray())
                rows[absent.Id] = absent with { State = "Завершено", ClosedUtc = observed };
            // Incoming rows replace existing rows with the same id, which resets their state to
            // connected.
            foreach (ConnectionSnapshot row in incoming.Values) rows[row.Id] = row;
            uploaded = Number(root, "uploadTotal");
            downloaded = Number(root, "downloadTotal");
            updated = observed;
            available = true;
            status = "Снимки ядра каждую секунду. Последние 500 соединений; короткие соединения между снимками могут отсутствовать.";
            // Runs inside the same lock, so readers never see more than MaximumRows rows.
            Prune();
        }
    }

    internal void TargetFailed(string target, int code, ProxyProtocol protocol = ProxyProtocol.Https)
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        bool http = protocol is ProxyProtocol.Http or ProxyProtocol.Https;
        // The 502-specific text applies only to HTTP and HTTPS; other protocols show their enum
        // name upper-cased.
        string meaning = http && code == 502
            ? "Прокси вернул 502 при открытии цели; причина внутри сервера не передана. Прямого обхода нет."
            : "Прокси отклонил открытие цели. Прямого обхода нет.";
        lock (sync)
        {
            string id = "failure-" + Guid.NewGuid().ToString("N");
            // The row is created already closed (started and closed at the same instant), so it
            // sorts among closed rows and is never marked finished by ApplySnapshot.
            rows[id] = new ConnectionSnapshot(id, "Не определено", Safe(Clean(target, 300)), "nl", "Ошибка", now, now, 0, 0, (http ? "HTTP" : protocol.ToString().ToUpperInvariant()) + " " + code + ". " + meaning);
            Prune();
        }
    }

    private void Prune()
    {
        // Uses the same ordering as Snapshot, so rows past position 500 are the oldest closed ones
        // first.
        foreach (string id in rows.Values.OrderByDescending(r => !r.ClosedUtc.HasValue).ThenByDescending(r => r.StartedUtc)
                     .Skip(MaximumRows).Select(r => r.Id).ToArray()) rows.Remove(id);
    }

    private static string Text(JsonElement value, string key, int limit)
    {
        // Missing keys, non-string values and non-object parents all yield an empty string rather
        // than an error.
        if (value.ValueKind != JsonValueKind.Object || !value.TryGetProperty(key, out JsonElement result) || result.ValueKind != JsonValueKind.String) return "";
        return Clean(result.GetString() ?? "", limit);
    }

    private string Safe(string value) => diagnostics?.Redact(value) ?? value;

    private static bool IsHost(string value)
    {
        if (IPAddress.TryParse(value, out _)) return true;
        // IP literals were accepted above; otherwise the name must be 1–253 characters before IDN
        // conversion.
        if (value.Length is 0 or > 253) return false;
        try
        {
            IdnMapping mapping = new() { UseStd3AsciiRules = true };
            value = mapping.GetAscii(value.TrimEnd('.'));
            // After conversion to ASCII, each dot-separated label must be 1–63 letters, digits or
            // hyphens, with no hyphen at either end.
            return value.Split('.').All(label => label.Length is > 0 and <= 63 && !label.StartsWith('-') && !label.EndsWith('-') && label.All(c => char.IsAsciiLetterOrDigit(c) || c == '-'));
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    private static string Clean(string text, int limit)
    {
        // Truncates to the limit, then replaces control and format characters with spaces; the
        // length never grows.
        return new string(text.Take(limit).Select(c => char.IsControl(c) || char.GetUnicodeCategory(c) == UnicodeCategory.Format ? ' ' : c).ToArray());
    }

    private static long Number(JsonElement value, string key)
    {
        // Values that are missing, non-numeric or outside Int64 give 0, and negative numbers are
        // clamped to 0.
        return value.ValueKind == JsonValueKind.Object && value.TryGetProperty(key, out JsonElement result)
            && result.ValueKind == JsonValueKind.Number && result.TryGetInt64(out long number) ? Math.Max(0, number) : 0;
    }

    public async Task StopAsync()
    {
        Task? previous;
        lock (sync)
        {
            cancellation?.Cancel();
            previous = polling;
        }
        // The await happens outside the lock because the poll loop's error handler takes the same
        // lock.
        if (previous is not null) await previous;
        lock (sync)
        {
            cancellation?.Dispose();
            cancellation = null;
            polling = null;
            currentPort = 0;
            available = false;
            DateTimeOffset now = DateTimeOffset.UtcNow;
            // Open rows are closed at stop time so the table shows the finished session history.
            foreach (ConnectionSnapshot open in rows.Values.Where(r => !r.ClosedUtc.HasValue).ToArray())
                rows[open.Id] = open with { State = "Завершено", ClosedUtc = now };
            status = "Наблюдение остановлено. Показана история последнего сеанса.";
        }
    }

    /// <summary>
    /// Disposal is the same as StopAsync.
    /// </summary>
    public ValueTask DisposeAsync() => new(StopAsync());
}
