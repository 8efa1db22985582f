/*
 * Builds a snapshot of the saved connection that can start automatically: it loads the profile
 * collection, resolves the active profile and its rule set, merges them with the whole-PC and
 * IPv6-DNS flags into freshly normalized AppSettings, and reads the password through the
 * credential delegate. Any failed check or thrown exception makes Read return null rather than a
 * partial snapshot. The snapshot carries a SHA-256 revision over all these inputs, which IsCurrent
 * recomputes to tell whether stored data has changed.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ProxySwitcher.Core;

public sealed record SavedConnectionSnapshot(
    Guid ProfileId,
    Guid RulesId,
    string Revision,
    AppSettings Settings,
    string Username,
    string Password);

public sealed class SavedConnectionProvider : ISavedConnectionProvider
{
    /// <summary>
    /// This encoder throws on invalid UTF-16, such as a lone surrogate, so the byte counts below
    /// reject such strings through the catch.
    /// </summary>
    static readonly UTF8Encoding StrictUtf8 = new(false, true);

    private Func<ProfileCollection> load;
    private Func<Guid, CredentialReadResult> credentials;
    private Func<bool?> loadWholePc;
    private Func<bool?>? loadSuppressIpv6Dns;

    public SavedConnectionProvider(
        Func<ProfileCollection> load,
        Func<Guid, CredentialReadResult> credentials,
        Func<bool?> loadWholePc,
        Func<bool?>? loadSuppressIpv6Dns = null)
    {
        this.load = load;
        this.credentials = credentials;
        this.loadWholePc = loadWholePc;
        this.loadSuppressIpv6Dns = loadSuppressIpv6Dns;
    }

    public SavedConnectionSnapshot? Read()
    {
        try
        {
            var collection = load();
            if (collection.ActiveProfileId == Guid.Empty ||
                !collection.AutomaticConnectionEligible)
                return null;

            // SingleOrDefault throws when two profiles share the id, and the catch turns that into
            // null.
            var profile = collection.Profiles.SingleOrDefault(
                p => p.Id == collection.ActiveProfileId);
            if (profile is null || profile.RulesProfileId == Guid.Empty)
                return null;

            var rules = collection.RuleProfiles.SingleOrDefault(
                r => r.Id == profile.RulesProfileId);
            if (rules is null)
                return null;

            var allPc = loadWholePc();
            if (allPc is null)
                return null;

            // A missing IPv6 delegate counts as false, but a delegate that returns null aborts the
            // read.
            var suppressIpv6Dns = loadSuppressIpv6Dns is null ? false : loadSuppressIpv6Dns();
            if (suppressIpv6Dns is null)
                return null;

            var settings = new AppSettings
            {
                ProxyHost = ConfigBuilder.ValidateProxyHost(profile.Host),
                ProxyPort = ConfigBuilder.ValidateProxyPort(profile.Port),
                ProxyProtocol = profile.Protocol,
                ProxyUseTls = profile.UseTls,
                RouteViaVpn = profile.RouteViaVpn,
                TelegramEnabled = rules.Settings.TelegramEnabled,
                TelegramPath = ConfigBuilder.ValidateTelegramPath(rules.Settings.TelegramPath),
                ProxyApplications = ApplicationRules.NormalizeAll(rules.Settings.ProxyApplications),
                Domains = DomainRules.NormalizeAll(rules.Settings.Domains),
                GuardedPresets = GuardPresetRules.NormalizeAll(rules.Settings.GuardedPresets),
                ProxyAllPc = allPc.Value,
                SuppressIpv6Dns = suppressIpv6Dns.Value
            };
            ProxyProtocolRules.Validate(settings.ProxyProtocol, settings.ProxyUseTls);
            // A profile that would send no traffic through the proxy is not eligible.
            if (!settings.ProxyAllPc && !settings.TelegramEnabled &&
                settings.ProxyApplications.Count == 0 && settings.Domains.Count == 0)
                return null;

            var username = profile.Username;
            // The username must have no leading or trailing whitespace, at most 256 characters and
            // no control characters; SOCKS4 and HTTP also forbid a colon.
            if (username != username.Trim() || username.Length > 256 ||
                username.Any(char.IsControl) ||
                (settings.ProxyProtocol is ProxyProtocol.Socks4 or ProxyProtocol.Http && username.Contains(':')))
                return null;
            if (profile.HasSavedPassword)
            {
                // A saved password without a username, or on SOCKS4, makes the profile ineligible.
                if (username.Length == 0 || settings.ProxyProtocol == ProxyProtocol.Socks4)
                    return null;
            }

            var usernameBytes = StrictUtf8.GetByteCount(username);
            // Other protocols cap the username at 255 UTF-8 bytes; for example, 128 Cyrillic
            // letters take 256 bytes and fail.
            if (settings.ProxyProtocol is not (ProxyProtocol.Socks4 or ProxyProtocol.Http) && usernameBytes > 255)
                return null;

            var password = "";
            // A password is required exactly when a username is set and the protocol is not
            // SOCKS4; otherwise it stays empty.
            if (settings.ProxyProtocol != ProxyProtocol.Socks4 && username.Length > 0)
            {
                if (!profile.HasSavedPassword)
                    return null;

                var credential = credentials(profile.Id);
                if (!credential.Success || !credential.HasSavedPassword ||
                    credential.Password.Length is < 1 or > 4096 ||
                    credential.Password.Any(char.IsControl))
                    return null;

                password = credential.Password;
                var passwordBytes = StrictUtf8.GetByteCount(password);
                // Only SOCKS5 adds a 255-byte limit on top of the 4096-character limit above.
                if (settings.ProxyProtocol == ProxyProtocol.Socks5 && passwordBytes > 255)
                    return null;
            }

            var revision = Revision(profile.Id, profile.RulesProfileId, settings, username, password);
            return new SavedConnectionSnapshot(
                profile.Id, profile.RulesProfileId, revision, settings, username, password);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The method reads storage again, so a change to settings or credentials, or the profile
    /// becoming ineligible, makes the snapshot stale.
    /// </summary>
    public bool IsCurrent(SavedConnectionSnapshot snapshot)
    {
        var current = Read();
        return current is not null &&
            current.ProfileId == snapshot.ProfileId &&
            current.RulesId == snapshot.RulesId &&
            current.Revision == snapshot.Revision;
    }

    /// <summary>
    /// Hashes a JSON object of all inputs, including the password, and zeroes the serialized buffer
    /// afterwards, whether or not hashing succeeds.
    /// </summary>
    private static string Revision(
        Guid profile,
        Guid rules,
        AppSettings settings,
        string username,
        string password)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new
        {
            profile,
            rules,
            settings,
            settings.ProxyAllPc,
            settings.RouteViaVpn,
            settings.SuppressIpv6Dns,
            username,
            password
        });
        try
        {
            return Convert.ToHexString(SHA256.HashData(bytes));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }
}
