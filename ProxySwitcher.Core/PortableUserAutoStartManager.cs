/*
 * Reads and changes a per-user Run registry entry that starts a portable launcher at sign-in,
 * together with its StartupApproved entry. Read and SetEnabled both go through one locked routine.
 * It canonicalizes the launcher path and SID, derives the value name and quoted command, and
 * validates what the registry holds. For a change it reads the entry again under a mutation lease,
 * both before and after writing. Every failure inside that routine becomes a state with an error
 * code instead of an exception.
 */
using System.Security.Cryptography;
using System.Text;

namespace ProxySwitcher.Core;

public sealed class PortableUserAutoStartManager
{
    internal const string RunSubKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    internal const string StartupApprovedSubKeyPath =
        @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
    /// <summary>
    /// Static, so calls from every manager instance in the process are serialized, not only calls
    /// on one instance.
    /// </summary>
    private static readonly object Gate = new();
    private readonly IPortableUserAutoStartEnvironment environment;

    public PortableUserAutoStartManager(string root)
        : this(new PortableUserAutoStartEnvironment(root))
    {
    }

    internal PortableUserAutoStartManager(IPortableUserAutoStartEnvironment environment)
    {
        this.environment = environment;
    }

    public PortableUserAutoStartState Read()
        => Execute(null);

    public PortableUserAutoStartState SetEnabled(bool enabled)
        => Execute(enabled);

    /// <summary>
    /// change is null for Read, and true or false for SetEnabled. Any exception, including an
    /// unrecognized command already in the registry, reaches the outer catch and yields an
    /// Unavailable state with no enabled value.
    /// </summary>
    private PortableUserAutoStartState Execute(bool? change)
    {
        lock (Gate)
        {
            try
            {
                environment.DemandMedium();
                string sid = WindowsAutoStartManager.CanonicalSid(environment.CurrentSid);
                string launcher = CanonicalLauncher(environment.LauncherPath);
                string valueName = ValueName(launcher, sid);
                string expectedCommand = ExpectedCommand(launcher);
                using var registry = environment.OpenRegistry(valueName);
                // Validation throws if the Run value holds another program's command or a
                // non-string value, so in that case nothing is deleted or overwritten.
                ValidatedAutoStartSnapshot snapshot = ValidateSnapshot(registry.Read(), launcher);
                // Disabling removes both values under the mutation lease, then checks that the Run
                // value is really gone. The launch lease is only taken and released to report
                // whether enabling would still be possible.
                if (change == false)
                {
                    using (environment.AcquireMutationLease())
                    {
                        snapshot = ValidateSnapshot(registry.Read(), launcher);
                        if (snapshot.Registered || snapshot.StartupApprovedPresent)
                            registry.Delete();
                        if (ValidateSnapshot(registry.Read(), launcher).Registered)
                            throw new IOException();
                    }
                    if (!environment.CanEnable())
                        return new(false, false, false, PortableAutoStartError.TokenIneligible);
                    try
                    {
                        using IDisposable launchLease = environment.AcquireVerifiedLaunchLease();
                        return new(false, true, false, PortableAutoStartError.None);
                    }
                    catch
                    {
                        return new(false, false, false, PortableAutoStartError.SourceInvalid);
                    }
                }
                IDisposable? launch = null;
                // For Read and enable, the launch lease is held until the result is computed. A
                // failure to verify it reports the current registry state with SourceInvalid.
                bool eligible = environment.CanEnable();
                try
                {
                    if (eligible)
                    {
                        try
                        {
                            launch = environment.AcquireVerifiedLaunchLease();
                        }
                        catch
                        {
                            return new(snapshot.Registered && !snapshot.DisabledByStartupApproved,
                                false, snapshot.Registered, PortableAutoStartError.SourceInvalid);
                        }
                    }
                    if (!eligible)
                        return new(snapshot.Registered && !snapshot.DisabledByStartupApproved,
                            false, snapshot.Registered, PortableAutoStartError.TokenIneligible);
                    using IDisposable? mutationLease = change is null ? null : environment.AcquireMutationLease();
                    snapshot = ValidateSnapshot(registry.Read(), launcher);
                    // The comparison is ordinal, so a command that ValidateCommand accepts but
                    // that differs in case or lacks quotes is rewritten: an unquoted
                    // C:\Apps\ProxySwitcher.exe becomes "C:\Apps\ProxySwitcher.exe".
                    if (change == true && (!snapshot.Registered || snapshot.Command != expectedCommand ||
                                          snapshot.DisabledByStartupApproved))
                        registry.WriteCommand(expectedCommand);
                    snapshot = ValidateSnapshot(registry.Read(), launcher);
                    bool enabled = snapshot.Registered && !snapshot.DisabledByStartupApproved;
                    // A write that still leaves the entry missing or disabled becomes Unavailable
                    // through the outer catch.
                    if (change == true && !enabled)
                        throw new IOException();
                    return new(enabled, true, snapshot.Registered, PortableAutoStartError.None);
                }
                finally
                {
                    launch?.Dispose();
                }
            }
            catch
            {
                return new(null, false, false, PortableAutoStartError.Unavailable);
            }
        }
    }

