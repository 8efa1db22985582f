namespace ProxySwitcher.Core;

/// <summary>
/// The installed copy's system: the current Windows user, the ProxySwitcher.exe beside this
/// library, a machine-wide lock for changes and the Task Scheduler folder.
/// </summary>
internal sealed class WindowsAutoStartEnvironment : IAutoStartEnvironment
{
    // Global, because the scheduler folder is shared by every user of the machine.
    private const string MutexName = @"Global\ProxySwitcher.AutoStart.7F27D38E-960A-48F9-93EE-900E638EF744";
    internal const string NotInstalledMessage =
        "Автозапуск при входе в Windows доступен только установленной копии ProxySwitcher в Program Files.";

    public string CurrentSid => PortableUserAutoStartEnvironment.ReadCurrentSid();

    /// <summary>
    /// Waits up to ten seconds for another process's change to finish. A mutex abandoned by a
    /// process that exited counts as taken.
    /// </summary>
    public IDisposable AcquireMutationLease()
    {
        var mutex = new Mutex(false, MutexName);
        try
        {
            if (!mutex.WaitOne(TimeSpan.FromSeconds(10))) throw new IOException();
        }
        catch (AbandonedMutexException)
        {
        }
        catch
        {
            mutex.Dispose();
            throw;
        }
        return new MutexLease(mutex);
    }

    public AutoStartInstallationLease AcquireInstallation()
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        var executable = Path.Combine(Path.TrimEndingDirectorySeparator(Path.GetFullPath(AppContext.BaseDirectory)), "ProxySwitcher.exe");
        var programFiles = Path.TrimEndingDirectorySeparator(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
        // The task runs with the user's highest privileges, so its executable must lie where only
        // administrators can write. A portable copy uses its own managers.
        if (programFiles.Length == 0 || !executable.StartsWith(programFiles + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new AutoStartUnavailableException(NotInstalledMessage);
        // Held open without write or delete sharing, so the executable cannot be replaced while
        // the tasks that name it are checked and changed.
        var file = new FileStream(executable, FileMode.Open, FileAccess.Read, FileShare.Read);
        return new AutoStartInstallationLease(executable, file.Dispose);
    }

    public IAutoStartTaskStore OpenTasks()
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        return new WindowsAutoStartTaskStore();
    }

    private sealed class MutexLease : IDisposable
    {
        private readonly Mutex mutex;
        public MutexLease(Mutex mutex) { this.mutex = mutex; }
        /// <summary>
        /// Called on the thread that took the mutex, since the manager holds it inside one lock.
        /// </summary>
        public void Dispose() { mutex.ReleaseMutex(); mutex.Dispose(); }
    }
}
