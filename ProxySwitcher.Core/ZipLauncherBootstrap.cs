/*
 * Checks that a portable ZIP copy's folder is intact before the launcher inside it is used, and
 * returns a handle that holds the folder locked until disposed. Acquire normalizes the root path
 * and refuses network and drive-root paths. It then takes security leases on the root and its
 * directory chain, and rejects any entry outside a fixed whitelist. Next it verifies the signed
 * bootstrap.json and checks ProxySwitcher.exe's length and SHA-256 against it. Every lease taken
 * is released in reverse order: on failure at once, on success when the returned
 * VerifiedZipLauncher is disposed.
 */
using System.Security.Cryptography;

namespace ProxySwitcher.Core;

public static class ZipLauncherBootstrap
{
    public static VerifiedZipLauncher Acquire(string root)
    {
        return Acquire(root, ZipUpdateChannel.CreateConfiguration(),
            ZipRootSecurity.ProductionPolicy);
    }
    internal static VerifiedZipLauncher Acquire(string root, UpdateConfiguration configuration,
        IZipSecurityPolicy security)
    {
        root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        // Rejects paths starting with two backslashes and bare volume roots.
        // TrimEndingDirectorySeparator leaves "C:\" unchanged, so it equals its own path root and
        // fails.
        if (root.StartsWith(@"\\", StringComparison.Ordinal) || root == Path.GetPathRoot(root))
            throw new IOException();
        ZipArchivePolicy.VerifyLocalRoot(root);

        var leases = new List<IDisposable>();
        try
        {
            leases.Add(security.AcquireRoot(root));
            leases.Add(ZipArchivePolicy.LeaseDirectoryChain(root, security));
            var allowed = new HashSet<string>(StringComparer.Ordinal)
            {
                "ProxySwitcher.exe",
                "bootstrap.json",
                "current.json",
                "current.backup.json",
                "README.txt",
                "THIRD-PARTY-NOTICES.txt"
            };
            foreach (var entry in Directory.EnumerateFileSystemEntries(root))
            {
                ZipArchivePolicy.RejectLinks(entry);
                var name = Path.GetFileName(entry);
                // Only two subdirectory names and the six listed file names are accepted. Both
                // comparisons are case-sensitive, so "readme.txt" is rejected.
                bool bad = (File.GetAttributes(entry) & FileAttributes.Directory) != 0
                    ? name is not ("releases" or ".updates")
                    : !allowed.Contains(name);
                if (bad)
                    throw new IOException(
                        "Папка ZIP-копии содержит посторонние файлы. Используйте отдельную папку приложения.");
            }
            var bootstrapPath = Path.Combine(root, "bootstrap.json");
            var bootstrapFile = ZipArchivePolicy.OpenFileLease(bootstrapPath, security);
            leases.Add(bootstrapFile);
            var length = bootstrapFile.Length;
            // The size is bounded before allocating, so the checked int cast cannot overflow at 2
            // MiB.
            if (length is < 1 or > ZipReleaseManifest.MaximumManifestBytes)
                throw new IOException();
            var bytes = new byte[checked((int)length)];
            bootstrapFile.ReadExactly(bytes);
            // VerifyInstalled skips the freshness check, so an expired but correctly signed
            // bootstrap still passes.
            var offer = ZipReleaseManifest.VerifyInstalled(bytes, configuration);
            var launcher = Path.Combine(root, "ProxySwitcher.exe");
            var launcherFile = ZipArchivePolicy.OpenFileLease(launcher, security);
            leases.Add(launcherFile);
            if (launcherFile.Length != offer.LauncherLength || !CryptographicOperations.FixedTimeEquals(
                SHA256.HashData(launcherFile), Convert.FromHexString(offer.LauncherSha256)))
                throw new IOException();
            // The leases list is captured by the release action. Ownership passes to the returned
            // object, and the files stay open until it is disposed.
            return new VerifiedZipLauncher(root, launcher, () =>
            {
                for (int i = leases.Count - 1; i >= 0; i--) leases[i].Dispose();
            });
        }
        catch
        {
            for (int i = leases.Count - 1; i >= 0; i--) leases[i].Dispose();
            throw;
        }
    }
}

public sealed class VerifiedZipLauncher : IDisposable
{
    private readonly Action release;
    private bool disposed;

    public string RootPath { get; }
    public string LauncherPath { get; }

    internal VerifiedZipLauncher(string root, string launcher, Action release)
    {
        RootPath = root; LauncherPath = launcher; this.release = release;
    }

    public void Dispose()
    {
        // Dispose is idempotent, so the release action runs at most once.
        if (disposed) return;
        disposed = true;
        release();
    }
}
