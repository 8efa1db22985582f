using System.Text.Json.Nodes;
using ProxySwitcher.Core;

namespace ProxySwitcher.Core.Tests;

public class ConfigBuilderTests
{
    private static readonly string Token = new('a', 64);

    /// <summary>The sing-box stand-in (stubs/sing-box), built into the test output.</summary>
    internal static string EnginePath => Path.Combine(AppContext.BaseDirectory,
        OperatingSystem.IsWindows() ? "sing-box.exe" : "sing-box");

    private static Ipv4Prefix Prefix(string cidr)
    {
        var parts = cidr.Split('/');
        return new Ipv4Prefix(Ipv4Prefix.AddressValue(System.Net.IPAddress.Parse(parts[0])), byte.Parse(parts[1]));
    }

    private static string[] Strings(JsonNode? array) => array!.AsArray().Select(n => n!.GetValue<string>()).ToArray();

    [Fact]
    public async Task WholePcTunConfigProxiesInternetTcpAndKeepsLocalAndServiceTrafficDirect()
    {
        var control = CoreControlOptions.Create();
        var plan = new Ipv4RoutingPlan(3,
            [new Ipv4RoutingInterface(11, 5, "Ethernet"), new Ipv4RoutingInterface(12, 7, "Wi-Fi", true)],
            [new Ipv4EgressRoute(Prefix("0.0.0.0/1"), 0), new Ipv4EgressRoute(Prefix("128.0.0.0/1"), 1)],
            [Prefix("1.0.0.0/8"), Prefix("8.0.0.0/8")]);
        var settings = new AppSettings { ProxyHost = "proxy.example", ProxyAllPc = true, SuppressIpv6Dns = true };

        var json = ConfigBuilder.Build(settings, 4100, Token, true, 0, null, control, plan);
        var config = JsonNode.Parse(json)!;

        var tun = config["inbounds"]![0]!;
        Assert.Equal("tun", (string?)tun["type"]);
        Assert.Equal("ProxySwitcher", (string?)tun["interface_name"]);
        Assert.DoesNotContain(Strings(tun["address"]), a => a.Contains(':'));
        Assert.Equal(["1.0.0.0/8", "8.0.0.0/8"], Strings(tun["route_address"]));
        var outbounds = config["outbounds"]!.AsArray().ToDictionary(o => (string)o!["tag"]!);
        Assert.Equal(["nl", "direct-0", "direct-1"], outbounds.Keys);
        Assert.Equal(("http", "127.0.0.1", 4100, Token), ((string?)outbounds["nl"]!["type"], (string?)outbounds["nl"]!["server"],
            (int?)outbounds["nl"]!["server_port"], (string?)outbounds["nl"]!["password"]));
        Assert.Equal("Wi-Fi", (string?)outbounds["direct-1"]!["bind_interface"]);

        var route = config["route"]!;
        Assert.Equal("nl", (string?)route["final"]);
        Assert.True((bool?)route["find_process"]);
        var rules = route["rules"]!.AsArray().Select(r => r!.ToJsonString()).ToList();
        var block = rules.FindIndex(r => r.Contains("\"udp\",\"icmp\"") && r.Contains("reject"));
        var service = rules.FindIndex(r => r.Contains("ProxySwitcher.exe") && r.Contains("direct-0"));
        var local = rules.FindIndex(r => r.Contains("ip_is_private") && r.Contains("direct-1"));
        var proxy = rules.FindIndex(r => r.Contains("\"domain\":[\"proxy.example\"]") && r.Contains("direct-0"));
        Assert.True(block > service && block > local && block > proxy && service >= 0 && local >= 0 && proxy >= 0, string.Join("\n", rules));
        Assert.DoesNotContain(rules.Skip(block + 1), r => r.Contains("direct"));
        Assert.Contains(config["dns"]!["rules"]!.AsArray(), r => Strings(r!["query_type"]).SequenceEqual(["AAAA"]) && r["domain_suffix"] is null);
        Assert.Equal(control.Secret, (string?)config["experimental"]!["clash_api"]!["secret"]);
        Assert.StartsWith("127.0.0.1:", (string?)config["experimental"]!["clash_api"]!["external_controller"]);

        await EngineProcess.CheckAsync(EnginePath, json, CancellationToken.None, null);
    }

    [Fact]
    public async Task ChosenRulesGoThroughTheProxyWithTheirUdpBlockedAndTheRestDirect()
    {
        var settings = new AppSettings(true, @"C:\Tg\Telegram.exe", ["Example.com"])
        {
            ProxyHost = "proxy.example", ProxyApplications = ["app.exe"], GuardedPresets = ["Claude"],
        };

        var json = ConfigBuilder.Build(settings, 4100, Token, false, 2080, null, CoreControlOptions.Create(), null);
        var config = JsonNode.Parse(json)!;

        var mixed = config["inbounds"]![0]!;
        Assert.Equal(("mixed", "127.0.0.1", 2080), ((string?)mixed["type"], (string?)mixed["listen"], (int?)mixed["listen_port"]));
        var rules = config["route"]!["rules"]!.AsArray().Select(r => r!.AsObject()).ToList();
        var proxied = rules.Where(r => (string?)r["outbound"] == "nl").ToList();
        Assert.Contains("app.exe", Strings(proxied.Single(r => r["process_name"] is not null)["process_name"]));
        Assert.Contains("Claude.exe", Strings(proxied.Single(r => r["process_name"] is not null)["process_name"]));
        Assert.Equal([@"C:\Tg\Telegram.exe"], Strings(proxied.Single(r => r["process_path"] is not null)["process_path"]));
        var domains = Strings(proxied.Single(r => r["domain_suffix"] is not null)["domain_suffix"]);
        Assert.Contains("example.com", domains);
        Assert.Contains("anthropic.com", domains);
        foreach (var rule in proxied)
        {
            var blocked = rules.FindIndex(r => (string?)r["action"] == "reject" &&
                r.Where(p => p.Key is not ("network" or "action")).ToJsonString() == rule.Where(p => p.Key != "outbound").ToJsonString());
            Assert.InRange(blocked, 0, rules.IndexOf(rule) - 1);
            Assert.Equal(["udp", "icmp"], Strings(rules[blocked]["network"]));
        }
        Assert.DoesNotContain(rules, r => (string?)r["action"] == "reject" && r.Count == 2);
        Assert.Equal("direct", (string?)config["route"]!["final"]);
        Assert.Empty(config["dns"]!["rules"]!.AsArray());

        await EngineProcess.CheckAsync(EnginePath, json, CancellationToken.None, null);
    }
}

file static class JsonObjectExtensions
{
    public static string ToJsonString(this IEnumerable<KeyValuePair<string, JsonNode?>> fields) =>
        new JsonObject(fields.Select(p => KeyValuePair.Create(p.Key, p.Value?.DeepClone()))).ToJsonString();
}
