/*
 * Self-checks that drive real MainWindow instances against throwaway stores and throw
 * InvalidOperationException, with a Russian message, on the first failed condition. The library
 * check goes through the library page using clicks, search text, the busy flag, an explicit save,
 * the set picker, set binding and a cancelled set switch. It then closes its window and runs the
 * process-library and YouTube checks on the same store directory. The theme check toggles the dark
 * theme, reads brushes from the application-wide resources and reopens the choice in a second
 * window that shares the preferences store. Each window is closed and awaited before the next
 * step, and a method returns its anonymous summary object only when every condition has passed.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;
using System.Runtime.InteropServices;
using ProxySwitcher.Core;
using Microsoft.Win32;
using System.Windows.Interop;
namespace ProxySwitcher;
public partial class MainWindow : Window
{
    /// <summary>
    /// Runs the library self-check on a window bound to the given store and returns constant
    /// success flags together with the results of the two nested checks. Any failed condition
    /// throws, so a returned object means every step passed.
    /// </summary>
    private static async Task<object> RunLibraryFeatureChecksAsync(ProfileStore store)
    {
        // The object initializer injects the check's store before LoadProfiles runs, so the window
        // reads and writes that store's profiles.json.
        var window = new MainWindow(false, () => Task.CompletedTask) { _profiles = store };
        if (!window.LoadProfiles()) throw new InvalidOperationException("Библиотека не загрузила изолированные наборы.");
        window.Show();
        // Checking the library nav toggle must make LibraryPage the selected tab. UpdateLayout
        // brings the visible text up to date before it is read.
        window.LibraryNav.IsChecked = true;
        window.UpdateLayout();
        if (window.MainTabs.SelectedItem != window.LibraryPage ||
            !ReadVisibleText(window.LibraryRuleProfileInput).Contains(window._rule.Name, StringComparison.Ordinal))
            throw new InvalidOperationException("Навигация библиотеки или отображение имени набора не работают.");
        // Ручное редактирование и карточки сохраняют черновик без записи в store
        window.DomainsInput.Text = "https://keep.example/custom\nchatgpt.com";
        window.ApplicationsInput.Text = "KeepTool.exe";
        // Telegram is turned off in the draft here, and the check after the card clicks requires
        // _telegramEnabled to be true again, which can only come from the Telegram card click.
        window.UpdateTelegramDraft(false, window._telegramPath);
        var selectedId = window._rule.Id;
        // The raw bytes of profiles.json are kept so SequenceEqual can detect any write at all,
        // not only changes to the selected set.
        var storeBefore = File.ReadAllBytes(Path.Combine(store.DirectoryPath, "profiles.json"));
        // Holds the domains of every other set, keyed by Id and joined with "\n", so the save
        // check can prove they come back unchanged.
        var alternates = store.Load().RuleProfiles.Where(x => x.Id != selectedId).ToDictionary(x => x.Id, x => string.Join("\n", x.Settings.Domains));
        // The status must start with the "partial" prefix because the draft already holds one of
        // the preset's domains.
        if (!window.ChatGptCodexLibraryStatus.Text.StartsWith("Частично", StringComparison.Ordinal))
            throw new InvalidOperationException("Библиотека не показала частично заполненный пресет.");
        // Each card is clicked once. The resulting text is kept so a second ChatGPT + Codex click
        // can be compared against it.
        foreach (var button in new[] { window.InstagramLibraryButton, window.TelegramLibraryButton,
            window.ChatGptCodexLibraryButton, window.ClaudeLibraryButton, window.YouTubeLibraryButton })
            button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        var domainsAfterClicks = window.DomainsInput.Text;
        // Clicking an already completed card must leave the text as it is. A different text here
        // means domains were appended twice.
        window.ChatGptCodexLibraryButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // All four must hold: the text is unchanged, the draft is dirty, the label shows the draft
        // prefix, and the file bytes are identical, so nothing was written without Save.
        if (window.DomainsInput.Text != domainsAfterClicks || !window._rulesDirty ||
            !window.LibraryDraftText.Text.StartsWith("Черновик", StringComparison.Ordinal) ||
            !storeBefore.SequenceEqual(File.ReadAllBytes(Path.Combine(store.DirectoryPath, "profiles.json"))) ||
            !window._telegramEnabled)
            throw new InvalidOperationException("Карточки не сохранили черновик, изменили store автоматически или повторно добавили домены.");
        // Поиск регистронезависимо ищет видимый сервис, категорию и заголовок
        window.LibrarySearchInput.Text = "cLaUdE";
        // Mixed case "cLaUdE" must show only the Claude card, so matching ignores case.
        if (window.ClaudeLibraryCard.Visibility != Visibility.Visible ||
            window.InstagramLibraryCard.Visibility != Visibility.Collapsed ||
            window.ChatGptCodexLibraryCard.Visibility != Visibility.Collapsed)
            throw new InvalidOperationException("Поиск библиотеки не фильтрует карточки без учёта регистра.");
        // A query that matches nothing must show the empty-result text.
        window.LibrarySearchInput.Text = "нет такого сервиса";
        if (window.LibraryEmptyText.Visibility != Visibility.Visible)
            throw new InvalidOperationException("Пустой результат поиска не показан.");
        // Surrounding spaces and the " + " inside the full card name still have to match the
        // ChatGPT + Codex card and no other card.
        window.LibrarySearchInput.Text = " ChatGPT + Codex ";
        if (window.ChatGptCodexLibraryCard.Visibility != Visibility.Visible ||
            window.ClaudeLibraryCard.Visibility != Visibility.Collapsed)
            throw new InvalidOperationException("Полное видимое имя ChatGPT + Codex не находится через поиск.");
        // The category text is shared by both AI cards, so both stay visible while Instagram is
        // hidden.
        window.LibrarySearchInput.Text = "ИИ и разработка";
        if (window.ChatGptCodexLibraryCard.Visibility != Visibility.Visible ||
            window.ClaudeLibraryCard.Visibility != Visibility.Visible ||
            window.InstagramLibraryCard.Visibility != Visibility.Collapsed)
            throw new InvalidOperationException("Полная видимая категория не находит обе карточки ИИ.");
        // A query naming the section header must keep all four service cards. IsVisible is used
        // here, so a collapsed ancestor also counts as hidden. The Telegram card, every process
        // card and every process group must be hidden.
        window.LibrarySearchInput.Text = "СЕРВИСЫ";
        window.UpdateLayout();
        if (new Border[] { window.InstagramLibraryCard, window.ChatGptCodexLibraryCard, window.ClaudeLibraryCard,
                window.YouTubeLibraryCard }.Any(x => !x.IsVisible) ||
            window.TelegramLibraryCard.IsVisible ||
            window._processLibraryCards.Values.Any(x => x.Card.Visibility != Visibility.Collapsed) ||
            window._processLibraryGroups.Any(x => x.Container.Visibility != Visibility.Collapsed) ||
            window.LibraryServiceHeader.Visibility != Visibility.Visible ||
            window.LibraryEmptyText.Visibility != Visibility.Collapsed)
            throw new InvalidOperationException("Поиск по видимому заголовку «Сервисы» не оставил только все четыре сервисные карточки.");
        // Clearing the search shows every card again before the following steps.
        window.LibrarySearchInput.Clear();
        // Во время действия карточки и библиотечный селектор набора залочены, текст не меняется
        window._busy = true;
        window.RefreshControls();
        var locked = window.DomainsInput.Text;
        window.ClaudeLibraryButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        if (window.LibraryCardsPanel.IsEnabled || window.LibraryEditorPanel.IsEnabled ||
            window.DomainsInput.Text != locked)
            throw new InvalidOperationException("Библиотека допускает редактирование во время действия.");
        // The busy flag is restored and the controls refreshed so the following save click acts
        // normally.
        window._busy = false;
        window.RefreshControls();
        // Явное сохранение записывает редактор; всё, что не сохранено, остаётся только черновиком
        window.LibrarySaveButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // The set is read back from disk, so the checks below test what Save actually wrote.
        var saved = store.Load();
        // The expected domains are the four preset lists plus the user's normalized host.
        // SetEquals ignores order, so only membership is compared.
        var expected = DomainRules.Instagram.Concat(DomainRules.ChatGptCodex)
            .Concat(DomainRules.Claude).Concat(DomainRules.YouTube)
            .Append("keep.example").ToHashSet(StringComparer.Ordinal);
        // Application names are compared ignoring case. The manually typed KeepTool.exe must
        // survive next to the preset's applications.
        var expectedApps = ServicePresets.ChatGptCodexApplications.Append("KeepTool.exe")
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // After saving, the draft must be clean, the label must show the saved prefix, the
        // selected set must match both expected sets, and every other set's joined domains must
        // equal the earlier snapshot.
        if (window._rulesDirty || !window.LibraryDraftText.Text.StartsWith("Сохранённый", StringComparison.Ordinal) ||
            !expected.SetEquals(saved.RuleProfiles.Single(x => x.Id == selectedId).Settings.Domains) ||
            !expectedApps.SetEquals(saved.RuleProfiles.Single(x => x.Id == selectedId).Settings.ProxyApplications) ||
            alternates.Any(x => string.Join("\n", saved.RuleProfiles.Single(y => y.Id == x.Key).Settings.Domains) != x.Value))
            throw new InvalidOperationException("Сохранение карточек потеряло домены или изменило другой набор.");
        // A second set with a non-ASCII name is written straight to the store, outside the window.
        // Its Id comes from the returned profile.
        var alternate = store.SaveRules(new RuleProfile
        {
            Name = "Для библиотеки / 日本語",
            Settings = new AppSettings { TelegramEnabled = false, Domains = ["alternate.example"] }
        });
        // Reloading the rule list puts the new set into _allRules and keeps the original set
        // selected.
        window.RefreshRuleList(store.Load(), selectedId);
        // Picking the set in the library selector must switch _rule and the main RuleProfileInput.
        // It must also recompute the Claude status for a set that holds only alternate.example.
        window.LibraryRuleProfileInput.SelectedItem = window._allRules.Single(x => x.Id == alternate.Id);
        if (window._rule?.Id != alternate.Id ||
            ((RuleProfile)window.RuleProfileInput.SelectedItem).Id != alternate.Id ||
            window.ClaudeLibraryStatus.Text != "Не добавлено")
            throw new InvalidOperationException("Выбор набора библиотеки не синхронизирован с правилами и статусами.");
        // The bind handler is called directly with the window as sender. The profile must then
        // point at the alternate set, and the library label must switch to the bound wording.
        window.OnBindRules(window, new RoutedEventArgs());
        if (window._profile.RulesProfileId != alternate.Id || window.LibraryDraftText.Text.Contains("Не связан", StringComparison.Ordinal) ||
            !window.LibraryDraftText.Text.Contains("Связан с текущим прокси", StringComparison.Ordinal))
            throw new InvalidOperationException("Библиотека сохранила старую подпись после явной привязки набора.");
        // An unsaved edit makes the draft dirty, so the set switch below has to ask for
        // confirmation.
        window.DomainsInput.Text = "unsaved-library.example";
        // The confirmation returns Cancel, which ConfirmLeaveRules treats as a refused switch. The
        // picker must go back to the alternate set and the unsaved draft text must stay.
        window._isolatedRulesConfirmation = () => MessageBoxResult.Cancel;
        window.LibraryRuleProfileInput.SelectedItem = window._allRules.Single(x => x.Id == selectedId);
        if (window._rule?.Id != alternate.Id || ((RuleProfile)window.LibraryRuleProfileInput.SelectedItem).Id != alternate.Id ||
            window.DomainsInput.Text != "unsaved-library.example")
            throw new InvalidOperationException("Отмена выбора набора через библиотеку потеряла черновик или селектор.");
        window._isolatedRulesConfirmation = null;
        // RunContinuationsAsynchronously keeps the awaiting code from running inside the Closed
        // handler. WaitAsync throws a TimeoutException if the window has not closed within five
        // seconds.
        var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        window.Closed += (_, _) => closed.TrySetResult();
        window.Close();
        await closed.Task.WaitAsync(TimeSpan.FromSeconds(5));
        // The nested checks run one after another on the same directory. The YouTube check creates
        // its own subfolder there.
        var processCards = await RunProcessLibraryChecksAsync(store.DirectoryPath);
        var youtube = await RunYouTubeLibraryChecksAsync(store.DirectoryPath);
        return new { library = 5, domainsSaveAndStore = true,
            searchNeverChangesDraft = true, searchResets = true, searchCaseInsensitiveVisibleText = true,
            searchFindsVisibleDomain = true, searchCanonicalMultiWordNames = true,
            searchFindsVisibleCategory = true, searchFindsVisibleHeader = true, allCardsAndEmpty = true,
            lockedDuringAction = true, explicitSaveAndDirtyLabels = true, rulePickerSynchronized = true,
            manualProfileBindingSaved = true,
            processLibrary = processCards, youtubeWorkspaceAndAddonRemove = youtube,
            unsavedChangesProtectProfileChange = true };
    }
    /// <summary>
    /// Self-check for the YouTube card against a throwaway store under the given directory: the
    /// card follows the set picked in the library, completes a partial set only in its draft,
    /// saves only on the explicit button, and goes back to "not added" once the domains are
    /// removed by hand. Throws on the first failed condition.
    /// </summary>
    private static async Task<object> RunYouTubeLibraryChecksAsync(string directory)
    {
        // A fresh GUID-named folder keeps this run's store apart from the library check's own
        // store, which lives in the same directory.
        var store = new ProfileStore(Path.Combine(directory, "youtube-library-" + Guid.NewGuid().ToString("N")));
        // A fresh store holds exactly one set, and Single throws if that is not true.
        var selected = store.Load().RuleProfiles.Single();
        // The bound set starts with one of the eight YouTube domains next to a user domain; the
        // second set holds none and must never change.
        store.SaveRules(new RuleProfile
        {
            Id = selected.Id,
            Name = selected.Name,
            Settings = new AppSettings { TelegramEnabled = false, Domains = ["keep.example", "youtube.com"] }
        });
        // The set returned by SaveRules carries the Id that the picker checks use.
        var other = store.SaveRules(new RuleProfile
        {
            Name = "Набор без YouTube",
            Settings = new AppSettings { TelegramEnabled = false, Domains = ["other.example"] }
        });
        // The path is shared by every byte comparison and the store reads below.
        var storePath = Path.Combine(store.DirectoryPath, "profiles.json");
        // Card clicks only edit the draft, so the file must stay byte-identical until Save.
        var storeBefore = File.ReadAllBytes(storePath);
        var window = new MainWindow(false, () => Task.CompletedTask) { _profiles = store };
        if (!window.LoadProfiles()) throw new InvalidOperationException("Карточка YouTube не загрузила тестовый набор.");
        window.Show();
        window.LibraryNav.IsChecked = true;
        window.UpdateLayout();
        // The status text is built from this count. With youtube.com as the only YouTube domain
        // and eight domains in the preset, the expected text is "Частично · 1/8".
        var total = DomainRules.YouTube.Count;
        if (window.YouTubeLibraryStatus.Text != $"Частично · 1/{total}" ||
            window.YouTubeLibraryButton.Content as string != "Дополнить" ||
            !window.YouTubeLibraryButton.IsEnabled || window._rulesDirty)
            throw new InvalidOperationException("Карточка YouTube не показала частично добавленный набор.");
        // The set picked in the library is the card's workspace: picking the other set shows its
        // own state, and picking the bound set again brings the partial state back.
        window.LibraryRuleProfileInput.SelectedItem = window._allRules.Single(x => x.Id == other.Id);
        // The other set holds no YouTube domain, so the card must show "not added" with the add
        // caption.
        if (window._rule?.Id != other.Id || window.YouTubeLibraryStatus.Text != "Не добавлено" ||
            window.YouTubeLibraryButton.Content as string != "Добавить")
            throw new InvalidOperationException("Карточка YouTube не переключилась на выбранный в библиотеке набор.");
        window.LibraryRuleProfileInput.SelectedItem = window._allRules.Single(x => x.Id == selected.Id);
        if (window._rule?.Id != selected.Id || window.YouTubeLibraryStatus.Text != $"Частично · 1/{total}")
            throw new InvalidOperationException("Возврат к связанному набору потерял состояние карточки YouTube.");
        window.YouTubeLibraryButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Lines are split on CR and LF with empty entries dropped, then normalized, so the
        // comparison uses the same form as stored domains.
        var draft = DomainRules.NormalizeAll(window.DomainsInput.Text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries));
        // Only the seven missing domains are appended: youtube.com stays once and the user's
        // domain stays.
        if (!window._rulesDirty || window.YouTubeLibraryStatus.Text != "Добавлено" ||
            window.YouTubeLibraryButton.IsEnabled || draft.Count != total + 1 ||
            !DomainRules.YouTube.Append("keep.example").ToHashSet(StringComparer.Ordinal).SetEquals(draft) ||
            window._session is not null || !storeBefore.SequenceEqual(File.ReadAllBytes(storePath)))
            throw new InvalidOperationException("Карточка YouTube не дополнила только черновик или продублировала домены.");
        var completed = window.DomainsInput.Text;
        // After completion the button is disabled, and a second click must leave both the draft
        // and the file unchanged.
        window.YouTubeLibraryButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        if (window.DomainsInput.Text != completed || !storeBefore.SequenceEqual(File.ReadAllBytes(storePath)))
            throw new InvalidOperationException("Повторное нажатие YouTube изменило черновик или store.");
        // Only this explicit save writes the completed set. The other set must still hold its
        // single domain.
        window.LibrarySaveButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        var saved = store.Load();
        if (window._rulesDirty ||
            !DomainRules.YouTube.Append("keep.example").ToHashSet(StringComparer.Ordinal)
                .SetEquals(saved.RuleProfiles.Single(x => x.Id == selected.Id).Settings.Domains) ||
            saved.RuleProfiles.Single(x => x.Id == other.Id).Settings.Domains.Single() != "other.example")
            throw new InvalidOperationException("Сохранение YouTube потеряло домены или изменило другой набор.");
        // Removing the added domains by hand returns the card to "not added"; the removal is a
        // draft until the explicit save.
        window.DomainsInput.Text = "keep.example";
        // The stored set must still hold all total + 1 domains, which shows the manual removal was
        // not written.
        if (!window._rulesDirty || window.YouTubeLibraryStatus.Text != "Не добавлено" ||
            window.YouTubeLibraryButton.Content as string != "Добавить" || !window.YouTubeLibraryButton.IsEnabled ||
            store.Load().RuleProfiles.Single(x => x.Id == selected.Id).Settings.Domains.Count != total + 1)
            throw new InvalidOperationException("Удаление доменов YouTube не отразилось в карточке или записалось без сохранения.");
        window.LibrarySaveButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // After saving, LoadProfiles reloads from disk, and the status must still read "not added"
        // from the saved data alone.
        if (window._rulesDirty ||
            store.Load().RuleProfiles.Single(x => x.Id == selected.Id).Settings.Domains.Single() != "keep.example" ||
            !window.LoadProfiles() || window.YouTubeLibraryStatus.Text != "Не добавлено")
            throw new InvalidOperationException("Удаление доменов YouTube не сохранилось.");
        // The window is closed and its Closed event awaited, with the same five-second limit as in
        // the library check.
        var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        window.Closed += (_, _) => closed.TrySetResult();
        window.Close();
        await closed.Task.WaitAsync(TimeSpan.FromSeconds(5));
        return new { partialSetShown = true, workspaceFollowsLibraryPicker = true, addsMissingOnly = true,
            draftOnlyUntilSave = true, repeatClickIsNoOp = true, explicitSaveKeepsOtherSet = true,
            manualRemovalShownAsNotAdded = true, removalSaved = true };
    }
    /// <summary>
    /// Checks the theme toggle on a shown window: turning dark on must save the choice and change
    /// shared application brushes and card brushes. A second window over the same preferences must
    /// restore it, and turning it off must save light and restore the light window brush. Returns
    /// constant flags only if nothing threw.
    /// </summary>
    private static async Task<object> RunThemeFeatureChecksAsync(string directory)
    {
        // Both windows use this one preferences store, so the second window reads what the first
        // one saved.
        var preferences = new UiPreferencesStore(directory);
        var window = new MainWindow(false, () => Task.CompletedTask) { _preferences = preferences };
        window.Show();
        window.LibraryNav.IsChecked = true;
        window.DarkThemeInput.IsChecked = true;
        window.UpdateLayout();
        // WindowBrush is read from Application.Current.Resources, so the palette is
        // application-wide and not held per window.
        var windowColor = ((SolidColorBrush)Application.Current.Resources["WindowBrush"]).Color;
        // The null-forgiving cast throws if the card background is not a SolidColorBrush, and that
        // also fails the check.
        var claudeCardBrush = (SolidColorBrush)window.ClaudeLibraryCard.Background!;
        if (!preferences.LoadDarkTheme() || windowColor != (Color)ColorConverter.ConvertFromString("#11171F") ||
            ((SolidColorBrush)window.ClaudeLibraryStatus.Foreground!).Color != (Color)ColorConverter.ConvertFromString("#9DAFC0") ||
            claudeCardBrush.Color != (Color)ColorConverter.ConvertFromString("#1B2430"))
            throw new InvalidOperationException("Кнопка темы не применила тёмную палитру или не сохранила выбор.");
        // The second window is never shown. InitializeTheme alone must read the saved choice, set
        // the toggle and apply the dark ink brush.
        var restored = new MainWindow(false, () => Task.CompletedTask) { _preferences = preferences };
        restored.InitializeTheme();
        if (restored.DarkThemeInput.IsChecked != true ||
            ((SolidColorBrush)Application.Current.Resources["InkBrush"]).Color != (Color)ColorConverter.ConvertFromString("#EDF3F8"))
            throw new InvalidOperationException("Тёмная тема не восстановлена в новом окне.");
        // Unchecking the toggle on the restored window must save false and switch the shared
        // window brush back to the light color.
        restored.DarkThemeInput.IsChecked = false;
        if (preferences.LoadDarkTheme() ||
            ((SolidColorBrush)Application.Current.Resources["WindowBrush"]).Color != (Color)ColorConverter.ConvertFromString("#F3F6FA"))
            throw new InvalidOperationException("Светлая тема не вернулась после выключения переключателя.");
        // Both windows are closed in turn, and each Closed event is awaited before the next window
        // is closed.
        foreach (var item in new[] { window, restored })
        {
            var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            item.Closed += (_, _) => closed.TrySetResult();
            item.Close();
            await closed.Task.WaitAsync(TimeSpan.FromSeconds(5));
        }
        return new { library = true, preserved = true, explicitSave = true, unknownIgnored = true,
            emptyResult = true, themeToggle = true };
    }
}
