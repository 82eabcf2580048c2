/*
 * Keeps the launcher's ValvoRo session tokens in process-wide static properties and registers a
 * per-user, per-provider device key with the server. EnsureAsync and EnrollSocialAsync take one
 * shared semaphore and both run EnsureCoreAsync. EnsureCoreAsync loads or creates an encrypted
 * local record holding an installation id and a random key, and posts only the key's SHA-256 hash.
 * On a 401 for the stored ValvoRo session, it refreshes the token once and retries. On success it
 * writes the key to the device-key file, except in social mode, where it returns the key instead;
 * ExportGameKey later copies the cached "valvoro" record's key to that same file.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MimeRen.Models;

namespace MimeRen.Services;

/// <summary>
/// Holds the launcher's ValvoRo session tokens in static memory and enrolls this installation's
/// device key with the server.
/// </summary>
public static class DeviceEnrollment
{
    /// <summary>
    /// EnsureCoreAsync reads this as the last-choice bearer, after the social and Microsoft tokens,
    /// and checks it again after a refresh before retrying.
    /// </summary>
    public static string? ValvoRoAccessToken { get; set; }
    /// <summary>
    /// Must be non-blank for the 401 refresh path in EnsureCoreAsync to run at all.
    /// </summary>
    public static string? ValvoRoRefreshToken { get; set; }
    /// <summary>
    /// Replaces the stored refresh token with the rotated one the refresh response returned.
    /// </summary>
    public static void SaveRotatedRefreshToken(string token) => ValvoRoRefreshToken = token;

    /// <summary>
    /// Stored as JSON in devices/&lt;cacheId&gt;.json through PrivateFiles.Protect; a newly created
    /// Key is 64 lowercase hex characters (32 random bytes).
    /// </summary>
    private sealed record LocalDevice(Guid InstallationId, string Key);
    public static async Task EnsureAsync(string username, string? microsoftToken, CancellationToken cancellation = default)
    {
        // The gate makes concurrent callers run one after another, so a second caller finds the
        // record file the first one created instead of generating a different key.
        await EnrollmentGate.WaitAsync(cancellation);
        try
        {
            await EnsureCoreAsync(username, microsoftToken, cancellation);
        }
        finally
        {
            EnrollmentGate.Release();
        }
    }

    /// <summary>
    /// Runs with socialOnly set, so the key is returned rather than written to the device-key file,
    /// and a 401 surfaces as HttpRequestException carrying the status code.
    /// </summary>
    public static async Task<string> EnrollSocialAsync(string username, string accessToken, CancellationToken cancellation)
    {
        await EnrollmentGate.WaitAsync(cancellation);
        try
        {
            // Passing a null Microsoft token makes EnsureCoreAsync choose the "valvoro" provider,
            // so the social bearer is enrolled under that provider.
            return await EnsureCoreAsync(username, null, cancellation, true, accessToken);
        }
        finally { EnrollmentGate.Release(); }
    }

    /// <summary>
    /// Reads only the record cached under the "valvoro" provider. A missing file throws from
    /// File.ReadAllText.
    /// </summary>
    public static void ExportGameKey(string username)
    {
        // Builds the same cache id EnsureCoreAsync uses for "valvoro": the hex SHA-256 of
        // "valvoro:" plus the lowercased username, so "Alice" and "alice" share one file.
        var id = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("valvoro:" + username.ToLowerInvariant())));
        var device = JsonSerializer.Deserialize<LocalDevice>(PrivateFiles.Unprotect(File.ReadAllText(Path.Combine(ClientConfiguration.PrivateDirectory, "devices", id + ".json")))) ?? throw new InvalidDataException("Cihaz kaydı yok.");
        // Matches the format of keys generated by EnsureCoreAsync: 32 random bytes rendered as 64
        // lowercase hex characters.
        if (!System.Text.RegularExpressions.Regex.IsMatch(device.Key, "^[a-f0-9]{64}$")) throw new InvalidDataException("Cihaz anahtarı geçersiz.");
        PrivateFiles.Write(ClientConfiguration.DeviceKeyFile, device.Key);
    }

    private static async Task<string> EnsureCoreAsync(string username, string? microsoftToken, CancellationToken cancellation, bool socialOnly = false, string? socialAccessToken = null)
    {
        // A new HttpRequestMessage is built inside the lambda on every attempt, because
        // EnrollmentTransport may call it up to three times and a message is disposed after each
        // use.
        static Task<HttpResponseMessage> send(LocalDevice device, string provider, string keyHash, HttpClient http, CancellationTokenSource timeout, string bearer) =>
            EnrollmentTransport.SendAsync(async attemptToken =>
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(ClientConfiguration.Origin, "/api/client/devices/enroll"));
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
                request.Content = JsonContent.Create(new
                {
                    provider,
                    installationId = device.InstallationId,
                    keyHash
                });
                return await http.SendAsync(request, attemptToken);
            }, timeout.Token);

        // Social enrollment has no Microsoft token, so it also uses the "valvoro" provider.
        var provider = microsoftToken == null ? "valvoro" : "microsoft";
        // Precedence is the social token, then the Microsoft token, then the stored ValvoRo
        // token.
        var bearer = socialAccessToken ?? microsoftToken ?? ValvoRoAccessToken ?? "";
        // Throws before any file or network work when all three token sources are null, empty or
        // whitespace.
        if (string.IsNullOrWhiteSpace(bearer))
            throw new InvalidOperationException("Cihaz kaydı için launcher hesabınızdan çıkış yapıp tekrar giriş yapın.");
        // The provider is part of the hashed id, so the same username gets separate device records
        // for "microsoft" and "valvoro".
        var cacheId = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(provider + ":" + username.ToLowerInvariant())));
        var file = Path.Combine(ClientConfiguration.PrivateDirectory, "devices", cacheId + ".json");
        LocalDevice device;
        if (File.Exists(file))
        {
            // A file containing JSON null deserializes to null and is rejected here.
            device = JsonSerializer.Deserialize<LocalDevice>(PrivateFiles.Unprotect(File.ReadAllText(file))) ?? throw new InvalidDataException("Cihaz kaydı okunamadı.");
        }
        else
        {
            // The new record is saved before the server is contacted, so later attempts reuse the
            // same installation id and key even if this enrollment fails.
            device = new LocalDevice(Guid.NewGuid(), Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32)));
            PrivateFiles.Write(file, PrivateFiles.Protect(JsonSerializer.Serialize(device)));
        }

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // One 20-second budget, linked to the caller's token, covers both send calls, their
        // connection-reset retries and the backoff delays; the refresh call is not bound to it.
        timeout.CancelAfter(TimeSpan.FromSeconds(20));
        using var http = SignedUpdates.CreateClient();
        // Only this hash is sent; the raw key stays on disk and is handed out only after the
        // server accepts the enrollment.
        var keyHash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(device.Key)));

        var response = await send(device, provider, keyHash, http, timeout, bearer);
        // A single refresh-and-retry happens, and only for the stored ValvoRo session. Social and
        // Microsoft bearers fail straight away on 401.
        if (response.StatusCode == HttpStatusCode.Unauthorized && socialAccessToken == null && provider == "valvoro" && !string.IsNullOrWhiteSpace(ValvoRoRefreshToken))
        {
            // The first 401 response is disposed here because the variable is about to be
            // replaced.
            response.Dispose();
            var refreshed = await new AuthService(serviceFallbackSafe: true).Refresh(ValvoRoRefreshToken);
            if (refreshed is { Success: true } && !string.IsNullOrWhiteSpace(ValvoRoAccessToken))
            {
                // When the refresh returns no new refresh token, the existing one is kept.
                if (!string.IsNullOrWhiteSpace(refreshed.RefreshToken)) SaveRotatedRefreshToken(refreshed.RefreshToken);
                // The retry sends the current ValvoRoAccessToken, not the bearer chosen earlier.
                response = await send(device, provider, keyHash, http, timeout, ValvoRoAccessToken);
            }
            else
                throw new InvalidOperationException("Oturumunuz yenilenemedi. Launcher hesabınızdan çıkış yapıp tekrar giriş yapın.");
        }
        // Disposes whichever response is final, both on success and when a status exception is
        // thrown.
        using (response)
            if (!response.IsSuccessStatusCode)
            {
                // Lets social sign-in callers tell a rejected token apart from other failures by
                // its status code.
                if (socialOnly && response.StatusCode == HttpStatusCode.Unauthorized)
                    throw new HttpRequestException("ValvoRo oturumu doğrulanamadı.", null, response.StatusCode);
                var message = response.StatusCode switch
                {
                    HttpStatusCode.Unauthorized => "Hesabınız cihaz doğrulama servisi tarafından kabul edilmedi. Launcher hesabınızdan çıkış yapıp tekrar giriş yapın.",
                    HttpStatusCode.Forbidden => "Bu cihazın erişimi yönetici tarafından iptal edilmiş.",
                    HttpStatusCode.Conflict => "Cihaz kaydı eşleşmedi veya hesap cihaz sınırına ulaştı. Yöneticiyle iletişime geçin.",
                    HttpStatusCode.TooManyRequests => "Çok fazla kayıt denemesi. Bir dakika sonra yeniden deneyin.",
                    _ => "Cihaz doğrulama servisine ulaşılamadı. Yeniden deneyin."
                };
                throw new InvalidOperationException(message);
            }
        // The device-key file is written only after a successful status, so a rejected enrollment
        // leaves any earlier key in place.
        if (!socialOnly) PrivateFiles.Write(ClientConfiguration.DeviceKeyFile, device.Key);
        return device.Key;
    }

    /// <summary>
    /// One slot shared by both public entry points; ExportGameKey does not take it.
    /// </summary>
    private static readonly SemaphoreSlim EnrollmentGate = new(1, 1);
}
