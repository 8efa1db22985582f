/*
 * Canonicalises guard-card preset ids and expands the presets selected in settings into merged
 * executable and domain rules plus a Telegram flag. A case-insensitive catalogue is built once
 * from fixed entries and from ServicePresets.ProcessApplications. Expand runs every id through
 * NormalizeAll first, so every id it indexes is already known.
 */
namespace ProxySwitcher.Core;

/// <summary>
/// Catalogue of guard-card presets. The settings model keeps only stable
/// identifiers; this class expands them into ordinary strict
/// executable/domain rules.
/// </summary>
public static class GuardPresetRules
{
    /// <summary>
    /// Keys compare ignoring case, so lookups accept any casing, while the tuple's Id keeps the
    /// canonical spelling returned to callers.
    /// </summary>
    private static readonly Dictionary<string, (
        string Id,
        IReadOnlyList<string> Domains,
        IReadOnlyList<string> Applications,
        bool TelegramGuarded)> Catalog = BuildCatalog();

    private static Dictionary<string, (
        string Id,
        IReadOnlyList<string> Domains,
        IReadOnlyList<string> Applications,
        bool TelegramGuarded)> BuildCatalog()
    {
        var result = new Dictionary<
            string,
            (string Id, IReadOnlyList<string> Domains, IReadOnlyList<string> Applications, bool TelegramGuarded)>(
                StringComparer.OrdinalIgnoreCase)
        {
            ["Instagram"] = (
                "Instagram",
                DomainRules.Instagram,
                Array.Empty<string>(),
                false),
            ["ChatGptCodex"] = (
                "ChatGptCodex",
                DomainRules.ChatGptCodex,
                ServicePresets.ChatGptCodexApplications,
                false),
            ["Claude"] = (
                "Claude",
                DomainRules.Claude,
                ServicePresets.ClaudeApplications,
                false),
            ["Gemini"] = (
                "Gemini",
                DomainRules.Gemini,
                ServicePresets.GeminiApplications,
                false),
            ["Antigravity"] = (
                "Antigravity",
                DomainRules.Antigravity,
                ServicePresets.AntigravityApplications,
                false),
            ["YouTube"] = (
                "YouTube",
                DomainRules.YouTube,
                Array.Empty<string>(),
                false),
            ["Telegram"] = (
                "Telegram",
                DomainRules.Telegram,
                Array.Empty<string>(),
                true)
        };

        // Executable-scoped application presets join the catalogue under
        // their own ids, with their own domains and executables.
        foreach (var application in ServicePresets.ProcessApplications)
        {
            // The indexer overwrites instead of throwing, so an application whose id equals an
            // earlier key ignoring case replaces that entry.
            result[application.Id] = (
                application.Id,
                application.Domains,
                application.Executables,
                false);
        }

        return result;
    }

    /// <summary>
    /// Builds a new array of each entry's canonical Id on every access.
    /// </summary>
    public static IReadOnlyCollection<string> KnownPresetIds =>
        Catalog.Values.Select(value => value.Id).ToArray();

    public static string Normalize(string presetId)
    {
        if (string.IsNullOrWhiteSpace(presetId))
        {
            throw new ArgumentException(
                "Неизвестный идентификатор карточки библиотеки.",
                nameof(presetId));
        }

        // Trimming before lookup lets " youtube " resolve to the entry whose Id is "YouTube", and
        // that canonical Id is what is returned.
        var id = presetId.Trim();
        if (!Catalog.TryGetValue(id, out var definition))
        {
            throw new ArgumentException(
                $"Неизвестный идентификатор карточки библиотеки: {id}",
                nameof(presetId));
        }

        return definition.Id;
    }

    public static List<string> NormalizeAll(IEnumerable<string>? presetIds)
    {
        if (presetIds is null)
        {
            return [];
        }

        // Distinct runs after canonicalisation, so "claude" and "Claude" collapse to one "Claude";
        // any unknown id throws from Normalize before the list is built.
        var result = presetIds
            .Select(Normalize)
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal)
            .ToList();
        // The cap of 32 counts distinct canonical ids, so repeated entries do not count toward it.
        if (result.Count > 32)
        {
            throw new ArgumentException(
                "Слишком много карточек с защитой без прокси.",
                nameof(presetIds));
        }

        return result;
    }

    public static ExpandedGuardRules Expand(AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var presets = NormalizeAll(settings.GuardedPresets);
        // The path is validated before the empty check, so a settings object with no guarded
        // presets still passes through this call.
        var telegramPath = ConfigBuilder.ValidateTelegramPath(settings.TelegramPath);
        if (presets.Count == 0)
        {
            return new ExpandedGuardRules(
                false,
                false,
                telegramPath,
                Array.Empty<string>(),
                Array.Empty<string>());
        }

        var telegram = false;
        var applications = new List<string>();
        var domains = new List<string>();
        foreach (var id in presets)
        {
            // Indexing cannot miss, because each id came from Normalize and the catalogue compares
            // ignoring case.
            var definition = Catalog[id];
            telegram |= definition.TelegramGuarded;
            applications.AddRange(definition.Applications);
            domains.AddRange(definition.Domains);
        }

        // The lists merged from all presets are handed to the shared rule normalisers as a whole,
        // after every preset has contributed.
        var normalizedApplications = ApplicationRules.NormalizeAll(applications);
        var normalizedDomains = DomainRules.NormalizeAll(domains);
        // HasAny can be false even with presets selected, if no preset sets Telegram and both
        // normalised lists come back empty.
        return new ExpandedGuardRules(
            telegram || normalizedApplications.Count > 0 || normalizedDomains.Count > 0,
            telegram,
            telegramPath,
            normalizedApplications,
            normalizedDomains);
    }
}

/// <summary>
/// Expand's result: the Telegram flag and path, the merged executable and domain rules, and HasAny
/// telling whether any rule applies.
/// </summary>
public sealed record ExpandedGuardRules(
    bool HasAny,
    bool TelegramGuarded,
    string TelegramPath,
    IReadOnlyList<string> Applications,
    IReadOnlyList<string> Domains);
