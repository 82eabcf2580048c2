using System.Text.Json;
using MimeRen.Services;

namespace ValvoRo.Tests;

/// <summary>Discover, install and remove content, and Play's mod repair, against the Modrinth stand-in.</summary>
public class ContentTests
{
    /// <summary>
    /// Finds the hit with this slug and returns its project id; First throws if the search did not
    /// return it.
    /// </summary>
    static string Id(JsonElement result, string slug) =>
        result.GetProperty("hits").EnumerateArray().First(h => h.GetProperty("slug").GetString() == slug).GetProperty("project_id").GetString()!;

    /// <summary>
    /// Sorted so comparisons do not depend on the order the file system lists files in.
    /// </summary>
    static (string, string)[] Jars(string folder) => [.. Directory.GetFiles(folder).Select(SignedUpdates.JarIdentity).Order()];

    [Fact]
    public async Task SearchPagesVersionsAndDependencies()
    {
        Stand.NewRoot();
        var catalog = new ContentCatalog(null);
        // Traced: page 0 holds 20 hits and page 1 the remaining total minus 20, with no slug on
        // both, so the whole mod listing fits in these two pages.
        var first = await catalog.Search("", "mod", 0, "downloads");
        var second = await catalog.Search("", "mod", 1, "downloads");
        string[] Slugs(JsonElement page) => [.. page.GetProperty("hits").EnumerateArray().Select(h => h.GetProperty("slug").GetString()!)];
        Assert.Equal(20, Slugs(first).Length);
        Assert.Equal(first.GetProperty("total_hits").GetInt64() - 20, Slugs(second).Length);
        Assert.Empty(Slugs(first).Intersect(Slugs(second)));
        // old-lanterns is absent from both pages of an empty search.
        Assert.DoesNotContain("old-lanterns", Slugs(first).Concat(Slugs(second)));
        // Sorted before comparing, because only the set of shader slugs is checked, not their
        // ranking.
        Assert.Equal(["clear-sky", "dusk-glow"], Slugs(await catalog.Search("", "shader", 0, "downloads")).Order());

        // The discovery page's own request; each hit carries its newest version's dependencies.
        using var found = await catalog.SearchAsync(new ContentSearchRequest("mod", "voice", "newest", 0, ["1.21.5", "26.2"]), default);
        var hit = found.RootElement.GetProperty("hits").EnumerateArray().Single();
        var dependency = hit.GetProperty("dependencies").EnumerateArray().Single();
        Assert.False(dependency.GetProperty("optional").GetBoolean());
        var versions = await catalog.Versions(VoicechatVersions.Project, "mod");
        Assert.All(versions, v => Assert.Contains("26.2", v.GetProperty("game_versions").EnumerateArray().Select(g => g.GetString())));
        // The formatted name joins the version name and its release channel.
        Assert.Equal("fabric-2.6.25+26.2 · Beta", catalog.FormatVersionName(versions[1], VoicechatVersions.Project));
        using var http = SignedUpdates.CreateClient();
        Assert.Equal("Gerekli", (await ModDependencies.ResolveAsync(http, versions[0], "26.2")).Single().Kind);
        await catalog.InstallRequiredDependencyAsync(dependency.GetProperty("id").GetString()!, default);
        // Installing the required dependency puts only the fabric-api jar in the mods folder.
        Assert.Equal([("fabric-api", "0.141.2+26.2")], Jars(catalog.Installations.Folder("mod")));

        // Icons pass only as images.
        var client = catalog.Installations.Client();
        var (response, data) = await client.GetResult(hit.GetProperty("icon_url").GetString()!, default);
        Assert.NotNull(client.ValidateImage(response, data));
        (response, data) = await client.GetResult(ContentCatalog.FileOf(versions[0], "mod").GetProperty("url").GetString()!, default);
        // The mod file's download is not an image, so validation gives null for it.
        Assert.Null(client.ValidateImage(response, data));
    }

