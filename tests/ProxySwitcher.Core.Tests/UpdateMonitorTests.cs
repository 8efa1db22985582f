/*
 * Tests that the update monitor offers a release only when it is newer and signed with the channel
 * key, and keeps a downloaded installer only when it matches the signed hash. Publish writes a
 * signed manifest and the installer into a loopback HTTPS server's file table. Monitor builds a
 * client against that server with the publisher's public key, and CheckAsync must run before
 * DownloadAsync. Each test gets its own server, key and cache folder, and Dispose removes the
 * cache folder.
 */
using System.Security.Cryptography;
using System.Text.Json;
using ProxySwitcher.Core;

namespace ProxySwitcher.Core.Tests;

public sealed class UpdateMonitorTests : IDisposable
{
    /// <summary>
    /// One random 300,000-byte installer shared by all tests; only the hash written into the
    /// manifest changes between cases.
    /// </summary>
    private static readonly byte[] Installer = RandomNumberGenerator.GetBytes(300_000);
    private readonly LoopbackHttpsServer server = new();
    private readonly ECDsa publisher = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly string cache = Directory.CreateTempSubdirectory("ps-update-cache-").FullName;

    /// <summary>The installed build reports four parts, as the program's assembly version does.</summary>
    private UpdateMonitor Monitor() => new(new Version(1, 1, 4, 0),
        new UpdateClient(new UpdateConfiguration(server.Address("channel/stable.json"), publisher.ExportSubjectPublicKeyInfoPem()), server.Handler()),
        TimeSpan.FromHours(1));

    /// <summary>
    /// The manifest always states the real installer length, but its sha256 is taken from hashed,
    /// so passing other bytes produces a validly signed manifest whose hash the served installer
    /// does not match.
    /// </summary>
    private void Publish(string version, ECDsa signer, byte[] hashed)
    {
        var now = DateTime.UtcNow;
        // publishedUtc is one minute in the past and expiresUtc seven days ahead, so the manifest
        // is within its valid window when the check runs.
        var payload = JsonSerializer.SerializeToUtf8Bytes(new
        {
            schemaVersion = 1,
            product = "ProxySwitcher",
            version,
            publishedUtc = now.AddMinutes(-1).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"),
            expiresUtc = now.AddDays(7).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"),
            installer = new { path = "setup.exe", length = Installer.Length, sha256 = ZipReleaseFixture.Hex(hashed) }
        });
        // Both entries are replaced while holding the lock on server.Files.
        lock (server.Files)
        {
            server.Files["channel/stable.json"] = LoopbackHttpsServer.Envelope(signer, payload);
            server.Files["channel/setup.exe"] = Installer;
        }
    }

    [Theory]
    [InlineData("1.2.0", true, UpdateStatus.Available)]
    [InlineData("1.1.4", true, UpdateStatus.Current)]
    [InlineData("1.2.0", false, UpdateStatus.Failed)]
    public async Task CheckOffersOnlyANewerVersionSignedWithTheChannelKey(string version, bool channelKey, UpdateStatus expected)
    {
        using var stranger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        Publish(version, channelKey ? publisher : stranger, Installer);
        using var monitor = Monitor();

        await monitor.CheckAsync();

        Assert.Equal(expected, monitor.Observation.Status);
        // AvailableVersion is set only for Available and stays null for Current and Failed.
        Assert.Equal(expected == UpdateStatus.Available ? new Version(version) : null, monitor.Observation.AvailableVersion);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task DownloadKeepsOnlyAnInstallerMatchingTheSignedHash(bool hashMatches)
    {
        // On the failing case the manifest carries the hash of three bytes, while the server still
        // serves the real installer.
        Publish("1.2.0", publisher, hashMatches ? Installer : [1, 2, 3]);
        using var monitor = Monitor();
        await monitor.CheckAsync();

        using var package = await monitor.DownloadAsync(new UpdatePackageCache(cache));

        var written = Directory.GetFiles(cache);
        if (hashMatches)
        {
            Assert.NotNull(package);
            Assert.Equal(UpdateStatus.Ready, monitor.Observation.Status);
            Assert.Equal(Installer, File.ReadAllBytes(Assert.Single(written)));
        }
        else
        {
            // A rejected download returns no package, leaves the status at Available and writes
            // nothing to the cache folder.
            Assert.Null(package);
            Assert.Equal(UpdateStatus.Available, monitor.Observation.Status);
            Assert.Empty(written);
        }
    }

    public void Dispose()
    {
        server.Dispose();
        publisher.Dispose();
        // Deletes the cache folder and everything downloaded into it.
        Directory.Delete(cache, true);
    }
}
