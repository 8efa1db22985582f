/*
 * Handles the whole-PC routing switch and builds the process library cards for the main window.
 * InitializeRoutingMode reads the saved mode, OnProxyAllPcChanged saves a user change or rejects
 * it, and RefreshRoutingMode shows the result; all three use _proxyAllPc as the accepted value.
 * Whenever code writes the checkbox itself, _loadingRoutingMode is set so the change handler
 * returns early. RunAllPcFeatureChecksAsync runs an isolated window through the switch, a
 * held-open stubbed connection and a restart, and throws on any mismatch.
 * EnsureProcessLibraryCards builds the library sections once and moves the Telegram card into the
 * messenger section.
 */
using System;
using System.Buffers;
using System.Buffers.Text;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using ProxySwitcher.Core;
using Forms = System.Windows.Forms;
using IoPath = System.IO.Path;

namespace ProxySwitcher;

public partial class MainWindow : Window
{
    /// <summary>
    /// Accepted routing mode. The checkbox is reset to this value when a change is refused or
    /// cannot be saved, and it is assigned only after a save succeeds.
    /// </summary>
    private bool _proxyAllPc;
    /// <summary>
    /// While true, OnProxyAllPcChanged ignores checkbox events, so values written by code are
    /// neither saved again nor rejected.
    /// </summary>
    private bool _loadingRoutingMode;
    /// <summary>
    /// Keyed by preset id with ordinal comparison. A non-zero count means EnsureProcessLibraryCards
    /// has already run.
    /// </summary>
    private readonly Dictionary<string, ProcessLibraryCard> _processLibraryCards = new(StringComparer.Ordinal);
    /// <summary>
    /// One entry per library category, in display order, holding its section panel and the cards
    /// inside it, including the Telegram card.
    /// </summary>
    private readonly List<(string Title, StackPanel Container, List<Border> Cards)> _processLibraryGroups = [];
    private bool _alwaysMinimizeToTray;
    private bool _explicitExit;
    private bool _closeChoicePending;
    private CloseChoiceDialog? _closeChoiceDialog;
    private Func<WindowCloseChoice>? _isolatedCloseChoice;
    private bool _syncingHome;
    private bool _editingCountry;
    private ListCollectionView? _countriesView;
    private CountryInfo? _clientCountry;
    private bool _geoStartupRequested;
    private bool _geoInProgress;
    private readonly CancellationTokenSource _geoCancellation = new();
    private ProfileStore? _profiles;
    private ProxyProfile? _profile;
    private bool _loadingProfile;
    private bool _dirty;
    private Forms.NotifyIcon? _trayIcon;
    /// <summary>
    /// Ticks once per second.
    /// </summary>
    private readonly DispatcherTimer _connectionTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly Queue<string> _history = new();
    private Func<MessageBoxResult>? _isolatedProfileConfirmation;
    private bool _syncingLibrary;
    private bool _loadingTheme;
    private UiPreferencesStore? _preferences;
    private bool _loadingProtocol;
    private RuleProfile? _rule;
    private bool _rulesDirty;
    // Empty until a store is loaded, so windows opened without one (layout and isolated checks)
    // can show the dashboard and the library.
    private IReadOnlyList<RuleProfile>? _allRules = [];
    private Func<MessageBoxResult>? _isolatedRulesConfirmation;
    private bool _changingNavigation;
    private bool _telegramEnabled;
    private string _telegramPath = string.Empty;
    private Action<TelegramRuleEditor>? _isolatedTelegramEditor;
    private UpdateMonitor? _updates;
    private TextBlock? _updateStatusText;
    private TextBlock? _homeUpdateText;
    private Border? _homeUpdateNotice;
    private Button? _checkUpdateButton;
    private Button? _installUpdateButton;
    private bool _installingUpdate;
    private string? _updateNotice;
    private UpdateStatus? _lastLoggedUpdateStatus;
    private VerifiedUpdatePackage? _installingPackage;
    private readonly SessionController _session;
    private readonly AppLifetimePortableEngineBroker? _broker;
    private readonly bool _layoutCheck;
    private readonly Func<Task>? _isolatedStop;
    private readonly Func<AppSettings, string, string, CancellationToken, Task>? _isolatedConnect;
    private bool _powerEventsSubscribed;
    private CancellationTokenSource? _actionCancellation;
    private Task? _activeAction;
    private bool _busy;
    private bool _closing;
    private bool _allowClose;
    private bool _disposed;
    private bool _stopping;
    private int _statusVersion;
    private readonly SemaphoreSlim _stopGate = new(1, 1);
    private void InitializeRoutingMode()
    {
        // Set before IsChecked is assigned, so the change handler does not write the value it just
        // loaded back to storage.
        _loadingRoutingMode = true;
        try
        {
            // With no preferences store, the window starts in rules mode (false).
            _proxyAllPc = _preferences?.LoadProxyAllPc() ?? false;
            ProxyAllPcInput.IsChecked = _proxyAllPc;
            RefreshRoutingMode();
        }
        finally { _loadingRoutingMode = false; }
    }

