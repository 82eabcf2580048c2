// Stand-in for the CmlLib.Core library: the launcher object and the parameters it is built from; it installs a
// version's files (SHA-1 checked) and builds the game's java process from the version's arguments.
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using CmlLib.Core.Version;
using CmlLib.Core.VersionLoader;

namespace CmlLib.Core;

public sealed class MinecraftLauncherParameters
{
    public required MinecraftPath MinecraftPath { get; init; }
    public required HttpClient HttpClient { get; set; }
    public IVersionLoader? VersionLoader { get; set; }
    public Rules.RulesEvaluator RulesEvaluator { get; set; } = new();
    public Java.JavaPathResolver JavaPathResolver { get; set; } = null!;
    public FileExtractors.ExtractorCollection FileExtractors { get; set; } = new();

    public static MinecraftLauncherParameters CreateDefault(MinecraftPath path)
    {
        var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        // FileExtractors stays an empty collection here, so InstallAsync fetches no game files
        // until extractors are added (only a missing version JSON is downloaded, by
        // GetVersionAsync); the library's CreateDefault fills it from its default file extractors.
        return new MinecraftLauncherParameters { MinecraftPath = path, HttpClient = http, VersionLoader = new MojangJsonVersionLoaderV2(path, http), JavaPathResolver = new Java.JavaPathResolver(path) };
    }
}

/// <summary>Who plays: the name, UUID and access token the game is started with.</summary>
public sealed record MSession(string Username, string UUID, string AccessToken)
{
    /// <summary>An offline-mode session: the game's UUID of "OfflinePlayer:name" (MD5, version 3).</summary>
    public static MSession CreateOfflineSession(string username)
    {
        var hash = MD5.HashData(System.Text.Encoding.UTF8.GetBytes("OfflinePlayer:" + username));
        hash[6] = (byte)(hash[6] & 0x0f | 0x30); hash[8] = (byte)(hash[8] & 0x3f | 0x80);
        return new(username, new Guid(hash, bigEndian: true).ToString("N"), "0");
    }
}

public sealed class MLaunchOption
{
    public required MSession Session { get; init; }
    public required string JavaPath { get; init; }
    public int MaximumRamMb { get; init; }
    public int ScreenWidth { get; init; }
    public int ScreenHeight { get; init; }
    public bool FullScreen { get; init; }
    /// <summary>The server the game joins on start (quick play), if any.</summary>
    public string? ServerIp { get; init; }
    public int ServerPort { get; init; } = 25565;
}

public sealed class MinecraftLauncher(MinecraftLauncherParameters parameters)
{
    public MinecraftLauncherParameters Parameters { get; } = parameters;
    MinecraftPath Path => Parameters.MinecraftPath;

    /// <summary>The version with its parents merged in; a version JSON not yet in versions/ comes from the manifest.</summary>
    public async Task<MinecraftVersion> GetVersionAsync(string name, CancellationToken token = default)
    {
        var file = Path.GetVersionJsonPath(name);
        if (!File.Exists(file))
        {
            var metadata = (await (Parameters.VersionLoader ?? throw new InvalidOperationException("Sürüm listesi yok.")).GetVersionMetadatasAsync(token)).GetVersionMetadata(name);
            await Download(new(file, metadata.Url, metadata.Sha1), token);
        }
        var version = MinecraftVersion.Parse(JsonNode.Parse(await File.ReadAllTextAsync(file, token)) ?? throw new InvalidDataException(name), Parameters.RulesEvaluator);
        return version.InheritsFrom is { } parent ? version.Merge(await GetVersionAsync(parent, token)) : version;
    }

    /// <summary>Fetches every file the extractors list that is missing or fails its SHA-1.</summary>
    public async Task InstallAsync(string version, CancellationToken token = default)
    {
        var merged = await GetVersionAsync(version, token);
        foreach (var file in Parameters.FileExtractors.SelectMany(e => e.Extract(Path, merged)))
            if (!File.Exists(file.Path) || (file.Sha1 is not null && Sha1(file.Path) != file.Sha1)) await Download(file, token);
    }

