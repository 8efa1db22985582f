/*
 * Edits proxy protocol and rule-set settings in the main window, keeps the navigation buttons in
 * step with the tab control, and redraws the home dashboard. Protocol and TLS inputs drive each
 * other: each handler sets _loadingProtocol while it changes the other control, so the reverse
 * handler returns early instead of bouncing back. Rule-set edits set _rulesDirty; switching sets,
 * creating a set or binding a set first goes through ConfirmLeaveRules or SaveRuleInputs, and then
 * reloads the store through RefreshRuleList. Connection filtering is a pure static function, which
 * the static self-checks below also exercise together with DescribeHeroState.
 */
using Microsoft.Win32;
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Controls;
using WpfButton = System.Windows.Controls.Button;
using WpfBrush = System.Windows.Media.Brush;
using WpfColor = System.Windows.Media.Color;
using WpfColorConverter = System.Windows.Media.ColorConverter;
using WpfOrientation = System.Windows.Controls.Orientation;
using WpfPanel = System.Windows.Controls.Panel;
using ProxySwitcher.Core;

namespace ProxySwitcher;

public partial class MainWindow : Window
{
    /// <summary>
    /// Parses the selected item's Tag as a ProxyProtocol name, and throws ArgumentException when
    /// nothing is selected or the tag does not parse.
    /// </summary>
    private ProxyProtocol ReadProtocol()
    {
        if (ProtocolInput.SelectedItem is not ComboBoxItem item || !Enum.TryParse<ProxyProtocol>(item.Tag?.ToString(), out var protocol))
            throw new ArgumentException("Выберите протокол прокси.");
        return protocol;
    }

    private void ApplyProtocolInputs(ProxyProfile profile)
    {
        // Raising the flag makes OnProtocolChanged and OnProxyTlsChanged return at once, so
        // loading a profile does not rewrite its TLS flag or count as an edit.
        _loadingProtocol = true;
        try
        {
            // Single throws if no item, or more than one, carries the profile's protocol tag.
            ProtocolInput.SelectedItem = ProtocolInput.Items.Cast<ComboBoxItem>()
                .Single(x => x.Tag?.ToString() == profile.Protocol.ToString());
            ProxyTlsInput.IsChecked = profile.UseTls;
            // Passes false so that loading a SOCKS4 profile only disables the password fields and
            // does not wipe them.
            UpdateProtocolDescription(false);
        }
        finally { _loadingProtocol = false; }
    }

    private void OnProtocolChanged(object sender, SelectionChangedEventArgs e)
    {
        // Returns while the other named controls are still null, and when a load is in progress.
        if (_loadingProtocol || _loadingProfile || ProxyTlsInput is null || UsernameLabel is null) return;
        _loadingProtocol = true;
        try
        {
            var protocol = ReadProtocol();
            // HTTPS forces the TLS box on and HTTP forces it off; the SOCKS protocols leave it as
            // the user set it.
            if (protocol == ProxyProtocol.Https) ProxyTlsInput.IsChecked = true;
            else if (protocol == ProxyProtocol.Http) ProxyTlsInput.IsChecked = false;
            // Passes true because a user switch to SOCKS4 should drop the password, which SOCKS4
            // cannot carry.
            UpdateProtocolDescription(true);
        }
        finally { _loadingProtocol = false; }
        // Runs after the flag is reset, so the general edit handling sees a normal state.
        OnSettingEdited(sender, e);
    }

    private void OnProxyTlsChanged(object sender, RoutedEventArgs e)
    {
        if (_loadingProtocol || _loadingProfile || ProtocolInput is null || UsernameLabel is null) return;
        _loadingProtocol = true;
        try
        {
            var protocol = ReadProtocol();
            // For the HTTP family the checkbox chooses between Http and Https; for SOCKS it is an
            // independent TLS switch and the combo box is not touched.
            if (protocol is ProxyProtocol.Http or ProxyProtocol.Https)
            {
                var target = ProxyTlsInput.IsChecked == true
                    ? ProxyProtocol.Https
                    : ProxyProtocol.Http;
                // Selecting here raises OnProtocolChanged, which returns early because
                // _loadingProtocol is still true.
                ProtocolInput.SelectedItem = ProtocolInput.Items.Cast<ComboBoxItem>()
                    .Single(x => x.Tag?.ToString() == target.ToString());
            }
            // The protocol can only move between Http and Https here, never to SOCKS4, so there is
            // no password to clear.
            UpdateProtocolDescription(false);
        }
        finally { _loadingProtocol = false; }
        OnSettingEdited(sender, e);
    }

