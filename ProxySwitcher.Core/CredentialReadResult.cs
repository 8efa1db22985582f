namespace ProxySwitcher.Core;

/// <summary>
/// The outcome of ProfileStore.ReadPassword. A class rather than a record, so no generated
/// ToString prints the password.
/// </summary>
public sealed class CredentialReadResult
{
    /// <summary>
    /// True when the password was read or none is saved; HasSavedPassword tells the two apart.
    /// </summary>
    public bool Success { get; init; }
    public string Password { get; init; } = "";
    /// <summary>
    /// A user-facing reason when Success is false; empty otherwise.
    /// </summary>
    public string Message { get; init; } = "";
    public bool HasSavedPassword { get; init; }
}
