using System.Text.Json;

namespace MimeRen.Services;

/// <summary>A dependency of a Modrinth version, as the discovery page lists it.</summary>
public sealed record ModDependency(string Kind, string Name, string Detail);

/// <summary>Modrinth API v2 lookups for mod versions, their files and their dependencies.</summary>
public static class ModDependencies
{
    /// <summary>
    /// Sha512 is null when the file lists no sha512 hash.
    /// </summary>
    public sealed record JarFile(string FileName, string Url, string? Sha512);
    const string Api = "https://api.modrinth.com/v2/";

    /// <summary>
    /// A 404 comes back as null so callers treat a missing project or version as absent. Any other
    /// non-success status throws. The body is capped at 8,000,000 bytes.
    /// </summary>
    static async Task<JsonElement?> Get(HttpClient http, string path, CancellationToken token)
    {
        using var response = await http.GetAsync(Api + path, token);
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound) return null;
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(token);
        using var document = JsonDocument.Parse(await SignedUpdates.ReadLimitedAsync(stream, 8_000_000, token));
        // Cloned because the document is disposed when this method returns, and the element has to
        // outlive it.
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Both values are JSON arrays, URL-escaped. Game "1.20.1" gives
    /// game_versions=%5B%221.20.1%22%5D.
    /// </summary>
    static string Filter(string game) => "?loaders=" + Uri.EscapeDataString("[\"fabric\"]") + "&game_versions=" + Uri.EscapeDataString($"[\"{game}\"]");

    /// <summary>The newest Fabric version of a project for that game version; Voice Chat through VoicechatVersions.</summary>
    public static async Task<JsonElement?> LatestAsync(HttpClient http, string project, string game, CancellationToken token = default)
    {
        // Null when the project is missing or the reply is not an array.
        if (await Get(http, "project/" + Uri.EscapeDataString(project) + "/version" + Filter(game), token) is not { ValueKind: JsonValueKind.Array } versions) return null;
        // Voice Chat skips the release-first rule below.
        if (VoicechatVersions.IsProject(project)) return VoicechatVersions.Select(versions, game);
        // Modrinth lists versions newest first.
        return versions.EnumerateArray().Where(v => v.GetProperty("version_type").GetString() == "release").Select(v => (JsonElement?)v).FirstOrDefault()
            ?? versions.EnumerateArray().Select(v => (JsonElement?)v).FirstOrDefault();
    }

    /// <summary>One version by id, or null when it is not for that game version.</summary>
    public static async Task<JsonElement?> VersionAsync(HttpClient http, string versionId, string game, CancellationToken token = default)
    {
        // A version that exists but lacks this game version is treated as missing. A reply without
        // game_versions throws.
        return await Get(http, "version/" + Uri.EscapeDataString(versionId), token) is { } v && v.GetProperty("game_versions").EnumerateArray().Any(x => x.GetString() == game) ? v : null;
    }

    /// <summary>The version's primary jar, else its first jar.</summary>
    public static JarFile? SelectJar(JsonElement version)
    {
        var jars = version.GetProperty("files").EnumerateArray().Where(f => f.GetProperty("filename").GetString()?.EndsWith(".jar", StringComparison.OrdinalIgnoreCase) == true).ToArray();
        // A missing "primary" counts as not primary.
        var file = jars.FirstOrDefault(f => f.TryGetProperty("primary", out var primary) && primary.GetBoolean());
        // FirstOrDefault on an empty set gives a default JsonElement, whose ValueKind is
        // Undefined.
        if (file.ValueKind == JsonValueKind.Undefined) file = jars.FirstOrDefault();
        if (file.ValueKind == JsonValueKind.Undefined) return null;
        return new(file.GetProperty("filename").GetString()!, file.GetProperty("url").GetString()!,
            file.TryGetProperty("hashes", out var hashes) && hashes.TryGetProperty("sha512", out var sha) ? sha.GetString() : null);
    }

    /// <summary>Each declared dependency with its project's title and the version it names or the newest one.</summary>
    public static async Task<IReadOnlyList<ModDependency>> ResolveAsync(HttpClient http, JsonElement version, string game, CancellationToken? token = null)
    {
        var cancel = token ?? CancellationToken.None;
        var result = new List<ModDependency>();
        if (!version.TryGetProperty("dependencies", out var dependencies)) return result;
        foreach (var dependency in dependencies.EnumerateArray())
        {
            // Any unlisted dependency type gets "Gömülü". "Uyumsuz" is compared again below, so
            // the labels must stay in step.
            var kind = dependency.GetProperty("dependency_type").GetString() switch { "required" => "Gerekli", "optional" => "İsteğe bağlı", "incompatible" => "Uyumsuz", _ => "Gömülü" };
            var projectId = dependency.TryGetProperty("project_id", out var p) ? p.GetString() : null;
            var versionId = dependency.TryGetProperty("version_id", out var vid) ? vid.GetString() : null;
            // A pinned version that is not for this game version comes back null, so no project id
            // can be taken from it.
            JsonElement? named = versionId is null ? null : await VersionAsync(http, versionId, game, cancel);
            projectId ??= named?.GetProperty("project_id").GetString();
            // Dependencies with no resolvable project are dropped.
            if (projectId is null) continue;
            var project = await Get(http, "project/" + Uri.EscapeDataString(projectId), cancel);
            // Incompatible dependencies are never resolved to a newest version. They show the
            // no-version text unless a pinned version matched.
            named ??= kind == "Uyumsuz" ? null : await LatestAsync(http, projectId, game, cancel);
            // A missing project falls back to its id as the title.
            result.Add(new(kind, project?.GetProperty("title").GetString() ?? projectId,
                named?.GetProperty("version_number").GetString() is { } number ? number : "Minecraft " + game + " için sürüm yok"));
        }
        return result;
    }
}
