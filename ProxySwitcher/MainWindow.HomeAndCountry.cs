/*
 * Checks the window's close behaviour and runs the home screen's profile picker, country field,
 * client-country lookup, route map and exit IP line. The close checks drive a real MainWindow and
 * CloseChoiceDialog and replace prompts and the session stop with counting delegates. The home
 * picker and the country combo box use the _syncingHome, _editingCountry and _loadingProfile flags
 * to ignore selection and text events raised while the code itself is changing the controls.
 * RefreshClientCountryCoreAsync stores the looked-up client country, then calls UpdateRouteMap,
 * which projects client and proxy countries onto a 460×220 map and joins them with a curve.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ProxySwitcher.Core;

namespace ProxySwitcher;

public partial class MainWindow
{
    /// <summary>
    /// Closes the window many times, with the close prompt replaced by _isolatedCloseChoice
    /// delegates, and checks visibility, flags and counters after each step. Any mismatch throws
    /// InvalidOperationException. The steps depend on their order, because each starts from the
    /// state the previous one left, such as the always-minimize setting saved before the second
    /// window reads it. Returns an anonymous summary that includes the dialog check result and the
    /// final stop count.
    /// </summary>
    private static async Task<object> RunCloseChoiceChecksAsync(
        ProfileStore store,
        string directory)
    {
        // isolatedStops counts calls of the stop delegate passed to the constructor; every step
        // expects 0 until the final explicit exit, which must make it exactly 1.
        var isolatedStops = 0;
        var isolatedChoices = 0;
        // A new GUID-named directory keeps this run's ui.json apart from files left by earlier
        // runs.
        var closePreferencesDirectory = Path.Combine(directory, "close-preferences-" + Guid.NewGuid().ToString("N"));
        var closePreferences = new UiPreferencesStore(closePreferencesDirectory);
        var window = new MainWindow(false, () =>
        {
            isolatedStops++;
            return Task.CompletedTask;
        })
        {
            _profiles = store,
            _preferences = closePreferences
        };
        // Profiles must load and the tray must exist before the close steps, because minimizing to
        // the tray needs _trayIcon.
        if (!window.LoadProfiles()) throw new InvalidOperationException("Профили проверки закрытия не загружены.");
        window.Show();
        window.InitializeTray();
        if (window._trayIcon is null) throw new InvalidOperationException("Проверочный значок трея недоступен.");

        // Editing the rule name leaves an unsaved draft; the next check requires _rulesDirty to
        // stay true after minimizing, so the draft survives.
        window.RuleNameInput.Text = "Несохранённые правила при сворачивании";
        window._isolatedCloseChoice = () =>
        {
            isolatedChoices++;
            return WindowCloseChoice.MinimizeOnce;
        };
        // MinimizeOnce must hide the window and its taskbar entry, ask exactly once, not stop the
        // session and not persist the always-minimize setting.
        window.Close();
        if (window.IsVisible
            || window.ShowInTaskbar
            || !window._rulesDirty
            || isolatedStops != 0
            || isolatedChoices != 1
            || closePreferences.LoadAlwaysMinimizeToTray())
        {
            throw new InvalidOperationException("Разовое сворачивание потеряло черновик, остановило сеанс или сохранило always.");
        }

        // Closing again after restoring must prompt again (choice count 2), so a one-time choice
        // is not remembered.
        window.ShowFromTray();
        window.Close();
        if (isolatedChoices != 2 || isolatedStops != 0)
        {
            throw new InvalidOperationException("Разовый выбор сохранился на следующий X или остановил сеанс.");
        }

        // Cancel must leave the window visible with _closing false.
        window.ShowFromTray();
        window._isolatedCloseChoice = () =>
        {
            isolatedChoices++;
            return WindowCloseChoice.Cancel;
        };
        window.Close();
        if (!window.IsVisible || window._closing || isolatedStops != 0)
        {
            throw new InvalidOperationException("Отмена закрытия изменила окно или сеанс.");
        }

        // Saving a preference makes sure ui.json exists, so its bytes can be captured before the
        // write-failure step.
        closePreferences.SaveDarkTheme(false);
        var preferencesPath = Path.Combine(closePreferencesDirectory, "ui.json");
        var originalPreferences = File.ReadAllBytes(preferencesPath);
        window._isolatedCloseChoice = () => WindowCloseChoice.AlwaysMinimize;
        // Opening ui.json with FileShare.None makes the AlwaysMinimize save fail; the window must
        // stay visible, with the flag and the checkbox unchanged.
        using (_ = new FileStream(preferencesPath, FileMode.Open, FileAccess.Read, FileShare.None))
        {
            window.Close();
            if (!window.IsVisible || window._alwaysMinimizeToTray || window.AlwaysTrayInput.IsChecked == true || isolatedStops != 0)
            {
                throw new InvalidOperationException("Ошибка сохранения always скрыла окно или изменила настройку.");
            }
        }
        // The file bytes after the failed write must equal the snapshot, so a failed save leaves
        // the file untouched.
        if (!originalPreferences.SequenceEqual(File.ReadAllBytes(preferencesPath)))
        {
            throw new InvalidOperationException("Ошибка записи повредила настройки.");
        }

        // With the file unlocked, AlwaysMinimize must hide the window and persist the setting.
        window._isolatedCloseChoice = () =>
        {
            isolatedChoices++;
            return WindowCloseChoice.AlwaysMinimize;
        };
        window.Close();
        if (window.IsVisible
            || !closePreferences.LoadAlwaysMinimizeToTray()
            || !window._alwaysMinimizeToTray
            || isolatedStops != 0)
        {
            throw new InvalidOperationException("Всегда в трей не сохранилось или остановило сеанс.");
        }

        // Once always-minimize is saved, a later close must hide the window without calling the
        // choice delegate at all.
        var choicesBefore = isolatedChoices;
        window.ShowFromTray();
        window.Close();
        if (window.IsVisible || isolatedChoices != choicesBefore || isolatedStops != 0) throw new InvalidOperationException("Сохранённый always снова запросил выбор.");

        // A second window shares closePreferences but gets no profiles. Its choice delegate
        // throws, so the step fails if it prompts instead of using the stored setting.
        var nextIsolatedStops = 0;
        var nextWindow = new MainWindow(false, () =>
        {
            nextIsolatedStops++;
            return Task.CompletedTask;
        })
        {
            _preferences = closePreferences
        };
        nextWindow.InitializeTheme();
        nextWindow.Show();
        nextWindow.InitializeTray();
        nextWindow._isolatedCloseChoice = () => throw new InvalidOperationException("Новый запуск забыл сохранённый always.");
        nextWindow.Close();
        if (nextWindow.IsVisible
            || !nextWindow._alwaysMinimizeToTray
            || nextWindow.AlwaysTrayInput.IsChecked != true
            || nextIsolatedStops != 0)
        {
            throw new InvalidOperationException("Always не восстановлен в новом окне.");
        }

        nextWindow.ShowFromTray();
        // RunContinuationsAsynchronously stops the code after the await from running inside the
        // Closed handler. WaitAsync throws TimeoutException if Closed does not fire within 5
        // seconds.
        var nextClosed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        nextWindow.Closed += (_, _) => nextClosed.TrySetResult();
        nextWindow.RequestExitFromTray();
        await nextClosed.Task.WaitAsync(TimeSpan.FromSeconds(5));
        // An explicit tray exit must stop the session once, even though a close would normally
        // minimize.
        if (nextIsolatedStops != 1) throw new InvalidOperationException("Явный выход не обошёл загруженный always.");

        // With an unsaved draft and Cancel as the confirmation answer, the tray exit must leave
        // the window open, not stop the session and clear _explicitExit.
        window.ShowFromTray();
        window._isolatedProfileConfirmation = () => MessageBoxResult.Cancel;
        window.RequestExitFromTray();
        if (!window.IsVisible || window._closing || isolatedStops != 0 || window._explicitExit)
        {
            throw new InvalidOperationException("Выход из трея обошёл защиту несохранённого черновика или оставил флаг выхода.");
        }

        // Unchecking the box must clear both the stored setting and the in-memory flag straight
        // away.
        window.AlwaysTrayInput.IsChecked = false;
        if (closePreferences.LoadAlwaysMinimizeToTray() || window._alwaysMinimizeToTray) throw new InvalidOperationException("Флажок не вернул выбор действия при закрытии.");

        // With the tray disposed, MinimizeOnce must not hide the window, because nothing could
        // restore it.
        window.DisposeTray();
        window._isolatedCloseChoice = () => WindowCloseChoice.MinimizeOnce;
        window.Close();
        if (!window.IsVisible || isolatedStops != 0) throw new InvalidOperationException("Окно скрыто при недоступном трее.");

        // Answering No to the draft confirmation lets the final exit go ahead; the dialog checks
        // run first, while this window can still be their owner.
        window._isolatedProfileConfirmation = () => MessageBoxResult.No;
        var dialogImages = RunCloseDialogChecks(window, directory);

        // Exercise the real combined close path to retain an exact isolated stop count.
        var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        window.Closed += (_, _) => closed.TrySetResult();
        window.RequestExitFromTray();
        await closed.Task.WaitAsync(TimeSpan.FromSeconds(5));
        // The real exit must produce exactly one stop and leave the window disposed.
        if (isolatedStops != 1 || !window._disposed) throw new InvalidOperationException("Явный выход не завершил одну остановку.");
        return new
        {
            MinimizeOnce = true,
            CanMinimize = true,
            Close = true,
            AlwaysMinimize = true,
            SavedAlways = true,
            LoadedAlways = true,
            ClosedWithoutSaving = true,
            CancelPreservedState = true,
            TrayExitClosed = true,
            ExplicitNextState = true,
            NextInstanceRestored = true,
            NextInstanceExplicitExit = true,
            IsolatedExit = true,
            DialogImages = dialogImages,
            IsolatedStops = isolatedStops
        };
    }

    /// <summary>
    /// For each WindowCloseChoice value, opens a modal dialog with tray actions enabled. In its
    /// Loaded handler it posts work through BeginInvoke, so the work runs once the dialog is up,
    /// and raises Click on that choice's button. ShowDialog blocks until the dialog closes, so the
    /// check after it reads the final Choice.
    /// </summary>
    private static object RunCloseDialogChecks(
        Window owner,
        string directory)
    {
        foreach (var choice in Enum.GetValues<WindowCloseChoice>())
        {
            var dialog = new CloseChoiceDialog(true) { Owner = owner };
            dialog.Loaded += (_, _) => dialog.Dispatcher.BeginInvoke(() =>
            {
                if (choice == WindowCloseChoice.Cancel)
                {
                    // Only on the Cancel pass, saves PNG snapshots of the dialog in the light and
                    // dark themes, then restores the light theme.
                    foreach (var darkTheme in new[] { false, true })
                    {
                        ApplyTheme(darkTheme);
                        RenderFeatureImage(dialog, directory, $"close-choice-{(darkTheme ? "dark" : "light")}.png");
                    }

                    ApplyTheme(false);
                }

                dialog.Buttons[choice].RaiseEvent(new(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            });
            dialog.ShowDialog();
            if (dialog.Choice != choice) throw new InvalidOperationException("Кнопка диалога закрытия выбрала другое действие.");
        }

        // A dialog created with false must disable both tray buttons; a synthetic PreviewKeyDown
        // for Escape must then close it with Cancel. FromVisual is non-null here because the
        // dialog is already loaded.
        var escape = new CloseChoiceDialog(false) { Owner = owner };
        escape.Loaded += (_, _) => escape.Dispatcher.BeginInvoke(() =>
        {
            if (escape.Buttons[WindowCloseChoice.MinimizeOnce].IsEnabled ||
                escape.Buttons[WindowCloseChoice.AlwaysMinimize].IsEnabled)
            {
                throw new InvalidOperationException("Диалог разрешает недоступный трей.");
            }

            escape.RaiseEvent(new System.Windows.Input.KeyEventArgs(
                System.Windows.Input.Keyboard.PrimaryDevice,
                PresentationSource.FromVisual(escape)!,
                0,
                System.Windows.Input.Key.Escape)
            {
                RoutedEvent = System.Windows.Input.Keyboard.PreviewKeyDownEvent
            });
        });
        escape.ShowDialog();
        if (escape.Choice != WindowCloseChoice.Cancel) throw new InvalidOperationException("Escape не отменил закрытие.");
        return new { Buttons = true, ThemeImages = true, Escape = true };
    }

    private static ImageSource? CountryFlag(CountryInfo? country)
    {
        if (country is null) return null;
        var assemblyName = typeof(App).Assembly.GetName().Name;
        return new BitmapImage(new Uri(
            $"pack://application:,,,/{assemblyName};component/{country.FlagAssetPath}",
            UriKind.Absolute));
    }

    /// <summary>
    /// Rebuilds the home list as ProfileChoice entries, with "Страна не указана" for unknown
    /// country codes. _syncingHome makes OnHomeProfileSelected ignore the selection events raised
    /// here, and finally resets it even if building fails. If no entry has the selected id, for
    /// example Guid.Empty, the selection becomes null.
    /// </summary>
    private void SyncHomeProfiles(IReadOnlyList<ProxyProfile> profiles, Guid selected)
    {
        _syncingHome = true;
        try
        {
            var entries = profiles.Select(profile =>
            {
                var country = CountryCatalog.Find(profile.CountryCode);
                return new ProfileChoice(
                    profile.Id,
                    profile.Name,
                    country?.RussianName ?? "Страна не указана",
                    CountryFlag(country));
            }).ToArray();
            HomeProfileInput.ItemsSource = entries;
            HomeProfileInput.SelectedItem = entries.FirstOrDefault(x => x.Id == selected);
        }
        finally
        {
            _syncingHome = false;
        }
    }

    /// <summary>
    /// Ignores events raised by syncing or profile loading, and re-selecting the current profile.
    /// Otherwise it forwards the choice to ProfileInput, then rebuilds the home list from whatever
    /// _profile is after that assignment, so the home picker shows the profile that is actually
    /// current.
    /// </summary>
    private void OnHomeProfileSelected(object sender, SelectionChangedEventArgs e)
    {
        if (_syncingHome || _loadingProfile ||
            HomeProfileInput.SelectedItem is not ProfileChoice selected || selected.Id == _profile?.Id)
        {
            return;
        }

        var profiles = ((IEnumerable<ProxyProfile>)ProfileInput.ItemsSource).ToList();
        ProfileInput.SelectedItem = profiles.FirstOrDefault(x => x.Id == selected.Id);
        SyncHomeProfiles(((IEnumerable<ProxyProfile>)ProfileInput.ItemsSource).ToList(), _profile?.Id ?? Guid.Empty);
    }

    /// <summary>
    /// The view wraps a copy of the catalog so filtering changes only what is shown. AddHandler
    /// catches TextChanged bubbling up from the combo box's editable text box.
    /// </summary>
    private void InitializeCountryPicker()
    {
        _countriesView = new(CountryCatalog.All.ToList());
        CountryInput.ItemsSource = _countriesView;
        CountryInput.AddHandler(
            TextBoxBase.TextChangedEvent,
            new System.Windows.Controls.TextChangedEventHandler(OnCountrySearchChanged));
    }

    /// <summary>
    /// Clears any search filter first so the matching country is in the view and can be selected. A
    /// null or unknown code gives no selection and empty text. _editingCountry stops the text and
    /// selection handlers from treating this as a user edit.
    /// </summary>
    private void ApplyCountryInput(string? countryCode)
    {
        _editingCountry = true;
        try
        {
            _countriesView!.Filter = null;
            CountryInput.SelectedItem = CountryCatalog.Find(countryCode);
            CountryInput.Text = CountryCatalog.Find(countryCode)?.RussianName ?? "";
        }
        finally { _editingCountry = false; }
    }

    /// <summary>
    /// Filters the list as the user types, preferring the text of the TextBox that raised the
    /// event. The query matches, case-insensitively, as a substring of the Russian name, English
    /// name or code; an empty query matches every country. Selection is cleared before and after
    /// setting the filter, and the typed text is written back afterwards. The drop-down opens only
    /// while the field has keyboard focus. OnSettingEdited runs after the flag is cleared.
    /// </summary>
    private void OnCountrySearchChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (_editingCountry || _loadingProfile || _countriesView is null) return;
        var text = e.OriginalSource is TextBox source ? source.Text : CountryInput.Text;
        _editingCountry = true;
        try
        {
            var query = text.Trim();
            CountryInput.SelectedItem = null;
            _countriesView.Filter = item => item is CountryInfo c &&
                (c.RussianName.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                 c.EnglishName.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                 c.Code.Contains(query, StringComparison.OrdinalIgnoreCase));
            CountryInput.SelectedItem = null;
            CountryInput.Text = text;
            CountryInput.IsDropDownOpen = CountryInput.IsKeyboardFocusWithin;
        }
        finally
        {
            _editingCountry = false;
        }
        OnSettingEdited(sender, e);
    }

    /// <summary>
    /// A real selection writes the country's Russian name into both the combo box and its template
    /// text box, so the two show the same text.
    /// </summary>
    private void OnCountrySelected(object sender, SelectionChangedEventArgs e)
    {
        if (_editingCountry || _loadingProfile) return;
        if (CountryInput.SelectedItem is CountryInfo country) CommitCountryDisplay(country);
        OnSettingEdited(sender, e);
    }

    private void CommitCountryDisplay(CountryInfo country)
    {
        _editingCountry = true;
        try
        {
            CountryInput.Text = country.RussianName;
            if (CountryInput.Template.FindName("PART_EditableTextBox", CountryInput) is TextBox editableTextBox)
                editableTextBox.Text = country.RussianName;
        }
        finally
        {
            _editingCountry = false;
        }
    }

    /// <summary>
    /// Needs an exact, case-insensitive match on a name or code. Blank text gives an empty code,
    /// while partial or unknown text, such as a search fragment, throws a UserVisibleException
    /// asking the user to pick a country or clear the field.
    /// </summary>
    private string ReadCountryCode()
    {
        var text = CountryInput.Text.Trim();
        if (text.Length == 0) return "";
        var match = CountryCatalog.All.FirstOrDefault(x =>
            x.RussianName.Equals(text, StringComparison.OrdinalIgnoreCase) ||
            x.EnglishName.Equals(text, StringComparison.OrdinalIgnoreCase) ||
            x.Code.Equals(text, StringComparison.OrdinalIgnoreCase))?.Code;
        return match ?? throw new UserVisibleException("Выберите страну из списка или очистите поле.");
    }
    /// <summary>
    /// Runs the automatic lookup at most once and skips it in layout checks and isolated runs.
    /// </summary>
    private async void OnInitialGeoLookup(object sender, RoutedEventArgs e)
    {
        if (_geoStartupRequested || _layoutCheck || _isolatedStop is not null) return;
        _geoStartupRequested = true;
        await RefreshClientCountryAsync();
    }

    private async void OnRefreshGeo(object sender, RoutedEventArgs e)
    {
        await RefreshClientCountryAsync();
    }

    private Task RefreshClientCountryAsync()
    {
        return RefreshClientCountryCoreAsync();
    }

    /// <summary>
    /// _geoInProgress prevents overlapping lookups while the button is disabled. The window may
    /// close during the await, so the state is checked again before controls are updated.
    /// Cancellation is swallowed, but other exceptions reach the async void callers. The finally
    /// block runs on every return, and re-enables the button only while the window is open.
    /// </summary>
    private async Task RefreshClientCountryCoreAsync()
    {
        if (_geoInProgress || _closing || _disposed) return;
        // Layout and isolated check runs make no network request and say so instead.
        if (_layoutCheck || _isolatedStop is not null)
        {
            ClientGeoText.Text = "Изолированная проверка: страна клиента не запрашивается.";
            return;
        }
        _geoInProgress = true;
        RefreshGeoButton.IsEnabled = false;
        ClientGeoText.Text = "Определяем страну клиента…";
        try
        {
            using var lookup = new GeoCountryService();
            _clientCountry = await lookup.GetClientCountryAsync(_geoCancellation.Token);
            if (_disposed || _closing) return;
            ClientGeoText.Text = _clientCountry is null
                ? "Страна клиента не определена."
                : $"Клиент: {_clientCountry.RussianName}";
            UpdateRouteMap();
        }
        catch (OperationCanceledException) { }
        finally
        {
            _geoInProgress = false;
            if (!_disposed) RefreshGeoButton.IsEnabled = !_closing;
        }
    }

    /// <summary>
    /// Projects latitude and longitude linearly onto a 460×220 map: lat 0, lon 0 maps to (230,
    /// 110), and lat 90, lon −180 maps to (0, 0). It returns null for missing, non-finite or
    /// out-of-range coordinates.
    /// </summary>
    private static Point? MapCoordinate(CountryInfo? country)
    {
        if (country?.Latitude is not { } lat || country.Longitude is not { } lon ||
            !double.IsFinite(lat) || !double.IsFinite(lon) ||
            lat < -90 || lat > 90 || lon < -180 || lon > 180) return null;
        return new((lon + 180) / 360 * 460, (90 - lat) / 180 * 220);
    }

    /// <summary>
    /// Returns while the named elements are not yet created. Below 600 pixels of height it hides
    /// the subtitle and shrinks the padding, margins and map height.
    /// </summary>
    private void UpdateHomeLayout()
    {
        if (HeroCard is null) return;
        var compact = ActualHeight < 600;
        HomeSubtitle.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
        HomeHeading.Margin = compact ? new(0, 0, 0, 12) : new(0, 0, 0, 5);
        HeroCard.Padding = new(compact ? 16 : 24);
        HeroCard.Margin = new(0, 0, 0, compact ? 12 : 18);
        HeroGrid.MinHeight = compact ? 110 : 200;
        MapView.Height = compact ? 110 : 175;
        HomeChoiceCard.Padding = new(compact ? 16 : 24);
        RouteMapText.Margin = new(2, 0, 2, compact ? 12 : 18);
    }

    /// <summary>
    /// Places the markers 6 pixels up and left of the projected points, and hides any marker
    /// without coordinates. The curve's control point sits at the middle X and is raised above the
    /// higher endpoint by min(55, |dx|/3 + 12), but never above Y 3. For example, start (100,80)
    /// and end (400,60) give lift 55 and control point (250,5). The caption names the endpoint that
    /// is missing.
    /// </summary>
    private void UpdateRouteMap()
    {
        if (RouteMapPath is null) return;
        var proxy = CountryCatalog.Find(_profile?.CountryCode);
        var client = MapCoordinate(_clientCountry);
        var exit = MapCoordinate(proxy);
        ClientMapPoint.Visibility = client is null ? Visibility.Collapsed : Visibility.Visible;
        ProxyMapPoint.Visibility = exit is null ? Visibility.Collapsed : Visibility.Visible;
        if (client is { } clientPoint)
        {
            Canvas.SetLeft(ClientMapPoint, clientPoint.X - 6);
            Canvas.SetTop(ClientMapPoint, clientPoint.Y - 6);
        }
        if (exit is { } exitPoint)
        {
            Canvas.SetLeft(ProxyMapPoint, exitPoint.X - 6);
            Canvas.SetTop(ProxyMapPoint, exitPoint.Y - 6);
        }
        RouteMapPath.Visibility = client is not null && exit is not null
            ? Visibility.Visible : Visibility.Collapsed;
        RouteMapPath.Data = null;
        if (client is { } start && exit is { } end)
        {
            var distance = Math.Abs(end.X - start.X);
            var control = new Point((start.X + end.X) / 2,
                Math.Max(3, Math.Min(start.Y, end.Y) - Math.Min(55, distance / 3 + 12)));
            RouteMapPath.Data = new PathGeometry([new PathFigure(start,
                [new QuadraticBezierSegment(control, end, true)], false)]);
        }
        RouteMapText.Text = client is not null && exit is not null
            ? $"Схема: {_clientCountry!.RussianName} → {proxy!.RussianName} · приблизительно, не статус подключения."
            : client is null
                ? _clientCountry is null
                    ? "Страна клиента не определена: маршрут на схеме не показан."
                    : "Координаты страны клиента недоступны: маршрут на схеме не показан."
                : "Страна прокси не указана или координаты недоступны: маршрут на схеме не показан.";
    }

    /// <summary>
    /// UpdateLayout makes ActualWidth and ActualHeight current before rendering. At 96 DPI one
    /// pixel equals one layout unit, and the sizes are rounded up. File.Create overwrites any
    /// existing file.
    /// </summary>
    private static void RenderFeatureImage(Window window, string directory, string filename)
    {
        window.UpdateLayout();
        var bitmap = new RenderTargetBitmap(
            (int)Math.Ceiling(window.ActualWidth),
            (int)Math.Ceiling(window.ActualHeight),
            96,
            96,
            PixelFormats.Pbgra32);
        bitmap.Render(window);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = File.Create(Path.Combine(directory, filename));
        encoder.Save(stream);
    }

    /// <summary>
    /// Posts the refresh to the dispatcher and checks _disposed again when it runs, since the
    /// window may be disposed by then.
    /// </summary>
    private void OnExitIpChanged()
    {
        if (_disposed || Dispatcher.HasShutdownStarted) return;
        Dispatcher.BeginInvoke(() =>
        {
            if (!_disposed) RefreshExitIp();
        });
    }

    private void RefreshExitIp()
    {
        // With no session, the status falls back to Unknown.
        ShowExitIp(_session?.ExitIp ?? new ProxyExitIpObservation(ProxyExitIpStatus.Unknown, null));
    }

    /// <summary>
    /// Detected with a null address falls to the default text, as Unknown does.
    /// </summary>
    private void ShowExitIp(ProxyExitIpObservation observation)
    {
        if (ExitIpText is null) return;
        var text = observation.Status switch
        {
            ProxyExitIpStatus.Detecting => "определяем…",
            ProxyExitIpStatus.Detected when observation.Address is not null => observation.Address,
            ProxyExitIpStatus.Failed => "не удалось определить",
            _ => "не определён"
        };
        ExitIpText.Text = "Ваш новый IP: " + text;
    }
}
