using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace ProxySwitcher.Core;

/// <summary>
/// A proxy's refusal to open one target. Only that connection fails; the gateway stays
/// authorized. An IOException, so GatewayLocalProcessor's filter records it as TargetRejected.
/// </summary>
internal sealed class ProxyTargetException(string message) : IOException(message);

/// <summary>
/// The local gateway between the engine and the user's proxy. It listens on loopback for the
/// engine's HTTP outbound "nl", accepts only CONNECT authorised with its random Token, and opens
/// each tunnel through the proxy (HTTP CONNECT, optionally inside TLS, SOCKS4 or SOCKS5). The
/// user's credentials never leave this class. State is "unverified" until a tunnel opens,
/// "authorized" after, "blocked" once the proxy refuses the credentials or the session can no
/// longer vouch for routing, and "stopped" after disposal.
/// </summary>
internal sealed class ConnectGateway : IAsyncDisposable
{
    /// <summary>
    /// The user name the engine's outbound sends with Token as its password (Basic).
    /// </summary>
    internal const string LocalUsername = "ProxySwitcher";
    private const string ProbeHost = "example.com";
    private static readonly TimeSpan HeaderBudget = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan AdmissionTimeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan OpenBudget = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan ProbeBudget = TimeSpan.FromSeconds(20);
    private static long gatewayIds;

    /// <summary>
    /// Every tunnel stream returned by OpenAsync implements this, so the relay can pass on the
    /// client's end of stream. TLS to the proxy cannot be half-closed and answers false.
    /// </summary>
    internal interface IHalfClosableStream
    {
        bool TryHalfCloseSend();
    }

    private readonly string username;
    private readonly string password;
    private readonly ProxyEndpoint endpoint;
    private readonly X509Certificate2? trustedRoot;
    private readonly DiagnosticLog? diagnostics;
    private readonly string expectedAuthorization;
    private readonly long gatewayId = Interlocked.Increment(ref gatewayIds);
    private readonly SemaphoreSlim admission = new(32, 32);
    private readonly CancellationTokenSource lifetime = new();
    private readonly ConcurrentDictionary<Tunnel, byte> tunnels = new();
    private readonly ConcurrentDictionary<Task, byte> serving = new();
    private readonly object gate = new();
    private TcpListener? listener;
    private Task? accepting;
    private bool allowLoopback;
    private Ipv4RoutingPlan? plan;
    private bool routeViaVpn;
    private bool routingInvalid;
    private ulong confirmedGeneration;
    private string state = "unverified";
    private long localIds;
    private int proxyIds;
    private int attempted;
    private int established;

    public ConnectGateway(string username, string password, ProxyEndpoint endpoint,
        X509Certificate2? trustedRoot, DiagnosticLog? diagnostics)
    {
        ProxyProtocolRules.Validate(endpoint.Protocol, endpoint.UseTls);
        // HTTP/HTTPS/SOCKS5 take a login and password together or neither; SOCKS4 has only a
        // User ID. Basic splits at the first colon, and SOCKS5 carries each as at most 255 bytes.
        if (username.Any(char.IsControl) || password.Any(char.IsControl) ||
            (endpoint.Protocol == ProxyProtocol.Socks4
                ? password.Length != 0
                : (username.Length == 0) != (password.Length == 0)) ||
            (endpoint.Protocol is ProxyProtocol.Http or ProxyProtocol.Https && username.Contains(':')) ||
            Encoding.UTF8.GetByteCount(username) > 255 || Encoding.UTF8.GetByteCount(password) > 255)
            throw new ArgumentException("Некорректные реквизиты прокси.");
        this.username = username;
        this.password = password;
        this.endpoint = endpoint;
        this.trustedRoot = trustedRoot;
        this.diagnostics = diagnostics;
        Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        expectedAuthorization = "Basic " + Convert.ToBase64String(
            Encoding.ASCII.GetBytes(LocalUsername + ":" + Token));
        diagnostics?.RegisterSecret(Token);
        diagnostics?.RegisterSecret(expectedAuthorization);
    }