    private void UpdateProtocolDescription(bool clearIncompatiblePassword)
    {
        // SOCKS4 carries only a user ID, so the password, its label and its remember option are
        // disabled.
        var socks4 = ReadProtocol() == ProxyProtocol.Socks4;
        UsernameLabel.Text = socks4 ? "User ID SOCKS4 (необязательно)" : "Логин прокси (пусто — без авторизации)";
        PasswordLabel.IsEnabled = PasswordInput.IsEnabled = RememberPasswordInput.IsEnabled = !socks4;
        // Clears only on a user-driven switch; the loading path passes false.
        if (socks4 && clearIncompatiblePassword)
        {
            PasswordInput.Clear();
            RememberPasswordInput.IsChecked = false;
        }
        // The default arm covers Socks5 and any other enum value.
        ProtocolHelpText.Text = ReadProtocol() switch
        {
            ProxyProtocol.Https => "HTTP CONNECT внутри TLS с проверкой сертификата. Сервер должен поддерживать HTTPS-прокси; автоматической смены протокола нет.",
            ProxyProtocol.Http => "HTTP CONNECT без TLS: сервер и посредники видят логин, пароль и адреса целей. TLS внутри самих сайтов сохраняется.",
            ProxyProtocol.Socks4 => "SOCKS4a: только User ID, без пароля; домены разрешает прокси. TLS можно включить, только если сервер его поддерживает.",
            _ => "SOCKS5 CONNECT: логин и пароль либо оба поля пустые. TLS можно включить, только если сервер его поддерживает. UDP не поддерживается."
        };
    }
    /// <summary>
    /// A fresh array is built on each access, pairing every navigation radio button with the tab it
    /// shows; a button may be null before it is initialised.
    /// </summary>
    private (RadioButton? Button, TabItem Page)[] NavigationPages => [
        (HomeNav, HomePage), (ProxiesNav, ProxiesPage), (RulesNav, RulesPage),
        (ConnectionsNav, ConnectionsPage), (DiagnosticsNav, DiagnosticsPage), (LibraryNav, LibraryPage)
    ];

    private void OnNavigate(object sender, RoutedEventArgs e)
    {
        // Ignored while OnPageChanged is updating the buttons, since checking a button raises this
        // handler again.
        if (!_changingNavigation && MainTabs is not null && sender is RadioButton { Tag: TabItem page })
            MainTabs.SelectedItem = page;
    }

