using System.Net.NetworkInformation;

namespace ProxySwitcher.Core;

/// <summary>
/// Ложноположительный сетевой сигнал только раньше запускает bounded probe.
/// Конкретная TCP-попытка остаётся авторитетом готовности.
/// </summary>
public sealed class SystemNetworkAvailability : INetworkAvailability
{
    /// <summary>
    /// Ждёт машинный сигнал или немедленно продолжает уже доступную сеть.
    /// </summary>
    public async Task WaitAsync(CancellationToken cancellationToken)
    {
        // Asynchronous continuations keep the awaiting code off the thread raising the event.
        TaskCompletionSource ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
        NetworkAvailabilityChangedEventHandler handler = (_, e) =>
        {
            if (e.IsAvailable)
            {
                ready.TrySetResult();
            }
        };
        // Subscribing before the poll means a change between the check and the await is not lost.
        NetworkChange.NetworkAvailabilityChanged += handler;
        try
        {
            if (NetworkInterface.GetIsNetworkAvailable())
            {
                ready.TrySetResult();
            }
            // Cancellation only abandons the wait; the handler is removed either way.
            await ready.Task.WaitAsync(cancellationToken);
        }
        finally
        {
            NetworkChange.NetworkAvailabilityChanged -= handler;
        }
    }
}
