/*
 * Wraps the Windows Task Scheduler COM service to read, create and delete one task in a named
 * folder, registered for a given account SID. The constructor connects to the service, and each
 * method looks up the folder or root again on every call. Every COM object obtained goes into one
 * shared list so Dispose can release them all, newest first. Task XML checks and security
 * descriptor strings come from PortableAutoStartManager.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Xml.Linq;

namespace ProxySwitcher.Core;

[SupportedOSPlatform("windows")]
internal sealed class PortableAutoStartTaskStore : IPortableAutoStartTaskStore, IDisposable
{
    private readonly dynamic service;
    private readonly string folderName;
    private readonly string sid;
    /// <summary>
    /// Holds every COM object passed through Remember, in the order it was acquired, until Dispose
    /// releases them.
    /// </summary>
    private readonly List<object> objects = new();

    internal PortableAutoStartTaskStore(string folderName, string sid)
    {
        this.folderName = folderName;
        this.sid = sid;
        service = Remember(Activator.CreateInstance(
            Type.GetTypeFromProgID("Schedule.Service", true)!) ?? throw new IOException());
        try
        {
            service.Connect();
        }
        catch
        {
            // The caller never receives this instance when Connect fails, so the service object is
            // released here before the exception is rethrown.
            Dispose();
            throw;
        }
    }

    private object Remember(object value)
    {
        objects.Add(value);
        return value;
    }

    private dynamic? Folder()
    {
        // A missing folder yields null instead of an exception, since these two HRESULTs wrap the
        // Win32 file-not-found and path-not-found errors.
        try { return Remember(service.GetFolder($"\\{folderName}")); }
        catch (COMException error) when ((uint)error.HResult is 0x80070002 or 0x80070003) { return null; }
    }

    public AutoStartTaskFolder? ReadFolder()
    {
        dynamic folder = Folder();
        if (folder == null) { return null; }
        string sddl = folder.GetSecurityDescriptor(5);
        dynamic folders = Remember(folder.GetFolders(0));
        dynamic collection = Remember(folder.GetTasks(1));
        // A folder holding more than one task is rejected, so the loop below reads at most one.
        if ((int)collection.Count > 1) { throw new IOException(); }
        List<AutoStartTask> tasks = new();
        // The COM collection is indexed from 1, not 0.
        for (int index = 1; index <= (int)collection.Count; index++)
        {
            dynamic task = Remember(collection[index]);
            tasks.Add(new AutoStartTask(
                (string)task.Name,
                (string)task.Xml,
                (string)task.GetSecurityDescriptor(5)));
        }
        // The last argument is true when the folder contains any subfolders.
        return new AutoStartTaskFolder(sddl, tasks, (int)folders.Count != 0);
    }

    public void CreateFolder()
    {
        dynamic root = Remember(service.GetFolder(@"\"));
        try
        {
            Remember(root.CreateFolder(
                folderName,
                PortableAutoStartManager.SchedulerSddl(sid)));
        }
        catch (COMException error) when (error.HResult == unchecked((int)0x800700B7))
        {
        }
    }

    public void CreateTask(string xml)
    {
        dynamic definition = Remember(service.NewTask(0));
        definition.XmlText = xml;
        XNamespace ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";
        // The null-forgiving operators let a missing Actions, Exec or Command element fail with a
        // NullReferenceException.
        string command = (string)XDocument.Parse(xml).Root!
            .Element(ns + "Actions")!
            .Element(ns + "Exec")!
            .Element(ns + "Command")!.Value;
        // The check runs on the XML as read back from the scheduler's definition, not on the
        // caller's text.
        PortableAutoStartManager.ValidateTaskXml((string)definition.XmlText, sid, command);
        dynamic folder = Folder() ?? throw new IOException();
        Remember(folder.RegisterTaskDefinition(
            PortableAutoStartManager.TaskName,
            definition,
            PortableAutoStartManager.RegistrationFlags,
            sid,
            null,
            3,
            PortableAutoStartManager.SchedulerSddl(sid)));
    }

    public void DeleteTask()
    {
        dynamic folder = Folder() ?? throw new IOException();
        folder.DeleteTask(PortableAutoStartManager.TaskName, 0);
    }

    public void DeleteEmptyFolder()
    {
        dynamic root = Remember(service.GetFolder(@"\"));
        root.DeleteFolder(folderName, 0);
    }

    public void Dispose()
    {
        // Each release error is swallowed so that one failure does not stop the remaining objects
        // from being released.
        for (int index = objects.Count - 1; index >= 0; index--)
        {
            try { if (Marshal.IsComObject(objects[index])) { Marshal.ReleaseComObject(objects[index]); } }
            catch { }
        }
        // Clearing the list makes a second Dispose call release nothing.
        objects.Clear();
    }
}
