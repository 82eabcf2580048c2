/*
 * Restores a remembered login at startup: the injected reader loads the saved account, then its
 * refresh token is exchanged through the injected refresh call, both under one deadline linked to
 * the caller's token. Every outcome except caller cancellation comes back as a result value
 * holding the saved account, the accepted response, a flag and a user-facing message.
 */
using MimeRen.Models;

namespace MimeRen.Services;

/// <summary>A remembered session is honoured only by exchanging its refresh token with the server before startup can proceed.</summary>
public static class RememberedLogin
{
    public static async Task<RememberedLoginResult> Restore(
        Func<Task<RememberedAccount?>> read, Func<string, Task<LoginResponse?>> refresh,
        CancellationToken cancellation = default, TimeSpan? readTimeout = null, TimeSpan? totalTimeout = null)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // Defaults to 15 seconds for the read and the refresh together; the read also gets its own
        // 5-second cap below.
        deadline.CancelAfter(totalTimeout ?? TimeSpan.FromSeconds(15));
        RememberedAccount? saved = null;
        try
        {
            deadline.Token.ThrowIfCancellationRequested();
            // Keychain can block after the operation token expires.
            saved = await read().WaitAsync(readTimeout ?? TimeSpan.FromSeconds(5), deadline.Token);
            if (saved is null) return new(null, null, false, null);
            deadline.Token.ThrowIfCancellationRequested();
            var response = await refresh(saved.RefreshToken).WaitAsync(deadline.Token);
            deadline.Token.ThrowIfCancellationRequested();
            // Only a 401 sets the third result value to true; any other rejection falls through to
            // the generic message below.
            if (response?.StatusCode == 401) return new(saved, null, true, "Oturumun sona erdi. Yeniden giriş yap.");
            if (response is null || !response.Success || string.IsNullOrWhiteSpace(response.Token) || !string.Equals(response.Username, saved.Username, StringComparison.OrdinalIgnoreCase))
                return new(saved, null, false, "Kayıtlı oturum doğrulanamadı. Kullanıcı adı ve parolanla giriş yapabilirsin.");
            // When the server omits a new refresh token, the saved one is kept, so the returned
            // response still carries a value.
            if (string.IsNullOrWhiteSpace(response.RefreshToken)) response.RefreshToken = saved.RefreshToken;
            return new(saved, response, false, null);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { throw; }
        catch (Exception exception) when (exception is TimeoutException or OperationCanceledException)
        {
            // Reached when the read cap or the internal deadline expires; caller cancellation was
            // already rethrown by the filter above, and saved stays null if the read itself timed
            // out.
            return new(saved, null, false, "Kayıtlı oturum kontrolü zaman aşımına uğradı. Kullanıcı adı ve parolanla giriş yapabilirsin.");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return new(saved, null, false, "Anahtar Zinciri’ndeki oturum açılamadı. Kullanıcı adı ve parolanla giriş yapabilirsin.");
        }
    }
}
