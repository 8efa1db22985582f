using System.Net;
using System.Text;
using ProxySwitcher.Core;

namespace ProxySwitcher.Core.Tests;

public class CoreRulesTests
{
    [Fact]
    public void DomainRulesNormalizeUrlsAndDropRepeats()
    {
        var domains = DomainRules.NormalizeAll(["https://WWW.Example.com/path?q=1", "www.example.com.", "пример.рф"]);
        Assert.Equal(["www.example.com", "xn--e1afmkfd.xn--p1ai"], domains);
    }

    [Theory]
    [InlineData("localhost")]
    [InlineData("1.2.3.4")]
    [InlineData("*.example.com")]
    [InlineData("user@example.com")]
    [InlineData("ftp://example.com")]
    public void DomainRulesRefuseWhatIsNotADomain(string input) =>
        Assert.Throws<ArgumentException>(() => DomainRules.Normalize(input));

    [Fact]
    public void ApplicationRulesKeepNamesAndRefuseServiceProcesses()
    {
        Assert.Equal(["Telegram.exe", "chrome.exe"], ApplicationRules.NormalizeAll([" Telegram.exe ", "chrome.exe", "TELEGRAM.EXE"]));
        Assert.Throws<ArgumentException>(() => ApplicationRules.Normalize("sing-box.exe"));
        Assert.Throws<ArgumentException>(() => ApplicationRules.Normalize("notepad"));
        Assert.Throws<ArgumentException>(() => ApplicationRules.NormalizeAll(Enumerable.Range(0, 65).Select(i => $"app{i}.exe")));
    }

    [Fact]
    public void GuardPresetsExpandIntoTheirDomainsApplicationsAndTelegram()
    {
        var rules = GuardPresetRules.Expand(new AppSettings { GuardedPresets = [" claude ", "Telegram", "Claude"] });
        Assert.True(rules.HasAny);
        Assert.True(rules.TelegramGuarded);
        Assert.Contains("Claude.exe", rules.Applications);
        Assert.Contains(DomainRules.Claude[0], rules.Domains);
        Assert.Contains(DomainRules.Telegram[0], rules.Domains);
        Assert.False(GuardPresetRules.Expand(new AppSettings()).HasAny);
        Assert.Throws<ArgumentException>(() => GuardPresetRules.NormalizeAll(["NoSuchCard"]));
        // An invalid Telegram path is refused even when nothing is guarded.
        Assert.Throws<ArgumentException>(() => GuardPresetRules.Expand(new AppSettings { TelegramPath = @"\\server\share\Telegram.exe" }));
    }

    [Fact]
    public void CountryCatalogFindsByCodeAndNormalizesTheChoice()
    {
        Assert.Equal("Германия", CountryCatalog.Find(" de ")?.RussianName);
        Assert.Null(CountryCatalog.Find("XX"));
        Assert.Equal("DE", CountryCatalog.NormalizeCode("de"));
        Assert.Equal("", CountryCatalog.NormalizeCode("  "));
        Assert.Throws<UserVisibleException>(() => CountryCatalog.NormalizeCode("Этой страны нет"));
    }

    [Theory]
    [InlineData("socks5://user:p%40ss@Proxy.Example.com:1080/", "proxy.example.com", 1080, ProxyProtocol.Socks5, false, "user", "p@ss")]
    // The harmless mistake: a trailing second line and login:password put before the address.
    [InlineData("user:secret:10.0.0.5:3128\nsecond line", "10.0.0.5", 3128, ProxyProtocol.Http, false, "user", "secret")]
    [InlineData("[::1]:443", "::1", 443, ProxyProtocol.Https, true, "", "")]
    [InlineData("socks4://proxy.example.com:1080:UserID", "proxy.example.com", 1080, ProxyProtocol.Socks4, false, "UserID", "")]
    public void ProxyStringParserReadsEachForm(string raw, string host, int port, ProxyProtocol protocol, bool tls, string user, string password)
    {
        Assert.True(ProxyStringParser.TryParse(raw, out var parsed, out var error), error);
        Assert.Equal(new ParsedProxyString(host, port, protocol, tls, user, password), parsed);
    }

