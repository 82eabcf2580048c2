// Stands in for the game server behind the launcher's autologin relay and the ValvoRo API's relay endpoints:
// GET /api/client/autologin/transport (where the relay connects and the pin of this server's key),
// POST /api/client/autologin/transport-ticket (a ticket for the bearer's own game name and a challenge this
// server issued), and the server itself on 127.0.0.1:5001 (TLS, 4-byte length + JSON frames: it reads
// {protocol,version,username}, sends {challenge,username,uuid}, reads {ticket}, sends {ready:true}, then reads
// the game's handshake packet and answers the game with one line saying whether the autologin ticket held).
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ValvoRo.Stubs;

public static class GameServer
{
    public const int Port = 5001;
    public sealed record TicketBody(string? Challenge, string? Username, string? Uuid);
    sealed record Challenge(Account Account, DateTimeOffset Expires);
    sealed record Ticket(string Challenge, DateTimeOffset Expires);
    static readonly ConcurrentDictionary<string, Challenge> challenges = new();
    static readonly ConcurrentDictionary<string, Ticket> tickets = new();

    public static void Map(WebApplication app, StubState state)
    {
        var host = Environment.GetEnvironmentVariable("VALVORO_GAME_HOST") is { Length: > 0 } h ? h : "127.0.0.1";
        // The server's own key, made at start; the relay accepts it only by this pin.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=" + host, key, HashAlgorithmName.SHA256);
        var certificate = X509CertificateLoader.LoadPkcs12(request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30)).Export(X509ContentType.Pkcs12), null);
        var pin = Convert.ToHexStringLower(SHA256.HashData(certificate.PublicKey.ExportSubjectPublicKeyInfo()));
        var api = app.MapGroup("/api/client/autologin").RequireHost(Hosts.Api);
        api.MapGet("/transport", () => Results.Json(new { protocol = 2, host, port = Port, target = host + ":5000", spkiSha256 = pin }));
        api.MapPost("/transport-ticket", (HttpRequest http, TicketBody body) =>
        {
            if (state.Account(http) is not { } account) return Results.Unauthorized();
            if (body.Challenge is null || !challenges.TryGetValue(body.Challenge, out var issued) || issued.Expires < DateTimeOffset.UtcNow)
                return Results.Json(new { message = "Bu bağlantı isteği sunucuda yok." }, statusCode: 404);
            if (issued.Account != account || !string.Equals(body.Username, account.GameUsername, StringComparison.OrdinalIgnoreCase) || !Guid.TryParse(body.Uuid, out var uuid) || uuid != account.Uuid)
                return Results.Json(new { message = "Bilet yalnızca kendi oyuncu adın için alınabilir." }, statusCode: 403);
            var ticket = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
            tickets[ticket] = new(body.Challenge, DateTimeOffset.UtcNow.AddSeconds(20));
            return Results.Json(new { ticket, expiresIn = 20 });
        });
        TcpListener listener;
        try { listener = new TcpListener(IPAddress.Loopback, Port); listener.Start(); }
        catch (SocketException e)
        {
            Console.Error.WriteLine($"Oyun sunucusu {Port} portunu açamadı ({e.SocketErrorCode}); başka bir örnek çalışıyor olabilir. Devam ediliyor.");
            return;
        }
        app.Lifetime.ApplicationStopping.Register(listener.Stop);
        _ = Task.Run(async () =>
        {
            try { while (true) _ = Serve(await listener.AcceptTcpClientAsync(), certificate, state); }
            catch (Exception e) when (e is SocketException or ObjectDisposedException) { }
        });
    }

    static async Task Serve(TcpClient client, X509Certificate2 certificate, StubState state)
    {
        using var connection = client;
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var token = timeout.Token;
        string? challenge = null;
        try
        {
            await using var tls = new SslStream(client.GetStream());
            await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = certificate }, token);
            using var hello = await Read(tls, token);
            var name = hello.RootElement.GetProperty("username").GetString();
            // Only accounts' game names play here; the name is answered exactly as it was sent.
            var account = state.Accounts.FirstOrDefault(a => a.GameUsername == name);
            if (hello.RootElement.GetProperty("protocol").GetInt32() != 2 || account is null) return;
            challenge = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
            challenges[challenge] = new(account, DateTimeOffset.UtcNow.AddSeconds(30));
            await Write(tls, new { challenge, username = account.GameUsername, uuid = account.Uuid.ToString() }, token);
            using var answer = await Read(tls, token);
            var ticket = answer.RootElement.GetProperty("ticket").GetString() ?? "";
            // A ticket counts once, for this challenge, within its 20 seconds.
            var accepted = tickets.TryRemove(ticket, out var issued) && issued.Challenge == challenge && issued.Expires > DateTimeOffset.UtcNow;
            await Write(tls, new { ready = true }, token);
            var (protocol, next) = await Handshake(tls, token);
            var line = accepted
                ? $"Otomatik giriş kabul edildi: {account.GameUsername} (protokol {protocol}, durum {next})."
                : $"Otomatik giriş bileti yok ya da geçersiz: {account.GameUsername}; şifreyle giriş gerekiyor.";
            Console.Error.WriteLine("Oyun sunucusu: " + line);
            await tls.WriteAsync(Encoding.UTF8.GetBytes(line + "\n"), token);
            await tls.FlushAsync(token);
            if (!accepted) return;
            // The player counts as on this server for friends until the game closes the connection.
            ChatApi.Playing(account, "ValvoRo SMP");
            try { await tls.ReadAsync(new byte[1], CancellationToken.None); } finally { ChatApi.Playing(account, null); }
        }
        catch (Exception e) when (e is IOException or AuthenticationException or InvalidDataException or JsonException or KeyNotFoundException or InvalidOperationException or OperationCanceledException)
        {
            Console.Error.WriteLine("Oyun sunucusu bağlantıyı kapattı: " + e.Message);
        }
        finally { if (challenge is not null) challenges.TryRemove(challenge, out _); }
    }

    static async Task Write(Stream stream, object value, CancellationToken token)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(value);
        var frame = new byte[4 + body.Length];
        BinaryPrimitives.WriteInt32BigEndian(frame, body.Length);
        body.CopyTo(frame, 4);
        await stream.WriteAsync(frame, token);
        await stream.FlushAsync(token);
    }

    static async Task<JsonDocument> Read(Stream stream, CancellationToken token)
    {
        var header = new byte[4];
        await stream.ReadExactlyAsync(header, token);
        var size = BinaryPrimitives.ReadInt32BigEndian(header);
        if (size is < 2 or > 2048) throw new InvalidDataException("Çerçeve boyu geçersiz.");
        var body = new byte[size];
        await stream.ReadExactlyAsync(body, token);
        return JsonDocument.Parse(body);
    }

    /// <summary>The game's first packet: VarInt length, then id 0, protocol, host, port (2 bytes), next state.</summary>
    static async Task<(int Protocol, int Next)> Handshake(Stream stream, CancellationToken token)
    {
        var length = await VarInt(stream, token);
        if (length is < 6 or > 4096) throw new InvalidDataException("El sıkışma boyu geçersiz.");
        var data = new byte[length];
        await stream.ReadExactlyAsync(data, token);
        using var packet = new MemoryStream(data);
        if (await VarInt(packet, token) != 0) throw new InvalidDataException("El sıkışma paketi değil.");
        var protocol = await VarInt(packet, token);
        var host = await VarInt(packet, token);
        // The host string is skipped by its length prefix without being read or checked, and the
        // two port bytes go with it; a real server reads the address. A length running past the
        // packet only shows up as a failed read of the next-state VarInt.
        packet.Position += host + 2;
        return (protocol, await VarInt(packet, token));
    }

    static async Task<int> VarInt(Stream stream, CancellationToken token)
    {
        var one = new byte[1];
        for (int i = 0, value = 0; i < 5; i++)
        {
            await stream.ReadExactlyAsync(one, token);
            value |= (one[0] & 0x7F) << (7 * i);
            if ((one[0] & 0x80) == 0) return value;
        }
        throw new InvalidDataException("VarInt çok uzun.");
    }
}
