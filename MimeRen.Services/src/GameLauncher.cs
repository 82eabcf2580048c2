using System.Diagnostics;
using CmlLib.Core;
using CmlLib.Core.Installer.FabricMC;

namespace MimeRen.Services;

/// <summary>
/// The Play button's work: Java, mod repair, device key, the autologin relay, the game's files and
/// its process. Launch returns once the game runs; Running stays true until the process exits.
/// </summary>
public sealed class GameLauncher
{
    const string Minecraft = "26.2", Loader = "0.19.5";
    volatile bool running;
    public bool Running => running;

    public async Task Launch(SocialSession session, int ramMb, Action<string> status, CancellationToken token)
    {
        var java = await ManagedJava.Ensure(status, token);
        status("Mod uyumluluğu kontrol ediliyor…");
        using (var http = SignedUpdates.CreateClient()) await ModCompatibility.RepairAsync(ClientConfiguration.GameDirectory, http, status, token);
        // Enrollment also writes the device key where the game's ValvoRo mod reads it.
        status("Cihaz doğrulanıyor…");
        await DeviceEnrollment.EnsureAsync(session.Username, null, token);
        var settings = LauncherSettings.Load();
        // The relay is started before the game so the game can be told its address to join.
        if (settings.AutoConnect) { status("Güvenli oyun bağlantısı hazırlanıyor…"); await GameTransport.Start(session.GameUsername); }
        try
        {
            status("Oyun dosyaları hazırlanıyor…");
            var path = new MinecraftPath(ClientConfiguration.GameDirectory);
            var launcher = MinecraftLauncherFactory.Create(path);
            // A stored profile is reused, so a game installed once also starts without the loader's server.
            var version = $"fabric-loader-{Loader}-{Minecraft}";
            if (!File.Exists(path.GetVersionJsonPath(version))) version = await new FabricInstaller(launcher.Parameters.HttpClient).Install(Minecraft, Loader, path, token);
            await launcher.InstallAsync(version, token);
            var relay = settings.AutoConnect ? GameTransport.Address?.Split(':') : null;
            var process = await launcher.BuildProcessAsync(version, new MLaunchOption
            {
                Session = MSession.CreateOfflineSession(session.GameUsername), JavaPath = java, MaximumRamMb = ramMb,
                ScreenWidth = settings.Width, ScreenHeight = settings.Height, FullScreen = settings.Fullscreen,
                ServerIp = relay?[0], ServerPort = relay is null ? 25565 : int.Parse(relay[1])
            }, token);
            token.ThrowIfCancellationRequested();
            process.EnableRaisingEvents = true;
            process.Exited += (_, _) =>
            {
                running = false; GameTransport.Stop();
                status(process.ExitCode == 0 ? "Oyun kapandı." : $"Oyun kapandı (çıkış kodu {process.ExitCode}).");
                process.Dispose();
            };
            status("Oyun başlatılıyor…");
            running = true;
            try { process.Start(); }
            catch { running = false; throw; }
            // The relay only carries connections that this process owns.
            if (settings.AutoConnect && running) GameTransport.BindProcess(process);
            if (running) status("Oyun açık. İyi oyunlar!");
        }
        catch { GameTransport.Stop(); throw; }
    }
}
