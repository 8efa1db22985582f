/*
 * Accesses the current user's Run and StartupApproved\Run keys for a single value name, opening
 * fresh key handles in each call, so Dispose has nothing to release. Read returns the raw values
 * for the manager to validate. WriteCommand registers the command and clears a disabling
 * StartupApproved entry, and Delete removes both values.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace ProxySwitcher.Core;

internal sealed record PortableAutoStartRegistryEntry(
    bool Exists,
    string? Command,
    byte[]? StartupApprovedBytes);

[SupportedOSPlatform("windows")]
internal sealed class PortableUserAutoStartRegistry : IPortableUserAutoStartRegistry, IDisposable
{
    private string valueName;
    public PortableUserAutoStartRegistry(string valueName) { this.valueName = valueName; }
    public PortableAutoStartRegistryEntry Read()
    {
        bool exists = false;
        string? command = null;
        using (var run = Registry.CurrentUser.OpenSubKey(PortableUserAutoStartManager.RunSubKeyPath, false))
            if (run is not null && run.GetValueNames().Contains(valueName, StringComparer.OrdinalIgnoreCase))
            {
                exists = true;
                if (run.GetValueKind(valueName) == RegistryValueKind.String)
                    command = run.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
            }
        byte[]? approved = null;
        using var startupApproved = Registry.CurrentUser.OpenSubKey(
            PortableUserAutoStartManager.StartupApprovedSubKeyPath, false);
        // StartupApproved data that is not binary is ignored and reported as absent.
        if (startupApproved is not null && startupApproved.GetValueNames().Contains(valueName, StringComparer.OrdinalIgnoreCase) &&
            startupApproved.GetValueKind(valueName) == RegistryValueKind.Binary)
            approved = startupApproved.GetValue(valueName) as byte[];
        return new(exists, command, approved);
    }
    public void WriteCommand(string command)
    {
        using (var run = Registry.CurrentUser.CreateSubKey(
            PortableUserAutoStartManager.RunSubKeyPath, true) ?? throw new IOException())
            run.SetValue(valueName, command, RegistryValueKind.String);
        using var approved = Registry.CurrentUser.OpenSubKey(
            PortableUserAutoStartManager.StartupApprovedSubKeyPath, true);
        // Only a value whose first byte carries the disable bit is removed. An enabled or
        // non-binary entry is left in place.
        if (approved is not null && approved.GetValueNames().Contains(valueName, StringComparer.OrdinalIgnoreCase) &&
            PortableUserAutoStartManager.IsDisabledStartupApproved(
                approved.GetValueKind(valueName) == RegistryValueKind.Binary
                    ? approved.GetValue(valueName) as byte[] : null))
            approved.DeleteValue(valueName, false);
    }
    /// <summary>
    /// Missing keys or values are skipped, so deleting twice does nothing.
    /// </summary>
    public void Delete()
    {
        using (var run = Registry.CurrentUser.OpenSubKey(PortableUserAutoStartManager.RunSubKeyPath, true))
            run?.DeleteValue(valueName, false);
        using var approved = Registry.CurrentUser.OpenSubKey(
            PortableUserAutoStartManager.StartupApprovedSubKeyPath, true);
        approved?.DeleteValue(valueName, false);
    }
    public void Dispose() { }
}
