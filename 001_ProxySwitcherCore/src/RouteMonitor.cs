using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System;
using Microsoft.Win32.SafeHandles;

namespace ProxySwitcher.Core
{
    public sealed record Ipv4RawInterface(ulong Luid, uint Index, uint Metric, Guid Guid, bool IsUp, bool IsLoopback, uint IfType, string Alias, string Description = "");
    public sealed record Ipv4RawRoute(uint Address, byte PrefixLength, uint NextHop, uint Metric, int InterfaceOrdinal);
    public sealed record Ipv4RawUnicastAddress(uint Address, byte PrefixLength, int InterfaceOrdinal, int DadState, bool SkipAsSource);
    /// <summary>
    /// Record equality compares these lists by reference, so two snapshots with identical contents
    /// are unequal unless their elements are compared separately.
    /// </summary>
    public sealed record Ipv4RawSnapshot(
        IReadOnlyList<Ipv4RawInterface> Interfaces,
        IReadOnlyList<Ipv4RawRoute> Routes,
        IReadOnlyList<Ipv4RawUnicastAddress> UnicastAddresses);
}
