namespace MimeRen.Models;

/// <summary>
/// The ValvoRo account service's reply to a sign-in or refresh. StatusCode is the HTTP status, or
/// null when the service could not be reached.
/// </summary>
public sealed class LoginResponse
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public string? Token { get; set; }
    public string? RefreshToken { get; set; }
    public string Username { get; set; } = "";
    public string? GameUsername { get; set; }
    /// <summary>Seconds the access token stays valid.</summary>
    public int ExpiresIn { get; set; }
    public int? StatusCode { get; set; }
}
