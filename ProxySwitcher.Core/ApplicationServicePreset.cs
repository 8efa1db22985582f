/*
 * Holds one executable-scoped preset: an id, a name, a domain list and an executable list, the
 * last wrapped read-only around the params array given to the internal constructor.
 */
namespace ProxySwitcher.Core;

/// <summary>
/// Catalogue labels for executable-scoped service cards.
/// </summary>
public sealed class ApplicationServicePreset
{
    public string Id { get; }

    public string Name { get; }

    public IReadOnlyList<string> Executables { get; }

    public IReadOnlyList<string> Domains { get; }

    internal ApplicationServicePreset(string id, string name, IReadOnlyList<string> domains, params string[] executables)
    {
        Id = id;
        Name = name;
        Domains = domains;
        Executables = Array.AsReadOnly(executables);
    }
}
