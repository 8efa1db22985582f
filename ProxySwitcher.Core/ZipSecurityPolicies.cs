namespace ProxySwitcher.Core;

/// <summary>How a ZIP copy's root folder is taken before any file in it is used.</summary>
internal interface IZipSecurityPolicy
{
    /// <summary>Leases the root folder; the lease is released on Dispose.</summary>
    IDisposable AcquireRoot(string root);
}

/// <summary>
/// File changes made by the policy itself rather than directly, each on a name inside a folder
/// that is no link.
/// </summary>
internal interface IZipRelativeFilePolicy
{
    /// <summary>Puts temporary in place of target; the old target becomes backup when given.</summary>
    void Replace(string temporary, string target, string? backup);
    void CreateDirectory(string path);
    void Move(string source, string target, bool overwrite, bool directory);
    void DeleteFile(string path);
}

internal static class ZipRootSecurity
{
    /// <summary>The root of an unpacked ZIP copy is leased so that it cannot be moved or deleted.</summary>
    internal static IZipSecurityPolicy ProductionPolicy { get; } = new RootPolicy();

    private sealed class RootPolicy : IZipSecurityPolicy
    {
        public IDisposable AcquireRoot(string root) => ZipArchivePolicy.LeaseDirectory(root, this);
    }
}

/// <summary>
/// The policy of a user's portable copy: only a medium-integrity process of a standard user takes
/// the root, and every change is made on a name whose folder is checked for links first.
/// </summary>
internal sealed class PortableUserFilePolicy : IZipSecurityPolicy, IZipRelativeFilePolicy
{
    public static PortableUserFilePolicy Production { get; } = new();

    private PortableUserFilePolicy() { }

    /// <summary>Token integrity has no .NET call outside Windows, so the demand runs there only.</summary>
    public void DemandMedium()
    {
        if (OperatingSystem.IsWindows()) PortableUserToken.Current().DemandMedium();
    }

    public IDisposable AcquireRoot(string root)
    {
        DemandMedium();
        return ZipArchivePolicy.LeaseDirectory(root, this);
    }

    /// <summary>An exclusive gate file with one link; the caller checks that it is empty.</summary>
    public FileStream OpenGate(string path)
    {
        RequirePlainFolder(path);
        var gate = ZipArchivePolicy.OpenExclusiveGate(path, this);
        try
        {
            ZipArchivePolicy.VerifySingleLink(gate.SafeFileHandle);
            return gate;
        }
        catch
        {
            gate.Dispose();
            throw;
        }
    }

    public FileStream CreateNew(string path)
    {
        RequirePlainFolder(path);
        return ZipArchivePolicy.CreateNewFileLease(path, this);
    }

    public void CreateDirectory(string path)
    {
        RequirePlainFolder(path);
        ZipArchivePolicy.RejectLinks(path);
        Directory.CreateDirectory(path);
    }

    public void Move(string source, string target, bool overwrite, bool directory)
    {
        RequirePlainFolder(source);
        RequirePlainFolder(target);
        ZipArchivePolicy.RejectLinks(source);
        ZipArchivePolicy.RejectLinks(target);
        if (directory)
        {
            // A folder is never moved over another one.
            if (overwrite) throw new IOException("Папку нельзя заменить перемещением.");
            Directory.Move(source, target);
        }
        else File.Move(source, target, overwrite);
    }

    public void DeleteFile(string path)
    {
        RequirePlainFolder(path);
        ZipArchivePolicy.RejectLinks(path);
        File.Delete(path);
    }

    public void Replace(string temporary, string target, string? backup)
    {
        RequirePlainFolder(temporary);
        RequirePlainFolder(target);
        ZipArchivePolicy.RejectLinks(temporary);
        ZipArchivePolicy.RejectLinks(target);
        if (backup is not null)
        {
            RequirePlainFolder(backup);
            ZipArchivePolicy.RejectLinks(backup);
        }
        ZipUpdateTransaction.ReplaceFile(temporary, target, backup, this);
    }

    private static void RequirePlainFolder(string path) =>
        ZipArchivePolicy.RejectLinks(Path.GetDirectoryName(Path.GetFullPath(path))!);
}
