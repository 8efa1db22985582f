namespace ProxySwitcher.Core;

/// <summary>
/// The ZIP transaction of a user's portable copy: the portable channel's configuration
/// (<see cref="ZipUpdateChannel"/>) and the user file policy, so that only a standard user's
/// medium-integrity process changes the copy.
/// </summary>
public sealed class PortableUserUpdateTransaction(string root) : ZipUpdateTransaction(root,
    ZipUpdateChannel.CreateConfiguration(), () => DateTimeOffset.UtcNow, null, null, PortableUserFilePolicy.Production);
