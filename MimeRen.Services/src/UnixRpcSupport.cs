/*
 * Ensures the mods folder under the game directory holds the embedded jar, identified by its
 * SHA-256 matching ExpectedHash, and rewrites it only when the file is missing or differs.
 */
using System.IO;
using System.Security.Cryptography;

namespace MimeRen.Services;

public static class UnixRpcSupport {
    private const string ExpectedHash =
        "a8ace94169355b4d7cc5ce66cdd41b802069f7e4dc2e7f48e54b9b4805f9f3b5";

    public const string FileName =
        "ValvoRo-Unix-RPC-Support-1.0.0.jar";

    public static void Ensure() {
        string directory = Path.Combine(
            ClientConfiguration.GameDirectory,
            "mods");
        Directory.CreateDirectory(directory);
        // Walks from the mods folder up to the root and fails if any level is a symbolic link.
        for (var item = new DirectoryInfo(directory);
             item != null;
             item = item.Parent) {
            if (item.LinkTarget != null)
                throw new IOException(
                    "RPC mod klasöründe sembolik bağlantı kullanılamaz.");
        }
        string path = Path.Combine(directory, FileName);
        if (new FileInfo(path).LinkTarget != null)
            throw new IOException(
                "RPC mod dosyasında sembolik bağlantı kullanılamaz.");
        // An existing file with the expected hash is left alone, so repeated calls write nothing.
        if (File.Exists(path) && Hash(File.ReadAllBytes(path)) == ExpectedHash)
            return;
        using var resource =
            typeof(UnixRpcSupport).Assembly.GetManifestResourceStream(
                "ValvoRo.UnixRpcSupport.jar") ??
            throw new InvalidDataException(
                "Paketin RPC bağımlılığı bulunamadı.");
        using var copy = new MemoryStream();
        resource.CopyTo(copy);
        byte[] content = copy.ToArray();
        // The embedded copy is verified as well, so a mismatching resource is never written.
        if (Hash(content) != ExpectedHash)
            throw new InvalidDataException(
                "Paketin RPC bağımlılığı doğrulanamadı.");
        // A unique temporary name opened with CreateNew never clobbers another file, and the
        // content is flushed to disk before the move replaces path.
        string temporary = path + "." +
            Guid.NewGuid().ToString("N") + ".tmp";
        try {
            using (var output = new FileStream(
                       temporary,
                       FileMode.CreateNew,
                       FileAccess.Write,
                       FileShare.None)) {
                output.Write(content);
                output.Flush(true);
            }
            File.Move(temporary, path, true);
        } finally {
            // The temporary file only remains here when writing or the move failed, and deleting
            // it leaves no stray file behind.
            if (File.Exists(temporary))
                File.Delete(temporary);
        }
    }

    static string Hash(byte[] content) =>
        Convert.ToHexStringLower(SHA256.HashData(content));
}
