// Stand-in for the sing-box engine (engine/sing-box.exe, 1.14.3), used by ProxySwitcher's tests
// only. It is not sing-box and does only what ProxySwitcher's calls need:
//   check -c FILE  parses the configuration and exits with 1 on a broken one;
//   run -c FILE    serves the configuration's mixed inbound, relaying each HTTP CONNECT through the
//                  HTTP outbound "nl", and its Clash API's GET /connections (Bearer secret) with
//                  the connections it relays. Route rules are checked, not applied: every
//                  connection goes through "nl". TUN inbounds pass the check but are not served:
//                  with one, run serves only the Clash API.
// Like sing-box, it logs to standard error, including "restful api listening at ADDRESS".
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

// Parses the arguments, lets Config.Load validate the file and reduce it to endpoints and
// credentials, and for run hands them to Engine. Engine's two accept loops share the open
// dictionary and the byte totals: RelayAsync adds each established tunnel and removes it when both
// pumps end, and ApiAsync reads them for each /connections reply.
var command = args.FirstOrDefault();
var index = Array.IndexOf(args, "-c");
if (command is not ("check" or "run") || index < 0 || index + 1 >= args.Length)
{
    Console.Error.WriteLine("usage: sing-box check|run -c FILE");
    return 2;
}
var path = args[index + 1];
Config config;
try
{
    config = Config.Load(path);
    if (command == "check") return 0;
    if (config.Upstream is null || config.Controller is null)
        throw new InvalidDataException("the stand-in serves only a mixed or TUN inbound, the \"nl\" HTTP outbound and the Clash API");
}
catch (Exception error) when (error is IOException or InvalidDataException or JsonException or InvalidOperationException or FormatException or UnauthorizedAccessException)
{
    Console.Error.WriteLine($"FATAL[0000] decode config at {path}: {error.Message}");
    return 1;
}
await new Engine(config).RunAsync();
return 0;

sealed record Config(IPEndPoint? Mixed, IPEndPoint? Upstream, string? Username, string? Password, IPEndPoint? Controller, string Secret)
{
    /// <summary>
    /// sing-box also accepts the resolve rule action, but this stub does not list it, so a rule
    /// that uses it fails the check here.
    /// </summary>
    private static readonly string[] Actions = ["route", "reject", "hijack-dns", "sniff", "route-options"];

    public static Config Load(string path)
    {
        var root = JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? throw Broken("the configuration is not an object");
        var tags = new HashSet<string>(StringComparer.Ordinal);
        JsonObject? nl = null;
        foreach (var outbound in Objects(root, "outbounds"))
        {
            var tag = Text(outbound, "tag");
            if (!tags.Add(tag)) throw Broken($"duplicate outbound tag: {tag}");
            switch (Text(outbound, "type"))
            {
                case "http":
                    Text(outbound, "server");
                    Port(outbound, "server_port");
                    if (tag == "nl") nl = outbound;
                    break;
                case "direct": break;
                default: throw Broken($"outbound {tag}: unknown type");
            }
        }
        JsonObject? mixed = null;
        foreach (var inbound in Objects(root, "inbounds"))
            switch (Text(inbound, "type"))
            {
                case "mixed": Text(inbound, "listen"); Port(inbound, "listen_port"); mixed = inbound; break;
                case "tun": Text(inbound, "interface_name"); break;
                default: throw Broken("unknown inbound type");
            }
        if (root["route"] is JsonObject route)
        {
            foreach (var rule in route["rules"] as JsonArray ?? [])
            {
                var item = rule as JsonObject ?? throw Broken("route rule is not an object");
                var action = item["action"]?.GetValue<string>() ?? "route";
                if (!Actions.Contains(action)) throw Broken($"unknown rule action: {action}");
                if (action == "route" && !tags.Contains(Text(item, "outbound")))
                    throw Broken($"outbound not found: {item["outbound"]}");
            }
            if (route["final"] is JsonNode final && !tags.Contains(final.GetValue<string>()))
                throw Broken($"default outbound not found: {final}");
        }
        var api = root["experimental"]?["clash_api"] as JsonObject;
        return new Config(
            mixed is null ? null : new IPEndPoint(IPAddress.Parse(Text(mixed, "listen")), Port(mixed, "listen_port")),
            nl is null ? null : new IPEndPoint(IPAddress.Parse(Text(nl, "server")), Port(nl, "server_port")),
            nl?["username"]?.GetValue<string>(), nl?["password"]?.GetValue<string>(),
            api is null ? null : IPEndPoint.Parse(Text(api, "external_controller")),
            api?["secret"]?.GetValue<string>() ?? "");
    }

