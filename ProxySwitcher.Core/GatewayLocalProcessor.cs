/*
 * Serves one local proxy connection: it reads the request header under a time budget, checks for a
 * single Proxy-Authorization value, accepts only CONNECT over HTTP/1.1, opens the remote stream
 * through the supplied callback, and relays bytes both ways. Stage is advanced on the trace before
 * each step, so a failure is classified by where it happened. Outcome is set on each exit path.
 * The end record is emitted from finally, whatever the result.
 */
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Net.Sockets;
using System.Text;

namespace ProxySwitcher.Core;

internal static class GatewayLocalProcessor
{
    internal static async Task ServeAsync(Stream local, string expectedAuthorization,
        GatewayLocalTrace trace, Func<string, GatewayLocalTrace, CancellationToken, Task<Stream>> open,
        CancellationToken session, TimeSpan headerBudget, Action<GatewayLocalEnd> emit,
        Action<Exception>? reportException = null)
    {
        Exception? observed = null;
        // Linked to the session, so the header read stops when either the budget expires or the
        // session ends; the catch below also inspects this token to tell the two apart.
        using var headerTimeout = CancellationTokenSource.CreateLinkedTokenSource(session);
        headerTimeout.CancelAfter(headerBudget);
        try
        {
            var wire = await ConnectGateway.ReadLocalHeaderAsync(
                local, headerTimeout.Token, trace);
            // The first line is the request line; for example "CONNECT host:443 HTTP/1.1" splits
            // into the three parts checked later.
            var lines = wire.Split("\r\n");
            var request = lines[0].Split(' ');
            trace.Stage = GatewayLocalStage.Auth;
            // Collects the trimmed value after the first colon of every Proxy-Authorization line;
            // zero lines or more than one both fail the check below.
            var supplied = lines.Skip(1)
                .Where(line => line.StartsWith(
                    "Proxy-Authorization:", StringComparison.OrdinalIgnoreCase))
                .Select(line => (line[(line.IndexOf(':') + 1)..]).Trim()).ToArray();
            // FixedTimeEquals takes the same time wherever the bytes differ, and it returns false
            // for arrays of different length.
            if (supplied.Length != 1 || !CryptographicOperations.FixedTimeEquals(
                    Encoding.ASCII.GetBytes(expectedAuthorization),
                    Encoding.ASCII.GetBytes(supplied[0])))
            {
                await local.WriteAsync(Encoding.ASCII.GetBytes(
                    "HTTP/1.1 407 Proxy Authentication Required\r\n" +
                    "Proxy-Authenticate: Basic realm=\"ProxySwitcher\"\r\n" +
                    "Content-Length: 0\r\n\r\n"), session);
                trace.Outcome = GatewayLocalOutcome.Rejected407;
                return;
            }
            trace.Stage = GatewayLocalStage.Method;
            // Authentication is checked before the method, so an unauthenticated non-CONNECT
            // request gets 407 rather than 405.
            if (request.Length != 3 || request[0] != "CONNECT" || request[2] != "HTTP/1.1")
            {
                await local.WriteAsync(Encoding.ASCII.GetBytes(
                    "HTTP/1.1 405 Method Not Allowed\r\nContent-Length: 0\r\n\r\n"), session);
                trace.Outcome = GatewayLocalOutcome.Rejected405;
                return;
            }
            trace.Stage = GatewayLocalStage.Routing;
            // request[1] is handed to the callback unparsed; the returned remote stream is
            // disposed when the method exits.
            using var remote = await open(request[1], trace, session);
            trace.Stage = GatewayLocalStage.Write200;
            await local.WriteAsync(Encoding.ASCII.GetBytes(
                "HTTP/1.1 200 Connection Established\r\n\r\n"), session);
            trace.Stage = GatewayLocalStage.Relay;
            // A separate token lets both copies be stopped once the relay ends without cancelling
            // the session itself.
            using var relay = CancellationTokenSource.CreateLinkedTokenSource(session);
            var up = local.CopyToAsync(remote, relay.Token);
            var down = remote.CopyToAsync(local, relay.Token);
            // Returns as soon as either direction ends in any state; the Before states record
            // which one did.
            await Task.WhenAny(up, down);
            trace.UpBefore = CopyState(up);
            trace.DownBefore = CopyState(down);

            if (local is NetworkStream localNetwork && !session.IsCancellationRequested)
            {
                // The client finished sending, so an end of stream is forwarded to the remote when
                // it supports half-close, and the download gets up to 10 seconds to drain.
                if (up.IsCompletedSuccessfully && !down.IsCompleted)
                {
                    if (remote is ConnectGateway.IHalfClosableStream halfClosable)
                        halfClosable.TryHalfCloseSend();
                    await Task.WhenAny(down, Task.Delay(
                        TimeSpan.FromSeconds(10), session));
                }
                else if (down.IsCompletedSuccessfully && !up.IsCompleted)
                {
                    // The remote finished, so the local send side is shut down to show the client
                    // an end of stream, and the upload gets up to 5 seconds. A shutdown that
                    // throws because the socket is already closing is ignored.
                    try { localNetwork.Socket.Shutdown(SocketShutdown.Send); } catch { /* completion race */ }
                    await Task.WhenAny(up, Task.Delay(
                        TimeSpan.FromSeconds(5), session));
                }
            }
            // Both copies are cancelled however they ended, so WhenAll below is not left waiting
            // on a copy that is still blocked.
            trace.RelayCancelIssued = true;
            relay.Cancel();
            // WhenAll rethrows one exception, while each direction's state is read from its own
            // task below. A cancellation counts as BudgetOnly unless the session itself was
            // cancelled.
            try { await Task.WhenAll(up, down); }
            catch (Exception exception)
            {
                observed = exception;
                if (exception is OperationCanceledException)
                    trace.Cancellation = session.IsCancellationRequested
                        ? GatewayCancellation.SessionObserved
                        : GatewayCancellation.BudgetOnly;
            }
            trace.UpFinal = CopyState(up);
            trace.DownFinal = CopyState(down);
            // A cancelled copy does not count as a fault; only a faulted copy makes the outcome
            // RelayFaulted.
            trace.Outcome = up.IsFaulted || down.IsFaulted
                ? GatewayLocalOutcome.RelayFaulted
                : GatewayLocalOutcome.RelayCompleted;
        }
        catch (Exception exception) when (
            exception is IOException or SocketException or OperationCanceledException
                or AuthenticationException or ArgumentException)
        {
            // An outcome already set is kept, except that a target rejection always overrides.
            // Otherwise Stage picks the outcome: an ArgumentException at Routing gives
            // InvalidAuthority, while a socket error thrown by open at Routing falls to the
            // default arm and gives OpenFailed.
            observed = exception;
            if (exception is ProxyTargetException)
                trace.Outcome = GatewayLocalOutcome.TargetRejected;
            else if (trace.Outcome == GatewayLocalOutcome.None)
                trace.Outcome = trace.Stage switch
                {
                    GatewayLocalStage.Header => exception is OperationCanceledException
                        ? GatewayLocalOutcome.HeaderCancelled
                        : GatewayLocalOutcome.HeaderFailed,
                    GatewayLocalStage.Routing when exception is ArgumentException =>
                        GatewayLocalOutcome.InvalidAuthority,
                    GatewayLocalStage.Auth or GatewayLocalStage.Method
                        or GatewayLocalStage.Write200 =>
                        exception is OperationCanceledException
                            ? GatewayLocalOutcome.WriteCancelled
                            : GatewayLocalOutcome.WriteFailed,
                    GatewayLocalStage.Relay => GatewayLocalOutcome.RelayFailed,
                    _ => exception is OperationCanceledException
                        ? GatewayLocalOutcome.OpenCancelled
                        : GatewayLocalOutcome.OpenFailed
                };
            // Passing session as both tokens turns the request check off. Past the header stage no
            // budget token is supplied, so the result is SessionObserved or Unknown.
            if (exception is OperationCanceledException
                && trace.Cancellation == GatewayCancellation.None)
                trace.Cancellation = GatewayLocalTrace.ObserveCancellation(session, session,
                    trace.Stage == GatewayLocalStage.Header
                        ? headerTimeout.Token : default);
            // The exception sink is skipped for target rejections and during session shutdown, and
            // its own exceptions are swallowed.
            if (!(exception is ProxyTargetException) && !session.IsCancellationRequested)
                try { reportException?.Invoke(exception); } catch { }
        }
        catch (Exception exception) { observed = exception; throw; } finally
        {
            // Also catches a session cancellation on paths that returned normally or recorded no
            // cancellation.
            if (trace.Cancellation == GatewayCancellation.None
                && session.IsCancellationRequested)
                trace.Cancellation = GatewayCancellation.SessionObserved;
            // Exactly one end record is attempted per call, and an exception from emit is
            // swallowed.
            try { emit(trace.End(observed)); } catch { /* diagnostics must not alter route */ }
        }
    }

    /// <summary>
    /// Faulted is tested first, then Canceled; a task still running reports Pending.
    /// </summary>
    private static GatewayCopyState CopyState(Task task) => task.IsFaulted
        ? GatewayCopyState.Faulted
        : task.IsCanceled ? GatewayCopyState.Cancelled
        : task.IsCompleted ? GatewayCopyState.Completed : GatewayCopyState.Pending;
}
