/*
 * Turns a domain or an HTTP/HTTPS URL typed by the user into a lowercase ASCII host name, and
 * normalizes and deduplicates whole lists with a cap of 512 entries. Normalize is the single
 * checking path, and NormalizeAll applies it to each item, so one bad entry fails the whole list
 * with the same ArgumentException. Fixed read-only host lists grouped by service are also exposed
 * as presets.
 */
using System.Globalization;
using System.Net;

namespace ProxySwitcher.Core;

public static class DomainRules
{
    /// <summary>
    /// This one message is shared by every rejection in Normalize, so callers get the same error
    /// whichever check failed.
    /// </summary>
    private const string BadDomainError = "Введите домен (example.com) или полный HTTP/HTTPS-адрес; IP, маски, логины и пробелы внутри адреса недопустимы.";

    public static string Normalize(string input)
    {
        if (string.IsNullOrWhiteSpace(input))
            throw new ArgumentException(BadDomainError, nameof(input));

        // Only the outer whitespace is trimmed. Any whitespace, control character or backslash
        // still inside the value rejects it.
        var value = input.Trim();
        if (value.Any(c => char.IsWhiteSpace(c) || char.IsControl(c)) || value.Contains('\\'))
            throw new ArgumentException(BadDomainError, nameof(input));

        if (value.Contains("://", StringComparison.Ordinal))
        {
            if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)
                || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
                || uri.UserInfo.Length != 0 || uri.HostNameType != UriHostNameType.Dns)
                throw new ArgumentException(BadDomainError, nameof(input));
            value = uri.IdnHost;
        }
        else if (value.IndexOfAny(['/', ':', '@', '*', '?', '#', '[', ']']) >= 0)
        {
            // Without a scheme, any path, port, user-info, wildcard, query, fragment or bracket
            // character rejects the input, which excludes masks such as *.example.com and
            // bracketed IPv6 literals.
            throw new ArgumentException(BadDomainError, nameof(input));
        }

        // Drops one trailing root dot, so example.com. equals example.com; a second trailing dot
        // leaves an empty label that fails below.
        if (value.EndsWith('.')) value = value[..^1];
        // IDN mapping with STD3 rules converts Unicode labels to punycode and refuses characters
        // other than letters, digits and hyphen. Its ArgumentException is rethrown with the shared
        // message.
        try { value = new IdnMapping { UseStd3AsciiRules = true }.GetAscii(value).ToLowerInvariant(); }
        catch (ArgumentException) { throw new ArgumentException(BadDomainError, nameof(input)); }

        var labels = value.Split('.');
        if (value.Length > 253 || labels.Length < 2 || IPAddress.TryParse(value, out _)
            || Uri.CheckHostName(value) != UriHostNameType.Dns
            || labels.Any(label => label.Length is < 1 or > 63 || label[0] == '-' ||
                   label[^1] == '-' || label.Any(c => c is not ((>= '0' and <= '9') or (>= 'a' and <= 'z') or '-')))
            || labels[^1].All(char.IsDigit))
            throw new ArgumentException(BadDomainError, nameof(input));
        return value;
    }

    public static List<string> NormalizeAll(IEnumerable<string> inputs)
    {
        // A null list throws ArgumentNullException, while a null or blank item reaches Normalize
        // and throws its ArgumentException.
        ArgumentNullException.ThrowIfNull(inputs);
        var result = inputs.Select(Normalize).Distinct(StringComparer.Ordinal).ToList();
        if (result.Count > 512)
            throw new ArgumentException("В прототипе допускается не более 512 доменов.", nameof(inputs));
        return result;
    }

    /// <summary>
    /// Array.AsReadOnly wraps each preset, so callers cannot change the shared arrays through the
    /// returned lists.
    /// </summary>
    public static IReadOnlyList<string> YouTube { get; } = Array.AsReadOnly(new[]{"youtube.com","youtu.be","youtube-nocookie.com","googlevideo.com","ytimg.com","ggpht.com","youtubei.googleapis.com","youtube.googleapis.com"});
    public static IReadOnlyList<string> Instagram { get; } = Array.AsReadOnly(new[]{"instagram.com","cdninstagram.com","ig.me","fbcdn.net"});
    public static IReadOnlyList<string> ChatGptCodex { get; } = Array.AsReadOnly(new[]{"chatgpt.com","openai.com","oaistatic.com","oaiusercontent.com","oaistatsig.com","cdn.openaimerge.com","challenges.cloudflare.com"});
    public static IReadOnlyList<string> Claude { get; } = Array.AsReadOnly(new[]{"anthropic.com","claude.ai","claude.com","claude.app","claudeusercontent.com","claudemcpcontent.com"});
    /// <summary>
    /// Many of these hosts also appear in Antigravity, so combining the two presets gives
    /// duplicates unless the result passes through NormalizeAll.
    /// </summary>
    public static IReadOnlyList<string> Gemini { get; } = Array.AsReadOnly(new[]{"gemini.google","gemini.google.com","bard.google.com","aistudio.google.com","makersuite.google.com","ai.google.dev","generativelanguage.googleapis.com","aiplatform.googleapis.com","alkalimakersuite-pa.clients6.google.com","alkalimakersuiteapplets.pa.googleapis.com","proactivebackend-pa.googleapis.com","aisandbox-pa.googleapis.com","signaler-pa.clients6.google.com","waa-pa.clients6.google.com","ogads-pa.clients6.google.com","optimizationguide-pa.googleapis.com","notebooklm.google","notebooklm.google.com","notebooklm.cloud.google.com","deepmind.google","jules.google","jules.google.com","accounts.google.com","oauth2.googleapis.com","oauthaccountmanager.googleapis.com","identitytoolkit.googleapis.com","securetoken.googleapis.com","www.googleapis.com","play.googleapis.com","ogs.google.com"});
    public static IReadOnlyList<string> Antigravity { get; } = Array.AsReadOnly(new[]{
        "antigravity.google","antigravity.google.com","antigravity.goog","antigravity-unleash.goog",
        "antigravity-hub-auto-updater-974169037036.us-central1.run.app",
        "antigravity-ide-auto-updater-974169037036.us-central1.run.app",
        "jetski-webchannel.googleapis.com",
        "daily-cloudcode-pa.googleapis.com","cloudcode-pa.googleapis.com",
        "daily-cloudcode-pa.sandbox.googleapis.com","autopush-cloudcode-pa.sandbox.googleapis.com","preprod-daily-cloudcode-pa.sandbox.googleapis.com",
        "aicode.googleapis.com","agentaicode.googleapis.com","businessaicode.googleapis.com",
        "autopush-aicode.sandbox.googleapis.com","preprod-aicode.sandbox.googleapis.com",
        "cloudaicompanion.googleapis.com","cloudresourcemanager.googleapis.com","generativelanguage.googleapis.com",
        "aiplatform.googleapis.com","aistudio.google.com","makersuite.google.com","ai.google.dev",
        "gemini.google","gemini.google.com","alkalimakersuite-pa.clients6.google.com",
        "alkalimakersuiteapplets.pa.googleapis.com","proactivebackend-pa.googleapis.com","aisandbox-pa.googleapis.com",
        "modelarmor.googleapis.com","speech.googleapis.com",
        "accounts.google.com","oauth2.googleapis.com","oauthaccountmanager.googleapis.com",
        "www.googleapis.com","identitytoolkit.googleapis.com","securetoken.googleapis.com",
        "iam.googleapis.com","iamcredentials.googleapis.com","sts.googleapis.com",
        "auth.cloud.google","auth.cloud.goog","play.googleapis.com",
        "signaler-pa.clients6.google.com","waa-pa.clients6.google.com","ogads-pa.clients6.google.com","ogs.google.com",
        "storage.googleapis.com","dl.google.com",
        "open-vsx.org",
    });
    public static IReadOnlyList<string> Telegram { get; } = Array.AsReadOnly(new[]{"telegram.org","t.me","telegram.me","telegra.ph","telesco.pe","cdn-telegram.org"});
    public static IReadOnlyList<string> Viber { get; } = Array.AsReadOnly(new[]{"viber.com","vb.me"});
    public static IReadOnlyList<string> WhatsApp { get; } = Array.AsReadOnly(new[]{"whatsapp.com","whatsapp.net","wa.me"});
    public static IReadOnlyList<string> Teams { get; } = Array.AsReadOnly(new[]{"teams.microsoft.com","teams.live.com","teams.cloud.microsoft","skype.com"});
    public static IReadOnlyList<string> Discord { get; } = Array.AsReadOnly(new[]{"discord.com","discordapp.com","discordapp.net","discord.gg","discord.media","discordstatus.com"});
    public static IReadOnlyList<string> Slack { get; } = Array.AsReadOnly(new[]{"slack.com","slack-edge.com","slack-msgs.com","slack-files.com","slack-imgs.com","slackb.com"});
    public static IReadOnlyList<string> Steam { get; } = Array.AsReadOnly(new[]{"steampowered.com","steamcommunity.com","steamstatic.com","steamusercontent.com","steamcontent.com","s.team"});
    /// <summary>
    /// This list repeats several Steam preset hosts and adds steamserver.net, but it lacks
    /// steamusercontent.com and s.team.
    /// </summary>
    public static IReadOnlyList<string> BleachRebirthOfSouls { get; } = Array.AsReadOnly(new[]{
        "bsr.channel.or.jp","channel.or.jp","fine-net.com",
        "bandainamcoent.com","bn-ent.net",
        "epicgames.dev","on.epicgames.com","epicgames.com","easyanticheat.net",
        "steampowered.com","steamcommunity.com","steamserver.net","steamstatic.com","steamcontent.com",
    });
}
