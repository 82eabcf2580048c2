// Stand-in for the CmlLib.Core library: the launcher object and the parameters it is built from.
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
        return new MinecraftLauncherParameters { MinecraftPath = path, HttpClient = http, VersionLoader = new MojangJsonVersionLoaderV2(path, http), JavaPathResolver = new Java.JavaPathResolver(path) };
    }
}

public sealed class MinecraftLauncher(MinecraftLauncherParameters parameters)
{
    public MinecraftLauncherParameters Parameters { get; } = parameters;
}
