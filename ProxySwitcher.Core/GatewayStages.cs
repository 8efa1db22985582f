namespace ProxySwitcher.Core;

/// <summary>
/// Where a local connection to the gateway stood, in the order GatewayLocalProcessor passes them.
/// </summary>
internal enum GatewayLocalStage
{
    Header,
    Auth,
    Method,
    Routing,
    Write200,
    Relay
}

/// <summary>
/// How a local connection ended; None until a step records its result.
/// </summary>
internal enum GatewayLocalOutcome
{
    None,
    Rejected407,
    Rejected405,
    QueueCancelled,
    HeaderCancelled,
    HeaderFailed,
    InvalidAuthority,
    TargetRejected,
    OpenCancelled,
    OpenFailed,
    WriteCancelled,
    WriteFailed,
    RelayCompleted,
    RelayFaulted,
    RelayFailed
}

/// <summary>
/// Which token was seen cancelled; Unknown when a cancellation matched none of them.
/// </summary>
internal enum GatewayCancellation
{
    None,
    SessionObserved,
    RequestObserved,
    MultipleObserved,
    BudgetOnly,
    Unknown
}

/// <summary>
/// The upstream steps of opening a tunnel through the user's proxy, named in the trace by the
/// strings GatewayLocalTrace.SetProxyStage maps.
/// </summary>
internal enum GatewayProxyStage
{
    None,
    TargetValidation,
    Admission,
    Dns,
    Tcp,
    Tls,
    HttpWrite,
    HttpResponse,
    Socks4Request,
    Socks4Response,
    Socks5Method,
    Socks5Auth,
    Socks5Request,
    Socks5Response,
    Ready
}

internal enum GatewayExceptionKind
{
    None,
    TargetRejected,
    Socket,
    Cancelled,
    Io,
    Authentication,
    Argument,
    Other
}

/// <summary>
/// The state of one relay direction; Pending until its copy task ends.
/// </summary>
internal enum GatewayCopyState
{
    Pending,
    Completed,
    Cancelled,
    Faulted
}
