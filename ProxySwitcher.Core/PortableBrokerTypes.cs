namespace ProxySwitcher.Core;

/// <summary>
/// Launch stages of the elevated network component: the pipe, the UAC shell launch and the
/// authenticated handshake.
/// </summary>
public enum PortableBrokerLaunchStage
{
    PipeCreate,
    ShellLaunch,
    Handshake
}

/// <summary>
/// Failure categories of the network component. Zero reads as unknown, so an undefined code
/// that falls back to the default stays unknown.
/// </summary>
public enum PortableBrokerFailureCode
{
    Unknown = 0,
    NetworkPreparationRejected,
    ConnectionLost,
    RequestTimedOut,
    RoutingInvalidated,
    WindowsOperationFailed,
    StartupTimedOut,
    OperationInterrupted,
    BrokerExited,
    TransportFailed,
    ProtocolInvalid
}

/// <summary>
/// What a failed broker startup leaves behind: whether its child process is known to have
/// exited, and a wait for that exit.
/// </summary>
public interface IPortableBrokerStartupOwnership
{
    bool IsExitConfirmed { get; }
    Task WaitForExitAsync();
}

/// <summary>
/// Life of the application-owned network component, from first initialization to a proven or
/// unknown shutdown.
/// </summary>
public enum AppLifetimeBrokerState
{
    NotInitialized,
    Initializing,
    Ready,
    Failed,
    AwaitingWindowsCompletion,
    ShuttingDown,
    Stopped,
    ShutdownUnknown
}
