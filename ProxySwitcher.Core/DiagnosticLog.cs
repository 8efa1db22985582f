using System.Globalization;
using System.Text;
using System.Text.Json;

namespace ProxySwitcher.Core;

/// <summary>
/// Writes one log file a day and one state snapshot to a folder. Every text passes through
/// Redact first, so a registered secret never reaches a file. A folder that cannot be written
/// makes the log unavailable rather than failing its callers. Safe from several threads.
/// </summary>
public sealed class DiagnosticLog : IDisposable
{
    private readonly object gate = new();
    private readonly List<string> secrets = new();
    private readonly string directory;
    private bool disposed;

    /// <summary>
    /// Null chooses the per-user folder %LOCALAPPDATA%\ProxySwitcher\diagnostics.
    /// </summary>
    public DiagnosticLog(string? directory)
    {
        this.directory = Path.GetFullPath(directory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ProxySwitcher", "diagnostics"));
        StatePath = Path.Combine(this.directory, "state.json");
        try
        {
            Directory.CreateDirectory(this.directory);
            IsAvailable = true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            IsAvailable = false;
        }
    }

    public bool IsAvailable { get; private set; }
    public string StatePath { get; }
    public string CurrentFilePath => Path.Combine(directory,
        "proxyswitcher-" + DateTime.UtcNow.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log");

    /// <summary>
    /// Empty secrets are ignored; longer ones are replaced first so that a secret containing
    /// another is hidden whole.
    /// </summary>
    public void RegisterSecret(string? secret)
    {
        if (string.IsNullOrEmpty(secret)) return;
        lock (gate)
        {
            if (secrets.Contains(secret, StringComparer.Ordinal)) return;
            secrets.Add(secret);
            secrets.Sort((left, right) => right.Length.CompareTo(left.Length));
        }
    }

    public string Redact(string? text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        lock (gate)
        {
            foreach (var secret in secrets)
                text = text.Replace(secret, "***", StringComparison.Ordinal);
        }
        return text;
    }

    public void Write(string stage, string message) => Append(stage, message);

    /// <summary>
    /// Only the type, HResult and redacted message are kept; stack traces can carry paths and
    /// arguments and are left out.
    /// </summary>
    public void Exception(string stage, Exception exception) => Append(stage,
        exception.GetType().FullName + " 0x" + exception.HResult.ToString("X8", CultureInfo.InvariantCulture) +
        ": " + exception.Message);

    public void CoreLine(string source, string line) => Append("core." + source, line);

    public void WriteState(object state)
    {
        var json = JsonSerializer.Serialize(state);
        // The serializer escapes characters such as + " \ and every non-ASCII one, so each secret
        // is also hidden in its escaped form.
        lock (gate)
            foreach (var secret in secrets)
                json = json.Replace(JsonEncodedText.Encode(secret).ToString(), "***", StringComparison.Ordinal);
        json = Redact(json);
        lock (gate)
        {
            if (disposed || !IsAvailable) return;
            try { ProfileStore.WriteAside(StatePath, Encoding.UTF8.GetBytes(json)); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                IsAvailable = false;
            }
        }
    }

    private void Append(string stage, string message)
    {
        // Line breaks inside a message would forge extra records, so they are flattened.
        var line = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture) + " [" + stage + "] " +
                   Redact(message).Replace('\r', ' ').Replace('\n', ' ') + Environment.NewLine;
        lock (gate)
        {
            if (disposed || !IsAvailable) return;
            try { File.AppendAllText(CurrentFilePath, line, Encoding.UTF8); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                IsAvailable = false;
            }
        }
    }

    public void Dispose()
    {
        lock (gate) disposed = true;
    }
}
