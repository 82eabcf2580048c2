using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MimeRen.Services;

/// <summary>The authenticated signed-in user's own account, used by the chrome profile tile. The request always carries this
/// session's own bearer, so the service resolves only that user's account; no identity is passed in. 401/403 → session invalid. Any
/// non-success or malformed response is surfaced as a typed exception so the caller can show the empty/error state; a 404 is
/// reported as a normal "unavailable" state rather than an error.</summary>
public static class PlayerProfile
{
    public static async Task<ProfileReply?> Read(SocialSession identity, CancellationToken cancellation)
    {
        var token = await identity.Get(cancellation).ConfigureAwait(false);
        using var http = SignedUpdates.CreateClient();
        http.Timeout = TimeSpan.FromSeconds(9);
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(ClientConfiguration.Origin, "/api/client/profile"));
        request.Headers.Authorization = new("Bearer", token);
        // Headers-only completion leaves the body as a stream, so the capped read below limits how
        // much is taken in.
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation).ConfigureAwait(false);
        // 403 as well as 401: both mean the session can no longer be used.
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            // The session is marked invalid before the exception reaches the caller.
            identity.Invalidate();
            throw new UnauthorizedAccessException();
        }
        // No profile exists for this account.
        if (response.StatusCode == HttpStatusCode.NotFound) return new("unavailable", null);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(cancellation).ConfigureAwait(false);
        // One byte over the 8192 limit: the loop stops at 8193 bytes, so an oversized body shows
        // up as count > 8192 instead of being cut to a valid-looking prefix.
        var bytes = new byte[8193];
        int count = 0, read;
        while (count < bytes.Length && (read = await stream.ReadAsync(bytes.AsMemory(count), cancellation).ConfigureAwait(false)) > 0) count += read;
        if (count > 8192) throw new InvalidDataException();
        var reply = JsonSerializer.Deserialize<ProfileReply>(bytes.AsSpan(0, count), new JsonSerializerOptions(JsonSerializerDefaults.Web));
        if (reply is null || reply.Status is not ("ready" or "pending" or "unavailable" or "not_found" or "error")) throw new InvalidDataException();
        // Field-by-field schema check of a known-good reply, so a hostile/garbled body can never reach rendering.
        if (reply.Status == "ready")
        {
            var account = reply.Profile;
            // A reply naming another user is rejected. An expiry needs DurationKnown and must stay
            // within what DateTimeOffset.FromUnixTimeMilliseconds accepts, as
            // ProfilePresentation.Remaining calls it.
            if (account is not null && account.Rank is { } rank && string.Equals(account.Username, identity.Username, StringComparison.OrdinalIgnoreCase)
                && (account.SkinTexture is null || Regex.IsMatch(account.SkinTexture, "^[a-f0-9]{32,64}$"))
                && !string.IsNullOrWhiteSpace(rank.Name) && rank.Name.Length <= 64 && !rank.Name.Any(char.IsControl)
                && (rank.FormattedName is null || (rank.FormattedName.Length <= 256 && !rank.FormattedName.Any(char.IsControl)))
                && (rank.ExpiresAt is null || (rank.DurationKnown && rank.ExpiresAt is > 0 and <= 253402300799000))) return reply;
            throw new InvalidDataException();
        }
        // Statuses other than ready are returned without any check of Profile.
        return reply;
    }
}
