/*
 * Tests AppLifetimePortableEngineBroker through a factory that either hands over a fake broker or
 * throws. A ready wrapper forwards engine output and reaches Stopped only when the handed broker
 * proves its exit. A declined-elevation failure stops the wrapper and lets one retry make it
 * Ready. Any other startup failure offers no retry.
 */
using System.ComponentModel;
using ProxySwitcher.Core;

namespace ProxySwitcher.Core.Tests;

public class AppLifetimePortableEngineBrokerTests
{
    /// <summary>The broker a factory hands over; it proves its exit once disposed, when told to.</summary>
    private sealed class HandedBroker(bool confirmsExit = true) : IPortableEngineBroker, IAsyncDisposable
    {
        public bool Disposed { get; private set; }
        public bool IsReady => !Disposed;
        public IEngineInstance? OwnedEngine => null;
        /// <summary>
        /// Exit counts as proven only after DisposeAsync and only when the fake is built with
        /// confirmsExit, so the theory's false case leaves the wrapper unable to prove the exit.
        /// </summary>
        public bool IsExitConfirmed => Disposed && confirmsExit;
        public event Action<string>? EngineOutput;
        public void Emit(string line) => EngineOutput?.Invoke(line);
        /// <summary>
        /// These tests never start an engine through the wrapper, so starting throws.
        /// </summary>
        public Task<IEngineInstance> StartAsync(AppSettings settings, int gatewayPort, string gatewayToken, CoreControlOptions control, CancellationToken cancellationToken) =>
            throw new NotSupportedException();
        public ValueTask DisposeAsync() { Disposed = true; return ValueTask.CompletedTask; }
    }

    /// <summary>
    /// The handler is subscribed before the transition is triggered, so the transition cannot be
    /// missed. Continuations run asynchronously, so completing the source inside StateChanged does
    /// not run the awaiting test inline. A state that is never reached fails with a
    /// TimeoutException after ten seconds.
    /// </summary>
    internal static Task Reaches(AppLifetimePortableEngineBroker broker, AppLifetimeBrokerState state)
    {
        var reached = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        broker.StateChanged += value => { if (value == state) reached.TrySetResult(); };
        return reached.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Theory]
    [InlineData(true, AppLifetimeBrokerState.Stopped)]
    [InlineData(false, AppLifetimeBrokerState.ShutdownUnknown)]
    public async Task ReadyBrokerForwardsOutputAndShutsDownOnlyWithProvenExit(bool confirmsExit, AppLifetimeBrokerState final)
    {
        var handed = new HandedBroker(confirmsExit);
        await using var broker = new AppLifetimePortableEngineBroker(_ => Task.FromResult<IPortableEngineBroker>(handed));
        var lines = new List<string>();
        broker.EngineOutput += lines.Add;

        await broker.InitializeAsync();
        Assert.Equal(AppLifetimeBrokerState.Ready, broker.State);
        Assert.True(broker.IsReady);
        handed.Emit("sing-box started");
        Assert.Equal(["sing-box started"], lines);

        Assert.Equal(confirmsExit, await broker.ShutdownAsync());
        Assert.True(handed.Disposed);
        Assert.Equal(final, broker.State);
        Assert.Equal(confirmsExit, broker.IsExitConfirmed);
        Assert.False(broker.IsReady);
    }

    [Fact]
    public async Task DeclinedElevationFailsStopsAndCanBeRetried()
    {
        var calls = 0;
        var handed = new HandedBroker();
        // The first factory call fails as a declined prompt with dispatchPossible false, and every
        // later call hands over the fake broker, so calls counts the start attempts.
        await using var broker = new AppLifetimePortableEngineBroker(_ => ++calls == 1
            // The UAC prompt declined: ShellExecute fails with 1223 and no broker process exists.
            ? throw new PortableBrokerStartupFailure(
                PortableBrokerFailureException.FromWindows(new Win32Exception(1223), PortableBrokerLaunchStage.ShellLaunch),
                new PortableBrokerStartupOwnership(null, dispatchPossible: false))
            : Task.FromResult<IPortableEngineBroker>(handed));
        // Registered before InitializeAsync so that a Stopped raised during the failed start is
        // still seen.
        var stopped = Reaches(broker, AppLifetimeBrokerState.Stopped);

        var error = await Assert.ThrowsAsync<PortableBrokerFailureException>(() => broker.InitializeAsync());
        Assert.Equal((PortableBrokerFailureCode.WindowsOperationFailed, 1223, "shell_launch"), (error.Code, error.NativeErrorCode, error.DiagnosticStage));
        Assert.Same(error, broker.InitializationFailure);
        await stopped;
        Assert.True(broker.CanRetryDeclinedElevation);
        Assert.False(broker.IsReady);

        Assert.True(await broker.TryRetryDeclinedElevationAsync());
        Assert.Equal((2, AppLifetimeBrokerState.Ready), (calls, broker.State));
        Assert.False(broker.CanRetryDeclinedElevation);
    }

    [Fact]
    public async Task OtherStartupFailureOffersNoRetry()
    {
        // Exited(1) is a startup failure without the declined-prompt error, so the wrapper offers
        // no retry and TryRetryDeclinedElevationAsync returns false.
        await using var broker = new AppLifetimePortableEngineBroker(_ => throw new PortableBrokerStartupFailure(
            PortableBrokerFailureException.Exited(1), new PortableBrokerStartupOwnership(null, dispatchPossible: false)));
        var stopped = Reaches(broker, AppLifetimeBrokerState.Stopped);
        await Assert.ThrowsAsync<PortableBrokerFailureException>(() => broker.InitializeAsync());
        await stopped;
        Assert.False(broker.CanRetryDeclinedElevation);
        Assert.False(await broker.TryRetryDeclinedElevationAsync());
    }
}