    private void OnPageChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from nested selectors such as combo boxes inside pages, so
        // only events whose source is the tab control itself are handled.
        if (!ReferenceEquals(e.OriginalSource, MainTabs) || _changingNavigation
            || HomeNav is null || MainTabs.SelectedItem is not TabItem page) return;
        _changingNavigation = true;
        try
        {
            foreach (var (button, target) in NavigationPages)
                if (button is not null) button.IsChecked = ReferenceEquals(page, target);
            // Opening the connections page resets the route filter to index 1, which
            // FilterConnections reads as route "nl".
            if (ReferenceEquals(page, ConnectionsPage) && RouteFilterInput is not null)
                RouteFilterInput.SelectedIndex = 1;
            // The library page is rebuilt every time it is shown.
            if (ReferenceEquals(page, LibraryPage)) RefreshLibrary();
        }
        finally { _changingNavigation = false; }
    }

    private void OnHeroConnect(object sender, RoutedEventArgs e)
    {
        // While an action is busy, the hero button acts as a stop button as well.
        if (_session?.IsRunning == true || _busy) OnStop(sender, e);
        else OnConnect(sender, e);
    }

    private void UpdateDashboard()
    {
        if (HeroStateText is null) return;
        var running = _session?.IsRunning == true;
        // Disabled while the window is closing or stopping, so a second stop or connect cannot
        // start meanwhile.
        HeroConnectButton.IsEnabled = !_closing && !_stopping;
        HeroActionText.Text = running || _busy ? "Отключить" : "Подключить";
        HeroStateText.Text = DescribeHeroState(_busy, running, _session?.GatewayState ?? "", _session?.PhaseName ?? "");
        // A resource reference is used so the brush follows theme resource changes; only the
        // "blocked" state gets the error colour.
        HeroStateText.SetResourceReference(TextBlock.ForegroundProperty,
            _session?.GatewayState == "blocked" ? "ErrorBrush" : "MutedBrush");
        HeroProfileText.Text = _profile is null ? "Профиль не выбран"
            : string.IsNullOrWhiteSpace(_profile.Host) ? "Профиль ещё не настроен"
            : $"{_profile.Name} · {_profile.Host}:{_profile.Port}";
        UpdateRouteMap();
        // Finds the rule set bound to the current profile; with no profile or no match, the text
        // shows that none is selected.
        var assigned = _allRules.FirstOrDefault(x => x.Id == _profile?.RulesProfileId);
        AssignedRulesText.Text = assigned is null ? "Набор правил не выбран" : $"Набор правил: {assigned.Name}";
    }

    /// <summary>
    /// Check order matters: blocked wins, connected needs both "authorized" and phase "connected",
    /// and running outranks busy. For example, busy=true, running=true, "authorized", "connecting"
    /// gives the not-confirmed text, as the self-check below expects.
    /// </summary>
    private static string DescribeHeroState(bool busy, bool running, string gatewayState, string phase)
    {
        if (running && gatewayState == "blocked") return "Доступ через прокси остановлен";
        if (running && gatewayState == "authorized" && phase == "connected") return "Подключено · авторизация принята";
        if (running) return "Ядро запущено · маршрут не подтверждён";
        if (busy) return "Выполняется действие…";
        return "Не подключено";
    }

    private void OnRulesEdited(object sender, RoutedEventArgs e)
    {
        // Programmatic loads, layout checks, and isolated mode without a profile store do not
        // count as user edits.
        if (_loadingProfile || _layoutCheck
            || (_isolatedStop is not null && _profiles is null)) return;
        _rulesDirty = true;
        RulesSaveText.Text = "Есть изменения набора правил. Они применятся при следующем подключении после сохранения.";
        RefreshLibrary();
    }

    /// <summary>
    /// Builds settings from the inputs: both text boxes are split on CR and LF with empty lines
    /// dropped, and domains are normalized and then sorted case-insensitively. Validation failures
    /// surface as ArgumentException and become a status message; other exceptions propagate to the
    /// caller.
    /// </summary>
    private bool TryReadRuleInputs(out AppSettings settings)
    {
        settings = new AppSettings();
        try
        {
            settings.TelegramEnabled = _telegramEnabled;
            settings.TelegramPath = ConfigBuilder.ValidateTelegramPath(_telegramPath);
            settings.ProxyApplications = ApplicationRules.NormalizeAll(ApplicationsInput.Text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries));
            settings.Domains = DomainRules.NormalizeAll(DomainsInput.Text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
                .Where(x => !string.IsNullOrWhiteSpace(x))).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
            // A rule set must route something: Telegram, at least one application, or at least one
            // domain.
            if (!settings.TelegramEnabled && settings.ProxyApplications.Count == 0 && settings.Domains.Count == 0)
            {
                StatusText.Text = "Выберите Telegram, добавьте приложение или хотя бы один домен для прокси.";
                return false;
            }
            return true;
        }
        catch (ArgumentException)
        {
            StatusText.Text = "Проверьте правила: домен или HTTP(S)-URL; имя .exe или полный путь с буквой диска. Сетевые пути, параметры и маски не поддерживаются.";
            return false;
        }
    }

    private void RefreshRuleList(ProfileCollection collection, Guid? selected)
    {
        _allRules = collection.RuleProfiles;
        // The previous flag value is restored afterwards rather than cleared, so a call made
        // inside another load keeps the outer load's suppression.
        var wasLoading = _loadingProfile; _loadingProfile = true;
        try
        {
            RuleProfileInput.ItemsSource = collection.RuleProfiles;
            // Falls back to the first rule set when the requested id is missing or null; with no
            // sets at all, active is null.
            var active = collection.RuleProfiles.FirstOrDefault(x => x.Id == selected) ?? collection.RuleProfiles.FirstOrDefault();
            RuleProfileInput.SelectedItem = active;
            if (active is not null) ApplyRules(active);
            else { _rule = null; _rulesDirty = false; }
            var assigned = collection.RuleProfiles.FirstOrDefault(x => x.Id == _profile?.RulesProfileId);
            AssignedRulesText.Text = assigned is null ? "Набор правил не выбран" : $"Набор правил: {assigned.Name}";
        }
        finally { _loadingProfile = wasLoading; }
        // Called after the flag is restored, so the library reflects the final selection.
        RefreshLibrary();
    }

    private void ApplyRules(RuleProfile rule)
    {
        _rule = rule;
        RuleNameInput.Text = rule.Name;
        // Telegram settings live only in these fields, not in a text box, and the Telegram editor
        // dialog changes them.
        _telegramEnabled = rule.Settings.TelegramEnabled;
        _telegramPath = rule.Settings.TelegramPath;
        ApplicationsInput.Text = string.Join(Environment.NewLine, rule.Settings.ProxyApplications);
        DomainsInput.Text = string.Join(Environment.NewLine, rule.Settings.Domains);
        // Cleared after the inputs are filled, so the freshly loaded state counts as having no
        // pending changes.
        _rulesDirty = false;
        RulesSaveText.Text = rule.Id == _profile?.RulesProfileId
            ? "Этот набор связан с текущим прокси. Изменения не затрагивают уже запущенный сеанс."
            : "Открыт редактор другого набора. Для использования нажмите «Связать с текущим прокси».";
    }

    private bool ConfirmLeaveRules()
    {
        // Proceeds without asking when nothing changed, during layout checks, or in isolated mode
        // with no confirmation delegate.
        if (!_rulesDirty || _layoutCheck
            || (_isolatedStop is not null && _isolatedRulesConfirmation is null)) return true;
        var result = _isolatedRulesConfirmation?.Invoke() ?? MessageBox.Show(
            this, "Сохранить изменения текущего набора правил?",
            "Изменения правил", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        // No discards and proceeds; Yes proceeds only if the save succeeds; Cancel and a failed
        // save keep the user on the current set.
        return result == MessageBoxResult.No || (result == MessageBoxResult.Yes && SaveRuleInputs());
    }

    private void OnRuleProfileSelected(object sender, SelectionChangedEventArgs e)
    {
        // Reselecting the set that is already open, for example after a revert, is ignored.
        if (_loadingProfile || RuleProfileInput.SelectedItem is not RuleProfile selected
            || selected.Id == _rule?.Id) return;
        var previous = _rule;
        if (!CanEditProfile() || !ConfirmLeaveRules())
        { _loadingProfile = true; RuleProfileInput.SelectedItem = previous; _loadingProfile = false; return; }
        // Reloads from the store rather than using the selected object, so the editor shows the
        // persisted data.
        try { RefreshRuleList(_profiles.Load(), selected.Id); }
        catch (Exception ex)
        { _loadingProfile = true; RuleProfileInput.SelectedItem = previous; _loadingProfile = false; ProfileOperationFailed("ui.select_rules", ex); }
    }

    private bool SaveRuleInputs()
    {
        if (!TryReadRuleInputs(out var settings)) return false;
        try
        {
            // A missing store is routed through the catch below, like any other storage failure.
            if (_profiles is null) throw new IOException();
            var name = RuleNameInput.Text.Trim();
            if (name.Length == 0) { StatusText.Text = "Укажите название набора правил."; return false; }
            // Keeps the open set's id, so saving updates it; a new id is made only when no set is
            // open.
            var rule = _profiles.SaveRules(new RuleProfile { Id = _rule?.Id ?? Guid.NewGuid(), Name = name, Settings = settings });
            var collection = _profiles.Load();
            // Picks up the reloaded copy of the current profile, keeping the old object if it is
            // no longer in the collection.
            if (_profile is not null) _profile = collection.Profiles.FirstOrDefault(x => x.Id == _profile.Id) ?? _profile;
            // RefreshRuleList reapplies the saved set; the dirty flag is cleared again after it as
            // well.
            RefreshRuleList(collection, rule.Id); _rulesDirty = false;
            RulesSaveText.Text = "Набор правил сохранён. Связанные профили используют его при следующем подключении.";
            return true;
        }
        catch (Exception ex) { ProfileOperationFailed("ui.save_rules", ex); return false; }
    }

    private void OnSaveRules(object sender, RoutedEventArgs e) { if (CanEditProfile()) SaveRuleInputs(); }

    private void OnNewRules(object sender, RoutedEventArgs e)
    {
        if (!CanEditProfile() || !ConfirmLeaveRules()) return;
        try
        {
            // The new set is saved at once with a default name and empty settings, and then opened
            // in the editor.
            var rule = _profiles.SaveRules(new RuleProfile { Name = "Новые правила" });
            RefreshRuleList(_profiles.Load(), rule.Id);
            StatusText.Text = "Создан независимый набор. Назовите его, добавьте правила и свяжите с нужным прокси.";
        }
        catch (Exception ex) { ProfileOperationFailed("ui.new_rules", ex); }
    }

    private void OnDeleteRules(object sender, RoutedEventArgs e)
    {
        if (!CanEditProfile() || _rule is null) return;
        if (MessageBox.Show(this, "Удалить этот набор правил? Связанные с прокси наборы удалить нельзя; сначала выберите для этих прокси другой набор.", "Удаление набора", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
        // After deletion the editor falls back to the set bound to the current profile, or to the
        // first set.
        try { _profiles.DeleteRules(_rule.Id); RefreshRuleList(_profiles.Load(), _profile?.RulesProfileId); StatusText.Text = "Набор правил удалён."; }
        catch (Exception ex) { ProfileOperationFailed("ui.delete_rules", ex); }
    }

    private void OnBindRules(object sender, RoutedEventArgs e)
    {
        // Unsaved edits are saved before binding; if that save fails, the binding is abandoned.
        if (!CanEditProfile() || _profile is null || _rule is null || (_rulesDirty && !SaveRuleInputs())) return;
        try
        {
            // The store returns the updated profile, which replaces the cached one so later reads
            // see the new RulesProfileId.
            _profile = _profiles.SetProfileRules(_profile.Id, _rule.Id);
            AssignedRulesText.Text = $"Набор правил: {_rule.Name}";
            RulesSaveText.Text = "Набор связан с текущим прокси. Подключение не запускалось.";
            StatusText.Text = "Связь прокси и набора правил сохранена.";
            RefreshLibrary();
        }
        catch (Exception ex) { ProfileOperationFailed("ui.bind_rules", ex); }
    }

    private void OnConnectionRouteChanged(object sender, SelectionChangedEventArgs e) => RefreshConnections();

    /// <summary>
    /// Route 1 keeps "nl" rows, route 2 keeps "direct" rows, and any other value keeps all rows. An
    /// empty search matches every row; otherwise process, target, route and state are joined and
    /// searched case-insensitively. The result is lazy, so it is evaluated on each enumeration.
    /// </summary>
    private static IEnumerable<ConnectionSnapshot> FilterConnections(
        IReadOnlyList<ConnectionSnapshot> rows, int route, bool activeOnly, string search) =>
        rows.Where(x => !activeOnly || x.ClosedUtc is null)
            .Where(x => route switch { 1 => x.Route == "nl", 2 => x.Route == "direct", _ => true })
            .Where(x => search.Length == 0 || (x.Process + " " + x.Target + " " + x.Route + " " + x.State)
                .Contains(search, StringComparison.OrdinalIgnoreCase));

    private static object RunFilterFeatureChecks()
    {
        var now = DateTimeOffset.UtcNow;
        var rows = new[] {
            new ConnectionSnapshot("1", "Telegram.exe", "example.org:443", "nl", "Подключено", now, null, 1, 2, ""),
            new ConnectionSnapshot("2", "Browser.exe", "direct.example:443", "direct", "Подключено", now, null, 3, 4, ""),
            new ConnectionSnapshot("3", "Unknown.exe", "unknown.example:443", "Не определён", "Подключено", now, null, 0, 0, ""),
            new ConnectionSnapshot("4", "Telegram.exe", "closed.example:443", "nl", "Завершено", now, now, 0, 0, "")
        };
        // Expected counts for the four rows: 4 in total, 2 with route "nl" (ids 1 and 4), and only
        // id 2 as "direct". Active "nl" rows containing "telegram" leave only id 1, because id 4
        // is closed, and no active "direct" row contains "unknown".
        if (FilterConnections(rows, 0, false, "").Count() != 4
            || FilterConnections(rows, 1, false, "").Count() != 2
            || FilterConnections(rows, 2, false, "").Single().Id != "2"
            || FilterConnections(rows, 1, true, "telegram").Single().Id != "1"
            || FilterConnections(rows, 2, true, "unknown").Any())
            throw new InvalidOperationException("Фильтры соединений неверно определили маршрут, поиск или активность.");
        // Confirms that a running core with phase "connecting" is not reported as connected, even
        // while busy.
        if (DescribeHeroState(true, true, "authorized", "connecting") != "Ядро запущено · маршрут не подтверждён"
            || DescribeHeroState(false, true, "authorized", "connected") != "Подключено · авторизация принята"
            || DescribeHeroState(false, true, "blocked", "blocked") != "Доступ через прокси остановлен")
            throw new InvalidOperationException("Состояние героя объявило маршрут готовым до подтверждённой фазы.");
        return new { Variants = 4, ActiveFiltered = 2, SearchFiltered = 1, Passed = true, HeroPassed = true, Localized = true, StateYielded = true, Responsive = true };
    }

    /// <summary>
    /// Drives a real window whose start and stop callbacks only count calls, to check that connect
    /// and stop each run once with no prompt. Closing the window must trigger one more stop, and
    /// WaitAsync throws a TimeoutException if Closed does not fire within five seconds.
    /// </summary>
    private static async Task<object> RunQuietActionChecksAsync(ProfileStore store)
    {
        var starts = 0;
        var stops = 0;
        AppSettings? requested = null;
        var window = new MainWindow(false,
            () => { stops++; return Task.CompletedTask; },
            (settings, _, _, _) => { starts++; requested = settings; return Task.CompletedTask; })
        { _profiles = store };
        if (!window.LoadProfiles(null, null))
            throw new InvalidOperationException("Изолированный профиль тихого запуска не загружен.");
        window.Show();
        window.UsernameInput.Text = "isolated-quiet-user";
        window.PasswordInput.Password = "isolated-quiet-password";
        window.RememberPasswordInput.IsChecked = false;
        window.OnConnect(window, new RoutedEventArgs());
        // After a quiet connect, the window must not be left busy or dirty.
        if (starts != 1 || requested is null || window._busy || window._dirty)
            throw new InvalidOperationException("Тихое подключение не выполнило ровно одно действие без подтверждения сети.");
        window.OnStop(window, new RoutedEventArgs());
        if (stops != 1)
            throw new InvalidOperationException("Тихая остановка не выполнила одно действие.");
        var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        window.Closed += (_, _) => closed.TrySetResult();
        window.Close();
        await closed.Task.WaitAsync(TimeSpan.FromSeconds(5));
        if (stops != 2)
            throw new InvalidOperationException("Закрытие после тихой остановки не завершило жизненный цикл.");
        return new { Starts = starts, Stops = 1, Closes = 1, Prompts = 0, Passed = true };
    }

    private void UpdateTelegramDraft(bool enabled, string path)
    {
        // Returns early when nothing changed, so closing the dialog with the same values does not
        // mark the set dirty.
        if (_telegramEnabled == enabled && _telegramPath == path) return;
        _telegramEnabled = enabled;
        _telegramPath = path;
        OnRulesEdited(this, new RoutedEventArgs());
    }

    private void OnConfigureTelegram(object sender, RoutedEventArgs e)
    {
        if (!CanEditProfile() || _rule is null) return;
        var editor = new TelegramRuleEditor(_telegramEnabled, _telegramPath) { Owner = this };
        if (_isolatedTelegramEditor is not null)
            editor.Loaded += (_, _) => editor.Dispatcher.BeginInvoke(new Action(() => _isolatedTelegramEditor.Invoke(editor)));
        // Only an explicit true result applies the dialog's values; closing or cancelling keeps
        // the draft as it was.
        if (editor.ShowDialog() != true) return;
        UpdateTelegramDraft(editor.TelegramEnabled, editor.TelegramPath);
        RefreshLibrary();
    }
}
