namespace ProxySwitcher.Core;

/// <summary>Validated broker launch input. No proxy credential belongs in this durable record.</summary>
public sealed record BrokerDecodedStart(
    AppSettings Settings,
    int GatewayPort,
    string GatewayToken,
    string ApiToken,
    ulong RoutingGeneration);
