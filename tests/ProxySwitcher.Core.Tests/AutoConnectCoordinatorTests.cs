using ProxySwitcher.Core;

namespace ProxySwitcher.Core.Tests;

public class AutoConnectCoordinatorTests : IDisposable
{
    private readonly StoreTestFolder folder = new();
    public void Dispose() => folder.Dispose();

    /// <summary>A network that comes up when the test says so.</summary>
    private sealed class Network : INetworkAvailability
    {
        public TaskCompletionSource Waiting { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public TaskCompletionSource Up { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public async Task WaitAsync(CancellationToken cancellationToken)
        {
            Waiting.TrySetResult();
            await Up.Task.WaitAsync(cancellationToken);
        }
    }

    private (ProfileStore Store, SavedConnectionProvider Provider) Saved()
    {
        var store = new ProfileStore(folder.File("profiles"));
        var profile = store.Load().Profiles.Single();
        profile.Host = "proxy.example";
        profile.Port = 3128;
        profile.Protocol = ProxyProtocol.Http;
        profile.UseTls = false;
        store.Save(profile);
        var preferences = new UiPreferencesStore(folder.File("preferences"));
        return (store, new SavedConnectionProvider(store.Load, store.ReadPassword, preferences.TryLoadProxyAllPc));
    }

    [Theory]
    [InlineData(false, AutoConnectReason.RequestStarted)]
    [InlineData(true, AutoConnectReason.SavedProfileChanged)]
    public async Task StartupConnectsSavedProfileOnceNetworkIsThere(bool changedMeanwhile, AutoConnectReason outcome)
    {
        var (store, provider) = Saved();
        var network = new Network();
        SavedConnectionSnapshot? connected = null;
        using var coordinator = new AutoConnectCoordinator(provider, network,
            (snapshot, _) => { connected = snapshot; return Task.CompletedTask; }, () => true);
        var phases = new List<AutoConnectPhase>();
        coordinator.Changed += observation => phases.Add(observation.Phase);

        var run = coordinator.RunStartupAsync(optedIn: true, _ => Task.FromResult(true));
        await network.Waiting.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Null(connected);
        if (changedMeanwhile)
        {
            var profile = store.Load().Profiles.Single();
            profile.Port = 8080;
            store.Save(profile);
        }
        network.Up.SetResult();
        await run.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal(new(AutoConnectPhase.Terminal, outcome), coordinator.Observation);
        if (changedMeanwhile) Assert.Null(connected);
        else Assert.Equal(("proxy.example", 3128, ProxyProtocol.Http), (connected!.Settings.ProxyHost, connected.Settings.ProxyPort, connected.Settings.ProxyProtocol));
        Assert.Equal(changedMeanwhile ? 4 : 5, phases.Count);
        Assert.Equal(AutoConnectPhase.WaitingNetwork, phases[2]);
    }

    [Theory]
    [InlineData(PortableLaunchIntent.LogonRequested, true, AutoConnectReason.RequestStarted)]
    [InlineData(PortableLaunchIntent.Normal, true, AutoConnectReason.LaunchIneligible)]
    [InlineData(PortableLaunchIntent.LogonRequested, false, AutoConnectReason.TaskUnknown)]
    public async Task SignInLaunchConnectsOnlyForLogonIntentAndEligibleTask(PortableLaunchIntent intent, bool taskEnabled, AutoConnectReason outcome)
    {
        var (_, provider) = Saved();
        var network = new Network();
        network.Up.SetResult();
        var connects = 0;
        using var coordinator = new AutoConnectCoordinator(provider, network, (_, _) => { connects++; return Task.CompletedTask; }, () => true);
        // The launcher hands the committed context over in its 8-byte frame.
        var context = PortableLaunchContextCodec.DecodeCommitted(
            PortableLaunchContextCodec.EncodeCommitted(new(intent, PortableRecoveryOutcome.Clean, true)));

        await coordinator.RunAsync(context, optedIn: true, new PortableUserAutoStartState(taskEnabled, true, true, PortableAutoStartError.None));

        Assert.Equal(outcome, coordinator.Observation.Reason);
        Assert.Equal(outcome == AutoConnectReason.RequestStarted ? 1 : 0, connects);
    }
}
