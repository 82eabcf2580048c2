// Stand-in for CmlLib's Fabric installer: writes the loader's launch profile for a game version into versions/,
// where MinecraftLauncher reads it (it inherits the game version and adds the loader's main class and libraries).
using System.Text.Json.Nodes;

namespace CmlLib.Core.Installer.FabricMC;

public sealed class FabricInstaller(HttpClient http)
{
    public const string Meta = "https://meta.fabricmc.net/v2/versions/loader/";

    /// <summary>The profile's version name, once its JSON is stored.</summary>
    public async Task<string> Install(string gameVersion, string loaderVersion, MinecraftPath path, CancellationToken token = default)
    {
        var data = await http.GetStringAsync(Meta + Uri.EscapeDataString(gameVersion) + "/" + Uri.EscapeDataString(loaderVersion) + "/profile/json", token);
        var profile = JsonNode.Parse(data) ?? throw new InvalidDataException("Fabric profili okunamadı.");
        var id = profile["id"]?.GetValue<string>() ?? throw new InvalidDataException("Fabric profili okunamadı.");
        if (profile["inheritsFrom"]?.GetValue<string>() != gameVersion || id != Path.GetFileName(id)) throw new InvalidDataException("Fabric profili bu sürüme ait değil.");
        Directory.CreateDirectory(Path.GetDirectoryName(path.GetVersionJsonPath(id))!);
        await File.WriteAllTextAsync(path.GetVersionJsonPath(id), data, token);
        return id;
    }
}
