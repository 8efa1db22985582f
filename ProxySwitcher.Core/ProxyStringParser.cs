/*
 * Turns the first line of free-form text, such as clipboard contents, into a ParsedProxyString, or
 * returns false with a Russian user-facing error. TryParse accepts an optional scheme, then tries
 * four shapes in order: user:pass@host:port, bracketed IPv6 "[host]:port:user:pass",
 * host:port:user:pass, and user:pass:host:port. Every successful shape goes through
 * FinalizeParsed. That method infers the protocol from the port when no scheme was given, checks
 * that the credentials fit the protocol, and turns any exception from the validators into a
 * generic error.
 */
using System.Globalization;

namespace ProxySwitcher.Core;

public static class ProxyStringParser
{
    public static bool TryParse(
        string? raw,
        out ParsedProxyString? result,
        out string error)
    {
        result = null;
        error = "";

        if (string.IsNullOrWhiteSpace(raw))
        {
            error = "Буфер обмена пуст или не содержит строку прокси.";
            return false;
        }

        // Only the first non-empty trimmed line is parsed, so anything on the lines after it is
        // ignored.
        var firstLine = raw.Split(
            ['\r', '\n'],
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).FirstOrDefault() ?? "";

        // The 4096-character cap and the control-character check reject binary or oversized
        // clipboard data before any splitting is done.
        if (firstLine.Length == 0 || firstLine.Length > 4096 || firstLine.Any(char.IsControl))
        {
            error = "Строка прокси пуста или содержит недопустимые управляющие символы.";
            return false;
        }

        var protocol = ProxyProtocol.Http;
        var tls = false;
        var hasExplicitScheme = false;
        var body = firstLine;

        var schemeEnd = body.IndexOf("://", StringComparison.Ordinal);
        // A scheme needs at least one character before "://". If "://" comes first, schemeEnd is 0
        // and the whole line is parsed without a scheme.
        if (schemeEnd > 0)
        {
            var scheme = body[..schemeEnd].Trim().ToLowerInvariant();
            body = body[(schemeEnd + 3)..].Trim();

            var pathStart = body.IndexOf('/');
            if (pathStart >= 0)
            {
                body = body[..pathStart];
            }

            hasExplicitScheme = true;
            switch (scheme)
            {
                case "http":
                    protocol = ProxyProtocol.Http;
                    tls = false;
                    break;
                case "https":
                    protocol = ProxyProtocol.Https;
                    tls = true;
                    break;
                case "socks":
                case "socks5":
                case "socks5h":
                    protocol = ProxyProtocol.Socks5;
                    tls = false;
                    break;
                case "socks5s":
                case "socks5+tls":
                    protocol = ProxyProtocol.Socks5;
                    tls = true;
                    break;
                case "socks4":
                case "socks4a":
                    protocol = ProxyProtocol.Socks4;
                    tls = false;
                    break;
                default:
                    error = "Неизвестный протокол прокси в строке. Поддерживаются HTTP, HTTPS, SOCKS5 и SOCKS4.";
                    return false;
            }
        }

        var username = "";
        var password = "";
        var hostPart = body;
        // The last '@' is used, so a password containing '@' stays inside the credentials. Because
        // the test is at > 0, a leading '@' is not treated as a credentials separator.
        var at = body.LastIndexOf('@');

        if (at > 0)
        {
            var credentials = body[..at];
            hostPart = body[(at + 1)..];

            var colon = credentials.IndexOf(':');
            if (colon >= 0)
            {
                username = Uri.UnescapeDataString(credentials[..colon]);
                password = Uri.UnescapeDataString(credentials[(colon + 1)..]);
            }
            else
            {
                username = Uri.UnescapeDataString(credentials);
            }

            if (!TrySplitHostPort(hostPart, out var host, out var port))
            {
                error = "Не удалось распознать адрес сервера и порт после символа @.";
                return false;
            }

            return FinalizeParsed(
                host,
                port,
                hasExplicitScheme,
                protocol,
                tls,
                username,
                password,
                out result,
                out error);
        }

        // Example: "[::1]:8080:user:pass" gives host "::1" and tail ["8080", "user", "pass"]. Any
        // colons after the username are joined back into the password.
        if (hostPart.StartsWith('['))
        {
            var close = hostPart.IndexOf(']');
            if (close <= 1 || close + 1 >= hostPart.Length || hostPart[close + 1] != ':')
            {
                error = "Неверный формат адреса прокси.";
                return false;
            }

            var host = hostPart[1..close];
            var tail = hostPart[(close + 2)..].Split(':');
            if (!TryParsePort(tail[0], out var port))
            {
                error = "Порт прокси должен быть числом от 1 до 65535.";
                return false;
            }

            if (tail.Length >= 3)
            {
                username = tail[1];
                password = string.Join(":", tail.Skip(2));
            }
            else if (tail.Length == 2)
            {
                username = tail[1];
            }

            return FinalizeParsed(host, port, hasExplicitScheme, protocol, tls, username, password,
                out result, out error);
        }

        var parts = hostPart.Split(':');
        if (parts.Length < 2)
        {
            error = "Укажите прокси в формате ip:порт:логин:пароль или протокол://логин:пароль@адрес:порт.";
            return false;
        }

        // This is the host:port first form. With three parts, only an explicit socks4/socks4a
        // scheme accepts a lone username. Without a scheme the protocol is still Http here, so a
        // three-part line is rejected.
        if (TryParsePort(parts[1], out var hostPort))
        {
            var host = parts[0].Trim();
            if (parts.Length >= 4)
            {
                username = parts[2];
                password = string.Join(":", parts.Skip(3));
            }
            else if (parts.Length == 3 && protocol == ProxyProtocol.Socks4)
            {
                username = parts[2];
            }
            else if (parts.Length == 3)
            {
                error = "В формате адрес:порт:логин:пароль не хватает пароля (или укажите без логина: адрес:порт).";
                return false;
            }

            return FinalizeParsed(host, hostPort, hasExplicitScheme, protocol, tls, username, password,
                out result, out error);
        }

        if (parts.Length == 4 && TryParsePort(parts[3], out var portLast))
        {
            username = parts[0];
            password = parts[1];
            return FinalizeParsed(parts[2].Trim(), portLast, hasExplicitScheme, protocol, tls, username, password,
                out result, out error);
        }

        error = "Не удалось распознать адрес и порт прокси (порт должен быть от 1 до 65535).";
        return false;
    }

