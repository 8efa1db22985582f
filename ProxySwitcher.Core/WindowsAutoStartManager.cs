/*
 * Reads and toggles one logon task per user in a dedicated Task Scheduler folder, refusing to act
 * unless every task and descriptor there matches exactly what this class would create. Read and
 * SetEnabled both go through Execute, which under a process-wide lock takes the installation lease
 * (plus a mutation lease when changing), scans and validates the folder, applies any change, then
 * rescans and revalidates to report only the confirmed state. CleanupForUninstall deletes every
 * task in the folder, rechecking the folder before each deletion. ValidateFolder ties the checks
 * together: CanonicalSid for task names, ValidateSchedulerSecurity for descriptors, and
 * ValidateTaskXml against CreateTaskXml output. Any exception becomes an unconfirmed state or a
 * nonzero return value.
 */
using System.Buffers;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ComponentModel;
using System.Xml.Linq;
using Microsoft.Win32;

namespace ProxySwitcher.Core;

/// <summary>
/// Manages autostart with per-user Windows Task Scheduler tasks in a
/// product-specific administrator-owned folder. Changes are isolated
/// per user, idempotent, and fail closed if ACL confirmation is impossible.
/// </summary>
public sealed class WindowsAutoStartManager : IAutoStartManager
{
    internal const string FolderName = "ProxySwitcher-7F27D38E-960A-48F9-93EE-900E638EF744";
    internal const string FolderPath = @"\" + FolderName;
    /// <summary>
    /// CreateTaskXml writes this into RegistrationInfo/Source, so ValidateTaskXml rejects any task
    /// whose source differs.
    /// </summary>
    internal const string RegistrationSource = "ProxySwitcher.AutoStart|7F27D38E-960A-48F9-93EE-900E638EF744|1";
    /// <summary>
    /// A task name is this prefix plus the owner's SID; ValidateFolder parses the SID back out of
    /// each name and requires the task XML to be built for that same SID.
    /// </summary>
    internal const string TaskPrefix = "Logon-";
    // Protected DACL: Local System and local Administrators have full control.
    internal const string SchedulerSddl = "O:BAG:BAD:P(A;;FA;;;SY)(A;;FA;;;BA)";
    internal const int RegistrationFlags = 0x32; // Create, without a principal ACE, ignoring registration triggers.
    internal const string FailureMessage = "Состояние автозапуска не подтверждено. Проверьте установку, Планировщик заданий и права администратора.";
    /// <summary>
    /// Static, so every instance and CleanupForUninstall in one process run one at a time.
    /// </summary>
    private static readonly object OperationLock = new();
    private readonly IAutoStartEnvironment environment;

    public WindowsAutoStartManager() : this(new WindowsAutoStartEnvironment()) { }

    internal WindowsAutoStartManager(IAutoStartEnvironment environment) => this.environment = environment;

    public AutoStartState Read() => Execute(null);
    public AutoStartState SetEnabled(bool enabled) => Execute(enabled);

