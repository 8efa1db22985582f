using System.Net;
using ProxySwitcher.Core;

namespace ProxySwitcher.Core.Tests;

public class WindowsIpv4PlannerTests
{
    private const uint Lan = 0xC0A8_0100, LanAddress = 0xC0A8_010A, Tunnel = 0x0A08_0000, TunnelAddress = 0x0A08_0002;

    /// <summary>
    /// What CaptureLiveSnapshot returns on a PC whose VPN client holds both /1 halves over the
    /// Ethernet default route. The VPN adapter's name says nothing: the split default marks it.
    /// </summary>
    private static Ipv4RawSnapshot Snapshot(int tunnelDadState = WindowsIpv4Planner.IpDadStatePreferred) => new(
        [
            new(0x11, 5, 25, Guid.NewGuid(), true, false, 6, "Ethernet", "Intel(R) Ethernet"),
            new(0x22, 9, 5, Guid.NewGuid(), true, false, 6, "Local Area Connection 3", "Network adapter")
        ],
        [
            new(0, 0, 0xC0A8_0101, 25, 0),
            new(Lan, 24, 0, 256, 0),
            new(0, 1, 0, 1, 1),
            new(0x8000_0000, 1, 0, 1, 1),
            new(Tunnel, 24, 0, 256, 1)
        ],
        [
            new(LanAddress, 24, 0, WindowsIpv4Planner.IpDadStatePreferred, false),
            new(TunnelAddress, 24, 1, tunnelDadState, false)
        ]);

    [Fact]
    public void PlanFromSnapshotWithVpnKeepsPhysicalEgressBeside()
    {
        Assert.True(WindowsIpv4Planner.TryBuildPlan(Snapshot(), 5, out var plan, out var code));
        Assert.Equal(0U, code);
        Assert.Equal([false, true], plan!.Interfaces.Select(i => i.IsVirtual));
        var internet = IPAddress.Parse("93.184.216.34");
        Assert.Equal("Local Area Connection 3", plan.SelectInterface(internet).Alias);
        Assert.Equal("Ethernet", plan.SelectInterface(internet, preferPhysical: true).Alias);
        Assert.Equal("Ethernet", plan.SelectInterface(IPAddress.Parse("192.168.1.20")).Alias);
        // Internet traffic is captured with blocks longer than the VPN's /1 routes; the PC's own
        // addresses are not captured.
        var value = Ipv4Prefix.AddressValue(internet);
        Assert.Contains(plan.Capture, p => p.Contains(value) && p.Length >= 2);
        Assert.DoesNotContain(plan.Capture, p => p.Contains(LanAddress) || p.Contains(TunnelAddress));
        // What the planner builds is what the broker can send.
        Assert.True(PortableBrokerProtocol.DecodeNetworkPlan(PortableBrokerProtocol.EncodeNetworkPlan(plan)).SemanticallyEquals(plan));
    }

    [Fact]
    public void EgressWithoutPreferredSourceAddressFailsWithCodeSix()
    {
        var snapshot = Snapshot(WindowsIpv4Planner.IpDadStateTentative);
        Assert.True(WindowsIpv4Planner.HasTentativeActiveAddress(snapshot));
        // NL_DAD_STATE 2 is a duplicate address, not a tentative one.
        Assert.False(WindowsIpv4Planner.HasTentativeActiveAddress(Snapshot(2)));
        Assert.False(WindowsIpv4Planner.TryBuildPlan(snapshot, 5, out var plan, out var code));
        Assert.Null(plan);
        Assert.Equal(6U, code);
    }
}
