/*
 * Result of inspecting a queued update: its kind plus optional version and manifest SHA-256.
 */
namespace ProxySwitcher.Core;

public sealed record QueuedUpdateInspection(
    QueuedUpdateKind Kind,
    Version? Version = null,
    string? ManifestSha256 = null);
