// Stands in for Modrinth's API v2 (https://api.modrinth.com/v2) and its file host (https://cdn.modrinth.com):
// search with facets, sort index and paging; projects; their versions with loader and game-version filters;
// versions by id, by list and by file hash; the files and the project icons. The projects are in
// modrinth.json; each version's file is built here (a jar with a fabric.mod.json for mods, a zip for shader
// and resource packs), so the hashes served are those of the bytes served.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Text.Json.Nodes;

namespace ValvoRo.Stubs;

public static class ModrinthApi
{
    const string ApiHost = "api.modrinth.com", CdnHost = "cdn.modrinth.com";
    /// <summary>A version: Mod is the version its jar's fabric.mod.json states when the listed number differs.</summary>
    public sealed record VersionSeed(string Id, string Number, string? Mod, string Type, string[] Games, string[] Loaders, DateTimeOffset Published, string[]? Requires, string[]? Optional);
    /// <summary>A project; Jar is a mod's fabric.mod.json id.</summary>
    public sealed record ProjectSeed(string Id, string Slug, string Type, string Title, string Author, string Description, string[] Categories, long Downloads, int Follows, string? Jar, VersionSeed[] Versions);
    sealed record Built(ProjectSeed Project, VersionSeed Version, string FileName, byte[] Bytes, string Sha1, string Sha512);

    public static void Map(WebApplication app, StubState state)
    {
        var projects = state.ReadData<ProjectSeed[]>("modrinth.json");
        var files = projects.SelectMany(p => p.Versions.Select(v => Build(p, v))).ToDictionary(b => b.Version.Id);
        var icons = projects.ToDictionary(p => p.Id, p => Icon(p.Id));
        ProjectSeed? Find(string idOrSlug) => projects.FirstOrDefault(p => p.Id == idOrSlug || p.Slug.Equals(idOrSlug, StringComparison.OrdinalIgnoreCase));

        var api = app.MapGroup("/v2").RequireHost(ApiHost);
        api.MapGet("/search", (string? query, string? facets, string? index, int? offset, int? limit) =>
        {
            index ??= "relevance";
            if (index is not ("relevance" or "downloads" or "follows" or "newest" or "updated")) return Invalid("Invalid index: " + index);
            if (Parse<string[][]>(facets ?? "[]") is not { } groups) return Invalid("Invalid facets");
            var text = query ?? "";
            // Facet terms inside one array are OR-ed, the arrays AND-ed.
            var found = projects.Where(p => Score(p, text) > 0 && groups.All(g => g.Any(term => Facet(p, term)))).ToArray();
            var ordered = index switch
            {
                "downloads" => found.OrderByDescending(p => p.Downloads),
                "follows" => found.OrderByDescending(p => p.Follows),
                "newest" => found.OrderByDescending(p => p.Versions.Min(v => v.Published)),
                "updated" => found.OrderByDescending(p => p.Versions.Max(v => v.Published)),
                _ => found.OrderByDescending(p => Score(p, text)).ThenByDescending(p => p.Downloads),
            };
            int skip = Math.Max(0, offset ?? 0), take = Math.Clamp(limit ?? 10, 0, 100);
            return Json(new JsonObject
            {
                ["hits"] = new JsonArray([.. ordered.Skip(skip).Take(take).Select(Hit)]),
                ["offset"] = skip, ["limit"] = take, ["total_hits"] = found.Length,
            });
        });
        api.MapGet("/project/{id}", (string id) => Find(id) is { } p ? Json(Project(p)) : Results.NotFound());
        api.MapGet("/project/{id}/version", (string id, string? loaders, string? game_versions) =>
        {
            if (Find(id) is not { } p) return Results.NotFound();
            string[]? wantLoaders = loaders is null ? null : Parse<string[]>(loaders), wantGames = game_versions is null ? null : Parse<string[]>(game_versions);
            if ((loaders is not null && wantLoaders is null) || (game_versions is not null && wantGames is null)) return Invalid("Invalid filter");
            return Json(new JsonArray([.. p.Versions
                .Where(v => (wantLoaders is null || v.Loaders.Intersect(wantLoaders).Any()) && (wantGames is null || v.Games.Intersect(wantGames).Any()))
                .OrderByDescending(v => v.Published).Select(v => Version(files[v.Id]))]));
        });
        api.MapGet("/version/{id}", (string id) => files.TryGetValue(id, out var b) ? Json(Version(b)) : Results.NotFound());
        api.MapGet("/versions", (string ids) => Parse<string[]>(ids) is { } list
            ? Json(new JsonArray([.. list.Where(files.ContainsKey).Distinct().Select(id => Version(files[id]))]))
            : Invalid("Invalid ids"));
        api.MapGet("/version_file/{hash}", (string hash, string? algorithm) =>
            files.Values.FirstOrDefault(b => (algorithm ?? "sha1") switch { "sha1" => b.Sha1, "sha512" => b.Sha512, _ => null } == hash.ToLowerInvariant()) is { } b
                ? Json(Version(b)) : Results.NotFound());

        var cdn = app.MapGroup("/data").RequireHost(CdnHost);
        cdn.MapGet("/{project}/versions/{version}/{file}", (string project, string version, string file) =>
            files.TryGetValue(version, out var b) && b.Project.Id == project && b.FileName == file
                ? Results.File(b.Bytes, b.FileName.EndsWith(".jar") ? "application/java-archive" : "application/zip") : Results.NotFound());
        cdn.MapGet("/{project}/icon.png", (string project) => icons.TryGetValue(project, out var png) ? Results.File(png, "image/png") : Results.NotFound());
    }

