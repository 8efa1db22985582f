/*
 * Checks how ReleaseChangelog builds display entries from its built-in list and from a signed
 * remote changelog. Each test starts and ends by clearing the process-wide remote entries, so a
 * remote list cached by one test does not change another test's display. In the remote case,
 * LoopbackHttpsServer serves a signed envelope, and the changelog is accepted only when the key
 * passed in matches the signer.
 */
using System.Security.Cryptography;
using ProxySwitcher.Core;

namespace ProxySwitcher.Core.Tests;

/// <summary>ReleaseChangelog keeps process-wide remote entries: tests touching them share this collection.</summary>
[Collection(nameof(ReleaseChangelog))]
public sealed class ReleaseChangelogTests : IDisposable
{
    public ReleaseChangelogTests() => ReleaseChangelog.ClearRemoteEntriesForTest();

    [Fact]
    public void DisplayEntriesMarkTheInstalledVersionAndANewerOffer()
    {
        var entries = ReleaseChangelog.GetDisplayEntries(new Version(1, 1, 4, 0), new Version(1, 2, 0));

        Assert.Equal(["1.2.0", "1.0.2", "1.0", "0.8.0"], entries.Select(entry => entry.Version));
        Assert.True(entries[0].IsAvailableUpdate);
        Assert.Equal("1.0.2", Assert.Single(entries, entry => entry.IsInstalledVersion).Version);
        Assert.Single(entries, entry => entry.IsAvailableUpdate);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task RemoteChangelogIsCachedOnlyWhenSignedWithTheGivenKey(bool sameKey)
    {
        using var server = new LoopbackHttpsServer();
        using var publisher = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var stranger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var remote = new ReleaseChangelogEntry("2.0", "Новый выпуск", true,
            [new ReleaseChangelogSection("Сеть", ["Исправлено переподключение."])], "7.7.7");
        // The payload places the remote 2.0 entry, whose last field is 7.7.7, in front of the
        // built-in entries. It is signed either with the publisher's key or with an unrelated one.
        server.Files["g2/changelog-v2.json"] = LoopbackHttpsServer.Envelope(sameKey ? publisher : stranger,
            ReleaseChangelog.SerializeUnsignedPayload(DateTimeOffset.UtcNow, [remote, .. ReleaseChangelog.Entries]));
        using var handler = server.Handler();

        // Only the publisher's public key is passed, so a file signed by the other key is rejected
        // and nothing is cached.
        var cached = await ReleaseChangelog.FetchAndCacheRemoteAsync(
            server.Address("g2/changelog-v2.json"), publisher.ExportSubjectPublicKeyInfoPem(), handler);

        Assert.Equal(sameKey, cached);
        // With the entry cached, version 7.7.7 is displayed as 2.0, through the entry's 7.7.7
        // field. Without it, the plain number is shown.
        Assert.Equal(sameKey ? "2.0" : "7.7.7", AppVersionInfo.FormatForDisplay(new Version(7, 7, 7)));
        var newest = ReleaseChangelog.GetDisplayEntries(new Version(7, 7, 7))[0];
        Assert.Equal(sameKey, newest.IsInstalledVersion && newest.Sections[0].Items[0] == "Исправлено переподключение.");
    }

    public void Dispose() => ReleaseChangelog.ClearRemoteEntriesForTest();
}
