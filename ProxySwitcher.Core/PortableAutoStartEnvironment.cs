namespace ProxySwitcher.Core;

/// <summary>
/// The portable copy's system for its Task Scheduler autostart. The launcher, user, token and
/// leases are the same as for the Run-key autostart, so they come from
/// PortableUserAutoStartEnvironment; only the scheduler folder is its own.
/// </summary>
internal sealed class PortableAutoStartEnvironment : IPortableAutoStartEnvironment
{
    private readonly PortableUserAutoStartEnvironment user;

    public PortableAutoStartEnvironment(string root) { user = new PortableUserAutoStartEnvironment(root); }

    public string LauncherPath => user.LauncherPath;
    public string CurrentSid => user.CurrentSid;
    public bool CanEnable() => user.CanEnable();
    public IDisposable AcquireVerifiedLaunchLease() => user.AcquireVerifiedLaunchLease();
    public IDisposable AcquireMutationLease() => user.AcquireMutationLease();

    public IPortableAutoStartTaskStore OpenTasks(string folderName, string sid)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        return new PortableAutoStartTaskStore(folderName, sid);
    }
}
