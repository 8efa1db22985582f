using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using ProxySwitcher.Core;

namespace ProxySwitcher.Core.Tests;

public class EngineProcessTests
{
    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    [Fact]
    public async Task EngineStartsReportsItsControllerAndStops()
    {
        var mixedPort = FreePort();
        var json = ConfigBuilder.Build(new AppSettings { ProxyHost = "proxy.example", ProxyAllPc = true },
            FreePort(), new string('b', 64), false, mixedPort, null, CoreControlOptions.Create(), null);
        var engine = new EngineProcess();
        var ready = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
        var exited = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        engine.ControllerReady += port => ready.TrySetResult(port);
        engine.Exited += () => exited.TrySetResult();

        await engine.StartAsync(ConfigBuilderTests.EnginePath, json, CancellationToken.None);
        var controller = await ready.Task.WaitAsync(TimeSpan.FromSeconds(20));
        Assert.True(engine.IsRunning);
        Assert.Equal(controller, engine.ControllerPort);
        using (var client = new TcpClient()) await client.ConnectAsync(IPAddress.Loopback, mixedPort);
        var pid = engine.ProcessId!.Value;

        await engine.DisposeAsync();
        await exited.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.False(engine.IsRunning);
        Assert.Throws<ArgumentException>(() => Process.GetProcessById(pid));
    }
}
