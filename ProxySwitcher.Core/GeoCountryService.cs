/*
 * Looks up the caller's country from a public geolocation endpoint over a direct connection that
 * ignores any system proxy, and returns null unless the reply is a small, well-formed JSON object.
 * Each call links the caller's token to a per-call deadline of at most five seconds. The body is
 * read into a buffer one byte larger than the limit, so an oversized reply is detected without
 * reading all of it. A single two-letter "country" string is then resolved through
 * CountryCatalog.Find. Caller cancellation propagates, while deadline expiry and any other failure
 * give null.
 */
using System.Buffers;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text.Json;
using System.Security.Cryptography;

namespace ProxySwitcher.Core;

public sealed class GeoCountryService : IDisposable
{
    public static Uri Endpoint { get; } = new("https://api.country.is/");
    public const int MaximumResponseBytes = 4096;
    private readonly HttpClient client; private readonly TimeSpan deadline;
    public GeoCountryService() : this(CreateDirectHandler(),TimeSpan.FromSeconds(4))
    {
    }
    internal static SocketsHttpHandler CreateDirectHandler()
        => new()
        {
            UseProxy = false,
            AllowAutoRedirect = false,
            UseCookies = false,
            ConnectTimeout = TimeSpan.FromSeconds(3),
            MaxResponseHeadersLength = 8
        };
    internal GeoCountryService(HttpMessageHandler handler,TimeSpan? deadline=null)
    {
        this.deadline=deadline??TimeSpan.FromSeconds(4);
        // Deadline must lie in (0, 5s]; for example 6 seconds or zero throws.
        if(this.deadline<=TimeSpan.Zero || this.deadline>TimeSpan.FromSeconds(5)) throw new ArgumentOutOfRangeException(nameof(deadline));
        // The client owns and disposes the handler, and its own timeout is disabled so only the
        // linked token limits each call.
        client=new HttpClient(handler,true){Timeout=Timeout.InfiniteTimeSpan};
    }
    public async Task<CountryInfo?> GetClientCountryAsync(CancellationToken cancellationToken) {
        cancellationToken.ThrowIfCancellationRequested();
        using var timeout=CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeout.CancelAfter(deadline);
        // The extra byte is a sentinel: if 4097 bytes arrive, the body exceeded the limit.
        var buffer=new byte[MaximumResponseBytes+1];
        try{
            using var request=new HttpRequestMessage(HttpMethod.Get,Endpoint);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            using var response=await client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,timeout.Token).ConfigureAwait(false);
            // A missing Content-Length compares as false here, so replies of unknown length fall
            // through to the bounded read.
            if(!response.IsSuccessStatusCode || response.Content.Headers.ContentLength>MaximumResponseBytes)return null;
            using var input=await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);
            int count=0,read;
            while(count<buffer.Length && (read=await input.ReadAsync(buffer.AsMemory(count),timeout.Token).ConfigureAwait(false))!=0)count+=read;
            // The loop stops when the buffer is full or the stream ends.
            if(count>MaximumResponseBytes)return null;
            using var document=JsonDocument.Parse(buffer.AsMemory(0,count),new JsonDocumentOptions{ MaxDepth=4 });
            var root=document.RootElement;
            if(root.ValueKind!=JsonValueKind.Object)return null;
            // Exactly one "country" property is required, so duplicated keys are rejected.
            var properties=root.EnumerateObject().Where(property=>property.NameEquals("country")).ToArray();
            if(properties.Length!=1 || properties[0].Value.ValueKind!=JsonValueKind.String)return null;
            var value=properties[0].Value.GetString();
            // For example {"country":"DE"} looks up "DE", while "DEU" or "" gives null.
            return value is {Length:2}?CountryCatalog.Find(value):null;
        }
        catch(OperationCanceledException) when(!cancellationToken.IsCancellationRequested){return null;}
        catch(OperationCanceledException){throw;}
        catch{return null;}
        finally{CryptographicOperations.ZeroMemory(buffer);}
    }
    public void Dispose()=>client.Dispose();
}