    private static bool TrySplitHostPort(string text, out string host, out int port)
    {
        host = "";
        port = 0;

        if (text.StartsWith('['))
        {
            var close = text.IndexOf(']');
            if (close <= 1 || close + 1 >= text.Length || text[close + 1] != ':')
            {
                return false;
            }

            host = text[1..close];
            return TryParsePort(text[(close + 2)..], out port);
        }

        // The port is taken after the last colon, so an unbracketed "a:b:8080" gives host "a:b".
        var colon = text.LastIndexOf(':');
        if (colon <= 0 || colon == text.Length - 1)
        {
            return false;
        }

        host = text[..colon].Trim();
        return TryParsePort(text[(colon + 1)..], out port);
    }

    private static bool TryParsePort(string text, out int port)
    {
        // NumberStyles.None accepts digits only, with no sign or inner spaces. Values that
        // overflow int fail to parse, and the range test then rejects 0 and anything above 65535.
        return int.TryParse(text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out port)
            && port is >= 1 and <= 65535;
    }

    private static bool FinalizeParsed(
        string host,
        int port,
        bool hasExplicitScheme,
        ProxyProtocol protocol,
        bool useTls,
        string username,
        string password,
        out ParsedProxyString? result,
        out string error)
    {
        result = null;
        error = "";

        try
        {
            var normalizedHost = ConfigBuilder.ValidateProxyHost(host);

            // Without a scheme, the protocol is guessed from the port: 443 becomes HTTPS with TLS,
            // 1080 or 1081 becomes SOCKS5, and any other port becomes plain HTTP.
            if (!hasExplicitScheme)
            {
                if (port == 443)
                {
                    protocol = ProxyProtocol.Https;
                    useTls = true;
                }
                else if (port is 1080 or 1081)
                {
                    protocol = ProxyProtocol.Socks5;
                    useTls = false;
                }
                else
                {
                    protocol = ProxyProtocol.Http;
                    useTls = false;
                }
            }

            // SOCKS4 carries only a user ID, so any password is discarded and the pairing check
            // below is skipped.
            if (protocol == ProxyProtocol.Socks4)
            {
                password = "";
            }
            else if ((username.Length == 0) != (password.Length == 0))
            {
                error = "Логин и пароль должны быть указаны вместе либо оба отсутствовать.";
                return false;
            }

            // HTTP Basic authentication joins the username and password with a colon, so a colon
            // in the username would make the credentials ambiguous.
            if (protocol is ProxyProtocol.Http or ProxyProtocol.Https && username.Contains(':'))
            {
                error = "Логин HTTP/HTTPS прокси не может содержать двоеточие.";
                return false;
            }

            ProxyProtocolRules.Validate(protocol, useTls);
            // The username is trimmed but the password is kept exactly as given.
            result = new ParsedProxyString(normalizedHost, port, protocol, useTls, username.Trim(), password);
            return true;
        }
        catch
        {
            error = "Проверьте корректность адреса сервера прокси в буфере обмена.";
            return false;
        }
    }
}
