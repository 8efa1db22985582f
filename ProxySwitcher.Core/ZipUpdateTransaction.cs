/*
 * Runs a crash-recoverable, on-disk update of versioned release folders kept under one root
 * directory, where every public operation first takes an exclusive gate-file lease in .updates and
 * then re-reads and checks current.json. current.json holds the running version, a committed floor
 * and an optional pending token. A package is queued by streaming and hash-checking it into
 * package.zip next to pending.json. Staging extracts it into a stage-* folder, moves that folder
 * to releases/<version>, and then writes a journal and a pending pointer. ConfirmHealthy commits
 * through an acknowledgement file, and Recover reconciles the pointer, its backup, the journal and
 * the acknowledgement after an interruption.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace ProxySwitcher.Core;

/// <summary>
/// Instances keep only readonly paths and injected dependencies, so all update state is on disk and
/// each operation rereads it under its lease.
/// </summary>
public class ZipUpdateTransaction
{
    private readonly string root;
    private readonly UpdateConfiguration configuration;
    /// <summary>
    /// Clock passed to ZipReleaseManifest.Verify whenever an offer's envelope is re-verified.
    /// </summary>
    private readonly Func<DateTimeOffset> utcNow;
    /// <summary>
    /// Returns free bytes and is called again at every RequireSpace check, so values may differ
    /// between the checks of one staging run.
    /// </summary>
    private readonly Func<long> availableSpace;
    /// <summary>
    /// Receives named labels between durable steps. It is null when the public constructor is used.
    /// </summary>
    private readonly Action<string>? checkpoint;
    private readonly IZipSecurityPolicy security;
    private string Updates => Path.Combine(root, ".updates");
    /// <summary>
    /// Pointer file. WritePointer keeps its previous content in current.backup.json, which Recover
    /// reads when this file is missing.
    /// </summary>
    private string Pointer => Path.Combine(root, "current.json");
    private string Journal => Path.Combine(Updates, "journal.json");
    private string Acknowledgement => Path.Combine(Updates, "acknowledged.json");
    /// <summary>
    /// Fixed location of the queued package. StageAndActivateAsync accepts no other path.
    /// </summary>
    public string QueuedPackagePath => Path.Combine(Updates, "package.zip");

    /// <summary>
    /// Holds the mutation lease for both the queue cleanup and the pruning pass. Pruning runs
    /// whatever the cleanup outcome was. Exceptions of the kinds listed in CleanupCanBeRetained
    /// become Retained, and any other exception propagates to the caller.
    /// </summary>
    public CommittedQueueCleanupOutcome TryCleanupCommittedQueue()
    {
        try
        {
            using var _ = AcquireMutationLease();
            var outcome = TryCleanupCommittedQueueLocked();
            TryPruneInactiveReleasesAndStagesLocked();
            return outcome;
        }
        catch (Exception error) when (CleanupCanBeRetained(error))
        {
            return CommittedQueueCleanupOutcome.Retained;
        }
    }

    /// <summary>
    /// The caller must already hold the mutation lease. Queued files are removed only when the
    /// pointer is committed (no token, floor equal to version) and there is no journal or
    /// acknowledgement. Nothing queued, or a queue for another version, gives None. Files that are
    /// present but do not match give Retained and are left in place.
    /// </summary>
    private CommittedQueueCleanupOutcome TryCleanupCommittedQueueLocked()
    {
        try
        {
            var pointer = ReadPointer();
            if (pointer.Token is not null || pointer.Floor != pointer.Version
                || QueueFileExists(Journal) || QueueFileExists(Acknowledgement))
                return CommittedQueueCleanupOutcome.None;
            var metadataPath = Path.Combine(Updates, "pending.json");
            if (!QueueFileExists(metadataPath))
                return CommittedQueueCleanupOutcome.None;
            using var metadataFile = ZipArchivePolicy.OpenCleanupFileLease(metadataPath, security);
            // A metadata file that is empty or larger than the manifest limit is kept rather than
            // parsed.
            if (metadataFile.Stream.Length is < 1 or > ZipReleaseManifest.MaximumManifestBytes) return CommittedQueueCleanupOutcome.Retained;
            var metadata = new byte[(int)metadataFile.Stream.Length];
            metadataFile.Stream.ReadExactly(metadata);
            var queued = ZipReleaseManifest.VerifyInstalled(metadata, configuration);
            // A queued version other than the current one, such as 1.3.0 queued while 1.2.0 runs,
            // is still a pending update and is not cleanup material.
            if (queued.Version != pointer.Version) return CommittedQueueCleanupOutcome.None;
            // Re-hashes the installed release and the launcher, so cleanup only follows a release
            // that still verifies.
            using var current = VerifyRelease(pointer.Version);
            if (!SameImmutableRelease(current.Offer, queued)) return CommittedQueueCleanupOutcome.Retained;
            if (QueueFileExists(QueuedPackagePath))
            {
                // The package is hashed against the queued offer before MarkDelete, so a
                // package.zip that does not match pending.json goes to the Retained path instead.
                using (var package = ZipArchivePolicy.OpenCleanupFileLease(QueuedPackagePath, security))
                {
                    VerifyPackage(package.Stream, queued);
                    checkpoint?.Invoke("cleanup-committed-package-verified");
                    package.MarkDelete();
                }
                checkpoint?.Invoke("cleanup-committed-package-deleted");
            }
            // Metadata is handled after the package. If the run is interrupted between the two,
            // the next call finds no package.zip and only removes pending.json.
            metadataFile.MarkDelete();
            checkpoint?.Invoke("cleanup-committed-metadata-deleted");
            return CommittedQueueCleanupOutcome.Removed;
        }
        catch (Exception error) when (CleanupCanBeRetained(error))
        {
            return CommittedQueueCleanupOutcome.Retained;
        }
    }

    /// <summary>
    /// These exception kinds cover I/O, permission, parsing and hash failures that leave the files
    /// as they were. Invalid() produces InvalidDataException, so state-check failures are included.
    /// </summary>
    private static bool CleanupCanBeRetained(Exception error) =>
        error is IOException or InvalidDataException or UnauthorizedAccessException or System.Security.SecurityException or CryptographicException or FormatException or JsonException;

    /// <summary>
    /// Runs only in the same committed, journal-free state as queue cleanup, and only when
    /// bootstrap.json exists and verifies. Every error inside is swallowed.
    /// </summary>
    private void TryPruneInactiveReleasesAndStagesLocked()
    {
        try
        {
            var pointer = ReadPointer();
            if (pointer.Token is not null || pointer.Floor != pointer.Version || QueueFileExists(Journal) || QueueFileExists(Acknowledgement)) return;
            var bootstrapPath = Path.Combine(root, "bootstrap.json");
            if (!QueueFileExists(bootstrapPath)) return;
            var bootstrap = ZipReleaseManifest.VerifyInstalled(ReadBounded(bootstrapPath, ZipReleaseManifest.MaximumManifestBytes), configuration);
            // Folder names are compared to three-part version strings, so only exact matches of
            // the current and bootstrap releases are kept by name.
            var keepCurrent = pointer.Version.ToString(3);
            var keepBootstrap = bootstrap.Version.ToString(3);
            var releases = Path.Combine(root, "releases");
            if (Directory.Exists(releases))
                foreach (var child in Directory.GetDirectories(releases))
                {
                    var name = Path.GetFileName(child);
                    // Skips the current and bootstrap versions, non-version names, and anything at
                    // or above the current version. Example: with current 1.4.0 and bootstrap
                    // 1.1.0, the folders 1.0.0 and 1.3.0 are deleted, while 1.1.0, 1.5.0 and
                    // "tools" stay.
                    if (name.Equals(keepCurrent, StringComparison.OrdinalIgnoreCase)
                        || name.Equals(keepBootstrap, StringComparison.OrdinalIgnoreCase)
                        || !Version.TryParse(name, out var version)
                        || version >= pointer.Version)
                        continue;
                    try
                    {
                        // A reparse point is left alone, so recursive deletion never follows a
                        // link out of the releases folder.
                        if ((File.GetAttributes(child) & FileAttributes.ReparsePoint) == 0)
                            Directory.Delete(child, recursive: true);
                    }
                    catch
                    {
                        // Cleanup stays best-effort; never fail the critical path.
                    }
                }
            if (!Directory.Exists(Updates)) return;
            // Stage folders exist only during staging, which holds the same mutation lease as this
            // method, so any stage-* folder seen here belongs to a run that is no longer active.
            foreach (var child in Directory.GetDirectories(Updates, "stage-*"))
                try
                {
                    if ((File.GetAttributes(child) & FileAttributes.ReparsePoint) == 0)
                        Directory.Delete(child, recursive: true);
                }
                catch
                {
                    // Cleanup stays best-effort; never fail the critical path.
                }
        }
        catch
        {
            // Cleanup stays best-effort on every platform.
        }
    }

    /// <summary>
    /// Returns false only when the file or its folder is missing. A directory or reparse point
    /// carrying the name throws Invalid, and other I/O errors propagate.
    /// </summary>
    private static bool QueueFileExists(string path)
    {
        ZipArchivePolicy.RejectLinks(path);
        try
        {
            // A directory or reparse point with the queue file name is not a regular file.
            if ((File.GetAttributes(path) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
                throw Invalid();
            return true;
        }
        catch (FileNotFoundException)
        {
            return false;
        }
        catch (DirectoryNotFoundException)
        {
            return false;
        }
    }

    /// <summary>
    /// Uses the real clock, the free space of the root's drive, no checkpoints and the production
    /// security policy.
    /// </summary>
    public ZipUpdateTransaction(string root, UpdateConfiguration configuration)
        : this(root, configuration, () => DateTimeOffset.UtcNow, null, null, ZipRootSecurity.ProductionPolicy) { }
    internal ZipUpdateTransaction(string root, UpdateConfiguration configuration, Func<DateTimeOffset> utcNow,
        Func<long>? availableSpace, Action<string>? checkpoint, IZipSecurityPolicy security)
    {
        // Normalizes to a full path with no trailing separator, so that all derived paths and the
        // equality check on the next line are consistent.
        this.root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        // Rejects UNC paths and bare volume roots. For example, "C:\" keeps its separator after
        // trimming and equals its own path root, so it throws.
        if (this.root.StartsWith(@"\\", StringComparison.Ordinal) || this.root == Path.GetPathRoot(this.root)) throw new IOException("Нужна отдельная локальная папка ZIP-версии.");
        this.configuration = configuration; this.utcNow = utcNow;
        // The default is evaluated lazily on each call and reads the drive that holds the root.
        this.availableSpace = availableSpace ?? (() => new DriveInfo(Path.GetPathRoot(this.root)!).AvailableFreeSpace);
        this.checkpoint = checkpoint; this.security = security;
    }

    /// <summary>
    /// Guards all state changes and reads of the pointer, journal and queue files.
    /// </summary>
    public IDisposable AcquireMutationLease() => AcquireNamedLease("transaction.lock");
    /// <summary>
    /// Uses a separate gate file, so holding it does not take transaction.lock.
    /// </summary>
    public IDisposable AcquireLaunchLease() => AcquireNamedLease("launch.lock");

    /// <summary>
    /// Acquires, in order, the directory-chain lease, the root lease, the .updates folder lease and
    /// the gate file, and checks the local root identity and the gate file along the way. On
    /// success the returned object releases everything in reverse order, once. On any failure, the
    /// leases already taken are released in reverse and the exception is rethrown.
    /// </summary>
    private IDisposable AcquireNamedLease(string gateName)
    {
        var leases = new List<IDisposable>();
        try
        {
            leases.Add(ZipArchivePolicy.LeaseDirectoryChain(root, security));
            leases.Add(security.AcquireRoot(root));
            // A Windows directory lease cannot protect a delete-and-recreate swap by the
            // same owner. Revalidate the final volume/file identity before user payload work.
            ZipArchivePolicy.VerifyLocalRoot(root);
            ZipArchivePolicy.RejectLinks(Updates);
            // Creates .updates on first use, so a fresh root can take its first lease.
            CreateDirectory(Updates);
            leases.Add(ZipArchivePolicy.LeaseDirectory(Updates, security));
            var gate = Path.Combine(Updates, gateName);
            ZipArchivePolicy.RejectLinks(gate);
            var gateFile = ZipArchivePolicy.OpenExclusiveGate(gate, security);
            leases.Add(gateFile);
            // A gate file with several hard links or with any content is treated as foreign and
            // rejected.
            ZipArchivePolicy.VerifySingleLink(gateFile.SafeFileHandle);
            if (gateFile.Length != 0) throw Invalid();
            // Releasing in reverse order frees the gate file before the folder leases that contain
            // it.
            return new DisposableAction(() => { for (var index = leases.Count - 1; index >= 0; index--) leases[index].Dispose(); });
        }
        catch
        {
            for (var index = leases.Count - 1; index >= 0; index--) leases[index].Dispose();
            throw;
        }
    }

    /// <summary>
    /// Only for an untouched root: an existing pointer, journal, acknowledgement or backup throws.
    /// The release must verify before the first committed pointer (floor equal to version, no
    /// token) is written.
    /// </summary>
    public void InitializeCurrent(Version version)
    {
        using var _ = AcquireMutationLease();
        if (File.Exists(Pointer) || File.Exists(Journal) || File.Exists(Acknowledgement) || File.Exists(Path.Combine(root, "current.backup.json"))) throw Invalid();
        using var _release = VerifyRelease(version);
        WritePointer(new(version, version, null));
    }

    /// <summary>
    /// The third value reports whether a pending activation token is present.
    /// </summary>
    public ZipCurrentState ReadCurrentState()
    {
        using var _ = AcquireMutationLease();
        var pointer = ReadPointer();
        return new(pointer.Version, pointer.Floor, pointer.Token is not null);
    }

    /// <summary>
    /// When an activation is pending, the pointer must agree with the journal, and the trial
    /// version is returned. The returned release holds leases and must be disposed by the caller.
    /// </summary>
    public VerifiedZipRelease ResolveCurrent()
    {
        using var _ = AcquireMutationLease();
        var pointer = ReadPointer();
        if (pointer.Token is not null) RequireJournal(pointer, ReadJournal());
        return VerifyRelease(pointer.Version);
    }

    /// <summary>
    /// Returns null when the pointer is committed. Otherwise it returns the pending version and
    /// token after the journal match is checked.
    /// </summary>
    public ZipPendingLaunch? ReadPendingLaunch()
    {
        using var _ = AcquireMutationLease();
        var pointer = ReadPointer();
        if (pointer.Token is null) return null;
        RequireJournal(pointer, ReadJournal());
        return new(pointer.Version, pointer.Token);
    }

    /// <summary>
    /// Trusts only the offer's envelope bytes, which are re-verified at the current time. Queuing
    /// needs a committed pointer, no journal or acknowledgement, and space for the package, its
    /// expansion and 16 MiB. Example: a 40 MiB package expanding to 120 MiB needs 176 MiB free.
    /// </summary>
    public async Task QueueAsync(Stream input, ZipReleaseOffer offer, CancellationToken cancellationToken)
    {
        using var _gate = AcquireMutationLease();
        offer = ZipReleaseManifest.Verify(offer.EnvelopeBytes, configuration, utcNow());
        RequireNewOffer(ReadPointer(), offer);
        if (File.Exists(Journal) || File.Exists(Acknowledgement)) throw new IOException("Сначала завершите восстановление предыдущего обновления.");
        RequireSpace(checked(offer.Length + offer.ExpandedLength + 16 * 1024 * 1024));
        // Downloads into a uniquely named .part file so that package.zip is never partly written.
        var partial = Path.Combine(Updates, Guid.NewGuid().ToString("N") + ".part");
        string? metadata = null;
        try
        {
            await using (var output = ZipArchivePolicy.CreateNewFileLease(partial, security))
            {
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                var buffer = new byte[64 * 1024];
                long total = 0;
                while (true)
                {
                    var read = await input.ReadAsync(buffer, cancellationToken);
                    if (read == 0) break;
                    total += read;
                    // Stops as soon as the input goes past the declared length instead of copying
                    // an oversized stream.
                    if (total > offer.Length) throw Invalid();
                    hash.AppendData(buffer, 0, read);
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                }
                // Both the exact length and the SHA-256 must match, and the digest is compared in
                // constant time.
                if (total != offer.Length || !CryptographicOperations.FixedTimeEquals(hash.GetHashAndReset(),
                    Convert.FromHexString(offer.Sha256))) throw Invalid();
                await output.FlushAsync(cancellationToken);
                // Flush(true) forces the bytes to disk before the file is published.
                output.Flush(true);
                ZipArchivePolicy.VerifySingleLink(output.SafeFileHandle);
            }

            // No queued package is current until metadata publication completes.
            cancellationToken.ThrowIfCancellationRequested();
            // Order: write temporary metadata, replace package.zip, then replace pending.json.
            // Between the two replacements the package may not match pending.json, and every
            // reader hashes the package against pending.json and rejects a mismatch.
            metadata = WriteTemporary(Updates, offer.EnvelopeBytes.Span);
            ReplaceKnownFile(partial, QueuedPackagePath, null);
            // Clearing the name tells DeleteTemporary in the finally block that the file has been
            // moved and must not be deleted.
            partial = "";
            checkpoint?.Invoke("queue-package-replaced");
            ReplaceKnownFile(metadata, Path.Combine(Updates, "pending.json"), null);
            metadata = null;
        }
        finally
        {
            // Removes leftover temporary files after a failure or cancellation. The published
            // files are not touched.
            DeleteTemporary(partial);
            if (metadata is not null) DeleteTemporary(metadata);
        }
    }

    /// <summary>
    /// Verifies pending.json, checks that the offer is still newer than the pointer, and hashes
    /// package.zip. The checks hold only while the lease is held, and it is released on return.
    /// </summary>
    public ZipReleaseOffer ReadQueuedOffer()
    {
        using var _gate = AcquireMutationLease();
        var offer = ZipReleaseManifest.Verify(ReadBounded(Path.Combine(Updates, "pending.json"), ZipReleaseManifest.MaximumManifestBytes), configuration, utcNow());
        RequireNewOffer(ReadPointer(), offer);
        using var package = ZipArchivePolicy.OpenFileLease(QueuedPackagePath, security);
        VerifyPackage(package, offer);
        return offer;
    }

    /// <summary>
    /// Same checks as ReadQueuedOffer, but it hashes asynchronously and checks cancellation before
    /// taking the lease and after hashing.
    /// </summary>
    public async Task<ZipReleaseOffer> ReadQueuedOfferAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var _gate = AcquireMutationLease();
        var offer = ZipReleaseManifest.Verify(ReadBounded(Path.Combine(Updates, "pending.json"), ZipReleaseManifest.MaximumManifestBytes), configuration, utcNow());
        RequireNewOffer(ReadPointer(), offer);
        using var package = ZipArchivePolicy.OpenFileLease(QueuedPackagePath, security);
        if (package.Length != offer.Length || !CryptographicOperations.FixedTimeEquals(
            await SHA256.HashDataAsync(package, cancellationToken), Convert.FromHexString(offer.Sha256))) throw Invalid();
        cancellationToken.ThrowIfCancellationRequested();
        return offer;
    }

    /// <summary>
    /// Activates only the package at QueuedPackagePath, compared as a full path without regard to
    /// case. It needs a committed pointer, no journal or acknowledgement, and a current release
    /// that verifies. It returns the version and the new token that ConfirmHealthy later expects.
    /// </summary>
    public async Task<ZipPendingLaunch> StageAndActivateAsync(string packagePath, ZipReleaseOffer offer, CancellationToken cancellationToken)
    {
        using var _gate = AcquireMutationLease();
        if (!Path.GetFullPath(packagePath).Equals(QueuedPackagePath, StringComparison.OrdinalIgnoreCase)) throw Invalid();
        offer = ZipReleaseManifest.Verify(offer.EnvelopeBytes, configuration, utcNow());
        var previous = ReadPointer();
        RequireNewOffer(previous, offer);
        if (File.Exists(Journal) || File.Exists(Acknowledgement)) throw new IOException("Сначала восстановите незавершённое обновление.");
        // Verifies the current release and releases it at once, so activation never starts from a
        // damaged baseline that rollback would return to.
        using (VerifyRelease(previous.Version)) { }
        RequireSpace(16 * 1024 * 1024);
        using var package = ZipArchivePolicy.OpenFileLease(packagePath, security);
        VerifyPackage(package, offer);
        var releases = Path.Combine(root, "releases");
        ZipArchivePolicy.RejectLinks(releases);
        // The releases folder is checked for links and leased for the whole staging run.
        using var releasesDirectory = ZipArchivePolicy.LeaseDirectory(releases, security);
        var final = ReleaseDirectory(offer.Version);
        var stage = Path.Combine(Updates, "stage-" + Guid.NewGuid().ToString("N"));
        var stageCreated = false;
        try
        {
            // If releases/<version> already exists, for example from PrepareQueuedReleaseAsync,
            // extraction is skipped and the existing folder is verified below.
            if (!Directory.Exists(final))
            {
                RequireSpace(checked(offer.ExpandedLength + 16 * 1024 * 1024));
                CreateDirectory(stage);
                stageCreated = true;
                // Extracts into a stage folder under .updates, so releases/<version> only appears
                // through the later move, after extraction and release.json are finished.
                await ZipArchivePolicy.ExtractVerifiedAsync(package, offer, stage, cancellationToken, security, null);
                // release.json holds the offer envelope, which VerifyRelease reads back to check
                // the folder.
                WriteNewFile(Path.Combine(stage, "release.json"), offer.EnvelopeBytes.Span,
                    () => checkpoint?.Invoke("stage-metadata-opened"));
                cancellationToken.ThrowIfCancellationRequested();
                checkpoint?.Invoke("stage-verified");
                if (security is IZipRelativeFilePolicy relative) relative.Move(stage, final, false, true); else Directory.Move(stage, final);
                // Once the stage has moved, the finally block no longer reports it as abandoned.
                // An abandoned stage folder stays on disk until pruning deletes stage-* folders.
                stageCreated = false;
            }
            // A failed or interrupted copy never becomes part of the launchable state.
            using (var verified = VerifyRelease(offer.Version)) if (!SameImmutableRelease(verified.Offer, offer)) throw Invalid();
            cancellationToken.ThrowIfCancellationRequested();
            // Previous and OldFloor come from a committed pointer, where floor equals version,
            // which meets ReadJournal's rule that previous equals oldFloor.
            var journal = new JournalData(Guid.NewGuid().ToString("N"), offer.Version, previous.Version, previous.Floor);
            var journalTemp = WriteTemporary(Updates, SerializeJournal(journal));
            // MoveNewFile does not overwrite, so an existing journal stops activation here.
            try { MoveNewFile(journalTemp, Journal); }
            finally { DeleteTemporary(journalTemp); }
            checkpoint?.Invoke("journal-written");
            // The journal is written before the pending pointer. A crash between them leaves a
            // committed pointer with a journal, which Recover clears. A crash afterwards leaves a
            // pending pointer, which Recover rolls back unless an acknowledgement exists.
            WritePointer(new(offer.Version, previous.Floor, journal.Token));
            checkpoint?.Invoke("pending-pointer-written");
            return new(offer.Version, journal.Token);
        }
        finally
        {
            if (stageCreated) checkpoint?.Invoke("stage-abandoned");
        }
    }

    /// <summary>
    /// Extracts and verifies the queued release without writing a journal or changing the pointer.
    /// The inspection must be Ready and carry the SHA-256 of the exact pending.json bytes, compared
    /// without regard to case.
    /// </summary>
    public async Task PrepareQueuedReleaseAsync(QueuedUpdateInspection inspected, IProgress<ZipPreparationProgress>? progress,
        CancellationToken cancellationToken, bool preserveLegacyExtractionReserve = true)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (inspected.Kind != QueuedUpdateKind.Ready || inspected.Version is null || inspected.ManifestSha256 is not { Length: 64 }) throw Invalid();
        using var _gate = AcquireMutationLease();
        var metadata = ReadBounded(Path.Combine(Updates, "pending.json"), ZipReleaseManifest.MaximumManifestBytes);
        var offer = ZipReleaseManifest.Verify(metadata, configuration, utcNow());
        if (offer.Version != inspected.Version
            || !string.Equals(Convert.ToHexString(SHA256.HashData(metadata)), inspected.ManifestSha256, StringComparison.OrdinalIgnoreCase)) throw Invalid();
        var previous = ReadPointer();
        RequireNewOffer(previous, offer);
        if (QueueFileExists(Journal) || QueueFileExists(Acknowledgement)) throw new IOException("Сначала восстановите незавершённое обновление.");
        using (VerifyRelease(previous.Version)) { }
        // The reserve is 16 MiB, plus the expanded size when the legacy flag is set. Example: with
        // a 120 MiB expansion, the reserve is 136 MiB and extraction needs 256 MiB; without the
        // flag they are 16 MiB and 136 MiB.
        var activationReserve = checked(16 * 1024 * 1024 + (preserveLegacyExtractionReserve ? offer.ExpandedLength : 0L));
        progress?.Report(new(ZipPreparationStage.CheckingPackage, 0, offer.Length));
        using var package = ZipArchivePolicy.OpenFileLease(QueuedPackagePath, security);
        if (package.Length != offer.Length || !CryptographicOperations.FixedTimeEquals(
            await SHA256.HashDataAsync(package, cancellationToken), Convert.FromHexString(offer.Sha256))) throw Invalid();
        var releases = Path.Combine(root, "releases");
        ZipArchivePolicy.RejectLinks(releases);
        using var releasesDirectory = ZipArchivePolicy.LeaseDirectory(releases, security);
        var final = ReleaseDirectory(offer.Version);
        var stage = Path.Combine(Updates, "stage-" + Guid.NewGuid().ToString("N"));
        var stageCreated = false;
        try
        {
            // The reserve is checked even when the release folder already exists and nothing is
            // extracted.
            RequireSpace(activationReserve);
            if (!Directory.Exists(final))
            {
                RequireSpace(checked(offer.ExpandedLength + activationReserve));
                CreateDirectory(stage);
                stageCreated = true;
                await ZipArchivePolicy.ExtractVerifiedAsync(package, offer, stage, cancellationToken, security,
                    (completed, total) => progress?.Report(new(ZipPreparationStage.ExtractingFiles, completed, total)));
                WriteNewFile(Path.Combine(stage, "release.json"), offer.EnvelopeBytes.Span,
                    () => checkpoint?.Invoke("prepare-metadata-opened"));
                cancellationToken.ThrowIfCancellationRequested();
                checkpoint?.Invoke("prepare-payload-verified");
                if (security is IZipRelativeFilePolicy relative) relative.Move(stage, final, false, true); else Directory.Move(stage, final);
                stageCreated = false;
            }
            progress?.Report(new(ZipPreparationStage.VerifyingFiles, 0, offer.ExpandedLength));
            using (var prepared = VerifyRelease(offer.Version)) if (!SameImmutableRelease(prepared.Offer, offer)) throw Invalid();
            cancellationToken.ThrowIfCancellationRequested();
            // Uses record equality with the pointer read at the start, so any change to version,
            // floor or token fails the preparation.
            if (ReadPointer() != previous) throw Invalid();
            checkpoint?.Invoke("prepare-finished-without-activation");
            // Reports completion as expanded length out of expanded length.
            progress?.Report(new(ZipPreparationStage.Prepared, offer.ExpandedLength, offer.ExpandedLength));
        }
        finally
        {
            if (stageCreated) checkpoint?.Invoke("prepare-stage-abandoned");
        }
    }

    /// <summary>
    /// Claims a queued update for a startup handoff. The inspected hash must be exactly 64
    /// lowercase hex characters. A per-version automatic slot file records that an automatic
    /// attempt exists, and a second non-retry call for the same version returns (true, null)
    /// without writing anything.
    /// </summary>
    public async Task<StartupUpdateClaim> ClaimStartupUpdateAsync(QueuedUpdateInspection inspected, bool explicitRetry, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (inspected.Kind != QueuedUpdateKind.Ready || inspected.Version is null || inspected.ManifestSha256 is not { Length: 64 }
            || inspected.ManifestSha256.Any(c => c is not ((>= '0' and <= '9') or (>= 'a' and <= 'f')))) throw Invalid();
        using var _gate = AcquireMutationLease();
        var metadata = ReadBounded(Path.Combine(Updates, "pending.json"), ZipReleaseManifest.MaximumManifestBytes);
        var offer = ZipReleaseManifest.Verify(metadata, configuration, utcNow());
        // Lowercased so that it compares with the lowercase-only inspected hash and yields
        // lowercase file names.
        var hash = Convert.ToHexString(SHA256.HashData(metadata)).ToLowerInvariant();
        if (offer.Version != inspected.Version || hash != inspected.ManifestSha256) throw Invalid();
        var previous = ReadPointer();
        RequireNewOffer(previous, offer);
        if (QueueFileExists(Journal) || QueueFileExists(Acknowledgement)) throw Invalid();
        using var package = ZipArchivePolicy.OpenFileLease(QueuedPackagePath, security);
        if (package.Length != offer.Length || !CryptographicOperations.FixedTimeEquals(
            await SHA256.HashDataAsync(package, cancellationToken), Convert.FromHexString(offer.Sha256))) throw Invalid();
        cancellationToken.ThrowIfCancellationRequested();
        var attemptId = Guid.NewGuid().ToString("N");
        var automaticSlot = Path.Combine(Updates, "startup-version-" + offer.Version.ToString(3) + ".json");
        var automaticExists = QueueFileExists(automaticSlot);
        if (automaticExists && !explicitRetry) return new(true, null);
        var record = JsonSerializer.SerializeToUtf8Bytes(new
        {
            schemaVersion = 1, attemptId, targetVersion = offer.Version.ToString(3), manifestSha256 = hash,
            previousVersion = previous.Version.ToString(3), previousFloor = previous.Floor.ToString(3),
            explicitRetry, state = "claimed-before-handoff"
        });
        // An explicit retry still fills a missing automatic slot, so the RegisterUpdateStatus
        // check for that slot passes afterwards.
        if (explicitRetry && !automaticExists)
            WriteNewFile(automaticSlot, record, () => checkpoint?.Invoke("startup-automatic-slot-opened"));
        // Example for version 2.1.0: an automatic attempt writes only startup-version-2.1.0.json,
        // while a retry also writes startup-<hash>-manual-<attemptId>.json.
        var attemptPath = explicitRetry ? Path.Combine(Updates, "startup-" + hash + "-manual-" + attemptId + ".json") : automaticSlot;
        WriteNewFile(attemptPath, record, () => checkpoint?.Invoke("startup-attempt-opened"));
        checkpoint?.Invoke("startup-attempt-written");
        return new(false, new StartupUpdateAttempt(attemptId, offer.Version, hash, explicitRetry));
    }

    /// <summary>
    /// Allowed only with a committed pointer, and only for the current version or versions below
    /// the floor. Example: with current and floor 1.4.0, versions 1.4.0 and 1.2.0 pass and 1.5.0
    /// throws.
    /// </summary>
    public VerifiedZipRelease AcquireStatusRelease(Version version)
    {
        using var _ = AcquireMutationLease();
        var current = ReadPointer();
        if (current.Token is not null || (version != current.Version && version >= current.Floor)) throw Invalid();
        return VerifyRelease(version);
    }

    /// <summary>
    /// Checks that both versions parse and the target is higher, that the attempt id is a
    /// 32-character lowercase hex token, that the nonce and manifest hash are 64 lowercase hex
    /// characters, and that both process ids and creation times are positive.
    /// </summary>
    private static void ValidateStatus(UpdateStatusRegistration value)
    {
        ZipReleaseManifest.ParseVersion(value.SourceVersion); ZipReleaseManifest.ParseVersion(value.TargetVersion);
        if (Version.Parse(value.TargetVersion) <= Version.Parse(value.SourceVersion) || !ValidToken(value.AttemptId)
            || value.Nonce.Length != 64 || value.ManifestSha256.Length != 64
            || value.Nonce.Any(c => c is not ((>= '0' and <= '9') or (>= 'a' and <= 'f')))
            || value.ManifestSha256.Any(c => c is not ((>= '0' and <= '9') or (>= 'a' and <= 'f')))
            || value.ObserverPid <= 0 || value.ObserverCreationTime <= 0 || value.CoordinatorPid <= 0 || value.CoordinatorCreationTime <= 0)
            throw Invalid();
    }

    /// <summary>
    /// Validation runs before the lease is taken. The pointer must be committed at the source
    /// version, the automatic slot must exist, and pending.json must still hash to the attempt's
    /// manifest hash. The registration replaces any earlier active-status.json.
    /// </summary>
    public void RegisterUpdateStatus(StartupUpdateAttempt attempt, UpdateStatusRegistration value)
    {
        ValidateStatus(value);
        using var _gate = AcquireMutationLease();
        var current = ReadPointer();
        if (current.Token is not null || current.Version.ToString(3) != value.SourceVersion || attempt.Id != value.AttemptId
            || attempt.Version.ToString(3) != value.TargetVersion || attempt.ManifestSha256 != value.ManifestSha256
            || !QueueFileExists(Path.Combine(Updates, "startup-version-" + attempt.Version.ToString(3) + ".json")))
            throw Invalid();
        var offer = ZipReleaseManifest.Verify(ReadBounded(Path.Combine(Updates, "pending.json"), ZipReleaseManifest.MaximumManifestBytes), configuration, utcNow());
        RequireNewOffer(current, offer);
        if (offer.Version != attempt.Version
            || Convert.ToHexString(SHA256.HashData(offer.EnvelopeBytes.Span)).ToLowerInvariant() != attempt.ManifestSha256) throw Invalid();
        // The anonymous-type projection produces PascalCase property names such as AttemptId,
        // which ReadUpdateStatus requires.
        var temporary = WriteTemporary(Updates, JsonSerializer.SerializeToUtf8Bytes(new
        {
            schemaVersion = 1, value.AttemptId, value.SourceVersion, value.TargetVersion, value.ManifestSha256,
            value.Nonce, value.ObserverPid, value.ObserverCreationTime, value.CoordinatorPid, value.CoordinatorCreationTime
        }));
        try { ReplaceKnownFile(temporary, Path.Combine(Updates, "active-status.json"), null); }
        finally { DeleteTemporary(temporary); }
    }

    /// <summary>
    /// Returns null when no registration exists or when a completion witness for its attempt
    /// exists. A witness whose fields disagree with the registration throws.
    /// </summary>
    public UpdateStatusRegistration? ReadUpdateStatus()
    {
        using var _gate = AcquireMutationLease();
        var path = Path.Combine(Updates, "active-status.json");
        if (!QueueFileExists(path)) return null;
        // Capped at 8192 bytes and JSON depth 2, since the record is a flat object.
        using var document = JsonDocument.Parse(ReadBounded(path, 8192), new JsonDocumentOptions { MaxDepth = 2 });
        var root = document.RootElement;
        ZipReleaseManifest.RequireProperties(root, "schemaVersion", "AttemptId", "SourceVersion", "TargetVersion",
            "ManifestSha256", "Nonce", "ObserverPid", "ObserverCreationTime", "CoordinatorPid", "CoordinatorCreationTime");
        if (!root.GetProperty("schemaVersion").TryGetInt32(out var schema) || schema != 1) throw Invalid();
        var value = new UpdateStatusRegistration(ZipReleaseManifest.Text(root, "AttemptId", 32),
            ZipReleaseManifest.Text(root, "SourceVersion", 16), ZipReleaseManifest.Text(root, "TargetVersion", 16),
            ZipReleaseManifest.Text(root, "ManifestSha256", 64), ZipReleaseManifest.Text(root, "Nonce", 64),
            root.GetProperty("ObserverPid").GetInt32(), root.GetProperty("ObserverCreationTime").GetInt64(),
            root.GetProperty("CoordinatorPid").GetInt32(), root.GetProperty("CoordinatorCreationTime").GetInt64());
        ValidateStatus(value);
        var completed = Path.Combine(Updates, "status-completed-" + value.AttemptId + ".json");
        if (QueueFileExists(completed))
        {
            using var completion = JsonDocument.Parse(ReadBounded(completed, 1024));
            var witness = completion.RootElement;
            ZipReleaseManifest.RequireProperties(witness, "schemaVersion", "attemptId", "targetVersion", "manifestSha256");
            if (witness.GetProperty("schemaVersion").GetInt32() != 1 || ZipReleaseManifest.Text(witness, "attemptId", 32) != value.AttemptId
                || ZipReleaseManifest.Text(witness, "targetVersion", 16) != value.TargetVersion || ZipReleaseManifest.Text(witness, "manifestSha256", 64) != value.ManifestSha256)
                throw Invalid();
            return null;
        }
        return value;
    }

    /// <summary>
    /// Requires a committed pointer already at the target version. The witness can be written only
    /// once per attempt id, and a second call throws.
    /// </summary>
    public void RecordUpdateStatusCompletion(UpdateStatusRegistration value)
    {
        ValidateStatus(value);
        using var _gate = AcquireMutationLease();
        var current = ReadPointer();
        if (current.Token is not null || current.Version.ToString(3) != value.TargetVersion || current.Floor != current.Version) throw Invalid();
        var path = Path.Combine(Updates, "status-completed-" + value.AttemptId + ".json");
        if (QueueFileExists(path)) throw Invalid();
        WriteNewFile(path, JsonSerializer.SerializeToUtf8Bytes(new
        {
            schemaVersion = 1, attemptId = value.AttemptId, targetVersion = value.TargetVersion, manifestSha256 = value.ManifestSha256
        }));
    }

    /// <summary>
    /// Commits in this order: acknowledgement, committed pointer, journal deletion (which also
    /// removes the acknowledgement), then queue cleanup. After an interruption past the pointer
    /// write, the journal no longer matches the pointer, so a repeated call throws and Recover
    /// finishes the commit.
    /// </summary>
    public void ConfirmHealthy(Version version, string token)
    {
        using var _gate = AcquireMutationLease();
        var pointer = ReadPointer();
        var journal = ReadJournal();
        RequireJournal(pointer, journal);
        if (pointer.Version != version || pointer.Token != token) throw Invalid();
        using (VerifyRelease(version)) { }
        // An acknowledgement left by an interrupted earlier call is reused, and one belonging to
        // another token or version throws.
        if (!ReadAcknowledgement(journal))
        {
            var ack = WriteTemporary(Updates, JsonSerializer.SerializeToUtf8Bytes(new { schemaVersion = 1, token, version = version.ToString(3) }));
            try { MoveNewFile(ack, Acknowledgement); } finally { DeleteTemporary(ack); }
        }
        checkpoint?.Invoke("healthy-acknowledgement-written");
        WritePointer(new(version, version, null));
        checkpoint?.Invoke("healthy-pointer-written");
        DeleteJournal();
        // Cleanup failures of the retainable kinds are absorbed, and the outcome is ignored.
        TryCleanupCommittedQueueLocked();
    }

    public void Recover()
    {
        RecoverWithOutcome();
    }

    /// <summary>
    /// Reconciles after an interruption. Without a journal, it only removes a stale acknowledgement
    /// that matches the pointer. With a journal, it commits the target when acknowledged and
    /// otherwise keeps or restores the previous version. It returns Clean only when nothing needed
    /// repair.
    /// </summary>
    internal PortableRecoveryOutcome RecoverWithOutcome()
    {
        using var _ = AcquireMutationLease();
        // current.json may be missing, in which case current.backup.json is used below.
        var pointer = File.Exists(Pointer) ? ReadPointer() : null;
        if (!File.Exists(Journal))
        {
            if (pointer is null || pointer.Token is not null) throw Invalid();
            using (VerifyRelease(pointer.Version))
            {
                if (File.Exists(Acknowledgement))
                {
                    ReadAcknowledgementIdentity(out var token, out var acknowledgedVersion);
                    if (!ValidToken(token) || acknowledgedVersion != pointer.Version || pointer.Floor != acknowledgedVersion) throw Invalid();
                    DeleteAcknowledgement();
                    return PortableRecoveryOutcome.Repaired;
                }
                return PortableRecoveryOutcome.Clean;
            }
        }
        var journal = ReadJournal();
        var acknowledged = ReadAcknowledgement(journal);
        // The backup must match either the old committed pointer or the new pending one. Example:
        // with journal target 2.0.0, previous 1.0.0 and no acknowledgement, the backup {1.0.0,
        // 1.0.0, null} is accepted and 1.0.0 is committed.
        if (pointer is null)
        {
            var backup = ReadPointer(Path.Combine(root, "current.backup.json"));
            var oldClaim = backup.Token is null && backup.Version == journal.Previous && backup.Floor == journal.OldFloor;
            var newClaim = backup.Token == journal.Token && backup.Version == journal.Target && backup.Floor == journal.OldFloor;
            if (!oldClaim && !newClaim) throw Invalid();
            var committed = acknowledged ? journal.Target : journal.Previous;
            using (VerifyRelease(committed)) { }
            WritePointer(new(committed, committed, null));
            checkpoint?.Invoke("missing-pointer-restored");
            DeleteJournal();
            return PortableRecoveryOutcome.Repaired;
        }
        if (acknowledged)
        {
            // A committed pointer already at the target skips the journal match. A pending
            // pointer, or a committed one at another version, goes through RequireJournal, which
            // throws for a committed pointer because its null token differs from the journal
            // token.
            if (pointer.Token is null ? pointer.Version != journal.Target || pointer.Floor != journal.Target : true)
                // For pending pointers require the full journal match.
                RequireJournal(pointer, journal);
            using (VerifyRelease(journal.Target)) { }
            if (pointer.Token is not null) WritePointer(new(journal.Target, journal.Target, null));
            DeleteJournal();
            return PortableRecoveryOutcome.Repaired;
        }
        // The journal exists but the pointer was never switched, so it must still equal previous
        // and old floor before the journal is dropped.
        if (pointer.Token is null)
        {
            if (pointer.Version != journal.Previous || pointer.Floor != journal.OldFloor) throw Invalid();
            using (VerifyRelease(pointer.Version)) DeleteJournal();
            return PortableRecoveryOutcome.Repaired;
        }
        // Pending and unacknowledged: roll back to the previous version with the old floor, so the
        // trial version is abandoned.
        RequireJournal(pointer, journal);
        using (VerifyRelease(journal.Previous)) { }
        WritePointer(new(journal.Previous, journal.OldFloor, null));
        checkpoint?.Invoke("recovered-pointer-written");
        DeleteJournal();
        return PortableRecoveryOutcome.Repaired;
    }

    /// <summary>
    /// Expects &lt;root&gt;/releases/&lt;version&gt;/app/ProxySwitcher.exe and returns
    /// &lt;root&gt;, or null for any other layout. The executable name is matched without regard to
    /// case, while "app" and "releases" are matched exactly. Example:
    /// C:\PS\releases\1.2.0\app\ProxySwitcher.exe gives C:\PS.
    /// </summary>
    public static string? FindRootFromExecutable(string executablePath)
    {
        var fullExecutable = Path.GetFullPath(executablePath);
        if (!Path.GetFileName(fullExecutable).Equals("ProxySwitcher.exe", StringComparison.OrdinalIgnoreCase)) return null;
        var appDirectory = Path.GetDirectoryName(fullExecutable);
        var versionDirectory = appDirectory is null ? null : Path.GetDirectoryName(appDirectory);
        var releasesDirectory = versionDirectory is null ? null : Path.GetDirectoryName(versionDirectory);
        if (appDirectory is null || versionDirectory is null || releasesDirectory is null
            || Path.GetFileName(appDirectory) != "app" || Path.GetFileName(releasesDirectory) != "releases") return null;
        try
        {
            ZipReleaseManifest.ParseVersion(Path.GetFileName(versionDirectory));
            ZipArchivePolicy.RejectLinks(fullExecutable);
        }
        catch { return null; }
        return Path.GetDirectoryName(releasesDirectory);
    }

    /// <summary>
    /// Reads release.json, checks its version, verifies every file digest in the folder, then
    /// checks the root launcher's length and hash. The returned release owns all these leases, and
    /// on failure they are disposed before rethrowing.
    /// </summary>
    private VerifiedZipRelease VerifyRelease(Version version)
    {
        var directory = ReleaseDirectory(version);
        var offer = ZipReleaseManifest.VerifyInstalled(ReadBounded(Path.Combine(directory, "release.json"), ZipReleaseManifest.MaximumManifestBytes), configuration);
        if (offer.Version != version) throw Invalid();
        var release = ZipArchivePolicy.VerifyDirectory(directory, offer, verifyDigests: true, security);
        try
        {
            var launcher = ZipArchivePolicy.OpenFileLease(Path.Combine(root, "ProxySwitcher.exe"), security);
            release.AddLease(launcher);
            if (launcher.Length != offer.LauncherLength || !CryptographicOperations.FixedTimeEquals(
                SHA256.HashData(launcher), Convert.FromHexString(offer.LauncherSha256))) throw Invalid();
            return release;
        }
        catch
        {
            release.Dispose();
            throw;
        }
    }

    private string ReleaseDirectory(Version version)
    {
        // Version.ToString(3) throws when the version has fewer than three parts. ParseVersion
        // then checks the leaf before it becomes a path segment.
        var leaf = version.ToString(3);
        ZipReleaseManifest.ParseVersion(leaf);
        return Path.Combine(root, "releases", leaf);
    }

    /// <summary>
    /// Rejects any offer while a token is pending, and any offer not strictly newer than both the
    /// version and the floor. Example: with current 1.4.0, 1.4.0 throws and 1.4.1 passes.
    /// </summary>
    private static void RequireNewOffer(PointerData current, ZipReleaseOffer offer)
    {
        if (current.Token is not null || offer.Version <= current.Version || offer.Version <= current.Floor)
            throw new InvalidDataException("Нельзя установить эту версию или начать второе обновление.");
    }

    private static bool SameImmutableRelease(ZipReleaseOffer left, ZipReleaseOffer right)
    {
        // Compares the package and launcher identity fields first, then the file lists matched by
        // path regardless of order. Duplicate paths on the left make ToDictionary throw.
        if (left.Version != right.Version || left.PackageUri != right.PackageUri || left.Length != right.Length
             || left.Sha256 != right.Sha256 || left.LauncherLength != right.LauncherLength
             || left.LauncherSha256 != right.LauncherSha256 || left.Files.Count != right.Files.Count) return false;
         var files = left.Files.ToDictionary(static file => file.Path, StringComparer.Ordinal);
         return right.Files.All(file => files.TryGetValue(file.Path, out var local) && local == file);
    }

    private void RequireSpace(long required)
    {
        // Example: with 100 MiB free and 176 MiB required, this throws before any file is created.
        if (availableSpace() < required) throw new IOException("Недостаточно свободного места для безопасного обновления.");
    }

    private static void VerifyPackage(FileStream package, ZipReleaseOffer offer)
    {
        // Hashes from the stream's current position, then rewinds to 0 so that extraction reads
        // the whole archive.
        if (package.Length != offer.Length || !CryptographicOperations.FixedTimeEquals(
            SHA256.HashData(package), Convert.FromHexString(offer.Sha256))) throw Invalid();
        package.Position = 0;
    }

    /// <summary>
    /// Limited to 4096 bytes and depth 2. A committed pointer must have floor equal to version, and
    /// a pending pointer must have a valid token and a version above the floor. The optional path
    /// is used by Recover to read the backup.
    /// </summary>
    private PointerData ReadPointer(string? path = null)
    {
        using var document = JsonDocument.Parse(ReadBounded(path ?? Pointer, 4096), new JsonDocumentOptions { MaxDepth = 2 });
        var root = document.RootElement;
        ZipReleaseManifest.RequireProperties(root, "schemaVersion", "version", "committedFloor", "pendingToken");
        if (!root.GetProperty("schemaVersion").TryGetInt32(out var schema) || schema != 1) throw Invalid();
        var version = ZipReleaseManifest.ParseVersion(ZipReleaseManifest.Text(root, "version", 16));
        var floor = ZipReleaseManifest.ParseVersion(ZipReleaseManifest.Text(root, "committedFloor", 16));
        var token = root.GetProperty("pendingToken").ValueKind == JsonValueKind.Null ? null : ZipReleaseManifest.Text(root, "pendingToken", 32);
        if ((token is not null && !ValidToken(token)) || (token is null && floor != version) || (token is not null && version <= floor)) throw Invalid();
        return new(version, floor, token);
    }

    private JournalData ReadJournal()
    {
        using var document = JsonDocument.Parse(ReadBounded(Journal, 4096), new JsonDocumentOptions { MaxDepth = 2 });
        var root = document.RootElement;
        ZipReleaseManifest.RequireProperties(root, "schemaVersion", "token", "version", "previousVersion", "oldFloor");
        if (!root.GetProperty("schemaVersion").TryGetInt32(out var schema) || schema != 1) throw Invalid();
        var token = ZipReleaseManifest.Text(root, "token", 32);
        var version = ZipReleaseManifest.ParseVersion(ZipReleaseManifest.Text(root, "version", 16));
        var previous = ZipReleaseManifest.ParseVersion(ZipReleaseManifest.Text(root, "previousVersion", 16));
        var oldFloor = ZipReleaseManifest.ParseVersion(ZipReleaseManifest.Text(root, "oldFloor", 16));
        // The target must be above the previous version, and the previous version must equal the
        // old floor, as StageAndActivateAsync writes it.
        if (!ValidToken(token) || version <= previous || previous != oldFloor) throw Invalid();
        return new(token, version, previous, oldFloor);
    }

    /// <summary>
    /// Exactly 32 lowercase hex characters, the shape of Guid.ToString("N").
    /// </summary>
    private static bool ValidToken(string value) => value.Length == 32 && value.All(character => character is (>= '0' and <= '9') or (>= 'a' and <= 'f'));

    /// <summary>
    /// All three fields must match, which ties a pending pointer to the journal that created it.
    /// </summary>
    private static void RequireJournal(PointerData pointer, JournalData journal)
    {
        if (pointer.Token != journal.Token || pointer.Version != journal.Target || pointer.Floor != journal.OldFloor)
            throw Invalid();
    }

    private void WritePointer(PointerData pointer)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new
        {
            schemaVersion = 1,
            version = pointer.Version.ToString(3),
            committedFloor = pointer.Floor.ToString(3),
            pendingToken = pointer.Token
        });
        var temporary = WriteTemporary(Updates, bytes);
        // The earlier pointer becomes current.backup.json. If the replace throws, the finally
        // block deletes the temporary file.
        try { ReplaceKnownFile(temporary, Pointer, Path.Combine(root, "current.backup.json")); }
        finally { DeleteTemporary(temporary); }
    }

    private static byte[] SerializeJournal(JournalData data) => JsonSerializer.SerializeToUtf8Bytes(new
    {
        schemaVersion = 1, token = data.Token, version = data.Target.ToString(3),
        previousVersion = data.Previous.ToString(3), oldFloor = data.OldFloor.ToString(3)
    });

    private byte[] ReadBounded(string path, int maximum)
    {
        using var stream = ZipArchivePolicy.OpenFileLease(path, security);
        // Rejects empty files and anything above the limit, then reads exactly that many bytes.
        if (stream.Length is < 1 or > int.MaxValue || stream.Length > maximum) throw Invalid();
        var bytes = new byte[(int)stream.Length];
        stream.ReadExactly(bytes);
        return bytes;
    }

    private string WriteTemporary(string directory, ReadOnlySpan<byte> bytes)
    {
        // Created inside the target's folder, so the later move or replace stays on one volume.
        var temporary = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".tmp");
        WriteNewFile(temporary, bytes);
        return temporary;
    }

    private void WriteNewFile(string path, ReadOnlySpan<byte> bytes, Action? opened = null)
    {
        using var stream = ZipArchivePolicy.CreateNewFileLease(path, security);
        // The callback runs after the file is created and before any byte is written, so a
        // checkpoint there sees an empty file.
        opened?.Invoke();
        stream.Write(bytes); stream.Flush(true);
        ZipArchivePolicy.VerifySingleLink(stream.SafeFileHandle);
    }

    private void ReplaceKnownFile(string temporary, string target, string? backup)
    {
        // A relative-file policy takes over the whole replace. Otherwise both paths are checked
        // for links before ReplaceFile.
        if (security is IZipRelativeFilePolicy relative) { relative.Replace(temporary, target, backup); return; }
        ZipArchivePolicy.RejectLinks(target);
        if (backup is not null) ZipArchivePolicy.RejectLinks(backup);
        ReplaceFile(temporary, target, backup, security);
    }

    /// <summary>The caller has checked the three paths.</summary>
    internal static void ReplaceFile(string temporary, string target, string? backup, IZipSecurityPolicy security)
    {
        // An existing backup is opened through the policy, closed and deleted before File.Replace
        // writes a new one.
        if (backup is not null && File.Exists(backup))
        {
            using (ZipArchivePolicy.OpenFileLease(backup, security)) { }
            File.Delete(backup);
        }
        // An existing target is replaced, with its old content going to the backup when one is
        // given. Otherwise the temporary file is moved without overwriting.
        if (File.Exists(target))
        {
            using (ZipArchivePolicy.OpenFileLease(target, security)) { }
            File.Replace(temporary, target, backup, ignoreMetadataErrors: false);
        }
        else File.Move(temporary, target, false);
    }

    private bool ReadAcknowledgement(JournalData journal)
    {
        // Returns false when no acknowledgement exists, and throws when one exists for another
        // token or target.
        if (!File.Exists(Acknowledgement)) return false;
        ReadAcknowledgementIdentity(out var token, out var acknowledgedVersion);
        if (token != journal.Token || acknowledgedVersion != journal.Target) throw Invalid();
        return true;
    }

    /// <summary>
    /// Parses only the acknowledgement's identity. Callers compare the version against the journal
    /// or pointer.
    /// </summary>
    private void ReadAcknowledgementIdentity(out string token, out Version version)
    {
        using var document = JsonDocument.Parse(ReadBounded(Acknowledgement, 4096), new JsonDocumentOptions { MaxDepth = 2 });
        var root = document.RootElement;
        ZipReleaseManifest.RequireProperties(root, "schemaVersion", "token", "version");
        if (!root.GetProperty("schemaVersion").TryGetInt32(out var schema) || schema != 1) throw Invalid();
        token = ZipReleaseManifest.Text(root, "token", 32);
        version = ZipReleaseManifest.ParseVersion(ZipReleaseManifest.Text(root, "version", 16));
        if (!ValidToken(token)) throw Invalid();
    }

    private void DeleteAcknowledgement()
    {
        // The file is opened through the policy and closed before it is deleted, so the same
        // checks as a read apply first.
        using (ZipArchivePolicy.OpenFileLease(Acknowledgement, security)) { }
        DeleteFile(Acknowledgement);
    }

    private void DeleteJournal()
    {
        using (ZipArchivePolicy.OpenFileLease(Journal, security)) { }
        // The journal goes first. An acknowledgement left alone is handled by Recover's no-journal
        // branch.
        DeleteFile(Journal);
        if (File.Exists(Acknowledgement)) DeleteAcknowledgement();
    }

    private void DeleteTemporary(string path)
    {
        // An empty path marks a temporary file that has already been moved, and a missing file is
        // ignored.
        if (path.Length == 0 || !File.Exists(path)) return;
        using (ZipArchivePolicy.OpenFileLease(path, security)) { }
        DeleteFile(path);
    }

    private void CreateDirectory(string path)
    {
        if (security is IZipRelativeFilePolicy relative) { relative.CreateDirectory(path); return; }
        Directory.CreateDirectory(path);
    }

    private void MoveNewFile(string source, string target)
    {
        if (security is IZipRelativeFilePolicy relative) { relative.Move(source, target, false, false); return; }
        File.Move(source, target, false);
    }

    private void DeleteFile(string path)
    {
        if (security is IZipRelativeFilePolicy relative) { relative.DeleteFile(path); return; }
        File.Delete(path);
    }

    /// <summary>
    /// Every state-check failure uses this one InvalidDataException, which cleanup treats as
    /// retainable.
    /// </summary>
    private static InvalidDataException Invalid() => new("ZIP-обновление не прошло проверку состояния. Текущая версия не заменена.");
    /// <summary>
    /// Positional record equality is what the pointer comparison in PrepareQueuedReleaseAsync
    /// relies on.
    /// </summary>
    private sealed record PointerData(Version Version, Version Floor, string? Token);
    private sealed record JournalData(string Token, Version Target, Version Previous, Version OldFloor);
    /// <summary>
    /// The flag makes a second Dispose a no-op, so the lease chain is released only once.
    /// </summary>
    private sealed class DisposableAction(Action action) : IDisposable
    {
        private bool disposed;
        public void Dispose() { if (!disposed) { disposed = true; action(); } }
    }
}
