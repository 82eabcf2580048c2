/*
 * Downloads, checks and installs a private Java runtime for the current platform, and builds a
 * Minecraft launcher that is configured without the default Java extractor. Ensure is the entry
 * point: it returns a cached install if its receipt hashes still match, otherwise it downloads the
 * archive into a fresh staging folder, checks its SHA-256, extracts it under path and size limits,
 * checks the executable's architecture, writes a receipt and swaps the folder into place. Select
 * picks the package, Resolve keeps every path inside its root, and RejectLinks refuses
 * symbolic-link folders under Root.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace MimeRen.Services;

internal static class MinecraftLauncherFactory
{
    /// <summary>
    /// Starts from the library defaults for the given path, replaces the version loader, and
    /// rebuilds the file extractor collection with its Java slot set to null.
    /// </summary>
    public static CmlLib.Core.MinecraftLauncher Create(CmlLib.Core.MinecraftPath path)
    {
        var parameters = CmlLib.Core.MinecraftLauncherParameters.CreateDefault(path);
        parameters.VersionLoader = new ResilientVersionLoader(path, null);
        var extractors = CmlLib.Core.FileExtractors.DefaultFileExtractors.CreateDefault(
            parameters.HttpClient, parameters.RulesEvaluator, parameters.JavaPathResolver);
        extractors.Java = null;
        parameters.FileExtractors = extractors.ToExtractorCollection();
        return new CmlLib.Core.MinecraftLauncher(parameters);
    }
}
public static class ManagedJava
{
    /// <summary>
    /// Lets only one Ensure run at a time within this process; the install.lock file opened with
    /// FileShare.None is what excludes other processes.
    /// </summary>
    private static readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Written to verified.json after a successful install; Cached compares ArchiveHash with the
    /// package hash and recomputes the other two hashes from the installed files.
    /// </summary>
    private sealed record Receipt(string ArchiveHash, string JavaHash, string JvmHash);
    private const string Base = "https://download.java.net/java/GA/jdk25.0.2/b1e0dfa218384cb9959bdcb897162d4e/10/GPL/";

    /// <summary>
    /// Maps an OS name and architecture to one fixed package with its expected archive hash and the
    /// relative paths of the java executable and JVM library. Any other pair, such as linux with
    /// Arm64 or the "unknown" OS name, throws PlatformNotSupportedException.
    /// </summary>
    public static JavaPackage Select(string os, Architecture arch)
    {
        return (os, arch) switch
        {
            ("macos", Architecture.Arm64) => new JavaPackage("osx-arm64", "openjdk-25.0.2_macos-aarch64_bin.tar.gz", "7581b0d1752cd5acbf39e286c03f07b6cd6c205b562eb2fe753ff0253cf4c1bf", "jdk-25.0.2.jdk/Contents/Home/bin/java", "jdk-25.0.2.jdk/Contents/Home/lib/server/libjvm.dylib"),
            ("macos", Architecture.X64) => new JavaPackage("osx-x64", "openjdk-25.0.2_macos-x64_bin.tar.gz", "4ec2f4bc47b057fdf9cda07af27fae8f3605e90fa963d4240d63baeb46ede460", "jdk-25.0.2.jdk/Contents/Home/bin/java", "jdk-25.0.2.jdk/Contents/Home/lib/server/libjvm.dylib"),
            ("linux", Architecture.X64) => new JavaPackage("linux-x64", "openjdk-25.0.2_linux-x64_bin.tar.gz", "555ce0821e4fe175ea50d54518cd6fbece9663c1998de529bc6ce429534457df", "jdk-25.0.2/bin/java", "jdk-25.0.2/lib/server/libjvm.so"),
            ("windows", Architecture.X64) => new JavaPackage("win-x64", "openjdk-25.0.2_windows-x64_bin.zip", "74784a0c07258f32d36e9224dd79187c566d831c30d47dc06888d4212087331d", "jdk-25.0.2/bin/java.exe", "jdk-25.0.2/bin/server/jvm.dll"),
            _ => throw new PlatformNotSupportedException("Bu işlemci için Java paketi henüz hazırlanmadı.")
        };
    }
    /// <summary>
    /// Uses the process architecture rather than the machine's, so an x64 process running on an
    /// Arm64 Mac selects the osx-x64 package.
    /// </summary>
    public static JavaPackage Current =>
        Select(OperatingSystem.IsMacOS() ? "macos" : OperatingSystem.IsLinux() ? "linux" : OperatingSystem.IsWindows() ? "windows" : "unknown", RuntimeInformation.ProcessArchitecture);
    public static string Root => Path.Combine(ClientConfiguration.Root, "runtime");

    /// <summary>
    /// Reports progress through status and returns the full path of the java executable. A
    /// cancelled token stops the download, extraction and the steps before the folder swap; the
    /// staging folder is removed in every outcome.
    /// </summary>
    public static async Task<string> Ensure(Action<string> status, CancellationToken token)
    {
        await gate.WaitAsync(token);
        try
        {
        var package = Current;
        var target = Path.Combine(Root, "openjdk-25.0.2-" + package.Rid);
        // The cache check runs before any folder or lock file is created, so a valid install costs
        // only hashing the two binaries.
        if (Cached(target, package)) { status("Java 25 hazır."); return Resolve(target, package.Executable); }
        Directory.CreateDirectory(Root);
        // Checked after the folder exists, so a Root that is itself a link, or sits under a linked
        // folder, is refused before anything is written into it.
        RejectLinks(Root, Root);
        using var install = new FileStream(Path.Combine(Root, "install.lock"), FileMode.OpenOrCreate, FileAccess.Write, FileShare.None);
        // A random staging name keeps a failed or interrupted run from colliding with a later one;
        // DeleteStage only accepts names with this prefix.
        var stage = Path.Combine(Root, "staging-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stage);
        try
        {
        var archive = Path.Combine(stage, package.Archive);
        status("Java 25 otomatik indiriliyor…");
        // The client's own timeout is disabled because the download is bounded by the 20-minute
        // deadline below and by the 45-second stall timer per read.
        using var http = SignedUpdates.CreateClient(); http.Timeout = Timeout.InfiniteTimeSpan;
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token); deadline.CancelAfter(TimeSpan.FromMinutes(20));
        using var response = await http.GetAsync(Base + package.Archive, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
        response.EnsureSuccessStatusCode();
        var expected = response.Content.Headers.ContentLength;
        // A missing Content-Length gives null, the comparison is false, and the running total
        // below enforces the same limit instead.
        if (expected > 600_000_000) throw new InvalidDataException("Java paketi boyut sınırını aştı.");
        using (var input = await response.Content.ReadAsStreamAsync(deadline.Token))
        using (var output = new FileStream(archive, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            // last starts at -2 so the first chunk is reported at once, since elapsed minus -2
            // exceeds one second; later reports come at most about once a second.
            var buffer = new byte[65536]; long total = 0; var watch = Stopwatch.StartNew(); var last = -2.0;
            while (true)
            {
                // Each read gets its own 45-second timer. Because idle is linked to deadline and
                // deadline to token, a cancellation with deadline still untriggered can only come
                // from this timer, so only a stall becomes the IOException; caller or deadline
                // cancellation still propagates.
                using var idle = CancellationTokenSource.CreateLinkedTokenSource(deadline.Token); idle.CancelAfter(TimeSpan.FromSeconds(45));
                int count;
                try { count = await input.ReadAsync(buffer, idle.Token); }
                catch (OperationCanceledException) when (!deadline.IsCancellationRequested) { throw new IOException("Java indirmesi durdu. Bağlantını kontrol edip yeniden dene."); }
                if (count == 0) break;
                total += count; if (total > 600_000_000) throw new InvalidDataException("Java paketi çok büyük.");
                await output.WriteAsync(buffer.AsMemory(0, count), deadline.Token);
                // Example: 150 MB read of an expected 300 MB shows 50 percent and 150 MB; Math.Min
                // caps the figure at 100 if the server sends more than it announced.
                if (watch.Elapsed.TotalSeconds - last > 1) { last = watch.Elapsed.TotalSeconds; status(expected is > 0 ? $"Java 25 indiriliyor · %{Math.Min(100, total * 100 / expected.Value)} · {total / 1048576} MB" : "Java 25 indiriliyor · " + total / 1048576 + " MB"); }
            }
            // Flushing to disk before the stream closes ensures the hash below reads the complete
            // file.
            output.Flush(true);
        }
        // The hash is checked before anything is extracted, so no content from an unverified
        // archive reaches the staging tree.
        status("Java dosyaları doğrulanıyor…"); VerifyArchive(archive, package);
        var extracted = Path.Combine(stage, "extracted"); Directory.CreateDirectory(extracted);
        // Extraction is synchronous file work, so it runs on the thread pool; the same token is
        // checked per entry inside Extract.
        await Task.Run(() => Extract(archive, extracted, token), token);
        var exe = Resolve(extracted, package.Executable); var jvm = Resolve(extracted, package.Jvm);
        if (!File.Exists(exe) || !File.Exists(jvm)) throw new InvalidDataException("Java paketinde çalıştırılabilir dosyalar yok.");
        // Guards against a package whose hash matched but whose executable does not fit the
        // expected architecture for this rid.
        ValidateBinary(exe, package.Rid);
        // Sets owner read, write and execute, and read and execute for group and others, so the
        // extracted java can be started.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(exe, UnixFileMode.OtherExecute | UnixFileMode.OtherRead | UnixFileMode.GroupExecute | UnixFileMode.GroupRead | UnixFileMode.UserExecute | UnixFileMode.UserRead | UnixFileMode.UserWrite);
        // The receipt is written inside the staging tree so it moves into place together with the
        // binaries it describes.
        await File.WriteAllTextAsync(Path.Combine(extracted, "verified.json"), JsonSerializer.Serialize(new Receipt(package.Sha256, SignedUpdates.Hash(exe), SignedUpdates.Hash(jvm))), token);
        // Last cancellation point: after this the existing install is moved aside and replaced.
        token.ThrowIfCancellationRequested();
        string? previous = null;
        // The old install is moved aside first, then restored if the new folder could not take its
        // place, and deleted once it has.
        if (Directory.Exists(target)) { RejectLinks(Root, target); previous = target + ".previous-" + Guid.NewGuid().ToString("N"); Directory.Move(target, previous); }
        try { Directory.Move(extracted, target); }
        catch { if (previous is not null && !Directory.Exists(target)) Directory.Move(previous, target); throw; }
        if (previous is not null) Directory.Delete(previous, true);
        status("Java 25 kuruldu. Oyun hazırlanıyor…");
        return Resolve(target, package.Executable);
        }
        finally { DeleteStage(stage); }
        }
        finally { gate.Release(); }
    }
    /// <summary>
    /// Returns false rather than throwing for a missing, oversized or malformed receipt and for IO,
    /// access or JSON errors, which makes Ensure reinstall.
    /// </summary>
    public static bool Cached(string target, JavaPackage package)
    {
        try
        {
        RejectLinks(Root, target);
        var receipt = Path.Combine(target, "verified.json");
        // The 2048-byte cap keeps a corrupted or replaced receipt from being read in full.
        if (!File.Exists(receipt) || new FileInfo(receipt).Length > 2048) return false;
        var data = JsonSerializer.Deserialize<Receipt>(File.ReadAllText(receipt));
        return data is not null && data.ArchiveHash == package.Sha256
            && SignedUpdates.Hash(Resolve(target, package.Executable)) == data.JavaHash
            && SignedUpdates.Hash(Resolve(target, package.Jvm)) == data.JvmHash;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return false; }
    }
    public static void VerifyArchive(string path, JavaPackage package)
    {
        if (!SignedUpdates.Hash(path).Equals(package.Sha256, StringComparison.Ordinal)) throw new InvalidDataException("Java SHA-256 doğrulaması başarısız; paket kurulmadı.");
    }
    public static string Resolve(string root, string name)
    {
        // Rejects names using backslashes, colons or rooted forms, so each name is treated as a
        // forward-slash relative path on every platform.
        if (string.IsNullOrWhiteSpace(name) || name.Contains('\\') || name.Contains(':') || Path.IsPathRooted(name)) throw new InvalidDataException("Arşiv yolu geçersiz.");
        var full = Path.GetFullPath(Path.Combine(root, name));
        var baseFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // Example: root "/r" and name "a/../../x" give full "/x", which does not start with "/r/",
        // so it throws. The trailing separator on baseFull keeps a sibling such as "/r2" from
        // passing the prefix test.
        if (!full.StartsWith(baseFull, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)) throw new InvalidDataException("Arşiv yolu klasör dışına çıkıyor.");
        return full;
    }
    /// <summary>
    /// Walks from path up through its parents and throws if any folder is a link, stopping at root
    /// or at the top of the file system.
    /// </summary>
    private static void RejectLinks(string root, string path)
    {
        var absoluteRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        for (DirectoryInfo? current = new(Path.GetFullPath(path)); current is not null; current = current.Parent)
        {
            if (current.LinkTarget is not null) throw new IOException("Runtime klasöründe sembolik bağlantı kullanılamaz.");
            if (current.FullName == absoluteRoot) break;
        }
    }
    public static void Extract(string archive, string root, CancellationToken token)
    {
        var entries = 0; long total = 0;
        // Counts entries up to 50,000 and declared bytes up to 2,000,000,000, and rejects negative
        // sizes; checked arithmetic turns an overflow into an exception.
        void Account(long bytes) { if (checked(++entries) > 50_000 || bytes < 0 || checked(total += bytes) > 2_000_000_000) throw new InvalidDataException("Java arşivi açılım sınırını aştı."); }
        // Copies exactly length bytes into a new file; FileMode.CreateNew makes a duplicate entry
        // for the same path fail. The mode is masked to the nine permission bits, dropping any
        // special bits from the archive.
        static void Write(string path, Stream input, long length, UnixFileMode? mode, CancellationToken token)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            var buffer = new byte[65536]; long copied = 0; int count;
            while ((count = input.Read(buffer)) > 0) { token.ThrowIfCancellationRequested(); copied += count; if (copied > length) throw new InvalidDataException("Arşiv dosya boyutu geçersiz."); file.Write(buffer, 0, count); }
            if (copied != length) throw new InvalidDataException("Arşiv dosyası eksik.");
            if (!OperatingSystem.IsWindows() && mode is not null) File.SetUnixFileMode(path, mode.Value & (UnixFileMode.OtherExecute | UnixFileMode.OtherWrite | UnixFileMode.OtherRead | UnixFileMode.GroupExecute | UnixFileMode.GroupWrite | UnixFileMode.GroupRead | UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead));
        }
        // Tar links are collected and created after all regular files, because a link's target may
        // appear later in the archive.
        var links = new List<(string Entry, string Target, bool Symbolic)>();
        // The format is chosen by the file name suffix only; anything not ending in ".zip" is read
        // as gzip-compressed tar.
        if (archive.EndsWith(".zip", StringComparison.Ordinal))
        {
            using var zip = System.IO.Compression.ZipFile.OpenRead(archive);
            foreach (var entry in zip.Entries)
            {
                token.ThrowIfCancellationRequested(); Account(entry.Length);
                var path = Resolve(root, entry.FullName);
                if (entry.FullName.EndsWith('/')) Directory.CreateDirectory(path);
                else
                {
                    // The upper 16 bits of the external attributes hold a Unix mode; entries whose
                    // file-type bits mark a symbolic link are refused.
                    if (((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000) throw new InvalidDataException("ZIP sembolik bağlantısı desteklenmiyor.");
                    using var source = entry.Open(); Write(path, source, entry.Length, null, token);
                }
            }
            return;
        }
        using var raw = File.OpenRead(archive); using var gzip = new System.IO.Compression.GZipStream(raw, System.IO.Compression.CompressionMode.Decompress);
        using var reader = new System.Formats.Tar.TarReader(gzip);
        while (reader.GetNextEntry() is { } entry)
        {
            token.ThrowIfCancellationRequested(); Account(entry.Length);
            var path = Resolve(root, entry.Name);
            switch (entry.EntryType)
            {
                case System.Formats.Tar.TarEntryType.Directory: Directory.CreateDirectory(path); break;
                // A regular file without a data stream is written from an empty stream, so it
                // passes only if its declared length is zero.
                case System.Formats.Tar.TarEntryType.RegularFile or System.Formats.Tar.TarEntryType.V7RegularFile: Write(path, entry.DataStream ?? Stream.Null, entry.Length, entry.Mode, token); break;
                case System.Formats.Tar.TarEntryType.SymbolicLink or System.Formats.Tar.TarEntryType.HardLink:
                    if (Path.IsPathRooted(entry.LinkName) || entry.LinkName.Contains('\\') || entry.LinkName.Contains(':')) throw new InvalidDataException("Arşiv bağlantısı geçersiz.");
                    // Symlinks may legitimately move upward at the published location. Resolve the destination
                    // against the link's folder, then enforce that it remains inside the private staging root.
                    var target = entry.EntryType == System.Formats.Tar.TarEntryType.SymbolicLink ? Path.GetRelativePath(root, Path.GetFullPath(Path.Combine(Path.GetDirectoryName(path)!, entry.LinkName))).Replace(Path.DirectorySeparatorChar, '/') : entry.LinkName;
                    links.Add((path, Resolve(root, target), entry.EntryType == System.Formats.Tar.TarEntryType.SymbolicLink));
                    break;
                // Any other entry type, such as a device or FIFO, aborts the whole extraction.
                default: throw new InvalidDataException("Arşiv kaydı desteklenmiyor.");
            }
        }
        foreach (var link in links)
        {
            token.ThrowIfCancellationRequested();
            // An archive has already been hashed before this point; all links are metadata aliases of
            // regular files. Copy the checked target instead of creating an actual symlink on Windows
            // or depending on CreateSymbolicLink privileges.
            if (!File.Exists(link.Target) || new FileInfo(link.Target).LinkTarget is not null) throw new InvalidDataException("Arşiv bağlantı hedefi yok.");
            Directory.CreateDirectory(Path.GetDirectoryName(link.Entry)!);
            // Symbolic links become relative links on Unix-like systems; hard links, and every
            // link on Windows, become plain copies.
            if (link.Symbolic && !OperatingSystem.IsWindows()) File.CreateSymbolicLink(link.Entry, Path.GetRelativePath(Path.GetDirectoryName(link.Entry)!, link.Target));
            else File.Copy(link.Target, link.Entry);
        }
    }
    /// <summary>
    /// Reads the whole file and checks the header of the format expected for the rid: the 64-bit
    /// Mach-O magic and CPU type at offset 4, the ELF signature and machine field at offset 18, or
    /// the PE offset at 60 and the machine field four bytes past it. A rid matching no branch
    /// leaves ok false and throws.
    /// </summary>
    public static void ValidateBinary(string path, string rid)
    {
        var bytes = File.ReadAllBytes(path); var ok = false;
        if (rid.StartsWith("osx")) ok = bytes.Length > 8 && BitConverter.ToUInt32(bytes, 0) == 0xfeedfacf && BitConverter.ToUInt32(bytes, 4) == (rid == "osx-arm64" ? 16777228u : 16777223u);
        if (rid == "linux-x64") ok = bytes.Length > 20 && bytes[0] == 0x7F && bytes[1] == (byte)'E' && bytes[2] == (byte)'L' && bytes[3] == (byte)'F' && BitConverter.ToUInt16(bytes, 18) == 62;
        // The bounds check on pe keeps the two-byte read at pe + 4 inside the array.
        if (rid == "win-x64" && bytes.Length > 64 && bytes[0] == (byte)'M' && bytes[1] == (byte)'Z') { var pe = BitConverter.ToInt32(bytes, 60); ok = pe > 0 && pe < bytes.Length - 6 && BitConverter.ToUInt16(bytes, pe + 4) == 0x8664; }
        if (!ok) throw new InvalidDataException("Java işlemci mimarisi eşleşmedi.");
    }
    /// <summary>
    /// Deletes recursively only a path inside Root whose name starts with "staging-", throwing
    /// otherwise, so a wrong argument cannot remove unrelated folders.
    /// </summary>
    private static void DeleteStage(string path)
    {
        var root = Path.GetFullPath(Root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(path);
        if (!full.StartsWith(root, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal) || !Path.GetFileName(full).StartsWith("staging-", StringComparison.Ordinal)) throw new IOException("Geçici runtime klasörü geçersiz.");
        if (Directory.Exists(full)) Directory.Delete(full, true);
    }
}
