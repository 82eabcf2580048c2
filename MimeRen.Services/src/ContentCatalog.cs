using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace MimeRen.Services;

/// <summary>The discovery page's query: content kind, search text, Modrinth sort index, page, and the game versions a hit must support (any of them).</summary>
public sealed record ContentSearchRequest(string Kind, string Query, string Sort, int Page, IReadOnlyList<string> GameVersions);

/// <summary>
/// Mods, shader packs and resource packs from Modrinth (API v2) for the game's profile, Minecraft 26.2 on
/// Fabric: search, versions, verified install into the game directory and removal.
/// </summary>
public sealed class ContentCatalog(HttpClient? http)
{
    // Modrinth takes a project's slug wherever it takes its id; Iris is asked for by its slug.
    const string Api = "https://api.modrinth.com/v2/", Game = "26.2", IrisProject = "iris";
    // The discovery page takes a full page of 20 hits to mean more may follow.
    const int PageSize = 20;
    readonly HttpClient http = http ?? SignedUpdates.CreateClient();
    public DiscoveryInstallations Installations { get; } = new(ClientConfiguration.GameDirectory);
    public CatalogSettings Settings { get; } = new();

    /// <summary>The profile content goes into runs one mod loader, Fabric; Iris comes as a Fabric mod.</summary>
    public sealed class CatalogSettings { public LoaderProfile Profile() => new(1); }
    public sealed record LoaderProfile(int RequiredModLoaders);

    // Modrinth lists shader packs under Iris and resource packs under "minecraft", the game itself.
    static string Loader(string kind) => kind switch { "mod" => "fabric", "shader" => "iris", _ => "minecraft" };

    async Task<JsonDocument> Get(string path, CancellationToken token)
    {
        using var response = await http.GetAsync(Api + path, token);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(token);
        return JsonDocument.Parse(await SignedUpdates.ReadLimitedAsync(stream, 8_000_000, token));
    }

    /// <summary>One page of Modrinth's search; the sort goes out as Modrinth's index unchanged.</summary>
    public async Task<JsonDocument> SearchAsync(ContentSearchRequest request, CancellationToken token)
    {
        // Terms inside one facet array are OR-ed, the arrays AND-ed. Resource packs have no loader to match.
        string[][] facets = request.Kind == "resourcepack"
            ? [["project_type:" + request.Kind], [.. request.GameVersions.Select(v => "versions:" + v)]]
            : [["project_type:" + request.Kind], [.. request.GameVersions.Select(v => "versions:" + v)], ["categories:" + Loader(request.Kind)]];
        using var found = await Get("search?query=" + Uri.EscapeDataString(request.Query) + "&index=" + Uri.EscapeDataString(request.Sort) + "&offset=" + request.Page * PageSize +
            "&limit=" + PageSize + "&facets=" + Uri.EscapeDataString(JsonSerializer.Serialize(facets)), token);
        var result = JsonNode.Parse(found.RootElement.GetRawText())!;
        var hits = result["hits"]!.AsArray();
        // Search hits carry no dependencies: each gets those its newest version for the profile declares.
        var dependencies = await Task.WhenAll(hits.Select(async hit =>
        {
            using var versions = await VersionsAsync(request.Kind, hit!["project_id"]!.GetValue<string>(), token);
            return new JsonArray([.. versions.RootElement.EnumerateArray().Take(1).SelectMany(v => v.GetProperty("dependencies").EnumerateArray())
                .Where(d => d.GetProperty("dependency_type").GetString() is "required" or "optional" && d.TryGetProperty("project_id", out var p) && p.ValueKind == JsonValueKind.String)
                .Select(d => new JsonObject { ["id"] = d.GetProperty("project_id").GetString(), ["optional"] = d.GetProperty("dependency_type").GetString() == "optional" })]);
        }));
        for (int i = 0; i < hits.Count; i++) hits[i]!["dependencies"] = dependencies[i];
        return JsonDocument.Parse(result.ToJsonString());
    }