    public event Action<string>? Stage;
    public event Action<string>? TargetFailed;
    public event Action<string, int>? TargetRejected;
    public event Action<string, ProxyProtocol, int>? TargetProtocolRejected;
    public event Action<string>? Failed;

    /// <summary>
    /// 64 lowercase hex characters, the form PortableBrokerProtocol carries.
    /// </summary>
    public string Token { get; }
    public int Port { get; private set; }
    public ProxyProtocol Protocol => endpoint.Protocol;
    public bool UseTls => endpoint.UseTls;
    public string State { get { lock (gate) return state; } }
    public int Attempted => Volatile.Read(ref attempted);
    public int Established => Volatile.Read(ref established);
    public int ActiveConnections => tunnels.Count;
    public int LastHttpStatus { get; private set; }
    public int LastProtocolStatus { get; private set; }
    public string LastTarget { get; private set; } = "";
    public string LastStage { get; private set; } = "";

    /// <summary>
    /// The isolated session's proxy is on loopback; any other session refuses a proxy address on
    /// this computer, which would loop traffic back into the engine.
    /// </summary>
    internal void AllowIsolatedTransport() => allowLoopback = true;

    public void Start()
    {
        var started = new TcpListener(IPAddress.Loopback, 0);
        started.Start();
        listener = started;
        Port = ((IPEndPoint)started.LocalEndpoint).Port;
        accepting = AcceptAsync(started, lifetime.Token);
    }

