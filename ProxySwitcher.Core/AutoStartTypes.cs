/*
 * Plain data and helper types for the autostart code: a scanned Scheduler folder with its tasks,
 * an exception whose message is shown directly, and a lease naming the executable.
 */
namespace ProxySwitcher.Core;

internal sealed record AutoStartTask(string Name, string Xml, string SecurityDescriptor);
internal sealed record AutoStartTaskFolder(string SecurityDescriptor, IReadOnlyList<AutoStartTask> Tasks, bool HasSubfolders = false);

internal sealed class AutoStartUnavailableException : IOException
{
    public AutoStartUnavailableException(string message) : base(message) { }
}

internal sealed class AutoStartInstallationLease : IDisposable
{
    private readonly Action? release;
    public AutoStartInstallationLease(string executable, Action? release = null) { this.release = release; Executable = executable; }
    internal string Executable { get; }
    /// <summary>
    /// Dispose runs the release callback, if one was given, each time it is called.
    /// </summary>
    public void Dispose() => release?.Invoke();
}
