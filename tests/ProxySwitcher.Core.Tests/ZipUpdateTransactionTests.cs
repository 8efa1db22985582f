/*
 * Tests the portable ZIP update path end to end on a fixture copy. Manifests are verified for
 * signature and expiry, a queued package is staged and activated, and a health confirmation
 * commits it. Recovery rolls back a release that was activated but never confirmed. A package that
 * differs from its manifest is refused before anything is written, and cleanup removes only a
 * queue of the installed release. The last tests check the bootstraps against replaced files and
 * the startup preference save.
 */
using System.Text;
using ProxySwitcher.Core;

namespace ProxySwitcher.Core.Tests;

public class ZipUpdateTransactionTests
{
    [Fact]
    public void ManifestVerifiesItsSignatureAndRefusesTamperedOrExpired()
    {
        using var copy = new ZipReleaseFixture();
        var (envelope, package) = copy.Release("1.1.0");
        var offer = copy.Offer(envelope);
        Assert.Equal(new Version(1, 1, 0), offer.Version);
        Assert.Equal(new Uri("https://127.0.0.1/g2/portable/packages/ProxySwitcher-1.1.0-win-x64.zip"), offer.PackageUri);
        Assert.Equal(package.LongLength, offer.Length);

        // Payload text starts with "ey" as base64 of JSON; changing its case changes the signed
        // bytes, so the signature no longer matches.
        var tampered = Encoding.UTF8.GetString(envelope).Replace("\"payload\":\"ey", "\"payload\":\"EY");
        Assert.Throws<InvalidDataException>(() => copy.Offer(Encoding.UTF8.GetBytes(tampered)));
        using var other = new ZipReleaseFixture();
        // A second fixture has a different key, so the first fixture's envelope fails its
        // verification.
        Assert.Throws<InvalidDataException>(() => other.Offer(envelope));
        // An expired manifest is refused as an offer, while an installed copy stays usable.
        var expired = copy.Release("1.1.0", publishedDaysAgo: 31).Envelope;
        Assert.Throws<InvalidDataException>(() => copy.Offer(expired));
        // VerifyInstalled does not apply the expiry check that Offer does.
        Assert.Equal(offer.Version, ZipReleaseManifest.VerifyInstalled(expired, copy.Configuration).Version);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task QueuedReleaseIsStagedActivatedAndConfirmed(bool userPolicy)
    {
        using var copy = new ZipReleaseFixture();
        copy.Install("1.0.0");
        var transaction = copy.Transaction(userPolicy);
        var offer = await copy.QueueAsync(transaction, copy.Release("1.1.0"));
        Assert.Equal(offer.Version, transaction.ReadQueuedOffer().Version);
        // While one transaction holds the mutation lease, another transaction cannot even read the
        // current state and throws busy.
        using (transaction.AcquireMutationLease())
            Assert.Throws<ZipOperationBusyException>(() => copy.Transaction(userPolicy).ReadCurrentState());

        var launch = await transaction.StageAndActivateAsync(transaction.QueuedPackagePath, offer, CancellationToken.None);
        // After activation, 1.1.0 is current beside 1.0.0, and the state's flag stays set until
        // the launch is confirmed.
        Assert.Equal(new ZipCurrentState(new(1, 1, 0), new(1, 0, 0), true), transaction.ReadCurrentState());
        Assert.Equal(launch, transaction.ReadPendingLaunch());
        using (var current = transaction.ResolveCurrent()) Assert.Equal(offer.Version, current.Offer.Version);

        // Confirmation needs both the version and the token returned by the activation.
        transaction.ConfirmHealthy(launch.Version, launch.Token);
        Assert.Equal(new ZipCurrentState(new(1, 1, 0), new(1, 1, 0), false), transaction.ReadCurrentState());
        Assert.Null(transaction.ReadPendingLaunch());
        // The confirmation also removes the queue of the release now installed.
        Assert.False(File.Exists(transaction.QueuedPackagePath));
        Assert.False(File.Exists(copy.UpdatesFile("pending.json")));
    }

    [Fact]
    public async Task RecoveryRollsBackAStagedButUnconfirmedRelease()
    {
        using var copy = new ZipReleaseFixture();
        copy.Install("1.0.0");
        var transaction = copy.Transaction();
        var offer = await copy.QueueAsync(transaction, copy.Release("1.1.0"));
        await transaction.StageAndActivateAsync(transaction.QueuedPackagePath, offer, CancellationToken.None);

        // A new transaction on the same root behaves as the program after a restart, with the
        // activation never confirmed.
        var restarted = copy.Transaction();
        Assert.Equal(PortableRecoveryOutcome.Repaired, restarted.RecoverWithOutcome());
        Assert.Equal(new ZipCurrentState(new(1, 0, 0), new(1, 0, 0), false), restarted.ReadCurrentState());
        // A second recovery finds nothing to repair, and the journal file is gone.
        Assert.Equal(PortableRecoveryOutcome.Clean, restarted.RecoverWithOutcome());
        Assert.False(File.Exists(copy.UpdatesFile("journal.json")));
    }

    [Theory]
    [InlineData("app/PenImc_cor3.dll")]
    [InlineData("../outside.txt")]
    [InlineData("app/extra.dll")]
    public async Task PackageThatDiffersFromItsManifestIsRefused(string path)
    {
        using var copy = new ZipReleaseFixture();
        copy.Install("1.0.0");
        var packed = ZipReleaseFixture.Files("1.1.0");
        packed[path] = "changed"u8.ToArray();
        var transaction = copy.Transaction();
        // The manifest lists the regular 1.1.0 files, while the package holds the altered set.
        var offer = await copy.QueueAsync(transaction, copy.Release("1.1.0", packed: packed));

        await Assert.ThrowsAsync<InvalidDataException>(() =>
            transaction.StageAndActivateAsync(transaction.QueuedPackagePath, offer, CancellationToken.None));
        // A refused package leaves 1.0.0 current with no activation pending and no release folder
        // created.
        Assert.Equal(new ZipCurrentState(new(1, 0, 0), new(1, 0, 0), false), transaction.ReadCurrentState());
        Assert.False(Directory.Exists(Path.Combine(copy.Root, "releases", "1.1.0")));
        Assert.False(File.Exists(Path.Combine(copy.Root, ".updates", "outside.txt")));
        // A manifest cannot list such a path in the first place.
        if (path.StartsWith("../"))
            Assert.Throws<InvalidDataException>(() => copy.Offer(copy.Release("1.1.0", listed: packed).Envelope));
    }

    [Fact]
    public async Task CommittedQueueCleanupRemovesOnlyTheInstalledReleasesPackage()
    {
        using var copy = new ZipReleaseFixture();
        copy.Install("1.0.0");
        var transaction = copy.Transaction();
        // With no queue present there is nothing to clean.
        Assert.Equal(CommittedQueueCleanupOutcome.None, transaction.TryCleanupCommittedQueue());

        var (envelope, package) = copy.Release("1.0.0");
        File.WriteAllBytes(copy.UpdatesFile("pending.json"), envelope);
        // A queue for the installed 1.0.0 whose package has one extra byte does not match its
        // signed hash and length, so cleanup keeps it.
        File.WriteAllBytes(transaction.QueuedPackagePath, [.. package, 0]);
        Assert.Equal(CommittedQueueCleanupOutcome.Retained, transaction.TryCleanupCommittedQueue());
        Assert.True(File.Exists(transaction.QueuedPackagePath));

        File.WriteAllBytes(transaction.QueuedPackagePath, package);
        // With the exact package, the queue of the installed release is deleted, pending.json
        // included.
        Assert.Equal(CommittedQueueCleanupOutcome.Removed, transaction.TryCleanupCommittedQueue());
        Assert.False(File.Exists(transaction.QueuedPackagePath));
        Assert.False(File.Exists(copy.UpdatesFile("pending.json")));

        // A queued newer release is an update still waiting and stays.
        await copy.QueueAsync(transaction, copy.Release("1.1.0"));
        Assert.Equal(CommittedQueueCleanupOutcome.None, transaction.TryCleanupCommittedQueue());
        Assert.True(File.Exists(transaction.QueuedPackagePath));
    }

    [Fact]
    public void BootstrapsVerifyTheCopyAndRefuseForeignFilesAndLinks()
    {
        using var copy = new ZipReleaseFixture();
        copy.Install("1.0.0");
        // The launcher bootstrap verifies the copy and points at the root launcher.
        using (var launcher = ZipLauncherBootstrap.Acquire(copy.Root, copy.Configuration, ZipRootSecurity.ProductionPolicy))
            Assert.Equal(Path.Combine(copy.Root, "ProxySwitcher.exe"), launcher.LauncherPath);
        // The user bootstrap resolves the coordinator inside the committed release folder.
        using (var user = PortableUserBootstrap.Acquire(copy.Root, copy.Configuration, PortableUserFilePolicy.Production))
            Assert.Equal(Path.Combine(copy.Root, "releases", "1.0.0", "app", "ProxySwitcher.Coordinator.exe"), user.CoordinatorPath);

        var engine = Path.Combine(copy.Root, "releases", "1.0.0", "engine", "sing-box.exe");
        var moved = Path.Combine(copy.Root, "sing-box.exe");
        File.Move(engine, moved);
        // The engine path now holds a symbolic link to the moved file, so its content hashes the
        // same but it is no longer a plain file in the release.
        File.CreateSymbolicLink(engine, moved);
        // The two bootstraps refuse the link with different exception types.
        Assert.Throws<InvalidDataException>(() => PortableUserBootstrap.Acquire(copy.Root, copy.Configuration, PortableUserFilePolicy.Production));
        Assert.Throws<IOException>(() => ZipLauncherBootstrap.Acquire(copy.Root, copy.Configuration, ZipRootSecurity.ProductionPolicy));
    }

    [Fact]
    public void StartupPreferenceIsSavedBehindItsGate()
    {
        using var copy = new ZipReleaseFixture();
        var directory = Path.Combine(copy.Root, "profile", "preferences");
        var store = new StartupPreferencesStore(directory, PortableUserFilePolicy.Production);
        store.Save(true);
        store.Save(false);
        // The file holds only the last saved value, in this exact JSON form.
        Assert.Equal("{\"schema\":1,\"enabled\":false}", File.ReadAllText(Path.Combine(directory, "startup.json")));
        File.WriteAllText(Path.Combine(directory, "startup.lock"), "x");
        // With a startup.lock file already present, Save throws, and only the two files remain in
        // the folder afterwards.
        Assert.Throws<IOException>(() => store.Save(true));
        Assert.Equal(["startup.json", "startup.lock"], Directory.GetFiles(directory).Select(Path.GetFileName).Order());
    }
}
