/*
 * Connects the main window to a session controller and an update service, and lets a user action
 * run only when the shared flags _busy, _stopping, _closing and _disposed and the session's
 * IsRunning all allow it. Check and connect run through RunActionAsync, which keeps the
 * cancellation source and the running task so that StopSessionAsync can cancel and await it before
 * it stops the session under _stopGate. Session status events are moved onto the dispatcher and
 * bump _statusVersion, so a failing action can tell whether a status message has already been
 * shown. When the private constructor gets layoutCheck or isolatedStop, it builds a window with no
 * session, broker or tray, and the static check routines use such windows to write JSON results
 * and screenshots into a directory.
 */
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using ProxySwitcher.Core;
using WpfApplication = System.Windows.Application;
using WpfButton = System.Windows.Controls.Button;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfClipboard = System.Windows.Clipboard;
using WpfColor = System.Windows.Media.Color;
using WpfColorConverter = System.Windows.Media.ColorConverter;
using WpfImage = System.Windows.Controls.Image;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WpfLabel = System.Windows.Controls.Label;
using WpfMenuItem = System.Windows.Controls.MenuItem;
using WpfMessageBox = System.Windows.MessageBox;
using WpfProgressBar = System.Windows.Controls.ProgressBar;
using WpfRectangle = System.Windows.Shapes.Rectangle;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfToolTip = System.Windows.Controls.ToolTip;
using WpfUserControl = System.Windows.Controls.UserControl;

namespace ProxySwitcher;

public partial class MainWindow : Window
{
    /// <summary>
    /// Does nothing until all three update controls exist. Without an update service it shows a
    /// NotConfigured observation. It writes a log entry only when the status differs from the last
    /// one logged, so repeated refreshes with the same status log once.
    /// </summary>
    private void RefreshUpdateControls()
    {
        if (_updateStatusText is null || _checkUpdateButton is null || _installUpdateButton is null)
            return;

        var observation = _updates?.Observation
            ?? new UpdateObservation(UpdateStatus.NotConfigured, "Обновления ещё не настроены.");

        if (_updates is not null && _lastLoggedUpdateStatus != observation.Status)
        {
            _lastLoggedUpdateStatus = observation.Status;
            Diagnostics?.Write("updates.state", "Статус: " + observation.Status + (observation.AvailableVersion is null ? "" : "; версия " + observation.AvailableVersion.ToString(3)) + ".");
        }
        ShowUpdateObservation(observation, _updates?.IsBusy == true);
    }

    /// <summary>
    /// A pending _updateNotice takes the place of the observation's message. The home banner needs
    /// both a known version and a status of Available, Installed or NeedsWindowsRestart.
    /// </summary>
    private void ShowUpdateObservation(UpdateObservation observation, bool busy)
    {
        if (_updateStatusText is null || _checkUpdateButton is null || _installUpdateButton is null)
            return;

        _updateStatusText.Text = _updateNotice ?? observation.Message;
        if (_homeUpdateNotice is not null && _homeUpdateText is not null)
        {
            bool homeAvailable = observation.AvailableVersion is not null
                && observation.Status is UpdateStatus.Available or UpdateStatus.Installed or UpdateStatus.NeedsWindowsRestart;
            _homeUpdateNotice.Visibility = homeAvailable ? Visibility.Visible : Visibility.Collapsed;
            _homeUpdateText.Text = homeAvailable ? "Доступно обновление " + observation.AvailableVersion!.ToString(3) : "";
        }
        // The check button is also disabled when updates are not configured. The install button
        // leaves out Installed, even though the banner still shows a version in that state.
        bool canCheck = !_closing && !_disposed && !_installingUpdate && !busy;
        _checkUpdateButton.IsEnabled = canCheck && observation.Status != UpdateStatus.NotConfigured;
        _installUpdateButton.IsEnabled = canCheck
            && observation.AvailableVersion is not null
            && observation.Status is UpdateStatus.Available or UpdateStatus.NeedsWindowsRestart;
    }

    /// <summary>
    /// Refuses to install while the window is closing or disposed, an action or stop is running, or
    /// the session is live. It stores a notice that ShowUpdateObservation then shows instead of the
    /// observation message.
    /// </summary>
    private bool CanInstallUpdate()
    {
        if (_closing || _disposed || _busy || _stopping || _session?.IsRunning == true)
        {
            _updateNotice = "Перед обновлением отключите прокси и дождитесь завершения текущего действия.";
            RefreshUpdateControls();
            return false;
        }
        return true;
    }

