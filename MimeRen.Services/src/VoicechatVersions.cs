/*
 * Picks a version entry from a JSON array of version objects for a given game version, and
 * normalises version strings for comparison.
 */
using System.Text.Json;

namespace MimeRen.Services;

public static class VoicechatVersions {
    public const string Project = "9eGKb6K1";
    public static readonly Version MinimumVersion = new(2, 6, 23);
    public const string ServerVersion = "2.6.18";

    public static bool IsProject(string value) =>
        value.Equals(Project, StringComparison.OrdinalIgnoreCase) ||
        value.Equals("simple-voice-chat", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Strips a case-sensitive "fabric-" prefix (7 characters), so "fabric-2.6.25" becomes
    /// "2.6.25".
    /// </summary>
    public static string ModVersion(string value) =>
        value.StartsWith("fabric-", StringComparison.Ordinal)
            ? value[7..]
            : value;

    /// <summary>
    /// Keeps entries of Project that are release or beta, list the "fabric" loader and the given
    /// game version, and parse to at least MinimumVersion with ServerVersion's major and minor.
    /// Releases sort first, then the highest version; the winner is cloned to outlive its document,
    /// and null is returned if none qualify. For example, "fabric-2.6.25+abc" parses to 2.6.25 and
    /// qualifies, while 2.5.30 fails on the minor number.
    /// </summary>
    public static JsonElement? Select(JsonElement versions, string minecraft) {
        var server = Version.Parse(ServerVersion);
        return versions.EnumerateArray()
            .Where(v => v.GetProperty("project_id").GetString() == Project &&
                (v.GetProperty("version_type").GetString() is "release" or "beta") &&
                v.GetProperty("loaders").EnumerateArray().Any(x => x.GetString() == "fabric") &&
                v.GetProperty("game_versions").EnumerateArray().Any(x => x.GetString() == minecraft))
            .Select(v => (Value: v,
                Version: Parse(v.GetProperty("version_number").GetString() ?? "")))
            .Where(v => v.Version is not null &&
                v.Version >= MinimumVersion &&
                v.Version.Major == server.Major &&
                v.Version.Minor == server.Minor)
            .OrderBy(v => v.Value.GetProperty("version_type").GetString() == "release" ? 0 : 1)
            .ThenByDescending(v => v.Version)
            .Select<(JsonElement Value, Version? Version), JsonElement?>(v => v.Value.Clone())
            .FirstOrDefault();
    }

    /// <summary>
    /// Drops the prefix and everything from the first '+', returning null when the remainder is not
    /// a valid Version.
    /// </summary>
    private static Version? Parse(string value) =>
        Version.TryParse(ModVersion(value).Split('+')[0], out var result)
            ? result
            : null;
}
