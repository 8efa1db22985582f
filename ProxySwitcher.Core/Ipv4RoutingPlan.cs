/*
 * Builds and validates an immutable IPv4 routing plan made of interfaces, two prefix-to-interface
 * tables (general and physical-preferred) and a list of capture prefixes. Ipv4Prefix stores a
 * network as a big-endian uint and rejects host bits. The plan constructor caps counts by the
 * WindowsIpv4Planner limits and requires unique interface identities and valid aliases. It also
 * requires every table sorted longest prefix first, so the first match in SelectInterface is the
 * longest match. Every validation failure throws the same IOException from Ipv4Prefix.Invalid.
 */
using System.Buffers.Binary;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ProxySwitcher.Core;

public readonly record struct Ipv4Prefix
{
    public uint Network { get; }
    public byte Length { get; }
    public Ipv4Prefix(uint network,byte length)
    {
        if(length>32 || (network&Mask(length))!=network)throw Invalid();
        Network=network;Length=length;
    }
    /// <summary>
    /// Length 0 is special-cased because C# masks a uint shift count to five bits, so shifting by
    /// 32 would leave all bits set.
    /// </summary>
    private static uint Mask(byte length)=>length==0?0:uint.MaxValue<<(32-length);
    /// <summary>
    /// A /0 prefix has mask 0 and therefore contains every address.
    /// </summary>
    public bool Contains(uint address)=>(address&Mask(Length))==Network;
    public string Cidr=>$"{Network>>24}.{(Network>>16)&255}.{(Network>>8)&255}.{Network&255}/{Length}";
    public static uint AddressValue(IPAddress address)
    {
        if(address.AddressFamily!=AddressFamily.InterNetwork)throw Invalid();
        return BinaryPrimitives.ReadUInt32BigEndian(address.GetAddressBytes());
    }
    internal static IOException Invalid() => new("Согласованный план маршрутов IPv4 недоступен. Подключение не запущено.");
}

public sealed record Ipv4RoutingInterface(ulong Luid,uint Index,string Alias,bool IsVirtual=false);
/// <summary>
/// InterfaceOrdinal is an index into the plan's Interfaces list.
/// </summary>
public sealed record Ipv4EgressRoute(Ipv4Prefix Prefix,ushort InterfaceOrdinal);

