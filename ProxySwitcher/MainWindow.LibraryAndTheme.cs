/*
 * Handles three things for the main window: hiding it to the tray and bringing it back, the
 * service library page, and the light/dark theme. The library page adds preset domains, EXE names
 * or the Telegram rule to the rule-set draft. RefreshLibrary reads the draft text boxes and sets
 * each card's status and button, then calls FilterLibrary so the search still applies.
 * OnAddLibraryService picks a preset adder by the button Tag; the adders change only the editor
 * text, and then the page refreshes. While controls are set from code, the _syncingLibrary and
 * _loadingTheme flags stop their handlers from acting.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ProxySwitcher.Core;

namespace ProxySwitcher;

public partial class MainWindow
{
    private void OnHideToTray(object sender, RoutedEventArgs e)
    {
        if (_closing || _disposed)
            return;
        // A null _trayIcon also fails this test, because `?.` yields null, which is not true.
        // Hiding the window with no visible icon would leave no way to bring it back, so it stays
        // open.
        if (_trayIcon?.Visible != true)
        {
            StatusText.Text = "Значок трея недоступен. Окно оставлено открытым.";
            return;
        }

        Hide();
        // The taskbar entry is removed here; ShowFromTray turns it back on before calling Show.
        ShowInTaskbar = false;
        Diagnostics?.Write("ui.tray_hide", "Окно скрыто в трей; сеанс продолжает работать.");
    }

    private void ShowFromTray()
    {
        if (_closing || _disposed)
            return;
        ShowInTaskbar = true;
        Show();
        // A window that was minimized before it was hidden is restored, so Activate brings up a
        // usable window.
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Activate();
    }

    private void DisposeTray()
    {
        if (_trayIcon is null)
            return;
        // The icon is hidden before the menu and icon are disposed. Clearing the field makes a
        // repeated call return early, and makes OnHideToTray treat the tray as unavailable.
        _trayIcon.Visible = false;
        _trayIcon.ContextMenuStrip?.Dispose();
        _trayIcon.Dispose();
        _trayIcon = null;
    }

    private void RefreshLibrary()
    {
        if (LibraryRuleProfileInput is null || LibraryCardsPanel is null) return;
        // While the flag is set, OnLibraryRuleProfileSelected ignores the selection events raised
        // by these assignments. The finally block clears the flag even if an assignment throws.
        _syncingLibrary = true; try { LibraryRuleProfileInput.ItemsSource = _allRules; LibraryRuleProfileInput.SelectedItem = _allRules.FirstOrDefault(x => x.Id == _rule?.Id); } finally { _syncingLibrary = false; }
        // Editing needs both permission and a current rule set; otherwise the editor and every
        // card are disabled.
        var editable = CanEditProfile() && _rule is not null;
        LibraryEditorPanel.IsEnabled = editable;
        LibraryCardsPanel.IsEnabled = editable;
        LibraryDraftText.Text = _rule is null ? "Выберите или создайте набор в разделе «Правила»."
            : (_rulesDirty ? "Черновик: изменения не сохранены. " : "Сохранённый набор. ") + (_rule.Id == _profile?.RulesProfileId ? "Связан с текущим прокси." : "Не связан с текущим прокси; связь меняется в разделе «Правила».");
        HashSet<string>? domains;
        try
        {
            // An ArgumentException from NormalizeAll leaves domains null. The cards then ask the
            // user to check the rules and keep their buttons disabled.
            domains = DomainRules.NormalizeAll(DomainsInput.Text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        }
        catch (ArgumentException)
        {
            domains = null;
        }
        UpdateLibraryCard(InstagramLibraryStatus, InstagramLibraryButton, DomainRules.Instagram, domains, editable);
        UpdateChatGptCodexCard(domains, editable);
        UpdateLibraryCard(ClaudeLibraryStatus, ClaudeLibraryButton, DomainRules.Claude, domains, editable);
        UpdateLibraryCard(YouTubeLibraryStatus, YouTubeLibraryButton, DomainRules.YouTube, domains, editable);
        RefreshProcessLibraryCards(editable);
        // The Telegram card follows the _telegramEnabled flag, not the domain list, so it shows no
        // partial state.
        var telegram = _telegramEnabled;
        TelegramLibraryStatus.Text = telegram ? "Добавлено" : "Не добавлено";
        TelegramLibraryButton.Content = telegram ? "Добавлено в набор" : "Добавить";
        TelegramLibraryButton.IsEnabled = editable && !telegram;
        // Filtering runs last so that cards hidden by the current search stay hidden after the
        // refresh.
        FilterLibrary();
    }

    private static void UpdateLibraryCard(TextBlock status, Button button, IEnumerable<string> preset, HashSet<string>? domains, bool editable)
    {
        var items = preset.ToArray();
        // Counts how many preset entries are already in the draft. Example: a 4-domain preset with
        // 2 present shows "Частично · 2/4", labels the button "Дополнить" and enables it if
        // editable. If domains is null, count is 0 and the button is disabled.
        var count = domains is null ? 0 : items.Count(domains.Contains);
        status.Text = domains is null ? "Проверьте правила" : count == items.Length ? "Добавлено" : count == 0 ? "Не добавлено" : $"Частично · {count}/{items.Length}";
        button.Content = count == items.Length ? "Добавлено в набор" : count == 0 ? "Добавить" : "Дополнить";
        button.IsEnabled = editable && domains is not null && count < items.Length;
    }

    private void UpdateChatGptCodexCard(HashSet<string>? domains, bool editable)
    {
        HashSet<string>? applications;
        try
        {
            applications = ApplicationRules.NormalizeAll(ApplicationsInput.Text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        }
        catch (ArgumentException)
        {
            applications = null;
        }
        // The total covers both domains and EXE names. The button is enabled only when both lists
        // parsed and at least one entry is missing.
        var total = DomainRules.ChatGptCodex.Count + ServicePresets.ChatGptCodexApplications.Count;
        var domainCount = domains is null ? 0 : DomainRules.ChatGptCodex.Count(domains.Contains);
        var applicationCount = applications is null ? 0 : ServicePresets.ChatGptCodexApplications.Count(applications.Contains);
        var count = domainCount + applicationCount;
        var listsParsed = domains is not null && applications is not null;
        ChatGptCodexLibraryStatus.Text = !listsParsed ? "Проверьте правила" : count == total ? "Добавлено" : count == 0 ? "Не добавлено" : $"Частично · {count}/{total}";
        // The tooltip splits the combined count into its domain and EXE parts.
        ChatGptCodexLibraryStatus.ToolTip = $"Домены: {domainCount}/{DomainRules.ChatGptCodex.Count}; имена EXE: {applicationCount}/{ServicePresets.ChatGptCodexApplications.Count}. Полный путь выбирает только конкретную копию и не заменяет правило по имени.";
        ChatGptCodexLibraryButton.Content = count == total ? "Добавлено в набор" : count == 0 ? "Добавить" : "Дополнить";
        ChatGptCodexLibraryButton.IsEnabled = editable && listsParsed && count < total;
    }

    private bool AddChatGptCodexPreset()
    {
        try
        {
            var currentDomains = DomainRules.NormalizeAll(DomainsInput.Text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries));
            var currentApplications = ApplicationRules.NormalizeAll(ApplicationsInput.Text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries));
            // The merged lists are normalized only as a check, and the result is discarded. If
            // adding the preset would break a limit, the ArgumentException is caught below and
            // neither text box changes.
            DomainRules.NormalizeAll(currentDomains.Concat(DomainRules.ChatGptCodex));
            ApplicationRules.NormalizeAll(currentApplications.Concat(ServicePresets.ChatGptCodexApplications));
            // The missing entries are found by a case-insensitive comparison against the
            // normalized current lists.
            var missingDomains = DomainRules.ChatGptCodex.Where(x => !currentDomains.Contains(x, StringComparer.OrdinalIgnoreCase)).ToArray();
            var missingApplications = ServicePresets.ChatGptCodexApplications.Where(x => !currentApplications.Contains(x, StringComparer.OrdinalIgnoreCase)).ToArray();
            if (missingDomains.Length == 0 && missingApplications.Length == 0)
            {
                StatusText.Text = "Домены и приложения ChatGPT + Codex уже есть в редактируемом наборе.";
                return false;
            }
            DomainsInput.Text = AppendUnique(DomainsInput.Text, missingDomains);
            ApplicationsInput.Text = AppendUnique(ApplicationsInput.Text, missingApplications);
            // The method returns true only when something was appended, so the caller refreshes
            // and reports a changed draft.
            return true;
        }
        catch (ArgumentException)
        {
            StatusText.Text = "Набор не изменён. Проверьте домены и приложения в разделе «Правила»: до 512 доменов и 64 EXE, без сетевых путей, параметров и масок.";
            return false;
        }
    }

    private void OnLibraryRuleProfileSelected(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Events raised during sync or profile loading, or a reselection of the current set, are
        // ignored. The choice is then passed to RuleProfileInput so the rules page and the library
        // show the same set.
        if (_syncingLibrary || _loadingProfile || LibraryRuleProfileInput.SelectedItem is not RuleProfile selected || selected.Id == _rule?.Id) return;
        RuleProfileInput.SelectedItem = _allRules.FirstOrDefault(x => x.Id == selected.Id);
        RefreshLibrary();
    }

    private void OnOpenLibraryRules(object sender, RoutedEventArgs e) => RulesNav.IsChecked = true;

    private void OnLibrarySearchChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) => FilterLibrary();

    private void FilterLibrary()
    {
        if (LibrarySearchInput is null || InstagramLibraryCard is null || LibraryEmptyText is null) return;
        // Every character that is not a letter or digit becomes a separator. Example: "Chat-GPT"
        // gives the tokens "Chat" and "GPT", and both occur in "chatgpt", so that card stays
        // visible. An empty search gives no tokens, and All is then true for every card.
        var tokens = new string(LibrarySearchInput.Text.Select(c => char.IsLetterOrDigit(c) ? c : ' ').ToArray()).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        (Border Card, string Keywords)[] cards = [
            (InstagramLibraryCard, "instagram инстаграм общение сервисы"),
            (ChatGptCodexLibraryCard, "chatgpt codex openai чатгпт кодекс ии и разработка сервисы"),
            (ClaudeLibraryCard, "claude anthropic клод ии и разработка сервисы"),
            (YouTubeLibraryCard, "youtube ютуб ютюб видео видеосервисы сервисы")];
        foreach (var item in cards) item.Card.Visibility = tokens.All(token => item.Keywords.Contains(token, StringComparison.OrdinalIgnoreCase)) ? Visibility.Visible : Visibility.Collapsed;
        TelegramLibraryCard.Visibility = tokens.All(token => "telegram телеграм мессенджеры общение".Contains(token, StringComparison.OrdinalIgnoreCase)) ? Visibility.Visible : Visibility.Collapsed;
        // The header depends only on the four service cards; the Telegram card is not part of this
        // check.
        if (LibraryServiceHeader is not null) LibraryServiceHeader.Visibility = cards.All(x => x.Card.Visibility == Visibility.Collapsed) ? Visibility.Collapsed : Visibility.Visible;
        foreach (var entry in _processLibraryCards.Values)
            entry.Card.Visibility = tokens.All(token => entry.SearchText.Contains(token, StringComparison.OrdinalIgnoreCase)) ? Visibility.Visible : Visibility.Collapsed;
        // A group container is collapsed when every card in it is hidden by the search.
        foreach (var group in _processLibraryGroups)
            group.Container.Visibility = group.Cards.All(x => x.Visibility == Visibility.Collapsed) ? Visibility.Collapsed : Visibility.Visible;
        // The empty-result text appears only when every card is hidden, including Telegram and the
        // process cards.
        LibraryEmptyText.Visibility = cards.All(x => x.Card.Visibility == Visibility.Collapsed) && TelegramLibraryCard.Visibility == Visibility.Collapsed && _processLibraryCards.Values.All(x => x.Card.Visibility == Visibility.Collapsed) ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnAddLibraryService(object sender, RoutedEventArgs e)
    {
        if (!CanEditProfile() || _rule is null || sender is not Button button) return;
        // The Tag is matched first against the fixed names, then against the process card keys,
        // and finally against the domain presets.
        if (button.Tag?.ToString() == "Telegram")
        {
            UpdateTelegramDraft(true, _telegramPath);
        }
        else if (button.Tag?.ToString() == "ChatGptCodex")
        {
            if (!AddChatGptCodexPreset()) return;
        }
        else if (_processLibraryCards.TryGetValue(button.Tag?.ToString() ?? "", out var processCard))
        {
            if (!AddProcessLibraryPreset(processCard)) return;
        }
        else
        {
            // An unrecognised Tag maps to an empty preset, which is passed to AddDomainPreset.
            IReadOnlyList<string> preset = button.Tag?.ToString() switch { "Instagram" => DomainRules.Instagram, "Claude" => DomainRules.Claude, "YouTube" => DomainRules.YouTube, _ => Array.Empty<string>() };
            // When an adder returns false, the method exits early, so that adder's own status
            // message is not overwritten.
            if (!AddDomainPreset(preset)) return;
        }
        RefreshLibrary();
        StatusText.Text = "Изменён черновик набора. Нажмите «Сохранить набор», затем подключитесь вручную. IPv6 вне приложения.";
    }

    private void InitializeTheme()
    {
        // The flag lets OnThemeChanged apply the theme without saving it again while the checkbox
        // is set from the stored value.
        _loadingTheme = true;
        try
        {
            _preferences ??= new UiPreferencesStore();
            DarkThemeInput.IsChecked = _preferences.LoadDarkTheme();
            ApplyTheme(DarkThemeInput.IsChecked == true);
            _alwaysMinimizeToTray = _preferences.LoadAlwaysMinimizeToTray();
            AlwaysTrayInput.IsChecked = _alwaysMinimizeToTray;
            // Routing mode is initialized under the same loading flag, before the finally block
            // clears it.
            InitializeRoutingMode();
        }
        finally
        {
            _loadingTheme = false;
        }
    }

    private void OnThemeChanged(object sender, RoutedEventArgs e)
    {
        if (DarkThemeInput is null) return;
        var dark = DarkThemeInput.IsChecked == true;
        ApplyTheme(dark);
        // The theme is always applied to the window. Saving is skipped while loading or during a
        // layout check, or when _isolatedStop is set and no store exists.
        if (_loadingTheme || _layoutCheck || (_isolatedStop is not null && _preferences is null)) return;
        // If saving fails, the error is logged and shown in the status line; the applied theme
        // stays in place.
        try { (_preferences ??= new()).SaveDarkTheme(dark); }
        catch (Exception ex) { Diagnostics?.Exception("ui.save_theme", ex); StatusText.Text = "Тема применена к окну, но не сохранена для следующего запуска. Проверьте доступ к папке профиля Windows."; }
    }

    private static void ApplyTheme(bool dark)
    {
        // The three arrays correspond by index: each key gets the colour string at the same
        // position in the chosen palette. All three hold 25 entries, so they must be extended
        // together.
        var light = new[] { "#087F8C", "#152C43", "#697D8D", "#E1E9EF", "#F3F6FA", "#FFFFFF", "#EBF1F5", "#D7E2EA", "#EDF7F7", "#DDF1F1", "#52697B", "#E7EDF2", "#E1F2F2", "#EDF3F7", "#F4F7FA", "#61778A", "#F9FBFC", "#D8E0E8", "#FDFEFE", "#E4EEF3", "#61B5BB", "#B9D963", "#DFF2EF", "#F0F4F7", "#B34141" };
        var darkColors = new[] { "#62D6C6", "#EDF3F8", "#9DAFC0", "#2D3947", "#11171F", "#1B2430", "#293644", "#3C4C5D", "#253D43", "#2A4C50", "#B0C0CE", "#31404F", "#24464A", "#253440", "#24313E", "#B4C4D3", "#202C38", "#374959", "#1D2834", "#324957", "#58A6AF", "#B9D963", "#244C4B", "#263542", "#FF9292" };
        var keys = new[] { "AccentBrush", "InkBrush", "MutedBrush", "LineBrush", "WindowBrush", "SurfaceBrush", "ButtonBrush", "InputLineBrush", "HoverBrush", "SelectionBrush", "LabelBrush", "CardLineBrush", "NavSelectedBrush", "NavHoverBrush", "HeaderBrush", "HeaderInkBrush", "AlternateBrush", "GridLineBrush", "HeroBrush", "MapBrush", "MapRouteBrush", "MapNodeBrush", "HeroButtonBrush", "BadgeBrush", "ErrorBrush" };
        // Each resource entry gets a new brush rather than a change to the old one. Controls that
        // look the keys up dynamically then pick up the new brushes.
        for (var i = 0; i < keys.Length; i++)
            Application.Current.Resources[keys[i]] = new SolidColorBrush((Color)ColorConverter.ConvertFromString((dark ? darkColors : light)[i])!);
    }
}
