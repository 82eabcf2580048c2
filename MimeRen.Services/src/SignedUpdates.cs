using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

namespace MimeRen.Services;

/// <summary>The one HttpClient factory, and the checks downloads go through.</summary>
public static class SignedUpdates
{
    /// <summary>
    /// Size limits in ReadLimitedAsync count decompressed bytes. Pooled connections are replaced
    /// every five minutes.
    /// </summary>
    public static HttpClient CreateClient() => new(new SocketsHttpHandler { AutomaticDecompression = DecompressionMethods.All, PooledConnectionLifetime = TimeSpan.FromMinutes(5) })
    { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>Lowercase SHA-256 hex of a file.</summary>
    public static string Hash(string path)
    {
        using var stream = File.OpenRead(path);
        // 64 lowercase hex characters.
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    /// <summary>Reads the whole stream, throwing once more than limit bytes arrive.</summary>
    public static async Task<byte[]> ReadLimitedAsync(Stream stream, int limit, CancellationToken token)
    {
        using var memory = new MemoryStream();
        var buffer = new byte[81920]; int read;
        while ((read = await stream.ReadAsync(buffer, token).ConfigureAwait(false)) > 0)
        {
            // Checked before writing, so exactly limit bytes is accepted and one more byte throws.
            if (memory.Length + read > limit) throw new InvalidDataException("Yanıt boyut sınırını aştı.");
            memory.Write(buffer, 0, read);
        }
        return memory.ToArray();
    }

    /// <summary>A Fabric jar's id and version from its fabric.mod.json.</summary>
    public static (string Id, string Version) JarIdentity(string path)
    {
        using var zip = ZipFile.OpenRead(path);
        var entry = zip.GetEntry("fabric.mod.json") ?? throw new InvalidDataException("Fabric mod bilgisi eksik.");
        // 1 << 15 is 32,768 bytes, checked against the entry's declared uncompressed length.
        if (entry.Length > 1 << 15) throw new InvalidDataException("Fabric mod bilgisi çok büyük.");
        try
        {
            using var document = JsonDocument.Parse(entry.Open());
            // A missing key throws KeyNotFoundException and a non-string value throws
            // InvalidOperationException. Both are wrapped below.
            return (document.RootElement.GetProperty("id").GetString() ?? throw new InvalidDataException(),
                document.RootElement.GetProperty("version").GetString() ?? throw new InvalidDataException());
        }
        catch (Exception error) when (error is JsonException or KeyNotFoundException or InvalidOperationException) { throw new InvalidDataException("Fabric mod bilgisi okunamadı.", error); }
    }
}