    /// <summary>
    /// Returns the path only if it is already canonical, so GetFullPath must leave it unchanged. It
    /// must be a drive-letter path such as C:\Apps\ProxySwitcher.exe with no further colon, quote
    /// or control character, and the file name must match ProxySwitcher.exe exactly.
    /// C:\Apps\..\ProxySwitcher.exe, a UNC path and C:\Apps\proxyswitcher.exe each throw
    /// IOException.
    /// </summary>
    internal static string CanonicalLauncher(string value)
    {
        string full = Path.GetFullPath(value);
        if (full == value && !value.StartsWith(@"\\", StringComparison.Ordinal) &&
            value.Length <= 32767 && !value.Any(char.IsControl) && Path.IsPathFullyQualified(value) &&
            value.Length >= 4 && char.IsAsciiLetter(value[0]) && value[1] == ':' && value[2] == '\\' &&
            !value[2..].Contains(':') && !value.Contains('"') &&
            Path.GetFileName(value) == "ProxySwitcher.exe")
            return full;
        throw new IOException();
    }

    internal static string ValueName(string launcher, string sid)
    {
        _ = CanonicalLauncher(launcher);
        _ = WindowsAutoStartManager.CanonicalSid(sid);
        // Only the launcher is hashed, upper-cased so that paths differing only in letter case
        // share a name. The SID is validated above but does not enter the name. The name keeps the
        // first 16 hex digits, which are the first 8 bytes of the SHA-256.
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(launcher.ToUpperInvariant()))).ToLowerInvariant();
        return "ProxySwitcher.Portable." + hash[..16];
    }

    internal static string ExpectedCommand(string launcher)
        => "\"" + CanonicalLauncher(launcher) + "\"";

    /// <summary>
    /// Accepts the quoted path in any letter case. The bare path is accepted only when it contains
    /// no space, because an unquoted path with a space would not be read as one program.
    /// </summary>
    internal static void ValidateCommand(string command, string launcher)
    {
        string canonical = CanonicalLauncher(launcher);
        string quoted = "\"" + canonical + "\"";
        if (string.Equals(command, quoted, StringComparison.OrdinalIgnoreCase))
            return;
        if (!canonical.Contains(' ') && string.Equals(command, canonical, StringComparison.OrdinalIgnoreCase))
            return;
        throw new IOException("Неизвестная команда автозапуска в реестре.");
    }

    private static ValidatedAutoStartSnapshot ValidateSnapshot(
        PortableAutoStartRegistryEntry entry,
        string launcher)
    {
        // A missing Run value is not an error. Leftover StartupApproved data is still reported so
        // that disabling can remove it.
        if (!entry.Exists)
        {
            return new(
                Registered: false,
                Command: null,
                StartupApprovedPresent: entry.StartupApprovedBytes is not null,
                DisabledByStartupApproved: IsDisabledStartupApproved(entry.StartupApprovedBytes));
        }

        // Command is null when the value exists with a non-string kind.
        if (entry.Command is null)
            throw new IOException("Неверный тип значения автозапуска в реестре.");
        ValidateCommand(entry.Command, launcher);
        return new(
            Registered: true,
            Command: entry.Command,
            StartupApprovedPresent: entry.StartupApprovedBytes is not null,
            DisabledByStartupApproved: IsDisabledStartupApproved(entry.StartupApprovedBytes));
    }

    /// <summary>
    /// The low bit of the first byte marks the entry disabled: a first byte of 0x03 gives true,
    /// 0x02 gives false, and null or empty data gives false.
    /// </summary>
    internal static bool IsDisabledStartupApproved(byte[]? data)
        => data is { Length: >= 1 } && (data[0] & 1) != 0;

    private readonly record struct ValidatedAutoStartSnapshot(
        bool Registered,
        string? Command,
        bool StartupApprovedPresent,
        bool DisabledByStartupApproved);
}
