/*
 * Stores the "auto-connect after logon" choice as a small JSON file under the per-user local
 * application data folder, and sends every file operation through a policy object. Save creates
 * any missing folders, takes a lock file, and writes a temporary file with a unique name. It then
 * moves that file over startup.json, and deletes the temporary file if the move was never reached.
 */
using System.Text.Json;

namespace ProxySwitcher.Core;

public sealed record StartupPreferences(
    bool AutoConnectAfterLogon, bool Valid);

public sealed class StartupPreferencesStore
{
    private readonly string directory;
    private readonly string path;
    private readonly PortableUserFilePolicy policy;

    public StartupPreferencesStore()
        : this(Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData),
            "ProxySwitcher", "preferences"),
            PortableUserFilePolicy.Production)
    {
    }

    internal StartupPreferencesStore(
        string directory, PortableUserFilePolicy policy)
    {
        this.directory = Path.GetFullPath(directory);
        path = Path.Combine(this.directory, "startup.json");
        this.policy = policy;
    }

    public void Save(bool enabled)
    {
        policy.DemandMedium();
        var missing = new Stack<string>();
        // This climbs from the target toward the root until it finds an existing folder. If only
        // C:\A exists for C:\A\B\C, it pushes C:\A\B\C and then C:\A\B, so the pops create the
        // parent first.
        for (var current = directory; current != null; current = Path.GetDirectoryName(current))
        {
            if (Directory.Exists(current)) break;
            missing.Push(current);
        }
        while (missing.Count > 0) policy.CreateDirectory(missing.Pop());
        using var gate = policy.OpenGate(Path.Combine(directory, "startup.lock"));
        // A lock file that is not empty aborts the save with an IOException.
        if (gate.Length != 0) throw new IOException();
        var temp = Path.Combine(
            directory, ".startup-" + Guid.NewGuid().ToString("N") + ".tmp");
        var tempExists = false;
        try
        {
            using (var stream = policy.CreateNew(temp))
            {
                tempExists = true;
                // The payload is {"schema":1,"enabled":true} or the same with false.
                stream.Write(JsonSerializer.SerializeToUtf8Bytes(
                    new { schema = 1, enabled }));
                stream.Flush(true);
            }
            policy.Move(temp, path, true, false);
            // Clearing the flag after the move keeps the finally block from deleting a file that
            // is now startup.json.
            tempExists = false;
        }
        finally
        {
            if (tempExists)
                try { policy.DeleteFile(temp); } catch { }
        }
    }
}
