// Stands in for the Java download host (download.java.net, the archive URL ManagedJava uses) and for a finished
// Java install: the host serves an archive packed from the machine's JDK (its release file), which can never
// match ManagedJava's pinned SHA-256, so the launcher refuses it. "setup-runtime <root>" instead puts the
// machine's JDK where ManagedJava keeps an installed runtime, with the receipt ManagedJava.Cached checks.
using System.Formats.Tar;
using System.IO.Compression;
using System.Text.Json;
using MimeRen.Services;

namespace ValvoRo.Stubs;

public static class JavaRuntime
{
    public static void Map(WebApplication app, StubState state)
    {
        app.MapGet("/java/GA/{**path}", (string path) =>
        {
            var name = path.Split('/')[^1];
            if (Jdk() is not { } jdk || !name.StartsWith("openjdk-")) return Results.NotFound();
            var folder = name.Contains("macos") ? "jdk-25.0.2.jdk/Contents/Home/" : "jdk-25.0.2/";
            using var memory = new MemoryStream();
            if (name.EndsWith(".zip"))
                using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true)) zip.CreateEntryFromFile(Path.Combine(jdk, "release"), folder + "release");
            else if (name.EndsWith(".tar.gz"))
                using (var gzip = new GZipStream(memory, CompressionLevel.Fastest, true))
                using (var tar = new TarWriter(gzip)) tar.WriteEntry(Path.Combine(jdk, "release"), folder + "release");
            else return Results.NotFound();
            return Results.Bytes(memory.ToArray(), "application/octet-stream");
        }).RequireHost("download.java.net");
    }

    /// <summary>The machine's newest JDK under /usr/lib/jvm (or JAVA_HOME): a real folder with java and the JVM library.</summary>
    public static string? Jdk()
    {
        var candidates = Directory.Exists("/usr/lib/jvm") ? Directory.GetDirectories("/usr/lib/jvm").Where(d => new DirectoryInfo(d).LinkTarget is null) : [];
        if (Environment.GetEnvironmentVariable("JAVA_HOME") is { Length: > 0 } home) candidates = candidates.Prepend(home);
        return candidates.Where(d => File.Exists(Path.Combine(d, "bin", "java")) && File.Exists(Path.Combine(d, "lib", "server", "libjvm.so")) && File.Exists(Path.Combine(d, "release")))
            .OrderByDescending(d => Major(File.ReadAllText(Path.Combine(d, "release")))).FirstOrDefault();
        static int Major(string release) =>
            release.Split('\n').FirstOrDefault(l => l.StartsWith("JAVA_VERSION=")) is { } line && int.TryParse(line.Split('"')[1].Split('.')[0], out var major) ? major : 0;
    }

    /// <summary>setup-runtime: copies the JDK (links followed) to runtime/openjdk-25.0.2-{rid}/ under root, writes verified.json.</summary>
    public static int Setup(string root, string? jdk = null)
    {
        jdk ??= Jdk();
        if (jdk is null) { Console.Error.WriteLine("Bu makinede JDK bulunamadı (/usr/lib/jvm)."); return 1; }
        ClientConfiguration.Root = Path.GetFullPath(root);
        var package = ManagedJava.Current;
        var target = Path.Combine(ManagedJava.Root, "openjdk-25.0.2-" + package.Rid);
        var stage = target + ".setup-" + Guid.NewGuid().ToString("N");
        var home = Path.Combine(stage, package.Executable.Split('/')[0]);
        Copy(new DirectoryInfo(jdk), home);
        // The receipt's fields as ManagedJava writes it after a verified install: the pinned archive hash and
        // the hashes of java and the JVM library as they are now on disk.
        var receipt = new { ArchiveHash = package.Sha256, JavaHash = SignedUpdates.Hash(ManagedJava.Resolve(stage, package.Executable)), JvmHash = SignedUpdates.Hash(ManagedJava.Resolve(stage, package.Jvm)) };
        File.WriteAllText(Path.Combine(stage, "verified.json"), JsonSerializer.Serialize(receipt));
        if (Directory.Exists(target)) Directory.Delete(target, true);
        Directory.Move(stage, target);
        if (!ManagedJava.Cached(target, package)) { Console.Error.WriteLine("Kurulan Java doğrulanamadı: " + target); return 1; }
        Console.WriteLine($"Java kuruldu: {jdk} → {target}");
        return 0;
    }

    /// <summary>Copies a folder, following symbolic links (the copy holds none); broken links are left out.</summary>
    static void Copy(DirectoryInfo source, string destination)
    {
        Directory.CreateDirectory(destination);
        foreach (var entry in source.EnumerateFileSystemInfos())
        {
            var to = Path.Combine(destination, entry.Name);
            if (Directory.Exists(entry.FullName)) Copy(new DirectoryInfo(entry.FullName), to);
            else if (File.Exists(entry.FullName))
            {
                File.Copy(entry.FullName, to);
                if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(to, File.GetUnixFileMode(entry.FullName));
            }
        }
    }
}
