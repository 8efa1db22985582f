/*
 * Guards the version chain between ZIP generations against the signed bootstrap that is already
 * installed. An ordinary update must raise the version and keep the launcher identical. A manual
 * migration must raise the version, change the launcher and move to a different HTTPS manifest
 * address under the same host and port.
 */
namespace ProxySwitcher.Core;

public static class ZipLauncherCompatibility
{
    public static ZipReleaseOffer RequireCompatible(ReadOnlyMemory<byte> previousBootstrap,
        UpdateConfiguration configuration, Version version, long launcherLength,
        string launcherSha256)
    {
        // The returned offer is the previous, already verified one, not an offer for the new
        // release.
        var previous = ZipReleaseManifest.VerifyInstalled(previousBootstrap, configuration);
        if (version <= previous.Version)
            throw new InvalidDataException("Новый ZIP-выпуск должен иметь более высокую версию, чем проверенный bootstrap.");
        // The hash is compared as an exact string, so the same digest in uppercase hex counts as a
        // change.
        if (launcherLength != previous.LauncherLength ||
            launcherSha256 != previous.LauncherSha256)
            throw new InvalidDataException(
                "Постоянный launcher изменился. Обычное ZIP-обновление несовместимо; нужен новый полный ZIP и отдельный канал поколения.");
        return previous;
    }

    // Release 0.5.0 is the first out-of-package ZIP generation.  All later versions must use
    // the compatible path above; this method is intentionally not reusable for them.
    public static void RequireInitialBootstrap(Version version)
    {
        if (version != new Version(0, 5, 0))
            throw new InvalidDataException("Первичный bootstrap разрешён только для ещё не опубликованного первого поколения 0.5.0.");
    }

    public static ZipReleaseOffer RequireManualMigration(ReadOnlyMemory<byte> previousBootstrap,
        UpdateConfiguration previousConfiguration, Version version, long launcherLength,
        string launcherSha256, Uri newCompiledManifestAddress)
    {
        var previous = ZipReleaseManifest.VerifyInstalled(previousBootstrap, previousConfiguration);
        var oldAddress = previousConfiguration.ManifestUri;
        // The new address may differ only in path, and that path must still end with the same
        // portable manifest suffix. For example, moving the manifest from one generation folder to
        // another on the same host and port passes, while any query string fails.
        if (version <= previous.Version || launcherLength <= 0 ||
            (launcherLength == previous.LauncherLength && launcherSha256 == previous.LauncherSha256) ||
            !newCompiledManifestAddress.IsAbsoluteUri ||
            newCompiledManifestAddress.Scheme != Uri.UriSchemeHttps ||
            newCompiledManifestAddress.IdnHost != oldAddress.IdnHost ||
            newCompiledManifestAddress.Port != oldAddress.Port ||
            newCompiledManifestAddress.UserInfo.Length != 0 ||
            newCompiledManifestAddress.Query.Length != 0 ||
            newCompiledManifestAddress.Fragment.Length != 0 ||
            newCompiledManifestAddress == oldAddress ||
            !newCompiledManifestAddress.AbsolutePath.EndsWith(
                "/portable/stable.json", StringComparison.Ordinal))
            throw new InvalidDataException(
                "Миграция launcher требует большей версии, нового полного ZIP и другого скомпилированного HTTPS-канала того же издателя.");
        return previous;
    }
}

/// <summary>
/// Derives from IOException, so handlers catching IOException also catch a busy ZIP folder.
/// </summary>
public sealed class ZipOperationBusyException : IOException
{
    public ZipOperationBusyException() : base("Папка ZIP-копии занята другой операцией.") { }
}
