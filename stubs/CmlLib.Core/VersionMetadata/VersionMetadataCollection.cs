// Stand-in for the CmlLib.Core library: the versions a manifest lists.
using System.Text.Json;

namespace CmlLib.Core.VersionMetadata;

public sealed record VersionMetadata(string Name, string Type, string Url, string? Sha1);

public sealed class VersionMetadataCollection(IReadOnlyList<VersionMetadata> versions, string? latestRelease) : IEnumerable<VersionMetadata>
{
    public string? LatestReleaseName { get; } = latestRelease;
    public VersionMetadata GetVersionMetadata(string name) =>
        versions.FirstOrDefault(v => v.Name == name) ?? throw new KeyNotFoundException("Minecraft sürümü bulunamadı: " + name);
    public IEnumerator<VersionMetadata> GetEnumerator() => versions.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>Reads a version_manifest_v2.json document.</summary>
    public static VersionMetadataCollection Parse(JsonElement root) => new(
        root.GetProperty("versions").EnumerateArray().Select(v => new VersionMetadata(
            v.GetProperty("id").GetString()!, v.GetProperty("type").GetString() ?? "release", v.GetProperty("url").GetString()!,
            v.TryGetProperty("sha1", out var sha) ? sha.GetString() : null)).ToList(),
        root.TryGetProperty("latest", out var latest) && latest.TryGetProperty("release", out var release) ? release.GetString() : null);
}
