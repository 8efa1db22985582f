using System.Text.Json;
using System.Text.Json.Nodes;

namespace ProxySwitcher.Core;

/// <summary>
/// The window's choices in ui.json: dark theme, always minimise to the tray and whole-PC mode, all
/// false until saved. A save keeps the file's other keys; one that fails throws and leaves the
/// file as it was.
/// </summary>
public sealed class UiPreferencesStore
{
    private readonly string directory;
    private readonly string path;

    public UiPreferencesStore(string? directory = null)
    {
        this.directory = Path.GetFullPath(directory ?? Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "ProxySwitcher", "preferences"));
        path = Path.Combine(this.directory, "ui.json");
    }

    public bool LoadDarkTheme() => Read("darkTheme") ?? false;
    public bool LoadAlwaysMinimizeToTray() => Read("alwaysMinimizeToTray") ?? false;
    public bool LoadProxyAllPc() => Read("proxyAllPc") ?? false;

    /// <summary>
    /// Null when ui.json cannot be read, so SavedConnectionProvider makes no automatic connection
    /// in an unknown mode.
    /// </summary>
    public bool? TryLoadProxyAllPc() => Read("proxyAllPc");

    public void SaveDarkTheme(bool value) => Save("darkTheme", value);
    public void SaveAlwaysMinimizeToTray(bool value) => Save("alwaysMinimizeToTray", value);
    public void SaveProxyAllPc(bool value) => Save("proxyAllPc", value);

    /// <summary>
    /// A missing file or key reads as false; an unreadable or damaged file as null.
    /// </summary>
    private bool? Read(string key)
    {
        try
        {
            if (!File.Exists(path)) return false;
            return JsonNode.Parse(File.ReadAllBytes(path))!.AsObject()[key]?.GetValue<bool>() ?? false;
        }
        catch
        {
            return null;
        }
    }

    private void Save(string key, bool value)
    {
        Directory.CreateDirectory(directory);
        var root = File.Exists(path) ? JsonNode.Parse(File.ReadAllBytes(path))!.AsObject() : new JsonObject();
        root[key] = value;
        ProfileStore.WriteAside(path, JsonSerializer.SerializeToUtf8Bytes(root));
    }
}