    /// <summary>
    /// A null change only reads; true or false requests that state. The second AutoStartState
    /// argument is true only on the success path; an AutoStartUnavailableException passes its own
    /// message through, and any other exception yields FailureMessage.
    /// </summary>
    private AutoStartState Execute(bool? change)
    {
        lock (OperationLock)
        {
            try
            {
                // The mutation lease is taken only for changes; a null resource in a using
                // statement is simply not disposed.
                using (change.HasValue ? environment.AcquireMutationLease() : null)
                using (var installation = environment.AcquireInstallation())
                {
                    var currentSid = CanonicalSid(environment.CurrentSid);
                    var taskName = TaskPrefix + currentSid;
                    using var store = environment.OpenTasks();
                    // A null scan stands for a missing folder: ValidateFolder accepts it, and
                    // enabling creates the folder first.
                    var scan = store.ReadFolder();
                    ValidateFolder(scan, installation.Executable);
                    // ValidateFolder has already rejected duplicate names, so SingleOrDefault
                    // finds at most one match here.
                    var currentTask = scan?.Tasks.SingleOrDefault(task => task.Name == taskName);
                    var enabled = currentTask is not null && TaskEnabled(currentTask);
                    // When the task is already enabled, nothing is written.
                    if (change is true && !enabled)
                    {
                        if (scan is null) store.CreateFolder();
                        // The folder is rescanned after creation so its descriptor is validated
                        // before a task is written into it; a folder still missing throws.
                        scan = store.ReadFolder();
                        ValidateFolder(scan ?? throw new IOException(), installation.Executable);
                        currentTask = scan.Tasks.SingleOrDefault(task => task.Name == taskName);
                        // A disabled task is deleted and recreated rather than edited; for
                        // example, an existing task with Enabled false is removed and a fresh
                        // enabled one is created.
                        if (currentTask is not null && !TaskEnabled(currentTask)) store.DeleteTask(taskName);
                        if (currentTask is null || !TaskEnabled(currentTask)) store.CreateTask(taskName, CreateTaskXml(currentSid, installation.Executable));
                    }
                    else if (change == false && currentTask is not null)
                    {
                        // Disabling deletes the task whatever its Enabled value.
                        store.DeleteTask(taskName);
                    }

                    // Final rescan: the returned state comes from what the Scheduler holds now,
                    // not from the calls made above.
                    scan = store.ReadFolder();
                    ValidateFolder(scan, installation.Executable);
                    currentTask = scan?.Tasks.SingleOrDefault(task => task.Name == taskName);
                    enabled = currentTask is not null && TaskEnabled(currentTask);
                    // For example, SetEnabled(true) whose rescan shows no task throws here and
                    // ends as the unconfirmed FailureMessage state.
                    if (change.HasValue && enabled != change.Value) throw new IOException();
                    return new AutoStartState(enabled, true, enabled
                        ? "Автозапуск включён для вашей учётной записи: окно откроется при следующем входе в Windows. Прокси подключается вручную."
                        : "Автозапуск выключен. Приложение запускается вручную.");
                }
            }
            catch (AutoStartUnavailableException exception) { return new(false, false, exception.Message); }
            catch { return new(false, false, FailureMessage); }
        }
    }

    public static int CleanupForUninstall() => CleanupForUninstall(new WindowsAutoStartEnvironment());

    /// <summary>
    /// Returns 0 when the folder is absent or ends empty, and 20 when tasks remain or anything
    /// throws.
    /// </summary>
    internal static int CleanupForUninstall(IAutoStartEnvironment environment)
    {
        lock (OperationLock)
        {
            try
            {
                using var installation = environment.AcquireInstallation();
                using var store = environment.OpenTasks();
                var folder = store.ReadFolder();
                ValidateFolder(folder, installation.Executable);
                if (folder is null) return 0;
                foreach (var task in folder.Tasks)
                {
                    // The folder is reread and revalidated before each deletion, and a task that
                    // has already disappeared is skipped.
                    var current = store.ReadFolder();
                    ValidateFolder(current, installation.Executable);
                    if (current?.Tasks.Any(candidate => candidate.Name == task.Name) == true) store.DeleteTask(task.Name);
                }
                var remaining = store.ReadFolder();
                ValidateFolder(remaining, installation.Executable);
                return remaining?.Tasks.Count > 0 ? 20 : 0;
            }
            catch { return 20; }
        }
    }

