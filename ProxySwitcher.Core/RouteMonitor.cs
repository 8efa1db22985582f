/*
 * Registers IP Helper change notifications for IPv4 routes, interfaces and unicast addresses, and
 * forwards each event to a caller-supplied handler along with a RoutingInvalidationReason and the
 * raw notification type. The records are plain data shapes for interfaces, routes and unicast
 * addresses, and nothing in this file uses them. The constructor registers the three notifications
 * in order, and any failure cancels those already registered before rethrowing. Dispose cancels
 * every stored registration.
 */
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System;
using System.ComponentModel;
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;

namespace ProxySwitcher.Core
{
    public sealed record Ipv4RawInterface(ulong Luid, uint Index, uint Metric, Guid Guid, bool IsUp, bool IsLoopback, uint IfType, string Alias, string Description = "");
    public sealed record Ipv4RawRoute(uint Address, byte PrefixLength, uint NextHop, uint Metric, int InterfaceOrdinal);
    public sealed record Ipv4RawUnicastAddress(uint Address, byte PrefixLength, int InterfaceOrdinal, int DadState, bool SkipAsSource);
    public sealed record Ipv4RawSnapshot(
        IReadOnlyList<Ipv4RawInterface> Interfaces,
        IReadOnlyList<Ipv4RawRoute> Routes,
        IReadOnlyList<Ipv4RawUnicastAddress> UnicastAddresses);

    /// <summary>
    /// IP Helper change notifications for IPv4 routes, interfaces and unicast addresses, each
    /// handed on with its MIB_NOTIFICATION_TYPE. The handler runs on the thread pool, never inside
    /// the callback, so that it may cancel the registration.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal sealed class RouteMonitor : IDisposable
    {
        /// <summary>
        /// The AF_INET value, which limits all three registrations to IPv4.
        /// </summary>
        private const ushort AfInet = 2;
        /// <summary>
        /// Only notificationType reaches the handler; the context and row pointer are ignored.
        /// </summary>
        private delegate void ChangeCallback(nint context, nint row, int notificationType);

        [DllImport("iphlpapi.dll")]
        private static extern uint NotifyRouteChange2(ushort family, ChangeCallback callback, nint context,
            [MarshalAs(UnmanagedType.U1)] bool initialNotification, out nint handle);

        [DllImport("iphlpapi.dll")]
        private static extern uint NotifyIpInterfaceChange(ushort family, ChangeCallback callback, nint context,
            [MarshalAs(UnmanagedType.U1)] bool initialNotification, out nint handle);

        [DllImport("iphlpapi.dll")]
        private static extern uint NotifyUnicastIpAddressChange(ushort family, ChangeCallback callback, nint context,
            [MarshalAs(UnmanagedType.U1)] bool initialNotification, out nint handle);

        [DllImport("iphlpapi.dll")]
        private static extern uint CancelMibChangeNotify2(nint handle);

        /// <summary>The delegates stay referenced while Windows may call them.</summary>
        private readonly ChangeCallback routes, interfaces, addresses;
        /// <summary>
        /// Holds only handles whose registration succeeded, so Dispose cancels exactly what Windows
        /// holds.
        /// </summary>
        private readonly List<nint> handles = new();

        /// <summary>Throws a Win32Exception when a registration fails.</summary>
        internal RouteMonitor(Action<RoutingInvalidationReason, uint> changed)
        {
            // Each callback only queues work and returns at once; the int type is cast to uint
            // without changing its bits.
            ChangeCallback For(RoutingInvalidationReason reason) =>
                (_, _, type) => ThreadPool.QueueUserWorkItem(_ => changed(reason, (uint)type));
            routes = For(RoutingInvalidationReason.RouteChanged);
            interfaces = For(RoutingInvalidationReason.InterfaceChanged);
            addresses = For(RoutingInvalidationReason.AddressChanged);
            try
            {
                // Passing false means no callback fires for existing state, and context is 0
                // because each closure already carries its reason.
                Add(NotifyRouteChange2(AfInet, routes, 0, false, out var route), route);
                Add(NotifyIpInterfaceChange(AfInet, interfaces, 0, false, out var iface), iface);
                Add(NotifyUnicastIpAddressChange(AfInet, addresses, 0, false, out var address), address);
            }
            catch
            {
                // Cancels whatever was already added: if the interface registration fails, only
                // the route handle is cancelled.
                Dispose();
                throw;
            }
        }

        private void Add(uint status, nint handle)
        {
            // A nonzero status is a Win32 error code, and its handle is not stored.
            if (status != 0) throw new Win32Exception((int)status);
            handles.Add(handle);
        }

        public void Dispose()
        {
            // Clearing the list makes a second Dispose call cancel nothing.
            foreach (var handle in handles) CancelMibChangeNotify2(handle);
            handles.Clear();
        }
    }
}
