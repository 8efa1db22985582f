/*
 * Tests that the UI preferences store keeps three flags in ui.json inside a folder. One test
 * checks that a save leaves keys it does not own untouched. Another checks that a failed write
 * throws and leaves the old file as it was. A third checks that a damaged file reads as unknown
 * and is never overwritten. Each test gets a fresh folder, which is disposed after it.
 */
using System.Text.Json.Nodes;
using ProxySwitcher.Core;

namespace ProxySwitcher.Core.Tests;

public class UiPreferencesStoreTests : IDisposable
{
    private readonly StoreTestFolder folder = new();
    public void Dispose() => folder.Dispose();

    [Fact]
    public void SaveKeepsTheOtherKeys()
    {
        var store = new UiPreferencesStore(folder.Path);
        // With no ui.json yet, all three flags load as false.
        Assert.False(store.LoadDarkTheme() || store.LoadAlwaysMinimizeToTray() || store.LoadProxyAllPc());
        store.SaveDarkTheme(true);
        // Puts an extra key that the store does not manage into the JSON text already on disk, so
        // the later saves must merge into the file rather than rewrite it from the flags alone.
        File.WriteAllText(folder.File("ui.json"), File.ReadAllText(folder.File("ui.json")).Replace("{", "{\"later\":\"kept\","));

        store.SaveProxyAllPc(true);
        store.SaveAlwaysMinimizeToTray(true);
        store.SaveDarkTheme(false);

        var restarted = new UiPreferencesStore(folder.Path);
        Assert.Equal((false, true, true, true),
            (restarted.LoadDarkTheme(), restarted.LoadAlwaysMinimizeToTray(), restarted.LoadProxyAllPc(), restarted.TryLoadProxyAllPc()));
        Assert.Equal("kept", (string?)JsonNode.Parse(File.ReadAllText(folder.File("ui.json")))!["later"]);
    }

    [Fact]
    public void FailedSaveThrowsAndLeavesTheFileAsItWas()
    {
        var store = new UiPreferencesStore(folder.Path);
        store.SaveDarkTheme(true);
        var before = File.ReadAllBytes(folder.File("ui.json"));
        // A folder where the new content would be written makes the write fail.
        Directory.CreateDirectory(folder.File("ui.json.tmp"));

        // The save must report the failure rather than swallow it.
        Assert.ThrowsAny<Exception>(() => store.SaveAlwaysMinimizeToTray(true));

        Assert.Equal(before, File.ReadAllBytes(folder.File("ui.json")));
        // The value from the failed save is not reported afterwards.
        Assert.False(store.LoadAlwaysMinimizeToTray());
    }

    [Fact]
    public void DamagedFileReadsAsUnknownAndIsNotReplaced()
    {
        var store = new UiPreferencesStore(folder.Path);
        Directory.CreateDirectory(folder.Path);
        File.WriteAllText(folder.File("ui.json"), "{\"proxyAllPc\": tr");

        // The truncated JSON reads as null (unknown) from TryLoadProxyAllPc, while LoadProxyAllPc
        // falls back to false.
        Assert.Null(store.TryLoadProxyAllPc());
        Assert.False(store.LoadProxyAllPc());
        // Saving over a file that cannot be parsed throws, so the text written at the start of the
        // test is still there byte for byte.
        Assert.ThrowsAny<Exception>(() => store.SaveDarkTheme(true));
        Assert.Equal("{\"proxyAllPc\": tr", File.ReadAllText(folder.File("ui.json")));
    }
}
