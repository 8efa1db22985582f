/*
 * Reads and changes one Task Scheduler folder through the Schedule.Service COM object, called
 * late-bound via dynamic. The constructor connects the service, and each public method then looks
 * the folder up again by path and works on it. Every COM object these calls return goes into one
 * list that Dispose releases in reverse order, so the store must be disposed once the calls are
 * done.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace ProxySwitcher.Core;

// Every COM object it creates is remembered and released with Marshal.ReleaseComObject
// when it is disposed.
[SupportedOSPlatform("windows")]
internal sealed class WindowsAutoStartTaskStore : IAutoStartTaskStore, IDisposable
{
    /// <summary>
    /// Held as dynamic so COM methods bind at run time; as the first remembered object it is
    /// released last.
    /// </summary>
    private readonly dynamic service;
    private readonly List<object> objects = new();

    internal WindowsAutoStartTaskStore()
    {
        var type = Type.GetTypeFromProgID("Schedule.Service", throwOnError: true)!;
        // A null instance becomes an IOException, because throwOnError only covers a missing
        // ProgID.
        service = Remember(Activator.CreateInstance(type) ?? throw new IOException());
        try
        {
            service.Connect();
        }
        catch
        {
            // The caller never receives this instance, so the service is released here before the
            // error is rethrown.
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// Returns its argument so calls can be wrapped inline; nothing is released before Dispose, so
    /// the list grows with every call.
    /// </summary>
    private object Remember(object value)
    {
        objects.Add(value);
        return value;
    }

    // Null when the folder or its path does not exist. Any other
    // COM failure propagates as an exception.
    private dynamic? Folder()
    {
        try
        {
            return Remember(service.GetFolder(WindowsAutoStartManager.FolderPath));
        }
        catch (COMException ex) when (ex.HResult is unchecked((int)0x80070002) or unchecked((int)0x80070003))
        {
            return null;
        }
    }

    public AutoStartTaskFolder? ReadFolder()
    {
        dynamic? folder = Folder();
        if (folder is null)
        {
            return null;
        }
        string folderDescriptor = folder.GetSecurityDescriptor(5);
        dynamic subfolders = Remember(folder.GetFolders(0));
        dynamic collection = Remember(folder.GetTasks(1));
        int count = (int)collection.Count;
        // With 129 tasks this throws, and with 128 every task is read; no partial list is
        // returned.
        if (count > 128)
        {
            throw new IOException();
        }
        var tasks = new List<AutoStartTask>();
        // The collection is indexed from 1, and a count of 0 gives an empty task list.
        for (int i = 1; i <= count; i++)
        {
            var task = Remember(collection[i]);
            string name = (string)task.Name;
            string xml = (string)task.Xml;
            string taskDescriptor = (string)task.GetSecurityDescriptor(5);
            tasks.Add(new AutoStartTask(name, xml, taskDescriptor));
        }
        // The last argument only says whether any subfolder exists, not how many.
        return new AutoStartTaskFolder(folderDescriptor, tasks, (int)subfolders.Count != 0);
    }

    public void CreateFolder()
    {
        dynamic root = Remember(service.GetFolder("\\"));
        try
        {
            Remember(root.CreateFolder(WindowsAutoStartManager.FolderName, WindowsAutoStartManager.SchedulerSddl));
        }
        catch (COMException ex) when (ex.HResult == unchecked((int)0x800700B7))
        {
            // Already there: the folder is reused.
        }
    }

    public void CreateTask(string name, string xml)
    {
        // The name must be at least as long as TaskPrefix, or the slice throws.
        string sid = WindowsAutoStartManager.CanonicalSid(name[WindowsAutoStartManager.TaskPrefix.Length..]);
        dynamic definition = Remember(service.NewTask(0));
        definition.XmlText = xml;
        string command = ReadCommandForRoundtrip(xml);
        // Validation checks XmlText as the scheduler gives it back, against the command read from
        // the input XML.
        WindowsAutoStartManager.ValidateTaskXml((string)definition.XmlText, sid, command);
        // CreateFolder has to have run first, or this throws.
        dynamic folder = Folder() ?? throw new IOException();
        Remember(folder.RegisterTaskDefinition(
            name,
            definition,
            WindowsAutoStartManager.RegistrationFlags,
            sid,
            null,
            3,
            WindowsAutoStartManager.SchedulerSddl));
    }

    private static string ReadCommandForRoundtrip(string xml)
    {
        var doc = System.Xml.Linq.XDocument.Parse(xml);
        System.Xml.Linq.XNamespace ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";
        // A missing Actions, Exec or Command element ends in a NullReferenceException.
        return doc.Root!.Element(ns + "Actions")!.Element(ns + "Exec")!.Element(ns + "Command")!.Value;
    }

    public void DeleteTask(string name)
    {
        dynamic folder = Folder() ?? throw new IOException();
        folder.DeleteTask(name, 0);
    }

    public void Dispose()
    {
        // Failures are swallowed so each object still gets its release, and Clear makes a second
        // Dispose do nothing.
        for (int i = objects.Count - 1; i >= 0; i--)
        {
            try { if (Marshal.IsComObject(objects[i])) { Marshal.ReleaseComObject(objects[i]); } }
            catch { }
        }
        objects.Clear();
    }
}
