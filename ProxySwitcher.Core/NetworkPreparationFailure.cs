using System.Buffers.Binary;

namespace ProxySwitcher.Core;

/// <summary>
/// Steps of the network component's IPv4 preparation, in order: capture of the Windows tables,
/// the planner's checks, then the watch that keeps the plan valid. A routing proof of 101 to
/// 129 names stage 1 to 29 (proof less 100).
/// </summary>
public enum NetworkPreparationStage
{
    InterfaceTable = 1,
    InterfaceEntry,
    RouteTable,
    AddressTable,
    OwnInterfaceLookup,
    SnapshotLimits,
    InterfaceIdentity,
    RouteValidation,
    AddressValidation,
    ReservedAddress,
    VirtualInterfaces,
    DefaultRoute,
    LoopbackEgress,
    EgressSelection,
    PhysicalEgress,
    CaptureSelection,
    EgressLimit,
    CaptureLimit,
    SourceAddress,
    TentativeAddress,
    PlanBuild,
    PlanEncode,
    RouteNotification,
    InterfaceNotification,
    AddressNotification,
    SnapshotRecheck,
    GenerationCommit,
    ReplyWrite,
    SessionArm
}

/// <summary>
/// What the status number of a preparation failure means. None carries no status; the others
/// carry a nonzero one.
/// </summary>
public enum NetworkPreparationStatusKind
{
    None = 0,
    /// <summary>A Win32 error code, as the IP Helper calls return it.</summary>
    Win32 = 1,
    /// <summary>A failing HRESULT (high bit set).</summary>
    HResult = 2,
    /// <summary>WindowsIpv4Planner.TryBuildPlan's failure code: 1, 2, 4 or 6.</summary>
    Planner = 3
}

/// <summary>
/// Structured refusal of PrepareNetwork (frame 24). The payload is 16 bytes, little-endian:
/// format 1, stage, status kind and status, each a uint. Only numbers cross the boundary, so no
/// text from the other side reaches a message.
/// </summary>
public sealed record NetworkPreparationFailure(
    NetworkPreparationStage Stage,
    NetworkPreparationStatusKind StatusKind,
    uint Status)
{
    internal static NetworkPreparationFailure Decode(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length != 16 || BinaryPrimitives.ReadUInt32LittleEndian(bytes) != 1)
            throw PortableBrokerProtocol.Invalid();
        var stage = (NetworkPreparationStage)BinaryPrimitives.ReadUInt32LittleEndian(bytes[4..]);
        var kind = (NetworkPreparationStatusKind)BinaryPrimitives.ReadUInt32LittleEndian(bytes[8..]);
        var status = BinaryPrimitives.ReadUInt32LittleEndian(bytes[12..]);
        if (!ValidStatus(stage, kind, status)) throw PortableBrokerProtocol.Invalid();
        return new(stage, kind, status);
    }

    /// <summary>
    /// The stage must be defined and the status must fit its kind.
    /// </summary>
    internal static bool ValidStatus(NetworkPreparationStage stage, NetworkPreparationStatusKind kind, uint status) =>
        Enum.IsDefined(stage) && kind switch
        {
            NetworkPreparationStatusKind.None => status == 0,
            NetworkPreparationStatusKind.Win32 => status != 0,
            NetworkPreparationStatusKind.HResult => (status & 0x8000_0000u) != 0,
            NetworkPreparationStatusKind.Planner => status is 1 or 2 or 4 or 6,
            _ => false
        };
}
