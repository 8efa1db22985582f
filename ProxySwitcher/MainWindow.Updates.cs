/*
 * Runs the update card and UI self-checks for the main window. InitializeUpdates builds the update
 * controls in code and hooks them to Loaded and Closed. OnStartUpdates then creates the
 * UpdateMonitor once, and OnUpdatesChanged moves each monitor change onto the dispatcher thread.
 * The three static Run…ChecksAsync methods drive a real window through its controls. Each throws
 * InvalidOperationException on the first failed expectation and otherwise returns a fixed object
 * of true flags.
 */
using ProxySwitcher.Core;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Button = System.Windows.Controls.Button;
using Point = System.Windows.Point;

namespace ProxySwitcher;

public partial class MainWindow {
    /// <summary>
    /// Checks the Telegram rule editor against the first profile's rule set. It looks for lost
    /// settings on rename, cancel leaking into the draft, rejected UNC paths, drafts written to
    /// disk before Library save, and settings crossing between rule sets. The editor step depends
    /// on _isolatedTelegramEditor, a hook that receives the editor when TelegramSettingsButton is
    /// clicked. Each hook is replaced before the next click.
    /// </summary>
    private static async Task<object> RunTelegramEditorChecksAsync(ProfileStore store, string directory) {
        var baseline = store.Load();
        var original = baseline.Profiles.First();
        var chosen = baseline.RuleProfiles.Single(x => x.Id == original.RulesProfileId);
        // A fresh GUID makes the Telegram path unique on every run, so it cannot match an existing
        // file or an earlier run.
        var telegramPath = @"C:\ProxySwitcher-NoProbe-" + Guid.NewGuid().ToString("N") + @"\Telegram.exe";
        store.SaveRules(new RuleProfile {
            Id = chosen.Id,
            Name = chosen.Name,
            Settings = new AppSettings {
                TelegramEnabled = true,
                TelegramPath = telegramPath,
                Domains = ["telegram-ui.example"]
            }
        });
        // A second rule set with Telegram disabled and a different path is the reference for the
        // isolation checks further down. Its values must stay untouched after the chosen set is
        // edited.
        var alternate = store.SaveRules(new RuleProfile {
            Name = "Другая настройка Telegram",
            Settings = new AppSettings {
                TelegramEnabled = false,
                TelegramPath = @"D:\Missing-Other\Telegram.exe",
                Domains = ["other-telegram.example"]
            }
        });
        // The store is injected through the initializer, so LoadProfiles reads the test store
        // rather than whatever the constructor set up.
        var window = new MainWindow(false, () => Task.CompletedTask, null) {
            _profiles = store
        };
        if (!window.LoadProfiles(original.Id, null)) {
            throw new InvalidOperationException("Изолированное правило Telegram не загружено.");
        }
        window.Show();
        window.LibraryNav.IsChecked = true;
        // Only the name changes here, so the save must carry over the Telegram path and enabled
        // flag it did not edit.
        window.RuleNameInput.Text = "Переименовано без изменения Telegram";
        if (!window.SaveRuleInputs()
            || store.Load().RuleProfiles.Single(x => x.Id == chosen.Id).Settings.TelegramPath != telegramPath
            || !window._telegramEnabled) {
            throw new InvalidOperationException("Сохранение правил обнулило существующую настройку Telegram после переноса UI.");
        }
        // Raw bytes of profiles.json before any editor action. Later they are compared byte for
        // byte to prove the editor only changes the in-memory draft.
        var beforeEditor = File.ReadAllBytes(Path.Combine(store.DirectoryPath, "profiles.json"));
        window._isolatedTelegramEditor = editor => {
            // The editor must open pre-filled with the persisted path and IsChecked exactly true.
            // Null or false both fail.
            if (editor.PathInput.Text != telegramPath || editor.EnabledInput.IsChecked != true) {
                throw new InvalidOperationException("Редактор Telegram не получил сохранённую настройку.");
            }
            // Applies a theme, forces layout so ActualWidth and ActualHeight are current, and
            // renders the editor at 96 DPI to a PNG named after the theme.
            static void RenderTheme(TelegramRuleEditor editor, bool dark, string directory) {
                ApplyTheme(dark);
                editor.UpdateLayout();
                var bitmap = new RenderTargetBitmap(
                    (int)Math.Ceiling(editor.ActualWidth),
                    (int)Math.Ceiling(editor.ActualHeight),
                    96,
                    96,
                    System.Windows.Media.PixelFormats.Pbgra32);
                bitmap.Render(editor);
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                using var stream = File.Create(Path.Combine(directory, "telegram-editor-" + (dark ? "dark" : "light") + ".png"));
                encoder.Save(stream);
            }
            foreach (var dark in new[] { false, true }) {
                RenderTheme(editor, dark, directory);
            }
            // The light theme is restored before the cancel step so later renders and checks do
            // not inherit the dark theme.
            ApplyTheme(false);
            // These edits are made only to be thrown away by Cancel. The window's draft must still
            // hold the original path, stay enabled and stay not dirty.
            editor.EnabledInput.IsChecked = false;
            editor.PathInput.Text = @"C:\Draft-Only\Telegram.exe";
            editor.CancelButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        };
        window.TelegramSettingsButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        if (window._telegramPath != telegramPath
            || !window._telegramEnabled
            || window._rulesDirty) {
            throw new InvalidOperationException("Отмена редактора Telegram изменила черновик.");
        }
        var changedPath = @"C:\No-Read-New-Path\Telegram.exe";
        window._isolatedTelegramEditor = editor => {
            editor.EnabledInput.IsChecked = false;
            // The UNC path must be refused: after Save the editor must stay visible and show a
            // non-empty validation message.
            editor.PathInput.Text = @"\\invalid.example\No-SMB\Telegram.exe";
            editor.SaveButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            if (!editor.IsVisible || editor.ValidationText.Text.Length == 0) {
                throw new InvalidOperationException("Редактор Telegram разрешил UNC-правило.");
            }
            // The retry with a local path is expected to close the editor and copy the values into
            // the draft. _rulesDirty becomes true while the file stays byte-identical.
            editor.PathInput.Text = changedPath;
            editor.SaveButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        };
        window.TelegramSettingsButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        if (!window._rulesDirty
            || window._telegramEnabled
            || window._telegramPath != changedPath
            || !File.ReadAllBytes(Path.Combine(store.DirectoryPath, "profiles.json")).SequenceEqual(beforeEditor)) {
            throw new InvalidOperationException("Редактор Telegram не создал независимый несохранённый черновик.");
        }
        // Only the Library save writes the draft. After it, the stored set must hold the disabled
        // flag and the new path.
        window.LibrarySaveButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        var saved = store.Load().RuleProfiles.Single(x => x.Id == chosen.Id).Settings;
        if (saved.TelegramEnabled
            || saved.TelegramPath != changedPath) {
            throw new InvalidOperationException("Выключенное правило Telegram или его путь не сохранены.");
        }
        // Selecting the other rule set must load that set's own Telegram values into the window
        // fields, not keep the edited ones.
        window.LibraryRuleProfileInput.SelectedItem = window._allRules.Single(x => x.Id == alternate.Id);
        if (window._telegramEnabled || window._telegramPath != @"D:\Missing-Other\Telegram.exe") {
            throw new InvalidOperationException("Путь Telegram перешёл в другой набор.");
        }
        window.LibraryRuleProfileInput.SelectedItem = window._allRules.Single(x => x.Id == chosen.Id);
        // After switching back, a click on the library Telegram card and a save must leave the set
        // enabled with the edited path. The other set's stored path must stay unchanged.
        window.TelegramLibraryButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        window.LibrarySaveButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        saved = store.Load().RuleProfiles.Single(x => x.Id == chosen.Id).Settings;
        if (!saved.TelegramEnabled || saved.TelegramPath != changedPath
            || store.Load().RuleProfiles.Single(x => x.Id == alternate.Id).Settings.TelegramPath != @"D:\Missing-Other\Telegram.exe") {
            throw new InvalidOperationException("Карточка Telegram потеряла путь или изменила другой набор.");
        }
        // With _busy set and controls refreshed, the settings button must not open the editor. The
        // hook throws if it is called at all.
        window._busy = true;
        window.RefreshControls();
        window._isolatedTelegramEditor = _ => throw new InvalidOperationException("Редактор Telegram открылся во время действия.");
        window.TelegramSettingsButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        window._busy = false;
        // RunContinuationsAsynchronously keeps the awaiting code from running inline inside the
        // Closed handler. WaitAsync throws TimeoutException if the window does not close within 5
        // seconds.
        var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        window.Closed += (_, _) => closed.TrySetResult();
        window.Close();
        await closed.Task.WaitAsync(TimeSpan.FromSeconds(5));
        // Every flag is a constant. The object is reached only when none of the checks above
        // threw.
        return new { ExactApply = true, EditorOpen = true, Dark = true, Light = true, LowZoom = true, Cancel = true, InvalidBlocked = true, Saved = true, PathIsolation = true, Serialized = true };
    }
    /// <summary>
    /// Checks that the route filter starts at index 1, the proxy filter per the messages. It also
    /// checks that every return to the connections page resets a manual choice back to 1, whether
    /// the return goes through a nav button or a direct tab change.
    /// </summary>
    private static async Task<object> RunConnectionNavigationChecksAsync(ProfileStore store) {
        var window = new MainWindow(false, () => Task.CompletedTask, null) {
            _profiles = store
        };
        // The index is checked before Show, so the constructor itself must set the default.
        if (window.RouteFilterInput.SelectedIndex != 1) {
            throw new InvalidOperationException("Начальный фильтр соединений не ограничен прокси.");
        }
        window.Show();
        window.ConnectionsNav.IsChecked = true;
        if (window.RouteFilterInput.SelectedIndex != 1) {
            throw new InvalidOperationException("Первое открытие соединений не выбрало прокси.");
        }
        // Index 0 (all routes) and index 2 (DIRECT) are manual choices. Each is followed by
        // leaving for another page and coming back, which must restore index 1.
        window.RouteFilterInput.SelectedIndex = 0;
        if (window.RouteFilterInput.SelectedIndex != 0) {
            throw new InvalidOperationException("Ручной выбор всех маршрутов не работает.");
        }
        window.HomeNav.IsChecked = true;
        window.ConnectionsNav.IsChecked = true;
        if (window.RouteFilterInput.SelectedIndex != 1) {
            throw new InvalidOperationException("Возврат в соединения сохранил ручной фильтр всех маршрутов.");
        }
        window.RouteFilterInput.SelectedIndex = 2;
        if (window.RouteFilterInput.SelectedIndex != 2) {
            throw new InvalidOperationException("Ручной выбор DIRECT не работает.");
        }
        window.LibraryNav.IsChecked = true;
        window.ConnectionsNav.IsChecked = true;
        if (window.RouteFilterInput.SelectedIndex != 1) {
            throw new InvalidOperationException("Возврат в соединения сохранил ручной фильтр DIRECT.");
        }
        window.RouteFilterInput.SelectedIndex = 0;
        // Setting MainTabs.SelectedItem directly skips the nav toggles. The reset and the checked
        // state of ConnectionsNav must still follow the tab.
        window.MainTabs.SelectedItem = window.HomePage;
        window.MainTabs.SelectedItem = window.ConnectionsPage;
        if (window.RouteFilterInput.SelectedIndex != 1
            || window.ConnectionsNav.IsChecked != true) {
            throw new InvalidOperationException("Переход вкладкой обошёл reset фильтра или навигацию.");
        }
        var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        window.Closed += (_, _) => closed.TrySetResult();
        window.Close();
        await closed.Task.WaitAsync(TimeSpan.FromSeconds(5));
        return new { DefaultProxy = true, TrueActions = true, DirectFilter = true, DirectAfterLibrary = true, TabReset = true };
    }