    private void OnProxyAllPcChanged(object sender, RoutedEventArgs e)
    {
        // Nothing is done without the checkbox, or while code is setting it.
        if (ProxyAllPcInput is null || _loadingRoutingMode) return;
        if (!CanEditProfile())
        {
            // A validation/connection action owns the application. Keep the saved mode and
            // effective runtime mode rather than changing an unattributable local setting.
            _loadingRoutingMode = true;
            try { ProxyAllPcInput.IsChecked = _proxyAllPc; }
            finally { _loadingRoutingMode = false; }
            return;
        }
        bool newValue = ProxyAllPcInput.IsChecked == true;
        try
        {
            // Nothing is written during a layout check. When _isolatedStop is set, the mode is
            // saved only if a store was injected. Otherwise a default UiPreferencesStore is
            // created on first use and kept.
            if (!_layoutCheck && (_isolatedStop is null || _preferences is not null))
                (_preferences ??= new UiPreferencesStore()).SaveProxyAllPc(newValue);
            // Updated only after the save, so a failed save leaves the previous mode for the catch
            // block to restore.
            _proxyAllPc = newValue;
            RefreshRoutingMode();
            // The status message is skipped while _loadingTheme is set.
            if (!_loadingTheme)
                StatusText.Text = newValue
                    ? "Выбрано проксирование всего ПК: IPv4 TCP в интернете. Локальная сеть напрямую, UDP блокируется, IPv6 вне приложения. Подключитесь вручную."
                    : "Выбран режим по правилам. Сохранённые сайты и программы не изменены. Подключитесь вручную.";
        }
        catch (Exception ex)
        {
            // After logging, the checkbox is reset to the still-accepted mode under the loading
            // guard, so the reset is not treated as a new change.
            Diagnostics?.Exception("ui.save_routing_mode", ex);
            _loadingRoutingMode = true;
            try { ProxyAllPcInput.IsChecked = _proxyAllPc; }
            finally { _loadingRoutingMode = false; }
            StatusText.Text = "Не удалось сохранить режим проксирования. Прежний режим сохранён; проверьте доступ к папке профиля Windows.";
        }
    }

    private void RefreshRoutingMode()
    {
        // Returns quietly when the summary text element does not exist.
        if (RoutingModeText is null) return;
        RoutingModeText.Text = _proxyAllPc
            ? "Весь ПК · IPv4 TCP в интернете через прокси"
            : "По правилам · только выбранные сайты и приложения";
    }