    /// <summary>
    /// Null when the current application is not App. Every caller uses ?., so logging is skipped
    /// quietly in that case.
    /// </summary>
    private DiagnosticLog? Diagnostics =>
        (WpfApplication.Current as App)?.Diagnostics;

    public MainWindow()
        : this(layoutCheck: false)
    {
    }

    /// <summary>
    /// Returns false when the window has no session, which is the case for layout-check and
    /// isolated windows because their constructor returns before creating one.
    /// </summary>
    internal bool ReportApplicationFailure()
    {
        if (_session is null)
            return false;
        _session.ReportApplicationFailure();
        return true;
    }

    /// <summary>
    /// layoutCheck and isolatedStop turn off profile loading, sizing, the broker, the session, the
    /// timer, the tray and power events. isolatedConnect replaces only the session's connect call
    /// in OnConnect.
    /// </summary>
    private MainWindow(
        bool layoutCheck,
        Func<Task>? isolatedStop = null,
        Func<AppSettings, string, string, CancellationToken, Task>? isolatedConnect = null)
    {
        _layoutCheck = layoutCheck;
        _isolatedStop = isolatedStop;
        _isolatedConnect = isolatedConnect;
        InitializeComponent();
        InitializeUpdates();
        InitializeCountryPicker();
        // The exit IP reads "not determined" from the start, also in windows that load no profile.
        RefreshExitIp();
        SizeChanged += (_, _) => UpdateHomeLayout();
        // Check windows use ApplyTheme(false) instead of InitializeTheme, so their look does not
        // depend on the user's theme choice.
        if (layoutCheck || isolatedStop is not null)
            ApplyTheme(false);
        else
            InitializeTheme();
        Title = "ProxySwitcher " + typeof(App).Assembly.GetName().Version?.ToString(3);
        LogLocationText.Text = Diagnostics?.IsAvailable == true
            ? "Журналы: " + Path.GetDirectoryName(Diagnostics.CurrentFilePath)
            : "Журнал недоступен: проверьте доступ к папке профиля Windows.";
        // Check windows stop here, so _session, _broker and the tray stay unset, and stop, connect
        // and status paths have to handle null.
        if (layoutCheck || isolatedStop is not null)
            return;
        // Fits the window inside the work area with a 32 px margin, but never below the minimum
        // size. For example, Width 1120, MinWidth 800 and a work area 1000 wide give min(1120,
        // max(800, 968)) = 968.
        Width = Math.Min(Width, Math.Max(MinWidth, SystemParameters.WorkArea.Width - 32));
        Height = Math.Min(Height, Math.Max(MinHeight, SystemParameters.WorkArea.Height - 32));
        LoadProfiles();
        Loaded += OnInitialGeoLookup;
        // The elevated network component starts with the window; a connect made before it is
        // ready is refused at once.
        _broker = new AppLifetimePortableEngineBroker(ct => PortableBroker.LaunchAsync(ct));
        // The broker's initialization is not awaited. Until it finishes, the broker is not ready,
        // and a connect made in that time is refused.
        _ = _broker.InitializeAsync();
        _session = new SessionController(RuntimePaths.EnginePath, Diagnostics, _broker);
        _session.StatusChanged += OnSessionStatus;
        _session.ExitIpChanged += OnExitIpChanged;
        _connectionTimer.Tick += (_, _) => RefreshConnections();
        _connectionTimer.Start();
        InitializeTray();
        SystemEvents.PowerModeChanged += OnPowerModeChanged;
        // Records that the static SystemEvents handler is attached; a static event keeps the
        // window reachable until the handler is removed.
        _powerEventsSubscribed = true;
        Diagnostics?.Write("ui.ready", "Главное окно готово.");
    }

    /// <summary>
    /// Status events can be raised off the UI thread, so the update is posted to the dispatcher.
    /// _disposed is checked again inside because the window may be disposed between posting and
    /// running.
    /// </summary>
    private void OnSessionStatus(string text)
    {
        if (_disposed || Dispatcher.HasShutdownStarted)
            return;
        _ = Dispatcher.BeginInvoke(() =>
        {
            if (_disposed)
                return;
            // Bumping the version tells RunActionAsync that the session has already reported a
            // status during the current action.
            _statusVersion++;
            StatusText.Text = text;
            AppendHistory(text);
            RefreshControls();
        });
    }