    private async Task AcceptAsync(TcpListener source, CancellationToken session)
    {
        while (!session.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await source.AcceptTcpClientAsync(session).ConfigureAwait(false); }
            catch (Exception error) when (error is SocketException or OperationCanceledException or ObjectDisposedException) { return; }
            var task = ServeAsync(client, session);
            serving.TryAdd(task, 0);
            _ = task.ContinueWith(done => serving.TryRemove(done, out _), TaskScheduler.Default);
        }
    }

    private async Task ServeAsync(TcpClient client, CancellationToken session)
    {
        using (client)
        {
            var trace = new GatewayLocalTrace(gatewayId, Interlocked.Increment(ref localIds));
            try
            {
                await GatewayLocalProcessor.ServeAsync(client.GetStream(), expectedAuthorization, trace,
                    OpenAsync, session, HeaderBudget,
                    end => diagnostics?.Write("gateway.local", end.Format()),
                    error => diagnostics?.Exception("gateway.local", error)).ConfigureAwait(false);
            }
            catch (Exception error) { diagnostics?.Exception("gateway.local.unexpected", error); }
        }
    }

    /// <summary>
    /// Reads up to the blank line and no further, so bytes the client sends after the header
    /// stay in the stream for the relay.
    /// </summary>
    internal static Task<string> ReadLocalHeaderAsync(Stream stream, CancellationToken token,
        GatewayLocalTrace trace)
    {
        trace.Stage = GatewayLocalStage.Header;
        return ReadHeaderAsync(stream, token);
    }

    private static async Task<string> ReadHeaderAsync(Stream stream, CancellationToken token)
    {
        var buffer = new byte[8192];
        var count = 0;
        while (count < 4 || !buffer.AsSpan(count - 4, 4).SequenceEqual("\r\n\r\n"u8))
        {
            if (count == buffer.Length) throw new IOException("Заголовок HTTP слишком длинный.");
            if (await stream.ReadAsync(buffer.AsMemory(count, 1), token).ConfigureAwait(false) == 0)
                throw new EndOfStreamException("Соединение закрыто до конца заголовка HTTP.");
            count++;
        }
        return Encoding.ASCII.GetString(buffer, 0, count - 4);
    }

    /// <summary>
    /// Authorises with the proxy and completes TLS with example.com through it, trusting the
    /// system store and the isolated session's root. Failures other than the caller's
    /// cancellation come back as a UserVisibleException.
    /// </summary>
    public async Task ProbeAsync(CancellationToken token)
    {
        Stage?.Invoke("Проверяется допуск прокси и TLS example.com через него…");
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(token);
        budget.CancelAfter(ProbeBudget);
        try
        {
            await using var tunnel = await OpenAsync(ProbeHost + ":443", null, budget.Token).ConfigureAwait(false);
            await using var tls = new SslStream(tunnel, true, ValidateServerCertificate);
            LastStage = "probe.tls";
            await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = ProbeHost
            }, budget.Token).ConfigureAwait(false);
        }
        catch (Exception error) when (error is not UserVisibleException &&
            !(error is OperationCanceledException && token.IsCancellationRequested))
        {
            diagnostics?.Exception("gateway.probe", error);
            throw new UserVisibleException(error is ProxyTargetException ? error.Message : LastStage switch
            {
                "probe.tls" => "Прокси открыл example.com, но TLS с ним не проверен: сертификат не принят или соединение прервано.",
                "proxy.tls" => "TLS с прокси не установлен: сертификат прокси не принят или сервер не поддерживает TLS.",
                "proxy.dns" => "Адрес прокси не найден в DNS.",
                "proxy.tcp" => "Прокси недоступен: TCP-соединение не установлено.",
                _ => "Прокси не ответил по выбранному протоколу. Проверьте тип прокси и TLS."
            });
        }
        Stage?.Invoke("Допуск прокси и TLS example.com проверены.");
    }

    /// <summary>
    /// Opens one tunnel to "host:port" through the proxy. The local processor, the probe and the
    /// exit-IP lookup all come through here.
    /// </summary>
    internal async Task<Stream> OpenAsync(string authority, GatewayLocalTrace? trace, CancellationToken token)
    {
        void Mark(string stage) { LastStage = stage; trace?.SetProxyStage(stage); }
        Mark("proxy.target.validation");
        var (host, port) = ParseAuthority(authority);
        lock (gate)
            if (state is "blocked" or "stopped" || routingInvalid)
                throw new IOException("Шлюз закрыт для новых соединений.");
        Interlocked.Increment(ref attempted);
        LastTarget = authority;
        Mark("admission");
        await GatewayAdmissionQueue.WaitAsync(admission, AdmissionTimeout, token, lifetime.Token, trace)
            .ConfigureAwait(false);
        Socket? socket = null;
        Stream? stream = null;
        try
        {
            using var budget = CancellationTokenSource.CreateLinkedTokenSource(token, lifetime.Token);
            budget.CancelAfter(OpenBudget);
            var cancel = budget.Token;
            if (trace is not null) trace.ProxyId = Interlocked.Increment(ref proxyIds);
            Mark("proxy.dns");
            var addresses = await ResolveProxyAsync(cancel).ConfigureAwait(false);
            if (!allowLoopback && addresses.Any(a => IPAddress.IsLoopback(a) || a.Equals(IPAddress.Any) || a.Equals(IPAddress.IPv6Any)))
                throw new UserVisibleException("Адрес прокси указывает на этот компьютер. Укажите внешний прокси-сервер.");
            Mark("proxy.tcp");
            Ipv4RoutingInterface? selected;
            (socket, selected) = await ConnectProxyAsync(addresses, cancel).ConfigureAwait(false);
            stream = new NetworkStream(socket, false);
            if (endpoint.UseTls)
            {
                Mark("proxy.tls");
                var tls = new SslStream(stream, false, ValidateServerCertificate);
                stream = tls;
                await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
                {
                    TargetHost = endpoint.Host
                }, cancel).ConfigureAwait(false);
            }
            if (endpoint.Protocol == ProxyProtocol.Socks5)
                await Socks5Async(stream, host, port, authority, Mark, cancel).ConfigureAwait(false);
            else if (endpoint.Protocol == ProxyProtocol.Socks4)
                await Socks4Async(stream, host, port, authority, Mark, cancel).ConfigureAwait(false);
            else
                await HttpConnectAsync(stream, host, port, authority, Mark, cancel).ConfigureAwait(false);
            Mark("proxy.connect.ready");
            var tunnel = new Tunnel(this, socket, stream, (IPEndPoint)socket.RemoteEndPoint!, selected);
            tunnels.TryAdd(tunnel, 0);
            Interlocked.Increment(ref established);
            lock (gate) if (state == "unverified") state = "authorized";
            // A routing change or disposal that ran while this tunnel opened has not seen it.
            if (lifetime.IsCancellationRequested || !StillRouted(tunnel))
            {
                tunnel.Dispose();
                throw new IOException("Шлюз закрыт для новых соединений.");
            }
            return tunnel;
        }
        catch
        {
            stream?.Dispose();
            socket?.Dispose();
            throw;
        }
        finally { admission.Release(); }
    }

    private async Task<(Socket, Ipv4RoutingInterface?)> ConnectProxyAsync(IPAddress[] addresses, CancellationToken token)
    {
        Ipv4RoutingPlan? current;
        bool viaVpn;
        lock (gate) { current = plan; viaVpn = routeViaVpn; }
        Exception? last = null;
        foreach (var address in addresses)
        {
            var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
            try
            {
                // Only IPv4 is captured by the plan; its sockets are pinned to the interface the
                // plan names for the proxy (IP_UNICAST_IF takes the index in network order).
                var selected = current is not null && address.AddressFamily == AddressFamily.InterNetwork
                    ? current.SelectInterface(address, !viaVpn) : null;
                if (selected is not null && OperatingSystem.IsWindows())
                    socket.SetSocketOption(SocketOptionLevel.IP, (SocketOptionName)31,
                        IPAddress.HostToNetworkOrder((int)selected.Index));
                await socket.ConnectAsync(address, endpoint.Port, token).ConfigureAwait(false);
                return (socket, selected);
            }
            catch (Exception error) when (error is SocketException)
            {
                socket.Dispose();
                last = error;
            }
            catch
            {
                socket.Dispose();
                throw;
            }
        }
        throw last ?? new SocketException((int)SocketError.HostNotFound);
    }

    private async Task HttpConnectAsync(Stream stream, string host, int port, string target,
        Action<string> mark, CancellationToken token)
    {
        mark("proxy.connect.write");
        var authority = FormatAuthority(host, port);
        var request = $"CONNECT {authority} HTTP/1.1\r\nHost: {authority}\r\n";
        if (username.Length != 0)
            request += "Proxy-Authorization: Basic " + Convert.ToBase64String(
                Encoding.UTF8.GetBytes(username + ":" + password)) + "\r\n";
        await stream.WriteAsync(Encoding.UTF8.GetBytes(request + "\r\n"), token).ConfigureAwait(false);
        await stream.FlushAsync(token).ConfigureAwait(false);
        mark("proxy.connect.response");
        var status = (await ReadHeaderAsync(stream, token).ConfigureAwait(false)).Split("\r\n")[0].Split(' ');
        if (status.Length < 2 || !status[0].StartsWith("HTTP/1.", StringComparison.Ordinal) ||
            !int.TryParse(status[1], NumberStyles.None, CultureInfo.InvariantCulture, out var code))
            throw new IOException("Прокси ответил не по протоколу HTTP.");
        LastHttpStatus = code;
        // Some proxies (tinyproxy) answer refused credentials with 401 rather than 407.
        if (code is 401 or 407)
            throw Block("Прокси отклонил логин или пароль (HTTP " + code.ToString(CultureInfo.InvariantCulture) + ").");
        if (code is < 200 or > 299)
        {
            TargetRejected?.Invoke(target, code);
            throw Reject(target, "HTTP " + code.ToString(CultureInfo.InvariantCulture));
        }
    }

    private async Task Socks5Async(Stream stream, string host, int port, string target,
        Action<string> mark, CancellationToken token)
    {
        mark("proxy.socks5.method");
        var method = username.Length == 0 ? (byte)0 : (byte)2;
        await stream.WriteAsync(new byte[] { 5, 1, method }, token).ConfigureAwait(false);
        var reply = new byte[2];
        await stream.ReadExactlyAsync(reply, token).ConfigureAwait(false);
        if (reply[0] != 5) throw new IOException("Прокси ответил не по протоколу SOCKS5.");
        if (reply[1] != method)
            throw Block(method == 0
                ? "Прокси SOCKS5 требует логин и пароль."
                : "Прокси SOCKS5 не принимает вход по логину и паролю.");
        if (method == 2)
        {
            mark("proxy.socks5.auth");
            var user = Encoding.UTF8.GetBytes(username);
            var secret = Encoding.UTF8.GetBytes(password);
            await stream.WriteAsync((byte[])[1, (byte)user.Length, .. user, (byte)secret.Length, .. secret], token)
                .ConfigureAwait(false);
            await stream.ReadExactlyAsync(reply, token).ConfigureAwait(false);
            if (reply[1] != 0) throw Block("Прокси SOCKS5 отклонил логин или пароль.");
        }
        mark("proxy.socks5.request");
        byte[] address = TryParseIp(host, out var ip)
            ? [ip.AddressFamily == AddressFamily.InterNetwork ? (byte)1 : (byte)4, .. ip.GetAddressBytes()]
            : [3, (byte)host.Length, .. Encoding.ASCII.GetBytes(host)];
        await stream.WriteAsync((byte[])[5, 1, 0, .. address, (byte)(port >> 8), (byte)port], token)
            .ConfigureAwait(false);
        mark("proxy.socks5.response");
        var head = new byte[5];
        await stream.ReadExactlyAsync(head, token).ConfigureAwait(false);
        if (head[0] != 5) throw new IOException("Прокси ответил не по протоколу SOCKS5.");
        LastProtocolStatus = head[1];
        if (head[1] != 0)
        {
            TargetProtocolRejected?.Invoke(target, ProxyProtocol.Socks5, head[1]);
            throw Reject(target, "SOCKS5 " + head[1].ToString(CultureInfo.InvariantCulture));
        }
        // The bound address that follows is read and dropped; its first byte is already in head.
        var rest = head[3] switch { 1 => 5, 4 => 17, 3 => head[4] + 2, _ => -1 };
        if (rest < 0) throw new IOException("Прокси ответил не по протоколу SOCKS5.");
        await stream.ReadExactlyAsync(new byte[rest], token).ConfigureAwait(false);
    }

    /// <summary>
    /// A name is sent SOCKS4a-style (address 0.0.0.1 followed by the name), so it is resolved by
    /// the proxy; the User ID is the login.
    /// </summary>
    private async Task Socks4Async(Stream stream, string host, int port, string target,
        Action<string> mark, CancellationToken token)
    {
        mark("proxy.socks4.request");
        var named = !TryParseIp(host, out var ip);
        if (!named && ip.AddressFamily != AddressFamily.InterNetwork)
            throw new ArgumentException("SOCKS4 не поддерживает IPv6.");
        byte[] request = [4, 1, (byte)(port >> 8), (byte)port,
            .. named ? [0, 0, 0, 1] : ip.GetAddressBytes(), .. Encoding.UTF8.GetBytes(username), 0,
            .. named ? [.. Encoding.ASCII.GetBytes(host), 0] : Array.Empty<byte>()];
        await stream.WriteAsync(request, token).ConfigureAwait(false);
        mark("proxy.socks4.response");
        var reply = new byte[8];
        await stream.ReadExactlyAsync(reply, token).ConfigureAwait(false);
        if (reply[0] != 0) throw new IOException("Прокси ответил не по протоколу SOCKS4.");
        LastProtocolStatus = reply[1];
        // 92 and 93 refuse the client's identity rather than the target.
        if (reply[1] is 92 or 93) throw Block("Прокси SOCKS4 отклонил User ID.");
        if (reply[1] != 90)
        {
            TargetProtocolRejected?.Invoke(target, ProxyProtocol.Socks4, reply[1]);
            throw Reject(target, "SOCKS4 " + reply[1].ToString(CultureInfo.InvariantCulture));
        }
    }

    private ProxyTargetException Reject(string target, string code)
    {
        var message = $"Прокси отклонил открытие {target} ({code}). Прямого обхода нет.";
        TargetFailed?.Invoke(message);
        return new ProxyTargetException(message);
    }

    /// <summary>
    /// Refused credentials close the gateway to new connections; Failed is raised once, by the
    /// first refusal.
    /// </summary>
    private UserVisibleException Block(string message)
    {
        message += " Новые соединения через шлюз закрыты; проверьте реквизиты.";
        bool first;
        lock (gate)
        {
            first = state is "unverified" or "authorized";
            if (first) state = "blocked";
        }
        if (first) Failed?.Invoke(message);
        return new UserVisibleException(message);
    }

    /// <summary>
    /// "host:port" or "[IPv6]:port"; a bad authority is an ArgumentException, which the local
    /// processor reports as InvalidAuthority.
    /// </summary>
    private static (string Host, int Port) ParseAuthority(string authority)
    {
        var colon = authority.LastIndexOf(':');
        var host = colon > 0 ? authority[..colon] : "";
        if (host.StartsWith('[') && host.EndsWith(']'))
            host = IPAddress.TryParse(host[1..^1], out var v6) && v6.AddressFamily == AddressFamily.InterNetworkV6
                ? host[1..^1] : "";
        else if (host.Length > 255 || host.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '.' and not '-' and not '_'))
            host = "";
        if (host.Length == 0 || !int.TryParse(authority[(colon + 1)..], NumberStyles.None,
                CultureInfo.InvariantCulture, out var port) || port is < 1 or > 65535)
            throw new ArgumentException("Некорректный адрес цели.");
        return (host, port);
    }

    /// <summary>
    /// Only complete literals count as addresses, so a short form such as "1" stays a name.
    /// </summary>
    private static bool TryParseIp(string host, out IPAddress address) =>
        IPAddress.TryParse(host, out address!) &&
        (host.Contains(':') || host.Count(c => c == '.') == 3);

    private static string FormatAuthority(string host, int port) =>
        (host.Contains(':') ? "[" + host + "]" : host) + ":" + port.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// The system store decides first; a chain error alone is then retried against the isolated
    /// session's root. A name mismatch is never accepted.
    /// </summary>
    internal bool ValidateServerCertificate(object sender, X509Certificate? certificate,
        X509Chain? chain, SslPolicyErrors errors)
    {
        if (errors == SslPolicyErrors.None) return true;
        if (trustedRoot is null || certificate is null || errors != SslPolicyErrors.RemoteCertificateChainErrors)
            return false;
        using var custom = new X509Chain();
        custom.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        custom.ChainPolicy.CustomTrustStore.Add(trustedRoot);
        custom.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        if (chain is not null) custom.ChainPolicy.ExtraStore.AddRange(chain.ChainPolicy.ExtraStore);
        return custom.Build(certificate as X509Certificate2 ?? new X509Certificate2(certificate));
    }

    /// <summary>
    /// Checks that the plan routes the proxy before it is used, then pins new upstream sockets to
    /// its interfaces.
    /// </summary>
    public async Task PrepareRoutingAsync(Ipv4RoutingPlan routingPlan, bool viaVpn, CancellationToken token)
    {
        await CheckRouteAsync(routingPlan, viaVpn, token).ConfigureAwait(false);
        lock (gate) { plan = routingPlan; routeViaVpn = viaVpn; routingInvalid = false; }
    }

    /// <summary>
    /// Moves to a newer plan; tunnels whose proxy the new plan sends through another interface
    /// are closed. A plan not newer than the current one is ignored.
    /// </summary>
    public async Task TransitionRoutingAsync(Ipv4RoutingPlan routingPlan, bool viaVpn, CancellationToken token)
    {
        await CheckRouteAsync(routingPlan, viaVpn, token).ConfigureAwait(false);
        lock (gate)
        {
            if (routingInvalid || plan is not null && routingPlan.Generation <= plan.Generation) return;
            plan = routingPlan;
            routeViaVpn = viaVpn;
        }
        diagnostics?.Write("gateway.routing", "Применён план маршрутов " + routingPlan.Generation.ToString(CultureInfo.InvariantCulture));
        foreach (var tunnel in tunnels.Keys)
            if (!StillRouted(tunnel)) tunnel.Dispose();
    }

    /// <summary>
    /// Routing can no longer be vouched for: no new tunnel opens, and open ones are closed.
    /// </summary>
    public void InvalidateRouting()
    {
        lock (gate)
        {
            routingInvalid = true;
            if (state is "unverified" or "authorized") state = "blocked";
        }
        foreach (var tunnel in tunnels.Keys) tunnel.Dispose();
    }

    /// <summary>
    /// Records that the engine runs on the plan of this generation.
    /// </summary>
    public void ConfirmRouting(ulong generation)
    {
        lock (gate)
        {
            if (generation <= confirmedGeneration) return;
            confirmedGeneration = generation;
        }
        diagnostics?.Write("gateway.routing", "Подтверждён план маршрутов " + generation.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// The engine's stop was not confirmed: new requests are refused, open tunnels stay.
    /// </summary>
    public void SuspendForUnconfirmedStop()
    {
        lock (gate) if (state is "unverified" or "authorized") state = "blocked";
    }

    private async Task CheckRouteAsync(Ipv4RoutingPlan routingPlan, bool viaVpn, CancellationToken token)
    {
        foreach (var address in (await ResolveProxyAsync(token).ConfigureAwait(false)).Where(a => a.AddressFamily == AddressFamily.InterNetwork))
            routingPlan.SelectInterface(address, !viaVpn);
    }

    private async Task<IPAddress[]> ResolveProxyAsync(CancellationToken token) =>
        IPAddress.TryParse(endpoint.Host, out var literal)
            ? [literal]
            : await Dns.GetHostAddressesAsync(endpoint.Host, token).ConfigureAwait(false);

    private bool StillRouted(Tunnel tunnel)
    {
        lock (gate)
        {
            if (routingInvalid) return false;
            if (plan is null || tunnel.Proxy.AddressFamily != AddressFamily.InterNetwork) return true;
            try { return plan.SelectInterface(tunnel.Proxy.Address, !routeViaVpn).Luid == tunnel.Interface?.Luid; }
            catch (IOException) { return false; }
        }
    }

    public async ValueTask DisposeAsync()
    {
        lock (gate) state = "stopped";
        lifetime.Cancel();
        listener?.Stop();
        foreach (var tunnel in tunnels.Keys) tunnel.Dispose();
        try { if (accepting is not null) await accepting.ConfigureAwait(false); } catch { /* ended */ }
        try { await Task.WhenAll(serving.Keys).ConfigureAwait(false); } catch { /* logged per connection */ }
    }

    /// <summary>
    /// One opened tunnel. Disposal (by the relay, a routing change or the gateway) closes the
    /// socket and drops it from ActiveConnections once.
    /// </summary>
    private sealed class Tunnel(ConnectGateway owner, Socket socket, Stream inner, IPEndPoint proxy,
        Ipv4RoutingInterface? selected) : Stream, IHalfClosableStream
    {
        private int disposed;
        public IPEndPoint Proxy => proxy;
        public Ipv4RoutingInterface? Interface => selected;
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Flush() => inner.Flush();
        public override Task FlushAsync(CancellationToken token) => inner.FlushAsync(token);
        public override int Read(byte[] buffer, int offset, int count) => inner.Read(buffer, offset, count);
        public override void Write(byte[] buffer, int offset, int count) => inner.Write(buffer, offset, count);
        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken token) =>
            inner.ReadAsync(buffer, offset, count, token);
        public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken token = default) =>
            inner.ReadAsync(buffer, token);
        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken token) =>
            inner.WriteAsync(buffer, offset, count, token);
        public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken token = default) =>
            inner.WriteAsync(buffer, token);

        public bool TryHalfCloseSend()
        {
            if (inner is SslStream) return false;
            try { socket.Shutdown(SocketShutdown.Send); return true; }
            catch (Exception error) when (error is SocketException or ObjectDisposedException) { return false; }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && Interlocked.Exchange(ref disposed, 1) == 0)
            {
                owner.tunnels.TryRemove(this, out _);
                inner.Dispose();
                socket.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
