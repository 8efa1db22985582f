/*
 * Parses and verifies a signed ZIP release manifest and turns it into a ZipReleaseOffer. The
 * envelope holds base64 payload and signature fields. The signature is checked with the configured
 * ECDSA key before the payload JSON is read. The payload must then have exactly the expected
 * properties, matching product, channel and platform, a bounded validity window, a package path
 * derived from the version, and a file list with size, hash, duplicate and nesting limits. Verify
 * enforces the time window against now, while VerifyInstalled accepts expired manifests.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ProxySwitcher.Core;

public sealed record ZipReleaseFile(string Path, long Length, string Sha256);

public sealed class ZipReleaseOffer
{
    public Version Version { get; }
    public Uri PackageUri { get; }
    public long Length { get; }
    public string Sha256 { get; }
    public DateTimeOffset ExpiresUtc { get; }
    public long LauncherLength { get; }
    public string LauncherSha256 { get; }
    public IReadOnlyList<ZipReleaseFile> Files { get; }
    public ReadOnlyMemory<byte> EnvelopeBytes { get; }
    public long ExpandedLength { get; }

    internal ZipReleaseOffer(Version version, Uri packageUri, long length,
        string hash, DateTimeOffset expires, IEnumerable<ZipReleaseFile> files,
        ReadOnlyMemory<byte> envelope, long launcherLength, string launcherSha256)
    {
        Version = version; PackageUri = packageUri; Length = length; Sha256 = hash;
        ExpiresUtc = expires; Files = new ReadOnlyCollection<ZipReleaseFile>(files.ToArray());
        // Both the file list and the envelope bytes are copied. ExpandedLength is the sum of all
        // file lengths, which verification keeps at or below 1 GiB.
        EnvelopeBytes = envelope.ToArray(); ExpandedLength = Files.Sum(static file => file.Length);
        LauncherLength = launcherLength; LauncherSha256 = launcherSha256;
    }
}

public static class ZipReleaseManifest
{
    public const int MaximumManifestBytes = 2 * 1024 * 1024;
    public const long MaximumPackageBytes = 512L * 1024 * 1024;
    public const long MaximumExpandedBytes = 1024L * 1024 * 1024;
    public const long MaximumFileBytes = 512L * 1024 * 1024;
    public const int MaximumFiles = 4_096;
    internal static readonly Regex ReleaseVersion = new(
        @"\A(0|[1-9][0-9]{0,3})\.(0|[1-9][0-9]{0,3})\.(0|[1-9][0-9]{0,3})\z",
        RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
    /// <summary>
    /// Only lowercase hex is accepted, so hashes compare consistently as strings elsewhere.
    /// </summary>
    internal static readonly Regex Hash = new("\\A[a-f0-9]{64}\\z",
        RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

    public static ZipReleaseOffer Verify(ReadOnlyMemory<byte> envelopeBytes,
        UpdateConfiguration configuration, DateTimeOffset now) =>
        VerifyCore(envelopeBytes, configuration, now, requireFresh: true);

    public static ZipReleaseOffer VerifyInstalled(ReadOnlyMemory<byte> envelopeBytes,
        UpdateConfiguration configuration) =>
        VerifyCore(envelopeBytes, configuration, DateTimeOffset.UtcNow, requireFresh: false);

    private static ZipReleaseOffer VerifyCore(ReadOnlyMemory<byte> envelopeBytes,
        UpdateConfiguration configuration, DateTimeOffset now, bool requireFresh)
    {
        if (envelopeBytes.Length is > MaximumManifestBytes or 0)
            throw Invalid();
        if (!configuration.ManifestUri.AbsolutePath.EndsWith(
            "/portable/stable.json", StringComparison.Ordinal))
            throw Invalid();
        // Depth 2 allows only a flat object of scalar values at the outer layer.
        using var envelope = JsonDocument.Parse(envelopeBytes,
            new JsonDocumentOptions { MaxDepth = 2 });
        RequireProperties(envelope.RootElement, "payload", "signature");
        var payload = Convert.FromBase64String(Text(envelope.RootElement, "payload", 1_433_600));
        var signature = Convert.FromBase64String(Text(envelope.RootElement, "signature", 128));
        // A 64-byte signature is the IEEE P1363 layout: r and s concatenated in fixed width.
        if (payload.Length is > 1_048_576 or 0 || signature.Length != 64)
            throw Invalid();
        using var publisher = ECDsa.Create();
        publisher.ImportFromPem(configuration.PublisherPublicKeyPem);
        // The signature covers the raw payload bytes, so the payload JSON is parsed only after it
        // verifies.
        if (!publisher.VerifyData(payload, signature, HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation)) throw Invalid();
        using var document = JsonDocument.Parse(payload,
            new JsonDocumentOptions { MaxDepth = 5 });
        var manifest = document.RootElement;
        RequireProperties(manifest, "schemaVersion", "product", "channel", "platform",
            "version", "publishedUtc", "expiresUtc", "package", "files", "launcher");
        if (!manifest.GetProperty("schemaVersion").TryGetInt32(out int schemaVersion) ||
            schemaVersion != 2 ||
            Text(manifest, "product", 32) != "ProxySwitcher" ||
            Text(manifest, "channel", 32) != ZipUpdateChannel.ChannelName ||
            Text(manifest, "platform", 16) != "win-x64")
            throw Invalid();
        var versionText = Text(manifest, "version", 16);
        var version = ParseVersion(versionText);
        // The window must be positive and at most 90 days. With requireFresh, up to five minutes
        // of clock skew is tolerated for publishedUtc, and an expiry equal to now already fails.
        if (!TryUtc(Text(manifest, "publishedUtc", 40), out var published) ||
            !TryUtc(Text(manifest, "expiresUtc", 40), out var expires) ||
            expires <= published || expires - published > TimeSpan.FromDays(90) ||
            (requireFresh && (published > now.AddMinutes(5) || expires <= now)))
            throw Invalid();

        var package = manifest.GetProperty("package");
        RequireProperties(package, "path", "length", "sha256");
        var packagePath = Text(package, "path", 120);
        // The path is fixed by the version text. For example, "1.2.3" requires
        // "packages/ProxySwitcher-1.2.3-win-x64.zip".
        if (packagePath != "packages/ProxySwitcher-" + versionText + "-win-x64.zip" ||
            !package.GetProperty("length").TryGetInt64(out long length) ||
            length is <= 0 or > MaximumPackageBytes)
            throw Invalid();
        var hash = Text(package, "sha256", 64);
        if (!Hash.IsMatch(hash)) throw Invalid();
        // The path is resolved relative to the manifest address, which ends in
        // "/portable/stable.json". The package therefore lands under that "/portable/" folder, and
        // it is rechecked to stay on the same HTTPS host and port.
        var packageUri = new Uri(configuration.ManifestUri, packagePath);
        if (packageUri.Scheme != Uri.UriSchemeHttps ||
            packageUri.IdnHost != configuration.ManifestUri.IdnHost ||
            packageUri.Port != configuration.ManifestUri.Port)
            throw Invalid();
        var launcherElement = manifest.GetProperty("launcher");
        RequireProperties(launcherElement, "length", "sha256");
        if (!launcherElement.GetProperty("length").TryGetInt64(out long launcherLength) ||
            launcherLength is <= 0 or > MaximumPackageBytes)
            throw Invalid();
        var launcherHash = Text(launcherElement, "sha256", 64);
        if (!Hash.IsMatch(launcherHash)) throw Invalid();

        var filesElement = manifest.GetProperty("files");
        if (filesElement.ValueKind != JsonValueKind.Array ||
            filesElement.GetArrayLength() is < 2 or > MaximumFiles)
            throw Invalid();
        var files = new List<ZipReleaseFile>();
        // Duplicates are found ignoring case, so "app/A.dll" and "APP/a.dll" conflict.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long expanded = 0;
        foreach (var file in filesElement.EnumerateArray())
        {
            RequireProperties(file, "path", "length", "sha256");
            var path = Text(file, "path", 240);
            ZipArchivePolicy.ValidatePath(path);
            if (!paths.Add(path) || !file.GetProperty("length").TryGetInt64(out long fileLength) ||
                fileLength is < 0 or > MaximumFileBytes)
                throw Invalid();
            var fileHash = Text(file, "sha256", 64);
            // The running total is checked after each addition. Each file is at most 512 MiB, so
            // the sum cannot overflow before the 1 GiB limit trips.
            if (!Hash.IsMatch(fileHash) ||
                (expanded += fileLength) > MaximumExpandedBytes)
                throw Invalid();
            files.Add(new ZipReleaseFile(path, fileLength, fileHash));
        }
        // Each listed file must appear, matched by exact case, with a nonzero length.
        foreach (var required in new[]
        {
            "app/ProxySwitcher.exe", "app/ProxySwitcher.Coordinator.exe",
            "app/ProxySwitcher.Broker.exe", "app/D3DCompiler_47_cor3.dll",
            "app/PenImc_cor3.dll", "app/PresentationNative_cor3.dll",
            "app/vcruntime140_cor3.dll", "app/wpfgfx_cor3.dll", "engine/sing-box.exe"
        })
            if (!files.Any(file => file.Path == required && file.Length > 0))
                throw Invalid();
        // Rejects any path that is also a parent folder of another entry. For "app/x.exe", the
        // loop tests "app", so a file named "app" fails.
        foreach (var path in paths)
        {
            int directory = path.LastIndexOf('/');
            while (directory >= 0)
            {
                if (paths.Contains(path[..directory])) throw Invalid();
                directory = path.LastIndexOf('/', directory - 1);
            }
        }
        return new ZipReleaseOffer(version, packageUri, length, hash, expires, files,
            envelopeBytes, launcherLength, launcherHash);
    }

    public static Version ParseVersion(string text)
    {
        if (!ReleaseVersion.IsMatch(text)) throw Invalid();
        return Version.Parse(text);
    }

    /// <summary>
    /// Only second-precision timestamps with a literal Z are accepted, and they are read as UTC.
    /// </summary>
    internal static bool TryUtc(string text, out DateTimeOffset value) =>
        DateTimeOffset.TryParseExact(text, "yyyy-MM-dd'T'HH:mm:ss'Z'",
            CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out value);

    /// <summary>
    /// The callers check properties with RequireProperties before reading, so the name is present
    /// here. The length limit counts UTF-16 characters.
    /// </summary>
    internal static string Text(JsonElement root, string name, int maximum)
    {
        var value = root.GetProperty(name);
        if (value.ValueKind != JsonValueKind.String ||
            value.GetString() is not { Length: var length } text ||
            length > maximum) throw Invalid();
        return text;
    }

    /// <summary>
    /// Requires an object with exactly the expected names: no extras and no duplicates. The count
    /// check catches any missing name. For example, expected {a,b} with actual {a} fails on the
    /// count.
    /// </summary>
    internal static void RequireProperties(JsonElement value, params string[] expected)
    {
        if (value.ValueKind != JsonValueKind.Object) throw Invalid();
        var actual = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in value.EnumerateObject())
            if (!actual.Add(property.Name) || !expected.Contains(property.Name,
                StringComparer.Ordinal)) throw Invalid();
        if (actual.Count != expected.Length) throw Invalid();
    }

    /// <summary>
    /// The same message is used for every rejection, so the cause is not reported.
    /// </summary>
    private static InvalidDataException Invalid() =>
        new("ZIP-обновление отклонено: неверная подпись или описание выпуска.");
}
