/*
 * Keeps a per-user logon task in the Windows Task Scheduler, inside a folder whose name comes from
 * a hash of the launcher path and the user SID. Execute runs every read and change under one lock
 * and holds the environment's leases throughout. It reads and validates the folder before and
 * after each step, then re-reads it to report the final state. Validation checks the owner and ACL
 * of the folder and the task, and compares the task XML with what CreateTaskXml would produce. Any
 * failure becomes a not-enabled, not-changeable state with a message.
 */
namespace ProxySwitcher.Core;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;

public sealed class PortableAutoStartManager : IAutoStartManager
{
    /// <summary>
    /// Written into the task's Source element, so a validated task must carry exactly this value.
    /// </summary>
    internal const string RegistrationSource = "ProxySwitcher.Portable.AutoStart|D2E0EE97-8BFC-4DB9-9C8D-A6750FA36E11|1";
    internal const string TaskName = "Logon";
    internal const int RegistrationFlags = 50;

    internal const string UnavailableMessage =
        "Не подтверждён безопасный автозапуск этой ZIP-копии. Проверьте папку приложения, Планировщик и обычный режим UAC; состояние не изменено.";
    internal const string TokenMessage =
        "Включение автозапуска ZIP-копии недоступно без ограниченного интерактивного токена Windows. Не отключайте UAC; запускайте приложение вручную.";

    /// <summary>
    /// Static, so it serializes operations across every instance in the process.
    /// </summary>
    private static readonly object OperationLock = new();
    private readonly IPortableAutoStartEnvironment environment;

    public PortableAutoStartManager(string root)
        : this(new PortableAutoStartEnvironment(root))
    {
    }

    internal PortableAutoStartManager(IPortableAutoStartEnvironment environment)
    {
        this.environment = environment;
    }

    public AutoStartState Read() => Execute(null);

    public AutoStartState SetEnabled(bool enabled) => Execute(enabled);

    /// <summary>
    /// A null change only reads, true enables and false disables; each path ends with the same
    /// re-read and check.
    /// </summary>
    private AutoStartState Execute(bool? change)
    {
        lock (OperationLock)
        {
            try
            {
                using var verified = this.environment.AcquireVerifiedLaunchLease();
                // The mutation lease is taken only for changes; both leases are disposed in
                // reverse order when the try block exits.
                using var mutation = change.HasValue ? this.environment.AcquireMutationLease() : null;
                var sid = WindowsAutoStartManager.CanonicalSid(this.environment.CurrentSid);
                var folderName = FolderName(this.environment.LauncherPath, sid);
                using var tasks = this.environment.OpenTasks(folderName, sid);
                var current = tasks.ReadFolder();
                // Validation happens before any decision, so a folder whose owner, ACL or XML does
                // not match is never modified; its exception becomes UnavailableMessage.
                ValidateFolder(current, sid, this.environment.LauncherPath);
                var existing = current?.Tasks.SingleOrDefault();
                var canEnable = this.environment.CanEnable();
                if (change == true && !canEnable)
                    throw new AutoStartUnavailableException(TokenMessage);
                if (change == true)
                {
                    if (existing is null || !TaskEnabled(existing))
                    {
                        if (current is null) tasks.CreateFolder();
                        // The folder is re-read after creation, and a still-missing folder throws
                        // rather than creating a task in an unchecked location.
                        current = tasks.ReadFolder();
                        ValidateFolder(current ?? throw new IOException(), sid, this.environment.LauncherPath);
                        existing = current.Tasks.SingleOrDefault();
                        // A disabled task is replaced rather than edited; existing still refers to
                        // the deleted task, so the next condition holds and a fresh task is
                        // created.
                        if (existing is not null && !TaskEnabled(existing)) tasks.DeleteTask();
                        if (existing is null || !TaskEnabled(existing))
                            tasks.CreateTask(CreateTaskXml(sid, this.environment.LauncherPath));
                    }
                }
                else if (change == false)
                {
                    if (existing is not null) tasks.DeleteTask();
                    current = tasks.ReadFolder();
                    ValidateFolder(current, sid, this.environment.LauncherPath);
                    // A task left after deletion aborts before the folder is removed.
                    if (current?.Tasks.Count > 0) throw new IOException();
                    if (current is not null) tasks.DeleteEmptyFolder();
                }
                current = tasks.ReadFolder();
                ValidateFolder(current, sid, this.environment.LauncherPath);
                existing = current?.Tasks.SingleOrDefault();
                var enabled = existing is not null && TaskEnabled(existing);
                // For example, a disable request that leaves the folder present, even when it is
                // empty, counts as a failure.
                if (change.HasValue && (enabled != change.Value || (change == false && current is not null))) throw new IOException();
                // Without CanEnable, the second value equals the enabled state, so only an existing task
                // is offered for change.
                if (!canEnable)
                    return new(
                        enabled,
                        enabled,
                        TokenMessage + (enabled ? " Задача существует; её можно выключить здесь." : " Автозапуск выключен."));
                return new(
                    enabled,
                    true,
                    enabled
                        ? "Автозапуск ZIP-копии включён для вашей учётной записи. При входе откроется приложение; Windows может запросить UAC. Прокси подключается вручную."
                        : "Автозапуск ZIP-копии выключен. Приложение запускается вручную.");
            }
            catch (AutoStartUnavailableException ex)
            {
                // Only this exception keeps its own message; the state is reported as disabled and
                // unchangeable.
                return new(false, false, ex.Message);
            }
            catch
            {
                return new(false, false, UnavailableMessage);
            }
        }
    }

