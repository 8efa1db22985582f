using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;

namespace ProxySwitcher.Core;

public enum ProxyExitIpStatus
{
    Unknown,
    Detecting,
    Detected,
    Failed
}

/// <summary>
/// Address is set only with Detected.
/// </summary>
public sealed record ProxyExitIpObservation(ProxyExitIpStatus Status, string? Address = null);

/// <summary>
/// Holds the exit address of the current session. A lookup shows Detecting, then its address
/// only if stillValid() still holds when it answers, otherwise Failed. Clear cancels a running
/// lookup and goes back to Unknown; a lookup that Clear or a newer Start replaced publishes
/// nothing. Changed is raised outside the lock after each change.
/// </summary>
internal sealed class ProxyExitIpMonitor
{
    private readonly object gate = new();
    private CancellationTokenSource? running;
    private long generation;

    public ProxyExitIpObservation Current { get; private set; } = new(ProxyExitIpStatus.Unknown);
    public Task Completion { get; private set; } = Task.CompletedTask;
    public event Action? Changed;

    public void Start(Func<CancellationToken, Task<string>> lookup, Func<bool> stillValid, CancellationToken token)
    {
        CancellationTokenSource source;
        long mine;
        lock (gate)
        {
            running?.Cancel();
            running = source = CancellationTokenSource.CreateLinkedTokenSource(token);
            mine = ++generation;
            Current = new(ProxyExitIpStatus.Detecting);
        }
        Changed?.Invoke();
        Completion = RunAsync(lookup, stillValid, source, mine);
    }

    private async Task RunAsync(Func<CancellationToken, Task<string>> lookup, Func<bool> stillValid,
        CancellationTokenSource source, long mine)
    {
        ProxyExitIpObservation result;
        try
        {
            var address = await lookup(source.Token).ConfigureAwait(false);
            result = stillValid() ? new(ProxyExitIpStatus.Detected, address) : new(ProxyExitIpStatus.Failed);
        }
        catch { result = new(ProxyExitIpStatus.Failed); }
        bool publish;
        lock (gate)
        {
            publish = mine == generation;
            if (publish) Current = result;
            if (ReferenceEquals(running, source)) running = null;
        }
        source.Dispose();
        if (publish) Changed?.Invoke();
    }

    public void Clear()
    {
        lock (gate)
        {
            running?.Cancel();
            running = null;
            generation++;
            if (Current.Status == ProxyExitIpStatus.Unknown) return;
            Current = new(ProxyExitIpStatus.Unknown);
        }
        Changed?.Invoke();
    }
}

/// <summary>
/// Asks the address service GeoCountryService uses (it answers with the caller's address as
/// "ip") through the gateway, so the answer is the proxy's exit address.
/// </summary>
internal static class ProxyExitIpService
{
    internal static async Task<string> GetExitIpAsync(ConnectGateway gateway, CancellationToken token)
    {
        var handler = new SocketsHttpHandler
        {
            UseProxy = false,
            AllowAutoRedirect = false,
            UseCookies = false,
            MaxResponseHeadersLength = 8,
            ConnectCallback = (context, cancel) => new ValueTask<Stream>(gateway.OpenAsync(
                context.DnsEndPoint.Host + ":" + context.DnsEndPoint.Port.ToString(CultureInfo.InvariantCulture),
                null, cancel))
        };
        handler.SslOptions.RemoteCertificateValidationCallback = gateway.ValidateServerCertificate;
        using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) };
        using var request = new HttpRequestMessage(HttpMethod.Get, GeoCountryService.Endpoint);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token)
            .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        using var input = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
        var body = await UpdateClient.ReadBoundedAsync(input, GeoCountryService.MaximumResponseBytes, token).ConfigureAwait(false);
        using var document = JsonDocument.Parse(body, new JsonDocumentOptions { MaxDepth = 4 });
        var values = document.RootElement.ValueKind == JsonValueKind.Object
            ? document.RootElement.EnumerateObject().Where(p => p.NameEquals("ip")).ToArray()
            : [];
        if (values.Length == 1 && values[0].Value.ValueKind == JsonValueKind.String &&
            IPAddress.TryParse(values[0].Value.GetString(), out var address))
            return address.ToString();
        throw new IOException("Служба адреса вернула некорректный ответ.");
    }
}
