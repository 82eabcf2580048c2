/*
 * Holds one release's file name, size, SHA-256 hash, download and fallback links, expiry and
 * update flag.
 */
namespace MimeRen.Services;

public sealed record SignedRelease(
    string Product,
    string Version,
    string FileName,
    long Size,
    string Sha256,
    Uri DownloadUrl,
    Uri FallbackUrl,
    long ExpiresAt,
    bool UpdateAvailable,
    string MinimumSupportedVersion = "0.0.0");
