// Stands in for the internet path between the launcher and the real HTTPS servers: an HTTP proxy on
// 127.0.0.1 that accepts "CONNECT host:port", ends TLS with a certificate for that host from the local CA,
// and pipes the decrypted bytes to the in-process Kestrel app (plain HTTP on loopback; the Host header routes).
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;

namespace ValvoRo.Stubs;

public sealed class HttpsProxy(int port, int backendPort, CertificateAuthority certificates) : IDisposable
{
    readonly TcpListener listener = new(IPAddress.Loopback, port);
    readonly CancellationTokenSource stop = new();

    public void Start()
    {
        listener.Start();
        _ = Accept();
    }

    async Task Accept()
    {
        try
        {
            while (true) _ = Serve(await listener.AcceptTcpClientAsync(stop.Token));
        }
        catch (Exception ex) when (ex is OperationCanceledException or SocketException or ObjectDisposedException) { }
    }

    async Task Serve(TcpClient client)
    {
        using (client)
        using (var backend = new TcpClient())
        {
            try
            {
                var stream = client.GetStream();
                var head = await ReadHead(stream);
                var request = head.Split("\r\n")[0].Split(' ');
                // Only CONNECT tunnels are handled, so a plain proxied HTTP request gets 405 here
                // rather than being forwarded as a general HTTP proxy would.
                if (request.Length < 3 || !request[0].Equals("CONNECT", StringComparison.OrdinalIgnoreCase))
                {
                    await Reply(stream, "405 Method Not Allowed", "Yalnızca CONNECT (https) destekleniyor.\n");
                    return;
                }
                // The port in the target is ignored: it is cut off only to find the host for the
                // certificate, and every tunnel leads to the local backend whatever host and port
                // were asked for.
                var target = request[1];
                var colon = target.LastIndexOf(':');
                var host = (colon > 0 ? target[..colon] : target).Trim('[', ']');
                await Reply(stream, "200 Connection Established", null);
                await using var tls = new SslStream(stream, false);
                await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
                {
                    ServerCertificate = certificates.For(host),
                    ApplicationProtocols = [SslApplicationProtocol.Http11]
                }, stop.Token);
                await backend.ConnectAsync(IPAddress.Loopback, backendPort, stop.Token);
                var plain = backend.GetStream();
                // Whichever side ends first ends the tunnel; the usings close both sockets.
                await Task.WhenAny(tls.CopyToAsync(plain, stop.Token), plain.CopyToAsync(tls, stop.Token));
            }
            catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or System.Security.Authentication.AuthenticationException or ObjectDisposedException) { }
        }
    }

    static async Task<string> ReadHead(NetworkStream stream)
    {
        var bytes = new List<byte>();
        var one = new byte[1];
        while (bytes.Count < 16384 && await stream.ReadAsync(one) == 1)
        {
            bytes.Add(one[0]);
            if (bytes.Count >= 4 && bytes[^1] == '\n' && bytes[^2] == '\r' && bytes[^3] == '\n' && bytes[^4] == '\r') break;
        }
        return Encoding.ASCII.GetString([.. bytes]);
    }

    static Task Reply(NetworkStream stream, string status, string? body)
    {
        var bytes = Encoding.UTF8.GetBytes(body ?? "");
        var head = body is null ? $"HTTP/1.1 {status}\r\n\r\n"
            : $"HTTP/1.1 {status}\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Length: {bytes.Length}\r\nConnection: close\r\n\r\n";
        return stream.WriteAsync(Encoding.ASCII.GetBytes(head).Concat(bytes).ToArray()).AsTask();
    }

    public void Dispose()
    {
        stop.Cancel();
        listener.Stop();
    }
}
