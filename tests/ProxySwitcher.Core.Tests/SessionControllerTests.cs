/*
 * Runs SessionController against the ProxyDaemons fixture, which all tests in the class share,
 * with a new state folder per test that Dispose removes. Isolated builds a controller for the
 * loopback HTTP proxy, with the fixture's root and the real exit-IP lookup. The tests cover a
 * check, a full connection through the mixed port, an engine that dies, and refused starts. After
 * each one they verify that the controller owns nothing and that its phase and error are as
 * expected.
 */
using System.Diagnostics;

namespace ProxySwitcher.Core.Tests;

/// <summary>
/// Checks and connections as the program's check modes run them: the isolated constructor with
/// the loopback tinyproxy of ProxyDaemons, its test root and, for connections, the sing-box
/// stand-in on a mixed port.
/// </summary>
public sealed class SessionControllerTests(ProxyDaemons daemons) : IClassFixture<ProxyDaemons>, IDisposable
{
    private readonly string state = Directory.CreateTempSubdirectory("session-tests-").FullName;
    /// <summary>
    /// Each access gives a new token that cancels 60 seconds later, bounding the call it is passed
    /// to.
    /// </summary>
    private static CancellationToken Soon => new CancellationTokenSource(TimeSpan.FromSeconds(60)).Token;

    /// <summary>
    /// The endpoint is the fixture's plain HTTP proxy, trusted through daemons.Root. The engine
    /// path and mixed port can be overridden for the failure tests.
    /// </summary>
    private SessionController Isolated(string? enginePath = null, int mixedPort = 0, DiagnosticLog? log = null) =>
        new(enginePath ?? ConfigBuilderTests.EnginePath,
            ProxyEndpoint.Create("127.0.0.1", daemons.Http, ProxyProtocol.Http, false), daemons.Root, state, mixedPort,
            diagnostics: log, exitIpLookup: ProxyExitIpService.GetExitIpAsync);

    /// <summary>
    /// These settings match the endpoint given to Isolated, with ProxyAllPc turned on.
    /// </summary>
    private AppSettings Settings => new()
    {
        ProxyHost = "127.0.0.1", ProxyPort = daemons.Http, ProxyProtocol = ProxyProtocol.Http, ProxyUseTls = false,
        ProxyAllPc = true,
    };

    /// <summary>
    /// Polls every 100 ms and throws a TimeoutException with the given description after 20
    /// seconds.
    /// </summary>
    private static async Task Until(Func<bool> condition, string what)
    {
        for (var waited = Stopwatch.StartNew(); !condition(); await Task.Delay(100))
            if (waited.Elapsed > TimeSpan.FromSeconds(20)) throw new TimeoutException(what);
    }

