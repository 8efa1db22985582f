/*
 * Verifies a portable installation folder before it is used and returns the verified paths
 * together with the leases opened along the way. Acquire checks that each reserved name is held by
 * the right kind of object and verifies bootstrap.json against the update configuration. It then
 * matches the launcher's length and SHA-256 to the resulting offer and verifies the release folder
 * for the offer's version. The leases move into VerifiedPortableUserBootstrap, which keeps them
 * until it is disposed. On any failure they are disposed at once, in reverse order of acquisition.
 */
using System.IO;
using System.Security.Cryptography;

namespace ProxySwitcher.Core;

public static class PortableUserBootstrap
{
    public static VerifiedPortableUserBootstrap Acquire(string root)
        => Acquire(root, ZipUpdateChannel.CreateConfiguration(), PortableUserFilePolicy.Production);

    internal static VerifiedPortableUserBootstrap Acquire(
        string root,
        UpdateConfiguration configuration,
        PortableUserFilePolicy policy)
    {
        policy.DemandMedium();
        // Trailing separators are trimmed so that C:\Portable\ and C:\Portable give the same root.
        root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        var leases = new List<IDisposable>();
        try
        {
            leases.Add(policy.AcquireRoot(root));
            // A missing name is allowed. An existing releases or .updates must be a directory, and
            // each other name must be a file.
            foreach (string fixedName in new[] { "ProxySwitcher.exe", "bootstrap.json", "current.json",
                "current.backup.json", "releases", ".updates" })
            {
                string path = Path.Combine(root, fixedName);
                ZipArchivePolicy.RejectLinks(path);
                try
                {
                    bool directory = (File.GetAttributes(path) & FileAttributes.Directory) != 0;
                    if (directory != (fixedName is "releases" or ".updates"))
                        throw new InvalidDataException(
                            "Имя служебного файла portable-копии занято другим объектом.");
                }
                catch (FileNotFoundException)
                {
                }
                catch (DirectoryNotFoundException)
                {
                }
            }
            var manifestLease = ZipArchivePolicy.OpenFileLease(Path.Combine(root, "bootstrap.json"), policy);
            leases.Add(manifestLease);
            // Empty or oversized manifests are rejected before the buffer is allocated, so the
            // cast to int works on a bounded length.
            if (manifestLease.Length is < 1 or > ZipReleaseManifest.MaximumManifestBytes)
                throw new InvalidDataException();
            var raw = new byte[(int)manifestLease.Length];
            manifestLease.ReadExactly(raw);
            var offer = ZipReleaseManifest.VerifyInstalled(raw, configuration);
            var launcherLease = ZipArchivePolicy.OpenFileLease(Path.Combine(root, "ProxySwitcher.exe"), policy);
            leases.Add(launcherLease);
            // The offer read from the manifest sets the launcher's expected length and hash, and
            // the hash is compared in constant time.
            if (launcherLease.Length != offer.LauncherLength ||
                !CryptographicOperations.FixedTimeEquals(SHA256.HashData(launcherLease),
                    Convert.FromHexString(offer.LauncherSha256)))
                throw new InvalidDataException();
            if (!offer.Files.Any(file => file.Path == "app/ProxySwitcher.Coordinator.exe"))
                throw new InvalidDataException("В подписанной поставке отсутствует portable-координатор.");
            // The release folder is named by three version parts, so version 1.4.2 maps to
            // releases\1.4.2.
            string releasePath = Path.Combine(root, "releases", offer.Version.ToString(3));
            leases.Add(ZipArchivePolicy.VerifyDirectory(releasePath, offer, true, policy));
            return new(root, Path.Combine(root, "ProxySwitcher.exe"),
                Path.Combine(releasePath, "app", "ProxySwitcher.Coordinator.exe"), offer, leases);
        }
        catch
        {
            // Reverse order releases the release folder lease first and the root lease last.
            for (int index = leases.Count - 1; index >= 0; index--)
                leases[index].Dispose();
            throw;
        }
    }
}

public sealed class VerifiedPortableUserBootstrap : IDisposable
{
    private readonly List<IDisposable> leases;
    private bool disposed;
    public string RootPath { get; }
    public string LauncherPath { get; }
    public string CoordinatorPath { get; }
    public ZipReleaseOffer Offer { get; }
    internal VerifiedPortableUserBootstrap(string root, string launcher, string coordinator,
        ZipReleaseOffer offer, List<IDisposable> leases)
    {
        RootPath = root;
        LauncherPath = launcher;
        CoordinatorPath = coordinator;
        Offer = offer;
        this.leases = leases;
    }
    internal void DemandActive() => ObjectDisposedException.ThrowIf(disposed, this);
    /// <summary>
    /// A second call returns early, so each lease is disposed once, in reverse order. After that,
    /// DemandActive throws ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        if (disposed)
            return;
        disposed = true;
        for (int index = leases.Count - 1; index >= 0; index--)
            leases[index].Dispose();
    }
}