    internal static string FolderName(string launcherPath, string sid)
    {
        WindowsAutoStartManager.CanonicalSid(sid);
        // Upper-casing first means paths differing only in letter case hash alike; the full
        // lowercase hex digest is 64 characters.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(launcherPath.ToUpperInvariant()))).ToLowerInvariant();
        // Keeps the first 32 hex characters, which is 128 bits of the digest, followed by the SID.
        return $"ProxySwitcher.Portable-{hash[..32]}-{sid}";
    }

    /// <summary>
    /// Owner and group are the user, and the DACL is protected (P) and grants full access to SY, BA
    /// and the user; ValidateSchedulerSecurity accepts this shape.
    /// </summary>
    internal static string SchedulerSddl(string sid) =>
        $"O:{sid}G:{sid}D:P(A;;FA;;;SY)(A;;FA;;;BA)(A;;FA;;;{sid})";

    private static void ValidateFolder(AutoStartTaskFolder? folder, string sid, string executable)
    {
        // A missing folder is valid and means auto-start is off.
        if (folder is null) return;
        ValidateSchedulerSecurity(folder.SecurityDescriptor, sid);
        // At most one task named TaskName and no subfolders are allowed.
        if (folder.HasSubfolders || folder.Tasks.Count > 1) throw new IOException();
        foreach (var task in folder.Tasks)
        {
            if (task.Name != TaskName) throw new IOException();
            ValidateSchedulerSecurity(task.SecurityDescriptor, sid);
            ValidateTaskXml(task.Xml, sid, executable);
        }
    }

