using MimeRen.Models;

namespace MimeRen.Services;

/// <summary>
/// One signed-in account's own copy of the tokens. Get hands out a current access token and
/// refreshes it through AuthService when it is about to expire; a refused refresh ends the
/// session and raises Expired.
/// </summary>
public sealed class SocialSession
{
    public sealed record AccountInfo(string Username);

    readonly SemaphoreSlim gate = new(1, 1);
    string? access;
    string refresh;
    DateTimeOffset expires;
    bool ended;

    SocialSession(LoginResponse reply)
    {
        Username = reply.Username;
        GameUsername = string.IsNullOrWhiteSpace(reply.GameUsername) ? reply.Username : reply.GameUsername;
        Account = new(reply.Username);
        access = reply.Token; refresh = reply.RefreshToken ?? "";
        expires = DateTimeOffset.UtcNow.AddSeconds(reply.ExpiresIn > 0 ? reply.ExpiresIn : 300);
    }

    public static SocialSession Separate(LoginResponse reply) => new(reply);
    public string Username { get; }
    public string GameUsername { get; }
    public AccountInfo Account { get; }
    public bool Available => !Volatile.Read(ref ended);
    /// <summary>Called with the account name and the rotated refresh token after each refresh.</summary>
    public Action<string, string>? Refreshed { get; set; }
    public event Action? Expired;

    public async Task<string> Get(CancellationToken cancellation)
    {
        await gate.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            if (ended) throw new InvalidOperationException("Oturumun sona erdi. Yeniden giriş yap.");
            // A token with under 30 seconds left is refreshed before it is handed out.
            if (access is not null && DateTimeOffset.UtcNow < expires - TimeSpan.FromSeconds(30)) return access;
            var reply = string.IsNullOrWhiteSpace(refresh) ? null : await new AuthService(serviceFallbackSafe: true).Refresh(refresh).WaitAsync(cancellation).ConfigureAwait(false);
            if (reply is not { Success: true, Token: { } token })
            {
                // Only a refusal ends the session; an unreachable service is tried again next time.
                if (reply?.StatusCode is 401 or 403 || string.IsNullOrWhiteSpace(refresh)) End();
                throw new InvalidOperationException(reply?.Message ?? "Oturum yenilenemedi.");
            }
            access = token;
            expires = DateTimeOffset.UtcNow.AddSeconds(reply.ExpiresIn > 0 ? reply.ExpiresIn : 300);
            if (!string.IsNullOrWhiteSpace(reply.RefreshToken)) { refresh = reply.RefreshToken; Refreshed?.Invoke(Username, refresh); }
            return token;
        }
        finally { gate.Release(); }
    }

    /// <summary>The server refused the access token: the next Get refreshes it.</summary>
    public void Invalidate() => access = null;

    public async Task Logout()
    {
        if (ended) return;
        ended = true;
        if (access is not null) await AuthService.Logout(access, refresh).ConfigureAwait(false);
        access = null;
    }

    void End()
    {
        ended = true; access = null;
        Expired?.Invoke();
    }
}
