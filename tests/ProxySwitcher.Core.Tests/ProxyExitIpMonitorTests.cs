/*
 * Drives ProxyExitIpMonitor with lookups that the test controls. Start takes the lookup, a
 * validity check and a token, and the status is Detecting right after it. Completion finishes once
 * the lookup's outcome has been applied. The tests check the published observations, and that
 * Clear cancels a running lookup and resets the status to Unknown.
 */
using static ProxySwitcher.Core.ProxyExitIpStatus;

namespace ProxySwitcher.Core.Tests;

public sealed class ProxyExitIpMonitorTests
{
    [Fact]
    public async Task PublishesTheLookedUpAddress_AndDropsItOnClear()
    {
        var monitor = new ProxyExitIpMonitor();
        var seen = new List<ProxyExitIpStatus>();
        // Records the status at every Changed event, giving the sequence checked at the end.
        monitor.Changed += () => seen.Add(monitor.Current.Status);
        var answer = new TaskCompletionSource<string>();
        monitor.Start(_ => answer.Task, () => true, CancellationToken.None);
        Assert.Equal(Detecting, monitor.Current.Status);
        answer.SetResult("203.0.113.7");
        await monitor.Completion;
        Assert.Equal(new ProxyExitIpObservation(Detected, "203.0.113.7"), monitor.Current);
        monitor.Clear();
        Assert.Equal(new ProxyExitIpObservation(Unknown), monitor.Current);
        Assert.Equal([Detecting, Detected, Unknown], seen);
    }

    [Fact]
    public async Task ALookupNoLongerValidOrClearedShowsNoAddress()
    {
        var monitor = new ProxyExitIpMonitor();
        // A validity check that returns false turns even a successful lookup into Failed, with no
        // address.
        monitor.Start(_ => Task.FromResult("203.0.113.7"), () => false, CancellationToken.None);
        await monitor.Completion;
        Assert.Equal(new ProxyExitIpObservation(Failed), monitor.Current);

        var answer = new TaskCompletionSource<string>();
        var lookupToken = CancellationToken.None;
        monitor.Start(token => { lookupToken = token; return answer.Task; }, () => true, CancellationToken.None);
        // Clearing before the answer arrives cancels the lookup's token, and the late answer is
        // not published.
        monitor.Clear();
        answer.SetResult("203.0.113.7");
        await monitor.Completion;
        Assert.True(lookupToken.IsCancellationRequested);
        Assert.Equal(new ProxyExitIpObservation(Unknown), monitor.Current);
    }
}
