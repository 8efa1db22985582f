/*
 * Decodes a routing invalidation notice in one of two binary forms: a bare 4-byte reason, or an
 * 80-byte little-endian record whose presence bitmask says which optional groups it carries. The
 * 80-byte constructor checks every field and its cross-rules before assigning any property, so a
 * built instance is always consistent. RequireContext then ties a detailed notice to the caller's
 * generation, and DiagnosticText renders the fields as a log suffix.
 */
using System.IO.Compression;
using System.Buffers;
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ProxySwitcher.Core;

public sealed class RoutingInvalidationNotice
{
    /// <summary>
    /// Short form: only Reason is set and Origin stays null, so RequireContext accepts it without a
    /// generation check.
    /// </summary>
    private RoutingInvalidationNotice(RoutingInvalidationReason reason) => Reason = reason;

    /// <summary>
    /// Offsets: 0 version (must be 1), 4 reason, 8 origin, 12 kind, 16 status, 20 presence, 24
    /// generation, 32 and 40 the sequence pair, 48 to 56 counts, 60 queued, 64 event kind, 68
    /// notify, 72 flags, 76 proof; Decode guarantees 80 bytes.
    /// </summary>
    private RoutingInvalidationNotice(ReadOnlySpan<byte> bytes)
    {
        uint ReadUInt32(ReadOnlySpan<byte> source, int offset) => BinaryPrimitives.ReadUInt32LittleEndian(source[offset..]);
        uint reason = ReadUInt32(bytes, 4), origin = ReadUInt32(bytes, 8), kind = ReadUInt32(bytes, 12), status = ReadUInt32(bytes, 16);
        uint presence = ReadUInt32(bytes, 20), proof = ReadUInt32(bytes, 76);
        ulong generation = BinaryPrimitives.ReadUInt64LittleEndian(bytes[24..]);
        ulong before = BinaryPrimitives.ReadUInt64LittleEndian(bytes[32..]);
        ulong failure = BinaryPrimitives.ReadUInt64LittleEndian(bytes[40..]);
        uint interfaces = ReadUInt32(bytes, 48), routes = ReadUInt32(bytes, 52), addresses = ReadUInt32(bytes, 56);
        uint queued = ReadUInt32(bytes, 60), eventKind = ReadUInt32(bytes, 64), notify = ReadUInt32(bytes, 68), flags = ReadUInt32(bytes, 72);
        // Proof must lie in 0..58 or 101..129, and status must be zero exactly when kind is 0; for
        // example, proof 80 is rejected before either table runs.
        if (ReadUInt32(bytes, 0) != 1 || reason is < 1 or > 5 || origin is < 1 or > 13 ||
            presence > 127 || proof is > 58 and (< 101 or > 129) || kind > 3 ||
            (kind == 0 ? status != 0 : status == 0) ||
            !ValidStatus(proof, kind, status) || !ValidOrigin(origin, reason, proof))
            throw PortableBrokerProtocol.Invalid();
        // A clear presence bit requires its group to be zero, and a set bit bounds it; for
        // example, bit 8 needs before ≤ failure ≤ long.MaxValue. Flags may use only the low six
        // bits, must not set both low bits, and must set bit 8.
        if (((presence & 1) == 0 ? interfaces != 0 : interfaces > WindowsIpv4Planner.MaxInterfaces) ||
            ((presence & 2) == 0 ? routes != 0 : routes > WindowsIpv4Planner.MaxRoutes) ||
            ((presence & 4) == 0 ? addresses != 0 : addresses > WindowsIpv4Planner.MaxLocalAddresses) ||
            ((presence & 8) == 0 ? before != 0 || failure != 0 : before > failure || failure > long.MaxValue) ||
            ((presence & 16) == 0 ? queued != 0 || flags != 0 : queued > 33792 || (flags & 0xFFFFFFC0u) != 0 || (flags & 3) > 2 || (flags & 8) == 0) ||
            ((presence & 32) == 0 ? eventKind != 0 || notify != 0 : eventKind is < 1 or > 3 || notify > 4) ||
            ((presence & 64) == 0 ? generation != 0 : generation == 0 || generation > long.MaxValue))
            throw PortableBrokerProtocol.Invalid();
        // Origin 1 is the only origin that carries event fields, and its event kind must equal the
        // reason.
        if (origin == 1 && ((presence & 32) == 0 || eventKind != reason) || origin != 1 && (presence & 32) != 0)
            throw PortableBrokerProtocol.Invalid();
        // Optional groups stay null when their bit is clear, so a zero value never stands for
        // absence.
        Reason = (RoutingInvalidationReason)reason;
        Origin = (RoutingInvalidationOrigin)origin;
        LastProof = proof;
        StatusKind = (NetworkPreparationStatusKind)kind;
        Status = status;
        if ((presence & 1) != 0) InterfaceCount = interfaces;
        if ((presence & 2) != 0) RouteCount = routes;
        if ((presence & 4) != 0) AddressCount = addresses;
        if ((presence & 8) != 0) { SequenceBefore = before; SequenceAtFailure = failure; }
        if ((presence & 16) != 0) { QueuedEvents = queued; Flags = flags; }
        if ((presence & 32) != 0) { EventKind = eventKind; NotificationType = notify; }
        if ((presence & 64) != 0) Generation = generation;
    }

