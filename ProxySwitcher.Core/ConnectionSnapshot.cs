namespace ProxySwitcher.Core;

/// <summary>
/// Value equality covers every field and ProcessPath, so any changed count makes snapshots unequal.
/// </summary>
public sealed record ConnectionSnapshot(
    string Id,
    string Process,
    string Target,
    string Route,
    string State,
    DateTimeOffset StartedUtc,
    DateTimeOffset? ClosedUtc,
    long SentBytes,
    long ReceivedBytes,
    string Detail)
{
    // Путь к исполняемому файлу процесса; по умолчанию пустой.
    public string ProcessPath { get; init; } = "";
}
