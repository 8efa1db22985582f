namespace ProxySwitcher.Core;

/// <summary>
/// What PortableUserAutoStartManager needs from the portable copy's system.
/// </summary>
internal interface IPortableUserAutoStartEnvironment
{
    string LauncherPath { get; }
    string CurrentSid { get; }
    void DemandMedium();
    bool CanEnable();
    IDisposable AcquireVerifiedLaunchLease();
    IDisposable AcquireMutationLease();
    IPortableUserAutoStartRegistry OpenRegistry(string valueName);
}

/// <summary>
/// One value name under the current user's Run and StartupApproved\Run keys.
/// </summary>
internal interface IPortableUserAutoStartRegistry : IDisposable
{
    PortableAutoStartRegistryEntry Read();
    void WriteCommand(string command);
    void Delete();
}
