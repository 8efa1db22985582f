using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ProxySwitcher.Core;

public static class ConfigBuilder
{
    private const string BadHostError = "Укажите адрес прокси: домен или IP-адрес без схемы, порта, логина и пробелов.";
    /// <summary>
    /// Processes that keep their direct connection: this tool's own executables and the engine
    /// (the gateway reaches the proxy from ProxySwitcher.exe), and the VPN clients whose tunnels
    /// must not be drawn into the proxy. ApplicationRules refuses to choose the same names.
    /// </summary>
    private static readonly string[] ServiceProcesses =
    [
        "ProxySwitcher.exe", "ProxySwitcher.Broker.exe", "ProxySwitcher.Coordinator.exe",
        "ProxySwitcher.UpdateProgress.exe", "sing-box.exe", "PlanetVPN.exe", "PlanetVPNService.exe",
        "PlanetVPNClient.exe", "openvpn.exe", "wireguard.exe", "wintun.exe"
    ];
    private const string BadTelegramPathError = "Укажите полный путь с буквой диска к .exe без параметров. Сетевые пути, маски и device paths не поддерживаются.";

    /// <summary>
    /// An IP literal comes back in its canonical form (IPv6 without brackets); a name is
    /// normalized like a domain rule. At most 253 characters, as the broker protocol carries.
    /// </summary>
    public static string ValidateProxyHost(string? host)
    {
        if (string.IsNullOrWhiteSpace(host)) throw new ArgumentException(BadHostError, nameof(host));
        var value = host.Trim();
        if (value.StartsWith('[') && value.EndsWith(']')) value = value[1..^1];
        if (value.Length > 253) throw new ArgumentException(BadHostError, nameof(host));
        // Only full dotted IPv4 or IPv6 literals count as addresses, so "1" or "1.2" are not read
        // as the short numeric forms that IPAddress.TryParse would accept.
        if (IPAddress.TryParse(value, out var address) &&
            (address.AddressFamily == AddressFamily.InterNetworkV6 ? value.Contains(':') : value.Split('.').Length == 4))
            return address.ToString();
        if (value.Contains("://", StringComparison.Ordinal)) throw new ArgumentException(BadHostError, nameof(host));
        try { return DomainRules.Normalize(value); }
        catch (ArgumentException) { throw new ArgumentException(BadHostError, nameof(host)); }
    }

    public static int ValidateProxyPort(int port) => port is >= 1 and <= 65535
        ? port
        : throw new ArgumentException("Порт прокси должен быть числом от 1 до 65535.", nameof(port));

