// Stand-in for the CmlLib.Core library: loads Mojang's version manifest and keeps a copy in versions/
// for the offline path.
using System.Text.Json;
using CmlLib.Core.VersionMetadata;

namespace CmlLib.Core.VersionLoader;

public interface IVersionLoader
{
    ValueTask<VersionMetadataCollection> GetVersionMetadatasAsync(CancellationToken cancellationToken = default);
}

public sealed class MojangJsonVersionLoaderV2(MinecraftPath path, HttpClient http, string url = MojangServer.VersionV2) : IVersionLoader
{
    /// <summary>When the download fails, the copy kept in versions/ is read instead.</summary>
    public bool UseLocalManifestWhenError { get; init; }
    string LocalPath => Path.Combine(path.Versions, "version_manifest_v2.json");

    public async ValueTask<VersionMetadataCollection> GetVersionMetadatasAsync(CancellationToken cancellationToken = default)
    {
        byte[] data;
        try
        {
            data = await http.GetByteArrayAsync(url, cancellationToken);
            using (var check = JsonDocument.Parse(data)) VersionMetadataCollection.Parse(check.RootElement);
            Directory.CreateDirectory(path.Versions);
            await File.WriteAllBytesAsync(LocalPath, data, cancellationToken);
        }
        catch (Exception) when (UseLocalManifestWhenError && File.Exists(LocalPath) && !cancellationToken.IsCancellationRequested)
        {
            data = await File.ReadAllBytesAsync(LocalPath, cancellationToken);
        }
        using var document = JsonDocument.Parse(data);
        return VersionMetadataCollection.Parse(document.RootElement);
    }
}
