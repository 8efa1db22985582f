namespace ProxySwitcher.Core;

/// <summary>
/// The saved profile an automatic connection uses, read afresh on every call.
/// </summary>
public interface ISavedConnectionProvider
{
    SavedConnectionSnapshot? Read();
    bool IsCurrent(SavedConnectionSnapshot snapshot);
}
