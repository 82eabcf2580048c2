using System.Security.Cryptography;
using System.Text;

namespace MimeRen.Services;

/// <summary>Owner-only files, written whole, and device records sealed at rest with this installation's own key.</summary>
public static class PrivateFiles
{
    const UnixFileMode OwnerOnly = UnixFileMode.UserRead | UnixFileMode.UserWrite;
    static string KeyFile => Path.Combine(ClientConfiguration.PrivateDirectory, "local.key");

    public static void Write(string path, string text)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(path))!;
        Directory.CreateDirectory(folder);
        // The text goes to a unique owner-only file first and then replaces the target, so readers
        // never see half of it and no other user could read it in between.
        var temporary = Path.Combine(folder, "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, Share = FileShare.None };
            if (!OperatingSystem.IsWindows()) options.UnixCreateMode = OwnerOnly;
            using (var output = new FileStream(temporary, options)) { output.Write(Encoding.UTF8.GetBytes(text)); output.Flush(true); }
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>AES-GCM with a random key kept owner-only under PrivateDirectory: "v1:" + base64(nonce, tag, cipher).</summary>
    public static string Protect(string text)
    {
        var plain = Encoding.UTF8.GetBytes(text);
        var sealedData = new byte[12 + 16 + plain.Length];
        RandomNumberGenerator.Fill(sealedData.AsSpan(0, 12));
        using var aes = new AesGcm(Key(true), 16);
        aes.Encrypt(sealedData.AsSpan(0, 12), plain, sealedData.AsSpan(28), sealedData.AsSpan(12, 16));
        return "v1:" + Convert.ToBase64String(sealedData);
    }

    public static string Unprotect(string text)
    {
        if (!text.StartsWith("v1:", StringComparison.Ordinal)) throw new InvalidDataException("Korunan kayıt tanınmadı.");
        var sealedData = Convert.FromBase64String(text[3..]);
        if (sealedData.Length < 28) throw new InvalidDataException("Korunan kayıt eksik.");
        var plain = new byte[sealedData.Length - 28];
        using var aes = new AesGcm(Key(false), 16);
        // A record sealed with another installation's key, or altered, fails the tag check.
        try { aes.Decrypt(sealedData.AsSpan(0, 12), sealedData.AsSpan(28), sealedData.AsSpan(12, 16), plain); }
        catch (CryptographicException error) { throw new InvalidDataException("Korunan kayıt doğrulanamadı.", error); }
        return Encoding.UTF8.GetString(plain);
    }

    static byte[] Key(bool create)
    {
        if (File.Exists(KeyFile)) return Convert.FromHexString(File.ReadAllText(KeyFile).Trim());
        if (!create) throw new InvalidDataException("Cihaz anahtarı bulunamadı.");
        Write(KeyFile, Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32)));
        return Convert.FromHexString(File.ReadAllText(KeyFile).Trim());
    }
}
