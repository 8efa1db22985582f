/*
 * Collects diagnostics for one local connection. A mutable trace is filled in as the connection
 * moves through its stages, then End freezes it into an immutable record with the exception
 * classified, a socket error code, and the elapsed time since the trace was created. Format
 * validates that record and renders it as one invariant-culture key=value line.
 * ObserveCancellation decides which token explains a cancellation.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Security.Authentication;

namespace ProxySwitcher.Core;

/// <summary>
/// Immutable snapshot of a finished connection; the parameter order matches the arguments End
/// passes.
/// </summary>
internal sealed record GatewayLocalEnd(
    long GatewayId,
    long LocalId,
    int? ProxyId,
    GatewayLocalStage Stage,
    GatewayLocalOutcome Outcome,
    GatewayCancellation Cancellation,
    GatewayProxyStage ProxyStage,
    GatewayExceptionKind ExceptionKind,
    int HResult,
    int? SocketCode,
    GatewayCopyState UpBeforeCancel,
    GatewayCopyState DownBeforeCancel,
    GatewayCopyState UpFinal,
    GatewayCopyState DownFinal,
    bool RelayCancelIssued,
    long ElapsedMs)
{
    internal string Format()
    {
        // Rejects ids below 1, negative elapsed time and any enum value outside its declared
        // members, so an out-of-range cast is never logged as a bare number.
        if (GatewayId < 1 || LocalId < 1 || ElapsedMs < 0
            || !Enum.IsDefined(Stage) || !Enum.IsDefined(Outcome) || !Enum.IsDefined(Cancellation)
            || !Enum.IsDefined(ProxyStage) || !Enum.IsDefined(ExceptionKind)
            || !Enum.IsDefined(UpBeforeCancel) || !Enum.IsDefined(DownBeforeCancel)
            || !Enum.IsDefined(UpFinal) || !Enum.IsDefined(DownFinal))
            throw new ArgumentException("Некорректная запись диагностики шлюза.");
        // The invariant culture keeps numbers culture-neutral. HResult prints as eight hex digits,
        // so -2147467259 gives 0x80004005, and a missing ProxyId or SocketCode prints "none".
        return string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"Gateway={GatewayId}; Local={LocalId}; Proxy={ProxyId?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "none"}; " +
            $"Stage={Stage}; Outcome={Outcome}; Cancellation={Cancellation}; " +
            $"ProxyStage={ProxyStage}; ExceptionKind={ExceptionKind}; HResult=0x{HResult:X8}; " +
            $"SocketCode={SocketCode?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "none"}; " +
            $"UpBefore={UpBeforeCancel}; DownBefore={DownBeforeCancel}; " +
            $"UpFinal={UpFinal}; DownFinal={DownFinal}; RelayCancel={RelayCancelIssued}; " +
            $"ElapsedMs={ElapsedMs}");
    }
}

/// <summary>
/// The processor writes these fields directly as the connection progresses; End copies them into a
/// GatewayLocalEnd.
/// </summary>
internal sealed class GatewayLocalTrace
{
    private readonly long gatewayId;
    private readonly long localId;
    /// <summary>
    /// Started at construction, so ElapsedMs covers the whole life of the trace up to the End call.
    /// </summary>
    private readonly Stopwatch clock;
    internal int? ProxyId;
    internal GatewayLocalStage Stage;
    internal GatewayLocalOutcome Outcome;
    internal GatewayCancellation Cancellation;
    internal GatewayProxyStage ProxyStage;
    internal GatewayCopyState UpBefore;
    internal GatewayCopyState DownBefore;
    internal GatewayCopyState UpFinal;
    internal GatewayCopyState DownFinal;
    internal bool RelayCancelIssued;

    public GatewayLocalTrace(long gatewayId, long localId)
    {
        this.gatewayId = gatewayId;
        this.localId = localId;
        clock = Stopwatch.StartNew();
    }

    /// <summary>
    /// Maps stage strings to enum values; null or any unlisted string gives None.
    /// </summary>
    internal void SetProxyStage(string? stage) => ProxyStage = stage switch
    {
        "admission" => GatewayProxyStage.Admission,
        "proxy.dns" => GatewayProxyStage.Dns,
        "proxy.tcp" => GatewayProxyStage.Tcp,
        "proxy.tls" => GatewayProxyStage.Tls,
        "proxy.connect.write" => GatewayProxyStage.HttpWrite,
        "proxy.connect.response" => GatewayProxyStage.HttpResponse,
        "proxy.socks4.request" => GatewayProxyStage.Socks4Request,
        "proxy.socks4.response" => GatewayProxyStage.Socks4Response,
        "proxy.socks5.method" => GatewayProxyStage.Socks5Method,
        "proxy.socks5.auth" => GatewayProxyStage.Socks5Auth,
        "proxy.socks5.request" => GatewayProxyStage.Socks5Request,
        "proxy.socks5.response" => GatewayProxyStage.Socks5Response,
        "proxy.connect.ready" => GatewayProxyStage.Ready,
        "proxy.target.validation" => GatewayProxyStage.TargetValidation,
        _ => GatewayProxyStage.None
    };

    /// <summary>
    /// Request counts only when it is a different token from session, so a caller can pass session
    /// twice to consider just the session and the budget. With both session and request cancelled
    /// the result is MultipleObserved; with neither cancelled but the budget cancelled it is
    /// BudgetOnly; with nothing cancelled it is Unknown.
    /// </summary>
    internal static GatewayCancellation ObserveCancellation(
        CancellationToken session, CancellationToken request, CancellationToken budget)
    {
        var sessionCanceled = session.IsCancellationRequested;
        var requestCanceled = request != session && request.IsCancellationRequested;
        if (sessionCanceled && requestCanceled)
            return GatewayCancellation.MultipleObserved;
        if (sessionCanceled) return GatewayCancellation.SessionObserved;
        if (requestCanceled) return GatewayCancellation.RequestObserved;
        return budget.IsCancellationRequested
            ? GatewayCancellation.BudgetOnly
            : GatewayCancellation.Unknown;
    }

    internal GatewayLocalEnd End(Exception? error)
    {
        // Arms are tried in order and the first matching type wins, so ProxyTargetException is
        // tested ahead of the broader types; derived types such as TaskCanceledException land in
        // Cancelled.
        GatewayExceptionKind kind = error switch
        {
            ProxyTargetException => GatewayExceptionKind.TargetRejected,
            SocketException => GatewayExceptionKind.Socket,
            OperationCanceledException => GatewayExceptionKind.Cancelled,
            IOException => GatewayExceptionKind.Io,
            AuthenticationException => GatewayExceptionKind.Authentication,
            ArgumentException => GatewayExceptionKind.Argument,
            null => GatewayExceptionKind.None,
            _ => GatewayExceptionKind.Other
        };
        // A null error gives HResult 0, and FindSocketCode returns no code.
        return new GatewayLocalEnd(
            gatewayId, localId, ProxyId, Stage, Outcome, Cancellation,
            ProxyStage, kind, error?.HResult ?? 0, FindSocketCode(error),
            UpBefore, DownBefore, UpFinal, DownFinal,
            RelayCancelIssued, clock.ElapsedMilliseconds);
    }

    /// <summary>
    /// Checks the error and at most two levels of inner exceptions for a SocketException. For
    /// example, an IOException wrapping a SocketException yields that socket's error code, while
    /// one nested four deep yields null.
    /// </summary>
    private static int? FindSocketCode(Exception? error)
    {
        var depth = 0;
        for (var e = error; e is not null && depth < 3; depth++, e = e.InnerException)
            if (e is SocketException socket) return (int)socket.SocketErrorCode;
        return null;
    }
}
