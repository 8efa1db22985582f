namespace ProxySwitcher.Core;

/// <summary>
/// What this build's launch baseline supports. It defines the g3 launch context
/// (PortableLaunchContextCodec), which carries an authenticated logon intent.
/// </summary>
public static class G2BaselineCompatibility
{
    public static bool SupportsAuthenticatedLogonIntent => true;
}