    /// <summary>
    /// Proofs 101..129 defer to NetworkPreparationFailure with stage proof - 100, so 105 checks
    /// stage 5; any other proof allows kind 1 only for the listed values.
    /// </summary>
    private static bool ValidStatus(uint proof, uint kind, uint status)
    {
        if (proof is >= 101 and <= 129)
            return NetworkPreparationFailure.ValidStatus((NetworkPreparationStage)(proof - 100), (NetworkPreparationStatusKind)kind, status);
        return kind == 0 ? status == 0 : kind == 1 && proof is 14 or 19 or 23 or 27 or 32 or 38 or 44 or 45 or 46 or 47 or 51;
    }

    /// <summary>
    /// Origin 1 pairs with reasons 1 to 3 and proof 0, origins 2 to 4 with reason 4, origins 5 to
    /// 13 with reason 5, and unknown origins fail.
    /// </summary>
    private static bool ValidOrigin(uint origin, uint reason, uint proof) => origin switch
    {
        1 => reason <= 3 && proof == 0,
        2 => reason == 4 && proof == 48,
        3 => reason == 4 && proof is >= 45 and <= 47,
        4 => reason == 4 && proof == 44,
        5 => reason == 5 && (proof is >= 1 and <= 13 or >= 41 and <= 43 or >= 111 and <= 122),
        6 or 7 or 8 => reason == 5 && (proof is <= 43 or >= 52 and <= 58 or >= 101 and <= 129),
        9 => reason == 5 && (proof is <= 43 or 52 or >= 101 and <= 129),
        10 => reason == 5 && proof is >= 101 and <= 129,
        11 => reason == 5 && proof == 50,
        12 => reason == 5 && proof is 1 or 3,
        13 => reason == 5 && proof == 51,
        _ => false
    };

    public RoutingInvalidationReason Reason { get; }
    public RoutingInvalidationOrigin? Origin { get; }
    public uint? LastProof { get; }
    public NetworkPreparationStatusKind? StatusKind { get; }
    public uint? Status { get; }
    public ulong? SequenceBefore { get; }
    public ulong? SequenceAtFailure { get; }
    public uint? InterfaceCount { get; }
    public uint? RouteCount { get; }
    public uint? AddressCount { get; }
    public uint? QueuedEvents { get; }
    public uint? EventKind { get; }
    public uint? NotificationType { get; }
    public uint? Flags { get; }
    internal ulong? Generation { get; }
    /// <summary>
    /// Length alone selects the form; an empty span or any length other than 4 or 80 throws.
    /// </summary>
    internal static RoutingInvalidationNotice Decode(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length == 4)
        {
            uint reason = BinaryPrimitives.ReadUInt32LittleEndian(bytes);
            if (reason is < 1 or > 5) throw PortableBrokerProtocol.Invalid();
            return new((RoutingInvalidationReason)reason);
        }
        return bytes.Length == 80 ? new(bytes) : throw PortableBrokerProtocol.Invalid();
    }

    /// <summary>
    /// If no generation is known, a detailed notice passes only while preparing. A notice without
    /// bit 64 has a null Generation, which never equals a known value, so it throws.
    /// </summary>
    internal void RequireContext(ulong? knownGeneration, bool preparing)
    {
        if (Origin is null) return;
        if (knownGeneration is ulong generation)
        {
            if (Generation != generation) throw PortableBrokerProtocol.Invalid();
        }
        else if (!preparing) throw PortableBrokerProtocol.Invalid();
    }

    internal string DiagnosticText
    {
        get
        {
            string reason = Reason switch
            {
                RoutingInvalidationReason.RouteChanged => "route_notification",
                RoutingInvalidationReason.InterfaceChanged => "interface_notification",
                RoutingInvalidationReason.AddressChanged => "address_notification",
                RoutingInvalidationReason.WatcherLost => "watcher_unavailable",
                _ => "proof_mismatch"
            };
            string text = "; RoutingReason=" + reason;
            // The constructor sets Status together with Origin, so it is non-null here; 255 prints
            // as 0x000000FF.
            if (Origin is { } origin)
                text += "; RoutingOrigin=" + origin + "; RoutingLastProof=" + Invariant(LastProof) +
                        "; RoutingStatusKind=" + StatusKind + "; RoutingStatus=0x" +
                        Status!.Value.ToString("X8", System.Globalization.CultureInfo.InvariantCulture);
            // With only bit 2 set this prints unavailable,7,unavailable.
            if (InterfaceCount is not null || RouteCount is not null || AddressCount is not null)
                text += "; RoutingCounts=" + (InterfaceCount is null ? "unavailable" : Invariant(InterfaceCount.Value))
                    + "," + (RouteCount is null ? "unavailable" : Invariant(RouteCount.Value))
                    + "," + (AddressCount is null ? "unavailable" : Invariant(AddressCount.Value));
            if (SequenceBefore is not null) text += "; RoutingSequence=" + Invariant(SequenceBefore.Value) + "," + Invariant(SequenceAtFailure!.Value);
            if (QueuedEvents is not null) text += "; RoutingEvents=" + Invariant(QueuedEvents.Value) + "," + Invariant(Flags!.Value);
            if (EventKind is not null) text += "; RoutingTrigger=" + Invariant(EventKind.Value) + "," + Invariant(NotificationType!.Value);
            return text;
        }
    }
    /// <summary>
    /// The invariant culture keeps logged numbers independent of the machine's locale.
    /// </summary>
    internal static string Invariant(object value) => Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)!;
}
