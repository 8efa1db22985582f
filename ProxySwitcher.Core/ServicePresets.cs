/*
 * Holds fixed catalogs of process executable names that serve as built-in application presets. The
 * first four properties are plain read-only name lists. ProcessApplications wraps each preset as
 * an ApplicationServicePreset with a key, a display name, a DomainRules list and its executables.
 * Names can repeat across catalogs: gemini-api.exe appears in two lists, and steam.exe appears in
 * two presets.
 */
namespace ProxySwitcher.Core;

public static class ServicePresets
{
    /// <summary>
    /// Array.AsReadOnly wraps each array, so callers cannot change the shared catalogs through the
    /// returned lists.
    /// </summary>
    public static IReadOnlyList<string> ChatGptCodexApplications { get; } =
        Array.AsReadOnly(new[] { "ChatGPT.exe", "codex.exe" });

    public static IReadOnlyList<string> ClaudeApplications { get; } =
        Array.AsReadOnly(new[] { "Claude.exe" });

    public static IReadOnlyList<string> GeminiApplications { get; } =
        Array.AsReadOnly(new[] { "gemini.exe", "GeminiAppLauncher.exe", "gemini-api.exe" });

    public static IReadOnlyList<string> AntigravityApplications { get; } = Array.AsReadOnly(new[]
    {
        "Antigravity.exe", "agy.exe", "language_server.exe",
        "language_server_windows_x64.exe", "language_server_windows_amd64.exe",
        "gemini-api.exe"
    });

    /// <summary>
    /// The browser entries carry an empty domain list and only process names. The last entry adds
    /// launcher, anti-cheat and overlay helpers, along with both processes of the preset before it.
    /// </summary>
    public static IReadOnlyList<ApplicationServicePreset> ProcessApplications { get; } = Array.AsReadOnly(new[]
    {
        new ApplicationServicePreset("Chrome", "Google Chrome", Array.Empty<string>(), new[] { "chrome.exe" }),
        new ApplicationServicePreset("Firefox", "Mozilla Firefox", Array.Empty<string>(), new[] { "firefox.exe" }),
        new ApplicationServicePreset("Edge", "Microsoft Edge", Array.Empty<string>(), new[] { "msedge.exe" }),
        new ApplicationServicePreset("YandexBrowser", "Яндекс Браузер", Array.Empty<string>(), new[] { "browser.exe" }),
        new ApplicationServicePreset("Viber", "Viber", DomainRules.Viber, new[] { "Viber.exe" }),
        new ApplicationServicePreset("WhatsApp", "WhatsApp", DomainRules.WhatsApp,
            new[] { "WhatsApp.exe", "WhatsApp.Root.exe" }),
        new ApplicationServicePreset("Teams", "Microsoft Teams", DomainRules.Teams,
            new[] { "ms-teams.exe", "Teams.exe" }),
        new ApplicationServicePreset("Discord", "Discord", DomainRules.Discord, new[] { "Discord.exe" }),
        new ApplicationServicePreset("Slack", "Slack", DomainRules.Slack, new[] { "slack.exe" }),
        new ApplicationServicePreset("Steam", "Steam", DomainRules.Steam,
            new[] { "steam.exe", "steamwebhelper.exe" }),
        new ApplicationServicePreset(
            "BleachRebirthOfSouls",
            "BLEACH Rebirth of Souls",
            DomainRules.BleachRebirthOfSouls,
            new[]
            {
                "BLEACH_Rebirth_of_Souls.exe", "start_protected_game.exe",
                "EasyAntiCheat_EOS.exe", "steam.exe", "steamwebhelper.exe",
                "gameoverlayui64.exe", "GameOverlayUI.exe"
            })
    });
}
