// Stand-in for the CmlLib.Core library: the steps that fetch a version's files.
namespace CmlLib.Core.Rules
{
    /// <summary>Decides which library and argument rules apply to this machine.</summary>
    public sealed class RulesEvaluator
    {
        public string Os => OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "osx" : "linux";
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
    public interface IFileExtractor { }
    public sealed class ExtractorCollection : List<IFileExtractor> { }

    public sealed class DefaultFileExtractors
    {
        public IFileExtractor? Library { get; set; }
        public IFileExtractor? Asset { get; set; }
        public IFileExtractor? Client { get; set; }
        public IFileExtractor? Java { get; set; }

        public static DefaultFileExtractors CreateDefault(HttpClient http, Rules.RulesEvaluator rules, Java.JavaPathResolver javaPathResolver) => new();

        public ExtractorCollection ToExtractorCollection()
        {
            var collection = new ExtractorCollection();
            foreach (var extractor in new[] { Library, Asset, Client, Java }) if (extractor is not null) collection.Add(extractor);
            return collection;
        }
    }
}
