// Stands in for the ValvoRo API's sign-in service (https://api.valvoro.example/api/client/auth/...):
// username/password sign-in, refresh-token rotation and sign-out, against the accounts in StubState.
namespace ValvoRo.Stubs;

public static class ValvoRoAuth
{
    public sealed record LoginBody(string? Username, string? Password);
    public sealed record RefreshBody(string? RefreshToken);

    public static void Map(WebApplication app, StubState state)
    {
        var auth = app.MapGroup("/api/client/auth").RequireHost(Hosts.Api);
        auth.MapPost("/login", (LoginBody body) =>
            state.FindAccount(body.Username) is { } account && account.Password == body.Password
                ? Signed(state.Issue(account))
                : Refused("Kullanıcı adı veya parola hatalı."));
        auth.MapPost("/refresh", (RefreshBody body) =>
            state.Rotate(body.RefreshToken) is { } session ? Signed(session) : Refused("Oturumun sona erdi."));
        auth.MapPost("/logout", (HttpRequest request, RefreshBody? body) =>
            state.Revoke(StubState.Bearer(request), body?.RefreshToken) ? Results.NoContent() : Results.Unauthorized());
    }

    static IResult Signed(Session session) => Results.Json(new
    {
        success = true,
        message = (string?)null,
        token = session.AccessToken,
        refreshToken = session.RefreshToken,
        username = session.Account.Username,
        gameUsername = session.Account.GameUsername,
        expiresIn = session.ExpiresIn
    });

    static IResult Refused(string message) => Results.Json(new { success = false, message }, statusCode: 401);
}
