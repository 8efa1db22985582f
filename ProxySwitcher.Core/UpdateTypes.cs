namespace ProxySwitcher.Core;

public enum UpdateFailureCode
{
    None,
    HttpError,
    ResponseSize,
    ResponseEncoding,
    Transport,
    Timeout,
    ManifestInvalid,
    PackageInvalid,
    Cancelled,
    Unknown
}

public enum UpdateStatus { NotConfigured, Idle, Checking, Current, Available, Downloading, Ready, Installed, NeedsWindowsRestart, Failed }

public enum UpdateStage { Idle, Checking, Manifest, Downloading, Package, Verifying, InstallerWrite, ReadyToRestart }

/// <summary>Immutable presentation value for one atomic update transition.</summary>
public sealed record UpdateObservation(UpdateStatus Status, string Message, Version? AvailableVersion = null)
{
    /// <summary>
    /// FailureCode defaults to None, which diagnostics show with no suffix.
    /// </summary>
    public UpdateFailureCode FailureCode { get; init; }
    public int? HttpStatus { get; init; }
    public UpdateStage Stage { get; init; }
    public long? DownloadedBytes { get; init; }
    public long? TotalBytes { get; init; }
    /// <summary>A true percentage only for exact byte progress; otherwise null.</summary>
    public int? DownloadPercent =>
        DownloadedBytes is { } downloaded && TotalBytes is { } total && total > 0 && downloaded >= 0 && downloaded <= total
            ? Stage == UpdateStage.ReadyToRestart && Status == UpdateStatus.Ready && downloaded == total
                ? 100
                : (int)Math.Min(99m, downloaded * 100m / total)
            : null;
}