    [Fact]
    public async Task InstallFindRemoveAndLoaders()
    {
        Stand.NewRoot();
        var catalog = new ContentCatalog(null);
        var mods = catalog.Installations.Folder("mod");
        var id = Id(await catalog.Search("flashback", "mod", 0, "downloads"), "flashback");
        var versions = await catalog.Versions(id, "mod");
        var notices = new List<string>();
        // versions[1] goes in first; the next Install of versions[0] for the same project must
        // leave one jar.
        Assert.True(await catalog.InstallAsync("mod", id, versions[1], default));
        // Installing another version replaces the first: one copy stays.
        await catalog.Install(id, "mod", versions[0], notices.Add, default);
        Assert.Equal([("flashback", "0.43.4")], Jars(mods));
        // The record and the installed-project lookup both point at versions[0], the newer one
        // that replaced the first.
        Assert.Equal(ModCompatibility.FlashbackVersion, catalog.Installations.Find(id, "mod")!.VersionId);
        Assert.Equal(ModCompatibility.FlashbackVersion, catalog.InstalledProjectVersion(await catalog.Installations.LoadAsync("mod"), id)?.GetProperty("id").GetString());
        Assert.Contains(notices, n => n.EndsWith("kuruldu."));
        // Removing deletes both the record and the file.
        await catalog.RemoveAsync("mod", id, default);
        Assert.Null(catalog.Installations.Find(id, "mod"));
        Assert.Empty(Directory.GetFiles(mods));

        // A shader pack's loader, Iris, is installed into mods first; a loader the profile lacks is refused.
        var shader = Id(await catalog.Search("dusk", "shader", 0, "downloads"), "dusk-glow");
        var packs = await catalog.Versions(shader, "shader");
        // The loaders named by the shader version decide what EnsureLoaderAsync installs, here
        // Iris into mods.
        await catalog.EnsureLoaderAsync("shader", [.. packs[0].GetProperty("loaders").EnumerateArray().Select(l => l.GetString()!)], default);
        Assert.Equal([("iris", "1.10.2+26.2")], Jars(mods));
        Assert.True(await catalog.InstallAsync("shader", shader, packs[0], default));
        // The shader pack keeps the file name given by its version's file entry.
        Assert.Equal(ContentCatalog.FileOf(packs[0], "shader").GetProperty("filename").GetString(), Path.GetFileName(Directory.GetFiles(catalog.Installations.Folder("shader")).Single()));
        // Asking the mod profile for quilt is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => catalog.EnsureLoaderAsync("mod", ["quilt"], default));
    }

    [Fact]
    public async Task FileAlteredAfterInstallIsKept()
    {
        Stand.NewRoot();
        var catalog = new ContentCatalog(null);
        var id = Id(await catalog.Search("soft", "resourcepack", 0, "downloads"), "soft-blocks");
        var versions = await catalog.Versions(id, "resourcepack");
        await catalog.Install(versions[0], "resourcepack");
        var path = Directory.GetFiles(catalog.Installations.Folder("resourcepack")).Single();
        // Appending one byte makes the file differ from what was installed. Removal then throws
        // IOException and leaves both the file and its record in place.
        File.AppendAllText(path, "x");
        await Assert.ThrowsAsync<IOException>(() => catalog.RemoveAsync("resourcepack", id, default));
        Assert.True(File.Exists(path));
        Assert.NotNull(catalog.Installations.Find(id, "resourcepack"));
    }

    [Fact]
    public async Task RepairReplacesYaclAndInstallsVoiceChat()
    {
        Stand.NewRoot();
        var catalog = new ContentCatalog(null);
        var yacl = await catalog.Versions(ModCompatibility.YaclProject, "mod");
        // yacl[0] is the 3.9.7 build, which later shows up in the backups folder.
        await catalog.InstallAsync("mod", ModCompatibility.YaclProject, yacl[0], default);
        using var http = SignedUpdates.CreateClient();
        var log = new List<string>();
        // Repair moves that YACL build into valvoro-mod-backups/compatibility, installs 3.9.5 in
        // its place plus voicechat, and logs the backup.
        await ModCompatibility.RepairAsync(ClientConfiguration.GameDirectory, http, log.Add);
        Assert.Equal([("voicechat", "2.6.24+26.2"), ("yet_another_config_lib_v3", "3.9.5+26.2-fabric")], Jars(catalog.Installations.Folder("mod")));
        Assert.Equal([("yet_another_config_lib_v3", "3.9.7+26.2-fabric")], Jars(Path.Combine(ClientConfiguration.GameDirectory, "valvoro-mod-backups", "compatibility")));
        Assert.Contains(log, l => l.Contains("Önceki dosya yedeklendi."));
    }
}