    /// <summary>
    /// An empty path means Telegram.exe found by name. Otherwise a full drive-letter path to an
    /// .exe of at most 4096 characters, checked the same way on every system.
    /// </summary>
    public static string ValidateTelegramPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "";
        var value = path.Trim();
        if (value.Length is < 8 or > 4096 || !char.IsAsciiLetter(value[0]) || value[1] != ':' ||
            value[2] is not ('\\' or '/') || value.IndexOf(':', 2) >= 0 ||
            value.Any(char.IsControl) || value.IndexOfAny(['*', '?', '"', '<', '>', '|']) >= 0 ||
            !value.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || value[^5] is '\\' or '/')
            throw new ArgumentException(BadTelegramPathError, nameof(path));
        return value;
    }

    /// <summary>
    /// The sing-box (1.14) configuration of one session. With tun, an IPv4-only TUN inbound named
    /// "ProxySwitcher" captures the plan's prefixes; without, a mixed inbound listens on
    /// 127.0.0.1:mixedPort. Proxied traffic leaves through the HTTP outbound "nl" to the local
    /// gateway, authorised with its token; direct traffic through "direct" or, with a plan, through
    /// one outbound bound to each plan interface, chosen by the plan's egress prefixes. A null
    /// controllerPort lets the engine pick a free loopback port for its Clash API and report it in
    /// its output.
    /// </summary>
    public static string Build(AppSettings settings, int gatewayPort, string gatewayToken, bool tun,
        int mixedPort, int? controllerPort, CoreControlOptions control, Ipv4RoutingPlan? plan)
    {
        // Chosen traffic: the applications (bare names by process name, full paths by process
        // path), Telegram, the domains with their subdomains, and what the guarded presets expand
        // to, so that guarded services never leave directly while the session runs.
        var guard = GuardPresetRules.Expand(settings);
        var applications = ApplicationRules.NormalizeAll(settings.ProxyApplications ?? [])
            .Concat(guard.Applications).ToList();
        if (settings.TelegramEnabled || guard.TelegramGuarded)
            applications.Add(guard.TelegramPath.Length == 0 ? "Telegram.exe" : guard.TelegramPath);
        var names = applications.Where(a => a.IndexOfAny(['\\', '/', ':']) < 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var paths = applications.Where(a => a.IndexOfAny(['\\', '/', ':']) >= 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var domains = DomainRules.NormalizeAll(settings.Domains ?? []).Concat(guard.Domains)
            .Distinct(StringComparer.Ordinal).ToArray();
        var chosen = new List<JsonObject>();
        if (names.Length > 0) chosen.Add(new JsonObject { ["process_name"] = Array(names) });
        if (paths.Length > 0) chosen.Add(new JsonObject { ["process_path"] = Array(paths) });
        if (domains.Length > 0) chosen.Add(new JsonObject { ["domain_suffix"] = Array(domains) });

        var outbounds = new JsonArray(new JsonObject
        {
            ["type"] = "http", ["tag"] = "nl", ["server"] = "127.0.0.1", ["server_port"] = gatewayPort,
            ["username"] = ConnectGateway.LocalUsername, ["password"] = gatewayToken,
        });
        if (plan is null) outbounds.Add(new JsonObject { ["type"] = "direct", ["tag"] = "direct" });
        else
            for (var i = 0; i < plan.Interfaces.Count; i++)
                outbounds.Add(new JsonObject
                {
                    ["type"] = "direct", ["tag"] = plan.OutboundTag((ushort)i),
                    ["bind_interface"] = plan.Interfaces[i].Alias,
                });

        // Direct traffic goes to "direct", or with a plan to the outbound of the interface whose
        // egress prefixes hold the destination (the prefixes are disjoint).
        IEnumerable<JsonNode> Direct(JsonObject? match)
        {
            if (plan is null)
            {
                var rule = match ?? new JsonObject();
                rule["outbound"] = "direct";
                return [rule];
            }
            return plan.Egress.GroupBy(r => r.InterfaceOrdinal).Select(group =>
            {
                var prefixes = new JsonObject { ["ip_cidr"] = Array(group.Select(r => r.Prefix.Cidr)) };
                JsonObject rule = match is null ? prefixes : new JsonObject
                {
                    ["type"] = "logical", ["mode"] = "and",
                    ["rules"] = new JsonArray(match.DeepClone(), prefixes),
                };
                rule["outbound"] = plan.OutboundTag(group.Key);
                return (JsonNode)rule;
            });
        }
        static JsonObject With(JsonObject match, params (string Key, JsonNode Value)[] fields)
        {
            var rule = (JsonObject)match.DeepClone();
            foreach (var (key, value) in fields) rule[key] = value;
            return rule;
        }

        // DNS is answered by the engine for every captured query, so blocking UDP does not break
        // name resolution; the engine resolves through the system.
        var rules = new JsonArray(
            new JsonObject { ["action"] = "sniff" },
            new JsonObject { ["protocol"] = "dns", ["action"] = "hijack-dns" });
        foreach (var rule in Direct(new JsonObject { ["process_name"] = Array(ServiceProcesses) })) rules.Add(rule);
        // The proxy server itself is reached directly, whoever connects to it.
        var proxyHost = ValidateProxyHost(settings.ProxyHost);
        foreach (var rule in Direct(new JsonObject { [IPAddress.TryParse(proxyHost, out _) ? "ip_cidr" : "domain"] = Array([proxyHost]) }))
            rules.Add(rule);
        string final;
        if (settings.ProxyAllPc)
        {
            // Whole PC: local network and service connections direct, UDP/ICMP blocked, the rest
            // of internet IPv4 TCP through the proxy.
            foreach (var rule in Direct(new JsonObject { ["ip_is_private"] = true })) rules.Add(rule);
            rules.Add(new JsonObject { ["network"] = Array(["udp", "icmp"]), ["action"] = "reject" });
            final = "nl";
        }
        else
        {
            // Chosen rules: their UDP/ICMP blocked and their TCP through the proxy before anything
            // goes direct.
            foreach (var match in chosen)
                rules.Add(With(match, ("network", Array(["udp", "icmp"])), ("action", "reject")));
            foreach (var match in chosen) rules.Add(With(match, ("outbound", "nl")));
            if (plan is not null) foreach (var rule in Direct(null)) rules.Add(rule);
            // Egress is sorted longest prefix first, so its last entry is the widest route.
            final = plan is null ? "direct" : plan.OutboundTag(plan.Egress[^1].InterfaceOrdinal);
        }

        // Suppressed IPv6 DNS answers AAAA queries of the proxied traffic with an empty answer.
        var dnsRules = new JsonArray();
        if (settings.SuppressIpv6Dns)
            foreach (var match in settings.ProxyAllPc ? [new JsonObject()] : chosen)
                dnsRules.Add(With(match, ("query_type", Array(["AAAA"])), ("action", "predefined"), ("rcode", "NOERROR")));

        var route = new JsonObject
        {
            ["rules"] = rules, ["final"] = final, ["find_process"] = true,
            ["default_domain_resolver"] = "local",
        };
        if (tun && plan is null) route["auto_detect_interface"] = true;
        JsonObject inbound = tun
            ? new JsonObject
            {
                ["type"] = "tun", ["tag"] = "tun-in", ["interface_name"] = "ProxySwitcher",
                ["address"] = Array(["172.16.0.1/30"]), ["auto_route"] = true, ["strict_route"] = false,
            }
            : new JsonObject
            {
                ["type"] = "mixed", ["tag"] = "mixed-in", ["listen"] = "127.0.0.1", ["listen_port"] = mixedPort,
            };
        if (tun && plan is not null) inbound["route_address"] = Array(plan.Capture.Select(p => p.Cidr));
        var config = new JsonObject
        {
            ["log"] = new JsonObject { ["level"] = "info" },
            ["dns"] = new JsonObject
            {
                ["servers"] = new JsonArray(new JsonObject { ["type"] = "local", ["tag"] = "local" }),
                ["rules"] = dnsRules, ["final"] = "local",
            },
            ["inbounds"] = new JsonArray(inbound),
            ["outbounds"] = outbounds,
            ["route"] = route,
            ["experimental"] = new JsonObject
            {
                ["clash_api"] = new JsonObject
                {
                    ["external_controller"] = "127.0.0.1:" + (controllerPort ?? 0).ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ["secret"] = control.Secret,
                },
            },
        };
        return config.ToJsonString(new JsonSerializerOptions { WriteIndented = true });

        static JsonArray Array(IEnumerable<string> values) => new(values.Select(v => (JsonNode)v).ToArray());
    }
}