public sealed class Ipv4RoutingPlan
{
    public ulong Generation { get; }
    public IReadOnlyList<Ipv4RoutingInterface> Interfaces { get; }
    public IReadOnlyList<Ipv4EgressRoute> Egress { get; }
    public IReadOnlyList<Ipv4EgressRoute> PhysicalEgress { get; }
    public IReadOnlyList<Ipv4Prefix> Capture { get; }
    public Ipv4RoutingPlan(ulong generation,IEnumerable<Ipv4RoutingInterface> interfaces,IEnumerable<Ipv4EgressRoute> egress,IEnumerable<Ipv4Prefix> capture,IEnumerable<Ipv4EgressRoute>? physicalEgress=null)
    {
        // Taking one more than the maximum detects oversized input without enumerating all of it.
        var items=interfaces.Take(WindowsIpv4Planner.MaxInterfaces + 1).ToArray();
        var routes=egress.Take(WindowsIpv4Planner.MaxEgressPrefixes + 1).ToArray();
        // When no physical table is given, the general table is reused for it.
        var physical=physicalEgress==null?routes:physicalEgress.Take(WindowsIpv4Planner.MaxEgressPrefixes + 1).ToArray();
        var protectedCapture=capture.Take(WindowsIpv4Planner.MaxCapturePrefixes + 1).ToArray();
        if(generation==0 || items.Length<1 || items.Length>WindowsIpv4Planner.MaxInterfaces || routes.Length<1 || routes.Length>WindowsIpv4Planner.MaxEgressPrefixes || physical.Length<1 || physical.Length>WindowsIpv4Planner.MaxEgressPrefixes || protectedCapture.Length<1 || protectedCapture.Length>WindowsIpv4Planner.MaxCapturePrefixes)
            throw Ipv4Prefix.Invalid();
        var utf8=new UTF8Encoding(false,true);
        foreach(var routingInterface in items)
        {
            // Index must be in 1..16777215, and the alias must be non-blank with no control
            // characters.
            if(routingInterface==null || routingInterface.Luid==0 || routingInterface.Index==0 || routingInterface.Index>16777215 ||
               string.IsNullOrWhiteSpace(routingInterface.Alias) || routingInterface.Alias.Any(char.IsControl))
                throw Ipv4Prefix.Invalid();
            try
            {
                // The throwing encoder rejects unpaired surrogates, and aliases are capped at 1024
                // UTF-8 bytes.
                if(utf8.GetByteCount(routingInterface.Alias)>1024)throw Ipv4Prefix.Invalid();
            }
            catch(EncoderFallbackException)
            {
                throw Ipv4Prefix.Invalid();
            }
        }
        // Aliases count as duplicates when they differ only by case.
        if(items.Select(i=>i.Luid).Distinct().Count()!=items.Length ||
           items.Select(i=>i.Index).Distinct().Count()!=items.Length ||
           items.Select(i=>i.Alias).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=items.Length)
            throw Ipv4Prefix.Invalid();
        // Each route's ordinal must point at an existing interface, and prefixes must be unique
        // within each table.
        if(routes.Any(r=>r==null || r.InterfaceOrdinal>=items.Length) || routes.Select(r=>r.Prefix).Distinct().Count()!=routes.Length ||
           physical.Any(r=>r==null || r.InterfaceOrdinal>=items.Length) || physical.Select(r=>r.Prefix).Distinct().Count()!=physical.Length ||
           protectedCapture.Distinct().Count()!=protectedCapture.Length)
            throw Ipv4Prefix.Invalid();
        for(int i=1;i<routes.Length;i++)
            if(!Ordered(routes[i-1].Prefix,routes[i].Prefix))throw Ipv4Prefix.Invalid();
        for(int i=1;i<physical.Length;i++)
            if(!Ordered(physical[i-1].Prefix,physical[i].Prefix))throw Ipv4Prefix.Invalid();
        for(int i=1;i<protectedCapture.Length;i++)
            if(!Ordered(protectedCapture[i-1],protectedCapture[i]))throw Ipv4Prefix.Invalid();
        Generation=generation;Interfaces=Array.AsReadOnly(items);Egress=Array.AsReadOnly(routes);PhysicalEgress=Array.AsReadOnly(physical);Capture=Array.AsReadOnly(protectedCapture);
        SelectInterface(IPAddress.Parse("1.1.1.1"));
        SelectInterface(IPAddress.Parse("1.1.1.1"),true);
    }
    private static bool Ordered(Ipv4Prefix left,Ipv4Prefix right)=>left.Length>right.Length||(left.Length==right.Length&&left.Network<right.Network);
    public Ipv4RoutingInterface SelectInterface(IPAddress address) => SelectInterface(address,false);
    public Ipv4RoutingInterface SelectInterface(IPAddress address,bool preferPhysical)
    {
        var value=Ipv4Prefix.AddressValue(address);
        var egress=(preferPhysical?PhysicalEgress:Egress).FirstOrDefault(r=>r.Prefix.Contains(value)) ?? throw Ipv4Prefix.Invalid();
        return Interfaces[egress.InterfaceOrdinal];
    }
    public string OutboundTag(ushort ordinal)
    {
        if(ordinal>=Interfaces.Count)throw Ipv4Prefix.Invalid();
        // For example ordinal 3 gives "direct-3".
        return "direct-"+ordinal.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Element comparison uses record value equality, and Generation is not compared.
    /// </summary>
    public bool SemanticallyEquals(Ipv4RoutingPlan other) => other!=null &&
        Interfaces.SequenceEqual(other.Interfaces) && Egress.SequenceEqual(other.Egress) && PhysicalEgress.SequenceEqual(other.PhysicalEgress) && Capture.SequenceEqual(other.Capture);
}
