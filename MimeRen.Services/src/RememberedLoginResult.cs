using MimeRen.Models;

namespace MimeRen.Services;

/// <summary>What a startup restore found: the saved account, the refreshed session, whether the server said it expired, and the notice to show.</summary>
public sealed record RememberedLoginResult(RememberedAccount? Account, LoginResponse? Response, bool Expired, string? Notice);