    public async Task<JsonElement> Search(string query, string kind, int page, string sort)
    {
        using var result = await SearchAsync(new(kind, query, sort, page, [Game]), CancellationToken.None);
        return result.RootElement.Clone();
    }

    /// <summary>The project's versions for Minecraft 26.2 and the kind's loader, newest first.</summary>
    public Task<JsonDocument> VersionsAsync(string kind, string id, CancellationToken token) =>
        Get("project/" + Uri.EscapeDataString(id) + "/version?loaders=" + Uri.EscapeDataString($"[\"{Loader(kind)}\"]") + "&game_versions=" + Uri.EscapeDataString($"[\"{Game}\"]"), token);

    public async Task<JsonElement[]> Versions(string id, string kind, CancellationToken token = default)
    {
        using var result = await VersionsAsync(kind, id, token);
        return [.. result.RootElement.EnumerateArray().Select(v => v.Clone())];
    }

    public string FormatVersionName(JsonElement version, string id) =>
        version.GetProperty("version_number").GetString() + " · " + version.GetProperty("version_type").GetString() switch { "release" => "Kararlı", "beta" => "Beta", _ => "Alfa" };

    /// <summary>The installed version of the project among the kind's installed versions (DiscoveryInstallations.LoadAsync).</summary>
    public JsonElement? InstalledProjectVersion(JsonElement installation, string id) =>
        installation.EnumerateArray().Where(v => v.GetProperty("project_id").GetString() == id).Select(v => (JsonElement?)v).FirstOrDefault();

    /// <summary>
    /// Modrinth lists the loaders a version runs on, any one of them will do. The kind's own is needed:
    /// Fabric is the profile's, Iris is a Fabric mod installed first; a version without it is refused.
    /// </summary>
    public async Task EnsureLoaderAsync(string kind, IReadOnlyList<string> loaders, CancellationToken token)
    {
        var loader = Loader(kind);
        if (loaders.Count > 0 && !loaders.Contains(loader)) throw new InvalidOperationException("Bu sürüm " + string.Join(", ", loaders) + " yükleyicisini istiyor; ValvoRo profili yalnızca Fabric ve Iris ile çalışır.");
        if (loader == "iris") await InstallRequiredDependencyAsync(IrisProject, token);
    }

    /// <summary>A dependency's newest version for the profile (releases first), then the dependencies it requires; one already there is left alone.</summary>
    public async Task InstallRequiredDependencyAsync(string id, CancellationToken token)
    {
        using var project = await Get("project/" + Uri.EscapeDataString(id), token);
        var kind = project.RootElement.GetProperty("project_type").GetString()!; id = project.RootElement.GetProperty("id").GetString()!;
        // Mods installed by hand are matched by their jar's id (the slug) or by their hash.
        if ((Installations.Find(id, kind, project.RootElement.GetProperty("slug").GetString()) ?? await Installations.FindExistingAsync(http, id, kind)) is not null) return;
        var versions = await Versions(id, kind, token);
        var version = versions.Where(v => v.GetProperty("version_type").GetString() == "release").Concat(versions).Select(v => (JsonElement?)v).FirstOrDefault()
            ?? throw new InvalidDataException("Minecraft " + Game + " için uyumlu sürüm bulunamadı.");
        await InstallAsync(kind, id, version, token);
        // Installed first, so a dependency that requires this project back finds it there.
        foreach (var dependency in version.GetProperty("dependencies").EnumerateArray())
            if (dependency.GetProperty("dependency_type").GetString() == "required" && dependency.TryGetProperty("project_id", out var required) && required.ValueKind == JsonValueKind.String)
                await InstallRequiredDependencyAsync(required.GetString()!, token);
    }

