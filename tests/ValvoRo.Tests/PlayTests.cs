using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using MimeRen.Services;

namespace ValvoRo.Tests;

/// <summary>Play: Java, repair, enrollment, the autologin relay, the game's files and process, against the stand-ins.</summary>
public class PlayTests
{
    /// <summary>The stand-in's runtime setup (the command the README gives), run on the test's root.</summary>
    internal static void SetupRuntime(string root)
    {
        var build = AppContext.BaseDirectory.TrimEnd('/').Split('/');
        var stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/ValvoRo.Stubs/bin", build[^2], build[^1], "ValvoRo.Stubs.dll"));
        using var setup = Process.Start("dotnet", [stubs, "setup-runtime", root])!;
        setup.WaitForExit();
        Assert.Equal(0, setup.ExitCode);
    }

    [Fact]
    public async Task PlayRunsTheGameThroughTheRelay()
    {
        var root = Stand.NewRoot();
        var session = await Stand.SignIn();
        GameTransport.SetIdentity(session);
        var game = new GameLauncher();
        var statuses = new List<string>();
        // No archive the Java host serves matches the pinned hash: the step's message reaches the caller.
        Assert.Equal("Java SHA-256 doğrulaması başarısız; paket kurulmadı.", (await Assert.ThrowsAsync<InvalidDataException>(() => game.Launch(session, 2048, statuses.Add, default))).Message);
        SetupRuntime(root);
        await game.Launch(session, 2048, s => { lock (statuses) statuses.Add(s); }, default);
        Assert.True(game.Running);
        Assert.Contains("Java 25 hazır.", statuses);
        Assert.Contains("Voice Chat ilk oyun açılışı için otomatik indiriliyor.", statuses);
        Assert.Matches("^[a-f0-9]{64}$", File.ReadAllText(ClientConfiguration.DeviceKeyFile));
        for (var i = 0; i < 300 && game.Running; i++) await Task.Delay(100);
        Assert.False(game.Running);
        Assert.Contains("Oyun kapandı.", statuses);
        Assert.Null(GameTransport.Address);
        // The game wrote what the server behind the relay answered to its handshake.
        var log = File.ReadAllText(Path.Combine(ClientConfiguration.GameDirectory, "logs", "latest.log"));
        Assert.Contains("Sunucu: Otomatik giriş kabul edildi: Steve", log);
        Assert.Contains("1280x720", log);
    }

    [Fact]
    public async Task TransportRefusesAnotherHostOrKey()
    {
        Stand.NewRoot();
        var configured = Environment.GetEnvironmentVariable("VALVORO_GAME_HOST");
        Environment.SetEnvironmentVariable("VALVORO_GAME_HOST", "127.0.0.2");
        try { Assert.Equal("Güvenli sunucu bağlantısı yapılandırılamadı.", (await Assert.ThrowsAsync<InvalidDataException>(() => GameTransport.Start("Steve"))).Message); }
        finally { Environment.SetEnvironmentVariable("VALVORO_GAME_HOST", configured); }
        Assert.Null(GameTransport.Address);

        // The pin the server's reply names holds for the game server's key and for no other key.
        using var http = SignedUpdates.CreateClient();
        var pin = JsonDocument.Parse(await http.GetStringAsync(new Uri(ClientConfiguration.Origin, "/api/client/autologin/transport"))).RootElement.GetProperty("spkiSha256").GetString()!;
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, 5001);
        X509Certificate? served = null;
        await using var tls = new SslStream(client.GetStream(), false, (_, certificate, _, _) => (served = certificate) is not null);
        await tls.AuthenticateAsClientAsync("127.0.0.1");
        using var other = new CertificateRequest("CN=127.0.0.1", ECDsa.Create(), HashAlgorithmName.SHA256).CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        Assert.Equal((true, false), (TransportProtocol.CertificateMatches(served, pin), TransportProtocol.CertificateMatches(other, pin)));
    }

    [Fact]
    public async Task RelayDropsConnectionsTheGameDoesNotOwn()
    {
        Stand.NewRoot();
        await GameTransport.Start("Steve");
        using var stranger = Process.Start("sleep", "30")!;
        try
        {
            GameTransport.BindProcess(stranger);
            var address = IPEndPoint.Parse(GameTransport.Address!);
            using var client = new TcpClient();
            await client.ConnectAsync(address);
            // This process holds the socket, the bound one does not: the relay closes it unanswered.
            using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            Assert.Equal(0, await client.GetStream().ReadAsync(new byte[1], cancel.Token));
        }
        finally { stranger.Kill(); GameTransport.Stop(); }
    }
}
