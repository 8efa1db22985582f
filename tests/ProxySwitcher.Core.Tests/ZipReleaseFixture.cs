/*
 * Builds a portable ZIP copy of the program in a temporary folder and signs releases for it with a
 * per-fixture P-256 key. Release writes a ZIP package in memory and a signed manifest that lists
 * each file's length and SHA-256, along with the package and the launcher. Install lays out a
 * committed copy on disk from such a release. Transaction, Offer and QueueAsync then run the
 * update code against that copy. Dispose deletes the key and the whole temporary root.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ProxySwitcher.Core;

namespace ProxySwitcher.Core.Tests;

/// <summary>
/// A portable ZIP copy in a temporary folder, with releases signed by a test key for a manifest
/// address on loopback.
/// </summary>
internal sealed class ZipReleaseFixture : IDisposable
{
    /// <summary>
    /// The launcher's bytes, which Install writes as ProxySwitcher.exe and the manifest describes
    /// by length and hash.
    /// </summary>
    public static readonly byte[] Launcher = "launcher"u8.ToArray();
    /// <summary>
    /// The nine files every release holds, relative to the release folder.
    /// </summary>
    private static readonly string[] Required =
    [
        "app/ProxySwitcher.exe", "app/ProxySwitcher.Coordinator.exe", "app/ProxySwitcher.Broker.exe",
        "app/D3DCompiler_47_cor3.dll", "app/PenImc_cor3.dll", "app/PresentationNative_cor3.dll",
        "app/vcruntime140_cor3.dll", "app/wpfgfx_cor3.dll", "engine/sing-box.exe"
    ];
    /// <summary>
    /// Each fixture has its own key, so a manifest signed by one fixture fails verification under
    /// another fixture's configuration.
    /// </summary>
    private readonly ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    public string Root { get; } = Directory.CreateTempSubdirectory("zip-copy-").FullName;
    public UpdateConfiguration Configuration { get; }

    public ZipReleaseFixture(string address = "https://127.0.0.1/g2/portable/stable.json") =>
        Configuration = new(new Uri(address), key.ExportSubjectPublicKeyInfoPem());

    /// <summary>
    /// Each file's content is its path, a space and the version, so the same path has different
    /// bytes and hashes in each version.
    /// </summary>
    public static Dictionary<string, byte[]> Files(string version) =>
        Required.ToDictionary(path => path, path => Encoding.UTF8.GetBytes(path + " " + version));

    /// <summary>
    /// A signed manifest listing <paramref name="listed"/> and its package, which holds
    /// <paramref name="packed"/> (by default the listed files).
    /// </summary>
    public (byte[] Envelope, byte[] Package) Release(string version, Dictionary<string, byte[]>? listed = null,
        Dictionary<string, byte[]>? packed = null, int publishedDaysAgo = 0)
    {
        // By default the package holds exactly what the manifest lists; tests pass packed or
        // listed to make the two disagree.
        listed ??= Files(version);
        using var zip = new MemoryStream();
        // The archive is opened with leaveOpen and closed before ToArray, so its central directory
        // is written into the stream before the bytes are copied.
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            foreach (var (path, bytes) in packed ?? listed)
            {
                // A fixed time, so that two builds of one release are the same bytes.
                var entry = archive.CreateEntry(path);
                entry.LastWriteTime = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
                using (var stream = entry.Open()) stream.Write(bytes);
            }
        var package = zip.ToArray();
        string Utc(DateTimeOffset value) => value.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        // Published one hour before now, less the given days, and expiring 30 days after that;
        // with 31 days ago the manifest expired one day and one hour ago.
        var published = DateTimeOffset.UtcNow.AddDays(-publishedDaysAgo).AddHours(-1);
        var payload = JsonSerializer.SerializeToUtf8Bytes(new
        {
            schemaVersion = 2, product = "ProxySwitcher", channel = ZipUpdateChannel.ChannelName, platform = "win-x64",
            version, publishedUtc = Utc(published), expiresUtc = Utc(published.AddDays(30)),
            package = new { path = $"packages/ProxySwitcher-{version}-win-x64.zip", length = package.LongLength, sha256 = Hex(package) },
            files = listed.Select(file => new { path = file.Key, length = file.Value.LongLength, sha256 = Hex(file.Value) }),
            launcher = new { length = Launcher.LongLength, sha256 = Hex(Launcher) }
        });
        // Returns the signed envelope together with the package bytes that the manifest's hash and
        // length describe.
        return (LoopbackHttpsServer.Envelope(key, payload), package);
    }

    /// <summary>
    /// Despite its name, returns the lowercase hex of the SHA-256 digest of the bytes, not the
    /// bytes themselves.
    /// </summary>
    public static string Hex(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>Lays out the launcher, bootstrap.json and releases/version, then commits it.</summary>
    public void Install(string version)
    {
        // The same envelope serves as bootstrap.json at the root and as release.json in the
        // release folder.
        var (envelope, _) = Release(version);
        File.WriteAllBytes(Path.Combine(Root, "ProxySwitcher.exe"), Launcher);
        File.WriteAllBytes(Path.Combine(Root, "bootstrap.json"), envelope);
        var release = Path.Combine(Root, "releases", version);
        foreach (var (path, bytes) in Files(version))
        {
            var file = Path.Combine(release, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllBytes(file, bytes);
        }
        File.WriteAllBytes(Path.Combine(release, "release.json"), envelope);
        // Only after all files are in place is the version recorded as current through a fresh
        // transaction.
        Transaction().InitializeCurrent(Version.Parse(version));
    }

    /// <summary>
    /// userPolicy selects which file policy the transaction checks the copy with.
    /// </summary>
    public ZipUpdateTransaction Transaction(bool userPolicy = true) => new(Root, Configuration, () => DateTimeOffset.UtcNow,
        null, null, userPolicy ? PortableUserFilePolicy.Production : ZipRootSecurity.ProductionPolicy);

    /// <summary>
    /// Verifies against the current clock, so an expired manifest throws here.
    /// </summary>
    public ZipReleaseOffer Offer(byte[] envelope) => ZipReleaseManifest.Verify(envelope, Configuration, DateTimeOffset.UtcNow);

    /// <summary>Queues the package of a signed release through the transaction.</summary>
    public async Task<ZipReleaseOffer> QueueAsync(ZipUpdateTransaction transaction, (byte[] Envelope, byte[] Package) release)
    {
        var offer = Offer(release.Envelope);
        await transaction.QueueAsync(new MemoryStream(release.Package), offer, CancellationToken.None);
        return offer;
    }

    /// <summary>
    /// Path of a file in the .updates folder under the root.
    /// </summary>
    public string UpdatesFile(string name) => Path.Combine(Root, ".updates", name);

    public void Dispose()
    {
        key.Dispose();
        Directory.Delete(Root, true);
    }
}