    [Theory]
    [InlineData("")]
    [InlineData("ftp://proxy.example.com:21")]
    [InlineData("proxy.example.com:70000")]
    [InlineData("proxy.example.com:8080:user")]
    [InlineData("http://us%3Aer:pass@proxy.example.com:8080")]
    [InlineData("bad host!:8080")]
    public void ProxyStringParserRefusesWithAMessage(string raw)
    {
        Assert.False(ProxyStringParser.TryParse(raw, out var parsed, out var error));
        Assert.Null(parsed);
        Assert.NotEmpty(error);
    }

    [Fact]
    public void ProxyEndpointValidatesHostPortAndProtocolPairs()
    {
        Assert.Equal("proxy.example.com", ProxyEndpoint.Create(" Proxy.Example.COM ", 8080, ProxyProtocol.Http, false).Host);
        Assert.Equal("::1", ProxyEndpoint.Create("[::1]", 1080, ProxyProtocol.Socks5, true).Host);
        var none = ProxyEndpoint.Unconfigured;
        Assert.Throws<ArgumentException>(() => ProxyEndpoint.Create(none.Host, none.Port, none.Protocol, none.UseTls));
        Assert.Throws<ArgumentException>(() => ProxyEndpoint.Create("proxy.example.com", 0, ProxyProtocol.Http, false));
        Assert.Throws<ArgumentException>(() => ProxyEndpoint.Create("proxy.example.com", 443, ProxyProtocol.Https, false));
        Assert.Throws<ArgumentException>(() => ProxyEndpoint.Create("proxy.example.com", 80, ProxyProtocol.Http, true));
        Assert.Throws<ArgumentException>(() => ProxyEndpoint.Create("proxy.example.com", 80, (ProxyProtocol)9, false));
    }

    [Fact]
    public void TelegramPathIsEmptyOrAFullDriveLetterExePath()
    {
        Assert.Equal("", ConfigBuilder.ValidateTelegramPath("  "));
        Assert.Equal(@"C:\Apps\Telegram.exe", ConfigBuilder.ValidateTelegramPath(@" C:\Apps\Telegram.exe "));
        foreach (var bad in new[] { "Telegram.exe", @"\\server\share\Telegram.exe", @"C:\Apps\*.exe", @"C:\Apps\Telegram.lnk", @"C:\Apps\a:b.exe" })
            Assert.Throws<ArgumentException>(() => ConfigBuilder.ValidateTelegramPath(bad));
    }

    [Fact]
    public void ConnectionMonitorBuildsRowsFromAControllerSnapshot()
    {
        var monitor = new ConnectionMonitor();
        var first = DateTimeOffset.UtcNow;
        monitor.ApplySnapshot(Encoding.UTF8.GetBytes("""
            {"uploadTotal":10,"downloadTotal":20,"connections":[
             {"id":"6F9619FF-8B86-D011-B42D-00CF4FC964FF","upload":3,"download":4,"chains":["nl"],
              "metadata":{"host":"example.com","destinationPort":"443","network":"tcp","processPath":"C:\\Apps\\chrome.exe"}},
             {"id":"00000000-0000-0000-0000-000000000001","chains":["direct"],
              "metadata":{"destinationIP":"::1","destinationPort":"53","network":"udp"}}]}
            """), first);
        var rows = monitor.Snapshot();
        var proxied = Assert.Single(rows, r => r.Route == "nl");
        Assert.Equal("example.com:443", proxied.Target);
        Assert.Equal("TCP", proxied.Detail);
        Assert.Equal(3, proxied.SentBytes);
        Assert.Equal("[::1]:53", Assert.Single(rows, r => r.Route == "direct").Target);
        Assert.Equal((10, 20), (monitor.UploadedBytes, monitor.DownloadedBytes));
        Assert.True(monitor.IsAvailable);

        // A connection missing from the next snapshot is kept as finished.
        monitor.ApplySnapshot(Encoding.UTF8.GetBytes("""{"connections":[]}"""), first.AddSeconds(1));
        Assert.All(monitor.Snapshot(), row => Assert.Equal("Завершено", row.State));
    }

    [Theory]
    [InlineData("""{"connections":{}}""")]
    [InlineData("""{"connections":[{"id":"not-a-guid","metadata":{}}]}""")]
    [InlineData("""{"connections":[{"id":"00000000-0000-0000-0000-000000000001","metadata":{"host":"a.example","destinationPort":"0","network":"tcp"}}]}""")]
    public void ConnectionMonitorRejectsAMalformedSnapshotWhole(string json) =>
        Assert.Throws<IOException>(() => new ConnectionMonitor().ApplySnapshot(Encoding.UTF8.GetBytes(json), DateTimeOffset.UtcNow));

