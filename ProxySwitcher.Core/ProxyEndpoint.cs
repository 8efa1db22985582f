namespace ProxySwitcher.Core;

/// <summary>
/// Https is 0, so the AppSettings defaults (port 443, TLS on) describe a valid endpoint.
/// </summary>
public enum ProxyProtocol
{
    Https,
    Http,
    Socks5,
    Socks4
}

public static class ProxyProtocolRules
{
    /// <summary>
    /// HTTPS always runs inside TLS and plain HTTP never does; SOCKS5 and SOCKS4 keep TLS as a
    /// separate option.
    /// </summary>
    public static void Validate(ProxyProtocol protocol, bool useTls)
    {
        if (!Enum.IsDefined(protocol))
            throw new ArgumentException("Неизвестный протокол прокси.", nameof(protocol));
        if (protocol == ProxyProtocol.Https && !useTls)
            throw new ArgumentException("HTTPS-прокси работает только с TLS; без TLS выберите HTTP.", nameof(useTls));
        if (protocol == ProxyProtocol.Http && useTls)
            throw new ArgumentException("HTTP-прокси работает без TLS; с TLS выберите HTTPS.", nameof(useTls));
    }
}

public sealed record ProxyEndpoint
{
    /// <summary>
    /// Stands for "no proxy chosen yet"; its empty host makes Create refuse it.
    /// </summary>
    public static ProxyEndpoint Unconfigured { get; } = new("", 0, ProxyProtocol.Https, true);

    public string Host { get; }
    public int Port { get; }
    public ProxyProtocol Protocol { get; }
    public bool UseTls { get; }

    private ProxyEndpoint(string host, int port, ProxyProtocol protocol, bool useTls)
    {
        Host = host;
        Port = port;
        Protocol = protocol;
        UseTls = useTls;
    }

    public static ProxyEndpoint Create(string host, int port, ProxyProtocol protocol, bool useTls)
    {
        var normalizedHost = ConfigBuilder.ValidateProxyHost(host);
        var normalizedPort = ConfigBuilder.ValidateProxyPort(port);
        ProxyProtocolRules.Validate(protocol, useTls);
        return new ProxyEndpoint(normalizedHost, normalizedPort, protocol, useTls);
    }
}

public sealed record ParsedProxyString(
    string Host,
    int Port,
    ProxyProtocol Protocol,
    bool UseTls,
    string Username,
    string Password);