    async Task Download(FileExtractors.GameFile file, CancellationToken token)
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file.Path)!);
        var temporary = file.Path + "." + Guid.NewGuid().ToString("N") + ".part";
        try
        {
            using (var response = await Parameters.HttpClient.GetAsync(file.Url, HttpCompletionOption.ResponseHeadersRead, token))
            {
                response.EnsureSuccessStatusCode();
                await using var output = File.Create(temporary);
                await response.Content.CopyToAsync(output, token);
            }
            if (file.Sha1 is not null && Sha1(temporary) != file.Sha1) throw new InvalidDataException("Oyun dosyası doğrulanamadı: " + System.IO.Path.GetFileName(file.Path));
            File.Move(temporary, file.Path, true);
        }
        finally { File.Delete(temporary); }
    }

    static string Sha1(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(SHA1.HashData(stream));
    }

    /// <summary>The game's java process, not yet started: memory, the version's JVM arguments, main class, game arguments.</summary>
    public async Task<Process> BuildProcessAsync(string version, MLaunchOption option, CancellationToken token = default)
    {
        var merged = await GetVersionAsync(version, token);
        var natives = System.IO.Path.Combine(Path.Versions, merged.Id, "natives");
        Directory.CreateDirectory(natives);
        var classpath = merged.Libraries.Select(l => System.IO.Path.Combine(Path.Library, l.Path)).Append(Path.GetVersionJarPath(merged.JarId));
        // user_type is always "msa" here, even for a session made by CreateOfflineSession, while
        // the library takes it from the session's own user type.
        var values = new Dictionary<string, string>
        {
            ["auth_player_name"] = option.Session.Username, ["auth_uuid"] = option.Session.UUID, ["auth_access_token"] = option.Session.AccessToken,
            ["user_type"] = "msa", ["version_name"] = merged.Id, ["version_type"] = merged.Type, ["game_directory"] = Path.BasePath,
            ["assets_root"] = Path.Assets, ["natives_directory"] = natives, ["classpath"] = string.Join(System.IO.Path.PathSeparator, classpath),
            ["launcher_name"] = "CmlLib", ["launcher_version"] = "4",
            ["resolution_width"] = option.ScreenWidth.ToString(), ["resolution_height"] = option.ScreenHeight.ToString(),
            ["quickPlayMultiplayer"] = option.ServerIp is null ? "" : option.ServerIp + ":" + option.ServerPort,
        };
        var features = new HashSet<string>();
        if (option.ScreenWidth > 0 && option.ScreenHeight > 0) features.Add("has_custom_resolution");
        if (option.ServerIp is not null) features.Add("is_quick_play_multiplayer");
        var start = new ProcessStartInfo(option.JavaPath) { UseShellExecute = false, WorkingDirectory = Path.BasePath };
        if (option.MaximumRamMb > 0) start.ArgumentList.Add("-Xmx" + option.MaximumRamMb + "m");
        foreach (var argument in Expand(merged.JvmArguments, features, values)) start.ArgumentList.Add(argument);
        start.ArgumentList.Add(merged.MainClass);
        foreach (var argument in Expand(merged.GameArguments, features, values)) start.ArgumentList.Add(argument);
        if (option.FullScreen) start.ArgumentList.Add("--fullscreen");
        return new Process { StartInfo = start };
    }

    /// <summary>Plain strings, and {rules, value} entries whose rules allow; ${name} is filled from values.</summary>
    IEnumerable<string> Expand(IEnumerable<JsonNode> arguments, IReadOnlySet<string> features, Dictionary<string, string> values)
    {
        foreach (var argument in arguments)
        {
            if (argument is JsonObject conditional && !Parameters.RulesEvaluator.Allows(conditional["rules"], features)) continue;
            var value = argument is JsonObject entry ? entry["value"] : argument;
            foreach (var text in value is JsonArray list ? list.Select(v => v!.GetValue<string>()) : [value!.GetValue<string>()])
                yield return Regex.Replace(text, @"\$\{(\w+)\}", m => values.TryGetValue(m.Groups[1].Value, out var v) ? v : m.Value);
        }
    }
}
