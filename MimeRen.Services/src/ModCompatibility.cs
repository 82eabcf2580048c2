/*
 * Finds installed Fabric mods that clash with the game setup and replaces them with compatible
 * builds. ReadInstalled scans the mods folder and reads each jar's id and version. FindConflicts
 * turns known-bad YACL and Flashback versions into Conflict records. RepairAsync adds Voice Chat
 * install or replacement entries and moves any xaerominimap jars to a backup folder. It then
 * downloads, verifies and swaps in one file per distinct mod and version id, backing up every
 * replaced jar and rolling the moves back if the swap fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace MimeRen.Services;

public static class ModCompatibility
{
    public const string YaclProject = "1eAoo2KR";
    /// <summary>
    /// Version ids that FindConflicts attaches to a conflict; RepairAsync later resolves them
    /// through ModDependencies.VersionAsync to get the file to download.
    /// </summary>
    public const string YaclVersion = "LlSShNCR";
    public const string FlashbackVersion = "h6FH7iAC";

    /// <summary>
    /// FilePath is the installed jar to replace; RepairAsync passes null when nothing is installed
    /// yet, so the group only installs.
    /// </summary>
    public sealed record Conflict(string ModId, string VersionId, string Reason, string FilePath);
    sealed record Installed(string Id, string Version, string Path);

    /// <summary>
    /// Returns an empty list when the mods folder is absent, and skips jars it cannot read as zips
    /// or parse as JSON, or that lack an id or version; any other exception reaches the caller.
    /// </summary>
    static List<Installed> ReadInstalled(string gameDirectory)
    {
        var mods = Path.Combine(gameDirectory, "mods");
        if (!Directory.Exists(mods)) return [];
        var installed = new List<Installed>();
        foreach (var path in Directory.EnumerateFiles(mods, "*.jar"))
        {
            try
            {
                using var zip = ZipFile.OpenRead(path);
                var entry = zip.GetEntry("fabric.mod.json");
                // Skips a jar whose fabric.mod.json is missing or whose uncompressed length
                // exceeds 1 << 15, which is 32768 bytes.
                if (entry == null || entry.Length > 1 << 15) continue;
                using var json = JsonDocument.Parse(entry.Open());
                var id = json.RootElement.GetProperty("id").GetString();
                var version = json.RootElement.GetProperty("version").GetString();
                if (id != null && version != null) installed.Add(new(id, version, path));
            }
            catch (Exception e) when (e is IOException or InvalidDataException or JsonException or KeyNotFoundException)
            {
            }
        }

        return installed;
    }

    public static IReadOnlyList<Conflict> FindConflicts(string gameDirectory)
    {
        var mods = ReadInstalled(gameDirectory);
        var conflicts = new List<Conflict>();
        // An ordinal prefix match, so "3.9.7+26.2" followed by any further suffix counts, while
        // 3.9.7 built for another game version does not.
        foreach (var yacl in mods.Where(x => x.Id == "yet_another_config_lib_v3" && x.Version.StartsWith("3.9.7+26.2", StringComparison.Ordinal)))
            conflicts.Add(new(yacl.Id, YaclVersion, "YACL 3.9.7 oyun açılışında MixinExtras hatasına neden oluyor; 3.9.5 kurulacak.",
                yacl.Path));
        // A version that AtLeast cannot parse also fails the check, so such a Flashback is flagged
        // too.
        foreach (var flashback in mods.Where(x => x.Id == "flashback" && !AtLeast(x.Version, 0, 43, 4)))
            conflicts.Add(new(flashback.Id, FlashbackVersion, "Flashback 0.43.3 ve öncesi Voice Chat 2.6.24 ile uyumsuz; 0.43.4 kurulacak.",
                flashback.Path));
        return conflicts;
    }

    /// <summary>
    /// Splits on '.', '+' and '-' and compares the first three numeric parts: "0.43.3+mc" gives
    /// 0,43,3, which is below 0.43.4, so the result is false. Fewer than three parts or a
    /// non-numeric part also returns false.
    /// </summary>
    static bool AtLeast(string version, int major, int minor, int patch)
    {
        var parts = version.Split(['.', '+', '-'], StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 3 || !int.TryParse(parts[0], out var a) || !int.TryParse(parts[1], out var b) ||
            !int.TryParse(parts[2], out var c))
            return false;
        return new Version(a, b, c) >= new Version(major, minor, patch);
    }

    public static async Task RepairAsync(string gameDirectory, HttpClient http, Action<string>? log = null, CancellationToken token = default)
    {
        // Conflicts are collected before any file moves, so later steps can append Voice Chat
        // entries to the same list.
        var conflicts = FindConflicts(gameDirectory).ToList();

        foreach (var minimap in ReadInstalled(gameDirectory).Where(x => x.Id == "xaerominimap"))
        {
            // Refuses to move a jar that is a reparse point, and does the same for the backup
            // folder below; the moves that follow only take plain files.
            if ((File.GetAttributes(minimap.Path) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Mini harita bağlantı dosyası taşınamaz.");
            var backupDirectory = Path.Combine(gameDirectory, "valvoro-mod-backups", "retired-minimap");
            Directory.CreateDirectory(backupDirectory);
            if ((File.GetAttributes(backupDirectory) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Mod yedek klasörü bağlantı içeremez.");
            // The 32-hex GUID prefix keeps repeated backups of the same jar name from colliding.
            File.Move(minimap.Path, Path.Combine(backupDirectory, Guid.NewGuid().ToString("N") + "-" + Path.GetFileName(minimap.Path)));
            log?.Invoke("Mini harita kaldırıldı; önceki mod dosyası yedeklendi.");
        }

        var voices = ReadInstalled(gameDirectory).Where(x => x.Id == "voicechat").ToArray();
        JsonElement? selected = null;
        try
        {
            selected = await ModDependencies.LatestAsync(http, VoicechatVersions.Project, "26.2");
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException)
        {
            // Rethrows only when the caller's token was cancelled; other network failures or
            // timeouts are tolerated if a Voice Chat jar is already installed.
            token.ThrowIfCancellationRequested();
            if (voices.Length == 0)
                throw new HttpRequestException("Voice Chat otomatik indirilemedi. İnternet bağlantısını kontrol edip tekrar dene.", e);
            log?.Invoke("Voice Chat sürümü şu an kontrol edilemedi; kurulu mod korundu.");
        }

        // selected can still be null here if LatestAsync returned null; with Voice Chat present
        // that case leaves the installed jar untouched.
        if (selected is { } latest)
        {
            var expected = VoicechatVersions.ModVersion(latest.GetProperty("version_number").GetString()!);
            if (voices.Length == 0)
                conflicts.Add(new("voicechat", latest.GetProperty("id").GetString()!,
                    "Voice Chat ilk oyun açılışı için otomatik indiriliyor.", null));
            // Duplicates or any version mismatch add every installed copy under the latest version
            // id, so the grouping below replaces them all with one download.
            if (voices.Length > 1 || voices.Any(x => x.Version != expected))
                foreach (var voice in voices)
                    conflicts.Add(new("voicechat", latest.GetProperty("id").GetString()!,
                        "Sunucu ve Flashback ile uyumlu Voice Chat sürümü otomatik kuruluyor.", voice.Path));
        }
        else if (voices.Length == 0)
        {
            throw new InvalidDataException("Minecraft için uyumlu Voice Chat sürümü bulunamadı.");
        }

        // Each (ModId, VersionId) pair is downloaded once; originals holds the distinct non-null
        // paths of the group, compared without case, and all of them are backed up.
        foreach (var group in conflicts.GroupBy(c => (c.ModId, c.VersionId)))
        {
            var conflict = group.First();
            var originals = group.Select(c => c.FilePath).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            log?.Invoke(conflict.Reason);
            var version = await ModDependencies.VersionAsync(http, conflict.VersionId, "26.2") ??
                          throw new InvalidDataException("Uyumlu mod sürümü doğrulanamadı.");
            var file = ModDependencies.SelectJar(version) ?? throw new InvalidDataException("Uyumlu mod dosyası bulunamadı.");
            if (file.Sha512 == null || !Regex.IsMatch(file.Sha512, "^[a-f0-9]{128}$"))
                throw new InvalidDataException("Mod dosyası özeti eksik.");
            // The file name must be a bare name with no directory parts or invalid characters and
            // end in .jar, so the destination stays inside the mods folder.
            if (file.FileName != Path.GetFileName(file.FileName) || file.FileName.Contains('\\') || file.FileName.Contains('/') ||
                file.FileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                !file.FileName.EndsWith(".jar", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Mod dosya adı geçersiz.");
            if (originals.Any(path => (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0))
                throw new IOException("Mod bağlantı dosyası güvenli biçimde değiştirilemez.");
            var uri = new Uri(file.Url);
            // Only HTTPS downloads from cdn.modrinth.com without user info in the URL are
            // accepted.
            if (uri.Scheme != Uri.UriSchemeHttps || uri.Host != "cdn.modrinth.com" || uri.UserInfo.Length != 0)
                throw new InvalidDataException("Mod indirme adresi geçersiz.");
            var destination = Path.Combine(gameDirectory, "mods", file.FileName);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            // A per-download GUID name, opened with CreateNew below, so a leftover file with that
            // name causes a failure rather than being overwritten.
            var temporary = destination + "." + Guid.NewGuid().ToString("N") + ".download";
            try
            {
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
                // Linked to the caller's token, this bounds the whole download to five minutes.
                deadline.CancelAfter(TimeSpan.FromMinutes(5));
                using var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
                response.EnsureSuccessStatusCode();
                // Success alone is not enough: only status 200 is accepted, so a 204 or 206 also
                // fails.
                if (response.StatusCode != System.Net.HttpStatusCode.OK)
                    throw new InvalidDataException("Mod indirme yanıtı geçersiz.");
                await using (var input = await response.Content.ReadAsStreamAsync(deadline.Token))
                await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    var buffer = new byte[80 * 1024];
                    long total = 0;
                    int read;
                    while ((read = await input.ReadAsync(buffer, deadline.Token)) > 0)
                    {
                        total += read;
                        // Stops once the running total passes 256,000,000 bytes; the partial
                        // temporary file is removed in the finally block.
                        if (total > 256 * 1000 * 1000) throw new InvalidDataException("Mod dosyası çok büyük.");
                        await output.WriteAsync(buffer.AsMemory(0, read), deadline.Token);
                    }

                    // Flushes to disk before the file is reopened for hashing.
                    output.Flush(true);
                }

                await using (var verify = File.OpenRead(temporary))
                {
                    var hash = Convert.FromHexString(file.Sha512);
                    // The expected hash comes from the 128-hex-character value checked above and
                    // is compared with FixedTimeEquals.
                    if (!CryptographicOperations.FixedTimeEquals(await SHA512.HashDataAsync(verify, token), hash))
                        throw new InvalidDataException("İndirilen mod doğrulanamadı.");
                }

                using (var zip = ZipFile.OpenRead(temporary))
                using (var info = JsonDocument.Parse((zip.GetEntry("fabric.mod.json") ?? throw new InvalidDataException("Fabric mod bilgisi eksik.")).Open()))
                {
                    var actualVersion = version.GetProperty("version_number").GetString()!;
                    // For Voice Chat the listed version number is mapped through
                    // VoicechatVersions.ModVersion, and the project id must match, before it is
                    // compared with the jar's own fabric.mod.json.
                    if (conflict.ModId == "voicechat")
                    {
                        if (version.GetProperty("project_id").GetString() != VoicechatVersions.Project)
                            throw new InvalidDataException("Voice Chat projesi eşleşmiyor.");
                        actualVersion = VoicechatVersions.ModVersion(actualVersion);
                    }
                    if (info.RootElement.GetProperty("id").GetString() != conflict.ModId ||
                        info.RootElement.GetProperty("version").GetString() != actualVersion)
                        throw new InvalidDataException("İndirilen mod kimliği eşleşmiyor.");
                }

                // A destination that is one of the originals is allowed, because it is moved to
                // backup first and no longer exists when the new file is moved in.
                if (File.Exists(destination) && !originals.Contains(destination, StringComparer.OrdinalIgnoreCase))
                    throw new IOException("Uyumlu modun dosya adı zaten kullanımda; mevcut dosya korundu.");
                var backupDirectory = Path.Combine(gameDirectory, "valvoro-mod-backups", "compatibility");
                Directory.CreateDirectory(backupDirectory);
                if ((File.GetAttributes(backupDirectory) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Mod yedek klasörü bağlantı içeremez.");
                var retired = new List<(string Original, string Backup)>();
                try
                {
                    foreach (var original in originals)
                    {
                        // A UTC timestamp plus a GUID before the original name keeps each backup
                        // name distinct.
                        var backup = Path.Combine(backupDirectory,
                            DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "-" + Guid.NewGuid().ToString("N") + "-" + Path.GetFileName(original));
                        File.Move(original, backup);
                        retired.Add((original, backup));
                    }

                    File.Move(temporary, destination);
                }
                catch
                {
                    // Undoes completed backups in reverse order, then rethrows; the temporary
                    // download is deleted in the finally block.
                    foreach (var (original, backup) in retired.AsEnumerable().Reverse()) File.Move(backup, original);
                    throw;
                }
                log?.Invoke("Uyumlu " + conflict.ModId + " sürümü kuruldu." + (originals.Length == 0 ? "" : " Önceki dosya yedeklendi."));
            }
            finally
            {
                // After a successful move the temporary path no longer exists, so this only
                // removes failed or rejected downloads.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }
    }
}
