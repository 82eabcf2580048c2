// Stands in for Mojang's version hosts (launchermeta/piston-meta manifests, piston-data objects) and the Fabric
// loader's hosts (meta.fabricmc.net profiles, maven.fabricmc.net): they hold one game version, 26.2, whose
// client jar is the stand-in game (game/valvoro/game/Game.java) and one loader build, whose library is the
// stand-in loader (Loader.java). Both are compiled with javac at start and served by their SHA-1.
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace ValvoRo.Stubs;

public static class GameFiles
{
    public const string Version = "26.2", Loader = "0.19.5";
    const string Meta = "https://piston-meta.mojang.com", Data = "https://piston-data.mojang.com", Maven = "https://maven.fabricmc.net/";

    public static void Map(WebApplication app, StubState state)
    {
        var jars = Build(state.DataDirectory);
        if (jars is null) return;
        var (client, loader) = jars.Value;
        var objects = new Dictionary<string, byte[]> { [Sha1(client)] = client };
        // The version JSON in Mojang's layout: arguments with rules (features, os) and the client download.
        var version = new JsonObject
        {
            ["id"] = Version, ["type"] = "release", ["mainClass"] = "valvoro.game.Game",
            ["downloads"] = new JsonObject { ["client"] = new JsonObject { ["url"] = $"{Data}/v1/objects/{Sha1(client)}/client.jar", ["sha1"] = Sha1(client), ["size"] = client.Length } },
            ["libraries"] = new JsonArray(),
            ["arguments"] = new JsonObject
            {
                ["game"] = new JsonArray("--username", "${auth_player_name}", "--version", "${version_name}", "--gameDir", "${game_directory}",
                    "--assetsDir", "${assets_root}", "--uuid", "${auth_uuid}", "--accessToken", "${auth_access_token}", "--userType", "${user_type}",
                    Conditional("has_custom_resolution", "--width", "${resolution_width}", "--height", "${resolution_height}"),
                    Conditional("is_quick_play_multiplayer", "--quickPlayMultiplayer", "${quickPlayMultiplayer}")),
                ["jvm"] = new JsonArray(
                    new JsonObject { ["rules"] = new JsonArray(new JsonObject { ["action"] = "allow", ["os"] = new JsonObject { ["name"] = "osx" } }), ["value"] = "-XstartOnFirstThread" },
                    "-Djava.library.path=${natives_directory}", "-cp", "${classpath}"),
            },
        };
        // The version JSON here has an empty library list and no asset index or Java version
        // fields, while the real version JSON of a release lists its libraries and names both.
        var versionJson = version.ToJsonString();
        var versionSha1 = Sha1(System.Text.Encoding.UTF8.GetBytes(versionJson));
        var loaderPath = $"net/fabricmc/fabric-loader/{Loader}/fabric-loader-{Loader}.jar";

        // Here time and releaseTime are the current time on each manifest request, whereas the
        // real manifest gives each version fixed timestamps.
        object Manifest() => new
        {
            latest = new { release = Version, snapshot = Version },
            versions = new[] { new { id = Version, type = "release", url = $"{Meta}/v1/packages/{versionSha1}/{Version}.json", time = DateTimeOffset.UtcNow, releaseTime = DateTimeOffset.UtcNow, sha1 = versionSha1, complianceLevel = 1 } },
        };
        app.MapGet("/mc/game/version_manifest_v2.json", () => Results.Json(Manifest())).RequireHost("launchermeta.mojang.com", "piston-meta.mojang.com");
        app.MapGet("/v1/packages/{sha1}/{name}", (string sha1, string name) =>
            sha1 == versionSha1 && name == Version + ".json" ? Results.Text(versionJson, "application/json") : Results.NotFound()).RequireHost("piston-meta.mojang.com");
        app.MapGet("/v1/objects/{sha1}/{name}", (string sha1, string name) =>
            objects.TryGetValue(sha1, out var bytes) ? Results.Bytes(bytes, "application/java-archive") : Results.NotFound()).RequireHost("piston-data.mojang.com");
        // The loader's profile for a held game version: it inherits that version and starts through the loader's class.
        app.MapGet("/v2/versions/loader/{game}/{build}/profile/json", (string game, string build) =>
            game != Version || build != Loader ? Results.NotFound() : Results.Json(new
            {
                id = $"fabric-loader-{Loader}-{Version}", inheritsFrom = Version, type = "release", mainClass = "valvoro.game.Loader",
                arguments = new { game = Array.Empty<string>(), jvm = new[] { "-Dvalvoro.loader=" + Loader } },
                libraries = new[] { new { name = $"net.fabricmc:fabric-loader:{Loader}", url = Maven, sha1 = Sha1(loader), size = loader.Length } },
            })).RequireHost("meta.fabricmc.net");
        // Only this one jar path is served on this host, whereas the real repository serves every
        // published artifact. Likewise the profile route above answers for one game version and
        // one loader build only, and its profile lists just the loader jar, while a real loader
        // profile lists several libraries.
        app.MapGet("/" + loaderPath, () => Results.Bytes(loader, "application/java-archive")).RequireHost("maven.fabricmc.net");
    }

    static JsonObject Conditional(string feature, params string[] value) => new()
    {
        ["rules"] = new JsonArray(new JsonObject { ["action"] = "allow", ["features"] = new JsonObject { [feature] = true } }),
        ["value"] = new JsonArray([.. value.Select(v => (JsonNode)v)]),
    };

    /// <summary>Compiles game/*.java with the machine's javac; the client jar holds Game, the loader's jar Loader.</summary>
    static (byte[] Client, byte[] Loader)? Build(string data)
    {
        var output = Path.Combine(data, "game-classes");
        if (Directory.Exists(output)) Directory.Delete(output, true);
        Directory.CreateDirectory(output);
        var sources = Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "game"), "*.java", SearchOption.AllDirectories);
        var javac = Environment.GetEnvironmentVariable("JAVA_HOME") is { Length: > 0 } home && File.Exists(Path.Combine(home, "bin", "javac")) ? Path.Combine(home, "bin", "javac") : "javac";
        try
        {
            using var process = Process.Start(new ProcessStartInfo(javac, ["--release", "17", "-encoding", "UTF-8", "-d", output, .. sources]) { RedirectStandardError = true })!;
            var errors = process.StandardError.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0) throw new InvalidOperationException(errors);
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            Console.Error.WriteLine("Oyun derlenemedi (javac): " + e.Message + " Oyun dosyaları sunulmuyor.");
            return null;
        }
        byte[] Jar(string name)
        {
            using var memory = new MemoryStream();
            using (var zip = new ZipArchive(memory, ZipArchiveMode.Create))
            {
                using (var manifest = new StreamWriter(zip.CreateEntry("META-INF/MANIFEST.MF").Open())) manifest.Write("Manifest-Version: 1.0\r\n\r\n");
                zip.CreateEntryFromFile(Path.Combine(output, "valvoro", "game", name + ".class"), $"valvoro/game/{name}.class");
            }
            return memory.ToArray();
        }
        return (Jar("Game"), Jar("Loader"));
    }

    static string Sha1(byte[] data) => Convert.ToHexStringLower(SHA1.HashData(data));
}
