namespace ProxySwitcher.Core;

/// <summary>
/// Why the network component withdrew the IPv4 routing plan. Values 1 to 5 travel in frame 22;
/// BrokerChannelClosed is raised locally when the channel ends and never appears on the wire.
/// </summary>
public enum RoutingInvalidationReason
{
    RouteChanged = 1,
    InterfaceChanged = 2,
    AddressChanged = 3,
    WatcherLost = 4,
    ProofMismatch = 5,
    BrokerChannelClosed = 256
}

/// <summary>
/// Where in the network component an 80-byte invalidation notice was raised (wire values 1 to
/// 13). RoutingInvalidationNotice pairs each origin with the reason and proofs it allows.
/// </summary>
public enum RoutingInvalidationOrigin
{
    /// <summary>A route, interface or address change notification; carries its trigger.</summary>
    ChangeNotification = 1,
    WatcherRegistration = 2,
    WatcherCallback = 3,
    WatcherQueue = 4,
    Revalidation = 5,
    PrepareCheck = 6,
    StartCheck = 7,
    StatusCheck = 8,
    PeriodicCheck = 9,
    Replan = 10,
    GenerationCheck = 11,
    InterfaceCheck = 12,
    EgressCheck = 13
}
