namespace ProxySwitcher.Core;

/// <summary>
/// Completes once the machine reports a network, or at once when it already has one.
/// </summary>
public interface INetworkAvailability
{
    Task WaitAsync(CancellationToken cancellationToken);
}