    /// <summary>
    /// A null folder passes. Otherwise the folder must have no subfolders, at most 128 tasks and no
    /// two names equal ignoring case, and each task must carry the prefix, a canonical SID, a valid
    /// descriptor and the exact expected XML.
    /// </summary>
    private static void ValidateFolder(AutoStartTaskFolder? folder, string executable)
    {
        if (folder is null) return;
        ValidateSchedulerSecurity(folder.SecurityDescriptor);
        if (folder.HasSubfolders || folder.Tasks.Count > 128 || folder.Tasks.Select(t => t.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != folder.Tasks.Count) throw new IOException();
        foreach (var task in folder.Tasks)
        {
            if (!task.Name.StartsWith(TaskPrefix, StringComparison.Ordinal)) throw new IOException();
            var ownerSid = CanonicalSid(task.Name[TaskPrefix.Length..]);
            ValidateSchedulerSecurity(task.SecurityDescriptor);
            ValidateTaskXml(task.Xml, ownerSid, executable);
        }
    }

    /// <summary>
    /// The string must round-trip unchanged through SecurityIdentifier, be at most 184 characters,
    /// be an account SID, start with one of three fixed prefixes and split into 8 to 12
    /// dash-separated parts; for example "S-1-5-21-1-2-3-1001" has 8 parts and passes that count
    /// check.
    /// </summary>
    internal static string CanonicalSid(string value)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        var sid = new SecurityIdentifier(value);
        if (sid.Value != value || value.Length > 184 || value.Split('-').Length is < 8 or > 12 || !sid.IsAccountSid() || !(value.StartsWith("S-1-5-21-", StringComparison.Ordinal) || value.StartsWith("S-1-12-1-", StringComparison.Ordinal) || value.StartsWith("S-1-5-113-", StringComparison.Ordinal))) throw new IOException();
        return value;
    }