    /// <summary>The version's primary file of the kind's type (.jar for mods, .zip otherwise), else its first such file.</summary>
    public static JsonElement FileOf(JsonElement version, string kind) => Pick(version, kind) ?? throw new InvalidDataException("Bu sürümde kurulabilir dosya yok.");
    static JsonElement? Pick(JsonElement version, string kind)
    {
        var files = version.GetProperty("files").EnumerateArray().Where(f => f.GetProperty("filename").GetString()?.EndsWith(kind == "mod" ? ".jar" : ".zip", StringComparison.OrdinalIgnoreCase) == true).ToArray();
        return files.Where(f => f.TryGetProperty("primary", out var primary) && primary.GetBoolean()).Concat(files).Select(f => (JsonElement?)f).FirstOrDefault();
    }

    /// <summary>
    /// Downloads the version's file into the kind's folder, checks its SHA-512, replaces the project's previous
    /// file and records it. False when the version has no file of the kind's type.
    /// </summary>
    public async Task<bool> InstallAsync(string kind, string id, JsonElement version, CancellationToken token, Action<string>? progress = null)
    {
        if (Pick(version, kind) is not { } file) return false;
        var name = file.GetProperty("filename").GetString()!; var url = new Uri(file.GetProperty("url").GetString()!);
        var sha512 = file.GetProperty("hashes").TryGetProperty("sha512", out var hash) ? hash.GetString() : null;
        // As in the compatibility repair: a whole SHA-512 to check against, a bare file name, and only Modrinth's CDN over https.
        if (sha512 is null || !Regex.IsMatch(sha512, "^[a-f0-9]{128}$")) throw new InvalidDataException("İçerik dosyasının özeti eksik.");
        if (name != Path.GetFileName(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) throw new InvalidDataException("İçerik dosya adı geçersiz.");
        if (url.Scheme != Uri.UriSchemeHttps || url.Host != "cdn.modrinth.com" || url.UserInfo.Length != 0) throw new InvalidDataException("İçerik indirme adresi geçersiz.");
        var folder = Installations.Folder(kind); Directory.CreateDirectory(folder);
        // The ".download" suffix keeps the unfinished file out of the folder's listings.
        var temporary = Path.Combine(folder, name + "." + Guid.NewGuid().ToString("N") + ".download");
        try
        {
            progress?.Invoke(name + " indiriliyor…");
            using (var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token))
            {
                response.EnsureSuccessStatusCode();
                await using var input = await response.Content.ReadAsStreamAsync(token);
                await using var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                var buffer = new byte[81920]; long total = 0; int read;
                while ((read = await input.ReadAsync(buffer, token)) > 0)
                {
                    if ((total += read) > 256 * 1000 * 1000) throw new InvalidDataException("İçerik dosyası çok büyük.");
                    await output.WriteAsync(buffer.AsMemory(0, read), token);
                }
            }
            await using (var verify = File.OpenRead(temporary))
                if (!CryptographicOperations.FixedTimeEquals(await SHA512.HashDataAsync(verify, token), Convert.FromHexString(sha512))) throw new InvalidDataException("İndirilen içerik doğrulanamadı.");
            // One copy per project: the previous file goes first, unless it was altered since its install (Remove keeps it and throws).
            if ((Installations.Find(id, kind) ?? await Installations.FindExistingAsync(http, id, kind)) is { } previous) Installations.Remove(previous);
            File.Move(temporary, Path.Combine(folder, name), true);
            Installations.Record(new(id, kind, name, sha512, version.GetProperty("id").GetString()!));
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
        progress?.Invoke(name + " kuruldu.");
        return true;
    }

    public Task Install(string id, string kind, JsonElement version, Action<string>? progress, CancellationToken token) => InstallAsync(kind, id, version, token, progress);

    public Task Install(JsonElement version, string kind) => InstallAsync(kind, version.GetProperty("project_id").GetString()!, version, CancellationToken.None);

    /// <summary>Removes the project's file of that kind and its index entry; a file found only by its hash has no checksum to keep it.</summary>
    public async Task RemoveAsync(string kind, string id, CancellationToken token)
    {
        if ((Installations.Find(id, kind) ?? await Installations.FindExistingAsync(http, id, kind)) is { } entry) Installations.Remove(entry);
    }
}