    private static async Task<object> RunAllPcFeatureChecksAsync(string directory)
    {
        // GUID-suffixed paths give each run empty stores, so the defaults checked below are those
        // of a brand-new user.
        var preferences = new UiPreferencesStore(IoPath.Combine(directory,
            "all-pc-preferences-" + Guid.NewGuid().ToString("N")));
        var store = new ProfileStore(IoPath.Combine(directory,
            "all-pc-profiles-" + Guid.NewGuid().ToString("N")));
        var profile = store.Load().Profiles.Single();
        profile.Host = "proxy.example";
        var customRule = store.Load().RuleProfiles.Single();
        // One domain and one program are saved so the test can show that whole-PC mode carries
        // them to the connection instead of dropping them.
        customRule.Settings = new AppSettings(false, "", ["retained.example"]) { ProxyApplications = ["Retained.exe"] };
        store.SaveRules(customRule);
        store.Save(profile);
        int connects = 0;
        AppSettings? captured = null;
        var pending = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The stub connect counts calls and captures the settings it receives instead of opening a
        // real connection.
        var window = new MainWindow(false, () => Task.CompletedTask,
            (settings, _, _, _) => { connects++; captured = settings; return pending.Task; })
        { _profiles = store, _preferences = preferences };
        if (!window.LoadProfiles()) throw new InvalidOperationException("All-PC: изолированный профиль не загружен.");
        window.InitializeTheme();
        window.Show();
        window.UpdateLayout();
        // A new user must start in rules mode.
        if (window._proxyAllPc || window.ProxyAllPcInput.IsChecked == true)
            throw new InvalidOperationException("All-PC: новый пользователь получил глобальный режим вместо выборочного.");
        // Serialized snapshot of profiles and rules. Toggling the mode must leave it byte-for-byte
        // unchanged.
        string storeBefore = JsonSerializer.Serialize(store.Load());
        window.ProxyAllPcInput.IsChecked = true;
        // After the checkbox is ticked, the preference must be saved, no connection may start, and
        // the store must match the snapshot.
        if (!window._proxyAllPc || !preferences.LoadProxyAllPc() || connects != 0 ||
            JsonSerializer.Serialize(store.Load()) != storeBefore)
            throw new InvalidOperationException("All-PC: кнопка изменила правила/профили либо запустила подключение.");
        // Renders four screenshots: light and dark themes at the normal 1120×700 size and the
        // small 800×550 size.
        foreach (bool dark in new[] { false, true })
            foreach (bool tiny in new[] { false, true })
            {
                ApplyTheme(dark);
                window.Width = tiny ? 800 : 1120;
                window.Height = tiny ? 550 : 700;
                window.UpdateLayout();
                window.RoutingModeCard.BringIntoView();
                // Yielding at ApplicationIdle lets layout and rendering finish before the image is
                // captured.
                await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
                RenderFeatureImage(window, directory,
                    "whole-pc-" + (tiny ? "minimum-" : "normal-") + (dark ? "dark" : "light") + ".png");
            }

        ApplyTheme(false);
        // A manual connect must reach the stub exactly once with ProxyAllPc true, and with the
        // retained domain and program still in the settings.
        window.OnConnect(window, new RoutedEventArgs());
        if (connects != 1 || captured?.ProxyAllPc != true ||
            !captured.Domains.SequenceEqual(new[] { "retained.example" }) ||
            !captured.ProxyApplications.SequenceEqual(new[] { "Retained.exe" }))
            throw new InvalidOperationException("All-PC: ручное подключение потеряло runtime-режим или сохранённые выборочные правила.");
        // While the connection is pending, the switch must be disabled.
        if (window.ProxyAllPcInput.IsEnabled)
            throw new InvalidOperationException("All-PC: режим можно редактировать во время подключения.");
        // Code that clears the checkbox during the action must be reverted through the
        // CanEditProfile branch, leaving both the field and the preference true.
        window.ProxyAllPcInput.IsChecked = false;
        if (!window._proxyAllPc || window.ProxyAllPcInput.IsChecked != true || !preferences.LoadProxyAllPc())
            throw new InvalidOperationException("All-PC: программная смена режима обошла блокировку активного действия.");
        pending.SetResult();
        // Waits for the action to end so the profile reloaded below reflects the finished state.
        if (window._activeAction is not null) await window._activeAction;
        await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
        // Whole-PC mode is runtime-only. It must not be written into the profile, and the
        // profile's domain rule must survive.
        if (store.Load().Profiles.Single().Settings.ProxyAllPc ||
            store.Load().Profiles.Single().Settings.Domains.Single() != "retained.example")
            throw new InvalidOperationException("All-PC: глобальный runtime-режим попал в профиль либо испортил его правила.");

        preferences.SaveDarkTheme(true);
        preferences.SaveAlwaysMinimizeToTray(true);
        // The new window gets only the preferences store. After InitializeTheme, the checks expect
        // the whole-PC mode to be restored together with the dark theme and tray settings.
        var restarted = new MainWindow(false, () => Task.CompletedTask)
        { _preferences = preferences };
        restarted.InitializeTheme();
        if (!restarted._proxyAllPc || restarted.ProxyAllPcInput.IsChecked != true ||
            !preferences.LoadDarkTheme() || !preferences.LoadAlwaysMinimizeToTray())
            throw new InvalidOperationException("All-PC: перезапуск не сохранил режим вместе с темой и треем.");
        // _allowClose is set before Close so the window closes instead of taking another close
        // path.
        restarted._allowClose = true;
        restarted.Close();

        // Returning to rules mode must clear only the routing preference and leave the theme and
        // tray settings alone.
        window.ProxyAllPcInput.IsChecked = false;
        if (preferences.LoadProxyAllPc() || window._proxyAllPc || !preferences.LoadDarkTheme() ||
            !preferences.LoadAlwaysMinimizeToTray())
            throw new InvalidOperationException("All-PC: возврат к правилам испортил прочие настройки.");
        window._allowClose = true;
        window.Close();
        ApplyTheme(false);
        // Summary of the checks that passed. Every value is fixed except ConnectionConsumed, which
        // is 1 by this point.
        return new
        {
            Checked = true,
            DefaultRules = true,
            EditedWithoutRuntime = true,
            ConnectionConsumed = connects,
            Conflicts = true,
            LockedDuringWork = true,
            RestartedCombination = true,
            RestoredRules = true
        };
    }

