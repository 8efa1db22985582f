/*
 * Turns Windows IPv4 state into a routing plan. CaptureLiveSnapshot reads the interface, route and
 * unicast address tables through the IP helper API into an Ipv4RawSnapshot. Routes and addresses
 * in that snapshot refer to interfaces by their position in the LUID-sorted interface list.
 * TryBuildPlan checks the snapshot and cuts the IPv4 space into intervals at every route and
 * local-address edge. For each interval it picks a best route twice, once over all interfaces and
 * once over interfaces not judged virtual, giving normal and fast-path egress; it also gathers
 * capture intervals, turns each list into aligned CIDR prefixes with CoverRange, sorts them and
 * reports failure through a numeric code.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Buffers.Binary;
using System.Text;

namespace ProxySwitcher.Core;

public static class WindowsIpv4Planner
{
    /// <summary>
    /// Upper bounds on snapshot sizes: TryBuildPlan rejects snapshots over the first three,
    /// CaptureLiveSnapshot stops reading once it reaches them, and the last two cap the total
    /// number of prefixes CoverRange may put into each output list.
    /// </summary>
    public const int MaxInterfaces = 64;
    public const int MaxRoutes = 2_048;
    public const int MaxLocalAddresses = 256;
    public const int MaxEgressPrefixes = 1_024;
    public const int MaxCapturePrefixes = 8_192;

    /// <summary>
    /// Duplicate address detection states compared with Ipv4RawUnicastAddress.DadState:
    /// HasTentativeActiveAddress looks for tentative addresses, and TryBuildPlan accepts an egress
    /// interface only if it owns a preferred one.
    /// </summary>
    public const int IpDadStateTentative = 0x01;
    public const int IpDadStatePreferred = 0x04;

    /// <summary>
    /// Byte length of one native interface row, used as the GetIfEntry2 buffer size and as the row
    /// stride when walking the GetIfTable2 result; fields are read from it at fixed byte offsets.
    /// </summary>
    private const int MibIfRow2Size = 1352;

    /// <summary>
    /// Each table call hands back a native block that must be released with FreeMibTable; the
    /// callers below do this in finally blocks.
    /// </summary>
    [DllImport("iphlpapi.dll", SetLastError = false)]
    private static extern uint GetIpInterfaceTable(
        ushort family,
        out nint table);

    [DllImport("iphlpapi.dll", SetLastError = false)]
    private static extern uint GetIfTable2(out nint table);

    [DllImport("iphlpapi.dll", SetLastError = false)]
    private static extern uint GetIfEntry2([In, Out] byte[] row);

    [DllImport("iphlpapi.dll", SetLastError = false)]
    private static extern uint GetIpForwardTable2(
        ushort family,
        out nint table);

    [DllImport("iphlpapi.dll", SetLastError = false)]
    private static extern uint GetUnicastIpAddressTable(
        ushort family,
        out nint table);

    [DllImport("iphlpapi.dll", SetLastError = false)]
    private static extern void FreeMibTable(nint memory);

    /// <summary>
    /// Explicit layouts declare only the fields that are read, with IPv4 addresses taken as the
    /// four address bytes inside the native socket address. Size fixes the stride that
    /// Marshal.SizeOf returns and the readers use to step from row to row, so it must match the
    /// native row size.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 168)]
    private struct MibIpInterfaceRow
    {
        [FieldOffset(0)] public ushort Family;
        [FieldOffset(8)] public ulong InterfaceLuid;
        [FieldOffset(16)] public uint InterfaceIndex;
        [FieldOffset(148)] public uint Metric;
        [FieldOffset(156)] public byte Connected;
    }

    [StructLayout(LayoutKind.Explicit, Size = 104)]
    private struct MibIpForwardRow2
    {
        [FieldOffset(0)] public ulong InterfaceLuid;
        [FieldOffset(8)] public uint InterfaceIndex;
        [FieldOffset(12)] public ushort DestinationFamily;
        [FieldOffset(16)] public uint DestinationIpv4;
        [FieldOffset(40)] public byte PrefixLength;
        [FieldOffset(44)] public ushort NextHopFamily;
        [FieldOffset(48)] public uint NextHopIpv4;
        [FieldOffset(84)] public uint Metric;
    }

    [StructLayout(LayoutKind.Explicit, Size = 80)]
    private struct MibUnicastIpAddressRow
    {
        [FieldOffset(0)] public ushort AddressFamily;
        [FieldOffset(4)] public uint AddressIpv4;
        [FieldOffset(32)] public ulong InterfaceLuid;
        [FieldOffset(40)] public uint InterfaceIndex;
        [FieldOffset(60)] public byte OnLinkPrefixLength;
        [FieldOffset(61)] public byte SkipAsSource;
        [FieldOffset(64)] public int DadState;
    }

    /// <summary>
    /// Matched as case-insensitive substrings of both alias and description, so a name containing
    /// "vpn" or "warp" anywhere counts as a match.
    /// </summary>
    private static readonly string[] VpnAdapterKeywords =
    [
        "wintun", "wireguard", "tap-windows", "tap0901",
        "openvpn", "planet", "vpn", "tailscale",
        "zerotier", "amnezia", "warp", "outline"
    ];

    public static bool IsLikelyVpnInterface(
        Ipv4RawInterface iface,
        bool hasSplitDefaultRoute,
        bool anotherUpHasFullDefault)
    {
        if (iface.IsLoopback)
            return false;

        const uint IfTypeTunnel = 131;

        if (iface.IfType == IfTypeTunnel)
            return true;

        // Both flags come from TryBuildPlan's scan of routes on up interfaces, so a split default
        // with no full default elsewhere does not mark the interface here.
        if (hasSplitDefaultRoute && anotherUpHasFullDefault)
            return true;

        foreach (var keyword in VpnAdapterKeywords)
        {
            if (iface.Alias.Contains(keyword, StringComparison.OrdinalIgnoreCase) ||
                iface.Description.Contains(keyword, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Active means up and owning at least one route. Returns true if any such interface has a
    /// tentative address that is not marked skip-as-source.
    /// </summary>
    public static bool HasTentativeActiveAddress(Ipv4RawSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // The range check stops a malformed route ordinal from indexing past the interface list;
        // address ordinals need no check because they are only looked up in this set.
        var activeInterfaces = snapshot.Routes
            .Where(r => r.InterfaceOrdinal >= 0 &&
                        r.InterfaceOrdinal < snapshot.Interfaces.Count &&
                        snapshot.Interfaces[r.InterfaceOrdinal].IsUp)
            .Select(r => r.InterfaceOrdinal)
            .ToHashSet();
        return snapshot.UnicastAddresses.Any(a =>
            activeInterfaces.Contains(a.InterfaceOrdinal) &&
            a.DadState == IpDadStateTentative &&
            !a.SkipAsSource);
    }

    /// <summary>
    /// Generation must be nonzero. Failure codes: 2 for invalid input or an IOException from the
    /// plan constructor, 4 when an address range has no route or the plan would be empty, 1 when a
    /// prefix list exceeds its cap, 6 when an egress interface lacks a preferred source address, 0
    /// on success.
    /// </summary>
    public static bool TryBuildPlan(
        Ipv4RawSnapshot snapshot,
        ulong generation,
        out Ipv4RoutingPlan? plan,
        out uint failureCode)
    {
        plan = null;
        // Invalid input is the default, so every early return up to the interval loop reports 2.
        failureCode = 2;

        if (snapshot is null || generation == 0 ||
            snapshot.Interfaces.Count is < 1 or > MaxInterfaces ||
            snapshot.Routes.Count is < 1 or > MaxRoutes ||
            snapshot.UnicastAddresses.Count > MaxLocalAddresses)
        {
            return false;
        }

        // The strict encoder throws on invalid UTF-16 such as a lone surrogate, so the catch below
        // rejects such aliases rather than counting replacement characters.
        var strictUtf8 = new UTF8Encoding(false, true);
        for (var left = 0; left < snapshot.Interfaces.Count; left++)
        {
            var iface = snapshot.Interfaces[left];
            if (iface.Luid == 0 ||
                iface.Index is 0 or > 0x00FFFFFF ||
                string.IsNullOrWhiteSpace(iface.Alias) ||
                iface.Alias.Any(char.IsControl) ||
                iface.Alias.Equals("ProxySwitcher", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            try
            {
                if (strictUtf8.GetByteCount(iface.Alias) > 1024)
                    return false;
            }
            catch (EncoderFallbackException)
            {
                return false;
            }
            // Compares each interface with every earlier one and rejects a duplicate LUID, index,
            // alias (ignoring case) or non-empty GUID. After this, each of these identifies at
            // most one interface.
            for (var right = 0; right < left; right++)
            {
                var other = snapshot.Interfaces[right];
                if (iface.Luid == other.Luid ||
                    iface.Index == other.Index ||
                    iface.Alias.Equals(other.Alias, StringComparison.OrdinalIgnoreCase) ||
                    (iface.Guid != Guid.Empty && iface.Guid == other.Guid))
                {
                    return false;
                }
            }
        }

        // Only routes on up interfaces feed these two sets, which drive virtual classification
        // below.
        var hasFullDefault = new HashSet<int>();
        var hasVpnSplitDefault = new HashSet<int>();
        foreach (var route in snapshot.Routes)
        {
            if (route.InterfaceOrdinal < 0 ||
                route.InterfaceOrdinal >= snapshot.Interfaces.Count ||
                route.PrefixLength > 32)
            {
                return false;
            }
            var mask = PrefixMask(route.PrefixLength);
            if ((route.Address & mask) != route.Address)
                return false;
            if (!snapshot.Interfaces[route.InterfaceOrdinal].IsUp)
                continue;
            if (route.PrefixLength == 0 && route.Address == 0)
                hasFullDefault.Add(route.InterfaceOrdinal);
            else if (route.PrefixLength == 1 &&
                     (route.Address == 0 || route.Address == 0x8000_0000u))
            {
                hasVpnSplitDefault.Add(route.InterfaceOrdinal);
            }
        }

        var isVirtual = new bool[snapshot.Interfaces.Count];
        for (var index = 0; index < snapshot.Interfaces.Count; index++)
        {
            var anotherUpHasFullDefault = hasFullDefault.Any(i => i != index);
            isVirtual[index] = IsLikelyVpnInterface(
                snapshot.Interfaces[index],
                hasVpnSplitDefault.Contains(index),
                anotherUpHasFullDefault);
        }

        var localAddresses = new HashSet<uint>();
        foreach (var address in snapshot.UnicastAddresses)
        {
            if (address.InterfaceOrdinal < 0 ||
                address.InterfaceOrdinal >= snapshot.Interfaces.Count ||
                address.PrefixLength > 32)
            {
                return false;
            }
            if (Contains(0xAC10_0000, 30, address.Address))
                return false;
            localAddresses.Add(address.Address);
        }

        // Targets of /32 routes on up interfaces; capture skips them later. Route ordinals were
        // already range-checked above.
        var activeHostAddresses = new HashSet<uint>();
        foreach (var route in snapshot.Routes)
        {
            if (route.PrefixLength == 32 &&
                snapshot.Interfaces[route.InterfaceOrdinal].IsUp)
            {
                activeHostAddresses.Add(route.Address);
            }
        }

        var boundaries = new List<ulong>(snapshot.Routes.Count * 2 + snapshot.UnicastAddresses.Count * 2 + 16)
        {
            0, 1,
            0x0100_0000, 0x7F00_0000, 0x8000_0000,
            0xAC10_0000, 0xAC10_0004, 0xE000_0000,
            0xF000_0000, UInt32.MaxValue, UInt32.MaxValue + 1UL
        };
        // Each local address becomes a one-address interval, so excluding local addresses from
        // capture removes exactly that address.
        foreach (var local in localAddresses)
        {
            boundaries.Add(local);
            boundaries.Add(local + 1UL);
        }
        foreach (var route in snapshot.Routes)
        {
            boundaries.Add(route.Address);
            boundaries.Add(route.Address + (1UL << (32 - route.PrefixLength)));
        }
        // After sorting and dropping duplicates, no route edge falls inside an interval. Each
        // route therefore covers a whole interval or none of it, and one best-route lookup at the
        // interval start holds for every address in it.
        boundaries.Sort();

        var baseBoundaries = new List<ulong>(boundaries.Count);
        foreach (var boundary in boundaries)
        {
            if (baseBoundaries.Count == 0 || baseBoundaries[^1] != boundary)
                baseBoundaries.Add(boundary);
        }

        // Interval lists built in ascending address order: normal and fast-path egress keyed by
        // interface ordinal, capture keyed by minimum prefix length.
        var normalEgress = new List<(ulong Begin, ulong End, ushort Ordinal)>();
        var fastPathEgress = new List<(ulong Begin, ulong End, ushort Ordinal)>();
        var captureIntervals = new List<(ulong Begin, ulong End, byte MinPrefix)>();
        for (var boundaryIndex = 0; boundaryIndex + 1 < baseBoundaries.Count; boundaryIndex++)
        {
            var begin = baseBoundaries[boundaryIndex];
            var end = baseBoundaries[boundaryIndex + 1];
            if (begin == end || begin == 0 || begin >= UInt32.MaxValue)
                continue;
            var network = (uint)begin;

            // Whole reserved blocks get neither egress nor capture prefixes.
            if (Contains(0x0000_0000, 8, network) ||
                Contains(0xE000_0000, 4, network) ||
                Contains(0xF000_0000, 4, network) ||
                Contains(0xAC10_0000, 30, network))
            {
                continue;
            }

            // Loopback addresses get egress only, never capture. They use the best route if it is
            // on a loopback interface, otherwise the first up loopback interface, and get no
            // egress when there is none.
            if (Contains(0x7F00_0000, 8, network))
            {
                var loopbackRouteIndex = FindBestRoute(
                    snapshot,
                    isVirtual,
                    network,
                    physicalOnly: false);
                if (loopbackRouteIndex >= 0 &&
                    snapshot.Interfaces[snapshot.Routes[loopbackRouteIndex].InterfaceOrdinal].IsLoopback)
                {
                    var ordinal = checked((ushort)snapshot.Routes[loopbackRouteIndex].InterfaceOrdinal);
                    AppendInterval(normalEgress, begin, end, ordinal);
                    AppendInterval(fastPathEgress, begin, end, ordinal);
                }
                else
                {
                    for (var index = 0; index < snapshot.Interfaces.Count; index++)
                    {
                        if (snapshot.Interfaces[index].IsLoopback &&
                            snapshot.Interfaces[index].IsUp)
                        {
                            AppendInterval(normalEgress, begin, end, (ushort)index);
                            AppendInterval(fastPathEgress, begin, end, (ushort)index);
                            break;
                        }
                    }
                }
                continue;
            }

            // Every remaining interval must be routable; one with no route on an up interface
            // fails the whole plan with code 4.
            var normalRouteIndex = FindBestRoute(
                snapshot,
                isVirtual,
                network,
                physicalOnly: false);
            if (normalRouteIndex < 0)
            {
                failureCode = 4;
                return false;
            }

            var normalRoute = snapshot.Routes[normalRouteIndex];
            // Best route that ignores virtual interfaces; when none exists, fast-path egress falls
            // back to the normal egress interface.
            var physicalRouteIndex = FindBestRoute(
                snapshot,
                isVirtual,
                network,
                physicalOnly: true);
            // checked makes an ordinal too large for ushort throw instead of wrapping; the
            // interface cap keeps ordinals below 64.
            var normalOrdinal = checked((ushort)normalRoute.InterfaceOrdinal);
            var fastOrdinal = physicalRouteIndex >= 0
                ? checked((ushort)snapshot.Routes[physicalRouteIndex].InterfaceOrdinal)
                : normalOrdinal;
            AppendInterval(normalEgress, begin, end, normalOrdinal);
            AppendInterval(fastPathEgress, begin, end, fastOrdinal);

            // Capture also skips the broadcast address, local addresses, active host-route targets
            // and any interval whose best route is a /32. Because of the one-address intervals
            // built above, each of these tests removes a single address.
            if (Contains(0x0000_0000, 8, network) ||
                Contains(0x7F00_0000, 8, network) ||
                Contains(0xE000_0000, 4, network) ||
                Contains(0xF000_0000, 4, network) ||
                Contains(0xAC10_0000, 30, network) ||
                network == UInt32.MaxValue ||
                localAddresses.Contains(network) ||
                activeHostAddresses.Contains(network) ||
                normalRoute.PrefixLength == 32)
            {
                continue;
            }

            var minPrefix = (byte)Math.Max(2, normalRoute.PrefixLength + 1);
            AppendCaptureInterval(captureIntervals, begin, end, minPrefix);
        }

        // Each output list has a single cap across all of its intervals, so the caps bound the
        // total number of prefixes, not the count per interval.
        var normalEgressRoutes = new List<Ipv4EgressRoute>();
        foreach (var interval in normalEgress)
        {
            if (!CoverRange(
                interval.Begin,
                interval.End,
                0,
                MaxEgressPrefixes,
                normalEgressRoutes,
                (network, length) => new Ipv4EgressRoute(
                    new Ipv4Prefix(network, length),
                    interval.Ordinal)))
            {
                failureCode = 1;
                return false;
            }
        }

        var fastPathEgressRoutes = new List<Ipv4EgressRoute>();
        foreach (var interval in fastPathEgress)
        {
            if (!CoverRange(
                interval.Begin,
                interval.End,
                0,
                MaxEgressPrefixes,
                fastPathEgressRoutes,
                (network, length) => new Ipv4EgressRoute(
                    new Ipv4Prefix(network, length),
                    interval.Ordinal)))
            {
                failureCode = 1;
                return false;
            }
        }

        var captures = new List<Ipv4Prefix>();
        foreach (var interval in captureIntervals)
        {
            if (!CoverRange(
                interval.Begin,
                interval.End,
                interval.MinPrefix,
                MaxCapturePrefixes,
                captures,
                (network, length) => new Ipv4Prefix(network, length)))
            {
                failureCode = 1;
                return false;
            }
        }

        // A plan needs at least one normal egress route and at least one capture prefix.
        if (normalEgressRoutes.Count == 0 || captures.Count == 0)
        {
            failureCode = 4;
            return false;
        }

        // Every non-loopback interface used by either egress list must own a preferred address not
        // marked skip-as-source; otherwise the plan fails with code 6.
        foreach (var ordinal in normalEgressRoutes.Select(r => r.InterfaceOrdinal)
            .Concat(fastPathEgressRoutes.Select(r => r.InterfaceOrdinal))
            .Distinct())
        {
            if (snapshot.Interfaces[ordinal].IsLoopback)
                continue;
            if (!snapshot.UnicastAddresses.Any(
                a => a.InterfaceOrdinal == ordinal &&
                     a.DadState == IpDadStatePreferred &&
                     !a.SkipAsSource))
            {
                failureCode = 6;
                return false;
            }
        }

        // Longer prefixes come first, and equal lengths follow in ascending network order.
        normalEgressRoutes.Sort((x, y) => ComparePrefix(x.Prefix, y.Prefix));
        fastPathEgressRoutes.Sort((x, y) => ComparePrefix(x.Prefix, y.Prefix));
        captures.Sort(ComparePrefix);
        // The interface array keeps snapshot order, so the egress ordinals index straight into it.
        var interfaces = snapshot.Interfaces
            .Select((iface, index) => new Ipv4RoutingInterface(
                iface.Luid,
                iface.Index,
                iface.Alias,
                isVirtual[index]))
            .ToArray();
        // An IOException from the plan constructor is reported as invalid input, code 2.
        try
        {
            plan = new Ipv4RoutingPlan(
                generation,
                interfaces,
                normalEgressRoutes,
                captures,
                fastPathEgressRoutes);
            failureCode = 0;
            return true;
        }
        catch (IOException)
        {
            failureCode = 2;
            return false;
        }
    }

    /// <summary>
    /// Longest-prefix match over routes on up interfaces, optionally leaving out virtual ones.
    /// Among equal prefixes it takes the lowest route metric plus interface metric, summed in ulong
    /// so the sum cannot overflow. Returns -1 when nothing matches. It indexes interfaces by route
    /// ordinal without checking, relying on TryBuildPlan having validated them.
    /// </summary>
    private static int FindBestRoute(
        Ipv4RawSnapshot snapshot,
        bool[] isVirtual,
        uint destination,
        bool physicalOnly)
    {
        var best = -1;
        var bestMetric = ulong.MaxValue;
        for (var index = 0; index < snapshot.Routes.Count; index++)
        {
            var route = snapshot.Routes[index];
            var iface = snapshot.Interfaces[route.InterfaceOrdinal];
            if (!iface.IsUp || (physicalOnly && isVirtual[route.InterfaceOrdinal]))
                continue;
            if (!Contains(route.Address, route.PrefixLength, destination))
                continue;

            var metric = (ulong)route.Metric + iface.Metric;
            // The first matching route is taken as is. Later ones replace it only with a longer
            // prefix, a lower combined metric or the tie-break below.
            if (best < 0)
            {
                best = index;
                bestMetric = metric;
                continue;
            }
            var current = snapshot.Routes[best];
            if (route.PrefixLength > current.PrefixLength ||
                (route.PrefixLength == current.PrefixLength && metric < bestMetric))
            {
                best = index;
                bestMetric = metric;
            }
            else if (route.PrefixLength == current.PrefixLength &&
                     metric == bestMetric &&
                     route.InterfaceOrdinal != current.InterfaceOrdinal)
            {
                // Reached only on an exact tie of prefix and metric across different interfaces:
                // physical beats virtual, then the lower interface index, then the lower LUID. A
                // tie on the same interface keeps the route found first.
                var currentInterface = snapshot.Interfaces[current.InterfaceOrdinal];
                var candidateVirtual = isVirtual[route.InterfaceOrdinal];
                var currentVirtual = isVirtual[current.InterfaceOrdinal];
                if ((!candidateVirtual && currentVirtual) ||
                    (candidateVirtual == currentVirtual &&
                     (iface.Index < currentInterface.Index ||
                      (iface.Index == currentInterface.Index &&
                       iface.Luid < currentInterface.Luid))))
                {
                    best = index;
                    bestMetric = metric;
                }
            }
        }
        return best;
    }

    /// <summary>
    /// Intervals arrive in ascending order, so a new one that starts where the last ended, on the
    /// same interface, just extends it. CoverRange can then cover the joined range with fewer,
    /// larger prefixes.
    /// </summary>
    private static void AppendInterval(
        List<(ulong Begin, ulong End, ushort Ordinal)> list,
        ulong begin,
        ulong end,
        ushort ordinal)
    {
        if (list.Count > 0 &&
            list[^1].End == begin &&
            list[^1].Ordinal == ordinal)
        {
            list[^1] = (list[^1].Begin, end, ordinal);
            return;
        }
        list.Add((begin, end, ordinal));
    }

    /// <summary>
    /// Capture intervals join the same way, but only when their minimum prefix lengths match.
    /// </summary>
    private static void AppendCaptureInterval(
        List<(ulong Begin, ulong End, byte MinPrefix)> list,
        ulong begin,
        ulong end,
        byte minPrefix)
    {
        if (list.Count > 0 &&
            list[^1].End == begin &&
            list[^1].MinPrefix == minPrefix)
        {
            list[^1] = (list[^1].Begin, end, minPrefix);
            return;
        }
        list.Add((begin, end, minPrefix));
    }

    private static bool CoverRange<T>(
        ulong begin,
        ulong end,
        byte minPrefix,
        int capacity,
        List<T> output,
        Func<uint, byte, T> factory)
    {
        while (begin < end)
        {
            byte length = 32;
            ulong alignment = 1;
            while (length > minPrefix &&
                   (begin & ((alignment * 2) - 1)) == 0 &&
                   alignment * 2 <= end - begin)
            {
                alignment *= 2;
                length--;
            }
            if (output.Count >= capacity)
                return false;
            output.Add(factory((uint)begin, length));
            begin += alignment;
        }
        return true;
    }

    /// <summary>
    /// Sorts by descending length, then ascending network, so a /32 comes before a /24.
    /// </summary>
    private static int ComparePrefix(Ipv4Prefix left, Ipv4Prefix right)
    {
        var lengthComparison = right.Length.CompareTo(left.Length);
        return lengthComparison != 0
            ? lengthComparison
            : left.Network.CompareTo(right.Network);
    }

    /// <summary>
    /// C# masks a uint shift count to five bits, so a shift by 32 would keep all bits set; length 0
    /// is therefore handled on its own. A /24 gives 0xFFFFFF00.
    /// </summary>
    private static uint PrefixMask(byte length) =>
        length == 0 ? 0 : uint.MaxValue << (32 - length);

    /// <summary>
    /// network must already have its host bits clear; otherwise no address matches.
    /// </summary>
    private static bool Contains(uint network, byte prefixLength, uint address) =>
        (address & PrefixMask(prefixLength)) == network;

    /// <summary>
    /// Reads live IPv4 state. It leaves out the interface whose LUID is omitInterfaceLuid and any
    /// interface whose alias equals omitAlias, which by default matches the alias TryBuildPlan
    /// rejects. Native tables are freed in finally even when a read throws IOException.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static Ipv4RawSnapshot CaptureLiveSnapshot(
        ulong? omitInterfaceLuid = null,
        string? omitAlias = "ProxySwitcher")
    {
        const ushort AfInet = 2;
        const uint NoError = 0;

        var interfaceTable = nint.Zero;
        var routeTable = nint.Zero;
        var addressTable = nint.Zero;

        try
        {
            var status = GetIpInterfaceTable(AfInet, out interfaceTable);
            if (status != NoError || interfaceTable == nint.Zero)
                throw new IOException($"GetIpInterfaceTable failed: {status}");

            // Each native table begins with a 32-bit row count, and its rows start 8 bytes in.
            var interfaceCount = Marshal.ReadInt32(interfaceTable);
            if (interfaceCount is < 0 or > 4096)
                throw new IOException("Invalid IP interface table count.");

            var interfaces = new List<Ipv4RawInterface>();
            var offset = 8;
            var rowSize = Marshal.SizeOf<MibIpInterfaceRow>();
            // A single buffer is reused for every GetIfEntry2 call and cleared first, so the LUID
            // written at offset 0 is the only nonzero input.
            var ifRow = new byte[MibIfRow2Size];

            for (var index = 0; index < interfaceCount; index++)
            {
                var row = Marshal.PtrToStructure<MibIpInterfaceRow>(
                    interfaceTable + offset + (index * rowSize));
                if (row.Family != AfInet ||
                    (omitInterfaceLuid.HasValue && row.InterfaceLuid == omitInterfaceLuid.Value))
                {
                    continue;
                }

                Array.Clear(ifRow);
                BinaryPrimitives.WriteUInt64LittleEndian(ifRow.AsSpan(0, 8), row.InterfaceLuid);
                if (GetIfEntry2(ifRow) != NoError)
                    continue;

                var luid = BinaryPrimitives.ReadUInt64LittleEndian(ifRow.AsSpan(0, 8));
                var ifaceIndex = BinaryPrimitives.ReadUInt32LittleEndian(ifRow.AsSpan(8, 4));
                var guid = new Guid(ifRow.AsSpan(12, 16));
                var alias = ExtractWideString(ifRow.AsSpan(28, 514));
                if (string.IsNullOrWhiteSpace(alias))
                    continue;
                if (!string.IsNullOrEmpty(omitAlias) &&
                    alias.Equals(omitAlias, StringComparison.OrdinalIgnoreCase))
                    continue;
                // The index from the interface row and the one from GetIfEntry2 must agree and lie
                // in 1..0xFFFFFF, the range TryBuildPlan accepts.
                if (row.InterfaceIndex is 0 or > 0x00FFFFFF || ifaceIndex != row.InterfaceIndex)
                    continue;

                var description = ExtractWideString(ifRow.AsSpan(542, 514));
                var ifType = BinaryPrimitives.ReadUInt32LittleEndian(ifRow.AsSpan(1128, 4));
                var operStatus = BinaryPrimitives.ReadInt32LittleEndian(ifRow.AsSpan(1156, 4));
                // Up requires both the connected flag and an operational status of 1; interface
                // type 24 is treated as loopback.
                var isUp = row.Connected != 0 && operStatus == 1;
                var isLoopback = ifType == 24;
                // Reading stops at MaxInterfaces without reporting an error.
                if (interfaces.Count >= MaxInterfaces)
                    break;
                interfaces.Add(new Ipv4RawInterface(
                    luid,
                    ifaceIndex,
                    row.Metric,
                    guid,
                    isUp,
                    isLoopback,
                    ifType,
                    alias,
                    description));
            }
            // Ordinals follow LUID order, not native table order. Routes and addresses below store
            // them, so the list must not be reordered after this point.
            interfaces.Sort((a, b) => a.Luid.CompareTo(b.Luid));
            var ordinals = new Dictionary<ulong, int>(interfaces.Count);
            for (var index = 0; index < interfaces.Count; index++)
                ordinals[interfaces[index].Luid] = index;

            status = GetIpForwardTable2(AfInet, out routeTable);
            if (status != NoError || routeTable == nint.Zero)
                throw new IOException($"GetIpForwardTable2 failed: {status}");

            var routeCount = Marshal.ReadInt32(routeTable);
            offset = 8;
            rowSize = Marshal.SizeOf<MibIpForwardRow2>();
            var routes = new List<Ipv4RawRoute>();
            for (var index = 0; index < routeCount; index++)
            {
                var row = Marshal.PtrToStructure<MibIpForwardRow2>(
                    routeTable + offset + (index * rowSize));
                // Skips routes on interfaces not kept above, including the omitted one, plus
                // non-IPv4 rows, prefixes over 32 and destinations with host bits set.
                if (!ordinals.TryGetValue(row.InterfaceLuid, out var ordinal) ||
                    row.DestinationFamily != AfInet ||
                    row.NextHopFamily != AfInet ||
                    row.PrefixLength > 32)
                {
                    continue;
                }
                var destination = BinaryPrimitives.ReverseEndianness(row.DestinationIpv4);
                var mask = PrefixMask(row.PrefixLength);
                if ((destination & mask) != destination)
                    continue;
                var nextHop = BinaryPrimitives.ReverseEndianness(row.NextHopIpv4);
                // Routes over MaxRoutes are dropped without an error, like interfaces.
                if (routes.Count >= MaxRoutes)
                    break;
                routes.Add(new Ipv4RawRoute(
                    destination,
                    row.PrefixLength,
                    nextHop,
                    row.Metric,
                    ordinal));
            }

            status = GetUnicastIpAddressTable(AfInet, out addressTable);
            if (status != NoError || addressTable == nint.Zero)
                throw new IOException($"GetUnicastIpAddressTable failed: {status}");

            var addressCount = Marshal.ReadInt32(addressTable);
            offset = 8;
            rowSize = Marshal.SizeOf<MibUnicastIpAddressRow>();
            var addresses = new List<Ipv4RawUnicastAddress>();
            for (var index = 0; index < addressCount; index++)
            {
                var row = Marshal.PtrToStructure<MibUnicastIpAddressRow>(
                    addressTable + offset + (index * rowSize));
                // Address rows get the same interface and family filtering as routes, but the
                // address itself is not masked.
                if (!ordinals.TryGetValue(row.InterfaceLuid, out var ordinal) ||
                    row.AddressFamily != AfInet ||
                    row.OnLinkPrefixLength > 32)
                {
                    continue;
                }
                var address = BinaryPrimitives.ReverseEndianness(row.AddressIpv4);
                if (addresses.Count >= MaxLocalAddresses)
                    break;
                addresses.Add(new Ipv4RawUnicastAddress(
                    address,
                    row.OnLinkPrefixLength,
                    ordinal,
                    row.DadState,
                    row.SkipAsSource != 0));
            }

            // Interfaces are in LUID order and the route and address ordinals index into that
            // list, which is the form TryBuildPlan expects.
            return new Ipv4RawSnapshot(interfaces, routes, addresses);
        }
        finally
        {
            if (interfaceTable != nint.Zero)
                FreeMibTable(interfaceTable);
            if (routeTable != nint.Zero)
                FreeMibTable(routeTable);
            if (addressTable != nint.Zero)
                FreeMibTable(addressTable);
        }
    }

    /// <summary>
    /// Returns the LUID of the first interface that is up and whose alias matches ignoring case,
    /// reading at most 4096 rows. Returns null when the table call fails or nothing matches.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static ulong? TryFindInterfaceLuidByAlias(string alias)
    {
        var table = nint.Zero;
        try
        {
            if (GetIfTable2(out table) != 0 || table == nint.Zero)
                return null;
            var count = Marshal.ReadInt32(table);
            var offset = 8;
            var ifRow = new byte[MibIfRow2Size];
            for (var index = 0; index < count && index < 4096; index++)
            {
                // Rows are copied out one at a time at a stride of MibIfRow2Size and read at the
                // same offsets as the GetIfEntry2 buffer.
                Marshal.Copy(table + offset + (index * MibIfRow2Size), ifRow, 0, MibIfRow2Size);
                var operStatus = BinaryPrimitives.ReadInt32LittleEndian(ifRow.AsSpan(1156, 4));
                if (operStatus != 1)
                    continue;
                var currentAlias = ExtractWideString(ifRow.AsSpan(28, 514));
                if (!currentAlias.Equals(alias, StringComparison.OrdinalIgnoreCase))
                    continue;
                return BinaryPrimitives.ReadUInt64LittleEndian(ifRow.AsSpan(0, 8));
            }
            return null;
        }
        finally
        {
            if (table != nint.Zero)
                FreeMibTable(table);
        }
    }

    /// <summary>
    /// Reads the bytes as UTF-16 and cuts at the first NUL, using the whole span when there is
    /// none; the 514-byte alias and description fields hold up to 257 characters.
    /// </summary>
    private static string ExtractWideString(ReadOnlySpan<byte> utf16Bytes)
    {
        var chars = MemoryMarshal.Cast<byte, char>(utf16Bytes);
        var end = chars.IndexOf('\0');
        if (end < 0) end = chars.Length;
        return end == 0 ? string.Empty : new string(chars[..end]);
    }
}
