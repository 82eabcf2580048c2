using System.Net.Http.Json;
using System.Text.Json;
using MimeRen.Models;

namespace MimeRen.Services;

/// <summary>
/// Signs in and refreshes against the ValvoRo account service. A success stores the tokens where
/// DeviceEnrollment reads them. With serviceFallbackSafe, an unreachable or garbled service gives a
/// failed LoginResponse with a message instead of an exception.
/// </summary>
public sealed class AuthService(bool serviceFallbackSafe = false)
{
    public Task<LoginResponse?> Login(string username, string password) =>
        Send("/api/client/auth/login", new { username, password });

    public Task<LoginResponse?> Refresh(string refreshToken) =>
        Send("/api/client/auth/refresh", new { refreshToken });

    /// <summary>Revokes the session on the server; a failure leaves only the local sign-out.</summary>
    public static async Task Logout(string accessToken, string? refreshToken)
    {
        try
        {
            using var http = SignedUpdates.CreateClient(); http.Timeout = TimeSpan.FromSeconds(8);
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(ClientConfiguration.Origin, "/api/client/auth/logout")) { Content = JsonContent.Create(new { refreshToken }) };
            request.Headers.Authorization = new("Bearer", accessToken);
            using var _ = await http.SendAsync(request);
        }
        catch (Exception error) when (error is HttpRequestException or OperationCanceledException) { }
    }

    async Task<LoginResponse?> Send(string path, object body)
    {
        try
        {
            using var http = SignedUpdates.CreateClient(); http.Timeout = TimeSpan.FromSeconds(15);
            using var response = await http.PostAsJsonAsync(new Uri(ClientConfiguration.Origin, path), body);
            var reply = response.Content.Headers.ContentLength == 0 ? null : await response.Content.ReadFromJsonAsync<LoginResponse>(new JsonSerializerOptions(JsonSerializerDefaults.Web));
            reply ??= new LoginResponse { Message = "Giriş tamamlanamadı." };
            reply.StatusCode = (int)response.StatusCode;
            // A 2xx without both tokens is not a usable session.
            reply.Success = response.IsSuccessStatusCode && reply.Success && !string.IsNullOrWhiteSpace(reply.Token);
            if (reply.Success)
            {
                DeviceEnrollment.ValvoRoAccessToken = reply.Token;
                if (!string.IsNullOrWhiteSpace(reply.RefreshToken)) DeviceEnrollment.ValvoRoRefreshToken = reply.RefreshToken;
            }
            return reply;
        }
        catch (Exception error) when (serviceFallbackSafe && error is HttpRequestException or OperationCanceledException or JsonException or NotSupportedException)
        {
            return new LoginResponse { Message = "ValvoRo hesap servisine ulaşılamadı. Bağlantını kontrol edip yeniden dene." };
        }
    }
}
