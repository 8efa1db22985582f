/*
 * Starts the WPF application, which must be running as Administrator. It then either runs one of
 * three isolated UI checks or opens the main window under a per-user single-instance lock. The
 * diagnostic log is created before the exception handlers are registered, because those handlers
 * write to it. On exit the log is closed and the lock is released.
 */
using ProxySwitcher.Core;
using System.IO;
using System.Windows;

namespace ProxySwitcher;

public partial class App : Application
{
    Mutex? _instanceMutex;
    bool _ownsMutex;
    bool _isolatedCheck;
    MainWindow? _diagnosticWindow;
    public DiagnosticLog Diagnostics { get; private set; } = default!;
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        bool administrator;
        using (var currentIdentity = System.Security.Principal.WindowsIdentity.GetCurrent())
            administrator = new System.Security.Principal.WindowsPrincipal(currentIdentity)
                .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        if (!administrator)
        {
            MessageBox.Show("Откройте ProxySwitcher.exe: запуск требует прав администратора для управления TUN.", "ProxySwitcher");
            Shutdown(5); return;
        }
        // Each check takes exactly two arguments, the switch and an output directory, as in
        // "--layout-check C:\out". Any other non-empty argument list is rejected below with exit
        // code 2.
        bool layoutCheck = e.Args.Length == 2 && e.Args[0] == "--layout-check";
        bool lifecycleCheck = e.Args.Length == 2 && e.Args[0] == "--ui-lifecycle-check";
        bool featuresCheck = e.Args.Length == 2 && e.Args[0] == "--ui-features-check";
        _isolatedCheck = layoutCheck || lifecycleCheck || featuresCheck;
        if (!_isolatedCheck && e.Args.Length != 0) { MessageBox.Show("Неизвестные параметры запуска. Откройте ProxySwitcher.exe без параметров.", "ProxySwitcher"); Shutdown(2); return; }
        if (_isolatedCheck)
        {
            // With explicit shutdown, opening and closing check windows does not end the process;
            // only the Shutdown calls below do.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            try
            {
                var directory = Path.GetFullPath(e.Args[1]);
                Diagnostics = new DiagnosticLog(Path.Combine(directory, "diagnostics"));
                RegisterExceptionLogging();
                if (layoutCheck) ProxySwitcher.MainWindow.RunLayoutCheck(directory);
                else if (lifecycleCheck) await ProxySwitcher.MainWindow.RunLifecycleCheckAsync(directory);
                else await ProxySwitcher.MainWindow.RunFeaturesCheckAsync(directory);
                Shutdown(0);
            }
            catch (Exception exception)
            {
                // The null-conditional is needed because resolving the path or creating the log
                // can throw before Diagnostics is assigned.
                Diagnostics?.Exception("ui.check", exception);
                Shutdown(2);
            }
            return;
        }
        if (!AcquireInstance())
        {
            MessageBox.Show("Не удалось получить блокировку экземпляра. Возможно, ProxySwitcher уже запущен в этом сеансе Windows: откройте существующее окно.", "ProxySwitcher");
            Shutdown(1); return;
        }
        Diagnostics = new DiagnosticLog(null);
        RegisterExceptionLogging();
        Diagnostics.Write("application.start", $"Версия {typeof(App).Assembly.GetName().Version}; PID {Environment.ProcessId}.");
        var window = new MainWindow();
        _diagnosticWindow = window;
        MainWindow = window;
        window.Show();
    }
    void RegisterExceptionLogging()
    {
        DispatcherUnhandledException += (_, args) => RecordFatal("application.dispatcher", args.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            if (args.ExceptionObject is Exception exception) RecordFatal("application.unhandled", exception);
        };
        TaskScheduler.UnobservedTaskException += (_, args) => Diagnostics.Exception("application.unobserved_task", args.Exception);
    }
    void RecordFatal(string stage, Exception error)
    {
        Diagnostics.Exception(stage, error);
        // Only the instance-lock owner or a check run records a crash; a second instance that
        // failed to get the lock leaves the shared state alone.
        if (_ownsMutex || _isolatedCheck)
        {
            // If the window does not report the failure, a crash state is written directly. This
            // includes check runs, where _diagnosticWindow stays null and the call yields null
            // rather than true.
            if (_diagnosticWindow?.ReportApplicationFailure() != true) Diagnostics.WriteState(new { schema = 1, phase = "application_crashed", processId = Environment.ProcessId, lastTransitionAtUtc = DateTimeOffset.UtcNow });
        }
    }
    internal bool AcquireInstance()
    {
        try
        {
            // The lock is named after the user's SID, falling back to the user name, and the Local
            // namespace limits it to the current session.
            var identity = System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value ?? Environment.UserName;
            _instanceMutex ??= new Mutex(false, "Local\\ProxySwitcher." + identity);
            // WaitOne(0) never blocks. An abandoned mutex, left by an owner that ended without
            // releasing it, still counts as acquired.
            try { _ownsMutex = _instanceMutex.WaitOne(0); } catch (AbandonedMutexException) { _ownsMutex = true; }
            return _ownsMutex;
        }
        catch { return false; }
    }
    /// <summary>
    /// Clearing the flag makes repeated calls harmless, so OnExit can call this even after an
    /// earlier release.
    /// </summary>
    internal void ReleaseInstance() { if (_ownsMutex) { _instanceMutex?.ReleaseMutex(); _ownsMutex = false; } }
    /// <summary>
    /// Diagnostics is still null when startup ended early: without Administrator rights, with bad
    /// arguments, or when the lock was held.
    /// </summary>
    protected override void OnExit(ExitEventArgs e) { if (Diagnostics is not null) { Diagnostics.Write("application.exit", $"Завершение; код {e.ApplicationExitCode}."); Diagnostics.Dispose(); } ReleaseInstance(); _instanceMutex?.Dispose(); base.OnExit(e); }
}
