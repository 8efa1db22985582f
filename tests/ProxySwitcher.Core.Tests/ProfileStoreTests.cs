/*
 * Exercises ProfileStore against a real folder on disk. Each test builds a store over a fresh
 * StoreTestFolder and changes profiles and rule sets through the store. It then checks both the
 * returned objects and what a second store over the same folder reads back. A profile refers to
 * its rule set by RulesProfileId, so several tests follow that binding through saving, rebinding,
 * deletion and export. Passwords are kept in separate files reached through PasswordPath, and
 * whether such a file exists decides HasSavedPassword.
 */
using System.Text.Json;
using ProxySwitcher.Core;

namespace ProxySwitcher.Core.Tests;

/// <summary>
/// A fresh folder under the temp directory, removed afterwards.
/// </summary>
public sealed class StoreTestFolder : IDisposable
{
    /// <summary>
    /// Each instance gets its own name from a new GUID in N format (32 hex digits, no dashes), so
    /// concurrent tests do not share a folder. The folder is only named here, not created.
    /// </summary>
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ps-store-" + Guid.NewGuid().ToString("N"));
    public string File(string name) => System.IO.Path.Combine(Path, name);
    public void Dispose()
    {
        // The folder may not exist, for example when a test fails before anything is written. The
        // recursive delete also removes subfolders such as "other" or "preferences".
        if (Directory.Exists(Path)) Directory.Delete(Path, true);
    }
}

