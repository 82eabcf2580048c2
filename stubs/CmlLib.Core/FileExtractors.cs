// Stand-in for the CmlLib.Core library: the steps that fetch a version's files.
using System.Text.Json.Nodes;

namespace CmlLib.Core.Rules
{
    /// <summary>Decides which library and argument rules apply to this machine.</summary>
    public sealed class RulesEvaluator
    {
        public string Os => OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "osx" : "linux";

        /// <summary>No rules allow; otherwise the last matching rule decides (an os name, and features that must all agree).</summary>
        public bool Allows(JsonNode? rules, IReadOnlySet<string>? features = null)
        {
            if (rules is not JsonArray list) return true;
            var allowed = false;
            foreach (var rule in list.OfType<JsonNode>())
            {
                if (rule["os"]?["name"] is { } os && os.GetValue<string>() != Os) continue;
                if (rule["features"] is JsonObject wanted && wanted.Any(f => f.Value?.GetValue<bool>() != (features?.Contains(f.Key) == true))) continue;
                allowed = rule["action"]?.GetValue<string>() == "allow";
            }
            return allowed;
        }
    }
}
namespace CmlLib.Core.Java
{
    /// <summary>Where a version's own Java runtime would live.</summary>
    public sealed class JavaPathResolver(MinecraftPath path)
    {
        public string Runtime => Path.Combine(path.BasePath, "runtime");
    }
}
namespace CmlLib.Core.FileExtractors
{
    /// <summary>A file the game needs: where it goes, where it comes from, its SHA-1 when the version names one.</summary>
    public sealed record GameFile(string Path, string Url, string? Sha1);

    public interface IFileExtractor
    {
        IEnumerable<GameFile> Extract(MinecraftPath path, Version.MinecraftVersion version);
    }
    public sealed class ExtractorCollection : List<IFileExtractor> { }

    /// <summary>The game's own jar, stored under the id the version runs from.</summary>
    sealed class ClientFileExtractor : IFileExtractor
    {
        public IEnumerable<GameFile> Extract(MinecraftPath path, Version.MinecraftVersion version) =>
            version.Client is { } client ? [new(path.GetVersionJarPath(version.JarId), client.Url, client.Sha1)] : [];
    }

    /// <summary>The libraries whose rules allow this machine (Parse already left the others out).</summary>
    sealed class LibraryFileExtractor : IFileExtractor
    {
        public IEnumerable<GameFile> Extract(MinecraftPath path, Version.MinecraftVersion version) =>
            version.Libraries.Select(l => new GameFile(Path.Combine(path.Library, l.Path), l.Url, l.Sha1));
    }

    public sealed class DefaultFileExtractors
    {
        public IFileExtractor? Library { get; set; }
        public IFileExtractor? Asset { get; set; }
        public IFileExtractor? Client { get; set; }
        public IFileExtractor? Java { get; set; }

        public static DefaultFileExtractors CreateDefault(HttpClient http, Rules.RulesEvaluator rules, Java.JavaPathResolver javaPathResolver) =>
            new() { Library = new LibraryFileExtractor(), Client = new ClientFileExtractor() };

        public ExtractorCollection ToExtractorCollection()
        {
            var collection = new ExtractorCollection();
            foreach (var extractor in new[] { Library, Asset, Client, Java }) if (extractor is not null) collection.Add(extractor);
            return collection;
        }
    }
}