    private void EnsureProcessLibraryCards()
    {
        // Safe to call repeatedly: it returns once cards exist, or when there is no panel to fill.
        if (_processLibraryCards.Count != 0 || LibraryCardsPanel is null) return;
        (string Category, string[] Ids)[] groups = [
            ("Браузеры", ["Chrome", "Firefox", "Edge", "YandexBrowser"]),
            ("Мессенджеры", ["Viber", "WhatsApp", "Teams", "Discord", "Slack"]),
            ("Игры", ["Steam"])
        ];
        // Sections are added in array order: browsers, messengers, then games.
        foreach (var (category, ids) in groups)
        {
            var section = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
            section.Children.Add(new TextBlock { Text = category, FontSize = 17, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0,0,0,14) });
            var cardsPanel = new WrapPanel();
            section.Children.Add(cardsPanel);
            var cards = new List<Border>();
            if (category == "Мессенджеры")
            {
                // WPF allows an element only one parent, so the Telegram card defined in XAML is
                // removed from its current panel before being placed first in the messenger
                // section.
                if (TelegramLibraryCard.Parent is Panel oldPanel) oldPanel.Children.Remove(TelegramLibraryCard);
                cardsPanel.Children.Add(TelegramLibraryCard);
                cards.Add(TelegramLibraryCard);
            }
            foreach (string id in ids)
            {
                // Single throws if an id has no preset or has more than one.
                var preset = ServicePresets.ProcessApplications.Single(x => x.Id == id);
                // For each id, gives the icon letters, the hex icon colour, extra search words and
                // the card text. An id missing from this switch throws, so the group list and this
                // switch must be kept in step.
                var (mark, color, search, description) = id switch
                {
                    "Chrome" => ("Ch", "#3374C4", "chrome хром google гугл", "Весь IPv4 браузера chrome.exe, включая все открытые сайты."),
                    "Firefox" => ("Fx", "#BC6948", "firefox фаерфокс файрфокс mozilla мозилла", "Весь IPv4 браузера firefox.exe, включая все открытые сайты."),
                    "Edge" => ("Ed", "#168B9A", "edge эдж едж microsoft майкрософт", "Весь IPv4 браузера msedge.exe, включая все открытые сайты."),
                    "YandexBrowser" => ("Я", "#B65757", "yandex яндекс browser браузер", "Все процессы browser.exe и все их сайты. Это общее имя: для одной копии задайте полный путь в «Правилах»."),
                    "Viber" => ("Vi", "#7963AA", "viber вайбер вибер", "IPv4 всех процессов Viber.exe. Голос и видео могут требовать UDP."),
                    "WhatsApp" => ("Wa", "#299475", "whatsapp ватсап ватс апп вотсап", "Правила имён WhatsApp.exe и WhatsApp.Root.exe. Звонки могут требовать UDP."),
                    "Teams" => ("Te", "#6963AA", "teams тимс microsoft майкрософт", "Правила ms-teams.exe и Teams.exe. Общий помощник WebView2 не включён. Звонки могут требовать UDP."),
                    "Discord" => ("Di", "#5E72BC", "discord дискорд", "IPv4 всех процессов Discord.exe. Голос и видео могут требовать UDP."),
                    "Slack" => ("Sl", "#7D4B82", "slack слак слэк", "IPv4 всех процессов slack.exe. Звонки и демонстрация экрана могут требовать UDP."),
                    "Steam" => ("St", "#315779", "steam стим valve валв", "IPv4 TCP клиента steam.exe и steamwebhelper.exe. Игры не включены; выбранный UDP блокируется."),
                    _ => throw new InvalidOperationException("Неизвестный пресет библиотеки.")
                };
                var card = new Border { Style = (Style)FindResource("Card"), Width = 196, MinHeight = 292, Margin = new Thickness(0,0,12,12), Padding = new Thickness(16) };
                var content = new StackPanel();
                card.Child = content;
                var header = new Grid { Margin = new Thickness(0,0,0,12) };
                // The icon colour is parsed from the hex string, for example "#315779" for Steam.
                var icon = new Border { Width = 48, Height = 48, HorizontalAlignment = HorizontalAlignment.Left, Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)), CornerRadius = new CornerRadius(16) };
                icon.Child = new TextBlock { Text = mark, FontSize = 22, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
                header.Children.Add(icon);
                // A left margin of 53 keeps the status text clear of the 48-pixel icon in the same
                // grid cell.
                var status = new TextBlock { FontSize = 10, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(53,0,0,0), TextWrapping = TextWrapping.Wrap };
                // A resource reference rather than a fixed brush, so the muted colour follows
                // theme changes.
                status.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
                header.Children.Add(status);
                content.Children.Add(header);
                content.Children.Add(new TextBlock { Text = preset.Name, FontSize = 18, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, MinHeight = 44 });
                var badge = new TextBlock { Text = category, Style = (Style)FindResource("HelpText"), Margin = new Thickness(0,2,0,8) };
                content.Children.Add(badge);
                content.Children.Add(new TextBlock { Text = description, Style = (Style)FindResource("HelpText"), MinHeight = 100 });
                // Tag holds the preset id for OnAddLibraryService.
                var button = new Button { Tag = id, Content = "Добавить", HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(0,12,0,0) };
                AutomationProperties.SetName(button, "Добавить " + preset.Name + " в набор правил");
                button.Click += OnAddLibraryService;
                content.Children.Add(button);
                // The search text joins the preset name, the search words, the category and the
                // preset's executable names. For Steam it begins "<name> steam стим valve валв
                // Игры". Add throws on a duplicate id.
                _processLibraryCards.Add(id, new ProcessLibraryCard(preset, card, status, button, preset.Name + " " + search + " " + category + " " + string.Join(" ", preset.Executables)));
                cards.Add(card);
                cardsPanel.Children.Add(card);
            }
            // Recorded after the cards are built, so each entry lists its section's cards,
            // including the Telegram card for messengers.
            _processLibraryGroups.Add((category, section, cards));
            LibraryCardsPanel.Children.Add(section);
        }
    }
}