    private static IEnumerable<JsonObject> Objects(JsonObject root, string key) =>
        (root[key] as JsonArray ?? throw Broken($"missing {key}"))
        .Select(node => node as JsonObject ?? throw Broken($"{key}: not an object"));

    private static string Text(JsonObject item, string key) =>
        item[key]?.GetValue<string>() is { Length: > 0 } value ? value : throw Broken($"missing {key}");

    private static int Port(JsonObject item, string key) =>
        item[key]?.GetValue<int>() is int port and >= 0 and <= 65535 ? port : throw Broken($"invalid {key}");

    private static InvalidDataException Broken(string message) => new(message);
}

sealed class Engine(Config config)
{
    private readonly ConcurrentDictionary<Guid, Relayed> open = new();
    private long uploadTotal, downloadTotal;

    public async Task RunAsync()
    {
        var mixed = config.Mixed is null ? null : new TcpListener(config.Mixed);
        mixed?.Start();
        if (mixed is not null) Log($"inbound/mixed[mixed-in]: tcp server started at {mixed.LocalEndpoint}");
        var api = new TcpListener(config.Controller!);
        api.Start();
        Log($"clash-api: restful api listening at {api.LocalEndpoint}");
        Log("sing-box started");
        await Task.WhenAll(mixed is null ? Task.CompletedTask : AcceptAsync(mixed, RelayAsync), AcceptAsync(api, ApiAsync));
    }

    private static async Task AcceptAsync(TcpListener listener, Func<TcpClient, Task> serve)
    {
        while (true)
        {
            var client = await listener.AcceptTcpClientAsync();
            _ = Task.Run(async () =>
            {
                using (client)
                {
                    try { await serve(client); }
                    catch (Exception error) { Log($"connection closed: {error.Message}"); }
                }
            });
        }
    }

