namespace ProxySwitcher.Core;

/// <summary>
/// Reads and changes start at sign-in. Both calls report the state the system holds afterwards and
/// never throw.
/// </summary>
public interface IAutoStartManager
{
    AutoStartState Read();
    AutoStartState SetEnabled(bool enabled);
}

/// <summary>
/// CanChange tells whether the switch may be offered. Message is shown to the user unchanged.
/// </summary>
public sealed record AutoStartState(bool Enabled, bool CanChange, string Message);

public enum PortableAutoStartError
{
    None,
    TokenIneligible,
    SourceInvalid,
    Unavailable
}

/// <summary>
/// What WindowsAutoStartManager needs from the installed copy's system.
/// </summary>
internal interface IAutoStartEnvironment
{
    string CurrentSid { get; }
    IDisposable AcquireMutationLease();
    /// <summary>
    /// Throws AutoStartUnavailableException when this copy cannot use start at sign-in.
    /// </summary>
    AutoStartInstallationLease AcquireInstallation();
    IAutoStartTaskStore OpenTasks();
}

/// <summary>
/// The installed copy's scheduler folder. ReadFolder returns null when the folder does not exist.
/// </summary>
internal interface IAutoStartTaskStore : IDisposable
{
    AutoStartTaskFolder? ReadFolder();
    void CreateFolder();
    void CreateTask(string name, string xml);
    void DeleteTask(string name);
}

/// <summary>
/// What PortableAutoStartManager needs from the portable copy's system.
/// </summary>
internal interface IPortableAutoStartEnvironment
{
    string LauncherPath { get; }
    string CurrentSid { get; }
    bool CanEnable();
    IDisposable AcquireVerifiedLaunchLease();
    IDisposable AcquireMutationLease();
    IPortableAutoStartTaskStore OpenTasks(string folderName, string sid);
}

/// <summary>
/// One user's scheduler folder of a portable copy, holding at most the single Logon task.
/// </summary>
internal interface IPortableAutoStartTaskStore : IDisposable
{
    AutoStartTaskFolder? ReadFolder();
    void CreateFolder();
    void CreateTask(string xml);
    void DeleteTask();
    void DeleteEmptyFolder();
}