    /// <summary>
    /// The owner must be S-1-5-32-544 and the DACL must be protected. Each ACE must be a plain
    /// access-allowed ACE with no flags for S-1-5-18 or S-1-5-32-544, and both SIDs must hold full
    /// control. Counting distinct SIDs means two full-control ACEs for one SID do not pass.
    /// SchedulerSddl meets all of this.
    /// </summary>
    internal static void ValidateSchedulerSecurity(string sddl)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        var descriptor = new RawSecurityDescriptor(sddl);
        if (descriptor.Owner?.Value != "S-1-5-32-544" || (descriptor.ControlFlags & ControlFlags.DiscretionaryAclProtected) == 0 || descriptor.DiscretionaryAcl is null) throw new IOException();
        var fullControlSids = new HashSet<string>();
        foreach (var ace in descriptor.DiscretionaryAcl)
        {
            if (ace is not CommonAce common || common.AceQualifier != AceQualifier.AccessAllowed || common.IsCallback || common.AceFlags != 0 || common.SecurityIdentifier.Value is not ("S-1-5-18" or "S-1-5-32-544")) throw new IOException();
            // An ACE counts as full control if it carries every bit of 0x1F01FF or the 0x10000000
            // bit.
            if ((common.AccessMask & 0x1F01FF) == 0x1F01FF || (common.AccessMask & 0x10000000) != 0) fullControlSids.Add(common.SecurityIdentifier.Value);
        }
        if (fullControlSids.Count != 2) throw new IOException();
    }

    /// <summary>
    /// This output is also the template ValidateTaskXml compares against, so changing any element
    /// here makes previously created tasks fail validation.
    /// </summary>
    internal static string CreateTaskXml(string sid, string executable)
    {
        CanonicalSid(sid);
        XNamespace n = "http://schemas.microsoft.com/windows/2004/02/mit/task";
        XElement E(string name, params object?[] value) => new(n + name, value);
        return new XDocument(new XElement(n + "Task",
            new XAttribute("version", "1.2"),
            E("RegistrationInfo", E("Source", RegistrationSource), E("Description", "Автозапуск окна ProxySwitcher при входе пользователя в Windows.")),
            E("Triggers", E("LogonTrigger", E("Enabled", "true"), E("UserId", sid))),
            E("Principals", new XElement(n + "Principal", new XAttribute("id", "ProxySwitcherUser"), E("UserId", sid), E("LogonType", "InteractiveToken"), E("RunLevel", "HighestAvailable"))),
            E("Settings", E("MultipleInstancesPolicy", "IgnoreNew"), E("DisallowStartIfOnBatteries", "false"), E("StopIfGoingOnBatteries", "false"), E("AllowHardTerminate", "false"), E("StartWhenAvailable", "false"), E("RunOnlyIfNetworkAvailable", "false"), E("IdleSettings", E("Duration", "PT10M"), E("WaitTimeout", "PT1H"), E("StopOnIdleEnd", "false"), E("RestartOnIdle", "false")), E("AllowStartOnDemand", "false"), E("Enabled", "true"), E("Hidden", "false"), E("RunOnlyIfIdle", "false"), E("WakeToRun", "false"), E("ExecutionTimeLimit", "PT0S"), E("Priority", "7")),
            new XElement(n + "Actions", new XAttribute("Context", "ProxySwitcherUser"), E("Exec", E("Command", executable), E("WorkingDirectory", Path.GetDirectoryName(executable)))))).ToString(SaveOptions.DisableFormatting);
    }

    /// <summary>
    /// The length is checked before parsing and capped again in the reader, and DTDs are refused.
    /// </summary>
    internal static void ValidateTaskXml(string xml, string sid, string executable)
    {
        const int maxXmlLength = 32_768;
        if (xml.Length > maxXmlLength) throw new IOException();
        // Attributes, minus namespace declarations, and child elements are sorted by name, so only
        // ordering differences are ignored; names, values and text must still match exactly.
        XElement Canonical(XElement element) => new(element.Name, element.Attributes().Where(a => !a.IsNamespaceDeclaration).OrderBy(a => a.Name.ToString()).Select(a => new XAttribute(a.Name, a.Value)), element.HasElements ? element.Elements().OrderBy(e => e.Name.ToString(), StringComparer.Ordinal).Select(Canonical) : element.Value);
        using var reader = new StringReader(xml);
        using var xmlReader = System.Xml.XmlReader.Create(reader, new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = maxXmlLength });
        var doc = XDocument.Load(xmlReader);
        // The expected form is rebuilt from the SID in the task name and the current executable,
        // so a task pointing at another path fails.
        var expected = XDocument.Parse(CreateTaskXml(sid, executable));
        // Only normalize Enabled (so a disabled task still matches); every other
        // construct stays fail-closed.
        XNamespace n = "http://schemas.microsoft.com/windows/2004/02/mit/task";
        var enabled = doc.Root?.Element(n + "Settings")?.Element(n + "Enabled");
        // A non-boolean value is not a task this app created (our own XML always
        // uses exactly true/false) -- reject it rather than overwrite (fail closed).
        if (enabled?.Value is not ("true" or "false")) throw new IOException();
        // Forced to true so a disabled copy of the task compares equal to the expected XML.
        enabled.Value = "true";
        // Only the auto-populated registration metadata (Date/URI/Author) is
        // dropped; everything else stays fail-closed.
        var registration = doc.Root?.Element(n + "RegistrationInfo");
        if (registration is not null)
            foreach (var info in registration.Elements().Where(e => e.Name == n + "Date" || e.Name == n + "URI" || e.Name == n + "Author").ToArray()) info.Remove();
        // An empty plain <Arguments /> is dropped; the rest is compared exactly
        // against the expected definition for the actual executable path.
        foreach (var empty in doc.Descendants(n + "Arguments").Where(e => !e.HasAttributes && !e.HasElements && e.Value.Length == 0).ToArray()) empty.Remove();
        // Any leftover difference, such as a changed trigger or an extra setting, rejects the
        // whole folder.
        if (doc.Root is null || !XNode.DeepEquals(Canonical(doc.Root), Canonical(expected.Root!))) throw new IOException();
    }

    /// <summary>
    /// Only called on tasks from a scan that has just passed ValidateFolder, which has already
    /// checked that Settings/Enabled exists and is true or false.
    /// </summary>
    private static bool TaskEnabled(AutoStartTask task)
    {
        XNamespace n = "http://schemas.microsoft.com/windows/2004/02/mit/task";
        return XDocument.Parse(task.Xml).Root!.Element(n + "Settings")!.Element(n + "Enabled")!.Value == "true";
    }
}
