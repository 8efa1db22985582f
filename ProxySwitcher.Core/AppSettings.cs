/*
 * Holds the program's settings: the Telegram toggle and path, the domain list, the proxy host,
 * port, TLS flag and protocol, and application and guarded-preset lists. The three JsonIgnore
 * flags are left out by System.Text.Json, so they are not saved and stay false after loading.
 */
namespace ProxySwitcher.Core;

public sealed class AppSettings
{
    public bool TelegramEnabled { get; set; } = true;
    public string TelegramPath { get; set; } = "";
    public List<string> Domains { get; set; } = new();
    public string ProxyHost { get; set; } = "";
    public int ProxyPort { get; set; } = 443;
    public bool ProxyUseTls { get; set; } = true;
    public ProxyProtocol ProxyProtocol { get; set; }
    public List<string> ProxyApplications { get; set; } = new();
    public List<string> GuardedPresets { get; set; } = new();
    [System.Text.Json.Serialization.JsonIgnore]
    public bool ProxyAllPc { get; set; }
    [System.Text.Json.Serialization.JsonIgnore]
    public bool RouteViaVpn { get; set; }
    [System.Text.Json.Serialization.JsonIgnore]
    public bool SuppressIpv6Dns { get; set; }
    public AppSettings() { }
    /// <summary>
    /// Stores the given list reference as is, with no copy or normalization, so a null argument
    /// replaces the empty default.
    /// </summary>
    public AppSettings(bool telegramEnabled, string telegramPath, List<string> domains) { TelegramEnabled = telegramEnabled; TelegramPath = telegramPath; Domains = domains; }
}