    [Fact]
    public void ConnectionMonitorRecordsAProxyRefusalOfATarget()
    {
        var monitor = new ConnectionMonitor();
        monitor.TargetFailed("blocked.example:443", 502, ProxyProtocol.Http);
        var row = Assert.Single(monitor.Snapshot());
        Assert.Equal("Ошибка", row.State);
        Assert.StartsWith("HTTP 502. Прокси вернул 502", row.Detail);
    }

    [Theory]
    [InlineData(HttpStatusCode.OK, """{"ip":"198.51.100.7","country":"de"}""", "DE")]
    [InlineData(HttpStatusCode.OK, """{"country":"DE","country":"FR"}""", null)]
    [InlineData(HttpStatusCode.OK, """{"country":"XX"}""", null)]
    [InlineData(HttpStatusCode.OK, "not json", null)]
    [InlineData(HttpStatusCode.TooManyRequests, """{"country":"DE"}""", null)]
    public async Task GeoCountryServiceReadsTheClientCountry(HttpStatusCode status, string body, string? expected)
    {
        using var service = new GeoCountryService(new AnsweringHandler(status, body));
        var country = await service.GetClientCountryAsync(CancellationToken.None);
        Assert.Equal(expected, country?.Code);
    }

    [Fact]
    public async Task GeoCountryServiceRefusesAnOversizedAnswer()
    {
        using var service = new GeoCountryService(new AnsweringHandler(HttpStatusCode.OK, "{\"country\":\"DE\",\"pad\":\"" + new string('x', 5000) + "\"}"));
        Assert.Null(await service.GetClientCountryAsync(CancellationToken.None));
    }

    [Fact]
    public void RoutingPlanSelectsTheLongestPrefixAndItsPhysicalRoute()
    {
        var lan = new Ipv4Prefix(Ipv4Prefix.AddressValue(IPAddress.Parse("192.168.1.0")), 24);
        var plan = new Ipv4RoutingPlan(1,
            [new Ipv4RoutingInterface(10, 1, "Ethernet"), new Ipv4RoutingInterface(20, 2, "VPN", true)],
            [new Ipv4EgressRoute(lan, 0), new Ipv4EgressRoute(new Ipv4Prefix(0, 0), 1)],
            [new Ipv4Prefix(0, 0)],
            [new Ipv4EgressRoute(new Ipv4Prefix(0, 0), 0)]);
        Assert.Equal("Ethernet", plan.SelectInterface(IPAddress.Parse("192.168.1.20")).Alias);
        Assert.Equal("VPN", plan.SelectInterface(IPAddress.Parse("8.8.8.8")).Alias);
        Assert.Equal("Ethernet", plan.SelectInterface(IPAddress.Parse("8.8.8.8"), true).Alias);
        Assert.Equal("direct-1", plan.OutboundTag(1));
        Assert.Equal("192.168.1.0/24", lan.Cidr);
    }

    [Fact]
    public void RoutingPlanRefusesUnorderedOrDuplicateInput()
    {
        var wide = new Ipv4EgressRoute(new Ipv4Prefix(0, 0), 0);
        var narrow = new Ipv4EgressRoute(new Ipv4Prefix(0x0A000000, 8), 0);
        Ipv4RoutingInterface[] one = [new Ipv4RoutingInterface(10, 1, "Ethernet")];
        Assert.Throws<IOException>(() => new Ipv4RoutingPlan(1, one, [wide, narrow], [new Ipv4Prefix(0, 0)]));
        Assert.Throws<IOException>(() => new Ipv4RoutingPlan(0, one, [wide], [new Ipv4Prefix(0, 0)]));
        Assert.Throws<IOException>(() => new Ipv4RoutingPlan(1, [one[0], one[0] with { Luid = 11, Alias = "ETHERNET" }], [wide], [new Ipv4Prefix(0, 0)]));
        Assert.Throws<IOException>(() => new Ipv4Prefix(0x0A000001, 8));
    }

    private sealed class AnsweringHandler(HttpStatusCode status, string body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Assert.Equal(GeoCountryService.Endpoint, request.RequestUri);
            return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") });
        }
    }
}
