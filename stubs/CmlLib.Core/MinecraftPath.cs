// Stand-in for the CmlLib.Core library (NuGet does not serve it): the game folder layout the launcher uses.
// Written from the launcher's calls, not from the library's source.
namespace CmlLib.Core;

public class MinecraftPath
{
    public MinecraftPath(string basePath)
    {
        BasePath = Path.GetFullPath(basePath);
        Versions = Path.Combine(BasePath, "versions");
        Library = Path.Combine(BasePath, "libraries");
        Assets = Path.Combine(BasePath, "assets");
    }
    public string BasePath { get; }
    public string Versions { get; }
    public string Library { get; }
    public string Assets { get; }
    public string GetVersionJsonPath(string id) => Path.Combine(Versions, id, id + ".json");
    public string GetVersionJarPath(string id) => Path.Combine(Versions, id, id + ".jar");
}

/// <summary>Mojang's manifest hosts.</summary>
public static class MojangServer
{
    public const string VersionV2 = "https://launchermeta.mojang.com/mc/game/version_manifest_v2.json";
}
