using ProxySwitcher.Core;

namespace ProxySwitcher.Core.Tests;

public class PortableUpdateMonitorTests
{
    private const string Manifest = "g2/portable/stable.json", Package = "g2/portable/packages/ProxySwitcher-1.1.0-win-x64.zip";

    /// <summary>
    /// Builds a monitor for an installed 1.0.0 that rechecks every two hours. A missing queue file
    /// reads as "nothing queued" rather than as a failure.
    /// </summary>
    private static PortableUpdateMonitor Monitor(ZipReleaseFixture copy, LoopbackHttpsServer server, ZipUpdateTransaction transaction) =>
        new(new(1, 0, 0), new PortableUpdateClient(copy.Configuration, server.Handler()), TimeSpan.FromHours(2), async token =>
        {
            try { return await transaction.ReadQueuedOfferAsync(token); }
            catch (FileNotFoundException) { return null; }
        });

    [Fact]
    public async Task MonitorFindsQueuesAndAfterARestartRestoresANewerRelease()
    {
        using var server = new LoopbackHttpsServer();
        using var copy = new ZipReleaseFixture(server.Address(Manifest).ToString());
        copy.Install("1.0.0");
        (server.Files[Manifest], server.Files[Package]) = copy.Release("1.1.0");
        var transaction = copy.Transaction();
        // Disposed before the restart below, so the second monitor can rely only on what the
        // transaction left on disk.
        using (var monitor = Monitor(copy, server, transaction))
        {
            await monitor.CheckAsync();
            Assert.Equal((UpdateStatus.Available, new Version(1, 1, 0)), (monitor.Observation.Status, monitor.Observation.AvailableVersion));
            var stages = new List<UpdateStage>();
            monitor.Changed += () => stages.Add(monitor.Observation.Stage);
            Assert.True(await monitor.QueueAsync(transaction, CancellationToken.None));
            // Changed may fire several times within one stage. Distinct keeps only the order of
            // the stages.
            Assert.Equal([UpdateStage.Downloading, UpdateStage.Verifying, UpdateStage.ReadyToRestart], stages.Distinct());
        }
        Assert.Equal(new Version(1, 1, 0), transaction.ReadQueuedOffer().Version);

        // With the server emptied, the restore can only succeed from the package already queued on
        // disk.
        server.Files.Clear();
        using var restarted = Monitor(copy, server, transaction);
        Assert.True(await restarted.RestoreReadyAsync());
        Assert.Equal((UpdateStatus.Ready, 100), (restarted.Observation.Status, restarted.Observation.DownloadPercent));
    }

    [Fact]
    public async Task FailuresKeepTheCurrentReleaseAndCarryTheirCode()
    {
        using var server = new LoopbackHttpsServer();
        using var copy = new ZipReleaseFixture(server.Address(Manifest).ToString());
        copy.Install("1.0.0");
        var transaction = copy.Transaction();
        using var monitor = Monitor(copy, server, transaction);
        await monitor.CheckAsync();
        // Nothing is published yet, so the manifest request gets 404. That code must reach the
        // observation.
        Assert.Equal((UpdateStatus.Failed, UpdateFailureCode.HttpError, 404),
            (monitor.Observation.Status, monitor.Observation.FailureCode, monitor.Observation.HttpStatus));

        // The server hands out another package than the signed one.
        (server.Files[Manifest], var package) = copy.Release("1.1.0");
        // Inverts the last byte, so the package no longer matches the signed manifest. For
        // example, 0x41 becomes 0xBE.
        server.Files[Package] = [.. package[..^1], (byte)~package[^1]];
        await monitor.CheckAsync();
        Assert.False(await monitor.QueueAsync(transaction, CancellationToken.None));
        // The status stays Available: the current release is kept and the failure carries its
        // code.
        Assert.Equal((UpdateStatus.Available, UpdateFailureCode.PackageInvalid), (monitor.Observation.Status, monitor.Observation.FailureCode));
        Assert.False(File.Exists(transaction.QueuedPackagePath));
    }
}
