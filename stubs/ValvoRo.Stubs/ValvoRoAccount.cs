// Stands in for the ValvoRo API's account service (https://api.valvoro.example): the signed-in user's
// own profile (rank, skin) and device-key enrollment, both for the account of the bearer token.
using System.Text.RegularExpressions;

namespace ValvoRo.Stubs;

public static class ValvoRoAccount
{
    public sealed record EnrollBody(string? Provider, Guid InstallationId, string? KeyHash);

    public static void Map(WebApplication app, StubState state)
    {
        var api = app.MapGroup("/api/client").RequireHost(Hosts.Api);
        api.MapGet("/profile", (HttpRequest request) =>
        {
            if (state.Account(request) is not { } account) return Results.Unauthorized();
            if (account.Rank is not { } rank) return Results.Json(new { status = "unavailable", profile = (object?)null });
            return Results.Json(new
            {
                status = "ready",
                profile = new
                {
                    username = account.Username,
                    skinTexture = account.SkinTexture,
                    rank = new { name = rank.Name, formattedName = rank.FormattedName, expiresAt = rank.ExpiresAt?.ToUnixTimeMilliseconds(), durationKnown = true }
                }
            });
        });
        api.MapPost("/devices/enroll", (HttpRequest request, EnrollBody body) =>
        {
            if (state.Account(request) is not { } account) return Results.Unauthorized();
            if (body.Provider is not ("valvoro" or "microsoft") || body.InstallationId == Guid.Empty || !Regex.IsMatch(body.KeyHash ?? "", "^[a-f0-9]{64}$"))
                return Results.Json(new { status = "invalid", message = "Cihaz kaydı geçersiz." }, statusCode: 400);
            return state.Enroll(account, new Device(body.Provider, body.InstallationId, body.KeyHash!))
                ? Results.Json(new { status = "enrolled" })
                : Results.Json(new { status = "conflict", message = "Bu cihaz başka bir anahtarla kayıtlı." }, statusCode: 409);
        });
    }
}
