/*
 * Builds a SavedConnectionProvider over a real ProfileStore and UiPreferencesStore, kept in
 * separate subfolders of one temp folder, and passes their methods to it as delegates. The tests
 * then check the snapshot it reads, when it reports that snapshot as no longer current, and when
 * it gives no snapshot at all.
 */
using ProxySwitcher.Core;

namespace ProxySwitcher.Core.Tests;

public class SavedConnectionProviderTests : IDisposable
{
    private readonly StoreTestFolder folder = new();
    public void Dispose() => folder.Dispose();

    private (ProfileStore Store, UiPreferencesStore Preferences, SavedConnectionProvider Provider) Saved()
    {
        var store = new ProfileStore(folder.File("profiles"));
        var preferences = new UiPreferencesStore(folder.File("preferences"));
        var rules = store.Load().RuleProfiles.Single();
        rules.Settings = new AppSettings(false, "", ["example.org"]);
        store.SaveRules(rules);
        var profile = store.Load().Profiles.Single();
        profile.Host = "Proxy.Example";
        profile.Port = 1080;
        profile.Protocol = ProxyProtocol.Socks5;
        profile.UseTls = false;
        store.Save(profile);
        // The provider receives delegates rather than the stores, so every Read calls the stores
        // again and sees later changes.
        return (store, preferences, new SavedConnectionProvider(store.Load, store.ReadPassword, preferences.TryLoadProxyAllPc));
    }

    [Fact]
    public void ReadsTheActiveProfileFromRealStores()
    {
        var (_, preferences, provider) = Saved();

        var snapshot = provider.Read();

        Assert.NotNull(snapshot);
        // The host saved as Proxy.Example comes back in lower case.
        Assert.Equal(("proxy.example", 1080, ProxyProtocol.Socks5, false),
            (snapshot.Settings.ProxyHost, snapshot.Settings.ProxyPort, snapshot.Settings.ProxyProtocol, snapshot.Settings.ProxyAllPc));
        Assert.Equal(["example.org"], snapshot.Settings.Domains);
        Assert.True(provider.IsCurrent(snapshot));
        preferences.SaveProxyAllPc(true);
        // Changing the all-PC preference after the snapshot was taken makes the snapshot no longer
        // current.
        Assert.False(provider.IsCurrent(snapshot));
        Assert.True(provider.Read()!.Settings.ProxyAllPc);
    }

    [Fact]
    public void UnreadablePreferencesOrPasswordGiveNoConnection()
    {
        var (store, preferences, provider) = Saved();
        preferences.SaveProxyAllPc(false);
        // A preferences file that cannot be parsed makes Read return null rather than falling back
        // to defaults.
        File.WriteAllText(folder.File("preferences/ui.json"), "{");
        Assert.Null(provider.Read());

        // An empty JSON object is accepted as preferences.
        File.WriteAllText(folder.File("preferences/ui.json"), "{}");
        Assert.NotNull(provider.Read());
        var profile = store.Load().Profiles.Single();
        profile.Username = "user";
        store.Save(profile);
        // With a username set and an unreadable password file, Read returns null.
        File.WriteAllBytes(store.PasswordPath(profile.Id), [1, 2, 3, 4]);
        Assert.Null(provider.Read());
    }
}
