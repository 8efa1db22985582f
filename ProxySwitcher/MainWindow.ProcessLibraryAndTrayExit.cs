/*
 * Manages the "library" preset cards, a scripted self-check of those cards, and the window-close
 * and tray-exit decisions. Each card compares a preset's executable names with the editable
 * applications draft in ApplicationsInput. Adding a preset appends only the missing names to that
 * draft and writes nothing to disk until Save. The self-check builds a throwaway profile store,
 * drives a real window through click, save, validation and busy scenarios, and throws on the first
 * mismatch. Closing goes through HandleWindowCloseChoice, and a tray exit can answer a close
 * dialog that is already open.
 */
using System.IO;
using System.Windows;
using ProxySwitcher.Core;
using ButtonBase = System.Windows.Controls.Primitives.ButtonBase;

namespace ProxySwitcher;

public partial class MainWindow : Window
{
    /// <summary>
    /// Recomputes every card's status text, tooltip and button from the current draft. When
    /// editable is false, every card button is disabled.
    /// </summary>
    private void RefreshProcessLibraryCards(bool editable)
    {
        EnsureProcessLibraryCards();
        HashSet<string>? current;
        try
        {
            // Splitting on both CR and LF with RemoveEmptyEntries keeps CRLF line ends from
            // producing blank rules. The case-insensitive set makes "CHATGPT.EXE" count as a
            // preset's "ChatGPT.exe".
            current = ApplicationRules.NormalizeAll(ApplicationsInput.Text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        }
        catch (ArgumentException)
        {
            // Keep the preset visible and unchanged while the raw draft remains unsaved and
            // fail closed if persistence is attempted. There is no route-state side effect here.
            current = null;
        }
        // When the draft cannot be normalized, current is null, so added is 0 and every card shows
        // "Проверьте правила" with its button disabled.
        foreach (var entry in _processLibraryCards.Values)
        {
            // Counts the preset names that the draft already contains. For example, a preset of 3
            // names with 1 present gives added=1 and total=3, so the card shows "Частично · 1/3"
            // with the button "Дополнить".
            var added = current is null ? 0 : entry.Preset.Executables.Count(current.Contains);
            var total = entry.Preset.Executables.Count;
            // This must not probe the network or enable traffic; it only checks whether the
            // executable names are draft members.
            entry.Status.Text = current is null ? "Проверьте правила"
                : added == total ? "Добавлено"
                : added == 0 ? "Не добавлено"
                : $"Частично · {added}/{total}";
            entry.Status.ToolTip = string.Join(", ", entry.Preset.Executables) + ". Полный путь не заменяет глобальное имя. "
                + "Это состав черновика, не проверка маршрута.";
            entry.Button.Content = added == total ? "Добавлено в набор" : added == 0 ? "Добавить" : "Дополнить";
            // The button is enabled only while editing is allowed, the draft is valid, and at
            // least one preset name is missing.
            entry.Button.IsEnabled = editable && current is not null && added < total;
        }
    }
    /// <summary>
    /// Appends the preset's missing executable names to the draft. Returns true only when the text
    /// changed; every other outcome sets StatusText and returns false.
    /// </summary>
    private bool AddProcessLibraryPreset(ProcessLibraryCard entry)
    {
        try
        {
            // Any ArgumentException from normalization, here or on the next line, leaves
            // ApplicationsInput untouched because the text is assigned only at the end.
            var current = ApplicationRules.NormalizeAll(ApplicationsInput.Text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries));
            // Validates the merged list before any edit, so a draft that would break a limit after
            // the merge is rejected as a whole rather than half-applied.
            _ = ApplicationRules.NormalizeAll(current.Concat(entry.Preset.Executables));
            // Case-insensitive membership avoids replacing a user's full path or another spelling
            // with a case-variant and avoids adding two apparent library rows for one name.
            var additions = entry.Preset.Executables
                .Where(executable => !current.Contains(executable, StringComparer.OrdinalIgnoreCase)).ToArray();
            // A preset whose names are all present, in any letter case, is a no-op. This keeps
            // repeated clicks from duplicating rows.
            if (additions.Length == 0)
            {
                StatusText.Text = $"Имена EXE {entry.Preset.Name} уже есть в редактируемом наборе.";
                return false;
            }
            // A blank or whitespace-only draft is replaced outright. Otherwise trailing whitespace
            // is trimmed before appending, so a draft of "A.exe" plus a newline, with addition
            // B.exe, becomes "A.exe", NewLine, "B.exe" with no empty line between them.
            ApplicationsInput.Text = ApplicationsInput.Text.TrimEnd().Length == 0
                ? string.Join(Environment.NewLine, additions)
                : ApplicationsInput.Text.TrimEnd() + Environment.NewLine + string.Join(Environment.NewLine, additions);
            return true;
        }
        catch (ArgumentException)
        {
            StatusText.Text = "Набор не изменён. Проверьте приложения в разделе «Правила»: "
                + "до 64 EXE, без сетевых путей, параметров и масок.";
            return false;
        }
    }
    /// <summary>
    /// Runs inside the given directory and returns an object of true flags. That object is reached
    /// only if no check throws InvalidOperationException, and each check compares the window state
    /// or the profiles.json bytes with the expected values.
    /// </summary>
    private static async Task<object> RunChatGptCodexProcessChecksAsync(string directory)
    {
        // A GUID-suffixed folder gives every run a fresh store, so earlier runs cannot affect the
        // seed.
        var profilesDirectory = Path.Combine(directory, $"chatgpt-codex-process-profiles-{Guid.NewGuid():N}");
        var store = new ProfileStore(profilesDirectory);
        var seed = store.Load();
        // Single() requires the freshly loaded store to hold exactly one connection profile and
        // one rule profile, and throws otherwise.
        var first = seed.Profiles.Single();
        var rules = seed.RuleProfiles.Single();
        var settings = new AppSettings
        {
            TelegramEnabled = false,
            Domains = [.. ProxySwitcher.Core.DomainRules.ChatGptCodex, "keep.example"],
            ProxyApplications = ["KeepTool.exe", @"C:\Existing-Copy\codex.exe"]
        };
        // Reusing rules.Id overwrites the seeded rule set instead of adding a new one.
        store.SaveRules(new RuleProfile
        {
            Id = rules.Id,
            Name = rules.Name,
            Settings = settings
        });
        // A second rule set that is checked later to prove that saving the preset leaves it
        // unchanged.
        var other = store.SaveRules(new RuleProfile
        {
            Name = "Другой набор",
            Settings = new()
            {
                Domains = ["other.example"],
                ProxyApplications = ["OtherTool.exe"]
            }
        });
        // Keep a true byte snapshot so an unsaved preset draft cannot sneak past comparing the
        // already mutated preset object to itself.
        var profilesFile = Path.Combine(store.DirectoryPath, "profiles.json");
        var saved = File.ReadAllBytes(profilesFile);
        // Injecting store into _profiles makes every load and save in the window hit the temporary
        // folder.
        var window = new MainWindow(false, () => Task.CompletedTask) { _profiles = store };
        if (!window.LoadProfiles(first.Id))
            throw new InvalidOperationException("Пресетные правила ChatGPT не загружены.");
        window.Show();
        window.LibraryNav.IsChecked = true;
        // Loading alone must not mark the rules dirty or rewrite profiles.json, and the card must
        // report a partial preset.
        if (window._rulesDirty || !saved.SequenceEqual(File.ReadAllBytes(profilesFile))
            || window.ChatGptCodexLibraryStatus.Text != "Частично · 7/9"
            || window.ChatGptCodexLibraryButton.Content as string != "Дополнить"
            || !window.ChatGptCodexLibraryButton.IsEnabled
            || !settings.ProxyApplications!.SequenceEqual(
                ApplicationRules.NormalizeAll(window.ApplicationsInput.Text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))))
            throw new InvalidOperationException("Старый набор с доменами изменён без действия пользователя или ошибочно отмечен полным.");
        // Scrolling and a layout pass come before rendering so the captured image shows the cards
        // at the end of the library.
        window.LibraryScroll.ScrollToEnd();
        window.UpdateLayout();
        RenderFeatureImage(window, directory, "chatgpt-preset-domains-only.png");
        window.ChatGptCodexLibraryButton.RaiseEvent(new(ButtonBase.ClickEvent));
        // The expected draft is the old applications plus the preset names, compared as a
        // case-insensitive set.
        var expectedBeforeSave = settings.ProxyApplications!.Concat(ServicePresets.ChatGptCodexApplications)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // After the click, the draft is dirty, no session is running, and the file is
        // byte-identical. Adding therefore only edits the draft.
        if (!(window._rulesDirty && window._session is null && saved.SequenceEqual(File.ReadAllBytes(profilesFile))
            && expectedBeforeSave.SetEquals(ApplicationRules.NormalizeAll(window.ApplicationsInput.Text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)))
            && window.ChatGptCodexLibraryStatus.Text == "Добавлено"
            && !window.ChatGptCodexLibraryButton.IsEnabled && window._rule?.Id == rules.Id))
            throw new InvalidOperationException("Карточка ChatGPT не добавила оба имени в черновик, потеряла пользовательское правило или запустила сохранение/сеть.");
        RenderFeatureImage(window, directory, "chatgpt-preset-complete.png");
        var lockedDomains = window.DomainsInput.Text;
        var lockedApps = window.ApplicationsInput.Text;
        window.ChatGptCodexLibraryButton.RaiseEvent(new(ButtonBase.ClickEvent));
        if (window.DomainsInput.Text != lockedDomains || window.ApplicationsInput.Text != lockedApps
            || !saved.SequenceEqual(File.ReadAllBytes(profilesFile)))
            throw new InvalidOperationException("Повторное нажатие карточки создало дубликаты или сохранило набор.");
        // Only this explicit save may change profiles.json, and it is then checked against a fresh
        // Load.
        window.LibrarySaveButton.RaiseEvent(new(ButtonBase.ClickEvent));
        var reloaded = store.Load();
        var savedRules = reloaded.RuleProfiles.Single(x => x.Id == rules.Id);
        if (window._rulesDirty || !expectedBeforeSave.SetEquals(savedRules.Settings.ProxyApplications ?? [])
            || !settings.Domains!.ToHashSet(StringComparer.Ordinal)
                .SetEquals(savedRules.Settings.Domains ?? [])
            || reloaded.Profiles.Single().RulesProfileId != rules.Id
            || reloaded.RuleProfiles.Single(x => x.Id == other.Id).Settings.ProxyApplications?.Single() != "OtherTool.exe"
            || reloaded.RuleProfiles.Single(x => x.Id == other.Id).Settings.Domains?.Single() != "other.example")
            throw new InvalidOperationException("Явное сохранение пресета потеряло данные или изменило другой набор.");
        // Reloading the profile must rebuild the card as complete from the saved rules alone.
        if (!window.LoadProfiles(first.Id) || window.ChatGptCodexLibraryStatus.Text != "Добавлено"
            || window.ChatGptCodexLibraryButton.IsEnabled)
            throw new InvalidOperationException("Сохранённые домены и оба EXE не восстановлены как полный пресет.");
        // Uppercase known domains remain complete and manually added incidental lines stay only
        // in the editable basket. A process EXE must make this a distinct partial preset.
        window.DomainsInput.Text = string.Join(Environment.NewLine,
            ProxySwitcher.Core.DomainRules.ChatGptCodex.Select(x => x.ToUpperInvariant()).Prepend("https://Keep.Example/path"));
        // Mixes case variants and full paths. "CHATGPT.EXE" must count as present, but a full path
        // must not stand in for the bare name.
        window.ApplicationsInput.Text = "CHATGPT.EXE\nCustomTool.EXE\nC:\\Pinned-Copy\\codex.exe\nC:\\Pinned-Copy\\CHATGPT.EXE";
        if (window.ChatGptCodexLibraryStatus.Text != "Частично · 8/9" || window.ChatGptCodexLibraryButton.Content as string != "Дополнить")
            throw new InvalidOperationException("Частичный набор не учитывает регистр имён или ошибочно заменяет глобальное имя полным путём.");
        window.ChatGptCodexLibraryButton.RaiseEvent(new(ButtonBase.ClickEvent));
        var merged = ApplicationRules.NormalizeAll(window.ApplicationsInput.Text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries));
        // Five entries expected: the four typed lines plus the one missing bare name. Each bare
        // name appears once, and both full paths stay.
        if (merged.Count != 5 || merged.Count(x => x.Equals("ChatGPT.exe", StringComparison.OrdinalIgnoreCase)) != 1
            || merged.Count(x => x.Equals("codex.exe", StringComparison.OrdinalIgnoreCase)) != 1
            || !merged.Contains(@"C:\Pinned-Copy\codex.exe", StringComparer.OrdinalIgnoreCase)
            || !merged.Contains(@"C:\Pinned-Copy\CHATGPT.EXE", StringComparer.OrdinalIgnoreCase))
            throw new InvalidOperationException("Дополнение частичного набора продублировало имя или потеряло полный путь/пользовательский EXE.");
        window.LibrarySaveButton.RaiseEvent(new(ButtonBase.ClickEvent));
        var partialSave = store.Load().RuleProfiles.Single(x => x.Id == rules.Id);
        if (partialSave.Settings.ProxyApplications!.Count != 5
            || !partialSave.Settings.Domains!.Contains("keep.example")
            || window.ChatGptCodexLibraryStatus.Text != "Добавлено")
            throw new InvalidOperationException("Частичные правила с регистром и путями не сохранены.");
        // Both bare names typed in capitals must still count as 2 of 9.
        window.DomainsInput.Text = "only-custom.example";
        window.ApplicationsInput.Text = "CHATGPT.EXE\nCODEX.EXE\nCustom.exe";
        if (window.ChatGptCodexLibraryStatus.Text != "Частично · 2/9")
            throw new InvalidOperationException("Одни EXE ошибочно отмечены полным пресетом.");
        var partialApps = window.ApplicationsInput.Text;
        window.ChatGptCodexLibraryButton.RaiseEvent(new(ButtonBase.ClickEvent));
        // All experimentally verified spellings are already present (including non-exact case), so
        // repeating "Дополнить" is a no-op and does not append a second ChatGPT.exe/codex.exe row.
        if (window.ApplicationsInput.Text != partialApps || window.ChatGptCodexLibraryStatus.Text != "Добавлено")
            throw new InvalidOperationException("Полный набор имён в другом регистре продублирован при добавлении доменов.");
        // Fail closed for limits/EXE/domain validation and never leave half an assignment in the
        // editable draft. The changes stay hidden until Save.
        var invalidAssignments = new (string Domains, string Applications)[]
        {
            ("unrelated.example", "bad.exe --args"),
            ("unrelated.example", string.Join(Environment.NewLine, Enumerable.Range(0, 64).Select(x => $"Other{x}.exe"))),
            (string.Join(Environment.NewLine, Enumerable.Range(0, 512).Select(x => $"site{x}.example")), "KeepTool.exe")
        };
        foreach (var (invalidDomains, invalidApps) in invalidAssignments)
        {
            window.DomainsInput.Text = invalidDomains;
            window.ApplicationsInput.Text = invalidApps;
            var before = File.ReadAllBytes(profilesFile);
            window.ChatGptCodexLibraryButton.RaiseEvent(new(ButtonBase.ClickEvent));
            if (window.DomainsInput.Text != invalidDomains || window.ApplicationsInput.Text != invalidApps
                || !before.SequenceEqual(File.ReadAllBytes(profilesFile)))
                throw new InvalidOperationException("Ошибка или лимит списка оставили половину пресета в черновике.");
        }
        // A running/pending session must not let the same preset change an active editable list or
        // save it; the button/save command and visible controls are locked together.
        window.DomainsInput.Text = "busy-custom.example";
        window.ApplicationsInput.Text = "BusyCustom.exe";
        var beforeBusy = File.ReadAllBytes(profilesFile);
        // Sets the busy flag and refreshes controls so the card and Save are locked. Both clicks
        // below must then change nothing.
        window._busy = true;
        window.RefreshControls();
        window.ChatGptCodexLibraryButton.RaiseEvent(new(ButtonBase.ClickEvent));
        window.LibrarySaveButton.RaiseEvent(new(ButtonBase.ClickEvent));
        if (window.ChatGptCodexLibraryButton.IsEnabled || window.DomainsInput.Text != "busy-custom.example"
            || window.ApplicationsInput.Text != "BusyCustom.exe" || !beforeBusy.SequenceEqual(File.ReadAllBytes(profilesFile)))
            throw new InvalidOperationException("Пресет или сохранение выполнились во время действия.");
        window._busy = false;
        window.RefreshControls();
        // RunContinuationsAsynchronously keeps the awaiting code from running inline inside the
        // Closed event handler.
        var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        window.Closed += (_, _) => closed.TrySetResult();
        window.Close();
        // WaitAsync throws TimeoutException if the window has not closed within 5 seconds.
        await closed.Task.WaitAsync(TimeSpan.FromSeconds(5));
        return new
        {
            PresetVisibleWithoutTraffic = true, ExplicitDomainsAndExe = true, ActualState = true,
            PartialCardState = true, ExplicitDomainsAndAllExe = true, PartialSave = true, OnePresent = true,
            CaseInsensitive = true, FullPreservedByPartial = true, ValidationFailsClosed = true,
            ActiveSessionKeepsDraftImmutable = true, RepeatClickIsNoOp = true, OtherRuleSetUntouched = true,
            SavedStateRestored = true, WindowClosed = true
        };
    }
    /// <summary>
    /// Returns true to let the window close and false to keep it open. The sources of the choice
    /// are checked in order: the always-to-tray setting when a tray icon is visible, then
    /// _isolatedCloseChoice, then _isolatedStop, which forces Close, and finally a modal dialog.
    /// </summary>
    private bool HandleWindowCloseChoice()
    {
        WindowCloseChoice choice;
        // A missing tray icon counts as unavailable.
        var trayAvailable = _trayIcon?.Visible ?? false;
        if (_alwaysMinimizeToTray && trayAvailable)
            choice = WindowCloseChoice.MinimizeOnce;
        else if (_isolatedCloseChoice is not null)
            choice = _isolatedCloseChoice();
        else if (_isolatedStop is not null)
            choice = WindowCloseChoice.Close;
        else
        {
            // While this flag is set, RequestExitFromTray answers the open dialog instead of
            // starting a second Close.
            _closeChoicePending = true;
            try
            {
                _closeChoiceDialog = new CloseChoiceDialog(trayAvailable) { Owner = this };
                _closeChoiceDialog.ShowDialog();
                choice = _closeChoiceDialog.Choice;
            }
            finally
            {
                // Cleared in finally so that a dialog that throws cannot leave the flag stuck on
                // true.
                _closeChoiceDialog = null;
                _closeChoicePending = false;
            }
        }
        if (choice == WindowCloseChoice.Cancel)
            return false;
        if (choice == WindowCloseChoice.Close)
            return true;
        // Both minimize choices need a visible tray icon. Without one, the window stays open and a
        // message explains why.
        if (!trayAvailable)
        {
            StatusText.Text = "Трей недоступен. Окно оставлено открытым; выберите закрытие приложения или попробуйте позже.";
            return false;
        }
        // If the preference cannot be saved, the window is not hidden, and TrySetAlwaysTray has
        // already reported the error.
        if (choice == WindowCloseChoice.AlwaysMinimize && !TrySetAlwaysTray(true))
            return false;
        // Hides to the tray and then returns false, which cancels the close.
        OnHideToTray(this, new RoutedEventArgs());
        return false;
    }
    /// <summary>
    /// Ignored while closing or after disposal. _explicitExit is set before either branch, so the
    /// close that follows is marked as explicit.
    /// </summary>
    private void RequestExitFromTray()
    {
        if (_closing || _disposed)
            return;
        _explicitExit = true;
        if (_closeChoicePending)
        {
            // Choosing Close ends the modal dialog, so HandleWindowCloseChoice receives Close and
            // returns true.
            _closeChoiceDialog?.Choose(WindowCloseChoice.Close);
            return;
        }
        ShowFromTray();
        Close();
    }
    private void OnExitApplication(object sender, RoutedEventArgs e) => RequestExitFromTray();
    private void OnAlwaysTrayChanged(object sender, RoutedEventArgs e)
    {
        // _loadingTheme is raised whenever code sets the checkbox itself, which stops that change
        // from being saved again.
        if (_loadingTheme || AlwaysTrayInput is null)
            return;
        TrySetAlwaysTray(AlwaysTrayInput.IsChecked == true);
    }
    private bool TrySetAlwaysTray(bool value)
    {
        var previous = _alwaysMinimizeToTray;
        try
        {
            // The preference is written only outside the layout check. In isolated mode it is
            // written only when a store already exists; otherwise a store is created lazily.
            if (!_layoutCheck && (_isolatedStop is null || _preferences is not null))
                (_preferences ??= new UiPreferencesStore(null)).SaveAlwaysMinimizeToTray(value);
            // The in-memory flag changes only after the save succeeds.
            _alwaysMinimizeToTray = value;
            _loadingTheme = true;
            AlwaysTrayInput.IsChecked = value;
            _loadingTheme = false;
            return true;
        }
        catch (Exception ex)
        {
            // Reverts the checkbox to the previous value under the _loadingTheme guard, so the
            // revert does not trigger another save attempt.
            _loadingTheme = true;
            AlwaysTrayInput.IsChecked = previous;
            _loadingTheme = false;
            Diagnostics?.Exception("ui.save_tray_preference", ex);
            StatusText.Text = "Не удалось сохранить поведение окна. Настройка не изменена; проверьте доступ к папке профиля Windows.";
            return false;
        }
    }
}
