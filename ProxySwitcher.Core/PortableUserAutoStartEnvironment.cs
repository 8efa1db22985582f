/*
 * Provides the Windows pieces for per-user autostart of the portable copy found at root. These are
 * the launcher path, the current user's SID and token eligibility, leases from the update
 * transaction and the bootstrap, and the current-user registry wrapper.
 */
using System;
using System.IO;
using System.Security.Principal;

namespace ProxySwitcher.Core;

/// <summary>Real per-token lease and current-user registry implementation.</summary>
internal sealed class PortableUserAutoStartEnvironment : IPortableUserAutoStartEnvironment
{
    private string root;

    public PortableUserAutoStartEnvironment(string root) { this.root = root; }
    /// <summary>
    /// Normalizes before joining, for example root "C:\App\" gives "C:\App\ProxySwitcher.exe".
    /// </summary>
    public string LauncherPath => Path.Combine(Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)), "ProxySwitcher.exe");

    public string CurrentSid => ReadCurrentSid();

    internal static string ReadCurrentSid()
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        using var identity = WindowsIdentity.GetCurrent();
        // A token with no user SID is treated as an I/O failure.
        return identity.User?.Value ?? throw new IOException();
    }

    public void DemandMedium() => PortableUserToken.Current().DemandMedium();

    public bool CanEnable() => Eligible(PortableUserToken.Current(), CurrentSid);

    /// <summary>
    /// Requires a standard-user token and a SID that is not the built-in Administrator (RID 500).
    /// </summary>
    internal static bool Eligible(PortableUserToken token, string sid)
        => token.StandardUser && !sid.EndsWith("-500", StringComparison.Ordinal);

    public IDisposable AcquireVerifiedLaunchLease()
    {
        // If resolving the current release fails, the bootstrap lease is released before the
        // exception is rethrown.
        var bootstrap = PortableUserBootstrap.Acquire(root);
        try { return new CombinedLease(new PortableUserUpdateTransaction(root).ResolveCurrent(), bootstrap); }
        catch { bootstrap.Dispose(); throw; }
    }

    public IDisposable AcquireMutationLease()
        => new PortableUserUpdateTransaction(root).AcquireMutationLease();

    public IPortableUserAutoStartRegistry OpenRegistry(string valueName)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        return new PortableUserAutoStartRegistry(valueName);
    }

    private sealed class CombinedLease : IDisposable
    {
        private IDisposable release, bootstrap;
        public CombinedLease(IDisposable release, IDisposable bootstrap) { this.release = release; this.bootstrap = bootstrap; }
        /// <summary>
        /// Releases in reverse order of acquisition.
        /// </summary>
        public void Dispose() { release.Dispose(); bootstrap.Dispose(); }
    }
}