    /// <summary>
    /// Works out every enabled state from the flags again on each call, so callers only change
    /// flags and then call this. Inputs are enabled only while nothing is running, stopping or
    /// closing.
    /// </summary>
    private void RefreshControls()
    {
        bool running = _session?.IsRunning == true;
        bool enabled = !_busy && !running && !_closing && !_stopping;
        SettingsPanel.IsEnabled = enabled;
        RulesPanel.IsEnabled = enabled;
        RefreshLibrary();
        CheckButton.IsEnabled = enabled;
        UpdateDashboard();
        HomeProfileInput.IsEnabled = enabled;
        ProxyAllPcInput.IsEnabled = enabled;
        RefreshRoutingMode();
        RefreshExitIp();
        RefreshUpdateControls();
    }

    /// <summary>
    /// Builds a fresh AppSettings from the inputs. Any ArgumentException from validation, including
    /// a port such as "70000" or "abc", shows one shared message, and any other exception shows a
    /// different one. When TryReadRuleInputs fails, this method returns false without setting a
    /// message of its own.
    /// </summary>
    private bool TryReadSettings(out AppSettings settings)
    {
        settings = new AppSettings();
        try
        {
            settings.ProxyProtocol = ReadProtocol();
            settings.ProxyUseTls = ProxyTlsInput.IsChecked == true;
            ProxyProtocolRules.Validate(settings.ProxyProtocol, settings.ProxyUseTls);
            settings.ProxyHost = ConfigBuilder.ValidateProxyHost(ProxyHostInput.Text.Trim());
            if (!int.TryParse(ProxyPortInput.Text, out int port) || port < 1 || port > 65535)
                throw new ArgumentException("Порт должен быть от 1 до 65535.");
            settings.ProxyPort = port;
            if (!TryReadRuleInputs(out var rules))
                return false;
            settings.TelegramEnabled = rules.TelegramEnabled;
            settings.TelegramPath = rules.TelegramPath;
            settings.ProxyApplications = rules.ProxyApplications;
            settings.Domains = rules.Domains;
            // The whole-PC choice comes from the _proxyAllPc field, not from a control.
            settings.ProxyAllPc = _proxyAllPc;
            return true;
        }
        catch (ArgumentException)
        {
            StatusText.Text = "Проверьте сервер и порт, список сайтов и приложений. Сайты: домен или HTTP(S)-URL. Приложения: имя .exe или полный путь без параметров и масок.";
            return false;
        }
        catch
        {
            StatusText.Text = "Не удалось прочитать настройки. Проверьте путь Telegram и список сайтов.";
            return false;
        }
    }

