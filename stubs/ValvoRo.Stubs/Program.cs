// ValvoRo.Stubs: one program standing in for the servers the launcher talks to that can't be had here.
// An HTTPS proxy (HttpsProxy, certificates from the local CertificateAuthority) hands every request to this
// Kestrel app, where each area (one file each, listed below) answers on its host.
//   dotnet run --project stubs/ValvoRo.Stubs -- --data <folder> [--port 8877]
using System.Net;
using ValvoRo.Stubs;

// Each area maps its endpoints on its own host. Adding an area: one file with Map(app, state), one line here.
Action<WebApplication, StubState>[] areas =
[
    ValvoRoAuth.Map,
    ValvoRoAccount.Map,
    ReleaseNotes.Map,
    NewsPortal.Map,
    SkinTextures.Map,
    ChatApi.Map,
    MacReleaseApi.Map,
    ModrinthApi.Map,
    GameFiles.Map,
    JavaRuntime.Map,
    GameServer.Map,
];

if (args is ["setup-runtime", var runtimeRoot, ..]) return JavaRuntime.Setup(runtimeRoot, args.ElementAtOrDefault(2));
var port = 8877;
string? data = null;
for (var i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--data") data = args[i + 1];
    else if (args[i] == "--port" && int.TryParse(args[i + 1], out var p)) port = p;
}
if (data is null)
{
    Console.Error.WriteLine("Kullanım: dotnet run --project stubs/ValvoRo.Stubs -- --data <klasör> [--port 8877]");
    return 2;
}
data = Path.GetFullPath(data);
Directory.CreateDirectory(data);
var envFile = Path.Combine(data, "env");
File.Delete(envFile);

var state = new StubState(data);
var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 0));
var app = builder.Build();
// Everything arrives through the proxy's TLS, so requests are https as far as the areas are concerned.
app.Use((context, next) => { context.Request.Scheme = "https"; return next(context); });
foreach (var map in areas) map(app, state);

await app.StartAsync();
using var proxy = new HttpsProxy(port, new Uri(app.Urls.First()).Port, state.Certificates);
try { proxy.Start(); }
catch (System.Net.Sockets.SocketException ex)
{
    Console.Error.WriteLine($"127.0.0.1:{port} dinlenemedi: {ex.Message}");
    await app.StopAsync();
    return 1;
}
string[] env = [$"HTTPS_PROXY=http://127.0.0.1:{port}", $"SSL_CERT_FILE={state.Certificates.PemPath}", "VALVORO_GAME_HOST=127.0.0.1"];
File.WriteAllLines(envFile, env);
foreach (var line in env) Console.WriteLine(line);
Console.Error.WriteLine($"Sahte sunucular hazır: {string.Join(", ", state.Accounts.Select(a => a.Username))} hesaplarıyla. Durdurmak için Ctrl+C.");

await app.WaitForShutdownAsync();
File.Delete(envFile);
return 0;
