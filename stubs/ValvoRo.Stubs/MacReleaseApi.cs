// Stands in for the ValvoRo API's Mac launcher releases (https://api.valvoro.example/api/client/launcher/mac/...):
// the signed release offered to a launcher that sends its version, and the disk image it names. The stand-in signs
// with an ECDSA P-256 key of its own, made at start; its public key (SubjectPublicKeyInfo, base64) is served at the
// stand-in-only /stub/mac-release-key and written to <data>/mac-release-key.txt. The image is bytes made here for
// the version (no real DMG); size and SHA-256 are computed from them.
//   GET /api/client/launcher/mac/release?current=0.3.1   envelope {release: base64 JSON, signature: base64 DER}
//     offer=<version>   the version to offer (default 0.3.2); updateAvailable = offer > current
//     fault=expired | signature | hash | download   an expired release, a signature over other bytes, a wrong
//                       SHA-256, or a first download address that fails (the fallback works)
//   GET /downloads/mac/{file}, /downloads/mac/mirror/{file}   the image (the first answers 503 when ?broken=1)
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ValvoRo.Stubs;

public static class MacReleaseApi
{
    const string Product = "valvoro-client-mac";

    public static void Map(WebApplication app, StubState state)
    {
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var publicKey = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
        File.WriteAllText(Path.Combine(state.DataDirectory, "mac-release-key.txt"), publicKey);
        var images = new ConcurrentDictionary<string, byte[]>();
        // Releases are signed once with a fixed expiry, so asking again gives the same release.
        var expires = DateTimeOffset.UtcNow.AddDays(1).ToUnixTimeMilliseconds();
        byte[] Image(string version) => images.GetOrAdd(version, v =>
        {
            // A header naming the version, then random filler, so each version's image differs and has some size.
            var header = Encoding.UTF8.GetBytes($"ValvoRo Client {v} disk image (stand-in)\n");
            return [.. header, .. RandomNumberGenerator.GetBytes(256 * 1024)];
        });
        static string FileName(string version) => $"ValvoRo-Client-{version}.dmg";

        app.MapGet("/stub/mac-release-key", () => publicKey).RequireHost(Hosts.Api);
        app.MapGet("/api/client/launcher/mac/release", (string? current, string? offer, string? fault) =>
        {
            offer ??= "0.3.2";
            if (!Version.TryParse(current, out var installed) || !Version.TryParse(offer, out var offered))
                return Results.Json(new { message = "Sürüm anlaşılamadı." }, statusCode: 400);
            var image = Image(offer);
            var origin = $"https://{Hosts.Api}/downloads/mac/";
            var release = new
            {
                product = Product,
                version = offer,
                fileName = FileName(offer),
                size = image.LongLength,
                sha256 = Convert.ToHexStringLower(SHA256.HashData(fault == "hash" ? [.. image, 0] : image)),
                downloadUrl = origin + FileName(offer) + (fault == "download" ? "?broken=1" : ""),
                fallbackUrl = origin + "mirror/" + FileName(offer),
                expiresAt = fault == "expired" ? DateTimeOffset.UtcNow.AddMinutes(-1).ToUnixTimeMilliseconds() : expires,
                updateAvailable = offered > installed,
            };
            var data = JsonSerializer.SerializeToUtf8Bytes(release, StubState.Json);
            var signed = fault == "signature" ? [.. data, (byte)' '] : data;
            return Results.Json(new
            {
                release = Convert.ToBase64String(data),
                signature = Convert.ToBase64String(key.SignData(signed, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)),
            });
        }).RequireHost(Hosts.Api);

        IResult Download(string file, bool broken)
        {
            if (broken) return Results.StatusCode(503);
            var version = file.StartsWith("ValvoRo-Client-") && file.EndsWith(".dmg") ? file["ValvoRo-Client-".Length..^4] : null;
            return version is not null && images.TryGetValue(version, out var image)
                ? Results.File(image, "application/x-apple-diskimage", file)
                : Results.NotFound();
        }
        app.MapGet("/downloads/mac/{file}", (string file, string? broken) => Download(file, broken == "1")).RequireHost(Hosts.Api);
        app.MapGet("/downloads/mac/mirror/{file}", (string file) => Download(file, false)).RequireHost(Hosts.Api);
    }
}
