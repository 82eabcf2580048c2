/*
 * Tracks mods, shader packs and resource packs in a game directory. A JSON index under
 * ClientConfiguration.Root records installed files, while Find and FindExistingAsync also
 * recognise unrecorded files from the folder itself, the latter by SHA-1 lookups against Modrinth.
 * LoadAsync merges index entries and hash matches into one Modrinth versions request. Record and
 * Remove rewrite the index and drop the per-kind scan cache, bumping a counter so a scan already
 * in progress discards its results. Every file name goes through SafePath, which keeps it inside
 * the kind's folder.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

namespace MimeRen.Services;

public sealed class DiscoveryInstallations
{
    private readonly string gameDirectory;
    private readonly string indexPath;
    /// <summary>
    /// Allows only one FindExistingAsync at a time, so a cold cache triggers at most one scan per
    /// call.
    /// </summary>
    private readonly SemaphoreSlim scanGate = new(1, 1);
    /// <summary>
    /// Hash lookup results are cached per kind. Record and Remove clear the cache for that kind,
    /// outside the scan gate, and count the change so a scan running meanwhile keeps no stale result.
    /// </summary>
    private readonly ConcurrentDictionary<string, List<InstalledContent>> discovered = new();
    /// <summary>
    /// Bumped by Record and Remove; FindExistingAsync compares a snapshot of it before and after
    /// scanning.
    /// </summary>
    private int changes;

    public DiscoveryInstallations(string gameDirectory)
    {
        // Resolved once, so a relative path is fixed against the current directory at
        // construction.
        this.gameDirectory = Path.GetFullPath(gameDirectory);
        // The index path does not depend on gameDirectory, so every instance reads and writes the
        // same file.
        indexPath = Path.Combine(ClientConfiguration.Root, "content-installations.json");
    }

    public string Folder(string kind) => Path.Combine(gameDirectory, kind switch { "mod" => "mods", "shader" => "shaderpacks", "resourcepack" => "resourcepacks", _ => throw new ArgumentException("Bilinmeyen içerik türü.", nameof(kind)) });
    private List<InstalledContent> ReadIndex()
    {
        // A missing file, a missing directory, malformed JSON or JSON null all yield an empty
        // list; other I/O errors propagate.
        try { return JsonSerializer.Deserialize<List<InstalledContent>>(File.ReadAllText(indexPath)) ?? new(); }
        catch (FileNotFoundException) { return new(); }
        catch (DirectoryNotFoundException) { return new(); }
        catch (JsonException) { return new(); }
    }
    private void WriteIndex(List<InstalledContent> entries)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(indexPath)!);
        // A unique temporary name keeps concurrent writers apart, and the index is replaced only
        // after the full JSON has been written; the finally block removes the temporary file if
        // either step fails.
        var temporary = indexPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllText(temporary, JsonSerializer.Serialize(entries)); File.Move(temporary, indexPath, true); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    private string SafePath(string kind, string fileName)
    {
        // Rejects names with directory parts (for example "../x.jar" differs from its GetFileName
        // result), invalid characters, or the wrong extension: .jar for mods, .zip otherwise. An
        // unknown kind passes the .zip check, then Folder throws ArgumentException.
        if (string.IsNullOrWhiteSpace(fileName) || fileName != Path.GetFileName(fileName) || fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || !fileName.EndsWith(kind == "mod" ? ".jar" : ".zip", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("İçerik dosya adı geçersiz.");
        return Path.Combine(Folder(kind), fileName);
    }

    /// <summary>
    /// Lookup order: an index entry whose file still exists, then latestFile if present, then, for
    /// mods with a slug, the jar whose fabric.mod.json id matches. Fallback results carry empty
    /// strings for the remaining fields.
    /// </summary>
    public InstalledContent? Find(string projectId, string kind, string? slug = null, string? latestFile = null)
    {
        var byId = ReadIndex().LastOrDefault(x => x.ProjectId == projectId && x.Kind == kind);
        // An index entry with an invalid file name makes SafePath throw rather than being skipped.
        if (byId != null && File.Exists(SafePath(kind, byId.FileName))) return byId;
        var folder = Folder(kind);
        if (!Directory.Exists(folder)) return null;
        if (latestFile != null && File.Exists(SafePath(kind, latestFile))) return new InstalledContent(projectId, kind, latestFile, "", "");
        if (kind != "mod" || string.IsNullOrWhiteSpace(slug)) return null;
        foreach (var path in Directory.EnumerateFiles(folder, "*.jar"))
        {
            try
            {
                using var archive = ZipFile.OpenRead(path);
                // Metadata entries over 32,768 uncompressed bytes are skipped before parsing.
                var metadata = archive.GetEntry("fabric.mod.json"); if (metadata == null || metadata.Length > 32_768) continue;
                using var document = JsonDocument.Parse(metadata.Open());
                if (string.Equals(document.RootElement.GetProperty("id").GetString(), slug, StringComparison.OrdinalIgnoreCase))
                    return new InstalledContent(projectId, kind, Path.GetFileName(path), "", "");
            }
            catch (Exception exc) when (exc is IOException or JsonException or InvalidDataException or KeyNotFoundException) { }
        }
        return null;
    }
    /// <summary>
    /// A blank projectId still fills the kind's cache, which LoadAsync relies on.
    /// </summary>
    public async Task<InstalledContent?> FindExistingAsync(HttpClient http, string projectId, string kind)
    {
        await scanGate.WaitAsync();
        try
        {
            if (!discovered.TryGetValue(kind, out var entries))
            {
                // The counter is snapshotted before scanning, so a Record or Remove during the
                // awaits can be detected.
                var seen = Volatile.Read(ref changes);
                entries = [];
                var folder = Folder(kind);
                if (Directory.Exists(folder))
                {
                    // At most 40 files are hashed, and they are all looked up concurrently; each
                    // lookup has its own 8-second timeout.
                    var results = await Task.WhenAll(Directory.EnumerateFiles(folder, kind == "mod" ? "*.jar" : "*.zip").Take(40).Select(async path =>
                    {
                        try
                        {
                            await using var stream = File.OpenRead(path);
                            var sha1 = Convert.ToHexStringLower(await SHA1.HashDataAsync(stream));
                            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
                            using var response = await http.GetAsync("https://api.modrinth.com/v2/version_file/" + sha1 + "?algorithm=sha1", timeout.Token);
                            // 404 means Modrinth does not know the file's hash, so the file is
                            // treated as unrecognised.
                            if (response.StatusCode == HttpStatusCode.NotFound) return null;
                            response.EnsureSuccessStatusCode();
                            using var document = JsonDocument.Parse(await response.Content.ReadAsStreamAsync(timeout.Token));
                            var root = document.RootElement;
                            return new InstalledContent(root.GetProperty("project_id").GetString()!, kind, Path.GetFileName(path), "", root.GetProperty("id").GetString()!);
                        }
                        catch (Exception exc) when (exc is IOException or HttpRequestException or JsonException or OperationCanceledException or KeyNotFoundException) { return null; }
                    }));
                    entries.AddRange(results.OfType<InstalledContent>());
                }
                discovered[kind] = entries;
                // If the index changed during the scan, the list is not kept in the cache, but
                // this call still answers from it.
                if (seen != Volatile.Read(ref changes)) discovered.TryRemove(kind, out _);
            }
            // Re-checks that the file still exists, because cached entries can outlive deletions
            // made outside Record and Remove.
            return entries.LastOrDefault(x => x.ProjectId == projectId && File.Exists(SafePath(kind, x.FileName)));
        }
        finally { scanGate.Release(); }
    }

    /// <summary>
    /// One client per instance, whose HttpClient is also used for the hash scans in LoadAsync.
    /// </summary>
    private readonly ContentClient client = new(SignedUpdates.CreateClient());
    public ContentClient Client() => client;

    /// <summary>
    /// The Modrinth versions (one /v2/versions call) of the kind's installed content: index entries whose files
    /// remain and files matched by hash.
    /// </summary>
    public async Task<JsonElement> LoadAsync(string kind)
    {
        // Run for its side effect: the kind's hash lookups land in the cache read below.
        await FindExistingAsync(client.Http, "", kind);
        // Example: index entries with VersionIds "a" and "b" plus a hash match for "b" give
        // ["a","b"]. Entries with an empty VersionId, such as Find's fallbacks, are dropped.
        var ids = ReadIndex().Where(x => x.Kind == kind && File.Exists(SafePath(kind, x.FileName))).Concat(discovered.GetValueOrDefault(kind) ?? []).Select(x => x.VersionId).Where(x => x.Length > 0).Distinct().ToArray();
        // With no ids, this returns an empty JSON array without making a request.
        if (ids.Length == 0) return JsonSerializer.SerializeToElement(ids);
        // The ids travel as an escaped JSON array in the query string.
        var (response, data) = await client.GetResult("https://api.modrinth.com/v2/versions?ids=" + Uri.EscapeDataString(JsonSerializer.Serialize(ids)), CancellationToken.None);
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(data);
        // Clone keeps the element valid after the document is disposed.
        return document.RootElement.Clone();
    }

    /// <summary>GETs for the discovery page. Bodies are read to one byte past 4 MB; project icons pass only as PNG, JPEG, WebP or GIF within it.</summary>
    public sealed class ContentClient(HttpClient http)
    {
        private const int Limit = 4_000_000;
        public HttpClient Http => http;
        public async Task<(HttpResponseMessage, byte[])> GetResult(string url, CancellationToken token)
        {
            var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token);
            using var memory = new MemoryStream();
            await using (var stream = await response.Content.ReadAsStreamAsync(token))
            { var buffer = new byte[81920]; int read; while (memory.Length <= Limit && (read = await stream.ReadAsync(buffer, token)) > 0) memory.Write(buffer, 0, read); }
            return (response, memory.ToArray());
        }
        /// <summary>
        /// Returns data only for a successful response with one of the four image media types and a
        /// non-empty body no larger than Limit; a body cut off by GetResult always exceeds Limit
        /// and is refused.
        /// </summary>
        public byte[]? ValidateImage(HttpResponseMessage response, byte[] data) =>
            response.IsSuccessStatusCode && response.Content.Headers.ContentType?.MediaType is "image/png" or "image/jpeg" or "image/webp" or "image/gif" && data.Length is > 0 and <= Limit ? data : null;
    }

    public void Record(InstalledContent entry)
    {
        // Called only to validate the name, so an invalid entry throws before the index is
        // touched.
        SafePath(entry.Kind, entry.FileName);
        // Keeps one entry per project and kind. The counter is bumped before the cache is cleared,
        // so a scan that started earlier sees the change.
        var entries = ReadIndex(); entries.RemoveAll(x => x.ProjectId == entry.ProjectId && x.Kind == entry.Kind); entries.Add(entry); WriteIndex(entries); Interlocked.Increment(ref changes); discovered.TryRemove(entry.Kind, out _);
    }

    public void Remove(InstalledContent entry)
    {
        var path = SafePath(entry.Kind, entry.FileName);
        if (File.Exists(path))
        {
            // Symbolic links and other reparse points are refused rather than deleted.
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("Bağlantı dosyası silinemez.");
            // The hash check applies only when a SHA-512 was recorded; a value that is not valid
            // hex makes FromHexString throw.
            if (!string.IsNullOrEmpty(entry.Sha512))
            {
                using var stream = File.OpenRead(path);
                // On a mismatch, the method throws before deleting, leaving both the file and its
                // index entry in place.
                if (!CryptographicOperations.FixedTimeEquals(SHA512.HashData(stream), Convert.FromHexString(entry.Sha512))) throw new IOException("Dosya kurulumdan sonra değişmiş; korunması için silinmedi.");
            }
            File.Delete(path);
        }
        // The index entry is removed even when the file was already gone.
        var entries = ReadIndex(); entries.RemoveAll(x => x.ProjectId == entry.ProjectId && x.Kind == entry.Kind); WriteIndex(entries); Interlocked.Increment(ref changes); discovered.TryRemove(entry.Kind, out _);
    }
}
