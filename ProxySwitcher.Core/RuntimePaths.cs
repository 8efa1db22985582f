/*
 * Locates the distribution root from the application's base directory and the engine executable
 * under its engine folder.
 */
namespace ProxySwitcher.Core;

public static class RuntimePaths
{
    public static string DistributionRoot => GetDistributionRoot(AppContext.BaseDirectory);
    public static string EnginePath => Path.Combine(DistributionRoot, "engine", "sing-box.exe");

    /// <summary>
    /// Trimming the trailing separator lets GetFileName see the last folder, so C:\X\app\ yields
    /// C:\X while C:\X stays C:\X.
    /// </summary>
    internal static string GetDistributionRoot(string applicationDirectory)
    {
        var current = Path.TrimEndingDirectorySeparator(Path.GetFullPath(applicationDirectory));
        return Path.GetFileName(current).Equals("app", StringComparison.OrdinalIgnoreCase)
            ? Directory.GetParent(current)!.FullName
            : current;
    }
}
