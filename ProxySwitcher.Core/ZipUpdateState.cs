namespace ProxySwitcher.Core;

/// <summary>
/// The pointer of a ZIP copy: the release that starts, the committed floor every later offer must
/// exceed, and whether that release still waits for its health confirmation.
/// </summary>
public sealed record ZipCurrentState(Version Version, Version CommittedFloor, bool Pending);

/// <summary>An activated release that must confirm itself healthy with this token.</summary>
public sealed record ZipPendingLaunch(Version Version, string Token);

/// <summary>
/// A release folder checked against its signed offer. Its files and folders stay leased, with any
/// lease added later, until it is disposed.
/// </summary>
public sealed class VerifiedZipRelease : IDisposable
{
    private readonly List<IDisposable> leases = [];
    private bool disposed;

    public ZipReleaseOffer Offer { get; }

    internal VerifiedZipRelease(ZipReleaseOffer offer) => Offer = offer;

    internal void AddLease(IDisposable lease)
    {
        if (disposed)
        {
            lease.Dispose();
            throw new ObjectDisposedException(nameof(VerifiedZipRelease));
        }
        leases.Add(lease);
    }

    /// <summary>Releases the leases in reverse order; a second call does nothing.</summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        for (var index = leases.Count - 1; index >= 0; index--) leases[index].Dispose();
    }
}

/// <summary>
/// The update status window's registration for one attempt: the observer and coordinator
/// processes by id and creation time. Stored in active-status.json under these member names.
/// </summary>
public sealed record UpdateStatusRegistration(
    string AttemptId,
    string SourceVersion,
    string TargetVersion,
    string ManifestSha256,
    string Nonce,
    int ObserverPid,
    long ObserverCreationTime,
    int CoordinatorPid,
    long CoordinatorCreationTime);

/// <summary>What the cleanup of a committed release's queued package did.</summary>
public enum CommittedQueueCleanupOutcome { None, Removed, Retained }

public enum ZipPreparationStage { CheckingPackage, ExtractingFiles, VerifyingFiles, Prepared }

/// <summary>
/// What recovery found at start: nothing to do, an interrupted update it resolved, or an update
/// it could not resolve.
/// </summary>
public enum PortableRecoveryOutcome { Clean, Repaired, Failed }

/// <summary>Why the portable copy was started: by the user, or by the sign-in task.</summary>
public enum PortableLaunchIntent { Normal, LogonRequested }
