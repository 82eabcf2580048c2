// Stand-in for the CmlLib.Core library: a version JSON (Mojang's layout), merged with the version it
// inherits from, as a Fabric profile names its game version in "inheritsFrom".
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CmlLib.Core.Version;

public sealed record Library(string Name, string Path, string Url, string? Sha1);

public sealed class MinecraftVersion
{
    public required string Id { get; init; }
    public required string MainClass { get; init; }
    /// <summary>Whose jar the game runs from: a profile without its own jar uses its parent's.</summary>
    public required string JarId { get; init; }
    public (string Url, string? Sha1)? Client { get; init; }
    public required IReadOnlyList<Library> Libraries { get; init; }
    public required IReadOnlyList<JsonNode> JvmArguments { get; init; }
    public required IReadOnlyList<JsonNode> GameArguments { get; init; }
    public string? InheritsFrom { get; init; }
    public string Type { get; init; } = "release";

    /// <summary>Reads one version JSON on its own; Merge puts it on top of its parent.</summary>
    public static MinecraftVersion Parse(JsonNode json, Rules.RulesEvaluator rules)
    {
        var id = json["id"]!.GetValue<string>();
        var libraries = new List<Library>();
        foreach (var library in json["libraries"]?.AsArray() ?? [])
        {
            if (library is null || !rules.Allows(library["rules"])) continue;
            var name = library["name"]!.GetValue<string>();
            // Mojang's libraries say where their artifact is; Maven-style ones (a profile's) give a repository.
            if (library["downloads"]?["artifact"] is { } artifact)
                libraries.Add(new(name, artifact["path"]!.GetValue<string>(), artifact["url"]!.GetValue<string>(), artifact["sha1"]?.GetValue<string>()));
            else if (library["url"] is { } repository)
            {
                var path = MavenPath(name);
                libraries.Add(new(name, path, repository.GetValue<string>().TrimEnd('/') + "/" + path, library["sha1"]?.GetValue<string>()));
            }
        }
        var client = json["downloads"]?["client"];
        var inherits = json["inheritsFrom"]?.GetValue<string>();
        return new MinecraftVersion
        {
            Id = id, MainClass = json["mainClass"]?.GetValue<string>() ?? "", Type = json["type"]?.GetValue<string>() ?? "release",
            JarId = json["jar"]?.GetValue<string>() ?? inherits ?? id, InheritsFrom = inherits,
            Client = client is null ? null : (client["url"]!.GetValue<string>(), client["sha1"]?.GetValue<string>()),
            Libraries = libraries,
            JvmArguments = [.. json["arguments"]?["jvm"]?.AsArray().OfType<JsonNode>() ?? []],
            GameArguments = [.. json["arguments"]?["game"]?.AsArray().OfType<JsonNode>() ?? []],
        };
    }

    /// <summary>The profile's own main class and libraries win; arguments run parent first.</summary>
    public MinecraftVersion Merge(MinecraftVersion parent) => new()
    {
        Id = Id, Type = Type, InheritsFrom = null,
        MainClass = MainClass.Length > 0 ? MainClass : parent.MainClass,
        JarId = JarId == InheritsFrom ? parent.JarId : JarId,
        Client = Client ?? parent.Client,
        Libraries = [.. Libraries, .. parent.Libraries.Where(p => !Libraries.Any(l => SameArtifact(l.Name, p.Name)))],
        JvmArguments = [.. parent.JvmArguments, .. JvmArguments],
        GameArguments = [.. parent.GameArguments, .. GameArguments],
    };

    /// <summary>"group:artifact" without the version, so a profile's newer library replaces its parent's.</summary>
    static bool SameArtifact(string a, string b) => string.Join(':', a.Split(':').Take(2)) == string.Join(':', b.Split(':').Take(2));

    /// <summary>"net.example:lib:1.0[:classifier]" → net/example/lib/1.0/lib-1.0[-classifier].jar.</summary>
    public static string MavenPath(string name)
    {
        var parts = name.Split(':');
        if (parts.Length < 3) throw new InvalidDataException("Kütüphane adı geçersiz: " + name);
        var file = parts[1] + "-" + parts[2] + (parts.Length > 3 ? "-" + parts[3] : "") + ".jar";
        return string.Join('/', [.. parts[0].Split('.'), parts[1], parts[2], file]);
    }
}
