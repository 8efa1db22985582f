/*
 * Drives the main window's process library end to end against a throwaway profile store and throws
 * InvalidOperationException at the first failed expectation. The store is seeded with one edited
 * rule profile and a second, untouched one, and a byte snapshot of profiles.json is used to prove
 * that loading, searching and clicking cards never write to disk. Only the save button may write.
 * The window then goes through search filters, card clicks, partial presets, the list limit,
 * invalid lists, the busy state and Telegram saving. Last come theme and minimum-size screenshots,
 * and a summary object is written as JSON and returned once the window has closed.
 */
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using ProxySwitcher.Core;

namespace ProxySwitcher;

public partial class MainWindow : Window
{
    /// <summary>
    /// The method is static and builds its own MainWindow. It must run on a thread that can create
    /// and show WPF windows, because it awaits the window's Closed event at the end.
    /// </summary>
    private static async Task<object> RunProcessLibraryChecksAsync(string directory)
    {
        // Preset id to expected executable names, in the order the preset table must list them.
        // Three ids carry two names each (WhatsApp, Teams, Steam), which gives six two-name
        // executables and thirteen names in all.
        var expectedPresetExecutables = new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            ["Chrome"] = ["chrome.exe"],
            ["Firefox"] = ["firefox.exe"],
            ["Edge"] = ["msedge.exe"],
            ["YandexBrowser"] = ["browser.exe"],
            ["Viber"] = ["Viber.exe"],
            ["WhatsApp"] = ["WhatsApp.exe", "WhatsApp.Root.exe"],
            ["Teams"] = ["ms-teams.exe", "Teams.exe"],
            ["Discord"] = ["Discord.exe"],
            ["Slack"] = ["slack.exe"],
            ["Steam"] = ["steam.exe", "steamwebhelper.exe"]
        };
        // Pins the library's ten process presets: each is in the preset table exactly once and its
        // executable list matches this map in order, so a reordered or renamed EXE fails here
        // instead of in the card checks below. The table holds further presets the library does not
        // show (BleachRebirthOfSouls), which are not counted.
        if (ServicePresets.ProcessApplications.Count(x => expectedPresetExecutables.ContainsKey(x.Id)) != 10 || expectedPresetExecutables.Any(x => !x.Value.SequenceEqual(
                ServicePresets.ProcessApplications.Single(y => y.Id == x.Key).Executables)))
        {
            throw new InvalidOperationException("Состав десяти процессных пресетов не соответствует явным именам EXE.");
        }

