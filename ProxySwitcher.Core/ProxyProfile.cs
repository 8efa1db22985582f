using System.Text.Json.Serialization;

namespace ProxySwitcher.Core;

/// <summary>
/// One proxy endpoint with its login. The password is never a property: ProfileStore keeps a
/// remembered one apart, protected for the current Windows user.
/// </summary>
public sealed class ProxyProfile
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string Host { get; set; } = "";
    /// <summary>
    /// Port 443, HTTPS and TLS on, like the AppSettings defaults, so a new profile is valid.
    /// </summary>
    public int Port { get; set; } = 443;
    public ProxyProtocol Protocol { get; set; }
    public bool UseTls { get; set; } = true;
    public bool RouteViaVpn { get; set; }
    public string Username { get; set; } = "";
    public string CountryCode { get; set; } = "";
    public Guid RulesProfileId { get; set; }
    /// <summary>
    /// Set by ProfileStore.Load from the remembered password on disk; never written to the file.
    /// </summary>
    [JsonIgnore]
    public bool HasSavedPassword { get; set; }
    /// <summary>
    /// The settings a connection uses: this profile's endpoint with its rule set's rules.
    /// ProfileStore.Load fills it in, so it is never written to the file.
    /// </summary>
    [JsonIgnore]
    public AppSettings Settings { get; set; } = new();

    public static ProxyProfile CreateDefault(string name) => new() { Name = name };

    /// <summary>
    /// The profile list shows the items themselves, so the text is the name.
    /// </summary>
    public override string ToString() => Name;
}
