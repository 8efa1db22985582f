/*
 * Frames and serializes messages exchanged over a stream, each with a 16-byte little-endian header
 * followed by a bounded payload. ReadAsync and WriteAsync apply the same header rules, including
 * that event types carry request id zero and all other types a non-zero id. The Encode/Decode
 * pairs turn start settings, guard settings and IPv4 routing plans into payload bytes and back.
 * Each decoder walks a cursor through the span with Need and ReadText and rejects leftover bytes,
 * so an encoder's layout and its decoder's layout must change together. Malformed input surfaces
 * as the exception built by Invalid.
 */
using System.Buffers.Binary;
using System.Text;

namespace ProxySwitcher.Core;

public static class PortableBrokerProtocol
{
    /// <summary>
    /// Compared with the first four header bytes on read; any other value rejects the frame.
    /// </summary>
    public const uint Magic = 0x3153_4250;
    /// <summary>
    /// Caps frame payloads and every encoded or decoded payload below at 512 KiB.
    /// </summary>
    public const int MaximumPayload = 512 * 1024;
    /// <summary>
    /// Types listed in IsEvent must travel with request id 0; every other known type needs a
    /// non-zero id.
    /// </summary>
    public const ushort Hello = 1, Acknowledge = 2, Start = 10, Stop = 11, Status = 12;
    public const ushort PrepareNetwork = 13, ConfigureGuard = 14, CleanupLegacyInstall = 15;
    public const ushort Reply = 20, Output = 21, RoutingInvalidated = 22;
    public const ushort NetworkPlan = 23;
    public const ushort NetworkPreparationFailure = 24;
    public const ushort NetworkUpdated = 25;
    /// <summary>
    /// No BOM is emitted, and invalid bytes throw DecoderFallbackException, which the decoders turn
    /// into Invalid().
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);

    public sealed record Frame(ushort Type, uint RequestId, byte[] Payload);

    public static async Task<Frame> ReadAsync(Stream stream, CancellationToken cancellationToken)
    {
        // Header layout: magic u32 at 0, version u16 (must be 1) at 4, type u16 at 6, payload
        // length u32 at 8, request id u32 at 12.
        var header = new byte[16];
        await stream.ReadExactlyAsync(header, cancellationToken).ConfigureAwait(false);
        var length = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(8));
        var type = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(6));
        var id = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(12));
        // The header is validated before the payload buffer is allocated, so a forged length
        // cannot force a large allocation. For example, an Output frame with id 5 is rejected, and
        // so is a Start frame with id 0.
        if (BinaryPrimitives.ReadUInt32LittleEndian(header) != Magic || BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(4)) != 1 ||
            length > MaximumPayload || !KnownType(type) || IsEvent(type) != (id == 0)) throw Invalid();
        // The cast cannot overflow because length is already at most MaximumPayload.
        var payload = new byte[checked((int)length)];
        // ReadExactlyAsync throws EndOfStreamException if the stream ends before the payload is
        // complete.
        await stream.ReadExactlyAsync(payload, cancellationToken).ConfigureAwait(false);
        return new Frame(type, id, payload);
    }
    public static async Task WriteAsync(Stream stream, ushort type, uint id, ReadOnlyMemory<byte> payload, CancellationToken cancellationToken)
    {
        // Applies the same rules as ReadAsync, so any frame written here passes the reader's
        // checks.
        if (payload.Length > MaximumPayload || !KnownType(type) || IsEvent(type) != (id == 0)) throw Invalid();
        var header = new byte[16];
        BinaryPrimitives.WriteUInt32LittleEndian(header, Magic);
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(4), 1);
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(6), type);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(8), (uint)payload.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(12), id);
        await stream.WriteAsync(header, cancellationToken).ConfigureAwait(false);
        await stream.WriteAsync(payload, cancellationToken).ConfigureAwait(false);
        // The flush pushes the whole frame out before the method returns.
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }
    private static bool KnownType(ushort type) => type is Hello or Acknowledge or Start or Stop or Status or PrepareNetwork or ConfigureGuard or CleanupLegacyInstall or Reply or Output or RoutingInvalidated or NetworkPlan or NetworkPreparationFailure or NetworkUpdated;
    private static bool IsEvent(ushort type) => type is Hello or Acknowledge or Output or RoutingInvalidated or NetworkUpdated;

    /// <summary>
    /// Layout: u64 generation, u16 port, u16 flags, two 64-byte ASCII tokens, then length-prefixed
    /// texts and counts. The fixed part is 8+2+2+64+64 = 140 bytes, which is DecodeStart's minimum
    /// length.
    /// </summary>
    public static byte[] EncodeStart(AppSettings settings, int port, string gatewayToken, string apiToken, ulong routingGeneration = 0)
    {
        // DecodeStart rejects generation 0, so it is refused here too. Tokens must be exactly 64
        // lowercase hex characters because they fill fixed 64-byte slots with no length prefix.
        if (routingGeneration == 0 || port is < 1 or > 65535 || !IsHexToken(gatewayToken) || !IsHexToken(apiToken)) throw Invalid();
        var apps = ApplicationRules.NormalizeAll(settings.ProxyApplications);
        var domains = DomainRules.NormalizeAll(settings.Domains);
        var presets = GuardPresetRules.NormalizeAll(settings.GuardedPresets);
        var host = ConfigBuilder.ValidateProxyHost(settings.ProxyHost);
        var path = ConfigBuilder.ValidateTelegramPath(settings.TelegramPath);
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream, Utf8, true);
        writer.Write(routingGeneration);
        writer.Write((ushort)port);
        // Bit 1 is proxy-all, 2 Telegram, 4 VPN routing, 8 IPv6 DNS suppression, and 16 marks that
        // a preset section follows. For example, ProxyAllPc plus RouteViaVpn with one preset gives
        // 1|4|16 = 21.
        var flags = (ushort)((settings.ProxyAllPc ? 1 : 0) | (settings.TelegramEnabled ? 2 : 0) | (settings.RouteViaVpn ? 4 : 0) | (settings.SuppressIpv6Dns ? 8 : 0) | (presets.Count > 0 ? 16 : 0));
        writer.Write(flags);
        writer.Write(Encoding.ASCII.GetBytes(gatewayToken));
        writer.Write(Encoding.ASCII.GetBytes(apiToken));
        WriteText(writer, host, 253);
        WriteText(writer, path, 4096);
        // DecodeStart accepts at most 64 applications and 512 domains.
        writer.Write((ushort)apps.Count);
        foreach (var application in apps) WriteText(writer, application, 4096);
        writer.Write((ushort)domains.Count);
        foreach (var domain in domains) WriteText(writer, domain, 253);
        // The preset section is written only when bit 16 is set; otherwise it is omitted entirely,
        // which keeps the decoder's exact-length check valid.
        if (presets.Count > 0)
        {
            writer.Write((ushort)presets.Count);
            foreach (var preset in presets) WriteText(writer, preset, 64);
        }
        writer.Flush();
        // The size is checked after writing because the text lengths are only known once they are
        // encoded.
        if (stream.Length > MaximumPayload) throw Invalid();
        return stream.ToArray();
    }
    public static BrokerDecodedStart DecodeStart(ReadOnlySpan<byte> bytes)
    {
        // 140 is the fixed prefix of generation, port, flags and both token slots.
        if (bytes.Length < 140 || bytes.Length > MaximumPayload) throw Invalid();
        var generation = BinaryPrimitives.ReadUInt64LittleEndian(bytes);
        var port = BinaryPrimitives.ReadUInt16LittleEndian(bytes[8..]);
        var flags = BinaryPrimitives.ReadUInt16LittleEndian(bytes[10..]);
        // Masking with ~31 rejects any flag bit above 16.
        if (generation == 0 || port == 0 || (flags & ~31) != 0) throw Invalid();
        var gateway = Encoding.ASCII.GetString(bytes.Slice(12, 64));
        var api = Encoding.ASCII.GetString(bytes.Slice(76, 64));
        if (!IsHexToken(gateway) || !IsHexToken(api)) throw Invalid();
        var cursor = 140;
        // Texts pass the same ConfigBuilder checks as in EncodeStart, so a decoded start is held
        // to the encoder's rules.
        var host = ConfigBuilder.ValidateProxyHost(ReadText(bytes, ref cursor, 253));
        var path = ConfigBuilder.ValidateTelegramPath(ReadText(bytes, ref cursor, 4096));
        Need(bytes, cursor, 2);
        var applicationCount = BinaryPrimitives.ReadUInt16LittleEndian(bytes[cursor..]);
        cursor += 2;
        if (applicationCount > 64) throw Invalid();
        var applications = new List<string>(applicationCount);
        for (var i = 0; i < applicationCount; i++) applications.Add(ReadText(bytes, ref cursor, 4096));
        Need(bytes, cursor, 2);
        var domainCount = BinaryPrimitives.ReadUInt16LittleEndian(bytes[cursor..]);
        cursor += 2;
        if (domainCount > 512) throw Invalid();
        var domains = new List<string>(domainCount);
        for (var i = 0; i < domainCount; i++) domains.Add(ReadText(bytes, ref cursor, 253));
        var presets = new List<string>();
        if ((flags & 16) != 0)
        {
            Need(bytes, cursor, 2);
            var presetCount = BinaryPrimitives.ReadUInt16LittleEndian(bytes[cursor..]);
            cursor += 2;
            // The flag promises a section, so an empty preset list is malformed.
            if (presetCount is < 1 or > 32) throw Invalid();
            for (var i = 0; i < presetCount; i++) presets.Add(ReadText(bytes, ref cursor, 64));
        }
        // Any trailing byte after the last field makes the payload invalid.
        if (cursor != bytes.Length) throw Invalid();
        // Lists are normalized again here rather than trusted as sent.
        var settings = new AppSettings(
            (flags & 2) != 0, path, DomainRules.NormalizeAll(domains))
        {
            ProxyHost = host,
            ProxyApplications = ApplicationRules.NormalizeAll(applications),
            GuardedPresets = GuardPresetRules.NormalizeAll(presets),
            ProxyAllPc = (flags & 1) != 0,
            RouteViaVpn = (flags & 4) != 0,
            SuppressIpv6Dns = (flags & 8) != 0
        };
        return new BrokerDecodedStart(settings, port, gateway, api, generation);
    }

    /// <summary>
    /// An empty array means "no guard" and is returned for null settings or an empty preset list.
    /// Otherwise the layout is a format byte 1, the path text, a u16 count and the preset texts.
    /// </summary>
    public static byte[] EncodeGuard(AppSettings settings)
    {
        if (settings is null) return [];
        var presets = GuardPresetRules.NormalizeAll(settings.GuardedPresets);
        if (presets.Count == 0) return [];
        var path = ConfigBuilder.ValidateTelegramPath(settings.TelegramPath);
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream, Utf8, true);
        writer.Write((byte)1);
        WriteText(writer, path, 4096);
        writer.Write((ushort)presets.Count);
        foreach (var preset in presets) WriteText(writer, preset, 64);
        writer.Flush();
        if (stream.Length > MaximumPayload) throw Invalid();
        return stream.ToArray();
    }

    public static AppSettings? DecodeGuard(ReadOnlySpan<byte> bytes)
    {
        // An empty payload is the counterpart of EncodeGuard's empty result.
        if (bytes.IsEmpty) return null;
        // 5 is the smallest possible prefix: the format byte, a 2-byte path length and a 2-byte
        // count.
        if (bytes.Length < 5 || bytes.Length > MaximumPayload || bytes[0] != 1) throw Invalid();
        var cursor = 1;
        var path = ConfigBuilder.ValidateTelegramPath(ReadText(bytes, ref cursor, 4096));
        Need(bytes, cursor, 2);
        var count = BinaryPrimitives.ReadUInt16LittleEndian(bytes[cursor..]);
        cursor += 2;
        if (count is < 1 or > 32) throw Invalid();
        var presets = new List<string>(count);
        for (var i = 0; i < count; i++) presets.Add(ReadText(bytes, ref cursor, 64));
        if (cursor != bytes.Length) throw Invalid();
        return new AppSettings { TelegramPath = path, GuardedPresets = GuardPresetRules.NormalizeAll(presets) };
    }

    /// <summary>
    /// Version 2 is chosen only when some interface is virtual or the physical egress list differs
    /// from Egress. The version 1 form omits the physical count, the per-interface flag byte and
    /// the physical egress list.
    /// </summary>
    public static byte[] EncodeNetworkPlan(Ipv4RoutingPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        var requiresVersionTwo = plan.Interfaces.Any(static routingInterface => routingInterface.IsVirtual) ||
                                 !plan.PhysicalEgress.SequenceEqual(plan.Egress);
        void WritePrefix(BinaryWriter w, Ipv4Prefix prefix, ushort ordinal)
        {
            w.Write((byte)(prefix.Network >> 24));
            w.Write((byte)(prefix.Network >> 16));
            w.Write((byte)(prefix.Network >> 8));
            w.Write((byte)prefix.Network);
            w.Write(prefix.Length);
            w.Write((byte)0);
            w.Write(ordinal);
        }
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream, Utf8, true);
        // The header is u32 version, u64 generation and three u32 counts, which is 24 bytes;
        // version 2 adds a fourth count, making 28.
        writer.Write(requiresVersionTwo ? (uint)2 : 1);
        writer.Write(plan.Generation);
        writer.Write((uint)plan.Interfaces.Count);
        writer.Write((uint)plan.Egress.Count);
        writer.Write((uint)plan.Capture.Count);
        if (requiresVersionTwo) writer.Write((uint)plan.PhysicalEgress.Count);
        foreach (var routingInterface in plan.Interfaces)
        {
            // DecodeNetworkPlan reads this as a 14-byte fixed part (8-byte luid, 4-byte index,
            // 2-byte alias length), then the alias bytes.
            writer.Write(routingInterface.Luid);
            writer.Write(routingInterface.Index);
            var alias = Utf8.GetBytes(routingInterface.Alias);
            writer.Write((ushort)alias.Length);
            writer.Write(alias);
            if (requiresVersionTwo) writer.Write((byte)(routingInterface.IsVirtual ? 1 : 0));
        }
        foreach (var route in plan.Egress) WritePrefix(writer, route.Prefix, route.InterfaceOrdinal);
        // Capture prefixes carry no ordinal, so 0 is written, and the decoder requires those bytes
        // to be zero.
        foreach (var prefix in plan.Capture) WritePrefix(writer, prefix, 0);
        if (requiresVersionTwo)
            foreach (var route in plan.PhysicalEgress) WritePrefix(writer, route.Prefix, route.InterfaceOrdinal);
        writer.Flush();
        if (stream.Length > MaximumPayload) throw Invalid();
        return stream.ToArray();
    }

    public static Ipv4RoutingPlan DecodeNetworkPlan(ReadOnlySpan<byte> bytes)
    {
        // 24 is the version 1 header size; version 2 is checked against 28 just below.
        if (bytes.Length < 24 || bytes.Length > MaximumPayload) throw Invalid();
        var version = BinaryPrimitives.ReadUInt32LittleEndian(bytes);
        if (version is not (1 or 2)) throw Invalid();
        if (version == 2 && bytes.Length < 28) throw Invalid();
        var generation = BinaryPrimitives.ReadUInt64LittleEndian(bytes[4..]);
        var interfaceCount = BinaryPrimitives.ReadUInt32LittleEndian(bytes[12..]);
        var egressCount = BinaryPrimitives.ReadUInt32LittleEndian(bytes[16..]);
        var captureCount = BinaryPrimitives.ReadUInt32LittleEndian(bytes[20..]);
        var physicalEgressCount = version == 2 ? BinaryPrimitives.ReadUInt32LittleEndian(bytes[24..]) : 0U;
        // Counts are range-checked before being used as list capacities or loop bounds. This keeps
        // a forged count from driving a large allocation, and it means every section must hold at
        // least one entry.
        if (interfaceCount < 1 || interfaceCount > ushort.MaxValue || egressCount < 1 ||
            egressCount > WindowsIpv4Planner.MaxEgressPrefixes || captureCount < 1 || captureCount > WindowsIpv4Planner.MaxCapturePrefixes ||
            (version == 2 && (physicalEgressCount < 1 || physicalEgressCount > WindowsIpv4Planner.MaxEgressPrefixes))) throw Invalid();
        var cursor = version == 2 ? 28 : 24;
        var interfaces = new List<Ipv4RoutingInterface>((int)interfaceCount);
        var egress = new List<Ipv4EgressRoute>((int)egressCount);
        var capture = new List<Ipv4Prefix>((int)captureCount);
        for (var i = 0; i < interfaceCount; i++)
        {
            Need(bytes, cursor, 14);
            var luid = BinaryPrimitives.ReadUInt64LittleEndian(bytes[cursor..]);
            var index = BinaryPrimitives.ReadUInt32LittleEndian(bytes[(cursor + 8)..]);
            var aliasLength = BinaryPrimitives.ReadUInt16LittleEndian(bytes[(cursor + 12)..]);
            cursor += 14;
            if (aliasLength is < 1 or > 1024) throw Invalid();
            // The version 2 flag byte is included, so the bytes[cursor++] read below stays in
            // range.
            Need(bytes, cursor, aliasLength + (version == 2 ? 1 : 0));
            string alias;
            try { alias = Utf8.GetString(bytes.Slice(cursor, aliasLength)); }
            catch (DecoderFallbackException) { throw Invalid(); }
            cursor += aliasLength;
            var virtualInterface = false;
            if (version == 2)
            {
                var flag = bytes[cursor++];
                if (flag > 1) throw Invalid();
                virtualInterface = flag == 1;
            }
            interfaces.Add(new(luid, index, alias, virtualInterface));
        }
        for (var i = 0; i < egressCount; i++)
        {
            Need(bytes, cursor, 8);
            // Byte 5 is the pad byte written by WritePrefix and must be zero.
            if (bytes[cursor + 5] != 0) throw Invalid();
            egress.Add(new(
                new(
                    BinaryPrimitives.ReadUInt32BigEndian(bytes[cursor..]),
                    bytes[cursor + 4]),
                BinaryPrimitives.ReadUInt16LittleEndian(bytes[(cursor + 6)..])));
            cursor += 8;
        }
        for (var i = 0; i < captureCount; i++)
        {
            Need(bytes, cursor, 8);
            // Capture entries must have a zero pad byte and a zero ordinal.
            if (bytes[cursor + 5] != 0 || bytes[cursor + 6] != 0 || bytes[cursor + 7] != 0) throw Invalid();
            capture.Add(new(BinaryPrimitives.ReadUInt32BigEndian(bytes[cursor..]), bytes[cursor + 4]));
            cursor += 8;
        }
        // Stays null for version 1 payloads, which carry no physical egress list.
        List<Ipv4EgressRoute>? physicalEgress = null;
        if (version == 2)
        {
            physicalEgress = new((int)physicalEgressCount);
            for (var i = 0; i < physicalEgressCount; i++)
            {
                Need(bytes, cursor, 8);
                if (bytes[cursor + 5] != 0) throw Invalid();
                physicalEgress.Add(new(
                    new(
                        BinaryPrimitives.ReadUInt32BigEndian(bytes[cursor..]),
                        bytes[cursor + 4]),
                    BinaryPrimitives.ReadUInt16LittleEndian(bytes[(cursor + 6)..])));
                cursor += 8;
            }
        }
        if (cursor != bytes.Length) throw Invalid();
        return new Ipv4RoutingPlan(generation, interfaces, egress, capture, physicalEgress);
    }
    internal static RoutingInvalidationReason DecodeInvalidation(ReadOnlySpan<byte> bytes) =>
        RoutingInvalidationNotice.Decode(bytes).Reason;
    /// <summary>
    /// Writes a u16 byte-length prefix and then the UTF-8 bytes. Control characters are rejected
    /// here as they are in ReadText, so written text always reads back. It throws ArgumentException
    /// rather than the protocol exception because the bad value comes from the caller's settings.
    /// </summary>
    private static void WriteText(BinaryWriter writer, string text, int maximum)
    { var bytes = Utf8.GetBytes(text); if (bytes.Length > maximum || text.Any(char.IsControl)) throw new ArgumentException("Правило превышает допустимую длину для сетевого компонента."); writer.Write((ushort)bytes.Length); writer.Write(bytes); }
    /// <summary>
    /// Uppercase hex digits are rejected; the check must match on both sides, since EncodeStart and
    /// DecodeStart each use it.
    /// </summary>
    public static bool IsHexToken(string value) => value.Length == 64 && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
    internal static IOException Invalid() => new PortableBrokerProtocolException();
    /// <summary>
    /// Written as pos &gt; Length - count so that pos + count cannot overflow. For example, with
    /// length 10, pos 8 and count 4, 8 &gt; 6 throws.
    /// </summary>
    internal static void Need(ReadOnlySpan<byte> all, int pos, int count) { if (pos > all.Length - count) throw Invalid(); }
    /// <summary>
    /// Reads a u16 length and then that many UTF-8 bytes, bounded by max. It advances pos past both
    /// only when the whole text is valid.
    /// </summary>
    internal static string ReadText(ReadOnlySpan<byte> all, ref int pos, int max)
    {
        Need(all, pos, 2); var n = BinaryPrimitives.ReadUInt16LittleEndian(all[pos..]); pos += 2; if (n > max) throw Invalid(); Need(all, pos, n);
        string text;
        try { text = Utf8.GetString(all.Slice(pos, n)); }
        catch (DecoderFallbackException) { throw Invalid(); }
        if (text.Any(char.IsControl)) throw Invalid(); pos += n; return text;
    }
}
public interface IEngineInstance : IAsyncDisposable
{
    bool IsRunning { get; }
    int? ProcessId { get; }
    int? ControllerPort { get; }
    /// <summary>
    /// Defaults to true through a default interface member; implementers override it only when
    /// their state can be unconfirmed.
    /// </summary>
    bool IsStateConfirmed => true;
    event Action Exited;
    event Action<int> ControllerReady;
}
