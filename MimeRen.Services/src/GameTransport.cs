/*
 * Runs a loopback TCP proxy that lets the bound game process reach a remote server over TLS pinned
 * to a key hash. Start checks the username, fetches and validates a transport configuration from
 * the client API, then listens on a loopback port. Accept hands each connection to Serve. Serve
 * confirms the socket belongs to the bound process, reads the game's handshake, authenticates to
 * the server with a challenge and an optional ticket, replays the handshake and copies bytes both
 * ways. The static fields are shared by all connections, and Start begins with Stop, which clears
 * the bound process, so BindProcess has to be called after Start or every connection is dropped.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace MimeRen.Services;

public static class GameTransport
{
    static CancellationTokenSource? lifetime;
    static TcpListener? listener;
    /// <summary>
    /// Holds both the accepted loopback sockets and the outgoing remote sockets so Stop can dispose
    /// them; only the keys matter.
    /// </summary>
    static readonly ConcurrentDictionary<TcpClient, byte> Clients = new();
    static SocialSession? identity;
    static Process? process;
    static Config? config;
    public static string? Target => config?.Target;
    public static string? Address => listener?.LocalEndpoint.ToString();
    public static void SetIdentity(SocialSession? value) => Volatile.Write(ref identity, value);
    public static void BindProcess(Process? value) => Volatile.Write(ref process, value);
    internal static bool OwnsOverlayConnection(int clientPort, int serverPort)
    {
        // An InvalidOperationException from the process object counts as not owned.
        var owner = Volatile.Read(ref process);
        try
        {
            return owner is not null &&
                !owner.HasExited &&
                ProcessSocketOwnership.Owns(clientPort, serverPort, owner.Id);
        }
        catch (InvalidOperationException) { return false; }
    }
    public static async Task Start(string gameUsername)
    {
        // Tears down any previous listener, its connections and the bound process before building
        // new ones.
        Stop();
        const int ProtocolVersion = 2;
        var gameHost = ClientConfiguration.GameHost;
        const string relayTarget = "play.server.example:25565";
        // Only 1 to 16 letters, digits or underscores are accepted, and this is checked before any
        // network call.
        if (!Regex.IsMatch(gameUsername, "^[A-Za-z0-9_]{1,16}$")) throw new InvalidDataException("Oyuncu adı geçersiz.");
        using HttpClient http = SignedUpdates.CreateClient();
        Config? reply = null;
        // Two attempts with a 20 second limit each: a timeout on the first retries, a timeout on
        // the second becomes a TimeoutException, and other failures such as a non-success status
        // propagate at once.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            try { using var request=new HttpRequestMessage(HttpMethod.Get,new Uri(ClientConfiguration.Origin,"/api/client/autologin/transport"));using var response=await http.SendAsync(request,cancel.Token);response.EnsureSuccessStatusCode();reply=await response.Content.ReadFromJsonAsync<Config>(cancel.Token);break; }
            catch (OperationCanceledException ex) when(cancel.IsCancellationRequested){if(attempt==1)throw new TimeoutException("Güvenli oyun bağlantısı hazırlanırken sunucu yanıt vermedi. Lütfen tekrar dene. Sorun sürerse destek ekibine rapor kodunu ilet.",ex);}
        }
        // The reply must match the configured host, port 5001 and one of two targets, and carry a
        // 64-char lowercase hex key hash, or nothing starts.
        if (reply is null || reply.Protocol != ProtocolVersion || reply.Host != gameHost ||
            (reply.Target != $"{gameHost}:5000" && reply.Target != relayTarget) || reply.Port != 5001 || !Regex.IsMatch(reply.SpkiSha256??"","^[a-f0-9]{64}$")) throw new InvalidDataException("Güvenli sunucu bağlantısı yapılandırılamadı.");
        // Config and lifetime are set only after validation, so Target exposes only an accepted
        // reply.
        config=reply;lifetime=new();
        // Port 0 lets the OS choose a free port, which Address then reports.
        listener=new TcpListener(IPAddress.Loopback,0);
        listener.Start(12);
        // Not awaited; the loop runs until lifetime is cancelled or the listener is stopped.
        _ = Accept(listener, reply, gameUsername, lifetime.Token);
    }
    public static void Stop()
    {
        lifetime?.Cancel(); listener?.Stop(); listener = null; config = null; process = null;
        foreach (var client in Clients.Keys) client.Dispose();
        lifetime?.Dispose(); lifetime = null;
    }
    static async Task Accept(TcpListener bound, Config settings, string gameUsername, CancellationToken cancel)
    {
        // The cap of 12 counts every Clients entry, including remote sockets added by Serve, so
        // one proxied connection can take two slots; past the cap the new socket is closed at
        // once, and the caught exceptions end the loop quietly on Stop.
        try { while (!cancel.IsCancellationRequested) { var local = await bound.AcceptTcpClientAsync(cancel); if (Clients.Count >= 12) local.Dispose(); else { Clients[local]=0; _=Serve(local,bound,settings,gameUsername,cancel); } } }
        catch (OperationCanceledException) {} catch(SocketException) {} catch(ObjectDisposedException) {}
    }
    static async Task Serve(TcpClient local, TcpListener bound, Config settings, string gameUsername, CancellationToken lifetimeToken)
    {
        // The 15 second deadline covers ownership, handshake, TLS and the challenge exchange, and
        // being linked to lifetime lets Stop cancel it too.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetimeToken);
        timeout.CancelAfter(TimeSpan.FromSeconds(15)); TcpClient? remote = null; var forwarding = false;
        try{var owner=Volatile.Read(ref process);if(owner is null||owner.HasExited||local.Client.RemoteEndPoint is not IPEndPoint endpoint)return;
            // Up to three checks 50 ms apart match the peer port and listener port against the
            // bound process id; a socket of another process is closed without a report.
            var owned=false;for(var i=0;i<3&&!owned;i++){owned=ProcessSocketOwnership.Owns(endpoint.Port,((IPEndPoint)bound.LocalEndpoint).Port,owner.Id);
                if(!owned)await Task.Delay(50,timeout.Token);} if(!owned)return;
            local.NoDelay=true;var game=local.GetStream();var handshake=await TransportProtocol.Handshake(game,timeout.Token);
            // Registered before connecting so Stop can dispose it while the connect is still
            // pending.
            remote=new(){NoDelay=true};Clients[remote]=0;await remote.ConnectAsync(settings.Host,settings.Port,timeout.Token);
            // The callback alone decides acceptance: the certificate must match the configured
            // SpkiSha256.
            using var tls=new SslStream(remote.GetStream(),false,(_,cert,_,_)=>TransportProtocol.CertificateMatches(cert,settings.SpkiSha256));
            await tls.AuthenticateAsClientAsync(TransportTls.Options(settings.Host),timeout.Token);if(!TransportTls.Allowed(tls.SslProtocol))throw new System.Security.Authentication.AuthenticationException();
            await TransportProtocol.Write(tls,new{protocol=2,version=handshake.Next,username=gameUsername},timeout.Token);
            using var challenge=await TransportProtocol.Read(tls,timeout.Token);var root=challenge.RootElement;
            var nonce=root.GetProperty("challenge").GetString()??"";var username=root.GetProperty("username").GetString()??"";
            // The challenge must be 64 lowercase hex characters, the username must match exactly,
            // and the uuid must parse as a Guid.
            var uuid=root.GetProperty("uuid").GetString()??"";if(!Regex.IsMatch(nonce,"^[a-f0-9]{64}$")||!username.Equals(gameUsername,StringComparison.Ordinal)||!Guid.TryParse(uuid,out _))throw new InvalidDataException();
            var ticket="";var account=Volatile.Read(ref identity);
            // A ticket is sought only when handshake.Next is 2 and the current account name
            // matches ignoring case; otherwise an empty ticket is sent.
            if(handshake.Next==2&&account?.Available==true&&account.Username.Equals(gameUsername,StringComparison.OrdinalIgnoreCase))
            {try{using HttpClient http=SignedUpdates.CreateClient();
                using var request=new HttpRequestMessage(HttpMethod.Post,new Uri(ClientConfiguration.Origin,"/api/client/autologin/transport-ticket"));request.Headers.Authorization=new("Bearer",await account.Get(timeout.Token));
                request.Content=JsonContent.Create(new{challenge=nonce,username=gameUsername,uuid});
                using var response=await http.SendAsync(request,timeout.Token);if(response.IsSuccessStatusCode){var reply=await response.Content.ReadFromJsonAsync<TicketReply>(timeout.Token);
                    // The ticket is kept only if it lasts 20 seconds, is 64 hex characters and the
                    // same account is still set and available, so a SetIdentity during the request
                    // discards it; HTTP and invalid-operation errors fall back to an empty ticket.
                    if(reply?.ExpiresIn==20&&Regex.IsMatch(reply.Ticket??"","^[a-f0-9]{64}$")&&account.Available&&ReferenceEquals(account,Volatile.Read(ref identity)))ticket=reply.Ticket!;}}
                catch(HttpRequestException){}catch(InvalidOperationException){}}
            await TransportProtocol.Write(tls,new{ticket},timeout.Token);
            // A missing or false ready flag aborts the connection.
            using var ack=await TransportProtocol.Read(tls,timeout.Token);if(!ack.RootElement.GetProperty("ready").GetBoolean())throw new InvalidDataException();
            // The handshake bytes read from the game are replayed to the server before the data
            // copies start.
            await tls.WriteAsync(handshake.Raw,timeout.Token);await tls.FlushAsync(timeout.Token);
            // Forwarding has no deadline, and from here on failures are no longer reported.
            timeout.CancelAfter(Timeout.InfiniteTimeSpan);forwarding=true;
            var up = game.CopyToAsync(tls, timeout.Token); var down = tls.CopyToAsync(game, timeout.Token);
            // When either direction finishes, cancelling and disposing both sockets ends the other
            // copy; WhenAll then only absorbs its exception.
            await Task.WhenAny(up, down); timeout.Cancel(); local.Dispose(); remote.Dispose();
            try { await Task.WhenAll(up, down); } catch(Exception){}
            }
        catch(Exception ex){if(!forwarding&&!lifetimeToken.IsCancellationRequested)FailureReports.Record("launcher",ex);return;}
        finally { local.Dispose(); Clients.TryRemove(local, out _); if (remote is not null) { remote.Dispose(); Clients.TryRemove(remote, out _); } }
    }
    sealed record TicketReply(string? Ticket,int ExpiresIn);
    /// <summary>
    /// Shape of the transport reply; Start rejects it unless every field passes its checks.
    /// </summary>
    sealed record Config(int Protocol, string Host, int Port, string Target, string SpkiSha256);
}
