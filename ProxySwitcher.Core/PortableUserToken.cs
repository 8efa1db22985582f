using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace ProxySwitcher.Core;

/// <summary>
/// What the current process token says about its rights: enabled Administrators group, elevation,
/// integrity level (for example 0x2000 is medium, 0x3000 high) and UI access.
/// </summary>
internal sealed record PortableUserToken(bool Administrator, bool Elevated, int Integrity, bool UiAccess)
{
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(SafeAccessTokenHandle token, int information, nint buffer, uint length, out uint required);

    /// <summary>Reads the process token; tokens exist on Windows only.</summary>
    internal static PortableUserToken Current()
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        using var identity = WindowsIdentity.GetCurrent(TokenAccessLevels.Query);
        var token = identity.AccessToken;
        // Information classes: 20 TokenElevation, 25 TokenIntegrityLevel, 26 TokenUIAccess.
        return new(HasEnabledAdministrators(token), ReadInt(token, 20) != 0, ReadIntegrity(token), ReadInt(token, 26) != 0);
    }

    /// <summary>
    /// A standard user: not administrator, not elevated, no UI access, integrity from medium up to
    /// but not including high.
    /// </summary>
    internal bool StandardUser => !Administrator && !Elevated && !UiAccess && Integrity is >= 0x2000 and < 0x3000;

    /// <summary>A portable copy runs and changes its files only as a standard user.</summary>
    internal void DemandMedium()
    {
        if (!StandardUser)
            throw new UnauthorizedAccessException("Portable-копию ProxySwitcher нужно запускать от имени обычного пользователя, без прав администратора.");
    }

    /// <summary>
    /// True when the token's groups (class 2, TokenGroups) hold BUILTIN\Administrators enabled
    /// (SE_GROUP_ENABLED 0x4) and not deny-only (SE_GROUP_USE_FOR_DENY_ONLY 0x10).
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal static bool HasEnabledAdministrators(SafeAccessTokenHandle token)
    {
        return WithInformation(token, 2, buffer =>
        {
            // TOKEN_GROUPS: a DWORD count, then SID_AND_ATTRIBUTES entries aligned to a pointer.
            var count = Marshal.ReadInt32(buffer);
            for (var index = 0; index < count; index++)
            {
                var entry = buffer + nint.Size + index * 2 * nint.Size;
                var attributes = Marshal.ReadInt32(entry + nint.Size);
                if ((attributes & 0x14) == 0x4 && new SecurityIdentifier(Marshal.ReadIntPtr(entry)).IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid))
                    return true;
            }
            return false;
        });
    }

    private static int ReadInt(SafeAccessTokenHandle token, int kind) => WithInformation(token, kind, static buffer => Marshal.ReadInt32(buffer));

    /// <summary>The last sub-authority of the mandatory label SID, e.g. S-1-16-8192 gives 8192.</summary>
    [SupportedOSPlatform("windows")]
    private static int ReadIntegrity(SafeAccessTokenHandle token) => WithInformation(token, 25, static buffer =>
    {
        var sid = new SecurityIdentifier(Marshal.ReadIntPtr(buffer)).Value;
        return int.Parse(sid[(sid.LastIndexOf('-') + 1)..], CultureInfo.InvariantCulture);
    });

    private static T WithInformation<T>(SafeAccessTokenHandle token, int kind, Func<nint, T> read)
    {
        // The first call only learns the size, which is bounded before allocating.
        GetTokenInformation(token, kind, 0, 0, out var needed);
        if (needed is < 4 or > 65_536) throw Invalid();
        var buffer = Marshal.AllocHGlobal((int)needed);
        try
        {
            if (!GetTokenInformation(token, kind, buffer, needed, out _)) throw Invalid();
            return read(buffer);
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    private static IOException Invalid() => new("Не удалось прочитать права учётной записи Windows.");
}