        // The "N" format gives 32 hex digits with no dashes, so each run gets its own empty store
        // folder and never sees profiles from an earlier run.
        var storeDirectory = Path.Combine(directory, "process-library-" + Guid.NewGuid().ToString("N"));
        var store = new ProfileStore(storeDirectory);
        // A freshly created store must load exactly one rule profile; Single throws if there are
        // none or several.
        var collection = store.Load();
        var selected = collection.RuleProfiles.Single();
        // Replaces the default profile's settings under its own Id and Name. Telegram is off but
        // has a path, and chrome.exe appears only as a full path, so the later checks can tell a
        // path apart from a global name.
        store.SaveRules(new RuleProfile
        {
            Id = selected.Id,
            Name = selected.Name,
            Settings = new AppSettings
            {
                TelegramEnabled = false,
                TelegramPath = @"C:\Saved-Telegram\Telegram.exe",
                Domains = ["keep.example"],
                ProxyApplications = ["KeepTool.exe", @"C:\OneCopy\chrome.exe"]
            }
        });
        // The returned profile carries the Id used at the end to prove that saving the selected
        // set left this one alone.
        var other = store.SaveRules(new RuleProfile
        {
            Name = "Другие приложения",
            Settings = new AppSettings
            {
                Domains = ["other.example"],
                ProxyApplications = ["OtherTool.exe"]
            }
        });
        var storePath = Path.Combine(store.DirectoryPath, "profiles.json");
        // A snapshot of the raw file bytes; every later SequenceEqual against it fails on any
        // rewrite, even one with the same content.
        var originalStoreBytes = File.ReadAllBytes(storePath);
        // The window is pointed at the temporary store before LoadProfiles, so it reads the seeded
        // profiles rather than a default store.
        var window = new MainWindow(false, () => Task.CompletedTask)
        {
            _profiles = store
        };
        if (!window.LoadProfiles())
        {
            throw new InvalidOperationException("Процессные карточки не загрузили тестовый набор.");
        }
        window.Show();
        // Switching to the library page and forcing a layout pass makes IsVisible and Visibility
        // meaningful for the checks that follow.
        window.LibraryNav.IsChecked = true;
        window.UpdateLayout();
        // After loading, there must be ten process cards in three groups, with no unsaved changes
        // and no session. Every card must read "Не добавлено" with its button enabled, even though
        // the rules contain C:\OneCopy\chrome.exe. A full path therefore does not count as the
        // global chrome.exe name.
        if (window._processLibraryCards.Count != 10 ||
            window._processLibraryGroups.Count != 3 ||
            window._rulesDirty ||
            window._session is not null ||
            window._processLibraryCards.Values.Any(x => x.Status.Text != "Не добавлено" || !x.Button.IsEnabled) ||
            !originalStoreBytes.SequenceEqual(File.ReadAllBytes(storePath)))
        {
            throw new InvalidOperationException("Карточки включены по умолчанию, ошибочно сочли путь глобальным правилом или изменили сеть/store при загрузке.");
        }
        var messengerGroup = window._processLibraryGroups.Single(x => x.Title == "Мессенджеры");
        // Telegram's card must sit directly in the second child of the messenger group's container
        // and appear in exactly one group's card list. It must not share a parent with the
        // Instagram card, and the loaded off state and saved path must reach the window fields.
        if (!ReferenceEquals(window.TelegramLibraryCard.Parent, messengerGroup.Container.Children[1]) ||
            messengerGroup.Cards.Count(x => ReferenceEquals(x, window.TelegramLibraryCard)) != 1 ||
            window._processLibraryGroups.Sum(x => x.Cards.Count(y => ReferenceEquals(y, window.TelegramLibraryCard))) != 1 ||
            ReferenceEquals(window.TelegramLibraryCard.Parent, window.InstagramLibraryCard.Parent) ||
            window._telegramEnabled ||
            window._telegramPath != @"C:\Saved-Telegram\Telegram.exe")
        {
            throw new InvalidOperationException("Telegram не перенесён единственной карточкой в мессенджеры или потерял выключенное правило/путь.");
        }
        // Searching for Telegram must keep its parent group visible while every process card and
        // the service header collapse, and the empty-result hint must stay hidden.
        window.LibrarySearchInput.Text = "телеграм";
        if (!window.TelegramLibraryCard.IsVisible || messengerGroup.Container.Visibility != Visibility.Visible ||
            window._processLibraryCards.Values.Any(x => x.Card.Visibility != Visibility.Collapsed) ||
            window.LibraryServiceHeader.Visibility != Visibility.Collapsed ||
            window.LibraryEmptyText.Visibility == Visibility.Visible)
        {
            throw new InvalidOperationException("Поиск Telegram скрыл его родительскую категорию или оставил пустые сервисы.");
        }
        // Each query uses a Russian spelling, mixed case or an inner space, and must leave exactly
        // one process card visible: the paired preset. The service header is hidden because no
        // service card matches.
        foreach (var query in new[]{("хром","Chrome"),("фаерфокс","Firefox"),("еДж","Edge"),("Яндекс","YandexBrowser"),
            ("вайбер","Viber"),("ватс апп","WhatsApp"),("тимс","Teams"),("ДИСКОРД","Discord"),("слак","Slack"),("стим","Steam")})
        {
            window.LibrarySearchInput.Text = query.Item1;
            if (window._processLibraryCards.Count(x => x.Value.Card.Visibility == Visibility.Visible) != 1 ||
                window._processLibraryCards[query.Item2].Card.Visibility != Visibility.Visible ||
                window.LibraryEmptyText.Visibility == Visibility.Visible ||
                window.LibraryServiceHeader.Visibility != Visibility.Collapsed)
            {
                throw new InvalidOperationException("Поиск процессной карточки или скрытие пустой группы не работает: " + query.Item2);
            }
        }
        // Searching a category name shows that group alone: 4 browsers, 5 process messengers and 1
        // game, which adds up to the 10 cards. Telegram is not among the process cards, so it is
        // checked separately and must be visible only for the messenger category.
        foreach (var category in new[]{("Браузеры",4),("Мессенджеры",5),("Игры",1)})
        {
            window.LibrarySearchInput.Text = category.Item1;
            if (window._processLibraryCards.Count(x => x.Value.Card.Visibility == Visibility.Visible) != category.Item2 ||
                window._processLibraryGroups.Count(x => x.Container.Visibility == Visibility.Visible) != 1)
            {
                throw new InvalidOperationException("Поиск категории не оставил карточки одной группы: " + category.Item1);
            }
            if (window.TelegramLibraryCard.IsVisible != (category.Item1 == "Мессенджеры"))
            {
                throw new InvalidOperationException("Telegram находится в неверной категории поиска.");
            }
        }
        // A query that matches nothing must collapse every group and show the empty-result hint
        // instead.
        window.LibrarySearchInput.Text = "ничего подобного";
        if (window.LibraryEmptyText.Visibility != Visibility.Visible ||
            window._processLibraryGroups.Any(x => x.Container.Visibility != Visibility.Collapsed))
        {
            throw new InvalidOperationException("Поиск без результатов оставил пустые категории или не показал подсказку.");
        }
        // Clearing the search must bring back every group, the Telegram and YouTube cards and the
        // service header.
        window.LibrarySearchInput.Clear();
        if (window._processLibraryGroups.Any(x => x.Container.Visibility != Visibility.Visible) ||
            !window.TelegramLibraryCard.IsVisible || !window.YouTubeLibraryCard.IsVisible ||
            window.LibraryServiceHeader.Visibility != Visibility.Visible)
        {
            throw new InvalidOperationException("Очистка поиска не восстановила все категории и карточки.");
        }
        // Domains are captured once, and every later click must leave them unchanged, because
        // process cards only edit the application list.
        var startingDomains = window.DomainsInput.Text;
        // First round: each click must mark its card as added and disable its button. It must not
        // start a session or touch the file, so additions stay in the unsaved draft.
        foreach (var card in window._processLibraryCards.Values)
        {
            card.Button.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            if (card.Status.Text != "Добавлено" || card.Button.IsEnabled ||
                window.DomainsInput.Text != startingDomains || window._session is not null ||
                !originalStoreBytes.SequenceEqual(File.ReadAllBytes(storePath)))
            {
                throw new InvalidOperationException("Карточка не добавила глобальные имена в черновик или поменяла домены/сеть/store: " + card.Preset.Id);
            }
        }
        // Second round over cards that are already added: the text must not change at all, so a
        // repeated click adds no duplicates.
        var mixedStart = window.ApplicationsInput.Text;
        foreach (var card in window._processLibraryCards.Values)
        {
            card.Button.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        }
        // 13 preset names plus the two seeded user rules gives 15 entries, compared
        // case-insensitively. Both chrome.exe and C:\OneCopy\chrome.exe are expected, so the path
        // entry survives as its own rule.
        var expected = new HashSet<string>(
            expectedPresetExecutables.Values.SelectMany(x => x)
                .Concat(["KeepTool.exe", @"C:\OneCopy\chrome.exe"]),
            StringComparer.OrdinalIgnoreCase);
        if (!window._rulesDirty || window.ApplicationsInput.Text != mixedStart ||
            !expected.SetEquals(ApplicationRules.NormalizeAll(mixedStart.Split(
                ['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))))
        {
            throw new InvalidOperationException("Повторное добавление создало дубли или потеряло пользовательские правила.");
        }
        // The save button is the only step allowed to write. Reloading must show the selected
        // profile with the 15 applications, its domain and the Telegram off state and path. The
        // other profile and the single profile's RulesProfileId binding must be unchanged, and a
        // second LoadProfiles must still mark every card as added.
        window.LibrarySaveButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        var savedCollection = store.Load();
        if (window._rulesDirty ||
            !expected.SetEquals(savedCollection.RuleProfiles.Single(x => x.Id == selected.Id)
                .Settings.ProxyApplications) ||
            savedCollection.RuleProfiles.Single(x => x.Id == selected.Id).Settings.Domains.Single() !=
                "keep.example" ||
            savedCollection.RuleProfiles.Single(x => x.Id == selected.Id).Settings.TelegramEnabled ||
            savedCollection.RuleProfiles.Single(x => x.Id == selected.Id).Settings.TelegramPath !=
                @"C:\Saved-Telegram\Telegram.exe" ||
            savedCollection.RuleProfiles.Single(x => x.Id == other.Id).Settings.ProxyApplications.Single() !=
                "OtherTool.exe" ||
            savedCollection.RuleProfiles.Single(x => x.Id == other.Id).Settings.Domains.Single() !=
                "other.example" ||
            savedCollection.Profiles.Single().RulesProfileId != selected.Id ||
            !window.LoadProfiles() || window._processLibraryCards.Values.Any(x => x.Status.Text != "Добавлено"))
        {
            throw new InvalidOperationException("Явное сохранение/перезагрузка потеряли правила или изменили другой набор/привязку.");
        }
        foreach (var card in window._processLibraryCards.Values)
        {
            // For Steam this yields "Custom.exe", "STEAM.EXE", "STEAMWEBHELPER.EXE" and
            // "C:\Pinned\steam.exe". Upper-case names must already count as added, and clicking
            // must add no lower-case copy even with a pinned path present.
            window.ApplicationsInput.Text = "Custom.exe\n" +
                string.Join("\n", card.Preset.Executables.Select(x => x.ToUpperInvariant())) +
                "\nC:\\Pinned\\" + card.Preset.Executables[0];
            var applicationsBefore = window.ApplicationsInput.Text;
            if (card.Status.Text != "Добавлено")
            {
                throw new InvalidOperationException("Регистр имени повлиял на полноту карточки.");
            }
            card.Button.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            if (window.ApplicationsInput.Text != applicationsBefore || window.DomainsInput.Text != startingDomains)
            {
                throw new InvalidOperationException("Регистр или полный путь создали дубликат глобального имени.");
            }
        }
        // These are the three presets with two names. Leaving only the first name must show
        // "Частично · 1/2" with a "Дополнить" button, and clicking must add just the missing
        // second name.
        foreach (var id in new[]{"Teams","WhatsApp","Steam"})
        {
            var card = window._processLibraryCards[id];
            window.ApplicationsInput.Text = card.Preset.Executables[0];
            if (card.Status.Text != "Частично · 1/2" || (string)card.Button.Content != "Дополнить")
            {
                throw new InvalidOperationException("Одно из двух имён ошибочно сочтено полным пресетом.");
            }
            card.Button.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            if (!card.Preset.Executables
                .ToHashSet(StringComparer.OrdinalIgnoreCase)
                .SetEquals(ApplicationRules.NormalizeAll(window.ApplicationsInput.Text.Split(['\r','\n'],StringSplitOptions.RemoveEmptyEntries))))
            {
                throw new InvalidOperationException("Частичная карточка не дополнила второе имя.");
            }
            // 63 entries plus two preset names would make 65, past the 64-name limit. The click
            // must then change nothing rather than add one name of the pair.
            var beforeLimit = string.Join(Environment.NewLine, Enumerable.Range(0,63).Select(x=>"Custom" + x + ".exe"));
            window.ApplicationsInput.Text = beforeLimit;
            card.Button.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            if (window.ApplicationsInput.Text != beforeLimit || window.DomainsInput.Text != startingDomains)
            {
                throw new InvalidOperationException("Лимит 64 EXE оставил половину двухимённого пресета.");
            }
        }
        foreach (var card in window._processLibraryCards.Values)
        {
            // The first value fails as a rule because of its arguments; the second already holds
            // 64 names. In both cases a click must leave the text, domains and file unchanged.
            foreach (var invalid in new[]{"bad.exe --args", string.Join(Environment.NewLine, Enumerable.Range(0,64).Select(x=>"Custom" + x + ".exe"))})
            {
                window.ApplicationsInput.Text = invalid;
                var beforeInvalid = File.ReadAllBytes(storePath);
                card.Button.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                if (window.ApplicationsInput.Text != invalid || window.DomainsInput.Text != startingDomains ||
                    !beforeInvalid.SequenceEqual(File.ReadAllBytes(storePath)))
                {
                    throw new InvalidOperationException("Невалидный или заполненный список изменён процессной карточкой.");
                }
            }
        }
        window.ApplicationsInput.Text = "BusyTool.exe";
        // Setting _busy and calling RefreshControls must disable every card button. RaiseEvent
        // still delivers Click to a disabled button, so the loop also proves the handler itself
        // ignores clicks while busy.
        window._busy = true;
        window.RefreshControls();
        var busyBytes = File.ReadAllBytes(storePath);
        foreach (var card in window._processLibraryCards.Values)
        {
            if (card.Button.IsEnabled)
            {
                throw new InvalidOperationException("Процессная карточка активна во время действия.");
            }
            card.Button.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        }
        if (window.ApplicationsInput.Text != "BusyTool.exe" || !busyBytes.SequenceEqual(File.ReadAllBytes(storePath)))
        {
            throw new InvalidOperationException("Процессная карточка обошла защиту занятого сеанса.");
        }
        window._busy = false;
        window.RefreshControls();
        // With busy cleared, the relocated Telegram button must turn the rule on, keep the saved
        // path and still start no session.
        window.TelegramLibraryButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        if (!window._telegramEnabled || window._telegramPath != @"C:\Saved-Telegram\Telegram.exe" || window._session is not null)
        {
            throw new InvalidOperationException("Перенесённая карточка Telegram потеряла сохранённый путь или включила сеть.");
        }
        // After saving, the reloaded profile must keep Telegram enabled with its original path,
        // showing that the relocated card's state reaches the store.
        window.ApplicationsInput.Text = "SavedTool.exe";
        window.LibrarySaveButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        var savedTelegram = store.Load().RuleProfiles.Single(x => x.Id == selected.Id).Settings;
        if (!savedTelegram.TelegramEnabled || savedTelegram.TelegramPath != @"C:\Saved-Telegram\Telegram.exe" ||
            !window.LoadProfiles())
        {
            throw new InvalidOperationException("Сохранение перенесённой карточки Telegram потеряло её правило/путь.");
        }
        // Before each render the view is filtered, scrolled to the end and laid out, so the image
        // shows the final scroll position for that filter.
        window.LibrarySearchInput.Text = "Браузеры";
        window.LibraryScroll.ScrollToEnd();
        window.UpdateLayout();
        RenderFeatureImage(window, directory, "library-browsers-light.png");
        window.DarkThemeInput.IsChecked = true;
        // Switching the theme must restyle cards built at run time, and the Chrome card's brush is
        // compared with the fixed hex colour.
        if (((SolidColorBrush)window._processLibraryCards["Chrome"].Card.Background).Color !=
            (Color)ColorConverter.ConvertFromString("#1B2430"))
        {
            throw new InvalidOperationException("Новые карточки не используют глобальную тёмную тему.");
        }
        RenderFeatureImage(window, directory, "library-browsers-dark.png");
        window.LibrarySearchInput.Text = "Мессенджеры";
        window.LibraryScroll.ScrollToEnd();
        window.UpdateLayout();
        RenderFeatureImage(window, directory, "library-messengers-dark.png");
        window.LibrarySearchInput.Text = "Steam";
        window.LibraryScroll.ScrollToEnd();
        window.UpdateLayout();
        RenderFeatureImage(window, directory, "library-steam-dark.png");
        window.DarkThemeInput.IsChecked = false;
        window.LibrarySearchInput.Text = "YouTube";
        window.LibraryScroll.ScrollToEnd();
        window.UpdateLayout();
        RenderFeatureImage(window, directory, "library-youtube-light.png");
        // At the window's minimum size, each listed card in each theme is brought into view. Its
        // action button's top, taken relative to LibraryScroll, must lie within the scroll
        // viewer's height, and the card must not be wider than the viewport, both with 1 px of
        // slack.
        window.Width = window.MinWidth;
        window.Height = window.MinHeight;
        foreach (var dark in new[] { false, true })
        {
            foreach (var card in new[]
            {
                ("Telegram", window.TelegramLibraryCard, window.TelegramSettingsButton, "telegram"),
                ("Slack", window._processLibraryCards["Slack"].Card, window._processLibraryCards["Slack"].Button, "slack"),
                ("Steam", window._processLibraryCards["Steam"].Card, window._processLibraryCards["Steam"].Button, "steam"),
                ("YouTube", window.YouTubeLibraryCard, window.YouTubeLibraryButton, "youtube")
            })
            {
                window.DarkThemeInput.IsChecked = dark;
                window.LibrarySearchInput.Text = card.Item1;
                window.UpdateLayout();
                card.Item2.BringIntoView();
                window.UpdateLayout();
                var buttonTop = card.Item3.TranslatePoint(new Point(0, 0), window.LibraryScroll).Y;
                if (!card.Item2.IsVisible || card.Item2.ActualWidth > window.LibraryScroll.ViewportWidth + 1 ||
                    buttonTop < -1 || buttonTop + card.Item3.ActualHeight > window.LibraryScroll.ActualHeight + 1)
                {
                    throw new InvalidOperationException("Кнопка карточки недоступна после прокрутки на минимальном размере: " + card.Item1);
                }
                RenderFeatureImage(window, directory, "library-" + card.Item4 + "-minimum-" + (dark ? "dark" : "light") + ".png");
            }
        }
        window.DarkThemeInput.IsChecked = false;
        // RunContinuationsAsynchronously stops the awaiting code from running inline inside the
        // Closed handler. WaitAsync throws TimeoutException if the window has not closed within
        // five seconds.
        var closed = new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously);
        window.Closed += (_, _) => closed.TrySetResult();
        window.Close();
        await closed.Task.WaitAsync(TimeSpan.FromSeconds(5));
        // The summary uses fixed values and is only reached when every check above has passed. It
        // is written indented to process-library-results.json in the run directory and also
        // returned to the caller.
        var result = new
        {
            processCards = 10,
            libraryGroups = 4,
            twoNameExecutables = 6,
            telegramMovedGroups = 1,
            presetExecutablesExact = true,
            defaultCardsNotAdded = true,
            telegramParentOnlyLocation = true,
            telegramRuleAndPathKept = true,
            serviceSearchSingleCard = true,
            categoryAndUngroupedFilters = true,
            emptySearchHint = true,
            clearSearchRestores = true,
            idleAddsWithoutSession = true,
            repeatedAddsWithoutDuplicates = true,
            explicitSaveKeepsOtherProfile = true,
            caseAndPathWithoutDuplicates = true,
            addsPartialLimitAtomicBusyGated = true,
            invalidListsUntouched = true,
            telegramCardSaved = true,
            storeAndNetworkUnchanged = true,
            darkThemeCards = true,
            areasSearchThemeAndOnePageStates = true
        };
        File.WriteAllText(Path.Combine(directory, "process-library-results.json"),
            JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true }));
        return result;
    }
}