    static T? Parse<T>(string json) where T : class
    {
        try { return JsonSerializer.Deserialize<T>(json); }
        catch (JsonException) { return null; }
    }

    // Plain UTF-8 and "+" in the output, as the real files and answers have them.
    static readonly JsonSerializerOptions Plain = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    static IResult Json(JsonNode node) => Results.Content(node.ToJsonString(Plain), "application/json");
    static IResult Invalid(string description) => Results.Content(new JsonObject { ["error"] = "invalid_input", ["description"] = description }.ToJsonString(), "application/json", statusCode: 400);
    static JsonArray Strings(IEnumerable<string> values) => new([.. values.Select(v => (JsonNode)v)]);

    // An empty query matches everything; otherwise a title match ranks above a slug or description match.
    static int Score(ProjectSeed p, string query) =>
        query.Length == 0 ? 1 : p.Title.Contains(query, StringComparison.OrdinalIgnoreCase) ? 3 :
        p.Slug.Contains(query, StringComparison.OrdinalIgnoreCase) ? 2 : p.Description.Contains(query, StringComparison.OrdinalIgnoreCase) ? 1 : 0;

    // "key:value" with the keys the search filters on; loaders are listed among the categories.
    static bool Facet(ProjectSeed p, string term)
    {
        // Only "key:value" terms with these four keys are understood, and any other key filters
        // every project out; Modrinth's facets also take other operators such as "!=" and ">=" and
        // more keys.
        var (key, value) = term.IndexOf(':') is var at and > 0 ? (term[..at], term[(at + 1)..]) : (term, "");
        return key switch
        {
            "project_type" => p.Type == value,
            "versions" => p.Versions.Any(v => v.Games.Contains(value)),
            "categories" => p.Categories.Contains(value) || p.Versions.Any(v => v.Loaders.Contains(value)),
            "project_id" => p.Id == value,
            _ => false,
        };
    }

    static string[] Games(ProjectSeed p) => [.. p.Versions.OrderBy(v => v.Published).SelectMany(v => v.Games).Distinct()];
    static string[] Loaders(ProjectSeed p) => [.. p.Versions.SelectMany(v => v.Loaders).Distinct()];
    static string IconUrl(ProjectSeed p) => $"https://{CdnHost}/data/{p.Id}/icon.png";

    static JsonObject Hit(ProjectSeed p) => new()
    {
        ["project_id"] = p.Id, ["project_type"] = p.Type, ["slug"] = p.Slug, ["author"] = p.Author, ["title"] = p.Title, ["description"] = p.Description,
        ["categories"] = Strings(p.Categories.Concat(Loaders(p))), ["display_categories"] = Strings(p.Categories), ["versions"] = Strings(Games(p)),
        ["downloads"] = p.Downloads, ["follows"] = p.Follows, ["icon_url"] = IconUrl(p),
        ["date_created"] = p.Versions.Min(v => v.Published), ["date_modified"] = p.Versions.Max(v => v.Published),
        ["latest_version"] = Games(p).Last(), ["license"] = "LicenseRef-All-Rights-Reserved", ["client_side"] = "required", ["server_side"] = "optional", ["gallery"] = new JsonArray(),
    };

