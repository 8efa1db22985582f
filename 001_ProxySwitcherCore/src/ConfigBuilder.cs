using System.Net;
using System.Net.Sockets;

namespace ProxySwitcher.Core;

public static class ConfigBuilder
{
    private const string BadHostError = "Укажите адрес прокси: домен или IP-адрес без схемы, порта, логина и пробелов.";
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
}
