using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ProxySwitcher.Core;

/// <summary>
/// Keeps proxy profiles and rule sets in profiles.json, and each remembered password in its own
/// file beside it, protected for the current Windows user. Load only reads; every change rereads
/// the file, applies itself and writes the whole file aside before replacing it.
/// </summary>
public sealed class ProfileStore
{
    static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// The shape of an exported profile: the endpoint without login and its rule set.
    /// </summary>
    private sealed record ProfileExport(ProxyProfile Profile, RuleProfile Rules);

    public string DirectoryPath { get; }
    private string FilePath => Path.Combine(DirectoryPath, "profiles.json");

    public ProfileStore()
        : this(Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "ProxySwitcher", "profiles"))
    {
    }

    /// <summary>
    /// A folder without profiles.json gets one empty profile bound to one new rule set.
    /// </summary>
    public ProfileStore(string directory)
    {
        DirectoryPath = Path.GetFullPath(directory);
        Directory.CreateDirectory(DirectoryPath);
        if (!File.Exists(FilePath))
        {
            var collection = new ProfileCollection();
            collection.ActiveProfileId = Put(collection, ProxyProfile.CreateDefault("Новый прокси")).Id;
            Write(collection);
        }
    }

    internal string PasswordPath(Guid profileId) =>
        Path.Combine(DirectoryPath, "password-" + profileId.ToString("N") + ".bin");

    /// <summary>
    /// Throws when the file cannot be read or is damaged; it is never rewritten here.
    /// </summary>
    public ProfileCollection Load()
    {
        var collection = JsonSerializer.Deserialize<ProfileCollection>(File.ReadAllBytes(FilePath), Json)
            ?? throw new InvalidDataException("profiles.json is empty.");
        foreach (var profile in collection.Profiles)
        {
            var rules = collection.RuleProfiles.FirstOrDefault(r => r.Id == profile.RulesProfileId);
            if (rules is null)
                collection.Warning = $"Профиль «{profile.Name}» не связан с существующим набором правил. Выберите набор и свяжите его с прокси.";
            profile.Settings = Effective(profile, rules?.Settings ?? new AppSettings(false, "", new()));
            profile.HasSavedPassword = File.Exists(PasswordPath(profile.Id));
        }
        return collection;
    }

    /// <summary>
    /// Adds or replaces the profile by id and returns it as stored. A profile without an existing
    /// rule set gets a new one made from its Settings. The password is kept only when remember is
    /// set and Windows can protect it; otherwise a saved one is removed and the caller keeps the
    /// password in memory.
    /// </summary>
    public ProxyProfile Save(ProxyProfile profile, string password = "", bool remember = false)
    {
        var collection = Load();
        Put(collection, profile);
        SavePassword(profile.Id, remember ? password : "");
        Write(collection);
        return Find(Load(), profile.Id);
    }

    /// <summary>
    /// Adds or replaces the rule set by id and returns it.
    /// </summary>
    public RuleProfile SaveRules(RuleProfile rules)
    {
        var collection = Load();
        var index = collection.RuleProfiles.FindIndex(r => r.Id == rules.Id);
        if (index < 0) collection.RuleProfiles.Add(rules);
        else collection.RuleProfiles[index] = rules;
        Write(collection);
        return rules;
    }

    public void DeleteRules(Guid rulesId)
    {
        var collection = Load();
        if (collection.Profiles.Any(p => p.RulesProfileId == rulesId))
            throw new UserVisibleException("Набор связан с прокси. Сначала выберите для этих прокси другой набор.");
        collection.RuleProfiles.RemoveAll(r => r.Id == rulesId);
        Write(collection);
    }

    /// <summary>
    /// Binds the profile to the rule set and returns it with the set's rules in its Settings.
    /// </summary>
    public ProxyProfile SetProfileRules(Guid profileId, Guid rulesId)
    {
        var collection = Load();
        var rules = collection.RuleProfiles.Single(r => r.Id == rulesId);
        Find(collection, profileId).RulesProfileId = rules.Id;
        Write(collection);
        return Find(Load(), profileId);
    }

    public void SetActive(Guid profileId)
    {
        var collection = Load();
        collection.ActiveProfileId = Find(collection, profileId).Id;
        Write(collection);
    }

    /// <summary>
    /// Adds an empty profile with a new rule set of its own.
    /// </summary>
    public ProxyProfile CreateDraft(string name)
    {
        var collection = Load();
        var draft = Put(collection, ProxyProfile.CreateDefault(name));
        Write(collection);
        return Find(Load(), draft.Id);
    }

    /// <summary>
    /// Removes the profile and its saved password. When no profile is left, an empty one bound to
    /// the removed profile's rule set takes its place.
    /// </summary>
    public void Delete(Guid profileId)
    {
        var collection = Load();
        var removed = Find(collection, profileId);
        collection.Profiles.Remove(removed);
        if (collection.Profiles.Count == 0)
            Put(collection, new ProxyProfile { Name = "Новый прокси", RulesProfileId = removed.RulesProfileId });
        if (collection.ActiveProfileId == profileId)
            collection.ActiveProfileId = collection.Profiles[0].Id;
        Write(collection);
        File.Delete(PasswordPath(profileId));
    }

    /// <summary>
    /// Adds the exported profile and its rule set under new ids, without any login.
    /// </summary>
    public ProxyProfile ImportFile(string path)
    {
        var imported = JsonSerializer.Deserialize<ProfileExport>(File.ReadAllBytes(path), Json)
            ?? throw new InvalidDataException("The profile file is empty.");
        var collection = Load();
        imported.Rules.Id = Guid.NewGuid();
        collection.RuleProfiles.Add(imported.Rules);
        var profile = imported.Profile;
        profile.Id = Guid.NewGuid();
        profile.Username = "";
        profile.RulesProfileId = imported.Rules.Id;
        Put(collection, profile);
        Write(collection);
        return Find(Load(), profile.Id);
    }

    /// <summary>
    /// Writes the profile's endpoint and rule set; the login and password never leave the store.
    /// </summary>
    public void ExportFile(Guid profileId, string path)
    {
        var collection = Load();
        var profile = Find(collection, profileId);
        profile.Username = "";
        var rules = collection.RuleProfiles.Single(r => r.Id == profile.RulesProfileId);
        WriteAside(path, JsonSerializer.SerializeToUtf8Bytes(new ProfileExport(profile, rules), Json));
    }

    /// <summary>
    /// Never throws: a password that cannot be read comes back with Success false and a
    /// user-facing Message.
    /// </summary>
    public CredentialReadResult ReadPassword(Guid profileId)
    {
        try
        {
            var path = PasswordPath(profileId);
            if (!File.Exists(path))
                return new() { Success = true };
            if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
            var plain = ProtectedData.Unprotect(File.ReadAllBytes(path), profileId.ToByteArray(),
                DataProtectionScope.CurrentUser);
            try
            {
                return new() { Success = true, Password = Encoding.UTF8.GetString(plain), HasSavedPassword = true };
            }
            finally
            {
                CryptographicOperations.ZeroMemory(plain);
            }
        }
        catch (PlatformNotSupportedException)
        {
            return Unreadable("Сохранённый пароль недоступен: защита паролей Windows не работает в этой системе. Введите пароль заново.");
        }
        catch (CryptographicException)
        {
            return Unreadable("Сохранённый пароль не расшифрован: он защищён другим пользователем Windows или повреждён. Введите пароль и сохраните профиль заново.");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return Unreadable("Сохранённый пароль не прочитан. Проверьте доступ к папке профиля Windows.");
        }
    }

    private static CredentialReadResult Unreadable(string message) =>
        new() { Success = false, Message = message, HasSavedPassword = true };

    private void SavePassword(Guid profileId, string password)
    {
        byte[]? protectedBytes = null;
        if (password.Length > 0)
        {
            var plain = Encoding.UTF8.GetBytes(password);
            try
            {
                if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
                protectedBytes = ProtectedData.Protect(plain, profileId.ToByteArray(),
                    DataProtectionScope.CurrentUser);
            }
            catch (PlatformNotSupportedException)
            {
                // Without Windows data protection nothing is written; the password stays in the
                // caller's memory only.
            }
            finally
            {
                CryptographicOperations.ZeroMemory(plain);
            }
        }
        if (protectedBytes is null) File.Delete(PasswordPath(profileId));
        else WriteAside(PasswordPath(profileId), protectedBytes);
    }

    private static ProxyProfile Find(ProfileCollection collection, Guid profileId) =>
        collection.Profiles.Single(p => p.Id == profileId);

    /// <summary>
    /// Adds or replaces the profile by id, first giving it a new rule set when its own is missing.
    /// </summary>
    private static ProxyProfile Put(ProfileCollection collection, ProxyProfile profile)
    {
        if (!collection.RuleProfiles.Any(r => r.Id == profile.RulesProfileId))
        {
            var s = profile.Settings;
            var rules = new RuleProfile
            {
                Settings = new AppSettings(s.TelegramEnabled, s.TelegramPath, [.. s.Domains])
                {
                    ProxyApplications = [.. s.ProxyApplications],
                    GuardedPresets = [.. s.GuardedPresets]
                }
            };
            collection.RuleProfiles.Add(rules);
            profile.RulesProfileId = rules.Id;
        }
        var index = collection.Profiles.FindIndex(p => p.Id == profile.Id);
        if (index < 0) collection.Profiles.Add(profile);
        else collection.Profiles[index] = profile;
        return profile;
    }

    /// <summary>
    /// The profile's endpoint with copies of the rule set's lists.
    /// </summary>
    private static AppSettings Effective(ProxyProfile profile, AppSettings rules) =>
        new(rules.TelegramEnabled, rules.TelegramPath, [.. rules.Domains])
        {
            ProxyHost = profile.Host,
            ProxyPort = profile.Port,
            ProxyProtocol = profile.Protocol,
            ProxyUseTls = profile.UseTls,
            RouteViaVpn = profile.RouteViaVpn,
            ProxyApplications = [.. rules.ProxyApplications],
            GuardedPresets = [.. rules.GuardedPresets]
        };

    private void Write(ProfileCollection collection) =>
        WriteAside(FilePath, JsonSerializer.SerializeToUtf8Bytes(collection, Json));

    /// <summary>
    /// Writes beside the target and then moves over it, so a failed write leaves the target as it
    /// was.
    /// </summary>
    internal static void WriteAside(string path, byte[] bytes)
    {
        var temp = path + ".tmp";
        File.WriteAllBytes(temp, bytes);
        try
        {
            File.Move(temp, path, true);
        }
        catch
        {
            File.Delete(temp);
            throw;
        }
    }
}
