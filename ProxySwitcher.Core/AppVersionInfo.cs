/*
 * Turns a build version into the version shown to users: a changelog mapping wins, then the fixed
 * public version for the current channel version, else the three-part number.
 */
namespace ProxySwitcher.Core;

public static class AppVersionInfo
{
    public static readonly Version CurrentChannelVersion = new(1, 1, 4);
    public const string CurrentPublicVersion = "1.0.2";

    public static string FormatForDisplay(Version? version)
    {
        if (version is null) return CurrentPublicVersion;
        // Negative parts become 0, e.g. Version(1, 1) has Build -1 and displays as 1.1.0.
        var display = new Version(
            Math.Max(0, version.Major),
            Math.Max(0, version.Minor),
            Math.Max(0, version.Build));
        if (ReleaseChangelog.TryResolvePublicVersion(display, out string? publicVersion) &&
            !string.IsNullOrWhiteSpace(publicVersion))
            return publicVersion;
        if (display == CurrentChannelVersion) return CurrentPublicVersion;
        return display.ToString(3);
    }

}