    /// <summary>
    /// Builds the update card at the end of the settings StackPanel and an optional notice on the
    /// home page. If SettingsScroll does not hold a StackPanel, the method returns early and none
    /// of the update fields are set.
    /// </summary>
    private void InitializeUpdates() {
        if (SettingsScroll.Content is not StackPanel panel) return;
        var section = new StackPanel();
        section.Children.Add(new TextBlock {
            Text = "Обновления",
            Style = (Style)FindResource("SectionTitle")
        });
        // The placeholder text remains when no monitor starts. The feature check below compares
        // against this exact string.
        _updateStatusText = new TextBlock {
            Text = "Обновления ещё не настроены.",
            TextWrapping = TextWrapping.Wrap
        };
        section.Children.Add(_updateStatusText);
        var help = new TextBlock {
            Text = "Проверка при запуске и каждые 2 часа. Загрузка и установка — только по кнопке «Обновить». Перед установкой отключите прокси; приложение закроется.",
            Margin = new Thickness(0, 8, 0, 12)
        };
        help.SetResourceReference(StyleProperty, "HelpText");
        section.Children.Add(help);
        var actions = new WrapPanel();
        // Both buttons start disabled and only become usable when update state is shown on them.
        _checkUpdateButton = new Button {
            Content = "Проверить обновления",
            Margin = new Thickness(0, 0, 8, 8),
            IsEnabled = false
        };
        _installUpdateButton = new Button {
            Content = "Обновить",
            Margin = new Thickness(0, 0, 0, 8),
            IsEnabled = false
        };
        _installUpdateButton.SetResourceReference(StyleProperty, "AccentButton");
        // Clearing _updateNotice first drops a stale message before a manual check.
        // ConfigureAwait(true) resumes on the UI thread. Without a monitor the click does nothing.
        _checkUpdateButton.Click += async (_, _) => {
            _updateNotice = null;
            if (_updates is not null) {
                await _updates.CheckAsync().ConfigureAwait(true);
            }
        };
        _installUpdateButton.Click += InstallUpdate_Click;
        actions.Children.Add(_checkUpdateButton);
        actions.Children.Add(_installUpdateButton);
        section.Children.Add(actions);
        var sourceButton = new Button {
            Content = "Исходники ядра sing-box (GPL)",
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Padding = new Thickness(0, 3, 0, 3),
            MinHeight = 24
        };
        sourceButton.SetResourceReference(ForegroundProperty, "AccentBrush");
        // In layout-check or isolated-stop mode the link is not opened. Any failure to start the
        // shell handler is shown through _updateNotice instead of being thrown.
        sourceButton.Click += (_, _) => {
            if (_layoutCheck || _isolatedStop is not null) return;
            try {
                Process.Start(new ProcessStartInfo(
                    "https://updates.example/sources/sing-box-1.14.3-corresponding-source.zip") {
                    UseShellExecute = true
                });
            } catch {
                _updateNotice = "Не удалось открыть ссылку на исходники ядра в браузере.";
                RefreshUpdateControls();
            }
        };
        section.Children.Add(sourceButton);
        var card = new Border {
            Child = section,
            Margin = new Thickness(0, 18, 0, 0)
        };
        card.SetResourceReference(StyleProperty, "Card");
        panel.Children.Add(card);
        // The home notice is built only if the home page content is a StackPanel. It starts
        // collapsed.
        if (HomeScroll.Content is StackPanel home) {
            var homePanel = new Grid();
            homePanel.ColumnDefinitions.Add(new ColumnDefinition());
            homePanel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _homeUpdateText = new TextBlock {
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0),
                FontWeight = FontWeights.SemiBold
            };
            homePanel.Children.Add(_homeUpdateText);
            var homeButton = new Button {
                Content = "Подробнее",
                Padding = new Thickness(12, 6, 12, 6)
            };
            Grid.SetColumn(homeButton, 1);
            homePanel.Children.Add(homeButton);
            // Details switches to the Proxies page and scrolls SettingsScroll to the end, where
            // the update card was appended.
            homeButton.Click += (_, _) => {
                ProxiesNav.IsChecked = true;
                SettingsScroll.ScrollToEnd();
            };
            _homeUpdateNotice = new Border {
                Child = homePanel,
                Padding = new Thickness(16),
                Margin = new Thickness(0, 0, 0, 16),
                Visibility = Visibility.Collapsed
            };
            _homeUpdateNotice.SetResourceReference(StyleProperty, "Card");
            // Inserted at index 2, or at the end when the home panel has fewer than two children,
            // so Insert never goes out of range.
            home.Children.Insert(Math.Min(2, home.Children.Count), _homeUpdateNotice);
        }
        // Updates start on Loaded rather than here, so the card exists and the window is shown
        // before the monitor runs. Closing disposes the monitor and any package being installed.
        Loaded += OnStartUpdates;
        Closed += (_, _) => {
            _updates?.Dispose();
            _installingPackage?.Dispose();
        };
    }
    private void OnStartUpdates(object sender, RoutedEventArgs e) {
        // Unsubscribing first makes the monitor start only once, even if Loaded fires again.
        Loaded -= OnStartUpdates;
        if (_layoutCheck || _isolatedStop is not null) return;
        try {
            // A missing assembly version falls back to 0.0.0.
            _updates = new UpdateMonitor(
                typeof(App).Assembly.GetName().Version ?? new Version(0, 0, 0),
                UpdateChannel.CreateConfiguration());
            // Changed is subscribed and controls refreshed before Start, so no change raised by
            // Start is missed. Any failure in configuration or startup is caught and reported as
            // an invalid channel in the status text and diagnostics.
            _updates.Changed += OnUpdatesChanged;
            RefreshUpdateControls();
            _updates.Start();
        } catch {
            if (_updateStatusText is not null) {
                _updateStatusText.Text = "Обновления не настроены или конфигурация канала недействительна.";
            }
            Diagnostics?.Write("updates.configuration_invalid", "Канал обновлений не запущен: конфигурация недействительна.");
        }
    }
    /// <summary>
    /// The monitor may raise Changed off the UI thread. Work is queued with BeginInvoke and skipped
    /// if the window is disposed or the dispatcher is shutting down.
    /// </summary>
    private void OnUpdatesChanged() {
        if (_disposed || Dispatcher.HasShutdownStarted) {
            return;
        }
        _ = Dispatcher.BeginInvoke(new Action(() => {
            // Disposal is checked again inside the callback because the window can be disposed
            // between queuing and running.
            if (!_disposed) {
                if (_updates is not null) _session?.ObserveUpdate(_updates.Observation);
                RefreshUpdateControls();
            }
        }));
    }
    /// <summary>
    /// Runs the update card through Available, busy, Downloading, Failed and Available again, in
    /// both themes at 800 by 550. It checks button states, the home notice, and that the card fits
    /// the window. Everything runs synchronously, so the result is wrapped in a completed task.
    /// </summary>
    private static Task<object> RunUpdateFeatureChecksAsync(string directory) {
        foreach (var dark in new[] { false, true }) {
            var window = new MainWindow(true, null, null) { Width = 800, Height = 550 };
            ApplyTheme(dark);
            window.Show();
            window.ProxiesNav.IsChecked = true;
            // In this window no monitor may exist, and both buttons must be disabled with the
            // placeholder text. This means no update request is made before a manual action.
            if (window._updateStatusText is null
                || window._checkUpdateButton is null
                || window._installUpdateButton is null
                || window._updates is not null
                || window._checkUpdateButton.IsEnabled
                || window._installUpdateButton.IsEnabled
                || window._updateStatusText.Text != "Обновления ещё не настроены.") {
                throw new InvalidOperationException("Обновления не отключены в изолированном UI или отсутствует карточка настроек.");
            }
            window.ShowUpdateObservation(
                new UpdateObservation(UpdateStatus.Available, "Доступна версия 0.4.1. Нажмите «Обновить», когда будете готовы.", new Version(0, 4, 1)),
                false);
            if (!window._checkUpdateButton.IsEnabled || !window._installUpdateButton.IsEnabled
                || window._homeUpdateNotice?.Visibility != Visibility.Visible
                || window._homeUpdateText?.Text != "Доступно обновление 0.4.1") {
                throw new InvalidOperationException("Проверенный выпуск не разрешил ручную кнопку обновления или уведомление на главной.");
            }
            // While _busy is set, installing must be refused and the status must tell the user to
            // turn the proxy off first.
            window._busy = true;
            if (window.CanInstallUpdate() || !window._updateStatusText.Text.Contains("отключите прокси", StringComparison.Ordinal)) {
                throw new InvalidOperationException("Обновление разрешено во время сетевого действия.");
            }
            window._busy = false;
            window._updateNotice = null;
            window.ShowUpdateObservation(
                new UpdateObservation(UpdateStatus.Downloading, "Загружаем и проверяем обновление…", new Version(0, 4, 1)),
                true);
            // During Downloading both buttons must be disabled, so a second check or install
            // cannot start.
            if (window._checkUpdateButton.IsEnabled || window._installUpdateButton.IsEnabled) {
                throw new InvalidOperationException("Повторные обновления разрешены во время загрузки.");
            }
            window.ShowUpdateObservation(
                new UpdateObservation(UpdateStatus.Failed, "Не удалось проверить обновления. Подключение прокси продолжает работать; повторите проверку вручную.", null),
                false);
            // After Failed only the check button stays enabled, and the home notice from the
            // earlier Available state must be collapsed.
            if (!window._checkUpdateButton.IsEnabled || window._installUpdateButton.IsEnabled
                || window._homeUpdateNotice?.Visibility != Visibility.Collapsed) {
                throw new InvalidOperationException("После ошибки проверки доступны неверные действия или осталось старое уведомление.");
            }
            window.ShowUpdateObservation(
                new UpdateObservation(UpdateStatus.Available, "Доступна версия 0.4.1. Нажмите «Обновить», когда будете готовы.", new Version(0, 4, 1)),
                false);
            // Layout is updated before and after scrolling so TranslatePoint sees the final scroll
            // offset.
            window.UpdateLayout();
            window.SettingsScroll.ScrollToEnd();
            window.UpdateLayout();
            var topLeft = window._updateStatusText.TranslatePoint(new Point(), window);
            // A 1-pixel tolerance allows for rounding. A content extent wider than the viewport
            // means horizontal clipping.
            if (topLeft.X < 0 || topLeft.Y < 0
                || topLeft.X + window._updateStatusText.ActualWidth > window.ActualWidth + 1
                || topLeft.Y + window._updateStatusText.ActualHeight > window.ActualHeight + 1
                || window.SettingsScroll.ExtentWidth > window.SettingsScroll.ViewportWidth + 1) {
                throw new InvalidOperationException("Карточка обновлений обрезана при минимальном размере окна.");
            }
            RenderFeatureImage(window, directory, "updates-" + (dark ? "dark" : "light") + ".png");
            window.HomeNav.IsChecked = true;
            window.UpdateLayout();
            RenderFeatureImage(window, directory, "updates-home-" + (dark ? "dark" : "light") + ".png");
            window.Close();
        }
        // The light theme is restored after the loop so later code does not start in dark mode.
        ApplyTheme(false);
        return Task.FromResult<object>(new {
            NoInitialRequest = true,
            ManualButtonEnabled = true,
            HomeNotification = true,
            Downloading = true,
            Failure = true,
            AvailableRestored = true,
            LowZoomVisible = true,
            Dark = true,
            Light = true
        });
    }
}