    /// <summary>
    /// For SOCKS4, any username is accepted but the password must be empty, and a failure here sets
    /// no status text. For other protocols, both fields must be empty or both filled, and a
    /// username made only of whitespace counts as missing.
    /// </summary>
    private bool AreCredentialsValid()
    {
        if (ReadProtocol() == ProxyProtocol.Socks4)
            return PasswordInput.Password.Length == 0;
        if (UsernameInput.Text.Length == 0 && PasswordInput.Password.Length == 0)
            return true;
        if (string.IsNullOrWhiteSpace(UsernameInput.Text) || PasswordInput.Password.Length == 0)
        {
            StatusText.Text = "Введите логин и пароль вместе либо оставьте оба поля пустыми для подключения без авторизации.";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Does not save the profile. The username is trimmed and the password is passed unchanged, as
    /// in OnConnect.
    /// </summary>
    private async void OnCheck(object sender, RoutedEventArgs e)
    {
        if (_busy || _stopping || _closing || _session?.IsRunning == true || !TryReadSettings(out var settings) || !AreCredentialsValid())
            return;
        RegisterCredentialValues();
        Diagnostics?.Write("ui.check", "Пользователь запустил проверку подключения.");
        await RunActionAsync(token =>
        {
            _session!.ConfigureProxy(ProxyEndpoint.Create(settings.ProxyHost, settings.ProxyPort, settings.ProxyProtocol, settings.ProxyUseTls));
            return _session.CheckAsync(UsernameInput.Text.Trim(), PasswordInput.Password, token);
        });
    }

    /// <summary>
    /// The profile is saved before the credentials are checked. The settings are then re-read from
    /// the saved profile, and _proxyAllPc is applied to that copy again before connecting.
    /// </summary>
    private async void OnConnect(object sender, RoutedEventArgs e)
    {
        if (_busy || _stopping || _closing || _session?.IsRunning == true || !TryReadSettings(out var settings))
            return;
        RegisterCredentialValues();
        Diagnostics?.Write("ui.connect", "Пользователь нажал «Подключить».");
        if (!SaveProfile(settings))
            return;
        if (!AreCredentialsValid())
            return;
        settings = _profile!.Settings;
        settings.ProxyAllPc = _proxyAllPc;
        if (_isolatedConnect is not null)
        {
            // An isolated connect replaces ConfigureProxy and ConnectAsync completely.
            await RunActionAsync(token => _isolatedConnect(settings, UsernameInput.Text.Trim(), PasswordInput.Password, token));
        }
        else
        {
            await RunActionAsync(token =>
            {
                _session!.ConfigureProxy(ProxyEndpoint.Create(settings.ProxyHost, settings.ProxyPort, settings.ProxyProtocol, settings.ProxyUseTls));
                return _session.ConnectAsync(settings, UsernameInput.Text.Trim(), PasswordInput.Password, token);
            });
        }
    }

    /// <summary>
    /// Holds _busy for the whole action and keeps the task and its cancellation source where
    /// StopSessionAsync can find them. action is called inside try, so a synchronous throw is
    /// handled like a faulted task.
    /// </summary>
    private async Task RunActionAsync(Func<CancellationToken, Task> action)
    {
        _busy = true;
        _actionCancellation = new CancellationTokenSource();
        int initialStatusVersion = _statusVersion;
        RefreshControls();
        try
        {
            _activeAction = action(_actionCancellation.Token);
            await _activeAction;
        }
        catch (OperationCanceledException)
        {
            StatusText.Text = "Действие отменено. Повторное подключение выполняется только вручную.";
        }
        catch (Exception exception)
        {
            Diagnostics?.Exception("ui.action", exception);
            // The generic failure text is shown only if no session status came in during the
            // action. For example, if the version was 5 at the start and a status event made it 6,
            // the session's own message stays.
            if (_statusVersion == initialStatusVersion)
                StatusText.Text = "Не удалось завершить действие. Проверьте подключение к сети, логин и пароль; не повторяйте запросы часто.";
        }
        finally
        {
            // Clearing these before _busy is reset means a later stop finds no stale task or
            // disposed token source.
            _activeAction = null;
            _actionCancellation.Dispose();
            _actionCancellation = null;
            _busy = false;
            RefreshControls();
        }
    }

    private async void OnStop(object sender, RoutedEventArgs e)
    {
        Diagnostics?.Write("ui.stop", "Пользователь запросил остановку.");
        await StopSessionAsync("Отключено. Выбранные приложения могут подключаться напрямую. Автоматического повторного подключения нет.");
    }

    /// <summary>
    /// An isolated stop skips all the gating. Otherwise _stopGate lets only one stop run at a time,
    /// so a stop button press and a power event are handled one after the other. It returns false
    /// only when the session's StopAsync throws.
    /// </summary>
    private async Task<bool> StopSessionAsync(string message)
    {
        if (_isolatedStop is not null)
        {
            await _isolatedStop();
            return true;
        }
        if (_session is null || _disposed)
            return true;
        await _stopGate.WaitAsync();
        try
        {
            // Checked again after the wait, because the window may have been disposed while this
            // call was queued. The finally block still releases the gate.
            if (_disposed)
                return true;
            _stopping = true;
            // Cancels the running check or connect and waits for it to finish, ignoring its
            // exceptions, so StopAsync never runs at the same time as an action.
            _actionCancellation?.Cancel();
            RefreshControls();
            var activeAction = _activeAction;
            if (activeAction is not null)
            {
                try { await activeAction; } catch { }
            }
            // _busy is set again for the stop itself, so the controls stay disabled while the
            // session shuts down.
            _busy = true;
            RefreshControls();
            try
            {
                await _session.StopAsync();
                StatusText.Text = message;
                return true;
            }
            catch (Exception exception)
            {
                Diagnostics?.Exception("ui.stop", exception);
                StatusText.Text = "Не удалось подтвердить остановку ядра. Закройте приложение и проверьте сетевые адаптеры Windows перед повторным подключением.";
                return false;
            }
        }
        finally
        {
            _busy = false;
            _stopping = false;
            _stopGate.Release();
            RefreshControls();
        }
    }

    /// <summary>
    /// Only sleep and wake are acted on, and both stop the session. The stop is posted to the
    /// dispatcher because SystemEvents can raise this event off the UI thread.
    /// </summary>
    private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
    {
        if (e.Mode != PowerModes.Suspend && e.Mode != PowerModes.Resume)
            return;
        Diagnostics?.Write("ui.power", e.Mode == PowerModes.Suspend
            ? "Windows переходит в сон."
            : "Windows вышла из сна.");
        _ = Dispatcher.BeginInvoke(async () =>
        {
            if (_closing || _disposed)
                return;
            await StopSessionAsync(
                "Сеанс остановлен после сна. Выбранные приложения могут подключаться напрямую. Закройте их; для продолжения нажмите «Подключить» вручную.");
        });
    }

    /// <summary>
    /// A missing log or log folder is turned into an exception, so every failure, including a
    /// failed shell launch, ends in the same catch and the same status message.
    /// </summary>
    private void OnOpenLogs(object sender, RoutedEventArgs e)
    {
        try
        {
            var log = Diagnostics;
            if (log is null || string.IsNullOrEmpty(log.CurrentFilePath))
                throw new IOException();
            var directory = Path.GetDirectoryName(log.CurrentFilePath);
            if (!Directory.Exists(directory))
                throw new DirectoryNotFoundException();
            // UseShellExecute opens the folder path with the shell's default handler.
            Process.Start(new ProcessStartInfo(directory) { UseShellExecute = true });
            log.Write("ui.open_logs", "Пользователь открыл папку журналов.");
        }
        catch (Exception exception)
        {
            Diagnostics?.Exception("ui.open_logs", exception);
            StatusText.Text = "Не удалось открыть папку журналов. Её адрес указан ниже; проверьте доступ к папке профиля Windows.";
        }
    }

    /// <summary>
    /// Copies a plain-text snapshot that holds the version, the UTC time in round-trip "O" format,
    /// the PID, the busy, stopping and running flags, and the log paths. No credentials are
    /// included.
    /// </summary>
    private void OnCopyDiagnostics(object sender, RoutedEventArgs e)
    {
        try
        {
            var text = new StringBuilder()
                .AppendLine("ProxySwitcher " + typeof(App).Assembly.GetName().Version)
                .AppendLine("Время UTC: " + DateTimeOffset.UtcNow.ToString("O"))
                .AppendLine("PID: " + Environment.ProcessId.ToString())
                .AppendLine("Состояние: " + StatusText.Text)
                .AppendLine("Процесс ядра запущен: " + (_session?.IsRunning == true ? "да" : "нет"))
                .AppendLine("Действие выполняется: " + (_busy ? "да" : "нет"))
                .AppendLine("Остановка: " + (_stopping ? "да" : "нет"))
                .AppendLine("Журнал: " + (Diagnostics?.CurrentFilePath ?? "недоступен"))
                .AppendLine("Снимок состояния: " + (Diagnostics?.StatePath ?? "недоступен"))
                .ToString();
            // Setting the clipboard can throw while another process holds the clipboard, and the
            // catch below turns that into a status message.
            WpfClipboard.SetText(text);
            Diagnostics?.Write("ui.copy_diagnostics", "Пользователь скопировал состояние и пути к журналам без реквизитов.");
        }
        catch (Exception exception)
        {
            Diagnostics?.Exception("ui.copy_diagnostics", exception);
            StatusText.Text = "Не удалось скопировать диагностику: буфер обмена занят. Повторите действие вручную или откройте логи.";
        }
    }

    /// <summary>
    /// Works only on the editor text and never saves. Existing lines are normalized first, and
    /// normalizing the combined list only checks it, throwing ArgumentException when the set is
    /// invalid. Presets are compared without regard to case: with "youtube.com" already present,
    /// the preset ["YouTube.com", "ytimg.com"] adds only ytimg.com.
    /// </summary>
    private bool AddDomainPreset(IEnumerable<string> preset)
    {
        if (!CanEditProfile())
            return false;
        try
        {
            var current = DomainRules.NormalizeAll(DomainsInput.Text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries));
            DomainRules.NormalizeAll(current.Concat(preset));
            var added = preset.Where(value => !current.Contains(value, StringComparer.OrdinalIgnoreCase)).ToArray();
            if (added.Length == 0)
            {
                StatusText.Text = "Все домены сервиса уже есть в редактируемом наборе.";
                return false;
            }
            var existing = DomainsInput.Text.TrimEnd();
            // New lines are appended after the existing text with its trailing whitespace removed,
            // so no blank line is left between old and new entries.
            DomainsInput.Text = (existing.Length == 0 ? "" : existing + Environment.NewLine) + string.Join(Environment.NewLine, added);
            StatusText.Text = "Сервис добавлен в черновик. Сохраните набор правил; подключение не запускалось.";
            return true;
        }
        catch (ArgumentException)
        {
            StatusText.Text = "Черновик не изменён. Проверьте домены в разделе «Правила»: до 512 доменов в наборе.";
            return false;
        }
    }

    /// <summary>
    /// Runs the close sequence twice, once with a stop that completes at once and once with a stop
    /// held pending. It checks that the first Close leaves the window open and starts exactly one
    /// stop, that a second Close during a pending stop starts no other, and that the window then
    /// closes as disposed within 5 s.
    /// </summary>
    internal static async Task RunLifecycleCheckAsync(string directory)
    {
        Directory.CreateDirectory(directory);
        List<object> results = [];
        foreach (var asynchronous in new[] { false, true })
        {
            // RunContinuationsAsynchronously keeps SetResult from running the window's waiting
            // continuation inline in the middle of this check.
            var pendingStop = new TaskCompletionSource(
                TaskCreationOptions.RunContinuationsAsynchronously);
            var closed = new TaskCompletionSource(
                TaskCreationOptions.RunContinuationsAsynchronously);
            int stopCalls = 0, closingCalls = 0;
            var window = new MainWindow(layoutCheck: false, isolatedStop: () =>
            {
                stopCalls++;
                // In the asynchronous run, the stop stays pending until pendingStop is completed
                // after the second Close.
                return asynchronous ? pendingStop.Task : Task.CompletedTask;
            }, null);
            window.Closing += (_, _) => closingCalls++;
            window.Closed += (_, _) => closed.TrySetResult();
            window.Show();
            window.UpdateLayout();
            window.Close();
            if (closed.Task.IsCompleted || stopCalls != 1 || !window._closing)
                throw new InvalidOperationException("Первое Closing должно отменить немедленное закрытие и начать одну остановку.");
            if (asynchronous)
            {
                window.Close();
                if (closed.Task.IsCompleted || stopCalls != 1)
                    throw new InvalidOperationException("Повторное закрытие во время остановки запустило вторую остановку.");
                pendingStop.SetResult();
            }
            // WaitAsync throws TimeoutException if the deferred close has not finished within 5
            // seconds.
            await closed.Task.WaitAsync(TimeSpan.FromSeconds(5));
            if (stopCalls != 1 || !window._disposed || !window._allowClose || window.IsVisible)
                throw new InvalidOperationException("Окно не завершило отложенное закрытие после остановки.");
            results.Add(new
            {
                path = asynchronous ? "pending-stop-and-repeated-close" : "synchronous-idle-stop",
                closed = true,
                stopCalls,
                closingCalls,
                disposed = !window.IsVisible
            });
        }
        // The results file is written only after both runs pass; any failed assertion throws
        // first.
        File.WriteAllText(Path.Combine(directory, "lifecycle-results.json"), JsonSerializer.Serialize(results, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Opens the window in its layout-check form and lays out each page at the normal and the
    /// minimum window size, rendering each to layout-{page}-{size}.png and writing
    /// layout-results.json. A page whose content is wider than its viewport throws.
    /// </summary>
    internal static void RunLayoutCheck(string directory)
    {
        Directory.CreateDirectory(directory);
        List<object> results = [];
        // The layout-check window returns from its constructor early, so it has no session, tray
        // or profile, and RefreshControls has to handle a null session.
        var window = new MainWindow(layoutCheck: true);
        window.Show();
        // Fills the dashboard, routing-mode, exit-IP and update texts as a running window shows
        // them; a layout-check window loads no profile and writes nothing.
        window.RefreshControls();
        // Each page is checked at 1120×700 and at 800×550, giving two screenshots per page.
        foreach (var (width, height, size) in new[] { (1120d, 700d, "normal"), (800d, 550d, "minimum") })
        {
            window.Width = width;
            window.Height = height;
            foreach (var (button, page) in window.NavigationPages)
            {
                // Checking a page's navigation button switches to that page, and UpdateLayout then
                // measures it before rendering.
                button!.IsChecked = true;
                window.UpdateLayout();
                var image = $"layout-{page.Name}-{size}.png";
                RenderFeatureImage(window, directory, image);
                // Pages wrap to the window width and scroll only vertically; 1 px covers rounding.
                if (page.Content is ScrollViewer scroll && scroll.ExtentWidth > scroll.ViewportWidth + 1)
                    throw new InvalidOperationException($"Страница «{page.Header}» не помещается по ширине в окне {width}×{height}.");
                // The recorded size is ActualWidth and ActualHeight after layout, which can differ
                // from the requested width and height.
                results.Add(new { page = page.Name, size, width = window.ActualWidth, height = window.ActualHeight, image });
            }
        }
        window.Close();
        File.WriteAllText(Path.Combine(directory, "layout-results.json"), JsonSerializer.Serialize(results, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Runs every feature check in turn, each on its own throwaway store or on the directory, and
    /// writes their results to features-results.json. The first failing check throws.
    /// </summary>
    internal static async Task RunFeaturesCheckAsync(string directory)
    {
        Directory.CreateDirectory(directory);
        // Each store-based check gets a fresh GUID-named store whose profile names a server, so
        // its saves and connects pass validation and no check sees another's profiles.
        ProfileStore CreateStore(string name)
        {
            // The GUID suffix gives every call its own folder, so reruns in the same directory
            // never reuse a store.
            var store = new ProfileStore(Path.Combine(directory, name + "-profiles-" + Guid.NewGuid().ToString("N")));
            // Single throws unless a freshly loaded store holds exactly one profile.
            var profile = store.Load().Profiles.Single();
            profile.Host = "proxy.example";
            store.Save(profile);
            return store;
        }
        // RunProcessLibraryChecksAsync and RunYouTubeLibraryChecksAsync run inside
        // RunLibraryFeatureChecksAsync, whose result carries theirs.
        var results = new Dictionary<string, object>
        {
            ["telegramEditor"] = await RunTelegramEditorChecksAsync(CreateStore("telegram"), directory),
            ["connectionNavigation"] = await RunConnectionNavigationChecksAsync(CreateStore("navigation")),
            ["updates"] = await RunUpdateFeatureChecksAsync(directory),
            ["wholePc"] = await RunAllPcFeatureChecksAsync(directory),
            ["chatGptCodex"] = await RunChatGptCodexProcessChecksAsync(directory),
            ["closeChoice"] = await RunCloseChoiceChecksAsync(CreateStore("close"), directory),
            ["exitIp"] = await RunExitIpFeatureChecksAsync(directory),
            ["firstRun"] = await RunFirstRunProfileChecksAsync(directory),
            ["library"] = await RunLibraryFeatureChecksAsync(CreateStore("library")),
            ["theme"] = await RunThemeFeatureChecksAsync(directory),
            ["connectionFilters"] = RunFilterFeatureChecks(),
            ["quietActions"] = await RunQuietActionChecksAsync(CreateStore("quiet")),
            ["homeProfile"] = await RunHomeProfileChecksAsync(directory),
            ["isolatedRules"] = await RunIsolatedRulesSelfTestAsync(CreateStore("rules"))
        };
        // The checks run one after another in the order listed. The first one that throws stops
        // the run, and no results file is written.
        File.WriteAllText(Path.Combine(directory, "features-results.json"), JsonSerializer.Serialize(results, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Walks the visual tree depth first and joins the text of each TextBlock, adding a space
    /// before every child's text. A panel holding TextBlocks "A" and "B" gives " A B". Content that
    /// is not in the visual tree is not read.
    /// </summary>
    static string ReadVisibleText(DependencyObject value)
    {
        string text = value is TextBlock block ? block.Text : "";
        for (int index = 0; index < VisualTreeHelper.GetChildrenCount(value); index++)
            text += " " + ReadVisibleText(VisualTreeHelper.GetChild(value, index));
        return text;
    }
}