public class ProfileStoreTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance of the class for each test, so every test gets its own folder
    /// and Dispose runs after each one.
    /// </summary>
    private readonly StoreTestFolder folder = new();
    public void Dispose() => folder.Dispose();

    [Fact]
    public void FirstLoadSavesAndReloadsProfileWithItsRuleSet()
    {
        var store = new ProfileStore(folder.Path);
        var file = folder.File("profiles.json");
        // Reading the file before Load shows that the constructor already wrote profiles.json. The
        // comparison after Load checks that loading leaves those bytes untouched.
        var before = File.ReadAllBytes(file);
        var first = store.Load();
        Assert.Equal(before, File.ReadAllBytes(file));
        var profile = Assert.Single(first.Profiles);
        var rules = Assert.Single(first.RuleProfiles);
        // A first collection holds one profile with an empty host, bound to the only rule set and
        // marked active.
        Assert.Equal((rules.Id, profile.Id, ""), (profile.RulesProfileId, first.ActiveProfileId, profile.Host));

        // Rule settings are saved through SaveRules, apart from the profile. The reloaded
        // profile's Settings combine both: proxy fields come from the profile, and domains and
        // applications come from its rule set.
        rules.Settings = new AppSettings(false, "", ["example.org"]) { ProxyApplications = ["Tool.exe"] };
        store.SaveRules(rules);
        profile.Host = "proxy.example";
        profile.Port = 1080;
        profile.Protocol = ProxyProtocol.Socks5;
        profile.UseTls = false;
        profile.Username = "user";
        // With remember false the password is not stored, so HasSavedPassword stays false.
        var saved = store.Save(profile, "secret", remember: false);

        Assert.False(saved.HasSavedPassword);
        // A second store over the same folder sees only what reached disk, not objects held by the
        // first store.
        var reloaded = Assert.Single(new ProfileStore(folder.Path).Load().Profiles);
        Assert.Equal(("proxy.example", 1080, ProxyProtocol.Socks5, "user"),
            (reloaded.Host, reloaded.Port, reloaded.Protocol, reloaded.Username));
        Assert.Equal(("proxy.example", 1080, false), (reloaded.Settings.ProxyHost, reloaded.Settings.ProxyPort, reloaded.Settings.ProxyUseTls));
        Assert.Equal(["example.org"], reloaded.Settings.Domains);
        Assert.Equal(["Tool.exe"], reloaded.Settings.ProxyApplications);
        Assert.False(reloaded.Settings.TelegramEnabled);
    }

    [Fact]
    public void BindingCarriesTheSetAndABoundSetCannotBeDeleted()
    {
        var store = new ProfileStore(folder.Path);
        var profile = store.Load().Profiles.Single();
        var original = profile.RulesProfileId;
        var other = store.SaveRules(new RuleProfile { Name = "B", Settings = new AppSettings(false, "", ["b.example"]) });

        // Deleting a rule set that a profile still references is refused with a
        // UserVisibleException, and both sets remain.
        Assert.Throws<UserVisibleException>(() => store.DeleteRules(original));
        Assert.Equal(2, store.Load().RuleProfiles.Count);

        // SetProfileRules returns the profile with its Settings already taken from the new set, so
        // the domains change without a reload.
        var bound = store.SetProfileRules(profile.Id, other.Id);
        Assert.Equal(other.Id, bound.RulesProfileId);
        Assert.Equal(["b.example"], bound.Settings.Domains);
        // Once no profile references it, the original set can be deleted.
        store.DeleteRules(original);
        Assert.Equal(other.Id, Assert.Single(store.Load().RuleProfiles).Id);
    }

    [Fact]
    public void DeletingTheLastProfileRemovesItsPasswordAndLeavesAnEmptyOne()
    {
        var store = new ProfileStore(folder.Path);
        var draft = store.CreateDraft("Черновик");
        // The draft becomes active, so the last deletion below removes the active profile.
        store.SetActive(draft.Id);
        // Any bytes will do here. The test needs the password file to exist so that its removal
        // can be checked.
        File.WriteAllBytes(store.PasswordPath(draft.Id), [1, 2, 3]);
        store.Delete(store.Load().Profiles[0].Id);
        store.Delete(draft.Id);

        Assert.False(File.Exists(store.PasswordPath(draft.Id)));
        var collection = store.Load();
        var left = Assert.Single(collection.Profiles);
        // After the last profile is deleted, Load gives a new empty profile that is active, has no
        // saved password and is bound to an existing rule set.
        Assert.Equal((left.Id, "", false), (collection.ActiveProfileId, left.Host, left.HasSavedPassword));
        Assert.Contains(collection.RuleProfiles, r => r.Id == left.RulesProfileId);
    }

    [Fact]
    public void ExportAndImportCarryNoLoginOrPassword()
    {
        var store = new ProfileStore(folder.Path);
        var profile = store.Load().Profiles.Single();
        var rules = store.Load().RuleProfiles.Single();
        rules.Settings = new AppSettings(true, "", ["export.example"]);
        store.SaveRules(rules);
        profile.Host = "proxy.example";
        profile.Username = "login-marker";
        // The username and remembered password are stored so that the export can be checked for
        // their absence.
        store.Save(profile, "password-marker", remember: true);
        var exported = folder.File("export.json");

        store.ExportFile(profile.Id, exported);

        var text = File.ReadAllText(exported);
        Assert.Contains("proxy.example", text);
        Assert.DoesNotContain("login-marker", text);
        Assert.DoesNotContain("password-marker", text);
        // The target store over a separate subfolder starts with its own default profile, hence
        // two profiles after the import.
        var target = new ProfileStore(folder.File("other"));
        var imported = target.ImportFile(exported);
        Assert.Equal(("proxy.example", "", false), (imported.Host, imported.Username, imported.HasSavedPassword));
        Assert.Equal(["export.example"], imported.Settings.Domains);
        Assert.Equal(2, target.Load().Profiles.Count);
        // Exporting leaves the source profile's username in place.
        Assert.Equal("login-marker", store.Load().Profiles.Single().Username);
    }

    [Fact]
    public void RememberedPasswordIsKeptOnlyWhereWindowsProtectsIt()
    {
        var store = new ProfileStore(folder.Path);
        var profile = store.Load().Profiles.Single();
        profile.Username = "user";

        var saved = store.Save(profile, "secret", remember: true);

        // Outside Windows the password is not kept: HasSavedPassword is false and ReadPassword
        // succeeds with an empty string.
        Assert.Equal(OperatingSystem.IsWindows(), saved.HasSavedPassword);
        var read = store.ReadPassword(profile.Id);
        Assert.True(read.Success);
        Assert.Equal(OperatingSystem.IsWindows() ? "secret" : "", read.Password);
        // On any platform the plain password does not appear in profiles.json.
        Assert.DoesNotContain("secret", File.ReadAllText(folder.File("profiles.json")));
    }

    [Fact]
    public void UnreadablePasswordIsReportedNotThrown()
    {
        var store = new ProfileStore(folder.Path);
        var profile = store.Load().Profiles.Single();
        // These bytes do not unprotect into a password. The file's presence alone already makes
        // HasSavedPassword true.
        File.WriteAllBytes(store.PasswordPath(profile.Id), [1, 2, 3, 4]);

        Assert.True(store.Load().Profiles.Single().HasSavedPassword);
        var read = store.ReadPassword(profile.Id);
        // ReadPassword reports the failure in its result, with a message, instead of throwing.
        Assert.False(read.Success);
        Assert.True(read.HasSavedPassword);
        Assert.Equal("", read.Password);
        Assert.NotEmpty(read.Message);
    }

    [Fact]
    public void DamagedProfilesFileFailsLoadAndIsNeverOverwritten()
    {
        var store = new ProfileStore(folder.Path);
        var file = folder.File("profiles.json");
        // Truncated JSON that cannot be parsed.
        File.WriteAllText(file, "{\"Profiles\": [ {\"Name\": ");
        var damaged = File.ReadAllBytes(file);

        Assert.ThrowsAny<JsonException>(() => store.Load());
        // Save also parses the existing file, so it throws instead of writing a new collection
        // over the damaged one.
        Assert.ThrowsAny<JsonException>(() => store.Save(ProxyProfile.CreateDefault("x")));
        Assert.ThrowsAny<JsonException>(() => new ProfileStore(folder.Path).Load());
        // The damaged bytes survive every failed attempt, including the constructor of a new
        // store.
        Assert.Equal(damaged, File.ReadAllBytes(file));
    }
}