    static JsonObject Project(ProjectSeed p) => new()
    {
        ["id"] = p.Id, ["slug"] = p.Slug, ["project_type"] = p.Type, ["title"] = p.Title, ["description"] = p.Description, ["body"] = p.Description,
        ["categories"] = Strings(p.Categories), ["loaders"] = Strings(Loaders(p)), ["game_versions"] = Strings(Games(p)),
        ["versions"] = Strings(p.Versions.OrderBy(v => v.Published).Select(v => v.Id)), ["downloads"] = p.Downloads, ["followers"] = p.Follows,
        ["icon_url"] = IconUrl(p), ["published"] = p.Versions.Min(v => v.Published), ["updated"] = p.Versions.Max(v => v.Published),
        ["status"] = "approved", ["client_side"] = "required", ["server_side"] = "optional",
    };

    static JsonObject Version(Built b)
    {
        // Dependencies always name only a project, with no version id or file name, though
        // Modrinth dependencies can pin a version.
        JsonObject Dependency(string project, string type) => new() { ["version_id"] = null, ["project_id"] = project, ["file_name"] = null, ["dependency_type"] = type };
        var v = b.Version;
        return new()
        {
            ["id"] = v.Id, ["project_id"] = b.Project.Id, ["name"] = b.Project.Title + " " + v.Number, ["version_number"] = v.Number, ["changelog"] = "",
            ["dependencies"] = new JsonArray([.. (v.Requires ?? []).Select(d => Dependency(d, "required")).Concat((v.Optional ?? []).Select(d => Dependency(d, "optional")))]),
            ["game_versions"] = Strings(v.Games), ["version_type"] = v.Type, ["loaders"] = Strings(v.Loaders), ["featured"] = false, ["status"] = "listed",
            ["date_published"] = v.Published, ["downloads"] = 0,
            ["files"] = new JsonArray(new JsonObject
            {
                ["hashes"] = new JsonObject { ["sha1"] = b.Sha1, ["sha512"] = b.Sha512 },
                ["url"] = $"https://{CdnHost}/data/{b.Project.Id}/versions/{v.Id}/{Uri.EscapeDataString(b.FileName)}",
                ["filename"] = b.FileName, ["primary"] = true, ["size"] = b.Bytes.Length, ["file_type"] = null,
            }),
        };
    }

    // The version's file: a mod's jar carries its fabric.mod.json, a shader pack its shader settings, a resource
    // pack its pack.mcmeta. Entry times are the version's date, so the bytes (and hashes) are the same every run.
    static Built Build(ProjectSeed p, VersionSeed v)
    {
        using var memory = new MemoryStream();
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
        {
            void Add(string name, string text)
            {
                var entry = zip.CreateEntry(name);
                entry.LastWriteTime = v.Published;
                using var writer = new StreamWriter(entry.Open(), new UTF8Encoding(false));
                writer.Write(text);
            }
            if (p.Type == "mod")
                Add("fabric.mod.json", JsonSerializer.Serialize(new { schemaVersion = 1, id = p.Jar, version = v.Mod ?? v.Number, name = p.Title, description = p.Description, environment = "*" }, Plain));
            else if (p.Type == "shader") Add("shaders/shaders.properties", $"# {p.Title} {v.Number}\n");
            else Add("pack.mcmeta", JsonSerializer.Serialize(new { pack = new { pack_format = 80, description = p.Title + " " + v.Number } }, Plain));
        }
        var bytes = memory.ToArray();
        return new(p, v, $"{p.Slug}-{v.Number}.{(p.Type == "mod" ? "jar" : "zip")}", bytes, Convert.ToHexStringLower(SHA1.HashData(bytes)), Convert.ToHexStringLower(SHA512.HashData(bytes)));
    }

    // A 32x32 icon: two colours from the project id's SHA-256, a border around a filled square.
    static byte[] Icon(string id)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(id));
        var pixels = new byte[32 * 32 * 4];
        for (var y = 0; y < 32; y++)
            for (var x = 0; x < 32; x++)
            {
                var inner = x is >= 6 and < 26 && y is >= 6 and < 26;
                var at = (y * 32 + x) * 4;
                for (var c = 0; c < 3; c++) pixels[at + c] = hash[inner ? c : c + 3];
                pixels[at + 3] = 255;
            }
        return Png.Encode(32, 32, pixels);
    }
}