    [Theory]
    [InlineData(ProxyDaemons.Password, null)]
    [InlineData("wrong", "Прокси отклонил логин или пароль (HTTP 401). Новые соединения через шлюз закрыты; проверьте реквизиты.")]
    public async Task CheckOfTheLoopbackProxyLeavesNothingRunning(string password, string? error)
    {
        await using var session = Isolated();

        var check = session.CheckAsync(ProxyDaemons.User, password, Soon);

        if (error is null) await check;
        else Assert.Equal(error, (await Assert.ThrowsAsync<UserVisibleException>(() => check)).Message);
        Assert.Equal(error is null ? "checked" : "error", session.PhaseName);
        Assert.Equal(error, session.LastError);
        // Whether the check passes or fails, the controller owns no resources afterwards.
        Assert.Equal((null, null, false), session.OwnedResources);
        // Opening session.lock with FileShare.None succeeds only once the controller has released
        // the file.
        File.Open(Path.Combine(state, "session.lock"), FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
    }

    [Fact]
    public async Task IsolatedConnectionRelaysThroughTheEngineShowsItAndStopsCleanly()
    {
        using var log = new DiagnosticLog(Path.Combine(state, "log"));
        var mixedPort = ProxyDaemons.FreePort();
        await using var connected = Isolated(mixedPort: mixedPort, log: log);

        await connected.ConnectAsync(Settings, ProxyDaemons.User, ProxyDaemons.Password, Soon);
        Assert.Equal(("connected", true), (connected.PhaseName, connected.IsRunning));

        // A client of the mixed port, as a program pointed at it, reaches the echo target.
        var target = $"127.0.0.1:{daemons.Echo}";
        var (stream, reply) = await ConnectGatewayTests.LocalConnect(mixedPort, target, null);
        using (stream)
        {
            Assert.StartsWith("HTTP/1.1 200 ", reply);
            Assert.Equal("ping", await ConnectGatewayTests.Echo(stream, "ping"));

            // The relayed connection shows up in Connections with four sent bytes, the length of
            // "ping". Polling is used because the list changes while the connection is open.
            await Until(() => connected.Connections.Snapshot().Any(r => r.Target == target && r.Route == "nl" &&
                r.State == "Подключено" && r.SentBytes == 4), "the relayed connection in Connections");
        }
        // The lookup goes through the proxy to the fixture's site, which answers with ExitAddress.
        await connected.ExitIpCompletion;
        Assert.Equal(new ProxyExitIpObservation(ProxyExitIpStatus.Detected, ProxyDaemons.ExitAddress), connected.ExitIp);
        // The engine's process ID is taken before stopping, so that its exit can be checked
        // afterwards.
        var engine = connected.CoreProcessId!.Value;

        await connected.StopAsync();

        Assert.Equal(("disconnected", false, null), (connected.PhaseName, connected.IsRunning, connected.LastError));
        Assert.Equal((null, null, false), connected.OwnedResources);
        // GetProcessById throws ArgumentException once no process with that ID is running.
        Assert.Throws<ArgumentException>(() => Process.GetProcessById(engine));
        Assert.Equal(ProxyExitIpStatus.Unknown, connected.ExitIp.Status);
        Assert.All(connected.Connections.Snapshot(), r => Assert.Equal("Завершено", r.State));
        // The engine's output reached the diagnostic log.
        Assert.Contains("restful api listening at", File.ReadAllText(log.CurrentFilePath));
    }

    [Fact]
    public async Task EngineThatStopsByItselfEndsTheSession()
    {
        await using var session = Isolated(mixedPort: ProxyDaemons.FreePort());
        await session.ConnectAsync(Settings, ProxyDaemons.User, ProxyDaemons.Password, Soon);

        // The engine is killed from outside. The controller notices the exit by itself and exposes
        // the stop it starts as EngineExitStopCompletion.
        using (var engine = Process.GetProcessById(session.CoreProcessId!.Value)) engine.Kill();
        await Until(() => session.EngineExitStopCompletion is not null, "the engine's exit");
        await session.EngineExitStopCompletion!;

        Assert.Equal("crashed", session.PhaseName);
        Assert.Equal("Ядро остановилось. Системного kill switch нет: закройте защищаемые приложения. Автоподключение выключено.", session.LastError);
        Assert.Equal((null, null, false), session.OwnedResources);
    }

    [Fact]
    public async Task ConnectionIsRefusedWithoutAReadyBrokerOrWithoutTheEngine()
    {
        // This controller is built without an isolated endpoint. No broker component is ready
        // here, so connecting is refused and the error phase is set.
        await using (var program = new SessionController(ConfigBuilderTests.EnginePath))
        {
            var refused = await Assert.ThrowsAsync<UserVisibleException>(() =>
                program.ConnectAsync(new AppSettings { ProxyHost = "proxy.example" }, "", "", Soon));
            Assert.Equal("Проверенный сетевой компонент не готов. Перезапустите корневой ProxySwitcher.exe и подтвердите Windows UAC.", refused.Message);
            Assert.Equal(("error", refused.Message, false), (program.PhaseName, program.LastError, program.IsRunning));
        }

        // An engine path that does not exist is refused with a message naming sing-box, and
        // nothing is left owned.
        await using var isolated = Isolated(Path.Combine(state, "missing", "sing-box.exe"), ProxyDaemons.FreePort());
        var missing = await Assert.ThrowsAsync<UserVisibleException>(() =>
            isolated.ConnectAsync(Settings, ProxyDaemons.User, ProxyDaemons.Password, Soon));
        Assert.StartsWith("Ядро sing-box не найдено", missing.Message);
        Assert.Equal((null, null, false), isolated.OwnedResources);
    }

    public void Dispose()
    {
        try { Directory.Delete(state, true); } catch (IOException) { }
    }
}
