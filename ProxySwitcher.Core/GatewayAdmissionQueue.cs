/*
 * Waits for a slot on the admission semaphore until the request or session token cancels or the
 * timeout elapses, whichever comes first, and notes the cause on an optional trace.
 */
namespace ProxySwitcher.Core;

internal static class GatewayAdmissionQueue
{
    internal static async Task WaitAsync(SemaphoreSlim admission, TimeSpan timeout,
        CancellationToken request, CancellationToken session, GatewayLocalTrace? trace)
    {
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(request, session);
        budget.CancelAfter(timeout);
        try { await admission.WaitAsync(budget.Token); }
        catch (OperationCanceledException)
        {
            if (trace is not null)
            {
                trace.Outcome = GatewayLocalOutcome.QueueCancelled;
                trace.Cancellation =
                    GatewayLocalTrace.ObserveCancellation(session, request, budget.Token);
            }
            // Rethrown so the caller still sees the cancellation; the trace only records it.
            throw;
        }
    }
}
