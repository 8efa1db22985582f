/*
 * Starts the loopback proxy fixture and tears all of it down again. The constructor first builds a
 * test root and a leaf certificate, written as PEM into the temp folder. It then opens in-process
 * listeners for the echo target and the HTTPS site, and launches each daemon with a generated
 * configuration, waiting for its port before starting the next. Ports are picked in advance with
 * FreePort so that the configurations can name them. Started processes and listeners are recorded
 * in lists that Dispose walks, and a failure during construction disposes whatever was already
 * started before rethrowing.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace ProxySwitcher.Core.Tests;

/// <summary>
/// Real proxies from Debian packages on loopback: tinyproxy (HTTP CONNECT, Basic auth), microsocks
/// (SOCKS5, user and password), dante (SOCKS4), stunnel4 (TLS in front of tinyproxy and
/// microsocks). Besides them: an echo target, and a TLS server on port 443 of a random 127.x
/// address that stands for example.com and api.country.is; tinyproxy resolves those two names to
/// it through nss_wrapper, so nothing leaves the machine (port 443 needs root, as CI runs). All
/// certificates come from Root.
/// </summary>
public sealed class ProxyDaemons : IDisposable
{
    /// <summary>
    /// Credentials that tinyproxy and microsocks require, and the address the HTTPS site returns as
    /// the exit IP in its JSON answer.
    /// </summary>
    public const string User = "alice", Password = "s3cret", ExitAddress = "203.0.113.7";
    public X509Certificate2 Root { get; }
    public int Echo { get; }
    /// <summary>
    /// Property initializers run before the constructor body, so these ports exist by the time the
    /// configuration files and stunnel's connect lines refer to them.
    /// </summary>
    public int Http { get; } = FreePort();
    public int Https { get; } = FreePort();
    public int Socks5 { get; } = FreePort();
    public int Socks5Tls { get; } = FreePort();
    public int Socks4 { get; } = FreePort();
    /// <summary>
    /// Configurations, certificates and logs; removed with the daemons.
    /// </summary>
    public string Folder => directory;
    /// <summary>
    /// Created when the instance is built, before the constructor body runs. Dispose deletes it
    /// recursively.
    /// </summary>
    private readonly string directory = Directory.CreateTempSubdirectory("gateway-tests-").FullName;
    private readonly List<Process> processes = new();
    private readonly List<TcpListener> listeners = new();

    public ProxyDaemons()
    {
        try
        {
            using var rootKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var rootRequest = new CertificateRequest("CN=ProxySwitcher Test Root", rootKey, HashAlgorithmName.SHA256);
            // A critical basic-constraints extension marks the root as a CA with no path-length
            // limit, and its key usage allows only certificate signing.
            rootRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            rootRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign, true));
            Root = rootRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(7));
            using var leafKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var leafRequest = new CertificateRequest("CN=example.com", leafKey, HashAlgorithmName.SHA256);
            var names = new SubjectAlternativeNameBuilder();
            names.AddDnsName("example.com");
            names.AddDnsName("api.country.is");
            // The loopback address covers the stunnel listeners on 127.0.0.1. The site's random
            // 127.x address is not listed, so clients reach the site by name.
            names.AddIpAddress(IPAddress.Loopback);
            leafRequest.CertificateExtensions.Add(names.Build());
            // CertificateRequest.Create rejects a leaf that outlives its issuer, so the leaf ends
            // one day before the root.
            using var issued = leafRequest.Create(Root, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(6), [1, 2, 3, 4]);
            // Create returns a certificate without a private key. CopyWithPrivateKey attaches the
            // key so that SslStream can authenticate as a server with it below.
            var leaf = issued.CopyWithPrivateKey(leafKey);
            // stunnel reads certificate and key from one PEM file, so both go into leaf.pem.
            File.WriteAllText(Path.Combine(directory, "leaf.pem"), leaf.ExportCertificatePem() + "\n" + leafKey.ExportPkcs8PrivateKeyPem() + "\n");

            // Port 0 lets the OS choose the echo port, which is read back from the bound endpoint.
            var echo = Listen(IPAddress.Loopback, 0);
            Echo = ((IPEndPoint)echo.LocalEndpoint).Port;
            // Copying the stream onto itself returns every byte the client sends until the client
            // closes.
            _ = Serve(echo, async stream => await stream.CopyToAsync(stream));
            var site = new IPAddress([127, (byte)Random.Shared.Next(1, 255), (byte)Random.Shared.Next(1, 255), 9]);
            _ = Serve(Listen(site, 443), async stream =>
            {
                using var tls = new SslStream(stream);
                await tls.AuthenticateAsServerAsync(leaf);
                var buffer = new byte[4096];
                // The request is not parsed. Any first read that has data gets the same JSON
                // answer, and a client that closes without sending anything gets nothing.
                if (await tls.ReadAsync(buffer) == 0) return;
                // Content-Length counts characters, which equals bytes here because the body is
                // ASCII.
                var body = $"{{\"ip\":\"{ExitAddress}\",\"country\":\"NL\"}}";
                await tls.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: application/json\r\n" +
                    $"Content-Length: {body.Length}\r\nConnection: close\r\n\r\n{body}"));
            });

            // Entries in hosts-file format for nss_wrapper, mapping both names to the site
            // address.
            File.WriteAllText(Path.Combine(directory, "hosts"), $"{site} example.com\n{site} api.country.is\n");
            // tinyproxy runs with -d so it stays in the foreground as the started process. The
            // ConnectPort lines limit CONNECT to port 443 and the echo port.
            Run("tinyproxy", Http, "-d", "-c", Write("tinyproxy.conf",
                $"Port {Http}\nListen 127.0.0.1\nTimeout 30\nBasicAuth {User} {Password}\nConnectPort 443\nConnectPort {Echo}\n"),
                ("LD_PRELOAD", NssWrapper()), ("NSS_WRAPPER_HOSTS", Path.Combine(directory, "hosts")));
            Run("microsocks", Socks5, "-i", "127.0.0.1", "-p", Socks5.ToString(), "-u", User, "-P", Password);
            Run("danted", Socks4, "-f", Write("danted.conf",
                $"logoutput: {Path.Combine(directory, "danted.log")}\ninternal: 127.0.0.1 port = {Socks4}\nexternal: 127.0.0.1\n" +
                "clientmethod: none\nsocksmethod: none\nuser.privileged: root\nuser.unprivileged: nobody\n" +
                "client pass { from: 127.0.0.0/8 to: 0.0.0.0/0 }\nsocks pass { from: 127.0.0.0/8 to: 0.0.0.0/0 }\n"),
                "-p", Path.Combine(directory, "danted.pid"));
            var pem = Path.Combine(directory, "leaf.pem");
            // stunnel stays in the foreground without a pid file and terminates TLS on two ports
            // with the leaf certificate: Https forwards to tinyproxy and Socks5Tls forwards to
            // microsocks.
            Run("stunnel4", Https, Write("stunnel.conf",
                $"foreground = yes\npid =\ndebug = 3\n[https]\naccept = 127.0.0.1:{Https}\nconnect = 127.0.0.1:{Http}\ncert = {pem}\n" +
                $"[socks5]\naccept = 127.0.0.1:{Socks5Tls}\nconnect = 127.0.0.1:{Socks5}\ncert = {pem}\n"));
            // Run waited only on the Https port, so the second stunnel port is checked here.
            WaitForPort(Socks5Tls);
        }
        catch
        {
            // A throwing constructor leaves no instance for xUnit to dispose, so processes and
            // listeners started so far are released here before rethrowing.
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// Binds to port 0 to learn a free port, then stops the listener so that a daemon can bind that
    /// port.
    /// </summary>
    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private TcpListener Listen(IPAddress address, int port)
    {
        var listener = new TcpListener(address, port);
        listener.Start();
        // Recorded so that Dispose stops the listener, which also ends its Serve loop.
        listeners.Add(listener);
        return listener;
    }

    internal static async Task Serve(TcpListener listener, Func<NetworkStream, Task> handle)
    {
        while (true)
        {
            TcpClient client;
            // Once the listener is stopped, the accept throws and the loop ends.
            try { client = await listener.AcceptTcpClientAsync(); }
            catch (Exception) { return; }
            // Each client is handled on its own task, so a slow peer does not hold up further
            // accepts.
            _ = Task.Run(async () =>
            {
                // The client is disposed when the handler ends, whether it finishes or throws.
                using (client)
                    try { await handle(client.GetStream()); } catch (Exception) { /* the peer went away */ }
            });
        }
    }

    private string Write(string name, string text)
    {
        var path = Path.Combine(directory, name);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Looks in every directory directly under /usr/lib for libnss_wrapper.so and takes the first
    /// one that exists.
    /// </summary>
    private static string NssWrapper() =>
        Directory.GetDirectories("/usr/lib").Select(folder => Path.Combine(folder, "libnss_wrapper.so")).FirstOrDefault(File.Exists)
        ?? throw new InvalidOperationException("libnss_wrapper.so not found: apt-get install libnss-wrapper");

    /// <summary>
    /// Arguments mix plain strings for the command line with (name, value) tuples that set
    /// environment variables. Any other type fails the string cast.
    /// </summary>
    private void Run(string program, int port, params object[] arguments)
    {
        var start = new ProcessStartInfo(program) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments)
            if (argument is (string name, string value)) start.Environment[name] = value;
            else start.ArgumentList.Add((string)argument);
        var process = Process.Start(start)!;
        processes.Add(process);
        // The output is read asynchronously and dropped, so the redirected pipes keep draining
        // while the daemon runs.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // Each daemon must accept connections before the next one starts. One that exits early
        // fails at once with its exit code.
        WaitForPort(port, process);
    }

    private static void WaitForPort(int port, Process? process = null)
    {
        // Tries to connect every 20 ms for up to 10 seconds. A refused connection raises
        // SocketException and means try again.
        for (var waited = Stopwatch.StartNew(); waited.Elapsed < TimeSpan.FromSeconds(10); Thread.Sleep(20))
        {
            if (process is { HasExited: true })
                throw new InvalidOperationException($"{process.StartInfo.FileName} exited with {process.ExitCode}");
            // A single successful connect, closed at once, shows that something is listening.
            try { using var client = new TcpClient(); client.Connect(IPAddress.Loopback, port); return; }
            catch (SocketException) { }
        }
        throw new TimeoutException($"Nothing listens on port {port}");
    }

    public void Dispose()
    {
        foreach (var process in processes)
        {
            // Kill(true) ends the whole process tree. InvalidOperationException covers a process
            // that has already exited.
            try { process.Kill(true); process.WaitForExit(5000); } catch (InvalidOperationException) { }
            process.Dispose();
        }
        foreach (var listener in listeners) listener.Stop();
        // A failed delete is ignored, so disposal still completes.
        try { Directory.Delete(directory, true); } catch (IOException) { }
    }
}