    internal static void ValidateSchedulerSecurity(string sddl, string sid)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        var descriptor = new RawSecurityDescriptor(sddl);
        // The owner must be the user and the DACL must be present and protected from inheritance.
        if (descriptor.Owner?.Value != sid || (descriptor.ControlFlags & ControlFlags.DiscretionaryAclProtected) == 0 || descriptor.DiscretionaryAcl is null)
            throw new IOException();
        // These are the same three trustees that SchedulerSddl grants.
        var allowed = new HashSet<string>(StringComparer.Ordinal) { sid, "S-1-5-18", "S-1-5-32-544" };
        var hasFull = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in descriptor.DiscretionaryAcl)
        {
            // Every entry must be a plain allow ACE with no callback and no ACE flags, for an
            // allowed trustee; any deny or inherited entry fails.
            if (item is not CommonAce ace || ace.AceQualifier != AceQualifier.AccessAllowed || ace.IsCallback || ace.AceFlags != AceFlags.None || !allowed.Contains(ace.SecurityIdentifier.Value))
                throw new IOException();
            // An entry counts as full when it has all bits of 0x1f01ff or has bit 0x10000000 set.
            if ((ace.AccessMask & 0x1f01ff) == 0x1f01ff || (ace.AccessMask & 0x10000000) != 0) hasFull.Add(ace.SecurityIdentifier.Value);
        }
        // Each of the three trustees needs at least one full entry; a missing one fails even if
        // all entries are allowed.
        if (!hasFull.SetEquals(allowed)) throw new IOException();
    }

    internal static string CreateTaskXml(string sid, string executable)
    {
        // Starts from the shared task XML and overrides three elements; Single throws unless each
        // occurs exactly once.
        var document = XDocument.Parse(WindowsAutoStartManager.CreateTaskXml(sid, executable));
        XNamespace ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";
        document.Descendants(ns + "Source").Single().Value = RegistrationSource;
        document.Descendants(ns + "Description").Single().Value =
            "Автозапуск окна ZIP-копии ProxySwitcher через обычный UAC Windows.";
        document.Descendants(ns + "RunLevel").Single().Value = "LeastPrivilege";
        return document.ToString(SaveOptions.DisableFormatting);
    }

    internal static void ValidateTaskXml(string xml, string sid, string executable)
    {
        const int maximumCharacters = 32 * 1024;
        // The length is checked up front and again by the reader's limit.
        if (xml.Length > maximumCharacters) throw new IOException();
        using var reader = XmlReader.Create(
            new StringReader(xml),
            new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = maximumCharacters });
        var document = XDocument.Load(reader);
        var expected = XDocument.Parse(CreateTaskXml(sid, executable));
        XNamespace ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";

        var enabled = document.Root?.Element(ns + "Settings")?.Element(ns + "Enabled");
        // A missing Enabled or any value other than true or false fails; forcing it to true lets a
        // disabled task still match the expected XML.
        if (enabled?.Value is not "true" and not "false") throw new IOException();
        enabled.Value = "true";
        var registration = document.Root?.Element(ns + "RegistrationInfo");
        // Date, URI and Author are dropped, so their presence or values never affect the
        // comparison.
        if (registration is not null)
            foreach (var element in registration.Elements().Where(e => e.Name == ns + "Date" || e.Name == ns + "URI" || e.Name == ns + "Author").ToArray())
                element.Remove();
        // Only empty Arguments elements with no attributes are removed, so an absent argument list
        // and an empty one compare equal.
        foreach (var element in document.Descendants(ns + "Arguments").Where(e => !e.HasAttributes && !e.HasElements && e.Value.Length == 0).ToArray())
            element.Remove();

        // Drops namespace declarations and sorts attributes and child elements by name, so only
        // order differs between equal trees; leaf elements compare by text.
        static XElement Canonical(XElement element) => new(
            element.Name,
            element.Attributes().Where(a => !a.IsNamespaceDeclaration).OrderBy(a => a.Name.ToString()).Select(a => new XAttribute(a.Name, a.Value)),
            element.HasElements ? element.Elements().OrderBy(e => e.Name.ToString(), StringComparer.Ordinal).Select(Canonical) : element.Value);
        if (document.Root is null || !XNode.DeepEquals(Canonical(document.Root), Canonical(expected.Root!))) throw new IOException();
    }

    private static bool TaskEnabled(AutoStartTask task)
    {
        XNamespace ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";
        // Only the exact text true counts as enabled; the null-forgiving lookups rely on the XML
        // having passed ValidateTaskXml in Execute.
        var element = XDocument.Parse(task.Xml).Root!.Element(ns + "Settings")!.Element(ns + "Enabled")!;
        return element.Value == "true";
    }
}
