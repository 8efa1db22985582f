/*
 * Changelog records. A release entry carries its sections and an optional channel version. A
 * display entry instead flags whether it is the installed version or an available update.
 */
namespace ProxySwitcher.Core;

public sealed record ReleaseChangelogSection(
    string Title,
    IReadOnlyList<string> Items);

public sealed record ReleaseChangelogEntry(
    string Version,
    string Subtitle,
    bool IsCurrent,
    IReadOnlyList<ReleaseChangelogSection> Sections,
    string? ChannelVersion = null);

public sealed record ReleaseChangelogDisplayEntry(
    string Version,
    string Subtitle,
    bool IsInstalledVersion,
    bool IsAvailableUpdate,
    IReadOnlyList<ReleaseChangelogSection> Sections);
