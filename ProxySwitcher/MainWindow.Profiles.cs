/*
 * Manages proxy profiles in the main window. Profiles are loaded from a ProfileStore into the
 * selector and form fields, unsaved edits are tracked, the user is asked before leaving a changed
 * profile, and profiles can be saved, created, deleted, imported and exported. LoadProfiles is the
 * shared refresh path that the store operations call afterwards. It sets _loadingProfile around
 * ApplyProfile so that filling the controls is not mistaken for a user edit. ApplyProfile clears
 * the session's exit IP, refills the inputs, reads any saved password and registers credential
 * strings with Diagnostics. The rest covers two self-check routines that drive real windows, the
 * connections grid, the history log, byte formatting and the tray icon.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Net.Http;
using System.Windows.Threading;
using System.Runtime.Versioning;
using System.Globalization;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;
using System.Text.Json;
using ProxySwitcher.Core;

namespace ProxySwitcher;

public partial class MainWindow : Window
{
    /// <summary>
    /// Drives a real window once per theme. It checks that the exit-IP label starts reset, shows a
    /// detecting state, then shows a detected address. The label must fit inside an 800 by 550
    /// window, and the address must be dropped on failure, on a late UI event and on a profile
    /// switch. One PNG per theme is written to directory. Any failed check throws
    /// InvalidOperationException; otherwise an anonymous summary object is returned.
    /// </summary>
    private static async Task<object> RunExitIpFeatureChecksAsync(string directory)
    {
        // The light pass runs first, then the dark pass. ApplyTheme is static and affects the
        // whole application, which is why light is restored after the loop.
        foreach (var dark in new[] { false, true })
        {
            // The size is fixed so that the fit check further down measures this exact size.
            var window = new MainWindow(true) { Width = 800, Height = 550 };
            ApplyTheme(dark);
            window.Show();
            // Last-acknowledged address must never leak to the next query.
            if (window.ExitIpText.Text != "Ваш новый IP: не определён")
            {
                throw new InvalidOperationException("IP выхода не сброшен при запуске.");
            }
            window.ShowExitIp(new(ProxyExitIpStatus.Detecting));
            if (!window.ExitIpText.Text.Contains("определяем…"))
            {
                throw new InvalidOperationException("Отсутствует ожидание IP выхода.");
            }
            window.ShowExitIp(new(ProxyExitIpStatus.Detected, "8.8.4.4"));
            if (window.ExitIpText.Text != "Ваш новый IP: 8.8.4.4")
            {
                throw new InvalidOperationException("IP выхода не показан.");
            }
            // Minimum-width viewport must keep address visible. A wide one-line label is the error case.
            window.UpdateLayout();
            // Scrolling to the end and running layout again puts the label in its final position
            // before TranslatePoint measures it relative to the window.
            window.HomeScroll.ScrollToEnd();
            window.UpdateLayout();
            var point = window.ExitIpText.TranslatePoint(new(), window);
            // The label needs a positive width and must lie wholly inside the window, with one
            // device-independent pixel of tolerance per edge. An extent wider than the viewport by
            // more than 1 means the content overflows horizontally.
            if (window.ExitIpText.ActualWidth <= 0 ||
                point.X < 0 || point.Y < 0 ||
                point.X + window.ExitIpText.ActualWidth > window.ActualWidth + 1 ||
                point.Y + window.ExitIpText.ActualHeight > window.ActualHeight + 1 ||
                window.HomeScroll.ExtentWidth > window.HomeScroll.ViewportWidth + 1)
            {
                throw new InvalidOperationException("IP выхода обрезан на минимальном размере окна.");
            }
            // Renders at 96 DPI using the actual window size truncated to whole pixels. The file
            // is named exit-ip-light.png or exit-ip-dark.png.
            var bitmap = new RenderTargetBitmap((int)window.ActualWidth, (int)window.ActualHeight,
                96, 96, PixelFormats.Pbgra32);
            bitmap.Render(window);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (var stream = File.Create(Path.Combine(directory,
                "exit-ip-" + (dark ? "dark" : "light") + ".png")))
            {
                encoder.Save(stream);
            }
            // A Failed status that follows a detected one must replace the address, not keep it
            // next to the error text.
            window.ShowExitIp(new(ProxyExitIpStatus.Failed));
            if (window.ExitIpText.Text.Contains("8.8.4.4") ||
                !window.ExitIpText.Text.Contains("не удалось определить"))
            {
                throw new InvalidOperationException("Ошибка определения сохранила старый IP.");
            }
            // The display is history-safe when profile/session events race with confirmed switches.
            window.OnExitIpChanged();
            await window.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
            if (window.ExitIpText.Text != "Ваш новый IP: не определён")
            {
                throw new InvalidOperationException("Запоздалое UI-событие восстановило старый IP.");
            }
            window.ShowExitIp(new(ProxyExitIpStatus.Detected, "8.8.4.4"));
            // ApplyProfile clears the session exit IP and refreshes the label, so a detected
            // address must disappear when another profile is applied.
            window.ApplyProfile(ProxyProfile.CreateDefault("Новый прокси"));
            if (window.ExitIpText.Text.Contains("8.8.4.4"))
            {
                throw new InvalidOperationException("Другой профиль сохранил старый IP.");
            }
            window.Close();
        }
        // Restores the light theme so that nothing run after this inherits the dark theme from the
        // last pass.
        ApplyTheme(false);
        return new
        {
            ResetAtStartup = true,
            RefreshHasVisibleCheckingState = true,
            AddressDisplayed = true,
            MinimumWindowFit = true,
            StaleFailureCleared = true
        };
    }

    /// <summary>
    /// Marks the profile as changed when the user edits a field. Edits are ignored while a profile
    /// is being pushed into the controls, during a layout check, or when _isolatedStop is set but
    /// no store exists. The pending-change message is overwritten later by ApplyProfile or by a
    /// successful save.
    /// </summary>
    private void OnSettingEdited(object sender, RoutedEventArgs e)
    {
        if (_loadingProfile || _layoutCheck || (_isolatedStop is not null && _profiles is null))
        {
            return;
        }
        // Only an explicit successful save may mark this clean, so incomplete/started edits remain visible.
        _dirty = true;
        ProfileSaveText.Text = "Есть несохранённые изменения. Они применятся при следующем подключении после сохранения.";
    }

    /// <summary>
    /// Editing is allowed only when the window is not busy, closing or stopping and no session is
    /// running. The comparison with true treats a null session as not running.
    /// </summary>
    private bool CanEditProfile() => !_busy && !_closing && !_stopping &&
        _session?.IsRunning != true;

    /// <summary>
    /// Loads the store and chooses a profile: the selected id, otherwise the collection's
    /// ActiveProfileId, otherwise the first profile. First throws on an empty list, and that is
    /// handled by the catch. Returns true on success. On any failure it shows an in-memory default
    /// profile that is not written to the store, and returns false.
    /// </summary>
    private bool LoadProfiles(Guid? selected = null, Guid? editingRules = null)
    {
        ProfileCollection collection;
        try
        {
            // The store is created on the first call only, so a store assigned beforehand (as the
            // first-run check does) is kept.
            _profiles ??= new ProfileStore();
            collection = _profiles.Load();
            var profile = collection.Profiles.FirstOrDefault(x => x.Id == (selected ?? collection.ActiveProfileId)) ??
                collection.Profiles.First();
            // Raised before ItemsSource and SelectedItem change, so that OnProfileSelected and
            // OnSettingEdited return early while the controls are being filled.
            _loadingProfile = true;
            ProfileInput.ItemsSource = collection.Profiles;
            ProfileInput.SelectedItem = profile;
            SyncHomeProfiles(collection.Profiles, profile.Id);
            _allRules = collection.RuleProfiles;
            ApplyProfile(profile);
            // The rule list keeps the rule set being edited when editingRules is given; otherwise
            // it shows the profile's own RulesProfileId.
            RefreshRuleList(collection, editingRules ?? profile.RulesProfileId);
            _loadingProfile = false;
            // A store warning is shown only on the success path and does not change the true
            // result.
            if (!string.IsNullOrEmpty(collection.Warning))
            {
                StatusText.Text = collection.Warning;
            }
            return true;
        }
        catch (Exception error)
        {
            // Cleared first so that a failure partway through the block above does not leave edit
            // tracking switched off, then raised again around the fallback fill.
            _loadingProfile = false;
            Diagnostics?.Exception("ui.load_profiles", error);
            StatusText.Text = "Профили не прочитаны. Подключение не запущено. Проверьте доступ к папке профиля Windows.";
            _profile = ProxyProfile.CreateDefault("Новый прокси");
            _loadingProfile = true;
            ProfileInput.ItemsSource = new[] { _profile };
            ProfileInput.SelectedItem = _profile;
            SyncHomeProfiles(new[] { _profile }, _profile.Id);
            ApplyProfile(_profile);
            _loadingProfile = false;
            return false;
        }
    }

    /// <summary>
    /// Fills the form from profile and resets the dirty flag. The password box is cleared and
    /// refilled only from the store when HasSavedPassword is set, so a password typed for another
    /// profile never carries over.
    /// </summary>
    private void ApplyProfile(ProxyProfile profile)
    {
        // The last-acknowledged IP is scoped to one profile/session.
        // Switching profiles must not keep the previous address visible.
        _session?.ClearExitIp();
        RefreshExitIp();
        _profile = profile;
        ProfileNameInput.Text = profile.Name;
        ProxyHostInput.Text = profile.Host;
        ApplyCountryInput(profile.CountryCode);
        ApplyProtocolInputs(profile);
        // Invariant culture keeps the port text independent of the user's locale.
        ProxyPortInput.Text = profile.Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
        UsernameInput.Text = profile.Username;
        PasswordInput.Clear();
        RememberPasswordInput.IsChecked = profile.HasSavedPassword;
        // Reset after the fields are assigned, and ProfileSaveText is rewritten below. If those
        // assignments raise OnSettingEdited, the profile still ends up clean with the load message
        // showing.
        _dirty = false;
        // An empty host means a fresh draft. Otherwise the message depends on UseTls.
        ProfileSaveText.Text = profile.Host.Length == 0
            ? "Профиль ещё не настроен. Укажите свой сервер, порт и при необходимости реквизиты, затем сохраните."
            : profile.UseTls
            ? "Профиль загружен. TLS, авторизация и маршрут ещё не проверены."
            : "Профиль загружен. До прокси выбран транспорт без TLS; авторизация и маршрут ещё не проверены.";
        if (profile.HasSavedPassword)
        {
            // A profile that claims a saved password assumes the store exists. On failure, the
            // store's message goes to both text blocks.
            var password = _profiles!.ReadPassword(profile.Id);
            if (password.Success)
            {
                PasswordInput.Password = password.Password ?? "";
            }
            else
            {
                // A migration conflict or other failure must not look like an empty but healthy profile.
                ProfileSaveText.Text = password.Message;
                StatusText.Text = password.Message;
            }
        }
        // Runs after the fields are filled so that the loaded username and password are
        // registered.
        RegisterCredentialValues();
        UpdateDashboard();
    }

    /// <summary>
    /// Registers the username, the password and, when both are non-empty, the Base64 of the UTF-8
    /// text "user:pass", as used by HTTP Basic authentication. For example, user "a" with password
    /// "b" gives "YTpi", so that encoded form is registered too.
    /// </summary>
    private void RegisterCredentialValues()
    {
        Diagnostics?.RegisterSecret(UsernameInput.Text);
        Diagnostics?.RegisterSecret(PasswordInput.Password);
        if (UsernameInput.Text.Length > 0 && PasswordInput.Password.Length > 0)
        {
            Diagnostics?.RegisterSecret(Convert.ToBase64String(
                System.Text.Encoding.UTF8.GetBytes(UsernameInput.Text + ":" + PasswordInput.Password)));
        }
    }

    /// <summary>
    /// A prompt is needed when either the profile fields or the rules have unsaved changes, except
    /// during a layout check.
    /// </summary>
    private bool NeedsProfileConfirmation => (_dirty || _rulesDirty) && !_layoutCheck;

    /// <summary>
    /// Returns true when the caller may leave the current profile. The prompt is skipped when
    /// nothing is changed, or in isolated mode without a confirmation delegate; the delegate
    /// replaces the message box when present. Cancel returns false. No continues without saving.
    /// Yes continues only if the settings can be read and the save succeeds; otherwise the user
    /// stays on the current profile.
    /// </summary>
    private bool ConfirmLeaveProfile()
    {
        if (!NeedsProfileConfirmation || (_isolatedStop is not null && _isolatedProfileConfirmation is null))
        {
            return true;
        }
        var answer = _isolatedProfileConfirmation?.Invoke() ?? MessageBox.Show(this,
            "Сохранить изменения прокси и текущего набора правил?\n\n" +
            "«Нет» — продолжить без сохранения; «Отмена» — остаться в профиле.",
            "Изменения профиля", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        if (answer == MessageBoxResult.Cancel)
        {
            return false;
        }
        return answer == MessageBoxResult.No || (TryReadSettings(out var settings) && SaveProfile(settings));
    }

    /// <summary>
    /// Returns early while loading, when the selection is not a profile, or when the current
    /// profile is selected again.
    /// </summary>
    private void OnProfileSelected(object sender, SelectionChangedEventArgs e)
    {
        if (_loadingProfile || ProfileInput.SelectedItem is not ProxyProfile selected ||
            selected.Id == _profile?.Id)
        {
            return;
        }
        // Captured before anything replaces _profile, so the old selection can be restored.
        var previous = _profile;
        if (!CanEditProfile() || !ConfirmLeaveProfile())
        {
            // The revert is wrapped in _loadingProfile so it does not re-enter this handler's own
            // logic.
            _loadingProfile = true;
            ProfileInput.SelectedItem = previous;
            _loadingProfile = false;
            // Some WPF failure paths can leave the ComboBox control displaying
            // the failed selection after restoring the model. Redraw the control
            // itself so lifecycle cancellation/save cancellation cannot leave
            // the selected name changed while ProfileStore's active profile is
            // unchanged.
            SyncHomeProfiles(ProfileInput.ItemsSource!.Cast<ProxyProfile>().ToList(), previous?.Id ?? Guid.Empty);
            return;
        }
        try
        {
            // The choice is made active in the store first. A false result from LoadProfiles is
            // turned into an IOException so that it takes the same restore path as a thrown error.
            _profiles!.SetActive(selected.Id);
            if (!LoadProfiles(selected.Id))
            {
                throw new IOException();
            }
            StatusText.Text = "Выбран другой профиль. Подключение и проверки не запускались.";
        }
        catch (Exception error)
        {
            _loadingProfile = false;
            Diagnostics?.Exception("ui.select_profile", error);
            _loadingProfile = true;
            ProfileInput.SelectedItem = previous;
            _loadingProfile = false;
            // Keep the rendered ComboBox consistent with the restored model
            // on every failure path after the lifecycle-cancellation re-entry.
            SyncHomeProfiles(ProfileInput.ItemsSource!.Cast<ProxyProfile>().ToList(), previous?.Id ?? Guid.Empty);
            StatusText.Text = "Не удалось выбрать профиль. Проверьте доступ к папке профиля Windows.";
        }
    }

    /// <summary>
    /// Saves the form as the current profile. A new ProxyProfile is built that keeps the existing
    /// Id and RulesProfileId. Validation failures return false with a status message. Exceptions
    /// are logged, and a UserVisibleException message is shown as is. The result is true only after
    /// the store write and the reload both succeed.
    /// </summary>
    private bool SaveProfile(AppSettings settings)
    {
        // Registered before anything can fail, so typed credentials are registered even if the
        // save aborts.
        RegisterCredentialValues();
        try
        {
            if (_profiles is null || _profile is null)
            {
                throw new IOException();
            }
            // Changed rules are saved first; if that fails, the profile itself is not written.
            if (_rulesDirty && !SaveRuleInputs())
            {
                return false;
            }
            var name = ProfileNameInput.Text.Trim();
            // The trimmed name must be non-empty and must not contain control characters.
            if (name.Length == 0 || name.Any(char.IsControl))
            {
                StatusText.Text = "Укажите название профиля без управляющих символов.";
                return false;
            }
            var edited = new ProxyProfile
            {
                Id = _profile.Id,
                Name = name,
                Host = settings.ProxyHost,
                Port = settings.ProxyPort,
                Username = UsernameInput.Text.Trim(),
                CountryCode = ReadCountryCode(),
                Protocol = ReadProtocol(),
                UseTls = ProxyTlsInput.IsChecked == true,
                Settings = settings,
                RulesProfileId = _profile.RulesProfileId
            };
            // The store receives the password and the remember flag. HasSavedPassword on the
            // returned profile selects the final message.
            var saved = _profiles.Save(edited, PasswordInput.Password, RememberPasswordInput.IsChecked == true);
            _profiles.SetActive(saved.Id);
            // LoadProfiles reaches ApplyProfile, which clears the password box and refills it only
            // from the store. The plaintext is captured here and put back, so a password the user
            // chose not to remember stays usable for this run.
            var passwordPlaintext = PasswordInput.Password;
            // Passing _rule?.Id keeps the rules editor on the rule set that was open.
            if (!LoadProfiles(saved.Id, _rule?.Id))
            {
                throw new IOException();
            }
            _loadingProfile = true;
            // Restored under _loadingProfile so that putting the password back is not counted as a
            // new edit.
            PasswordInput.Password = passwordPlaintext;
            _loadingProfile = false;
            // Cleared last, only on full success. The edit handler never clears it.
            _dirty = false;
            ProfileSaveText.Text = saved.HasSavedPassword
                ? "Профиль и пароль сохранены. Пароль защищён текущим пользователем Windows."
                : "Профиль сохранён. Пароль остаётся только в памяти этого запуска.";
            StatusText.Text = "Настройки сохранены. Сетевое подключение не проверено.";
            Diagnostics?.Write("ui.profile_saved", "Профиль сохранён без записи реквизитов в журнал.");
            return true;
        }
        catch (Exception error)
        {
            Diagnostics?.Exception("ui.save_profile", error);
            StatusText.Text = error is UserVisibleException
                ? error.Message
                : "Не удалось сохранить профиль. Проверьте поля и доступ к папке профиля Windows.";
            return false;
        }
    }

    private void OnSaveProfile(object sender, RoutedEventArgs e)
    {
        // The save runs only when editing is allowed and the form settings can be read.
        if (CanEditProfile() && TryReadSettings(out var settings))
        {
            SaveProfile(settings);
        }
    }

    private void OnNewProfile(object sender, RoutedEventArgs e)
    {
        // Unsaved work is settled before a draft replaces it.
        if (!CanEditProfile() || !ConfirmLeaveProfile())
        {
            return;
        }
        try
        {
            var draft = _profiles!.CreateDraft("Новый профиль");
            _profiles.SetActive(draft.Id);
            // A false result means LoadProfiles has already shown its own failure status.
            if (!LoadProfiles(draft.Id)) return;
            StatusText.Text = "Создан новый профиль. Укажите название, сервер и реквизиты; настройте правила.";
        }
        catch (Exception error)
        {
            ProfileOperationFailed("ui.new_profile", error);
        }
    }

    /// <summary>
    /// The profile is deleted after an OK/Cancel prompt. ConfirmLeaveProfile is not used, because
    /// unsaved edits go away with the profile. LoadProfiles without arguments then picks the
    /// store's active profile or the first one.
    /// </summary>
    private void OnDeleteProfile(object sender, RoutedEventArgs e)
    {
        if (!CanEditProfile() || _profile is null)
        {
            return;
        }
        if (MessageBox.Show(this, "Удалить выбранный профиль и его сохранённый пароль? Это действие нельзя отменить.",
            "Удаление профиля", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
        {
            return;
        }
        try
        {
            _profiles!.Delete(_profile.Id);
            if (!LoadProfiles()) return;
            StatusText.Text = "Профиль и сохранённый пароль удалены. Если профилей больше не осталось, открыт пустой профиль для настройки.";
        }
        catch (Exception error)
        {
            ProfileOperationFailed("ui.delete_profile", error);
        }
    }

    /// <summary>
    /// Asks about unsaved changes, lets the user choose one JSON file, imports it, makes it active
    /// and loads it.
    /// </summary>
    private void OnImportProfile(object sender, RoutedEventArgs e)
    {
        if (!CanEditProfile() || !ConfirmLeaveProfile())
        {
            return;
        }
        var dialog = new OpenFileDialog
        {
            Title = "Импорт профиля без реквизитов",
            Filter = "Профиль ProxySwitcher (*.json)|*.json",
            CheckFileExists = true,
            Multiselect = false
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        try
        {
            var imported = _profiles!.ImportFile(dialog.FileName);
            _profiles.SetActive(imported.Id);
            if (!LoadProfiles(imported.Id)) return;
            StatusText.Text = "Профиль импортирован. Введите логин и пароль; подключение не запускалось.";
        }
        catch (Exception error)
        {
            ProfileOperationFailed("ui.import_profile", error);
        }
    }

    private void OnExportProfile(object sender, RoutedEventArgs e)
    {
        // The form is saved first so the exported file matches what is on screen. If reading or
        // saving fails, no dialog opens.
        if (!CanEditProfile() || _profile is null || !TryReadSettings(out var currentSettings) ||
            !SaveProfile(currentSettings))
        {
            return;
        }
        var dialog = new SaveFileDialog
        {
            Title = "Экспорт профиля без логина и пароля",
            Filter = "Профиль ProxySwitcher (*.json)|*.json",
            FileName = "ProxySwitcher-profile.json",
            AddExtension = true,
            DefaultExt = ".json",
            OverwritePrompt = true
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        try
        {
            _profiles!.ExportFile(_profile.Id, dialog.FileName);
            StatusText.Text = "Профиль экспортирован без логина и пароля. Файл содержит сервер и правила, включая пути программ.";
        }
        catch (Exception error)
        {
            ProfileOperationFailed("ui.export_profile", error);
        }
    }

    /// <summary>
    /// Shared failure path for profile actions. It logs under stage, then shows the message of a
    /// UserVisibleException or a generic text.
    /// </summary>
    private void ProfileOperationFailed(string stage, Exception error)
    {
        Diagnostics?.Exception(stage, error);
        StatusText.Text = error is UserVisibleException
            ? error.Message
            : "Не удалось выполнить действие с профилем. Проверьте доступ к файлам и формат профиля.";
    }

    /// <summary>
    /// Checks first-run behaviour against a fresh store. The window receives stub delegates; the
    /// four-argument one counts network starts. The check confirms an empty startup draft, that
    /// connect, check and save are blocked without a server, that a second draft is created, that a
    /// user-entered endpoint survives a save and reload, and that a further draft copies nothing
    /// from it.
    /// </summary>
    private static async Task<object> RunFirstRunProfileChecksAsync(string directory)
    {
        // A new GUID in "N" form gives a folder with no leftover profiles.
        var store = new ProfileStore(Path.Combine(directory, "first-run-profiles-" + Guid.NewGuid().ToString("N")));
        var starts = 0;
        var window = new MainWindow(false,
            () => Task.CompletedTask,
            (_, _, _, _) =>
            {
                starts++;
                return Task.CompletedTask;
            })
        { _profiles = store };
        if (!window.LoadProfiles())
        {
            throw new InvalidOperationException("Первый запуск не открыл пустой профиль.");
        }
        window.Show();
        window.ProxiesNav.IsChecked = true;
        window.UpdateLayout();
        if (window.ProxyHostInput.Text.Length != 0 || window.UsernameInput.Text.Length != 0 ||
            window.PasswordInput.Password.Length != 0 || window.ReadCountryCode().Length != 0 ||
            window.RememberPasswordInput.IsChecked == true || window._profile?.Host != "")
        {
            throw new InvalidOperationException("Новая установка получила предзаполненный сервер, страну или реквизиты.");
        }

        // Exercise real controls on an empty profile. Validation must stop every network operation
        // before the mock runtime can run.
        var profilePath = Path.Combine(store.DirectoryPath, "profiles.json");
        // Snapshot of profiles.json. Identical text after the three actions shows that nothing was
        // saved.
        var before = File.ReadAllText(profilePath);
        window.OnConnect(window, new RoutedEventArgs());
        window.OnCheck(window, new RoutedEventArgs());
        window.OnSaveProfile(window, new RoutedEventArgs());
        if (starts != 0 || window._busy || File.ReadAllText(profilePath) != before)
        {
            throw new InvalidOperationException("Пустой сервер запустил сеть либо был сохранён как готовый профиль.");
        }

        window.OnNewProfile(window, new RoutedEventArgs());
        // Two profiles are expected: the startup draft plus the new one.
        if (window.ProxyHostInput.Text.Length != 0 || window.ReadCountryCode().Length != 0 || store.Load().Profiles.Count != 2)
        {
            throw new InvalidOperationException("Новый профиль восстановил встроенный сервер или не создал пустой черновик.");
        }
        window.ProfileNameInput.Text = "Мой собственный прокси";
        window.ProxyHostInput.Text = "recipient.example";
        window.ProxyPortInput.Text = "9443";
        if (!window.TryReadSettings(out var recipientSettings) || !window.SaveProfile(recipientSettings))
        {
            throw new InvalidOperationException("Получатель не смог сохранить свой собственный сервер.");
        }
        var originalId = window._profile!.Id;
        // Reloading by id from the store shows that the endpoint was persisted, not just left in
        // the controls.
        if (!window.LoadProfiles(originalId) || window.ProxyHostInput.Text != "recipient.example" ||
            window.ProxyPortInput.Text != "9443")
        {
            throw new InvalidOperationException("После загрузки собственный сервер потерян или подменён.");
        }
        window.OnNewProfile(window, new RoutedEventArgs());
        if (window.ProxyHostInput.Text.Length != 0 || window.UsernameInput.Text.Length != 0 || window.PasswordInput.Password.Length != 0)
        {
            throw new InvalidOperationException("Новый черновик скопировал endpoint или реквизиты предыдущего профиля.");
        }

        // RunContinuationsAsynchronously keeps the awaiting code from running inline inside the
        // Closed handler. WaitAsync throws TimeoutException after five seconds.
        var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        window.Closed += (_, _) => closed.TrySetResult();
        window.Close();
        await closed.Task.WaitAsync(TimeSpan.FromSeconds(5));
        return new
        {
            EmptyStartupDraft = true,
            EndpointAndCredentialsAbsent = true,
            ConnectBlockedWithoutEndpoint = true,
            CheckBlockedWithoutEndpoint = true,
            NetworkStarts = starts,
            RecipientEndpointSavedAndReloaded = true,
            RecipientCreatedAnotherEmptyDraft = true
        };
    }

    private void OnBrowseApplication(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Выберите программу для прокси",
            Filter = "Программы (*.exe)|*.exe",
            CheckFileExists = true,
            Multiselect = false
        };
        if (dialog.ShowDialog(this) == true)
        {
            // Appends the chosen executable on a new line. Trailing whitespace is trimmed first,
            // and an empty box receives the path alone.
            ApplicationsInput.Text = (ApplicationsInput.Text.TrimEnd() is { Length: > 0 } text ?
                text + Environment.NewLine : "") + dialog.FileName;
        }
    }

    private void AppendHistory(string text)
    {
        // Entries are stamped with local time only, without the date.
        _history.Enqueue(DateTime.Now.ToString("HH:mm:ss") + "  " + text);
        // Holds at most 200 entries, dropping the oldest. The whole queue is rejoined into the
        // text box on every call.
        while (_history.Count > 200)
        {
            _history.Dequeue();
        }
        DiagnosticHistoryInput.Text = string.Join(Environment.NewLine, _history);
        DiagnosticHistoryInput.ScrollToEnd();
    }

    private void OnConnectionFilterChanged(object sender, RoutedEventArgs e) => RefreshConnections();

    private void RefreshConnections()
    {
        // Does nothing without a session, after disposal, or while the grid control does not exist
        // yet.
        if (_session is null || _disposed || ConnectionsGrid is null)
        {
            return;
        }
        var all = _session.Connections.Snapshot();
        var query = ConnectionFilterInput.Text.Trim();
        // Route codes become display labels; unknown codes pass through unchanged. Times are
        // converted to local time.
        var filtered = FilterConnections(all, RouteFilterInput.SelectedIndex, ActiveOnlyInput.IsChecked == true, query)
            .Select(x => new LiveRow(x.Process, x.Target, x.Route switch
            {
                "nl" => "Прокси", "direct" => "Напрямую", "reject" => "Блокировка", _ => x.Route
            }, x.State, x.StartedUtc.ToLocalTime().ToString("HH:mm:ss"),
                FormatBytes(x.SentBytes), FormatBytes(x.ReceivedBytes), x.Detail))
            .ToList();
        // The selection is restored by position, not by item, and only when that index still
        // exists.
        var selectedIndex = ConnectionsGrid.SelectedIndex;
        ConnectionsGrid.ItemsSource = filtered;
        if (selectedIndex is >= 0 && selectedIndex < filtered.Count)
        {
            ConnectionsGrid.SelectedIndex = selectedIndex;
        }
        // The active count and the total are taken over all entries, while the first number is the
        // filtered count.
        ConnectionSummaryText.Text =
            $"Записей: {filtered.Count} / {all.Count}. Активных: {all.Count(x => x.ClosedUtc is null)}. " +
            $"Сеанс: ↑ {FormatBytes(_session.Connections.UploadedBytes)}  ↓ {FormatBytes(_session.Connections.DownloadedBytes)}. " +
            _session.Connections.Status;
    }

    /// <summary>
    /// Uses binary steps of 1024, and negative values show a dash. For example, 1536 becomes 1536 /
    /// 1024.0 = 1.5, shown as "1.5 КБ". The decimal separator follows the current culture.
    /// </summary>
    private static string FormatBytes(long value) => value switch
    {
        < 0 => "—",
        < 1024 => value + " Б",
        < 1024 * 1024 => (value / 1024.0).ToString("0.0") + " КБ",
        < 1024L * 1024 * 1024 => (value / 1048576.0).ToString("0.0") + " МБ",
        _ => (value / 1073741824.0).ToString("0.00") + " ГБ"
    };

    /// <summary>
    /// Creates a WinForms tray icon with open, disconnect and exit items. Each handler is queued on
    /// the WPF dispatcher instead of running inside the WinForms callback. If setup fails, the
    /// partial icon is disposed and the error is logged, and the window continues without a tray
    /// icon.
    /// </summary>
    private void InitializeTray()
    {
        try
        {
            var menu = new Forms.ContextMenuStrip();
            menu.Items.Add("Открыть ProxySwitcher", null,
                (_, _) => Dispatcher.BeginInvoke(ShowFromTray));
            menu.Items.Add("Отключить", null,
                (_, _) => Dispatcher.BeginInvoke(() => OnStop(this, new RoutedEventArgs())));
            menu.Items.Add("Выход", null, (_, _) => Dispatcher.BeginInvoke(RequestExitFromTray));
            _trayIcon = new Forms.NotifyIcon
            {
                Icon = Drawing.SystemIcons.Shield,
                Text = "ProxySwitcher",
                ContextMenuStrip = menu,
                Visible = true
            };
            _trayIcon.DoubleClick += (_, _) => Dispatcher.BeginInvoke(ShowFromTray);
        }
        catch (Exception error)
        {
            DisposeTray();
            Diagnostics?.Exception("ui.tray", error);
        }
    }

}
