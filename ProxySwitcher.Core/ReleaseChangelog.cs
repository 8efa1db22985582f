/*
 * Keeps the app's release history as a built-in list of entries plus a cached list of remote
 * entries that were downloaded and signature-checked. FetchAndCacheRemoteAsync downloads an
 * envelope, VerifySignedEnvelope checks its ECDSA signature and parses the payload, and
 * UpdateRemoteEntries swaps the cached list under a lock. The lookups (TryResolvePublicVersion,
 * HasEntryForVersion, GetDisplayEntries) match entries by channel version normalized to three
 * parts and consult both lists. The two Serialize methods produce schema 2 and schema 1 payloads
 * in the shape the verifier accepts. The only shared state is the remote list, which is replaced
 * whole and read through a snapshot.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace ProxySwitcher.Core;

public static class ReleaseChangelog
{
    /// <summary>
    /// Used when FetchAndCacheRemoteAsync gets no Uri; it must stay HTTPS, because any other scheme
    /// makes the fetch return false without a request.
    /// </summary>
    public const string DefaultChangelogUrl = "https://update.example/g2/portable/changelog-v2.json";
    /// <summary>
    /// 512 KiB (512 × 1024). This cap is applied to the Content-Length header, to the bounded body
    /// read and to the envelope length in VerifySignedEnvelope.
    /// </summary>
    public const int MaximumChangelogBytes = 524_288;

    /// <summary>
    /// Guards only the assignment and read of the _remoteEntries reference. Readers take a snapshot
    /// and iterate outside the lock, which works because the list is replaced and never mutated.
    /// </summary>
    private static readonly object Sync = new();
    /// <summary>
    /// Starts empty, so every lookup falls back to the built-in Entries until a fetch succeeds or
    /// UpdateRemoteEntries is called.
    /// </summary>
    private static IReadOnlyList<ReleaseChangelogEntry> _remoteEntries = Array.Empty<ReleaseChangelogEntry>();

    /// <summary>
    /// Exactly three dot-separated parts, each 0 or one to four digits with no leading zero.
    /// "1.1.4" matches, while "01.1.4", "1.1" and "12345.0.0" do not. Because leading zeros are
    /// banned, equal strings mean equal numbers.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex ThreePartVersionPattern = new(
        @"\A(0|[1-9][0-9]{0,3})\.(0|[1-9][0-9]{0,3})\.(0|[1-9][0-9]{0,3})\z",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// Same part rules as the three-part pattern, but the third part is optional, so a public
    /// version such as "1.0" is accepted.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex DisplayVersionPattern = new(
        @"\A(0|[1-9][0-9]{0,3})\.(0|[1-9][0-9]{0,3})(\.(0|[1-9][0-9]{0,3}))?\z",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// Newest first. The last constructor argument is the channel version. For example, public
    /// "1.0" ships as channel "1.1.2", and that channel version is what every lookup keys on. Only
    /// the first entry passes true as its third argument, which matches how VerifySignedEnvelope
    /// flags the first parsed entry.
    /// </summary>
    public static IReadOnlyList<ReleaseChangelogEntry> Entries { get; } = Array.AsReadOnly(new[]
    {
        new ReleaseChangelogEntry("1.0.2",
            "Стабильный старт при отложенном подтверждении UAC и удаление хвостов старой установочной версии",
            true,
            Array.AsReadOnly(new[]
            {
                new ReleaseChangelogSection("Система и запуск", Array.AsReadOnly(new[]
                {
                    "Исправлена ошибка запуска сетевого компонента и автоподключения, когда запрос прав администратора (UAC) после включения ПК подтверждался не сразу, а спустя несколько минут.",
                    "Если запрос UAC при старте был отменён или истёк по времени, запросить права повторно теперь можно сразу кнопкой «Подключить» без перезапуска приложения.",
                    "В разделе «Система» добавлено автоматическое обнаружение и очистка в один клик следов старой установочной версии из Program Files (устраняет ошибку отсутствия Uninstall.exe в Параметрах Windows с сохранением профилей и паролей)."
                }))
            }),
            "1.1.4"),
        new ReleaseChangelogEntry("1.0",
            "Обновлённый дизайн Bento Clean, живая карта маршрута, мониторинг трафика, расширенная библиотека и защита от утечек",
            false,
            Array.AsReadOnly(new[]
            {
                new ReleaseChangelogSection("Дизайн, логотип и главный экран", Array.AsReadOnly(new[]
                {
                    "Полностью обновлён фирменный логотип и интерфейс в стиле Bento Clean: главный экран помещается в окне без прокрутки, а перегруженная техническая сводка снизу заменена на лаконичную строку статуса.",
                    "На главном экране появилась детализированная точечная карта мира с отметками стран, плавной анимацией подключения, бегущим импульсом по маршруту и индикатором активности."
                })),
                new ReleaseChangelogSection("Прокси, правила и библиотека сервисов", Array.AsReadOnly(new[]
                {
                    "Переработан раздел «Прокси»: добавлены наглядные карточки профилей с флагами, быстрая вставка прокси одной строкой из буфера обмена, просмотр введённого пароля и сворачиваемый блок дополнительных параметров.",
                    "Переработан раздел «Правила»: программы и сайты отображаются удобными плашками с выбором из запущенных приложений и возможностью переключиться в текстовый список.",
                    "В «Библиотеке» включено мгновенное автосохранение в один клик, добавлены быстрые фильтры по категориям и подсветка карточек кнопкой «Дополнить» при выходе обновлений пресетов.",
                    "Добавлены и улучшены готовые наборы для Google Antigravity, Google Gemini, Steam, BLEACH Rebirth of Souls и популярных мессенджеров (включая их веб-версии и совместимость со сторонними игровыми ускорителями).",
                    "На каждой карточке в «Библиотеке» доступна защита «Блокировать без прокси»: отмеченные сайты и приложения не смогут выйти в интернет напрямую с вашего реального IP, если прокси отключён или соединение оборвалось."
                })),
                new ReleaseChangelogSection("Мониторинг трафика, диагностика и система", Array.AsReadOnly(new[]
                {
                    "В разделе «Соединения» появились график скорости скачивания и отдачи в реальном времени, сводный режим «По программам» и добавление приложения или сайта в прокси в один клик прямо из таблицы.",
                    "В разделе «Диагностика» журнал автоматически прокручивается к последним событиям при открытии вкладки и поддерживает быстрый фильтр ошибок.",
                    "В разделе «Система» добавлены автоматическое подключение к прокси при запуске, запуск приложения сразу в системный трей и резервное копирование всех профилей и правил в один файл.",
                    "Обновления стали удобнее: при выходе новой версии появляется окно выбора с заранее загруженным описанием изменений «Что нового», а при установке приложение само аккуратно завершает активное подключение и перезапускается."
                }))
            }),
            "1.1.2"),
        new ReleaseChangelogEntry("0.8.0",
            "Совместимость со сторонними VPN и дополнительные настройки DNS",
            false,
            Array.AsReadOnly(new[]
            {
                new ReleaseChangelogSection("Сеть и удобство", Array.AsReadOnly(new[]
                {
                    "Совместная работа со сторонними VPN-клиентами в любом порядке включения и автоматическая перестройка маршрутов без разрыва сеанса и без повторных запросов прав администратора.",
                    "Добавлена опция профиля «Пускать подключение к прокси через активный VPN».",
                    "Во вкладке «Правила» добавлена опция «Подавлять IPv6 DNS (AAAA) для выбранных правил»."
                }))
            }),
            "0.8.0")
    });

    /// <summary>
    /// Channel version of an entry: its explicit channel version when present and parsable,
    /// otherwise its public version, normalized to three parts.
    /// </summary>
    public static Version EffectiveChannelVersion(ReleaseChangelogEntry entry)
    {
        // Falls back in order: a non-blank, parsable channel version, then the public version,
        // then 0.0.0. For example, an entry with public "1.0" and no channel version parses to
        // Version(1,0) and normalizes to 1.0.0.
        ArgumentNullException.ThrowIfNull(entry);
        if (!string.IsNullOrWhiteSpace(entry.ChannelVersion) && Version.TryParse(entry.ChannelVersion, out var parsedChannel))
            return NormalizeThreePart(parsedChannel);
        if (Version.TryParse(entry.Version, out var parsed))
            return NormalizeThreePart(parsed);
        // Every entry without a parsable version maps to this same key, so in GetDisplayEntries
        // such entries overwrite one another.
        return new Version(0, 0, 0);
    }

    public static void UpdateRemoteEntries(IEnumerable<ReleaseChangelogEntry> verifiedEntries)
    {
        ArgumentNullException.ThrowIfNull(verifiedEntries);
        // ToArray runs inside the lock and the field is assigned only after it completes. A
        // throwing enumerator therefore leaves the previous cache in place, and later changes to
        // the caller's collection are not seen.
        lock (Sync) _remoteEntries = verifiedEntries.ToArray();
    }

    /// <summary>
    /// Resets the cached remote entries so tests start without previously verified history.
    /// </summary>
    public static void ClearRemoteEntriesForTest()
    {
        lock (Sync) _remoteEntries = Array.Empty<ReleaseChangelogEntry>();
    }

    /// <summary>
    /// Maps a channel version back to the public version shown to users, for example channel 1.1.2
    /// to "1.0". A null channelVersion throws, because NormalizeThreePart reads its components
    /// directly.
    /// </summary>
    public static bool TryResolvePublicVersion(Version channelVersion, out string? publicVersion)
    {
        var channelNorm = NormalizeThreePart(channelVersion);
        IReadOnlyList<ReleaseChangelogEntry> localRemote;
        // Snapshot, so a concurrent UpdateRemoteEntries cannot change the list during the loop.
        lock (Sync) localRemote = _remoteEntries;
        // Remote entries are searched first, so verified remote history wins over a built-in entry
        // with the same channel version.
        foreach (var entry in localRemote)
        {
            if (EffectiveChannelVersion(entry) == channelNorm)
            {
                publicVersion = entry.Version;
                return true;
            }
        }
        foreach (var entry in Entries)
        {
            if (EffectiveChannelVersion(entry) == channelNorm)
            {
                publicVersion = entry.Version;
                return true;
            }
        }
        // Neither list has the version; the caller gets null and false.
        publicVersion = null;
        return false;
    }

    public static bool HasEntryForVersion(Version? version)
    {
        // A null version counts as covered and returns true without searching.
        if (version is null) return true;
        var target = NormalizeThreePart(version);
        IReadOnlyList<ReleaseChangelogEntry> localRemote;
        lock (Sync) localRemote = _remoteEntries;
        return localRemote.Any(x => EffectiveChannelVersion(x) == target)
               || Entries.Any(x => EffectiveChannelVersion(x) == target);
    }

    /// <summary>
    /// Merges built-in and remote entries by channel version, newest first. The installed entry is the one
    /// whose channel version matches the installed version, or, when none does, whose public version matches it.
    /// A newer offered version without an entry gets a generic one.
    /// </summary>
    public static IReadOnlyList<ReleaseChangelogDisplayEntry> GetDisplayEntries(Version? currentVersion, Version? availableVersion = null)
    {
        // currentVersion must be non-null, since NormalizeThreePart dereferences it.
        var installedNorm = NormalizeThreePart(currentVersion!);
        var availableNorm = availableVersion is null ? null : NormalizeThreePart(availableVersion);
        // Only a strictly newer offer counts. With 1.1.4 installed, an offer of 1.1.5 is true,
        // while 1.1.4 or 1.1.3 is false: such an offer gets no generic entry and no
        // IsAvailableUpdate flag.
        var hasNewerOffer = availableNorm is not null && availableNorm > installedNorm;

        IReadOnlyList<ReleaseChangelogEntry> remote;
        lock (Sync) remote = _remoteEntries;

        // Built-in entries first, remote entries override them by EffectiveChannelVersion
        var unique = new Dictionary<Version, ReleaseChangelogEntry>();
        // Keys are normalized Versions and later writes win. Remote entries written after
        // built-ins therefore replace any built-in with the same channel version, and within one
        // list a later duplicate replaces an earlier one.
        foreach (var entry in Entries)
        {
            unique[EffectiveChannelVersion(entry)] = entry;
        }
        foreach (var entry in remote)
        {
            unique[EffectiveChannelVersion(entry)] = entry;
        }

        // Offered but not yet listed in the changelog: add a generic entry for the newer build
        if (hasNewerOffer && availableNorm is not null && !unique.ContainsKey(availableNorm))
        {
            // The generic entry's public version is the display form of the offered channel
            // version. Its channel version is the three-part string, so EffectiveChannelVersion
            // maps it back to availableNorm.
            var display = AppVersionInfo.FormatForDisplay(availableNorm);
            unique[availableNorm] = new ReleaseChangelogEntry(
                display,
                "Новая версия готова к загрузке и установке",
                false,
                Array.AsReadOnly(new[]
                {
                    new ReleaseChangelogSection("Доступное обновление", Array.AsReadOnly(new[]
                    {
                        $"Выпуск {display} проверен по цифровой подписи издателя и доступен для автоматической установки.",
                        "Все ваши профили прокси, сохранённые пароли и правила маршрутизации сохранятся при обновлении."
                    }))
                }),
                availableNorm.ToString(3));
        }

        // Decides whether the public-version fallback is used. For example, with 1.0.0 installed
        // and no entry keyed 1.0.0, the built-in "1.0" (channel 1.1.2) normalizes to 1.0.0 and is
        // marked installed. If several public versions normalize to the installed version, each of
        // them is marked.
        var directMatchExists = unique.ContainsKey(installedNorm);
        // Sorted by Version key in descending order, so the newest channel version comes first
        // regardless of public version text.
        return unique.OrderByDescending(kvp => kvp.Key)
            .Select(kvp => new ReleaseChangelogDisplayEntry(
                kvp.Value.Version,
                kvp.Value.Subtitle,
                IsInstalledVersion: kvp.Key == installedNorm
                              || (!directMatchExists && Version.TryParse(kvp.Value.Version, out var parsedVersion) && NormalizeThreePart(parsedVersion) == installedNorm),
                IsAvailableUpdate: hasNewerOffer && kvp.Key == availableNorm,
                kvp.Value.Sections))
            .ToArray();
    }

    /// <summary>Compact UTF-8 bytes for the signed changelog payload.</summary>
    public static byte[] SerializeUnsignedPayload(
        DateTimeOffset publishedUtc,
        IEnumerable<ReleaseChangelogEntry>? source = null)
    {
        // Defaults to the built-in history; pass remote or custom entries to serialize those
        // instead.
        source ??= Entries;
        // Anonymous-type property names are written as declared, so the field names match exactly
        // what VerifySignedEnvelope requires for schema 2. publishedUtc is formatted to whole
        // seconds in UTC with a trailing Z.
        var payload = new
        {
            schemaVersion = 2,
            product = "ProxySwitcher",
            channel = ZipUpdateChannel.ChannelName,
            publishedUtc = publishedUtc.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
            entries = source.Select(entry => new
            {
                version = entry.Version,
                channelVersion = EffectiveChannelVersion(entry).ToString(3),
                subtitle = entry.Subtitle,
                sections = entry.Sections.Select(section => new
                {
                    title = section.Title,
                    items = section.Items
                }).ToArray()
            }).ToArray()
        };
        // Default serializer options give compact output with no indentation; these bytes are what
        // gets signed and later verified byte for byte.
        return JsonSerializer.SerializeToUtf8Bytes(payload);
    }

    /// <summary>
    /// Schema 1 payload: the channel version is written as the entry version and the public version
    /// moves into the subtitle.
    /// </summary>
    public static byte[] SerializeLegacySchema1UnsignedPayload(
        DateTimeOffset publishedUtc,
        IEnumerable<ReleaseChangelogEntry>? source = null)
    {
        source ??= Entries;
        var payload = new
        {
            schemaVersion = 1,
            product = "ProxySwitcher",
            channel = ZipUpdateChannel.ChannelName,
            publishedUtc = publishedUtc.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
            entries = source.Select(entry =>
            {
                // Schema 1 has no channelVersion field, so the three-part channel version takes
                // the version slot.
                var channelVersion = EffectiveChannelVersion(entry).ToString(3);
                // The public version survives only as a prefix on the subtitle, and only when it
                // differs. For example, "1.0" against "1.1.2" gets the prefix, while "0.8.0"
                // against "0.8.0" does not.
                var subtitle = entry.Version != channelVersion
                    ? $"Переход на выпуск {entry.Version}: {entry.Subtitle}"
                    : entry.Subtitle;
                // Truncation keeps the prefixed subtitle below the 300 limit the parser passes for
                // subtitles.
                if (subtitle.Length > 295) subtitle = subtitle[..295];

                // When read back as schema 1, version and channelVersion both become this
                // three-part string, so the original public version is lost.
                return new
                {
                    version = channelVersion,
                    subtitle = subtitle,
                    sections = entry.Sections.Select(section => new
                    {
                        title = section.Title,
                        items = section.Items
                    }).ToArray()
                };
            }).ToArray()
        };
        return JsonSerializer.SerializeToUtf8Bytes(payload);
    }

    /// <summary>
    /// Verifies the signed envelope and parses its schema 1 or schema 2 payload into entries.
    /// </summary>
    public static IReadOnlyList<ReleaseChangelogEntry> VerifySignedEnvelope(ReadOnlyMemory<byte> envelopeBytes, string publisherPublicKeyPem)
    {
        // Empty or oversized envelopes are rejected before any JSON parsing.
        if (envelopeBytes.Length > MaximumChangelogBytes || envelopeBytes.Length == 0)
            throw new InvalidDataException("Недопустимый размер подписанного списка изменений.");

        // MaxDepth 2 allows only a flat object of fields, so any deeper nesting fails at parse
        // time.
        using var envelope = JsonDocument.Parse(envelopeBytes, new JsonDocumentOptions { MaxDepth = 2 });
        ZipReleaseManifest.RequireProperties(envelope.RootElement, "payload", "signature");
        var payloadBytes = Convert.FromBase64String(ZipReleaseManifest.Text(envelope.RootElement, "payload", 409_600));
        // The signature must decode to exactly 64 bytes, the fixed-field r||s length for a 256-bit
        // curve such as P-256 in the IEEE P1363 format used below.
        var signature = Convert.FromBase64String(ZipReleaseManifest.Text(envelope.RootElement, "signature", 128));
        if (payloadBytes.Length > 393_216 || payloadBytes.Length == 0 || signature.Length != 64)
            throw new InvalidDataException("Недопустимая структура подписи списка изменений.");

        // ImportFromPem throws on an unusable key, and the caller's catch turns that into a failed
        // fetch.
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(publisherPublicKeyPem);
        // The signature covers the decoded payload bytes exactly as sent, hashed with SHA-256. The
        // payload is parsed only after this check passes.
        if (!ecdsa.VerifyData(payloadBytes, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            throw new InvalidDataException("Подпись списка изменений не прошла проверку.");

        // MaxDepth 8 fits the deepest path: root, entries array, entry, sections array, section,
        // items array and item string.
        using var payload = JsonDocument.Parse(payloadBytes, new JsonDocumentOptions { MaxDepth = 8 });
        var root = payload.RootElement;
        ZipReleaseManifest.RequireProperties(root, "schemaVersion", "product", "channel", "publishedUtc", "entries");
        // Rejects any schema other than 1 or 2, and any payload for another product or update
        // channel, even when it is correctly signed.
        if (!root.GetProperty("schemaVersion").TryGetInt32(out var schemaVersion) || schemaVersion is not (1 or 2)
            || ZipReleaseManifest.Text(root, "product", 32) != "ProxySwitcher"
            || ZipReleaseManifest.Text(root, "channel", 32) != ZipUpdateChannel.ChannelName)
        {
            throw new InvalidDataException("Недопустимый заголовок списка изменений.");
        }
        // publishedUtc is only checked through Text; the returned value is not parsed or kept.
        ZipReleaseManifest.Text(root, "publishedUtc", 40);
        var rawEntries = root.GetProperty("entries");
        // Between 1 and 64 entries; an empty list fails rather than clearing the cache.
        if (rawEntries.ValueKind != JsonValueKind.Array || rawEntries.GetArrayLength() is < 1 or > 64)
            throw new InvalidDataException("Недопустимый массив версий в списке изменений.");

        var entries = new List<ReleaseChangelogEntry>(rawEntries.GetArrayLength());
        // Ordinal set of channel version strings. A duplicate rejects the whole payload, so every
        // key in GetDisplayEntries comes from at most one remote entry.
        var seenVersions = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        // The first entry in array order gets true and every later one gets false.
        var isCurrent = true;
        foreach (var raw in rawEntries.EnumerateArray())
        {
            string version;
            string channelVersion;
            if (schemaVersion == 2)
            {
                ZipReleaseManifest.RequireProperties(raw, "version", "channelVersion", "subtitle", "sections");
                // CleanText runs before the pattern check, so a control character becomes a space
                // and then fails the pattern.
                version = CleanText(ZipReleaseManifest.Text(raw, "version", 16));
                channelVersion = CleanText(ZipReleaseManifest.Text(raw, "channelVersion", 16));
                if (!DisplayVersionPattern.IsMatch(version) || !ThreePartVersionPattern.IsMatch(channelVersion)
                    || !seenVersions.Add(channelVersion))
                {
                    throw new InvalidDataException("Некорректная версия в списке изменений.");
                }
            }
            else
            {
                ZipReleaseManifest.RequireProperties(raw, "version", "subtitle", "sections");
                version = CleanText(ZipReleaseManifest.Text(raw, "version", 16));
                // In schema 1 the version doubles as the channel version, so it must be
                // three-part.
                channelVersion = version;
                if (!ThreePartVersionPattern.IsMatch(version) || !seenVersions.Add(channelVersion))
                    throw new InvalidDataException("Некорректная версия в списке изменений.");
            }

            var subtitle = CleanText(ZipReleaseManifest.Text(raw, "subtitle", 300));
            var rawSections = raw.GetProperty("sections");
            // Sections are limited to 1 to 12 per entry.
            if (rawSections.ValueKind != JsonValueKind.Array || rawSections.GetArrayLength() is < 1 or > 12)
                throw new InvalidDataException("Некорректные разделы в списке изменений.");

            var sections = new List<ReleaseChangelogSection>(rawSections.GetArrayLength());
            foreach (var rawSection in rawSections.EnumerateArray())
            {
                ZipReleaseManifest.RequireProperties(rawSection, "title", "items");
                var title = CleanText(ZipReleaseManifest.Text(rawSection, "title", 120));
                var rawItems = rawSection.GetProperty("items");
                if (rawItems.ValueKind != JsonValueKind.Array || rawItems.GetArrayLength() is < 1 or > 24)
                    throw new InvalidDataException("Некорректные пункты в списке изменений.");
                var items = new List<string>(rawItems.GetArrayLength());
                foreach (var rawItem in rawItems.EnumerateArray())
                {
                    // Item length (1 to 600) is checked before cleaning. CleanText replaces
                    // characters one for one, so the stored text has the same length.
                    if (rawItem.ValueKind != JsonValueKind.String || rawItem.GetString() is not { } itemText
                        || itemText.Length is < 1 or > 600)
                    {
                        throw new InvalidDataException("Некорректный пункт описания изменений.");
                    }
                    items.Add(CleanText(itemText));
                }
                sections.Add(new ReleaseChangelogSection(title, items.AsReadOnly()));
            }
            // Sections and items are stored as read-only wrappers over fresh lists, so the result
            // owns its data once the JsonDocument is disposed.
            entries.Add(new ReleaseChangelogEntry(version, subtitle, isCurrent, sections.AsReadOnly(), channelVersion));
            isCurrent = false;
        }
        return entries.AsReadOnly();
    }

    /// <summary>
    /// Downloads the changelog over HTTPS, verifies its signature and caches the entries.
    /// A handler may be injected; otherwise a direct handler without proxy, cookies or credentials is used.
    /// Signature verification, not transport, is the trust boundary.
    /// </summary>
    public static async Task<bool> FetchAndCacheRemoteAsync(
        Uri? changelogUri = null,
        string? publisherPublicKeyPem = null,
        HttpMessageHandler? isolatedHandler = null,
        CancellationToken cancellationToken = default)
    {
        var url = changelogUri ?? new Uri(DefaultChangelogUrl);
        var publisherKey = publisherPublicKeyPem ?? UpdateChannel.PublisherPublicKeyPem;

        // Only HTTPS URLs are fetched; anything else returns false with no request.
        if (url.Scheme != Uri.UriSchemeHttps)
            return false;

        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Both caller cancellation and a 4-second deadline end the whole operation, covering
        // headers and body read.
        linked.CancelAfter(TimeSpan.FromSeconds(4));

        // Injected handler or a fresh direct handler with auto-decompression off, no cookies/credentials.
        var transport = isolatedHandler ?? new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseProxy = false,
            UseCookies = false,
            Credentials = null,
            AutomaticDecompression = DecompressionMethods.None,
            ConnectTimeout = TimeSpan.FromSeconds(3)
        };

        try
        {
            // The handler is disposed with the client only when it was created here; an injected
            // handler stays owned by the caller.
            using var client = new HttpClient(transport, disposeHandler: isolatedHandler is null);
            client.Timeout = Timeout.InfiniteTimeSpan; // bounded by linked CTS above
            // Asking for identity encoding, with decompression off, means the bytes counted
            // against the cap are the bytes that get verified.
            client.DefaultRequestHeaders.AcceptEncoding.Add(new System.Net.Http.Headers.StringWithQualityHeaderValue("identity"));
            client.DefaultRequestHeaders.UserAgent.ParseAdd("ProxySwitcher-ZipUpdater/1");

            // ResponseHeadersRead lets Content-Length be checked before the body is read.
            using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, linked.Token).ConfigureAwait(false);
            // Any status other than 200 fails; with auto-redirect off in the default handler, a
            // redirect also ends here.
            if (response.StatusCode != HttpStatusCode.OK) return false;
            // A missing Content-Length does not match the pattern, so the body read below still
            // enforces the cap.
            if (response.Content.Headers.ContentLength is > MaximumChangelogBytes) return false;

            using var responseStream = await response.Content.ReadAsStreamAsync(linked.Token).ConfigureAwait(false);
            var bytes = await UpdateClient.ReadBoundedAsync(responseStream, MaximumChangelogBytes, linked.Token).ConfigureAwait(false);
            // The cache is replaced only after verification succeeds.
            UpdateRemoteEntries(VerifySignedEnvelope(bytes, publisherKey));
            return true;
        }
        catch
        {
            // Every failure, including timeout, cancellation, a bad signature or a schema error,
            // returns false and leaves the previous cache unchanged.
            return false;
        }
    }

    internal static Version NormalizeThreePart(Version v)
        => new(Math.Max(0, v.Major), Math.Max(0, v.Minor), Math.Max(0, v.Build));

    /// <summary>
    /// Replaces each control character with one space, keeping the length, so the length limits
    /// checked beforehand still hold.
    /// </summary>
    private static string CleanText(string text)
        => new(text.Select(c => char.IsControl(c) ? ' ' : c).ToArray());
}