    private async Task RelayAsync(TcpClient client)
    {
        var local = client.GetStream();
        var request = (await ReadHeaderAsync(local)).Split("\r\n")[0].Split(' ');
        // sing-box's mixed inbound also serves SOCKS4, SOCKS5 and plain HTTP proxy requests. This
        // stub reads only an HTTP header, so any request other than CONNECT gets 405, and a SOCKS
        // greeting never forms a header.
        if (request is not ["CONNECT", var target, _])
        {
            await WriteAsync(local, "HTTP/1.1 405 Method Not Allowed\r\nContent-Length: 0\r\n\r\n");
            return;
        }
        using var upstream = new TcpClient();
        await upstream.ConnectAsync(config.Upstream!);
        var remote = upstream.GetStream();
        var authorization = config.Username is null ? "" :
            "Proxy-Authorization: Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{config.Username}:{config.Password}")) + "\r\n";
        await WriteAsync(remote, $"CONNECT {target} HTTP/1.1\r\nHost: {target}\r\n{authorization}\r\n");
        var reply = (await ReadHeaderAsync(remote)).Split(' ');
        if (reply.Length < 2 || reply[1] != "200")
        {
            Log($"outbound/http[nl]: open connection to {target}: HTTP {string.Join(' ', reply.Skip(1).Take(1))}");
            await WriteAsync(local, "HTTP/1.1 502 Bad Gateway\r\nContent-Length: 0\r\n\r\n");
            return;
        }
        await WriteAsync(local, "HTTP/1.1 200 Connection established\r\n\r\n");
        var relayed = new Relayed(target, (IPEndPoint)client.Client.RemoteEndPoint!);
        open[relayed.Id] = relayed;
        Log($"outbound/http[nl]: outbound connection to {target}");
        try
        {
            await Task.WhenAll(
                PumpAsync(local, remote, upstream.Client, n => { Interlocked.Add(ref relayed.Upload, n); Interlocked.Add(ref uploadTotal, n); }),
                PumpAsync(remote, local, client.Client, n => { Interlocked.Add(ref relayed.Download, n); Interlocked.Add(ref downloadTotal, n); }));
        }
        finally { open.TryRemove(relayed.Id, out _); }
    }

    /// <summary>Copies until the source ends, then ends the sending side of the destination.</summary>
    private static async Task PumpAsync(Stream from, Stream to, Socket toSocket, Action<int> counted)
    {
        var buffer = new byte[16384];
        try
        {
            int read;
            while ((read = await from.ReadAsync(buffer)) > 0)
            {
                await to.WriteAsync(buffer.AsMemory(0, read));
                counted(read);
            }
            toSocket.Shutdown(SocketShutdown.Send);
        }
        catch (Exception error) when (error is IOException or SocketException or ObjectDisposedException) { }
    }

    private async Task ApiAsync(TcpClient client)
    {
        var stream = client.GetStream();
        var lines = (await ReadHeaderAsync(stream)).Split("\r\n");
        var authorized = config.Secret.Length == 0 || lines.Skip(1).Any(line =>
            line.StartsWith("Authorization:", StringComparison.OrdinalIgnoreCase) &&
            line[(line.IndexOf(':') + 1)..].Trim() == "Bearer " + config.Secret);
        // sing-box's Clash API also serves other paths, such as /version, /proxies and /traffic.
        // This stub answers 404 to everything except GET /connections.
        var (status, body) = !authorized ? ("401 Unauthorized", "{\"message\":\"Unauthorized\"}")
            : lines[0].Split(' ') is ["GET", "/connections", _] ? ("200 OK", Connections())
            : ("404 Not Found", "{\"message\":\"Resource not found\"}");
        var bytes = Encoding.UTF8.GetBytes(body);
        await WriteAsync(stream, $"HTTP/1.1 {status}\r\nContent-Type: application/json\r\nContent-Length: {bytes.Length}\r\nConnection: close\r\n\r\n");
        await stream.WriteAsync(bytes);
    }

    private string Connections()
    {
        var connections = new JsonArray();
        foreach (var relayed in open.Values)
        {
            var colon = relayed.Target.LastIndexOf(':');
            var host = relayed.Target[..colon].Trim('[', ']');
            var literal = IPAddress.TryParse(host, out _);
            connections.Add(new JsonObject
            {
                ["id"] = relayed.Id.ToString(),
                ["metadata"] = new JsonObject
                {
                    ["network"] = "tcp", ["type"] = "mixed/mixed-in",
                    ["sourceIP"] = relayed.Source.Address.ToString(), ["sourcePort"] = relayed.Source.Port.ToString(),
                    ["destinationIP"] = literal ? host : "", ["destinationPort"] = relayed.Target[(colon + 1)..],
                    ["host"] = literal ? "" : host, ["dnsMode"] = "normal", ["processPath"] = "",
                },
                ["upload"] = Interlocked.Read(ref relayed.Upload),
                ["download"] = Interlocked.Read(ref relayed.Download),
                ["start"] = relayed.Start.ToString("O"),
                ["chains"] = new JsonArray("nl"),
                ["rule"] = "final", ["rulePayload"] = "",
            });
        }
        // memory is fixed at 0 here, whereas sing-box reports the process's memory use in this
        // field.
        return new JsonObject
        {
            ["downloadTotal"] = Interlocked.Read(ref downloadTotal),
            ["uploadTotal"] = Interlocked.Read(ref uploadTotal),
            ["connections"] = connections,
            ["memory"] = 0,
        }.ToJsonString();
    }

    /// <summary>Reads a header up to its blank line, byte by byte so that nothing after it is taken.</summary>
    private static async Task<string> ReadHeaderAsync(Stream stream)
    {
        var header = new List<byte>();
        var one = new byte[1];
        while (header.Count < 4 || header[^4] != '\r' || header[^3] != '\n' || header[^2] != '\r' || header[^1] != '\n')
        {
            if (header.Count > 16384 || await stream.ReadAsync(one) == 0) throw new IOException("incomplete header");
            header.Add(one[0]);
        }
        return Encoding.ASCII.GetString(header.ToArray(), 0, header.Count - 4);
    }

    private static Task WriteAsync(Stream stream, string text) => stream.WriteAsync(Encoding.ASCII.GetBytes(text)).AsTask();

    private static void Log(string message) => Console.Error.WriteLine($"INFO {message}");

    private sealed class Relayed(string target, IPEndPoint source)
    {
        public readonly Guid Id = Guid.NewGuid();
        public readonly DateTimeOffset Start = DateTimeOffset.UtcNow;
        public string Target { get; } = target;
        public IPEndPoint Source { get; } = source;
        public long Upload, Download;
    }
}
